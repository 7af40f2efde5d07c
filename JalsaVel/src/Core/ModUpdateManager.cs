/*
 * Checks a remote JSON manifest for a newer build of the mod, downloads and verifies the DLL, and
 * records it in a pending-update file that an external helper process uses after the game exits.
 * Initialize loads the config and schedules the first check, and Update, polled every frame, fires
 * RequestCheck after the startup delay and then on a fixed interval. Checks and downloads both go
 * through StartOperation, which uses the requestRunning flag under StateLock so that at most one
 * async operation runs at a time. The status and error text it sets is read by the UI through the
 * locked getters. Once a download is verified and recorded, RestartGame launches the helper with
 * this process id and the pending file path, then quits.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class ModUpdateManager
{
    private const string Prefix = "[ModUpdate]";
    private const float StartupDelaySeconds = 3f;
    /// <summary>
    /// 21600 seconds is six hours between automatic checks after the first one.
    /// </summary>
    private const float AutomaticCheckIntervalSeconds = 21600f;
    /// <summary>
    /// Built in the static constructor with redirects disabled, so a 3xx response fails
    /// EnsureSuccessStatusCode instead of being followed to a host that IsOfficialArtifact never
    /// checked.
    /// </summary>
    private static readonly HttpClient Http;
    private static readonly JsonSerializerOptions JsonOptions;
    /// <summary>
    /// Guards requestRunning, availableManifest, pendingInstall, status and lastError, which async
    /// operations write while the UI reads them through the getters.
    /// </summary>
    private static readonly object StateLock = new();
    private static UpdateConfig? config;
    /// <summary>
    /// Holds the last valid manifest, even one that is not newer, so AvailableVersion can show the
    /// remote version.
    /// </summary>
    private static UpdateManifest? availableManifest;
    private static bool requestRunning;
    private static bool pendingInstall;
    /// <summary>
    /// Set once the helper process has started, so later shutdown calls report success without
    /// launching a second helper.
    /// </summary>
    private static bool updaterLaunchAttempted;
    /// <summary>
    /// Measured in Time.unscaledTime seconds, so pausing or changing the time scale does not delay
    /// checks.
    /// </summary>
    private static float nextCheckAt;
    private static string status = "Nicht initialisiert";
    private static string lastError = string.Empty;
    /// <summary>
    /// Makes the "startup check begins" log line appear only for the first automatic check.
    /// </summary>
    private static bool startupCheckLogged;

    internal static bool IsBusy
    {
        get
        {
            lock (StateLock)
            {
                return requestRunning;
            }
        }
    }

    /// <summary>
    /// Compares again on every read, so a stored manifest that is equal to or older than the
    /// current version counts as no update; for example, remote 1.2.0 against current 1.2.0 gives
    /// false.
    /// </summary>
    internal static bool HasUpdate
    {
        get
        {
            lock (StateLock)
            {
                return availableManifest is not null && IsNewer(availableManifest.Version, CurrentVersion);
            }
        }
    }

    internal static bool PendingInstall
    {
        get
        {
            lock (StateLock)
            {
                return pendingInstall;
            }
        }
    }

    /// <summary>
    /// Returns "-" until a manifest has been loaded.
    /// </summary>
    internal static string AvailableVersion
    {
        get
        {
            lock (StateLock)
            {
                return availableManifest?.Version ?? "-";
            }
        }
    }

    internal static string Message
    {
        get
        {
            lock (StateLock)
            {
                return availableManifest?.Message ?? string.Empty;
            }
        }
    }

    internal static string Status
    {
        get
        {
            lock (StateLock)
            {
                return status;
            }
        }
    }

    internal static string LastError
    {
        get
        {
            lock (StateLock)
            {
                return lastError;
            }
        }
    }

    /// <summary>
    /// Must run before Update or any request; until it does, config is null and CanRun rejects
    /// everything. pendingInstall comes from the file's existence, so a download finished in an
    /// earlier session is still reported after a restart.
    /// </summary>
    internal static void Initialize()
    {
        config = JsonFile.LoadOrCreate(ModPaths.UpdateConfigFile, () => new UpdateConfig());
        pendingInstall = File.Exists(ModPaths.PendingUpdateFile);
        if (!config.Enabled)
        {
            SetStatus("Update-Prüfung deaktiviert");
            return;
        }

        if (!IsManifestUrlValid())
        {
            SetStatus("Noch nicht konfiguriert");
            ModLog.Debug($"{Prefix} Manifest-URL in {ModPaths.UpdateConfigFile} eintragen.");
            return;
        }

        SetStatus(pendingInstall ? "Update wird beim Neustart installiert" : "Automatische Update-Prüfung wird vorbereitet …");
        // Waits a few seconds after initialization before the first check, instead of checking
        // immediately.
        nextCheckAt = Time.unscaledTime + StartupDelaySeconds;
        startupCheckLogged = false;
        ModLog.Debug($"{Prefix} Automatische Startprüfung aktiviert · aktuelle Version {CurrentVersion} · Check in {StartupDelaySeconds:0} Sek.");
    }

    /// <summary>
    /// Returns cheaply on most frames and does work only when checks are enabled, the URL passes
    /// IsOfficialArtifact, nothing is running and the scheduled time has passed.
    /// </summary>
    internal static void Update()
    {
        if (config?.Enabled != true || !IsManifestUrlValid() || requestRunning || Time.unscaledTime < nextCheckAt)
        {
            return;
        }

        // The next time is scheduled before the request starts, so a failing check also waits the
        // full interval before retrying.
        nextCheckAt = Time.unscaledTime + AutomaticCheckIntervalSeconds;
        if (!startupCheckLogged)
        {
            startupCheckLogged = true;
            ModLog.Debug($"{Prefix} Automatische Update-Prüfung beim Spielstart beginnt …");
        }
        RequestCheck();
    }

    /// <summary>
    /// Manual trigger. If an operation is already running, StartOperation ignores the call without
    /// an error.
    /// </summary>
    internal static void RequestCheck()
    {
        if (!CanRun())
        {
            return;
        }

        StartOperation(CheckForUpdateAsync, "Suche nach Update …");
    }

    /// <summary>
    /// Needs an earlier check to have stored a manifest newer than CurrentVersion.
    /// </summary>
    internal static void RequestDownload()
    {
        if (!CanRun())
        {
            return;
        }
        if (!HasUpdate)
        {
            SetError("Es wurde noch kein neues Update gefunden.");
            return;
        }

        StartOperation(DownloadUpdateAsync, "Update wird heruntergeladen …");
    }

    /// <summary>
    /// Puts the reason for refusing into the error status, so the UI can show why nothing happened.
    /// </summary>
    private static bool CanRun()
    {
        if (config?.Enabled != true)
        {
            SetError("Update-Prüfung ist deaktiviert.");
            return false;
        }
        if (!IsManifestUrlValid())
        {
            SetError("Manifest-URL fehlt in update_config.json.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Tests and sets requestRunning inside one lock, so two callers cannot both start an
    /// operation. It also clears any previous error.
    /// </summary>
    private static void StartOperation(Func<Task> action, string pendingStatus)
    {
        lock (StateLock)
        {
            if (requestRunning)
            {
                return;
            }
            requestRunning = true;
            status = pendingStatus;
            lastError = string.Empty;
        }
        // Fire and forget. Exceptions are caught and turned into status text in RunOperationAsync,
        // not raised here.
        _ = RunOperationAsync(action);
    }

    /// <summary>
    /// Any exception becomes the error status plus a warning. The finally block releases
    /// requestRunning even when the action fails.
    /// </summary>
    private static async Task RunOperationAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
            ModLog.Warning($"{Prefix} {exception.Message}");
        }
        finally
        {
            lock (StateLock)
            {
                requestRunning = false;
            }
        }
    }

    private static async Task CheckForUpdateAsync()
    {
        // The manifest is capped at 16 KiB, and a no-cache request is sent so a cached older
        // manifest is not reused.
        var json = await ReadBoundedAsync(config!.ManifestUrl, 16 * 1024, revalidate: true);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions)
                       ?? throw new InvalidOperationException("Das Update-Manifest ist ungültig.");
        ValidateManifest(manifest);

        lock (StateLock)
        {
            availableManifest = manifest;
        }
        if (!IsNewer(manifest.Version, CurrentVersion))
        {
            SetStatus("Aktuell · Version " + CurrentVersion);
            ModLog.Debug($"{Prefix} Installierte Version {CurrentVersion} ist aktuell.");
            return;
        }

        SetStatus("Version " + manifest.Version + " verfügbar");
        ModLog.Debug($"{Prefix} Neue Version {manifest.Version} verfügbar. {manifest.Message}");
        // The automatic download runs inside the same operation, so requestRunning stays true
        // until it ends. It is skipped when an install is already pending.
        if (config!.AutoDownload && !pendingInstall)
        {
            ModLog.Debug($"{Prefix} AutoDownload ist aktiv · Version {manifest.Version} wird automatisch heruntergeladen.");
            await DownloadUpdateAsync();
        }
    }

    /// <summary>
    /// Takes a snapshot of the manifest under the lock, then validates it again, because a manual
    /// download can follow a check from much earlier.
    /// </summary>
    private static async Task DownloadUpdateAsync()
    {
        UpdateManifest manifest;
        lock (StateLock)
        {
            manifest = availableManifest ?? throw new InvalidOperationException("Kein Update-Manifest geladen.");
        }
        ValidateManifest(manifest);

        Directory.CreateDirectory(ModPaths.UpdateDirectory);
        var tempFile = Path.Combine(ModPaths.UpdateDirectory, "JalsaVel." + manifest.Version + ".download");
        if (!IsNewer(manifest.Version, CurrentVersion))
        {
            throw new InvalidOperationException("Das Update ist nicht neuer als die installierte Version.");
        }

        // The DLL is capped at 32 MiB.
        var data = await ReadBoundedAsync(manifest.DownloadUrl, 32 * 1024 * 1024);
        await File.WriteAllBytesAsync(tempFile, data);
        // The hash is taken from the written file rather than the in-memory buffer. On a mismatch
        // the file is deleted before the error is thrown.
        var hash = ComputeSha256(tempFile);
        if (!hash.Equals(NormalizeHash(manifest.Sha256), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempFile);
            throw new InvalidOperationException("SHA-256-Prüfung fehlgeschlagen. Das Update wurde verworfen.");
        }

        // Reads the assembly metadata without running the file. The name must be JalsaVel and the
        // version must be the manifest version with revision 0; for example, manifest 1.4.2
        // requires assembly version 1.4.2.0.
        var downloadedName = AssemblyName.GetAssemblyName(tempFile);
        var expectedVersion = Version.Parse(manifest.Version);
        if (downloadedName.Name != "JalsaVel"
            || downloadedName.Version != new Version(expectedVersion.Major, expectedVersion.Minor, expectedVersion.Build, 0))
        {
            File.Delete(tempFile);
            throw new InvalidOperationException("DLL und Release-Version stimmen nicht überein.");
        }

        // Location can be empty, for example for an assembly loaded from bytes. In that case a
        // Mods folder under the current directory is assumed.
        var targetFile = typeof(MainMod).Assembly.Location;
        if (string.IsNullOrWhiteSpace(targetFile))
        {
            targetFile = Path.Combine(Environment.CurrentDirectory, "Mods", "JalsaVel.dll");
        }
        // This record, with source, target, backup path and verified hash, is what the helper is
        // given through the pending file path.
        var pending = new PendingUpdate
        {
            SourceFile = tempFile,
            TargetFile = targetFile,
            BackupFile = targetFile + ".bak",
            Version = manifest.Version,
            Sha256 = hash
        };
        // If saving fails, the downloaded file stays on disk but pendingInstall is not set.
        if (!JsonFile.TrySave(ModPaths.PendingUpdateFile, pending))
        {
            throw new IOException("Die Update-Vormerkung konnte nicht gespeichert werden.");
        }

        lock (StateLock)
        {
            pendingInstall = true;
        }
        SetStatus("Version " + manifest.Version + " bereit · Spiel neu starten");
        ModLog.Debug($"{Prefix} Update heruntergeladen. Installation erfolgt nach dem Beenden.");
    }

    /// <summary>
    /// Returns true when the helper started now or earlier. It returns false when nothing is
    /// pending, the helper executable is missing from the mod folder, or the start throws. The
    /// pending file is left in place in every case.
    /// </summary>
    internal static bool ShutdownAndLaunchUpdater()
    {
        if (updaterLaunchAttempted)
        {
            return true;
        }

        if (!File.Exists(ModPaths.PendingUpdateFile))
        {
            return false;
        }

        try
        {
            var mods = Path.GetDirectoryName(typeof(MainMod).Assembly.Location)
                       ?? Path.Combine(Environment.CurrentDirectory, "Mods");
            var updater = Path.Combine(mods, "GalriniaModUpdater.exe");
            if (!File.Exists(updater))
            {
                SetError("GalriniaModUpdater.exe fehlt im Mods-Ordner. Das Update bleibt vorgemerkt.");
                ModLog.Warning($"{Prefix} Update-Helfer fehlt. Die vorhandene Mod bleibt installiert.");
                return false;
            }

            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = updater,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = mods,
                ArgumentList =
                {
                    "--pid",
                    Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                    "--pending",
                    Path.GetFullPath(ModPaths.PendingUpdateFile)
                }
            });
            // Process.Start can return null without throwing, and that case counts as not
            // launched.
            updaterLaunchAttempted = process is not null;
            return updaterLaunchAttempted;
        }
        catch (Exception exception)
        {
            SetError($"Update-Helfer konnte nicht gestartet werden: {exception.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Quits only after the helper has launched. Otherwise it keeps the error already set by
    /// ShutdownAndLaunchUpdater, or sets one when nothing is pending.
    /// </summary>
    internal static void RestartGame()
    {
        if (ShutdownAndLaunchUpdater())
        {
            SetStatus("Spiel wird beendet. Danach über Steam neu starten.");
            Application.Quit();
            return;
        }
        if (!File.Exists(ModPaths.PendingUpdateFile))
        {
            SetError("Es ist kein Update zur Installation bereit.");
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs on the default port, with no user info, on one fixed host
    /// and under one fixed path prefix; for example, the same URL with port 8443 is rejected.
    /// </summary>
    private static bool IsOfficialArtifact(string? link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        return uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && string.Equals(uri.Host, "mod-updates.example", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith("/storage/v1/object/public/mod-updates/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The URL is checked before any request is made. Headers are read first so the body is not
    /// buffered before the size checks run. Content-Length rejects large files early, but it can be
    /// missing, so the loop checks again; with a 16384-byte limit, 16000 bytes plus a 1000-byte
    /// chunk gives 17000 and throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(string? url, int limit, bool revalidate = false)
    {
        if (!IsOfficialArtifact(url))
        {
            throw new InvalidOperationException("Update-Quelle liegt außerhalb des offiziellen Release-Ordners.");
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (revalidate)
        {
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        }
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new InvalidOperationException("Update-Datei überschreitet die zulässige Größe.");
        }
        // A separate 45-second token bounds the body reading, which happens after SendAsync has
        // returned.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (output.Length + read > limit)
            {
                throw new InvalidOperationException("Update-Datei überschreitet die zulässige Größe.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private static void ValidateManifest(UpdateManifest manifest)
    {
        if (!Version.TryParse(manifest.Version, out var version) || version.Build < 0 || version.Revision != -1)
        {
            throw new InvalidOperationException("Ungültige Versionsnummer im Manifest.");
        }
        if (!IsOfficialArtifact(manifest.DownloadUrl))
        {
            throw new InvalidOperationException("Die Download-URL ist nicht im offiziellen Release-Ordner.");
        }
        var hash = NormalizeHash(manifest.Sha256);
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Im Manifest fehlt ein gültiger SHA-256-Wert.");
        }
        if (!string.Equals(Path.GetFileName(manifest.FileName), "JalsaVel.dll", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Das Manifest enthält einen unerwarteten Dateinamen.");
        }
    }

    private static bool IsManifestUrlValid() => IsOfficialArtifact(config?.ManifestUrl);

    /// <summary>
    /// Returns false if either side does not parse. Versions are compared part by part as numbers,
    /// so 1.10.0 is newer than 1.9.0.
    /// </summary>
    private static bool IsNewer(string? remote, string local)
    {
        return Version.TryParse(remote, out var remoteVersion)
               && Version.TryParse(local, out var localVersion)
               && remoteVersion > localVersion;
    }

    private static string ComputeSha256(string file)
    {
        using var stream = File.OpenRead(file);
        using var sha = SHA256.Create();
        // Lowercase hex matches the output of NormalizeHash, although the comparison also ignores
        // case.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Removes spaces and dashes, so hashes written in groups or with dashes still compare equal.
    /// </summary>
    private static string NormalizeHash(string? value)
        => (value ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// A status change also clears the error, so old errors do not linger after a later success.
    /// </summary>
    private static void SetStatus(string value)
    {
        lock (StateLock)
        {
            status = value;
            lastError = string.Empty;
        }
    }

    /// <summary>
    /// Sets the status to the fixed error label and keeps the detail text in lastError.
    /// </summary>
    private static void SetError(string value)
    {
        lock (StateLock)
        {
            status = "Fehler";
            lastError = value;
        }
    }

    /// <summary>
    /// Loaded from UpdateConfigFile, or created there with these defaults when the file is missing.
    /// </summary>
    private sealed class UpdateConfig
    {
        public bool Enabled { get; set; } = true;
        public bool AutoDownload { get; set; } = true;
        public string? ManifestUrl { get; set; } = "https://mod-updates.example/storage/v1/object/public/mod-updates/update.json";
    }

    /// <summary>
    /// JSON property names come from the attributes and are matched case-insensitively through
    /// JsonOptions.
    /// </summary>
    private sealed class UpdateManifest
    {
        [JsonPropertyName("version")] public string? Version { get; set; } = string.Empty;
        [JsonPropertyName("fileName")] public string? FileName { get; set; } = "JalsaVel.dll";
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; } = string.Empty;
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; } = string.Empty;
        [JsonPropertyName("message")] public string? Message { get; set; } = string.Empty;
        [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    }

    /// <summary>
    /// Written to PendingUpdateFile for the helper to read.
    /// </summary>
    private sealed class PendingUpdate
    {
        public string? SourceFile { get; set; } = string.Empty;
        public string? TargetFile { get; set; } = string.Empty;
        public string? BackupFile { get; set; } = string.Empty;
        public string? Version { get; set; } = string.Empty;
        public string? Sha256 { get; set; } = string.Empty;
    }

    static ModUpdateManager()
    {
        CurrentVersion = typeof(ModUpdateManager).Assembly.GetName().Version!.ToString(3);
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
        JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
    }

    internal static readonly string CurrentVersion;
}
