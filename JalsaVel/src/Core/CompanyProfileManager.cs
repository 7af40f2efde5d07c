/*
 * Holds one company profile in memory, loads it from a JSON file and writes it back, and manages
 * PNG logo files in a logo folder. Initialize loads the profile. The read-only properties return
 * empty defaults while no profile is loaded, and several of the changing methods create a blank
 * one first. SaveProfile creates the profile once and marks it locked. After that only
 * UpdateProfile, SetActiveLogo, RemoveLogo and DeleteLogoFile change it, until ResetForNewCompany
 * replaces it with a blank, unlocked one. Logos come in through ImportLogoFile, which re-renders
 * the chosen picture into a 256 by 256 PNG with a timestamped name; the saving methods accept only
 * PNG files that exist in the logo folder and are at most 1 MB.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace JalsaVel.Core
{
    internal static class CompanyProfileManager
    {
        /// <summary>
        /// The symbol, shape and color name arrays set the valid index ranges, because SaveProfile
        /// and UpdateProfile clamp the stored indexes to their lengths: symbol 0 to 5, shape 0 to
        /// 3, background and foreground 0 to 7.
        /// </summary>
        internal static readonly string[] SymbolNames = new[] { "FairFun", "Coaster Dynamics", "Festival Group", "Royal Parks", "Skyline Attractions", "Classic Rides" };
        internal static readonly string[] SymbolMarks = new[] { "FF", "CD", "FG", "RP", "SA", "CR" };
        internal static readonly string[] PresetShortNames = new[] { "FF", "CD", "FG", "RP", "SA", "CR" };
        internal static readonly string[] PresetDescriptions = new[] { "Familienfreundlich · Riesenrad", "Modern · Achterbahn und Thrill", "Kirmes · Zelt und Veranstaltungen", "Premium · Krone und Eleganz", "Urban · Skyline und Großstadt", "Klassisch · Karussell und Nostalgie" };
        /// <summary>
        /// Entry i of the background and foreground arrays belongs to preset i, alongside the six
        /// short names and descriptions above.
        /// </summary>
        internal static readonly int[] PresetBackgrounds = new[] { 0, 1, 5, 0, 2, 4 };
        internal static readonly int[] PresetForegrounds = new[] { 7, 6, 6, 7, 6, 7 };
        internal static readonly string[] ShapeNames = new[] { "Quadrat", "Abgerundet", "Schild", "Banner" };
        internal static readonly string[] ColorNames = new[] { "Dunkelblau", "Rot", "Grün", "Schwarz", "Violett", "Orange", "Weiß", "Gold" };

        /// <summary>
        /// The object stored in the profile file. A new instance has blank names and Locked false,
        /// so IsLocked is false for it.
        /// </summary>
        private sealed class CompanyProfile
        {
            public string ManagerName { get; set; } = string.Empty;
            public string CompanyName { get; set; } = string.Empty;
            public string ParkName { get; set; } = string.Empty;
            public string LogoText { get; set; } = string.Empty;
            public string LogoFileName { get; set; } = string.Empty;
            public int LogoSymbol { get; set; }
            public int LogoShape { get; set; }
            public int BackgroundColor { get; set; }
            /// <summary>
            /// Starts at 1, the same value the ForegroundColor property returns when no profile is
            /// loaded.
            /// </summary>
            public int ForegroundColor { get; set; } = 1;
            public bool Locked { get; set; }
            public DateTime FoundedAt { get; set; }
        }

        /// <summary>
        /// Null until Initialize or one of the changing methods assigns it; every property below
        /// falls back to a default while it is null.
        /// </summary>
        private static CompanyProfile profile;

        /// <summary>
        /// The profile counts as created only when the Locked flag is set and both the manager and
        /// company names are non-blank. A file with Locked true but an empty company name is
        /// therefore treated as unlocked, and SaveProfile may run again.
        /// </summary>
        internal static bool IsLocked => profile != null && profile.Locked && !string.IsNullOrWhiteSpace(profile.ManagerName) && !string.IsNullOrWhiteSpace(profile.CompanyName);
        internal static string ManagerName => profile?.ManagerName ?? string.Empty;
        internal static string CompanyName => profile?.CompanyName ?? string.Empty;
        internal static string ParkName => profile?.ParkName ?? string.Empty;
        internal static string LogoText => profile?.LogoText ?? string.Empty;
        internal static string LogoFileName => profile?.LogoFileName ?? string.Empty;
        internal static int LogoSymbol => profile?.LogoSymbol ?? 0;
        internal static int LogoShape => profile?.LogoShape ?? 0;
        internal static int BackgroundColor => profile?.BackgroundColor ?? 0;
        internal static int ForegroundColor => profile?.ForegroundColor ?? 1;
        /// <summary>
        /// DateTime.MinValue stands for "no founding date"; UpdateProfile replaces it with the
        /// current time.
        /// </summary>
        internal static DateTime FoundedAt => profile?.FoundedAt ?? DateTime.MinValue;

        /// <summary>
        /// Should run before the properties are read, otherwise they all report defaults; the
        /// factory supplies the blank profile that LoadOrCreate uses when it creates one.
        /// </summary>
        internal static void Initialize()
        {
            profile = JsonFile.LoadOrCreate(ModPaths.CompanyProfileFile, () => new CompanyProfile());
        }

        /// <summary>
        /// Creates the profile once. It refuses when a profile is already locked, then trims and
        /// checks the inputs, stores them, stamps FoundedAt with the local time, sets Locked and
        /// writes the file. On the first failed check it returns false with a German message in
        /// error, and no field is assigned. Unlike UpdateProfile, a logo file is required here.
        /// </summary>
        internal static bool SaveProfile(string managerName, string companyName, string parkName, string logoText, string logoFileName, int symbol, int shape, int background, int foreground, out string error)
        {
            error = string.Empty;
            // Lets the method work even if Initialize never ran; the new instance is written only
            // after all checks pass.
            if (profile == null) profile = new CompanyProfile();
            if (IsLocked)
            {
                error = "Das Unternehmensprofil ist bereits festgelegt. Änderungen sind erst bei einem neuen Unternehmen möglich.";
                return false;
            }

            string manager = (managerName ?? string.Empty).Trim();
            string company = (companyName ?? string.Empty).Trim();
            string park = (parkName ?? string.Empty).Trim();
            // The logo text is uppercased before the length rules below, e.g. " ab " becomes "AB".
            string logo = (logoText ?? string.Empty).Trim().ToUpperInvariant();
            // Path.GetFileName strips any directory part, e.g. "C:\x\logo.png" becomes "logo.png",
            // and the name is then looked up in the logo folder.
            string importedLogo = Path.GetFileName((logoFileName ?? string.Empty).Trim());
            if (manager.Length < 2)
            {
                error = "Bitte einen Geschäftsführernamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }
            if (company.Length < 2)
            {
                error = "Bitte einen Firmennamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }
            if (park.Length < 2)
            {
                error = "Bitte einen Parknamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(importedLogo))
            {
                error = "Bitte zuerst ein Firmenlogo auswählen.";
                return false;
            }
            string logoPath = Path.Combine(ModPaths.CompanyLogosDirectory, importedLogo);
            // The extension check ignores case, so ".PNG" passes. The file must already be in the
            // logo folder, where ImportLogoFile places it.
            if (!File.Exists(logoPath) || !importedLogo.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                error = "Die ausgewählte PNG-Datei wurde nicht gefunden.";
                return false;
            }
            // 1 * 1024 * 1024 is 1,048,576 bytes; ImportLogoFile applies the same cap to its
            // rendered output.
            if (new FileInfo(logoPath).Length > 1 * 1024 * 1024)
            {
                error = "Das Firmenlogo ist größer als 1 MB.";
                return false;
            }
            // An empty logo text falls back to initials from the company name. Any text is then
            // cut to at most 3 characters, e.g. "ABCD" becomes "ABC".
            if (logo.Length == 0) logo = CreateInitials(company);
            if (logo.Length > 3) logo = logo.Substring(0, 3);

            // Over-long names are cut rather than refused: the manager name to 50 characters, the
            // company name to 70 and the park name to 60.
            profile.ManagerName = manager.Length > 50 ? manager.Substring(0, 50) : manager;
            profile.CompanyName = company.Length > 70 ? company.Substring(0, 70) : company;
            profile.ParkName = park.Length > 60 ? park.Substring(0, 60) : park;
            profile.LogoText = logo;
            profile.LogoFileName = importedLogo;
            // Out-of-range indexes are clamped rather than refused, e.g. a shape of 9 is stored as
            // 3 and a shape of -1 as 0.
            profile.LogoSymbol = Clamp(symbol, 0, SymbolNames.Length - 1);
            profile.LogoShape = Clamp(shape, 0, ShapeNames.Length - 1);
            profile.BackgroundColor = Clamp(background, 0, ColorNames.Length - 1);
            profile.ForegroundColor = Clamp(foreground, 0, ColorNames.Length - 1);
            profile.FoundedAt = DateTime.Now;
            // Locked together with the non-blank names makes IsLocked true, so a second
            // SaveProfile call fails until ResetForNewCompany runs.
            profile.Locked = true;
            JsonFile.Save(ModPaths.CompanyProfileFile, profile);
            return true;
        }

        /// <summary>
        /// Edits a profile that is already locked, with the same trimming, length checks,
        /// truncation and clamping as SaveProfile, and then saves it. It fails with a message when
        /// no locked profile exists.
        /// </summary>
        internal static bool UpdateProfile(string managerName, string companyName, string parkName, string logoText, string logoFileName, int symbol, int shape, int background, int foreground, out string error)
        {
            error = string.Empty;
            if (profile == null) profile = new CompanyProfile();
            if (!IsLocked)
            {
                error = "Es ist noch kein bestehendes Unternehmensprofil vorhanden.";
                return false;
            }

            string manager = (managerName ?? string.Empty).Trim();
            string company = (companyName ?? string.Empty).Trim();
            string park = (parkName ?? string.Empty).Trim();
            string logo = (logoText ?? string.Empty).Trim().ToUpperInvariant();
            string importedLogo = Path.GetFileName((logoFileName ?? string.Empty).Trim());
            if (manager.Length < 2)
            {
                error = "Bitte einen Geschäftsführernamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }
            if (company.Length < 2)
            {
                error = "Bitte einen Firmennamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }
            if (park.Length < 2)
            {
                error = "Bitte einen Parknamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }
            // Only a non-blank logo name is checked. A blank one passes and later overwrites
            // LogoFileName with an empty string, which clears the active logo.
            if (!string.IsNullOrWhiteSpace(importedLogo))
            {
                string logoPath = Path.Combine(ModPaths.CompanyLogosDirectory, importedLogo);
                if (!File.Exists(logoPath) || !importedLogo.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Die ausgewählte PNG-Datei wurde nicht gefunden.";
                    return false;
                }
                if (new FileInfo(logoPath).Length > 1 * 1024 * 1024)
                {
                    error = "Das Firmenlogo ist größer als 1 MB.";
                    return false;
                }
            }
            if (logo.Length == 0) logo = CreateInitials(company);
            if (logo.Length > 3) logo = logo.Substring(0, 3);

            // Read before any field changes so the original founding time survives; a missing date
            // (MinValue) becomes now.
            DateTime foundedAt = profile.FoundedAt == DateTime.MinValue ? DateTime.Now : profile.FoundedAt;
            profile.ManagerName = manager.Length > 50 ? manager.Substring(0, 50) : manager;
            profile.CompanyName = company.Length > 70 ? company.Substring(0, 70) : company;
            profile.ParkName = park.Length > 60 ? park.Substring(0, 60) : park;
            profile.LogoText = logo;
            profile.LogoFileName = importedLogo;
            profile.LogoSymbol = Clamp(symbol, 0, SymbolNames.Length - 1);
            profile.LogoShape = Clamp(shape, 0, ShapeNames.Length - 1);
            profile.BackgroundColor = Clamp(background, 0, ColorNames.Length - 1);
            profile.ForegroundColor = Clamp(foreground, 0, ColorNames.Length - 1);
            profile.FoundedAt = foundedAt;
            profile.Locked = true;
            JsonFile.Save(ModPaths.CompanyProfileFile, profile);
            return true;
        }

        /// <summary>
        /// Brings a picture the user chose into the logo folder by re-rendering it, and returns the
        /// new file name for SaveProfile, UpdateProfile or SetActiveLogo. The source may be up to
        /// 12 MB, but the stored result must be at most 1 MB. On any failure importedFileName is
        /// empty and error holds a German message. Exceptions are caught and reported the same way.
        /// </summary>
        internal static bool ImportLogoFile(string sourcePath, out string importedFileName, out string error)
        {
            importedFileName = string.Empty;
            error = string.Empty;
            try
            {
                string source = (sourcePath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                {
                    error = "Die ausgewählte Bilddatei wurde nicht gefunden.";
                    return false;
                }
                if (!source.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Bitte eine PNG-Datei auswählen.";
                    return false;
                }
                FileInfo sourceInfo = new FileInfo(source);
                // A zero-byte file is refused before any rendering is attempted.
                if (sourceInfo.Length <= 0)
                {
                    error = "Die PNG-Datei ist leer.";
                    return false;
                }
                if (sourceInfo.Length > 12 * 1024 * 1024)
                {
                    error = "Das ausgewählte Bild ist größer als 12 MB.";
                    return false;
                }
                Directory.CreateDirectory(ModPaths.CompanyLogosDirectory);
                string baseName = Path.GetFileNameWithoutExtension(source);
                // Characters that are invalid in file names become underscores. A name left blank
                // falls back to a fixed base name, and the base is cut to 32 characters.
                foreach (char invalid in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(invalid, '_');
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "profil_logo";
                if (baseName.Length > 32) baseName = baseName.Substring(0, 32);
                // A UTC timestamp down to milliseconds keeps repeated imports of the same picture
                // apart, e.g. "logo.png" becomes "logo_<yyyyMMdd>_<HHmmssfff>.png".
                importedFileName = baseName + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff") + ".png";
                string target = Path.Combine(ModPaths.CompanyLogosDirectory, importedFileName);
                if (!RenderLogoToStandardPng(source, target, out error))
                {
                    importedFileName = string.Empty;
                    return false;
                }
                FileInfo targetInfo = new FileInfo(target);
                // The output file is checked separately from the renderer's result, since a
                // missing or empty file cannot be used as a logo.
                if (!targetInfo.Exists || targetInfo.Length <= 0)
                {
                    error = "Das gerenderte Profil-Logo wurde nicht erstellt.";
                    importedFileName = string.Empty;
                    return false;
                }
                // The renderer always produces a 256 by 256 image, so more than 1 MB is not
                // expected; the file is deleted so that no oversized logo stays in the folder.
                if (targetInfo.Length > 1 * 1024 * 1024)
                {
                    error = "Das automatisch gerenderte Logo ist unerwartet größer als 1 MB.";
                    try { File.Delete(target); } catch { }
                    importedFileName = string.Empty;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Logo konnte nicht importiert werden: " + ex.Message;
                importedFileName = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Draws the source image centered on a transparent 256 by 256 canvas and writes the result
        /// as a PNG. It does this by running a PowerShell script that uses the WPF imaging classes.
        /// The image is scaled down until its longer side fits 236 pixels, which leaves at least 10
        /// pixels of margin, and it is never scaled up.
        /// </summary>
        private static bool RenderLogoToStandardPng(string sourcePath, string targetPath, out string error)
        {
            error = string.Empty;
            try
            {
                // Both paths are passed Base64-encoded and decoded inside the script, so quotes or
                // other special characters in a path cannot break the script text.
                string sourceBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sourcePath));
                string targetBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(targetPath));
                // Sizing example: a 1000 by 500 image gives scale min(236/1000, 236/500) = 0.236,
                // so w = 236 and h = 118, and the image is drawn at x = 10, y = 69. A 100 by 50
                // image keeps scale 1.0 and is drawn at x = 78, y = 103. CacheOption OnLoad reads
                // the whole source at EndInit.
                string script =
                    "$ErrorActionPreference='Stop';" +
                    "$src=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + sourceBase64 + "'));" +
                    "$dst=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + targetBase64 + "'));" +
                    "Add-Type -AssemblyName PresentationCore;Add-Type -AssemblyName WindowsBase;" +
                    "$uri=New-Object System.Uri($src);" +
                    "$img=New-Object System.Windows.Media.Imaging.BitmapImage;" +
                    "$img.BeginInit();$img.CacheOption=[System.Windows.Media.Imaging.BitmapCacheOption]::OnLoad;$img.UriSource=$uri;$img.EndInit();$img.Freeze();" +
                    "$max=236.0;$scale=[Math]::Min($max/$img.PixelWidth,$max/$img.PixelHeight);if($scale -gt 1.0){$scale=1.0};" +
                    "$w=[Math]::Max(1,[int][Math]::Round($img.PixelWidth*$scale));$h=[Math]::Max(1,[int][Math]::Round($img.PixelHeight*$scale));" +
                    "$scaled=New-Object System.Windows.Media.Imaging.TransformedBitmap;$scaled.BeginInit();$scaled.Source=$img;$scaled.Transform=New-Object System.Windows.Media.ScaleTransform($scale,$scale);$scaled.EndInit();$scaled.Freeze();" +
                    "$canvas=New-Object System.Windows.Media.DrawingVisual;$dc=$canvas.RenderOpen();" +
                    "$x=(256-$w)/2.0;$y=(256-$h)/2.0;$dc.DrawImage($scaled,(New-Object System.Windows.Rect($x,$y,$w,$h)));$dc.Close();" +
                    "$rt=New-Object System.Windows.Media.Imaging.RenderTargetBitmap(256,256,96,96,[System.Windows.Media.PixelFormats]::Pbgra32);$rt.Render($canvas);" +
                    "$enc=New-Object System.Windows.Media.Imaging.PngBitmapEncoder;$enc.Frames.Add([System.Windows.Media.Imaging.BitmapFrame]::Create($rt));" +
                    "$fs=[System.IO.File]::Open($dst,[System.IO.FileMode]::Create);$enc.Save($fs);$fs.Dispose();";
                // -STA is passed because WPF objects such as DrawingVisual need a single-threaded
                // apartment. Double quotes are escaped because the whole script travels as one
                // quoted -Command argument.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                using Process process = Process.Start(psi);
                if (process == null)
                {
                    error = "Windows-WIC-Renderer konnte nicht gestartet werden.";
                    return false;
                }
                // Waits at most 20,000 ms. On timeout the renderer and its child processes are
                // killed and the import fails.
                if (!process.WaitForExit(20000))
                {
                    try { process.Kill(true); } catch { }
                    error = "Windows-WIC-Renderer hat länger als 20 Sekunden benötigt.";
                    return false;
                }
                // Standard output is read and discarded; only standard error is used for the
                // message.
                process.StandardOutput.ReadToEnd();
                string processError = process.StandardError.ReadToEnd();
                // Success needs both exit code 0 and an existing target file. Error text is joined
                // onto one line and cut to 240 characters, e.g. a 300-character message keeps its
                // first 240.
                if (process.ExitCode != 0 || !File.Exists(targetPath))
                {
                    string cleaned = string.IsNullOrWhiteSpace(processError) ? "WIC konnte die PNG-Datei nicht dekodieren." : processError.Replace("\r", " ").Replace("\n", " ").Trim();
                    if (cleaned.Length > 240) cleaned = cleaned.Substring(0, 240);
                    error = "Windows konnte das Profil-Logo nicht rendern: " + cleaned;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "WIC-Logo-Renderer fehlgeschlagen: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Switches the active logo of a locked profile to a file already in the logo folder and
        /// saves the profile. It applies the same PNG, existence and 1 MB checks as SaveProfile,
        /// and no other profile field changes.
        /// </summary>
        internal static bool SetActiveLogo(string fileName, out string error)
        {
            error = string.Empty;
            if (profile == null) profile = new CompanyProfile();
            if (!IsLocked)
            {
                error = "Es ist noch kein bestehendes Unternehmensprofil vorhanden.";
                return false;
            }
            string cleanFileName = Path.GetFileName((fileName ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(cleanFileName))
            {
                error = "Kein Logo ausgewählt.";
                return false;
            }
            string path = Path.Combine(ModPaths.CompanyLogosDirectory, cleanFileName);
            if (!File.Exists(path) || !cleanFileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                error = "Die ausgewählte PNG-Datei wurde nicht gefunden.";
                return false;
            }
            if (new FileInfo(path).Length > 1 * 1024 * 1024)
            {
                error = "Das Logo ist größer als 1 MB.";
                return false;
            }
            profile.LogoFileName = cleanFileName;
            JsonFile.Save(ModPaths.CompanyProfileFile, profile);
            return true;
        }

        /// <summary>
        /// Deletes a file from the logo folder. If it was the active logo of a locked profile,
        /// LogoFileName is cleared and saved, and wasActive tells the caller so. Returns false if
        /// the name is blank or the file is already gone.
        /// </summary>
        internal static bool DeleteLogoFile(string fileName, out bool wasActive, out string error)
        {
            wasActive = false;
            error = string.Empty;
            try
            {
                string cleanFileName = Path.GetFileName((fileName ?? string.Empty).Trim());
                if (string.IsNullOrWhiteSpace(cleanFileName))
                {
                    error = "Kein Logo ausgewählt.";
                    return false;
                }
                string path = Path.Combine(ModPaths.CompanyLogosDirectory, cleanFileName);
                if (!File.Exists(path))
                {
                    error = "Die Logo-Datei wurde bereits gelöscht.";
                    return false;
                }
                // Evaluated before the delete and compared without regard to case. An unlocked
                // profile never counts as active, even if the name matches.
                wasActive = IsLocked && string.Equals(profile?.LogoFileName, cleanFileName, StringComparison.OrdinalIgnoreCase);
                File.Delete(path);
                if (wasActive && profile != null)
                {
                    profile.LogoFileName = string.Empty;
                    JsonFile.Save(ModPaths.CompanyProfileFile, profile);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Logo konnte nicht gelöscht werden: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears the active logo of a locked profile and saves the profile first, then tries to
        /// delete the old file. A failed delete is ignored, so the method still returns true and
        /// the file stays on disk.
        /// </summary>
        internal static bool RemoveLogo(out string error)
        {
            error = string.Empty;
            if (profile == null) profile = new CompanyProfile();
            if (!IsLocked)
            {
                error = "Es ist noch kein Unternehmensprofil vorhanden.";
                return false;
            }
            string oldFileName = Path.GetFileName(profile.LogoFileName ?? string.Empty);
            profile.LogoFileName = string.Empty;
            JsonFile.Save(ModPaths.CompanyProfileFile, profile);
            if (!string.IsNullOrWhiteSpace(oldFileName))
            {
                try
                {
                    string oldPath = Path.Combine(ModPaths.CompanyLogosDirectory, oldFileName);
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Replaces the profile with a blank, unlocked one and writes it, after which SaveProfile
        /// accepts a new profile; logo files in the folder are left as they are.
        /// </summary>
        internal static void ResetForNewCompany()
        {
            profile = new CompanyProfile();
            JsonFile.Save(ModPaths.CompanyProfileFile, profile);
        }

        /// <summary>
        /// Builds up to 3 uppercase initials from the words of the company name, splitting on
        /// space, hyphen, underscore, dot and comma. The words GmbH, AG, KG, mbH and und are
        /// skipped in any letter case. Example: "Rhein-Main Freizeit GmbH" gives R, M, F and stops
        /// at "RMF"; a blank name, or "GmbH" alone, gives "FG".
        /// </summary>
        internal static string CreateInitials(string companyName)
        {
            if (string.IsNullOrWhiteSpace(companyName)) return "FG";
            var words = companyName.Split(new[] { ' ', '-', '_', '.', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string result = string.Empty;
            foreach (string word in words)
            {
                string lower = word.ToLowerInvariant();
                if (lower == "gmbh" || lower == "ag" || lower == "kg" || lower == "mbh" || lower == "und") continue;
                result += char.ToUpperInvariant(word[0]);
                if (result.Length == 3) break;
            }
            return result.Length == 0 ? "FG" : result;
        }

        /// <summary>
        /// Returns min for values below min and max for values above max, e.g. Clamp(9, 0, 7) is 7
        /// and Clamp(-2, 0, 3) is 0.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
