using System;
using System.IO;

namespace JalsaVel.Core;

/// <summary>
/// Every file and folder the mod writes lives under the game directory's UserData folder. The
/// JSON files sit directly in it, because the server restore writes a snapshot back by file name
/// only (OnlineManager.ApplyRestorePayload). Paths are built on each read, from the working
/// directory the loader sets to the game directory.
/// </summary>
internal static class ModPaths
{
    internal static string DirectoryPath => Path.Combine(Environment.CurrentDirectory, "UserData");

    // Folders the player fills himself; the UI texts name them as UserData/Bilder, /Musik and
    // /Firmenlogos.
    internal static string PicturesDirectory => Path.Combine(DirectoryPath, "Bilder");
    internal static string MusicDirectory => Path.Combine(DirectoryPath, "Musik");
    internal static string CompanyLogosDirectory => Path.Combine(DirectoryPath, "Firmenlogos");

    internal static string BackupsDirectory => Path.Combine(DirectoryPath, "Backups");
    internal static string UpdateDirectory => Path.Combine(DirectoryPath, "Updates");
    internal static string SignageMediaDirectory => Path.Combine(DirectoryPath, "SignageMedia");
    internal static string CaravanAssetsDirectory => Path.Combine(DirectoryPath, "CaravanAssets");
    // Inside the assets folder; version detection skips it, since it holds neither core file.
    internal static string CaravanAssetIncomingDirectory => Path.Combine(CaravanAssetsDirectory, "Incoming");

    internal static string SettingsFile => Path.Combine(DirectoryPath, "settings.json");
    internal static string OnlineConfigFile => Path.Combine(DirectoryPath, "online_config.json");
    internal static string OnlineSessionFile => Path.Combine(DirectoryPath, "online_session.json");
    internal static string UpdateConfigFile => Path.Combine(DirectoryPath, "update_config.json");
    internal static string PendingUpdateFile => Path.Combine(DirectoryPath, "pending_update.json");
    internal static string MoneyFile => Path.Combine(DirectoryPath, "money.json");
    internal static string StatisticsFile => Path.Combine(DirectoryPath, "statistics.json");
    internal static string EconomyStatisticsFile => Path.Combine(DirectoryPath, "economy_statistics.json");
    internal static string CompanyProfileFile => Path.Combine(DirectoryPath, "company_profile.json");
    internal static string LoyaltyRewardsFile => Path.Combine(DirectoryPath, "loyalty_rewards.json");
    internal static string FriendsFile => Path.Combine(DirectoryPath, "friends.json");
    internal static string AchievementsFile => Path.Combine(DirectoryPath, "achievements.json");
    internal static string RideOwnershipFile => Path.Combine(DirectoryPath, "ride_ownership.json");
    internal static string RideMarketFile => Path.Combine(DirectoryPath, "ride_market.json");
    internal static string RideOperatingCostsFile => Path.Combine(DirectoryPath, "ride_operating_costs.json");
    internal static string RideIncomeFile => Path.Combine(DirectoryPath, "ride_income.json");
    internal static string RideInspectionFile => Path.Combine(DirectoryPath, "ride_inspection.json");
    internal static string RideMaintenanceFile => Path.Combine(DirectoryPath, "ride_maintenance.json");
    internal static string RidePartsInventoryFile => Path.Combine(DirectoryPath, "ride_parts_inventory.json");
    internal static string RideEmployeesFile => Path.Combine(DirectoryPath, "ride_employees.json");
    internal static string FoodStandRegistryFile => Path.Combine(DirectoryPath, "food_stands.json");
    internal static string GastroEmployeesFile => Path.Combine(DirectoryPath, "gastro_employees.json");
    internal static string GameBoothsFile => Path.Combine(DirectoryPath, "game_booths.json");
    internal static string DeliveriesFile => Path.Combine(DirectoryPath, "deliveries.json");
    internal static string SeasonProgressFile => Path.Combine(DirectoryPath, "season_progress.json");
    internal static string ProgressionTasksFile => Path.Combine(DirectoryPath, "progression_tasks.json");
    internal static string TravelPlacesFile => Path.Combine(DirectoryPath, "travel_places.json");
    internal static string TechnicianGameplayFile => Path.Combine(DirectoryPath, "technician_gameplay.json");
    internal static string CollectiblesFile => Path.Combine(DirectoryPath, "collectibles.json");
    internal static string PersonalCaravanFile => Path.Combine(DirectoryPath, "personal_caravan.json");
    internal static string CaravanLivingFile => Path.Combine(DirectoryPath, "caravan_living.json");
    internal static string CaravanAssetConfigFile => Path.Combine(DirectoryPath, "caravan_assets.json");

    /// <summary>
    /// Makes the data folder and the three folders the player fills by hand. The other folders are
    /// made by their users right before they write into them.
    /// </summary>
    internal static void EnsureDirectories()
    {
        Directory.CreateDirectory(DirectoryPath);
        Directory.CreateDirectory(PicturesDirectory);
        Directory.CreateDirectory(MusicDirectory);
        Directory.CreateDirectory(CompanyLogosDirectory);
    }
}
