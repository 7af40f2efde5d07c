/*
 * Manages the player's own fairground game booths: six fixed booth templates are merged with a
 * JSON save into Records, which holds ownership, open state, price per play and daily and lifetime
 * statistics. Buy, Sell, SetOpen and ChangePrice change a record and call Save, which writes the
 * whole list and marks GameBoothCloudSync dirty. On each Update call, controller scans and polls
 * run only in the scene "Altwalder_Kirmes 2", and only outside a Steam lobby or for its owner.
 * Update periodically finds the game's controller objects by type and polls owned booths for state
 * changes through reflection or direct members. Rounds detected this way, and register payments
 * reported through RecordVerifiedCheckout, both end in RecordPlays, which books income, prize
 * costs and counts, while the per-scene state in Runtime is discarded by OnSceneLoaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppInterop.Runtime;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

/// <summary>
/// Eigene Spielbuden des Spielers.
/// </summary>
internal static class GameBoothManager
{
	/// <summary>
	/// Persisted state of one booth. Id, Name, ControllerType, PurchasePrice and PrizeCostPercent
	/// are overwritten from Defaults on every Load, while Owned, Open, PricePerPlay and the
	/// statistics survive. The *Today fields belong to the day stored in StatisticsDay as
	/// yyyy-MM-dd, and PurchasedAtUtc is an ISO 8601 round-trip string, or empty when not owned.
	/// </summary>
	internal sealed class BoothRecord { public string Id { get; set; } = string.Empty; public string Name { get; set; } = string.Empty; public string ControllerType { get; set; } = string.Empty; public decimal PurchasePrice { get; set; } public decimal PricePerPlay { get; set; } public decimal PrizeCostPercent { get; set; } public bool Owned { get; set; } public bool Open { get; set; } public int PlaysToday { get; set; } public int PlaysTotal { get; set; } public decimal IncomeToday { get; set; } public decimal IncomeTotal { get; set; } public decimal CostsToday { get; set; } public decimal CostsTotal { get; set; } public int BestScore { get; set; } public string StatisticsDay { get; set; } = string.Empty; public string PurchasedAtUtc { get; set; } = string.Empty; }
	/// <summary>
	/// Root object of the JSON save file; Load tolerates a null Booths list.
	/// </summary>
	private sealed class BoothSave { public List<BoothRecord> Booths { get; set; } = new List<BoothRecord>(); }
	/// <summary>
	/// Per-scene live state of one booth, created by GetRuntime and dropped by OnSceneLoaded.
	/// Controllers holds every matching controller found in the scene and Controller the first of
	/// them. The dictionaries keep the last seen value per controller instance id or per station
	/// key, so polls can detect changes between Update calls.
	/// </summary>
	private sealed class RuntimeBooth { public BoothRecord Record = null!; public readonly List<MonoBehaviour> Controllers = new List<MonoBehaviour>(); public MonoBehaviour? Controller; public int ActivePlayers; public int WaitingPlayers; public int LastActivePlayers; public int LastWaitingPlayers; public readonly Dictionary<int, float> StationActiveUntil = new Dictionary<int, float>(); public readonly Dictionary<int, bool> LastStationOccupied = new Dictionary<int, bool>(); public readonly Dictionary<int, int> LastStationCounters = new Dictionary<int, int>(); public readonly Dictionary<int, bool> LastControllerFinished = new Dictionary<int, bool>(); public readonly Dictionary<int, bool> LastControllerRunning = new Dictionary<int, bool>(); public bool DerbyRoundBooked; public bool LastDerbyOn; public int DerbyPeakParticipants; public int ControllerInstanceId; public float NextResolveAt; public bool LastRunning; public bool LastFinished; public bool HasRunningState; public bool HasFinishedState; public float ZeroOccupancySince; public float FallbackAccumulator; public bool OccupancyReadable; }
	/// <summary>
	/// Templates for the only booths that exist; Load drops stored booths whose Id is not listed
	/// here. ScanControllers chooses the controller type by Id, so ControllerType is not used for
	/// lookup in this file.
	/// </summary>
	private static readonly BoothRecord[] Defaults =
	{
		New("box_machine", "Boxautomat", "Box_Machine_Controller", 45000m, 3m, 10m),
		New("derby", "Pferderennen", "Derby_Controller", 95000m, 5m, 18m),
		New("ring_toss", "Ringewerfen", "Ringt_Toss_Controller", 65000m, 4m, 22m),
		New("shooting_booth", "Schießbude", "Shooting_Both_Controller", 85000m, 5m, 25m),
		New("high_striker", "Hau den Lukas", "High_Striker_Game", 60000m, 4m, 15m),
		New("coin_dozer", "Coin Dozer", "CoinDozerCoin2D", 55000m, 2m, 8m)
	};
	/// <summary>
	/// Live booth list in Defaults order; Save serializes this same list, so any change to a record
	/// is persisted by the next Save.
	/// </summary>
	private static readonly List<BoothRecord> Records = new List<BoothRecord>();
	/// <summary>
	/// Keyed by booth Id, ignoring case like Find; entries are created during scans and cleared on
	/// scene load.
	/// </summary>
	private static readonly Dictionary<string, RuntimeBooth> Runtime = new Dictionary<string, RuntimeBooth>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Fallback price range returned by GetPriceBounds for an Id without its own case.
	/// </summary>
	private static readonly decimal DefaultMinimumPrice = 1m;
	private static readonly decimal DefaultMaximumPrice = 6m;
	/// <summary>
	/// Unscaled time of the next controller scan: 2 seconds after a scene load, then 10 or 120
	/// seconds after each scan.
	/// </summary>
	private static float nextScanAt;
	private static string currentScene = string.Empty;
	internal static int OwnedCount => Records.Count(x => x.Owned);
	/// <summary>
	/// Sums only records whose StatisticsDay is today, so values left over from an earlier day
	/// count as 0.
	/// </summary>
	internal static decimal TodayIncome => Records.Sum(x => GetTodayIncome(x));
	/// <summary>
	/// Profit subtracts the booked prize and per-play costs; for example 4.00 income and 1.13 costs
	/// give 2.87.
	/// </summary>
	internal static decimal TodayProfit => Records.Sum(x => GetTodayIncome(x) - GetTodayCosts(x));
	/// <summary>
	/// Counts the full purchase price, not the 50 percent that Sell pays out.
	/// </summary>
	internal static decimal OwnedValue => Records.Where(x => x.Owned).Sum(x => x.PurchasePrice);
	internal static IReadOnlyList<BoothRecord> GetAll() => Records;
	/// <summary>
	/// Both counts are 0 for an Id without runtime state, such as before the first scan of a scene;
	/// only the ring toss, shooting booth and derby polls set them.
	/// </summary>
	internal static int GetActivePlayers(string id) => Runtime.TryGetValue(id, out RuntimeBooth? booth) ? booth.ActivePlayers : 0;
	internal static int GetWaitingPlayers(string id) => Runtime.TryGetValue(id, out RuntimeBooth? booth) ? booth.WaitingPlayers : 0;

	internal static void Load()
	{
		BoothSave data = JsonFile.LoadOrCreate(ModPaths.GameBoothsFile, () => new BoothSave());
		Records.Clear();
		// Iterates the templates rather than the saved list, so the result has exactly the
		// Defaults booths in that order. A stored record is matched by Id ignoring case and reused
		// through Merge, keeping its ownership and statistics; otherwise a fresh Clone starts
		// unowned with zero statistics.
		foreach (BoothRecord template in Defaults)
		{
			BoothRecord? stored = data.Booths?.FirstOrDefault(x => string.Equals(x.Id, template.Id, StringComparison.OrdinalIgnoreCase));
			Records.Add(stored == null ? Clone(template) : Merge(stored, template));
		}
		foreach (BoothRecord booth in Records)
		{
			(decimal minPrice, decimal maxPrice) = GetPriceBounds(booth.Id);
			// Clamps each price into its booth's range; for example a stored box_machine price of
			// 5 becomes 4.00.
			booth.PricePerPlay = Math.Clamp(booth.PricePerPlay, minPrice, maxPrice);
		}
		// Resets stale daily counters before the list is written back, so the saved file reflects
		// the merged and reset records.
		EnsureToday();
		Save();
		ModLog.Debug($"[Spielbuden] {Records.Count} Buden geladen, davon {OwnedCount} gekauft.");
	}

	internal static void OnSceneLoaded(string sceneName)
	{
		// A null scene name becomes empty, which never matches the fair scene checked in Update
		// and CanCollect.
		currentScene = sceneName ?? string.Empty;
		// Controller references from the previous scene are dropped; the next scan builds new
		// entries with empty baselines, so change detection restarts from the values read at that
		// time.
		Runtime.Clear();
		nextScanAt = Time.unscaledTime + 2f;
	}

	internal static void Update()
	{
		// While booths are disabled in settings nothing runs, not even the day rollover or cloud
		// sync.
		if (!ModSettings.Current.EnableGameBooths) return;
		// Runs before the scene check, so the day rollover and cloud sync also happen outside the
		// fair scene.
		EnsureToday();
		GameBoothCloudSync.Update();
		if (currentScene != "Altwalder_Kirmes 2") return;
		// Inside a Steam lobby only the owner scans and books rounds; without a lobby the local
		// game does.
		if (Steam_Manager.Lobby != null && !Steam_Manager.Is_Owner) return;
		float now = Time.unscaledTime;
		if (now >= nextScanAt)
		{
			// ScanControllers returns true when a booth other than coin_dozer has no controller or
			// the scan threw; the next attempt then comes after 10 instead of 120 seconds.
			bool retrySoon = ScanControllers();
			nextScanAt = now + (retrySoon ? 10f : 120f);
		}
		foreach (RuntimeBooth runtime in Runtime.Values)
		{
			// Every booth is scanned, but only owned ones are polled; RecordPlays additionally
			// requires the booth to be open.
			if (!runtime.Record.Owned) continue;
			PollRealRound(runtime);
		}
	}

	internal static bool Buy(string id)
	{
		BoothRecord? record = Find(id);
		// coin_dozer can never be bought and an already owned booth is refused; the Id lookup
		// ignores case.
		if (record == null || record.Owned || record.Id == "coin_dozer") return false;
		// Nothing on the record changes when TryPay returns false.
		if (!MoneyManager.TryPay(record.PurchasePrice, $"{record.Name} kaufen")) return false;
		record.Owned = true;
		record.Open = true;
		record.PurchasedAtUtc = DateTime.UtcNow.ToString("O");
		Save();
		Hud.ShowMessage($"{record.Name} gekauft und geöffnet.", 4f);
		return true;
	}

	internal static bool Sell(string id)
	{
		BoothRecord? record = Find(id);
		if (record == null || !record.Owned) return false;
		// Selling is refused while the booth's register under the "booth" business key still holds
		// a positive amount.
		if (RideIncomeManager.GetBusinessCash("booth", id) > 0m)
		{
			Hud.ShowMessage("Vor dem Verkauf bitte die Kasse leeren.", 4f);
			return false;
		}

		// Refund is half the purchase price, e.g. 60000 for high_striker pays out 30000.00;
		// lifetime statistics stay on the record.
		decimal sellValue = Math.Round(record.PurchasePrice * 0.50m, 2);
		record.Owned = false;
		record.Open = false;
		record.PurchasedAtUtc = string.Empty;
		MoneyManager.AddMoney(sellValue, "Spielbude", "Auszahlung", "Sell");
		Save();
		Hud.ShowMessage($"{record.Name} verkauft: +{sellValue:N2} €", 4f);
		return true;
	}

	internal static void SetOpen(string id, bool open)
	{
		BoothRecord? record = Find(id);
		// Unknown or unowned booths are ignored without a message.
		if (record == null || !record.Owned) return;
		record.Open = open;
		Save();
		Hud.ShowMessage($"{record.Name}: {(open ? "geöffnet" : "geschlossen")}", 3f);
	}

	internal static void ChangePrice(string id, decimal delta)
	{
		BoothRecord? record = Find(id);
		if (record == null || !record.Owned) return;
		(decimal minPrice, decimal maxPrice) = GetPriceBounds(record.Id);
		// Bounds use record.Id, which Merge set to the template's exact casing, so the
		// case-sensitive switch in GetPriceBounds matches even if id arrived in other casing.
		// Example: ring_toss at 4.50 with delta +1 clamps to 5.00.
		record.PricePerPlay = Math.Clamp(record.PricePerPlay + delta, minPrice, maxPrice);
		Save();
	}

	/// <summary>
	/// The switch is case-sensitive; any unmatched Id falls back to 1 to 6.
	/// </summary>
	internal static (decimal Minimum, decimal Maximum) GetPriceBounds(string id) => id switch
	{
		"box_machine" => (1.50m, 4.00m),
		"high_striker" => (2.00m, 5.00m),
		"ring_toss" => (2.00m, 5.00m),
		"shooting_booth" => (2.50m, 6.00m),
		"derby" => (3.00m, 6.00m),
		"coin_dozer" => (1.00m, 3.00m),
		_ => (DefaultMinimumPrice, DefaultMaximumPrice)
	};

	private static float CalculatePriceDemandFactor(decimal currentPrice, decimal normalPrice)
	{
		if (normalPrice <= 0m) return 1f;
		float ratio = (float)(currentPrice / normalPrice);
		if (ratio <= 0.70f) return 1.35f;
		if (ratio <= 0.85f) return 1.18f;
		if (ratio <= 1.00f) return 1.00f;
		if (ratio <= 1.10f) return 0.88f;
		if (ratio <= 1.20f) return 0.72f;
		if (ratio <= 1.35f) return 0.54f;
		if (ratio <= 1.50f) return 0.38f;
		return 0.25f;
	}

	/// <summary>
	/// Compares against today's local date in the same format EnsureToday stores, so values from an
	/// earlier day read as 0 until EnsureToday resets them.
	/// </summary>
	internal static decimal GetTodayIncome(BoothRecord? record) => record != null && string.Equals(record.StatisticsDay, DateTime.Today.ToString("yyyy-MM-dd"), StringComparison.Ordinal) ? record.IncomeToday : 0m;
	internal static decimal GetTodayCosts(BoothRecord? record) => record != null && string.Equals(record.StatisticsDay, DateTime.Today.ToString("yyyy-MM-dd"), StringComparison.Ordinal) ? record.CostsToday : 0m;

	internal static void Save()
	{
		// Writes the whole live list every time, including from RecordPlays after each booked
		// round.
		JsonFile.Save(ModPaths.GameBoothsFile, new BoothSave { Booths = Records });
		GameBoothCloudSync.MarkDirty();
	}

	/// <summary>
	/// Looks for controllers for every booth that lacks one. A booth keeps its controller until it
	/// compares equal to null, which Unity's overloaded equality also reports for a destroyed
	/// object; only then is the scene searched again, inactive objects included.
	/// </summary>
	private static bool ScanControllers()
	{
		bool anyControllerMissing = false;
		try
		{
			foreach (BoothRecord record in Records)
			{
				RuntimeBooth runtime = GetRuntime(record);
				// coin_dozer never gets a controller and never counts as missing, so it alone
				// cannot cause the 10 second retry.
				if (record.Id == "coin_dozer")
				{
					runtime.Controller = null;
					runtime.Controllers.Clear();
					continue;
				}
				if (runtime.Controller != null) continue;
				runtime.Controllers.Clear();
				switch (record.Id)
				{
					case "box_machine": foreach (Box_Machine_Controller controller in UnityEngine.Object.FindObjectsOfType<Box_Machine_Controller>(true)) { if (controller != null) runtime.Controllers.Add(controller); } break;
					case "high_striker": foreach (High_Striker_Game controller in UnityEngine.Object.FindObjectsOfType<High_Striker_Game>(true)) { if (controller != null) runtime.Controllers.Add(controller); } break;
					case "ring_toss": foreach (Ringt_Toss_Controller controller in UnityEngine.Object.FindObjectsOfType<Ringt_Toss_Controller>(true)) { if (controller != null) runtime.Controllers.Add(controller); } break;
					case "shooting_booth": foreach (Shooting_Both_Controller controller in UnityEngine.Object.FindObjectsOfType<Shooting_Both_Controller>(true)) { if (controller != null) runtime.Controllers.Add(controller); } break;
					case "derby": foreach (Derby_Controller controller in UnityEngine.Object.FindObjectsOfType<Derby_Controller>(true)) { if (controller != null) runtime.Controllers.Add(controller); } break;
				}
				// The first found controller stands in for the booth; its instance id decides
				// whether the single-controller baselines are read again.
				MonoBehaviour? controllerObject = runtime.Controllers.FirstOrDefault();
				int instanceId = controllerObject != null ? controllerObject.GetInstanceID() : 0;
				// A rescan that finds the same first instance keeps LastRunning and LastFinished;
				// a different instance, or the first find after a miss, reads them again.
				bool changedInstance = instanceId != runtime.ControllerInstanceId;
				runtime.Controller = controllerObject;
				if (runtime.Controller != null)
				{
					if (changedInstance)
					{
						runtime.ControllerInstanceId = instanceId;
						// HasRunningState and HasFinishedState record whether those members exist
						// at all on the controller type.
						runtime.LastRunning = ReadBool(runtime.Controller, "gameRunning", false, out runtime.HasRunningState);
						runtime.LastFinished = ReadBool(runtime.Controller, "score_Finish", false, out runtime.HasFinishedState);
					}

					// Seeds a score_Finish baseline for new box machines and a gameRunning
					// baseline for new high strikers, keeps existing baselines, and removes those
					// of instances no longer found.
					var liveIds = new HashSet<int>();
					foreach (MonoBehaviour controllerItem in runtime.Controllers)
					{
						if (controllerItem == null) continue;
						int id = controllerItem.GetInstanceID();
						liveIds.Add(id);
						if (record.Id == "box_machine" && !runtime.LastControllerFinished.ContainsKey(id)) runtime.LastControllerFinished[id] = ReadBool(controllerItem, "score_Finish", false, out _);
						if (record.Id == "high_striker" && !runtime.LastControllerRunning.ContainsKey(id)) runtime.LastControllerRunning[id] = ReadBool(controllerItem, "gameRunning", false, out _);
					}
					foreach (int id in runtime.LastControllerFinished.Keys.Where(x => !liveIds.Contains(x)).ToArray()) runtime.LastControllerFinished.Remove(id);
					foreach (int id in runtime.LastControllerRunning.Keys.Where(x => !liveIds.Contains(x)).ToArray()) runtime.LastControllerRunning.Remove(id);

					ModLog.Debug($"[Spielbuden] {record.Name}: {runtime.Controllers.Count} Controller in {currentScene} erkannt.");
				}
				else
				{
					// Resetting to 0 makes the next successful find count as a changed instance.
					runtime.ControllerInstanceId = 0;
					anyControllerMissing = true;
					ModLog.Debug($"[Spielbuden] {record.Name}: kein Controller in {currentScene} erkannt – erneuter Versuch in 10 Sekunden.");
				}
			}
		}
		catch (Exception ex)
		{
			// A failed scan is treated like a missing controller, so the next try comes after 10
			// seconds.
			anyControllerMissing = true;
			ModLog.Warning($"[Spielbuden] Controller-Scan fehlgeschlagen: {ex.Message}");
		}
		return anyControllerMissing;
	}

	private static bool PollRealRound(RuntimeBooth runtime)
	{
		// The first controller is the readiness check for every booth type; each poll then walks
		// the whole Controllers list.
		if (runtime.Controller == null) return false;
		try
		{
			if (runtime.Record.Id == "ring_toss") return PollRingToss(runtime);
			if (runtime.Record.Id == "shooting_booth") return PollShootingBooth(runtime);
			if (runtime.Record.Id == "derby") return PollDerby(runtime);
			if (runtime.Record.Id == "box_machine") return PollBoxMachines(runtime);
			if (runtime.Record.Id == "high_striker") return PollHighStrikers(runtime);
		}
		catch (Exception ex) { ModLog.Warning($"[Spielbuden] Rundenauswertung {runtime.Record.Name}: {ex.Message}"); }
		// Reached for an Id without a poll, such as coin_dozer, or after a poll threw and was
		// logged.
		return false;
	}

	/// <summary>
	/// Counts a round each time a Box_Machine_Controller's score_Finish turns from false to true
	/// between polls, summed over all instances.
	/// </summary>
	private static bool PollBoxMachines(RuntimeBooth runtime)
	{
		int finishedRounds = 0;
		int bestScore = 0;
		var seenIds = new HashSet<int>();
		foreach (MonoBehaviour item in runtime.Controllers)
		{
			if (item is not Box_Machine_Controller controller || controller == null) continue;
			try
			{
				int id = controller.GetInstanceID();
				seenIds.Add(id);
				// Without a stored baseline the current value serves as the previous one, so a
				// newly seen machine that is already finished does not count.
				bool previous = runtime.LastControllerFinished.TryGetValue(id, out bool p) ? p : ReadBool(controller, "score_Finish", false, out _);
				bool current = ReadBool(controller, "score_Finish", previous, out bool found);
				// found guards against a missing member, where current is only the fallback.
				// Example: previous false and current true give one round; true then true gives
				// none.
				bool complete = found && current && !previous;
				runtime.LastControllerFinished[id] = current;
				if (!complete) continue;
				finishedRounds++;
				// Tries Score first, then machineScore, then 0; only the highest score of this
				// poll reaches RecordPlays.
				int score = ReadInt(controller, "Score", ReadInt(controller, "machineScore", 0));
				bestScore = Math.Max(bestScore, score);
				ModLog.Debug($"[Spielbuden] Boxautomat Instanz {id}: echte Runde beendet · Score={score}");
			}
			catch (Exception ex) { ModLog.Warning($"[Spielbuden] Boxautomat-Instanz auslesen: {ex.Message}"); }
		}
		foreach (int id in runtime.LastControllerFinished.Keys.Where(x => !seenIds.Contains(x)).ToArray()) runtime.LastControllerFinished.Remove(id);
		if (finishedRounds <= 0) return false;
		// All rounds of one poll are booked in one call, e.g. two machines finishing on the same
		// poll give plays=2.
		RecordPlays(runtime.Record, finishedRounds, bestScore);
		return true;
	}

	/// <summary>
	/// High striker rounds end on the opposite change: gameRunning going from true to false.
	/// Example: true, true, false books one round on the third poll.
	/// </summary>
	private static bool PollHighStrikers(RuntimeBooth runtime)
	{
		int finishedRounds = 0;
		int bestScore = 0;
		var seenIds = new HashSet<int>();
		foreach (MonoBehaviour item in runtime.Controllers)
		{
			if (item is not High_Striker_Game game || game == null) continue;
			try
			{
				int id = game.GetInstanceID();
				seenIds.Add(id);
				bool previous = runtime.LastControllerRunning.TryGetValue(id, out bool p) ? p : ReadBool(game, "gameRunning", false, out _);
				bool current = ReadBool(game, "gameRunning", previous, out bool found);
				bool complete = found && previous && !current;
				runtime.LastControllerRunning[id] = current;
				if (complete)
				{
					finishedRounds++;
					int score = ReadInt(game, "Score", 0);
					bestScore = Math.Max(bestScore, score);
					ModLog.Debug($"[Spielbuden] Hau den Lukas Instanz {id}: echte Runde beendet · Score={score}");
				}
			}
			catch (Exception ex) { ModLog.Warning($"[Spielbuden] Hau-den-Lukas-Instanz auslesen: {ex.Message}"); }
		}
		foreach (int id in runtime.LastControllerRunning.Keys.Where(x => !seenIds.Contains(x)).ToArray()) runtime.LastControllerRunning.Remove(id);
		if (finishedRounds <= 0) return false;
		RecordPlays(runtime.Record, finishedRounds, bestScore);
		return true;
	}

	/// <summary>
	/// Sums occupied stations and waiting peeps over all ring toss controllers; a station is
	/// occupied when player_In is set or peep_Routine is non-null.
	/// </summary>
	private static bool PollRingToss(RuntimeBooth runtime)
	{
		int active = 0, waiting = 0, completedRounds = 0;
		var seenKeys = new HashSet<int>();
		foreach (MonoBehaviour item in runtime.Controllers)
		{
			if (item is not Ringt_Toss_Controller controller || controller == null) continue;
			try
			{
				waiting += controller.waiting_Peeps?.Count ?? 0;
				var games = controller.ring_Toss_Games;
				if (games == null) continue;
				for (int i = 0; i < games.Count; i++)
				{
					Ring_Toss_Game game = games[i];
					if (game == null) continue;
					bool occupied = game.player_In || game.peep_Routine != null;
					if (occupied) active++;
					// Station key mixes controller instance id and station index; * binds before
					// ^, so id 10 and index 2 give 3970 ^ 2 = 3968. The multiplication wraps on
					// overflow in the default unchecked context.
					int key = controller.GetInstanceID() * 397 ^ i;
					seenKeys.Add(key);
					// A station without a baseline counts as previously free, so one already
					// occupied at its first poll counts as a new occupancy.
					bool previous = runtime.LastStationOccupied.TryGetValue(key, out bool p) && p;
					if (occupied && !previous) completedRounds++;
					runtime.LastStationOccupied[key] = occupied;
				}
			}
			catch (Exception ex) { ModLog.Warning($"[Spielbuden] Ringewerfen auslesen: {ex.Message}"); }
		}
		foreach (int key in runtime.LastStationOccupied.Keys.Where(x => !seenKeys.Contains(x)).ToArray()) runtime.LastStationOccupied.Remove(key);
		// Active and waiting counts are replaced on every poll, not accumulated.
		runtime.ActivePlayers = active;
		runtime.WaitingPlayers = waiting;
		runtime.LastActivePlayers = active;
		// Only reports whether a new occupancy started and books nothing; within this file, plays
		// for booths with HasNativeRegister true reach RecordPlays only through
		// RecordVerifiedCheckout.
		if (completedRounds <= 0) return false;
		return true;
	}

	/// <summary>
	/// Tracks each shooting station through the integer returned by mnk(); any change of it marks
	/// the station active for the next 20 seconds of unscaled time.
	/// </summary>
	private static bool PollShootingBooth(RuntimeBooth runtime)
	{
		int active = 0, waiting = 0, completedRounds = 0;
		float now = Time.unscaledTime;
		var seenKeys = new HashSet<int>();
		foreach (MonoBehaviour item in runtime.Controllers)
		{
			if (item is not Shooting_Both_Controller controller || controller == null) continue;
			try
			{
				waiting += controller.waiting_Peeps?.Count ?? 0;
				var games = controller.Shooting_Booth_Games;
				if (games == null) continue;
				for (int i = 0; i < games.Count; i++)
				{
					Shooting_Booth_Game game = games[i];
					if (game == null) continue;
					int key = controller.GetInstanceID() * 397 ^ i;
					seenKeys.Add(key);
					int counter = game.mnk();
					// A station seen for the first time uses its current value as baseline, so
					// that poll detects no change and no round.
					int previousCounter = runtime.LastStationCounters.TryGetValue(key, out int pc) ? pc : counter;
					bool wasActive = runtime.StationActiveUntil.TryGetValue(key, out float until) && until > now;
					// Only a change outside a running window counts a new round; a change inside
					// it just extends the window. Example: a change at t=100 counts one round and
					// holds until 120; another at t=110 counts none and extends to 130.
					if (counter != previousCounter)
					{
						if (!wasActive) completedRounds++;
						runtime.StationActiveUntil[key] = now + 20f;
					}
					if (runtime.StationActiveUntil.TryGetValue(key, out until) && until > now) active++;
					runtime.LastStationCounters[key] = counter;
				}
			}
			catch (Exception ex) { ModLog.Warning($"[Spielbuden] Schießbude auslesen: {ex.Message}"); }
		}
		foreach (int key in runtime.LastStationCounters.Keys.Where(x => !seenKeys.Contains(x)).ToArray()) runtime.LastStationCounters.Remove(key);
		foreach (int key in runtime.StationActiveUntil.Keys.Where(x => !seenKeys.Contains(x)).ToArray()) runtime.StationActiveUntil.Remove(key);
		runtime.ActivePlayers = active;
		runtime.WaitingPlayers = waiting;
		runtime.LastWaitingPlayers = waiting;
		runtime.LastActivePlayers = active;
		if (completedRounds <= 0) return false;
		return true;
	}

	/// <summary>
	/// The derby counts as racing when mej() returns true for any controller; meq() values, floored
	/// at 0, are summed into the busy count.
	/// </summary>
	private static bool PollDerby(RuntimeBooth runtime)
	{
		bool anyRacing = false;
		int busy = 0;
		foreach (MonoBehaviour item in runtime.Controllers)
		{
			if (item is not Derby_Controller controller || controller == null) continue;
			try
			{
				anyRacing |= controller.mej();
				busy += Math.Max(0, controller.meq());
			}
			catch (Exception ex) { ModLog.Warning($"[Spielbuden] Pferderennen auslesen: {ex.Message}"); }
		}
		bool wasRacing = runtime.LastDerbyOn;
		// While no race runs, the busy count is shown and kept in LastActivePlayers, and the
		// booking flag is cleared so the next race can be flagged.
		if (!anyRacing)
		{
			runtime.ActivePlayers = busy;
			runtime.LastActivePlayers = busy;
			runtime.WaitingPlayers = 0;
			runtime.LastDerbyOn = false;
			runtime.DerbyRoundBooked = false;
			return false;
		}

		// During a race the count stays frozen at the last value seen before it started. Example:
		// busy 3 on the last idle poll, then racing: ActivePlayers stays 3 for the whole race.
		int visibleParticipants = Math.Max(0, runtime.LastActivePlayers);
		runtime.ActivePlayers = visibleParticipants;
		runtime.WaitingPlayers = 0;
		runtime.LastDerbyOn = true;
		// Only the first racing poll after an idle one, with at least one participant, returns
		// true; a race that starts with 0 visible participants is never flagged.
		if (!wasRacing && !runtime.DerbyRoundBooked && visibleParticipants > 0)
		{
			runtime.DerbyRoundBooked = true;
			return true;
		}
		return false;
	}

	private static bool IsOccupiedShallow(object target)
	{
		if (target == null) return false;
		foreach (string name in new[] { "occupied", "isOccupied", "inUse", "active", "isPlaying", "IsUsed" })
			if (ReadBool(target, name, false, out bool value) && value) return true;
		foreach (string name in new[] { "Peep", "peep", "CurrentPeep", "currentPeep", "Player", "player", "AssignedPeep", "User" })
			if (TryRead(target, name, out object? value) && value != null && !IsUnityNull(value)) return true;
		return false;
	}

	private static bool IsUnityNull(object? value)
	{
		try { if (value is UnityEngine.Object unityObject) return unityObject == null; } catch { }
		return false;
	}

	private static IEnumerable<object> EnumerateCollection(object value)
	{
		if (value == null) yield break;
		if (value is System.Collections.IEnumerable enumerable) { foreach (object item in enumerable) yield return item; yield break; }
		Type type = value.GetType();
		int count = 0;
		try { PropertyInfo? countProperty = type.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase); if (countProperty != null) count = Convert.ToInt32(countProperty.GetValue(value)); } catch { }
		if (count <= 0) yield break;
		PropertyInfo? itemProperty = type.GetProperty("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
		MethodInfo? getItem = type.GetMethod("get_Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
		for (int i = 0; i < count; i++)
		{
			object? item = null;
			try { if (itemProperty != null) item = itemProperty.GetValue(value, new object[] { i }); else item = getItem?.Invoke(value, new object[] { i }); } catch { }
			if (item != null) yield return item;
		}
	}

	private static float ReadFloat(object target, string name, float fallback)
	{
		if (!TryRead(target, name, out object? value) || value == null) return fallback;
		try { return Convert.ToSingle(value); } catch { return fallback; }
	}

	/// <summary>
	/// Walks up from the checkout to the ancestor whose parent is named ---Stalls--- and maps that
	/// stall's name to a booth Id. An unmapped stall returns null at once without climbing further,
	/// and a null checkout skips the loop.
	/// </summary>
	internal static string? ResolveCheckout(Checkout checkout)
	{
		for (Transform? current = checkout ? checkout.transform : null; current && current.parent; current = current.parent)
		{
			if (current.parent.name != "---Stalls---") continue;
			return current.name switch
			{
				"Ringewerfen" => "ring_toss",
				"Schießbude" => "shooting_booth",
				"Pferderennen" => "derby",
				_ => null
			};
		}
		return null;
	}

	/// <summary>
	/// The booths whose Id can come out of ResolveCheckout.
	/// </summary>
	internal static bool HasNativeRegister(string id) => id is "ring_toss" or "shooting_booth" or "derby";

	/// <summary>
	/// Pushes the booth's price and open state onto the game's register, writing only values that
	/// differ.
	/// </summary>
	internal static void UpdateCheckout(string id, Checkout checkout)
	{
		BoothRecord? record = Find(id);
		if (record == null || !record.Owned || !checkout || !ModSettings.Current.EnableGameBooths) return;
		// Converts euros to cents by truncation, e.g. 2.50 gives 250 and 3.999 gives 399.
		int wantedPrice = (int)(record.PricePerPlay * 100m);
		if (checkout.Price != wantedPrice) checkout.Price = wantedPrice;
		if (checkout.Is_Open != record.Open) checkout.Is_Open = record.Open;
	}

	/// <summary>
	/// Books one play at the price the register charged, e.g. 350 cents become 3.50, instead of
	/// PricePerPlay. Returns true for any owned booth even when nothing is booked because booths
	/// are disabled or the price is 0.
	/// </summary>
	internal static bool RecordVerifiedCheckout(string id, int priceCents)
	{
		BoothRecord? record = Find(id);
		if (record == null || !record.Owned) return false;
		if (ModSettings.Current.EnableGameBooths && priceCents > 0) RecordPlays(record, 1, 0, priceCents / 100m);
		return true;
	}

	internal static bool CanCollect(BoothRecord record)
	{
		// && binds before ||: collection is refused outside the fair scene, or inside a Steam
		// lobby when not its owner.
		if (currentScene != "Altwalder_Kirmes 2" || Steam_Manager.Lobby != null && !Steam_Manager.Is_Owner) return false;
		PlayerMovement player = PlayerMovement.Instance;
		if (!player) return false;
		if (NativeRideOperations.IsAtBoothCheckout(record.Id, player.transform.position)) return true;
		// Otherwise the player must be within 5 units (squared distance 25) of any live controller
		// of the booth; coin_dozer never has one, so only the checkout test can allow it.
		return Runtime.TryGetValue(record.Id, out RuntimeBooth? runtime) && runtime.Controllers.Any(c => c && (player.transform.position - c.transform.position).sqrMagnitude <= 25f);
	}

	/// <summary>
	/// Books only for an owned and open booth; if AllowPassiveIncome refuses the gross amount
	/// nothing is recorded.
	/// </summary>
	private static void RecordPlays(BoothRecord record, int plays, int score, decimal? price = null)
	{
		if (plays <= 0 || record == null || !record.Owned || !record.Open) return;
		// Gross uses the register price when one is passed, else PricePerPlay.
		decimal grossIncome = Math.Round((price ?? record.PricePerPlay) * plays, 2);
		if (!AfkActivityManager.AllowPassiveIncome(grossIncome, "Spielbude " + record.Name)) return;
		// Costs are the prize share plus 0.25 per play. Example: ring_toss at 4.00, one play, 22
		// percent: gross 4.00, costs 0.88 + 0.25 = 1.13, cash 2.87.
		decimal costs = Math.Round((grossIncome * record.PrizeCostPercent / 100m) + (0.25m * plays), 2);
		// Cash never goes negative, while the income and cost statistics still receive the full
		// gross and costs.
		decimal cashIncome = Math.Max(0m, grossIncome - costs);
		record.PlaysToday += plays;
		record.PlaysTotal += plays;
		record.IncomeToday += grossIncome;
		record.IncomeTotal += grossIncome;
		record.CostsToday += costs;
		record.CostsTotal += costs;
		record.BestScore = Math.Max(record.BestScore, score);
		// The business register and progression receive net cash, whereas the statistics above
		// keep gross income.
		RideIncomeManager.RecordBusinessSale("booth", record.Id, cashIncome, plays);
		ProgressionTaskManager.RecordGamePlays(plays, cashIncome);
		Save();
	}

	/// <summary>
	/// Returns the existing entry or creates one bound to this record object.
	/// </summary>
	private static RuntimeBooth GetRuntime(BoothRecord record)
	{
		if (Runtime.TryGetValue(record.Id, out RuntimeBooth? existing)) return existing;
		RuntimeBooth created = new RuntimeBooth { Record = record };
		created.NextResolveAt = Time.unscaledTime + 1f;
		created.ZeroOccupancySince = Time.unscaledTime;
		Runtime[record.Id] = created;
		return created;
	}

	/// <summary>
	/// Uses the local calendar date; a record from another day gets its three daily counters zeroed
	/// while lifetime totals and BestScore stay. Saves only when something changed.
	/// </summary>
	private static void EnsureToday()
	{
		string day = DateTime.Today.ToString("yyyy-MM-dd");
		bool changed = false;
		foreach (BoothRecord record in Records)
		{
			if (string.Equals(record.StatisticsDay, day, StringComparison.Ordinal)) continue;
			record.StatisticsDay = day;
			record.PlaysToday = 0;
			record.IncomeToday = 0m;
			record.CostsToday = 0m;
			changed = true;
		}
		if (changed && Records.Count > 0) Save();
	}

	private static BoothRecord? Find(string id) => Records.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// found only says the member exists; a null value or a failed conversion still returns
	/// fallback with found true.
	/// </summary>
	private static bool ReadBool(object target, string name, bool fallback, out bool found)
	{
		found = TryRead(target, name, out object? value);
		if (!found || value == null) return fallback;
		try { return Convert.ToBoolean(value); } catch { return fallback; }
	}

	private static int ReadInt(object target, string name, int fallback)
	{
		if (!TryRead(target, name, out object? value) || value == null) return fallback;
		try { return Convert.ToInt32(value); } catch { return fallback; }
	}

	/// <summary>
	/// Looks for a non-indexed property first, then a field, by name ignoring case and including
	/// non-public members. A found member with a null value still returns true. Getter exceptions
	/// are not caught here and reach the caller's try block.
	/// </summary>
	private static bool TryRead(object target, string name, out object? value)
	{
		value = null;
		if (target == null) return false;
		Type type = target.GetType();
		PropertyInfo? property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
		if (property != null && property.GetIndexParameters().Length == 0) { value = property.GetValue(target); return true; }
		FieldInfo? field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
		if (field != null) { value = field.GetValue(target); return true; }
		return false;
	}

	/// <summary>
	/// Template factory; ownership and statistics start at their defaults.
	/// </summary>
	private static BoothRecord New(string id, string name, string controller, decimal purchasePrice, decimal pricePerPlay, decimal prizeCostPercent) => new BoothRecord { Id=id, Name=name, ControllerType=controller, PurchasePrice=purchasePrice, PricePerPlay=pricePerPlay, PrizeCostPercent=prizeCostPercent, Open=false };
	/// <summary>
	/// Copies only configuration and Open; ownership, statistics and the purchase time start empty.
	/// </summary>
	private static BoothRecord Clone(BoothRecord source) => new BoothRecord { Id=source.Id, Name=source.Name, ControllerType=source.ControllerType, PurchasePrice=source.PurchasePrice, PricePerPlay=source.PricePerPlay, PrizeCostPercent=source.PrizeCostPercent, Open=source.Open };
	/// <summary>
	/// Template values override the stored configuration so changes in Defaults take effect, while
	/// ownership and statistics stay. A stored price of 0 or less is replaced by the template price
	/// before clamping, e.g. a stored derby price of 0 becomes 5, within 3 to 6.
	/// </summary>
	private static BoothRecord Merge(BoothRecord stored, BoothRecord template) { stored.Id=template.Id; stored.Name=template.Name; stored.ControllerType=template.ControllerType; stored.PurchasePrice=template.PurchasePrice; stored.PrizeCostPercent=template.PrizeCostPercent; if (stored.PricePerPlay<=0m) stored.PricePerPlay=template.PricePerPlay; stored.PricePerPlay=Math.Clamp(stored.PricePerPlay,GetPriceBounds(stored.Id).Minimum,GetPriceBounds(stored.Id).Maximum); return stored; }
}
