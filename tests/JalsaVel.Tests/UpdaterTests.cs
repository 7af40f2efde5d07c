/*
 * Runs the updater as its own process against a throwaway game dir that holds a copy of it in
 * Mods, an old mod file and a download, with a pending file written per test. Each test feeds it a
 * broken condition and checks three things: the exit code is non-zero, the old mod stays and the
 * status log says why.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace JalsaVel.Tests;

public sealed class UpdaterTests : IDisposable
{
    private readonly string gameDir = Directory.CreateTempSubdirectory("jalsavel-upd-").FullName;
    private string Mods => Path.Combine(gameDir, "Mods");
    private string Target => Path.Combine(Mods, "JalsaVel.dll");
    private string PendingFile => Path.Combine(gameDir, "UserData", "Update", "pending_update.json");
    private string Download => Path.Combine(gameDir, "UserData", "Update", "JalsaVel.5.0.31.download");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PendingFile)!);
        foreach (var file in Directory.GetFiles(Repo.Output("GalriniaModUpdater")))
            File.Copy(file, Path.Combine(Directory.CreateDirectory(Mods).FullName, Path.GetFileName(file)));
        File.WriteAllText(Target, "old build");
        File.WriteAllText(Download, "new build");
    }

    public void Dispose() => Directory.Delete(gameDir, true);

    private void WritePending(string sha256) => File.WriteAllText(PendingFile, JsonSerializer.Serialize(new
    {
        SourceFile = Download, TargetFile = Target, BackupFile = Target + ".bak", Version = "5.0.31", Sha256 = sha256
    }));

    /// <summary>
    /// Passing the PID of a process that has already exited means the updater has nothing to wait
    /// for.
    /// </summary>
    private static int ExitedPid()
    {
        using var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        process.WaitForExit();
        return process.Id;
    }

    /// <summary>
    /// Runs the updater's dll through Repo.Run and keeps only the exit code.
    /// </summary>
    private int Run(params string[] args) => Repo.Run(Path.Combine(Mods, "GalriniaModUpdater.dll"), args).ExitCode;

    private string Status => File.ReadAllText(Path.Combine(Mods, "GalriniaModUpdater.log"));

    [Fact]
    public void HashMismatchLeavesTheModUntouched()
    {
        WritePending(new string('0', 64));

        // A wrong hash leaves the pending file in place, so the update stays pending.
        Assert.NotEqual(0, Run("--pid", ExitedPid().ToString(), "--pending", PendingFile));

        Assert.Equal("old build", File.ReadAllText(Target));
        Assert.True(File.Exists(PendingFile));
        Assert.Contains("SHA-256", Status);
    }

    [Fact]
    public void TargetOutsideModsIsRefused()
    {
        // The hash is correct, so only the target folder is wrong.
        WritePending(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Download))));
        // Replace changes every "Mods" in the JSON, which moves both the target and the backup;
        // the download path under UserData/Update contains no "Mods".
        File.WriteAllText(PendingFile, File.ReadAllText(PendingFile).Replace("Mods", "Elsewhere"));

        Assert.NotEqual(0, Run("--pid", ExitedPid().ToString(), "--pending", PendingFile));
        Assert.Equal("old build", File.ReadAllText(Target));
    }

    /// <summary>
    /// The first row has no --pid, and the second adds an unknown option.
    /// </summary>
    [Theory]
    [InlineData("--pending", "x")]
    [InlineData("--pid", "1", "--pending", "x", "--bogus", "y")]
    public void MissingOrUnknownArgumentsFail(params string[] args)
    {
        Assert.NotEqual(0, Run(args));
        // Even argument errors reach the status log, starting with "Fehler".
        Assert.StartsWith("Fehler", Status);
    }
}
