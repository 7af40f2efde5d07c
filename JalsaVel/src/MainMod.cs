/*
 * Connects the MelonLoader lifecycle callbacks to the mod's static managers. On start it creates
 * folders, starts the updater and runs the one-time initialization of every career system. Later
 * scene loads, frame updates, late updates, GUI passes and shutdown each fan out to those
 * managers. The private flag systemsInitialized gates all of that work.
 * ModSettings.Current.EconomyModeEnabled splits a reduced path (caravan, login lock, weather,
 * menu) from the full economy path. RulebookManager.BlocksEconomy takes over the GUI and the
 * cursor while it is set, and both the quit and deinit paths end in SaveAll.
 */
using JalsaVel.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalsaVel;

public sealed class MainMod : MelonLoader.MelonMod
{
    /// <summary>
    /// Assigned in OnInitializeMelon; the null! initializer means any read before that returns null
    /// despite the non-nullable type.
    /// </summary>
    internal static MainMod Instance { get; private set; } = null!;

    /// <summary>
    /// Compared with Time.unscaledTime; it starts at zero, so the first economy-mode update passes
    /// the check at once.
    /// </summary>
    private float nextRulebookDiagnosticAt;
    /// <summary>
    /// Name of the scene seen at the last diagnostic log; a new log needs a different scene or an
    /// active rulebook block.
    /// </summary>
    private string lastRulebookDiagnosticScene = string.Empty;
    /// <summary>
    /// Once true, scene, update, late-update and GUI callbacks dispatch to the managers; while
    /// false they return early.
    /// </summary>
    private bool systemsInitialized;

    public override void OnInitializeMelon()
    {
        Instance = this;
        // Runs before any manager loads, so the folders the Load calls read from and write to
        // already exist.
        ModPaths.EnsureDirectories();
        // Initialized outside the career guard because its Update and ShutdownAndLaunchUpdater are
        // called whether or not the career systems came up.
        ModUpdateManager.Initialize();
        InitializeCareerSystems();
    }

