/*
 * Holds the player's money balance and keeps it in a JSON file with a SHA-256 signature. The
 * signature covers the balance, server revision, last ride-cash transfer id, a hardware id and a
 * constant salt, so an edited file fails verification on Load. Income enters through AddMoney and
 * TryCollectRideCash, and spending through TryPay and ChargeBusinessCost. Each one changes
 * Balance, queues a transaction with OnlineManager and saves. Server results come in through
 * ApplyServerState and MarkServerRevision, which clear the manipulation flag. Load has to run
 * first so that Balance reflects the stored file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class MoneyManager
{
    /// <summary>
    /// Part of every signature payload, so changing it makes every existing save fail verification.
    /// </summary>
    private const string IntegritySalt = "MONEY-INTEGRITY-SALT-PLACEHOLDER";

    internal static decimal Balance { get; private set; }

    /// <summary>
    /// Only the most recent id is kept, so a repeated id is ignored only when it matches the
    /// immediately preceding transfer.
    /// </summary>
    private static Guid lastRideCashTransfer;

    /// <summary>
    /// Refuses an empty id, a non-positive amount, or any collection while the file is flagged as
    /// manipulated. A repeat of the last id returns true without paying again. An amount that would
    /// overflow is refused, not capped.
    /// </summary>
    internal static bool TryCollectRideCash(Guid id, decimal amount, string rideName)
    {
        if (id == Guid.Empty || amount <= 0m || LocalManipulationDetected)
        {
            return false;
        }
        if (lastRideCashTransfer == id)
        {
            return true;
        }
        if (amount > decimal.MaxValue - Balance)
        {
            return false;
        }

        var previous = Balance;
        var previousTransfer = lastRideCashTransfer;
        Balance += amount;
        lastRideCashTransfer = id;
        // Saves without notifying. If the write fails, both balance and transfer id are rolled
        // back and no transaction is queued; otherwise the notification follows the queued
        // transaction.
        if (!Save(notifyOnline: false))
        {
            Balance = previous;
            lastRideCashTransfer = previousTransfer;
            return false;
        }

        OnlineManager.QueueEconomyTransaction(amount, previous, Balance, "Kasse eingesammelt", rideName, nameof(TryCollectRideCash));
        OnlineManager.NotifyBalanceChanged();
        return true;
    }

    internal static long ServerRevision { get; private set; }

    /// <summary>
    /// Set when the stored signature fails and cleared only by server state, and it blocks
    /// TryCollectRideCash meanwhile.
    /// </summary>
    internal static bool LocalManipulationDetected { get; private set; }

    internal static void Load()
    {
        // Checked before LoadOrCreate, because that call can create the file and would hide the
        // difference between new and existing.
        var existed = File.Exists(ModPaths.MoneyFile);
        var save = JsonFile.LoadOrCreate(ModPaths.MoneyFile, () => new MoneySave
        {
            Balance = ModSettings.Current.StartBalance,
            ServerRevision = 0
        });

        // Only a newly created file may be unsigned. An existing file with a missing or mismatching
        // signature falls back to the signed .bak copy, then to the start balance.
        if (existed && (string.IsNullOrWhiteSpace(save.Signature)
            || !FixedEquals(save.Signature, CreateSignature(save.Balance, save.ServerRevision, save.LastRideCashTransfer))))
        {
            // A failed signature blocks ride-cash collection until the server state is applied.
            LocalManipulationDetected = true;
            ModLog.Warning("[Sicherheit] money.json wurde verändert. Lokaler Wert wird bis zum Serverabgleich nicht vertraut.");
            if (!TryLoadTrustedBackup(out save))
            {
                save = new MoneySave
                {
                    Balance = ModSettings.Current.StartBalance,
                    ServerRevision = 0
                };
            }
        }

        // A negative stored value is clamped to zero.
        Balance = Math.Max(0m, save.Balance);
        ServerRevision = Math.Max(0, save.ServerRevision);
        lastRideCashTransfer = save.LastRideCashTransfer;
        // Re-saving signs whatever was chosen, including a fallback start balance, so the file
        // matches its signature again.
        Save(notifyOnline: false);
    }

    /// <summary>
    /// A negative price is treated as zero. For example, balance 10 and price 12.50 is refused with
    /// a message and nothing changes.
    /// </summary>
    internal static bool TryPay(decimal price, string actionName)
    {
        price = Math.Max(0m, price);
        if (Balance < price)
        {
            Hud.ShowMessage($"Nicht genug Geld für {actionName}! ({price:0.00} €)", 3f);
            ModLog.Warning($"Nicht genug Geld für {actionName}.");
            return false;
        }

        var previous = Balance;
        Balance -= price;
        OnlineManager.QueueEconomyTransaction(-price, previous, Balance, "Ausgabe", actionName, "MoneyManager.TryPay");
        Save();
        Hud.ShowMessage($"{actionName}: -{price:0.00} €", 2.5f);
        return true;
    }

    /// <summary>
    /// Takes as much as the balance allows and returns the amount actually paid; for example,
    /// balance 30 and cost 50 pays 30, leaves 0 and logs the shortfall. No transaction is queued
    /// when nothing is paid, but the file is still saved.
    /// </summary>
    internal static decimal ChargeBusinessCost(decimal amount, string actionName)
    {
        amount = Math.Max(0m, amount);
        if (amount <= 0m)
        {
            return 0m;
        }

        var paid = Math.Min(Balance, amount);
        var previous = Balance;
        Balance -= paid;
        if (paid > 0m)
        {
            OnlineManager.QueueEconomyTransaction(-paid, previous, Balance, "Betriebskosten", actionName, "MoneyManager.ChargeBusinessCost");
        }
        Save();
        if (paid < amount)
        {
            Hud.ShowMessage($"{actionName}: -{paid:0.00} € (Konto leer)", 4f);
            ModLog.Warning($"[Betriebskosten] {actionName}: nur {paid:0.00} € von {amount:0.00} € bezahlt.");
        }
        else
        {
            Hud.ShowMessage($"{actionName}: -{paid:0.00} €", 3f);
        }
        return paid;
    }

    /// <summary>
    /// Gibt den tatsächlich gutgeschriebenen Betrag zurück. Der Cap wird vor der Addition
    /// geprüft.
    /// </summary>
    internal static decimal AddMoney(decimal amount, string source = "Sonstige Einnahme", string detail = "", [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        amount = Math.Max(0m, amount);
        if (amount <= 0m)
        {
            return 0m;
        }

        var previous = Balance;
        Balance = amount <= decimal.MaxValue - Balance ? Balance + amount : decimal.MaxValue;
        // Callers receive only the amount actually added, which is less than requested when the
        // balance hits decimal.MaxValue.
        var positiveDelta = Balance - previous;
        if (positiveDelta > 0m)
        {
            OnlineManager.QueueEconomyTransaction(
                positiveDelta,
                previous,
                Balance,
                source,
                detail,
                caller);
        }
        Save();
        return positiveDelta;
    }

    /// <summary>
    /// Clears the revision and transfer id, but not LocalManipulationDetected.
    /// </summary>
    internal static void ResetToStartBalance()
    {
        Balance = Math.Max(0m, ModSettings.Current.StartBalance);
        ServerRevision = 0;
        lastRideCashTransfer = Guid.Empty;
        Save();
        ModLog.Debug($"[Unternehmen] Kontostand auf {Balance:0.00} € zurückgesetzt.");
    }

    /// <summary>
    /// The server value replaces the local one and clears the manipulation flag. No transaction is
    /// queued, because this is not income or spending.
    /// </summary>
    internal static void ApplyServerState(decimal balance, long revision)
    {
        Balance = Math.Max(0m, balance);
        ServerRevision = Math.Max(0, revision);
        LocalManipulationDetected = false;
        Save(notifyOnline: false);
        ModLog.Debug($"[Online] Verbindlicher Server-Kontostand übernommen: {Balance:0.00} € (Revision {ServerRevision}).");
    }

    /// <summary>
    /// The revision only moves forward; for example, current 7 and incoming 5 keeps 7.
    /// </summary>
    internal static void MarkServerRevision(long revision)
    {
        ServerRevision = Math.Max(ServerRevision, revision);
        LocalManipulationDetected = false;
        Save(notifyOnline: false);
    }

    internal static void Save() => Save(notifyOnline: true);

    /// <summary>
    /// Returns false when the write fails, and in that case the online notification is skipped.
    /// </summary>
    private static bool Save(bool notifyOnline)
    {
        var save = new MoneySave { Balance = Balance, ServerRevision = ServerRevision, LastRideCashTransfer = lastRideCashTransfer };
        save.Signature = CreateSignature(save.Balance, save.ServerRevision, save.LastRideCashTransfer);
        if (!JsonFile.TrySave(ModPaths.MoneyFile, save))
        {
            return false;
        }
        if (notifyOnline)
        {
            OnlineManager.NotifyBalanceChanged();
        }
        return true;
    }


    /// <summary>
    /// Reads the ".bak" file next to the money file and accepts it only if its signature verifies.
    /// Any read or parse exception gives false, and the caller then falls back to the start
    /// balance.
    /// </summary>
    private static bool TryLoadTrustedBackup(out MoneySave? save)
    {
        save = null;
        try
        {
            var backup = ModPaths.MoneyFile + ".bak";
            if (!File.Exists(backup))
            {
                return false;
            }
            var json = File.ReadAllText(backup);
            save = JsonSerializer.Deserialize<MoneySave>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return save is not null
                   && !string.IsNullOrWhiteSpace(save.Signature)
                   && FixedEquals(save.Signature, CreateSignature(save.Balance, save.ServerRevision, save.LastRideCashTransfer));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The balance is written with two decimals, so values that differ only beyond the second
    /// decimal sign the same. The transfer id is added only when it is not empty. The result is
    /// uppercase hex.
    /// </summary>
    private static string CreateSignature(decimal balance, long revision, Guid transfer)
    {
        var hardware = Licensing.HardwareIdProvider.GetCurrent();
        var payload = FormattableString.Invariant($"{balance:0.00}|{revision}|{hardware}|{IntegritySalt}");
        if (transfer != Guid.Empty)
        {
            payload += "|" + transfer.ToString("N");
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Compares the decoded bytes, so hex case does not matter, and invalid hex gives false instead
    /// of throwing. FixedTimeEquals runs only when both lengths are equal.
    /// </summary>
    private static bool FixedEquals(string a, string b)
    {
        try
        {
            var left = Convert.FromHexString(a);
            var right = Convert.FromHexString(b);
            return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// On-disk shape of money.json and of its backup.
    /// </summary>
    private sealed class MoneySave
    {
        public decimal Balance { get; set; }
        public long ServerRevision { get; set; }
        public Guid LastRideCashTransfer { get; set; }
        public string Signature { get; set; } = string.Empty;
    }
}
