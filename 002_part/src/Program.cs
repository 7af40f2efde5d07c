using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

static class Program
{
    static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

    sealed record Pending(string SourceFile, string TargetFile, string Version, string Sha256);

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
            try { Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0,
                          "Umgeleiteter Update-Pfad wird nicht verwendet."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    static void WriteStatus(string path, string line)
    {
        try { File.WriteAllText(path, line + "\r\n"); } catch { }
    }

    static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
