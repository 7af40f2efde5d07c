/*
 * Installs a versioned caravan asset pack on disk, keeps it current, and triggers its runtime
 * preload. Initialize must run first: it creates the directories, loads the config, installs a
 * bundled seed zip if nothing valid is installed, and schedules the first remote check. Update,
 * called each frame, performs a requested preload and periodically starts CheckAndDownloadAsync.
 * That check fetches a JSON manifest, validates it, and downloads, hash-checks and installs a
 * newer package. Installation extracts into a staging folder, then moves it to a folder named by
 * the version. The installed version is found again by scanning those folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine;

namespace JalsaVel.Core
{
    internal static class CaravanAssetManager
    {
        /// <summary>
        /// Persisted via JsonFile. By default checks and automatic download are enabled.
        /// </summary>
        private sealed class AssetConfig
        {
            public bool Enabled { get; set; } = true;
            public bool AutoDownload { get; set; } = true;
            public string ManifestUrl { get; set; } =
                "https://assets.example/storage/v1/object/public/mod-assets/caravan/manifest.json";
        }

        /// <summary>
        /// Fields read from the remote manifest JSON. ValidateManifest checks them before any
        /// download.
        /// </summary>
        private sealed class RemoteManifest
        {
            [JsonPropertyName("assetVersion")] public string AssetVersion { get; set; } = "";
            [JsonPropertyName("fileName")] public string FileName { get; set; } = "GalriniaCaravanAssetPack_BSCENE_1_0_1.zip";
            [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
            [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
            [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
            [JsonPropertyName("credits")] public string Credits { get; set; } = "";
        }

        private const string Prefix = "[CaravanAssets]";
        /// <summary>
        /// Version given to a seed-package install, and fallback folder name when nothing is
        /// detected.
        /// </summary>
        private const string RequiredAssetVersion = "1.0.1";
        private const string SeedPackageName = "GalriniaCaravanAssetPack_BSCENE_1_0_1.zip";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        private const float StartupDelay = 2.5f;
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
        };

        /// <summary>
        /// Seconds between remote checks, applied after successes and failures alike.
        /// </summary>
        private const float RetryDelay = 300f;
        private static AssetConfig config;
        private static string status = "Nicht initialisiert";
        private static string lastError = "";
        private static string installedVersion = "";
        /// <summary>
        /// Set and cleared by CheckAndDownloadAsync. Update starts no new check while it is true.
        /// </summary>
        private static bool requestRunning;
        private static float nextCheckAt;
        /// <summary>
        /// Set by any successful install. Consumed once by Update to preload.
        /// </summary>
        private static bool runtimePreloadRequested;

        internal static string Status { get { return status; } }
        internal static string LastError { get { return lastError; } }
        internal static string InstalledVersion { get { return installedVersion; } }
        internal static string InstalledDirectory
        {
            get
            {
                // With nothing detected, this points at the folder for RequiredAssetVersion.
                return GetInstalledDirectory(string.IsNullOrWhiteSpace(installedVersion) ? RequiredAssetVersion : installedVersion);
            }
        }
        internal static bool IsInstalled
        {
            get
            {
                // Needs a detected version and both runtime files. The credits file is checked
                // only during installation.
                return !string.IsNullOrWhiteSpace(installedVersion)
                    && File.Exists(Path.Combine(InstalledDirectory, "CaravanMaterials.json"))
                    && File.Exists(Path.Combine(InstalledDirectory, "CaravanScene.bin"));
            }
        }

        internal static void Initialize()
        {
            Directory.CreateDirectory(ModPaths.CaravanAssetsDirectory);
            Directory.CreateDirectory(ModPaths.CaravanAssetIncomingDirectory);
            config = JsonFile.LoadOrCreate(ModPaths.CaravanAssetConfigFile, () => new AssetConfig());
            // Detect first so an existing install skips the seed, then again to pick up whichever
            // folder is now highest.
            installedVersion = DetectInstalledVersion();
            TryInstallSeedPackage();
            installedVersion = DetectInstalledVersion();
            if (IsInstalled)
            {
                status = "Wohnwagen-Assets " + RequiredAssetVersion + " lokal bereit";
                // The preload itself is deferred to Update.
                runtimePreloadRequested = true;
            }
            else
            {
                status = "Wohnwagen-Assets werden vorbereitet …";
            }
            // First remote check about 2.5 s after this call.
            nextCheckAt = Time.unscaledTime + StartupDelay;
        }

        internal static void Update()
        {
            // The flag is cleared before the attempt, so a failed preload is not retried until
            // another install sets it again.
            if (runtimePreloadRequested && IsInstalled && !CaravanRuntimeLoader.IsLoaded)
            {
                runtimePreloadRequested = false;
                try
                {
                    status = "Wohnwagen wird vorgeladen …";
                    CaravanRuntimeLoader.Preload(InstalledDirectory);
                    status = "Wohnwagen " + RequiredAssetVersion + " vollständig vorgeladen";
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    status = "Wohnwagen-Assets konnten nicht geladen werden";
                    ModLog.Error(Prefix + " Runtime-Preload fehlgeschlagen: " + ex);
                }
            }

            var c = config;
            // Before Initialize, config is null, so no check is started.
            if (c == null || !c.Enabled || requestRunning || Time.unscaledTime < nextCheckAt) return;
            // The next slot is scheduled before starting, so a failed check is retried after
            // RetryDelay.
            nextCheckAt = Time.unscaledTime + RetryDelay;
            _ = CheckAndDownloadAsync();
        }

        private static async Task CheckAndDownloadAsync()
        {
            requestRunning = true;
            lastError = "";
            try
            {
                // A missing or non-HTTPS manifest URL stops the check. The status changes only
                // when nothing is installed.
                if (!IsManifestUrlValid())
                {
                    if (!IsInstalled) status = "Asset-Manifest noch nicht konfiguriert";
                    return;
                }
                status = IsInstalled ? "Prüfe Wohnwagen-Asset-Version …" : "Lade Wohnwagen-Manifest …";
                string json = await Http.GetStringAsync(config.ManifestUrl);
                var manifest = JsonSerializer.Deserialize<RemoteManifest>(json, JsonOptions)
                    ?? throw new InvalidOperationException("Asset-Manifest ist ungültig.");
                ValidateManifest(manifest);
                // Example: remote 1.0.2 over installed 1.0.1 proceeds to download; 1.0.1 over
                // 1.0.1 counts as current. An unparseable version also counts as current.
                if (IsInstalled && !IsNewer(manifest.AssetVersion, installedVersion))
                {
                    status = "Wohnwagen-Assets " + installedVersion + " aktuell";
                    return;
                }
                // With AutoDownload off, only availability is reported.
                if (!config.AutoDownload)
                {
                    status = "Wohnwagen-Assets " + manifest.AssetVersion + " verfügbar";
                    return;
                }
                await DownloadAndInstallAsync(manifest);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                status = IsInstalled ? "Wohnwagen lokal verfügbar · Remote-Prüfung fehlgeschlagen" : "Wohnwagen-Download fehlgeschlagen";
                ModLog.Warning("[CaravanAssets] " + ex.Message);
            }
            finally { requestRunning = false; }
        }

        private static async Task DownloadAndInstallAsync(RemoteManifest manifest)
        {
            status = "Wohnwagen " + manifest.AssetVersion + " wird heruntergeladen …";
            Directory.CreateDirectory(ModPaths.CaravanAssetIncomingDirectory);
            // ValidateManifest has limited FileName to a bare .zip name, so this path stays inside
            // the incoming folder.
            string temp = Path.Combine(ModPaths.CaravanAssetIncomingDirectory, manifest.FileName + ".download");
            // The whole package is buffered in memory and limited by the 3-minute client timeout.
            byte[] data = await Http.GetByteArrayAsync(manifest.DownloadUrl);
            await File.WriteAllBytesAsync(temp, data);
            // Compared ignoring case, after spaces and dashes are stripped from the manifest hash.
            // On a mismatch the temp file is removed and nothing is installed.
            if (!ComputeSha256(temp).Equals(NormalizeHash(manifest.Sha256), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(temp); } catch {}
                throw new InvalidOperationException("SHA-256 des Wohnwagenpakets stimmt nicht.");
            }
            InstallPackage(temp, manifest.AssetVersion);
            try { File.Delete(temp); } catch {}
            installedVersion = manifest.AssetVersion;
            // If the runtime already loaded assets, the new files take effect only after a
            // restart.
            if (CaravanRuntimeLoader.IsLoaded)
                status = "Wohnwagen " + manifest.AssetVersion + " installiert · aktiv nach Neustart";
            else
            {
                status = "Wohnwagen " + manifest.AssetVersion + " installiert · wird vorgeladen";
                runtimePreloadRequested = true;
            }
            ModLog.Warning("[CaravanAssets] Asset " + manifest.AssetVersion + " installiert. Dieses Paket bleibt lokal gecacht und muss bei DLL-Updates nicht erneut geladen werden.");
        }

        private static void TryInstallSeedPackage()
        {
            if (IsInstalled) return;
            // Candidates are tried in order. The first that installs wins; a failing one is logged
            // and the next is tried.
            string modDirectory = Path.GetDirectoryName(typeof(MainMod).Assembly.Location) ?? "";
            string[] candidates =
            {
                Path.Combine(ModPaths.CaravanAssetIncomingDirectory, SeedPackageName),
                Path.Combine(modDirectory, SeedPackageName),
                Path.Combine(modDirectory, "ReleaseAssets", SeedPackageName),
                Path.Combine(Environment.CurrentDirectory, "Mods", SeedPackageName),
            };
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    status = "Lokales Wohnwagenpaket wird installiert …";
                    InstallPackage(candidate, RequiredAssetVersion);
                    installedVersion = RequiredAssetVersion;
                    runtimePreloadRequested = true;
                    ModLog.Warning("[CaravanAssets] Seed-Paket installiert: " + candidate);
                    return;
                }
                catch (Exception ex)
                {
                    ModLog.Warning(Prefix + " Seed-Paket '" + candidate + "' konnte nicht installiert werden: " + ex.Message);
                }
            }
        }

        private static void InstallPackage(string zipFile, string version)
        {
            if (string.IsNullOrWhiteSpace(zipFile) || !File.Exists(zipFile))
                throw new FileNotFoundException("Wohnwagenpaket wurde nicht gefunden.", zipFile);
            string target = GetInstalledDirectory(version);
            string stage = target + ".staging";
            // Removes a staging folder left by an interrupted earlier install.
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            Directory.CreateDirectory(stage);
            ZipFile.ExtractToDirectory(zipFile, stage, overwriteFiles: true);
            string materials = Path.Combine(stage, "CaravanMaterials.json");
            string scene = Path.Combine(stage, "CaravanScene.bin");
            string credits = Path.Combine(stage, "CREDITS_LICENSE.txt");
            // All three files must be present in the archive root, or the staging folder is
            // discarded.
            if (!File.Exists(materials) || !File.Exists(scene) || !File.Exists(credits))
            {
                Directory.Delete(stage, recursive: true);
                throw new InvalidOperationException("Wohnwagenpaket ist unvollständig.");
            }
            // The old folder is deleted first because Directory.Move will not overwrite an
            // existing directory.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(stage, target);
        }

        private static string DetectInstalledVersion()
        {
            if (!Directory.Exists(ModPaths.CaravanAssetsDirectory)) return "";
            Version best = null;
            string bestName = "";
            foreach (string directory in Directory.GetDirectories(ModPaths.CaravanAssetsDirectory))
            {
                string name = Path.GetFileName(directory);
                Version version;
                // Folders whose name is not a Version are skipped. Versions compare numerically,
                // so 1.0.10 beats 1.0.9.
                if (!Version.TryParse(name, out version)) continue;
                if (!File.Exists(Path.Combine(directory, "CaravanMaterials.json"))) continue;
                if (!File.Exists(Path.Combine(directory, "CaravanScene.bin"))) continue;
                if (best == null || version > best) { best = version; bestName = name; }
            }
            return bestName;
        }

        private static string GetInstalledDirectory(string version)
        {
            return Path.Combine(ModPaths.CaravanAssetsDirectory, version);
        }

        private static void ValidateManifest(RemoteManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(manifest.AssetVersion)) throw new InvalidOperationException("Asset-Version fehlt.");
            Version parsedVersion;
            if (!Version.TryParse(manifest.AssetVersion, out parsedVersion)) throw new InvalidOperationException("Asset-Version ist ungültig.");
            Uri uri;
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Asset-Download-URL ist ungültig.");
            // After normalisation, the hash must be exactly 64 characters, the length of hex
            // SHA-256.
            if (NormalizeHash(manifest.Sha256).Length != 64) throw new InvalidOperationException("Asset-SHA256 fehlt oder ist ungültig.");
            // The name must equal its own GetFileName, which rejects any directory part.
            if (string.IsNullOrWhiteSpace(manifest.FileName) || !string.Equals(Path.GetExtension(manifest.FileName), ".zip", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(manifest.FileName), manifest.FileName, StringComparison.Ordinal))
                throw new InvalidOperationException("Unerwarteter Asset-Dateiname.");
        }

        private static bool IsNewer(string remote, string local)
        {
            Version r, l;
            return Version.TryParse(remote, out r) && Version.TryParse(local, out l) && r > l;
        }

        private static bool IsManifestUrlValid()
        {
            Uri uri;
            return Uri.TryCreate(config?.ManifestUrl, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps;
        }

        private static string NormalizeHash(string hash)
        {
            // Example: "AB-CD EF" becomes "ABCDEF". Null becomes an empty string.
            return (hash ?? "").Replace(" ", "").Replace("-", "").Trim();
        }

        private static string ComputeSha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }
    }
}