    private void InitializeCareerSystems()
    {
        if (systemsInitialized)
            return;

        // Set before the initializer calls, so a second call returns immediately even if the first
        // has not finished.
        systemsInitialized = true;
        // Loaded first because later callbacks branch on ModSettings.Current.
        ModSettings.Load();
        // Must come before the HUD message at the end of this method, which reads IsLocked.
        CompanyProfileManager.Initialize();
        MainMenuMusicManager.Initialize();
        FriendManager.Initialize();
        AuctionManager.Initialize();
        ParkAnnouncementManager.Initialize();
        MoneyManager.Load();
        AfkActivityManager.Initialize();
        RideStatistics.Load();
        EconomyStatistics.Load();
        JalsaVel.Patches.RidePayPatch.Initialize();
        JobEventLogger.Initialize();
        NativeRideOperations.Initialize();
        RideOwnershipManager.Initialize();
        RideLoginLockManager.Initialize();
        RideControlLockManager.Initialize();
        RideVisualShutdownManager.Initialize();
        RideMarketManager.Load();
        RideOperatingCostManager.Load();
        RideIncomeManager.Load();
        RideInspectionManager.Load();
        RideMaintenanceManager.Load();
        RidePartsInventoryManager.Load();
        RideEmployeeManager.Load();
        RideOperatorRuntimeLockManager.Initialize();
        AchievementManager.Load();
        ProgressionTaskManager.Initialize();
        FoodStandRegistry.Load();
        GameBoothManager.Load();
        GastroEmployeeManager.Load();
        JalsaVel.Core.GastroPayManager.Initialize();
        DeliveryManager.Load();
        ConstructionManager.Load();
        JalsaVel.UI.FairgroundManagerMenu.Initialize();
        PhoneMusicManager.Initialize();
        JalsaVel.UI.FairgroundPhone.Initialize();
        OnlineManager.Initialize();
        SeasonCompetitionManager.Initialize();
        RulebookManager.Initialize();
        GuildCommunityManager.Initialize();
        TravelPlaceManager.Initialize();
        TechnicianGameplayManager.Load();
        FairgroundCollectiblesManager.Load();
        FairgroundSearchActionManager.Load();
        PlayerLeaderboardBoardManager.Initialize();
        GlobalVideoBoardManager.Initialize();
        PlayerDecorationManager.Initialize();
        PersonalCaravanManager.Initialize();
        CaravanAssetManager.Initialize();
        CaravanLivingManager.Initialize();
        PlayerAdBoardManager.Initialize();
        DpShopManager.Initialize();
        RideAnnouncerManager.Initialize();
        UI.StartupSplash.Show();
        // IsLocked picks the hint: locked profiles get the economy-mode shortcut note, otherwise
        // the prompt to found a company.
        UI.Hud.ShowMessage(CompanyProfileManager.IsLocked ? "Wirtschaftsmodus · STRG+Q" : "Unternehmen gründen: STRG+Q", 6f);
        ModLog.Debug("[Start] Wirtschaftsmodus ohne Lizenz initialisiert.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Called ahead of the guard so frame timing is tagged with every scene, including loads
        // before initialization.
        FrameTiming.Scene(sceneName);

        if (!systemsInitialized)
            return;

        // These four handlers run in both modes; everything below the settings check runs only in
        // economy mode.
        RideIncomeManager.OnSceneLoaded(sceneName);
        RideLoginLockManager.OnSceneLoaded(sceneName);
        CaravanHomeManager.OnSceneLoaded(buildIndex, sceneName);
        DynamicWeatherManager.OnSceneLoaded(sceneName);

        if (!ModSettings.Current.EconomyModeEnabled)
            return;

        MainMenuMusicManager.OnSceneLoaded(sceneName);
        JalsaVel.Patches.RidePayPatch.OnSceneLoaded(sceneName);
        JobEventLogger.OnSceneLoaded(sceneName);
        RideOwnershipManager.OnSceneLoaded(sceneName);
        RideControlLockManager.OnSceneLoaded(sceneName);
        RideOperatorRuntimeLockManager.OnSceneLoaded(sceneName);
        RideVisualShutdownManager.OnSceneLoaded(sceneName);
        VisitorDemandManager.OnSceneLoaded(sceneName);
        StageDjManager.OnSceneLoaded(sceneName);
        StagePeepDiagnostic.OnSceneLoaded(sceneName);
        JalsaVel.UI.MainMenuStatistics.OnSceneLoaded(sceneName);
        GastroPayManager.OnSceneLoaded(sceneName);
        GameBoothManager.OnSceneLoaded(sceneName);
        RideAnnouncerManager.OnSceneLoaded(sceneName);
        TravelPlaceManager.OnSceneLoaded(sceneName);
        FairgroundSearchActionManager.OnSceneLoaded(sceneName);
        PlayerLeaderboardBoardManager.OnSceneLoaded(sceneName);
        GlobalVideoBoardManager.OnSceneLoaded(sceneName);
        PlayerDecorationManager.OnSceneLoaded(sceneName);
        PersonalCaravanManager.OnSceneLoaded(sceneName);
        PlayerAdBoardManager.OnSceneLoaded(sceneName);
    }

    public override void OnUpdate()
    {
        // The finally block keeps Begin and End paired even when a manager throws inside
        // UpdateCareer.
        FrameTiming.Begin();
        try { UpdateCareer(); }
        finally { FrameTiming.End(); }
    }

    private void UpdateCareer()
    {
        // Runs before the guard so update handling proceeds even if career systems never
        // initialized.
        ModUpdateManager.Update();
        if (!systemsInitialized)
            return;

        RideLoginLockManager.Update();
        CaravanHomeManager.Update();

        // With economy mode off, only the fairground menu updates, besides the login lock and
        // caravan home above.
        if (!ModSettings.Current.EconomyModeEnabled)
        {
            UI.FairgroundManagerMenu.Update();
            return;
        }

        OnlineManager.Update();
        SeasonCompetitionManager.Update();
        RulebookManager.Update();

        // Throttles the diagnostic to one check per 10 seconds of unscaled time, which keeps
        // counting while timeScale is zero; a check at 25.3 s schedules the next for 35.3 s.
        if (Time.unscaledTime >= nextRulebookDiagnosticAt)
        {
            nextRulebookDiagnosticAt = Time.unscaledTime + 10f;

            string activeScene = SceneManager.GetActiveScene().name ?? string.Empty;
            // Logs once per scene change, but every 10 seconds for as long as the rulebook blocks
            // the economy.
            if (!string.Equals(activeScene, lastRulebookDiagnosticScene, System.StringComparison.Ordinal) || RulebookManager.BlocksEconomy)
            {
                lastRulebookDiagnosticScene = activeScene;
                ModLog.Debug(
                    $"[RegelwerkDiag] Szene='{activeScene}' | UiReady={IsRulebookUiSceneReady()} | " +
                    $"BlocksEconomy={RulebookManager.BlocksEconomy} | " +
                    $"Ready={RulebookManager.IsReady} | Accepted={RulebookManager.HasAcceptedCurrent} | " +
                    $"Version='{RulebookManager.CurrentVersion}' | Status='{RulebookManager.StatusText}'");
            }
        }
        // An exception from the AFK manager is logged as a warning so the remaining updates in
        // this frame still run.
        try { AfkActivityManager.Update(); } catch (System.Exception ex) { ModLog.Warning("[AFK] Update abgefangen: " + ex.Message); }

        if (systemsInitialized)
        {
            UI.FairgroundManagerMenu.Update();
            GuildCommunityManager.Update();
            TravelPlaceManager.Update();
            FairgroundCollectiblesManager.Update();
            FairgroundSearchActionManager.Update();
            PlayerLeaderboardBoardManager.Update();
            GlobalVideoBoardManager.Update();
            PlayerDecorationManager.Update();
            PersonalCaravanManager.Update();
            CaravanAssetManager.Update();
            CaravanLivingManager.Update();
            PlayerAdBoardManager.Update();
            DpShopManager.Update();
            DynamicWeatherManager.Update();
            MainMenuMusicManager.Update();
            AuctionManager.Update();
            ParkAnnouncementManager.Update();
            PhoneMusicManager.Update();
            JalsaVel.UI.FairgroundPhone.Update();
            JalsaVel.UI.MainMenuStatistics.Update();
            RideOwnershipManager.Update();
            RideControlLockManager.Update();
            RideOperatorRuntimeLockManager.Update();
            RideVisualShutdownManager.Update();
            JalsaVel.Patches.RidePayPatch.Update();
            JobEventLogger.Update();
            EconomyStatistics.UpdatePlayTime();
            VisitorDemandManager.Update();
            DeliveryManager.Update();
            GastroEmployeeManager.Update();
            ConstructionManager.Update();
            RideOperatingCostManager.Update();
            RideIncomeManager.Update();
            StageDjManager.Update();
            StagePeepDiagnostic.Update();
            RideInspectionManager.Update();
            RideMaintenanceManager.Update();
            RideEmployeeManager.Update();
            AchievementManager.Update();
            ProgressionTaskManager.Update();
            JalsaVel.Core.GastroPayManager.Update();
            GameBoothManager.Update();
            RideAnnouncerManager.Update();
        }
    }

    public override void OnLateUpdate()
    {
        if (!systemsInitialized)
            return;

        // Refreshed every late update so the rulebook's cursor ownership follows BlocksEconomy as
        // soon as it changes.
        ModCursorManager.SetOwnerActive("Rulebook", RulebookManager.BlocksEconomy);

        // Cursor priority: caravan interior menu first, then the rulebook, and only otherwise the
        // menu and phone input capture.
        if (CaravanHomeManager.IsInteriorMenuOpen)
        {
            ModCursorManager.Maintain("CaravanInterior");
        }
        else if (RulebookManager.BlocksEconomy)
        {
            ModCursorManager.Maintain("Rulebook");
        }
        else
        {
            JalsaVel.UI.FairgroundManagerMenu.MaintainInputCapture();
            // The phone captures input only in economy mode; the menu does so in both modes.
            if (ModSettings.Current.EconomyModeEnabled)
                JalsaVel.UI.FairgroundPhone.MaintainInputCapture();
        }
    }

    public override void OnGUI()
    {
        if (!systemsInitialized)
            return;

        CaravanHomeManager.DrawGui();

        // With economy mode off, only the caravan GUI and the fairground menu are drawn.
        if (!ModSettings.Current.EconomyModeEnabled)
        {
            UI.FairgroundManagerMenu.DrawGui();
            return;
        }

        // The rulebook is drawn alone and the rest is skipped; in the main menu scene or a
        // nameless scene the normal GUI is drawn despite the block.
        if (RulebookManager.BlocksEconomy && IsRulebookUiSceneReady())
        {
            RulebookManager.DrawGui();
            return;
        }

        // Immediate-mode GUI paints later calls over earlier ones, so the popups at the end appear
        // above the menu and HUD.
        UI.FairgroundManagerMenu.DrawGui();
        UI.Hud.Draw();
        AfkActivityManager.DrawGui();
        OnlineManager.DrawAdminNoticeBanner();
        FairgroundSearchActionManager.DrawGui();
        OnlineManager.DrawMaintenanceBanner();
        UI.StartupSplash.Draw();
        UI.FairgroundPhone.DrawGui();
        AchievementManager.DrawPopup();
        RideInspectionManager.DrawPopup();
    }

    /// <summary>
    /// Returns false for an empty or whitespace scene name or for the main menu scene, compared
    /// case-insensitively, so "main_menu_scene" also yields false.
    /// </summary>
    private static bool IsRulebookUiSceneReady()
    {
        string sceneName = SceneManager.GetActiveScene().name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sceneName))
            return false;

