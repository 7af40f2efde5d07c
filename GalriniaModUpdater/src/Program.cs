/*
 * Installs a downloaded mod DLL once the game has quit, and reports the result as a one-line log
 * next to the executable and as the exit code (0 on success, 1 on error). Main reads the
 * pending-update JSON named on the command line, requires the target to be JalsaVel.dll in the
 * updater's own folder, refuses redirected paths, waits for the game process, and checks the
 * SHA-256 both before and after copying. Every failed check throws through Require, and the single
 * outer catch turns it into the status line; the source and pending files are deleted only after a
 * verified install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

static class Program
{
    static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

    sealed record Pending(string SourceFile, string TargetFile, string Version, string Sha256);

    static int Main(string[] args)
    {
        // The updater's own folder is treated as the mods folder, and WaitForGame treats its
        // parent as the game folder.
        var mods = Path.GetFullPath(AppContext.BaseDirectory);
        var statusFile = Path.Combine(mods, "GalriniaModUpdater.log");
        try
        {
            var (pid, pendingFile) = Parse(args);
            var pendingPath = Path.GetFullPath(pendingFile);
            using var document = JsonDocument.Parse(File.ReadAllText(pendingPath));
            // Missing or non-string fields come back as empty strings. An empty TargetFile then
            // fails Same, an empty SourceFile fails the existence check, and an empty Sha256 never
            // equals a digest.
            var pending = new Pending(GetField(document.RootElement, "SourceFile"), GetField(document.RootElement, "TargetFile"),
                                      GetField(document.RootElement, "Version"), GetField(document.RootElement, "Sha256"));
            var target = Path.Combine(mods, "JalsaVel.dll");
            Require(Same(pending.TargetFile, target), "Update-Ziel liegt nicht im Mods-Ordner.");
            Require(Path.IsPathFullyQualified(pending.SourceFile) && File.Exists(pending.SourceFile), "Update-Datei fehlt.");
            var source = Path.GetFullPath(pending.SourceFile);
            var backup = target + ".bak";
            NoReparse(mods, target, backup, source, pendingPath);
            // BaseDirectory ends with a separator, so it is trimmed first. For C:\Game\Mods\,
            // GetDirectoryName would otherwise return C:\Game\Mods instead of C:\Game.
            WaitForGame(pid, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(mods)) ?? mods);
            Require(string.Equals(Digest(source), pending.Sha256, StringComparison.OrdinalIgnoreCase),
                    "SHA-256-Prüfung fehlgeschlagen. Die Mod bleibt unverändert.");
            var hadTarget = File.Exists(target);
            if (hadTarget) File.Copy(target, backup, true);
            try
            {
                File.Copy(source, target, true);
                Require(string.Equals(Digest(target), pending.Sha256, StringComparison.OrdinalIgnoreCase),
                        "Installierte Datei ist beschädigt.");
            }
            catch
            {
                // Puts the previous DLL back before rethrowing, so a failed copy or a bad hash
                // leaves the old version installed. If there was no previous DLL, nothing is
                // restored.
                if (hadTarget) File.Copy(backup, target, true);
                throw;
            }
            File.Delete(source);
            File.Delete(pendingPath);
            WriteStatus(statusFile, $"OK · Version {pending.Version} installiert.");
            return 0;
        }
        catch (Exception exception)
        {
            WriteStatus(statusFile, "Fehler · " + exception.Message);
            return 1;
        }
    }

    static string GetField(JsonElement source, string name)
    {
        foreach (var property in source.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.String)
                return property.Value.GetString() ?? "";
        return "";
    }

    static (int Pid, string Pending) Parse(string[] args)
    {
        var pid = 0;
        string? pending = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--restart":
                    break;
                case "--pid":
                    int.TryParse(args[i + 1], out pid);
                    break;
                case "--pending":
                    pending = args[i + 1];
                    break;
                default:
                    throw new InvalidOperationException("Unbekanntes Update-Argument.");
            }
        }
        Require(args.Length % 2 == 0 && pid > 0 && pending is not null, "Updater-Argumente fehlen.");
        return (pid, pending!);
    }

    static void WaitForGame(int pid, string gameDir)
    {
        if (pid == Environment.ProcessId)
            throw new InvalidOperationException("Ungültige Spielprozess-ID.");
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited) return;
            var expected = Path.Combine(gameDir, "Fairground Online.exe");
            Require(Same(process.MainModule?.FileName, expected),
                    "Unerwarteter Spielprozess. Update abgebrochen.");
            // Gives the game 90 s to exit; after that the update aborts with every file unchanged.
            Require(process.WaitForExit(90_000),
                    "Spiel läuft noch. Update wird beim nächsten Beenden erneut versucht.");
        }
    }

    static bool Same(string? left, string right) =>
        !string.IsNullOrWhiteSpace(left) && Path.IsPathFullyQualified(left) &&
        string.Equals(Path.GetFullPath(left!), right, PathComparison);

    static string Digest(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    static void NoReparse(params string[] paths)
    {
        foreach (var path in paths)
        {
            // Symlinks and junctions carry ReparsePoint and abort the update. Paths that do not
            // exist yet, such as the first backup, are skipped.
            try { Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0,
                          "Umgeleiteter Update-Pfad wird nicht verwendet."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    static void WriteStatus(string path, string line)
    {
        // A failure to write the status is swallowed, so it cannot change the exit code.
        try { File.WriteAllText(path, line + "\r\n"); } catch { }
    }

    static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