        if (string.Equals(sceneName, "Main_Menu_Scene", System.StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    public override void OnApplicationQuit()
    {
        // Passing null clears the scene tag before shutdown work begins.
        FrameTiming.Scene(null);

        // Without initialized systems there is nothing to save, but the updater is still launched.
        if (!systemsInitialized)
        {
            ModUpdateManager.ShutdownAndLaunchUpdater();
            return;
        }

        // Managers are shut down before SaveAll runs, and the updater launches only after the save
        // has finished.
        MainMenuMusicManager.Shutdown();
        RideAnnouncerManager.Shutdown();
        ParkAnnouncementManager.Shutdown();
        RideVisualShutdownManager.Shutdown();
        OnlineManager.Shutdown();

        SaveAll();
        ModUpdateManager.ShutdownAndLaunchUpdater();

        // Summaries are printed last, after data is saved and the updater has been started.
        JobEventLogger.PrintSummary();
        RideDiscovery.PrintSummary();
        RideStatistics.PrintSummary();
    }

    /// <summary>
    /// Follows the quit path but also closes GastroPayManager, and it neither launches the updater
    /// nor prints summaries.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        FrameTiming.Scene(null);

        if (!systemsInitialized)
            return;

        GastroPayManager.Close();
        MainMenuMusicManager.Shutdown();
        RideAnnouncerManager.Shutdown();
        ParkAnnouncementManager.Shutdown();
        RideVisualShutdownManager.Shutdown();
        OnlineManager.Shutdown();
        SaveAll();
    }

    /// <summary>
    /// Used by both the quit and deinit paths; only the managers listed here persist their state at
    /// shutdown.
    /// </summary>
    private static void SaveAll()
    {
        RideStatistics.Save();
        EconomyStatistics.Save();
        SeasonCompetitionManager.Save();
        MoneyManager.Save();
        RideOwnershipManager.Save();
        RideMarketManager.Save();
        RideOperatingCostManager.Save();
        RideIncomeManager.Save();
        RideInspectionManager.Save();
        RideMaintenanceManager.Save();
        RidePartsInventoryManager.Save();
        RideEmployeeManager.Save();
        AchievementManager.Save();
        ProgressionTaskManager.Save();
        FoodStandRegistry.Save();
        GameBoothManager.Save();
        GastroEmployeeManager.Save();
        DeliveryManager.Save();
        ConstructionManager.Save();
        PersonalCaravanManager.Save();
        ModLog.Debug("[Save] Geld- und Statistikdaten gespeichert.");
    }
}
