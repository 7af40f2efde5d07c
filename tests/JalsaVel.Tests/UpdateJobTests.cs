/*
 * Checks the mod's update path end to end and the rules behind it. UpdateJobTests starts the
 * loader stub as the game with the real mod, walks the updates page and quits. It then checks that
 * the updater copied next to the mod swapped in the pending download, kept a backup and removed
 * both the download and the pending file. UpdateRuleTests runs ModUpdateManager in process and
 * swaps the private handler of its static HttpClient for one that answers only from a dictionary
 * of URLs, so each test fixes the manifest and the download. ModBuild gives both classes a real
 * assembly named JalsaVel with a chosen version, because the checks read the download's own
 * version.
 */
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The updates page, and the hand-over of a pending update to the updater when the game quits.</summary>
public sealed class UpdateJobTests
{
    /// <summary>A mod build of that version (an assembly named JalsaVel), as a release download holds it.</summary>
    internal static byte[] ModBuild(string version)
    {
        var builder = new PersistedAssemblyBuilder(new AssemblyName("JalsaVel") { Version = Version.Parse(version + ".0") }, typeof(object).Assembly);
        // No types are defined, because the tests only hash and compare the bytes and read the
        // assembly's version.
        builder.DefineDynamicModule("JalsaVel");
        using var stream = new MemoryStream();
        builder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Puts the built program's files into the folder, its apphost under the given name.</summary>
    private static string Install(string project, string assembly, string folder, string exeName)
    {
        // The apphost is named after the assembly, with ".exe" only on Windows; only that file is
        // renamed to exeName, and every other output file keeps its name.
        var apphost = OperatingSystem.IsWindows() ? assembly + ".exe" : assembly;
        foreach (var file in Directory.GetFiles(Repo.Output(project)))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file) == apphost ? exeName : Path.GetFileName(file)), true);
        // Callers launch this path, for example the stub loader installed under the game's
        // executable name.
        return Path.Combine(folder, exeName);
    }

    [Fact]
    public void UpdatesPageRefusesAManifestOffTheReleaseHostAndQuittingHandsThePendingUpdateToTheUpdater()
    {
        // Each test gets its own game dir; disposing it at the end of the test removes it.
        using var game = new Game().WithCompany();
        // Port 9 on loopback is not expected to answer, so any online call made during the run
        // fails.
        game.Write("online_config.json", new { Enabled = true, SupabaseUrl = "http://127.0.0.1:9", PublishableKey = "k", PlayerName = "Max", ParkName = "Testpark", ProfileLocked = true });
        // This manifest URL is not under the release folder; the check on page 2 reports it as a
        // missing manifest URL and downloads nothing.
        game.Write("update_config.json", new { Enabled = true, AutoDownload = true, ManifestUrl = "http://127.0.0.1:9/update.json" });
        var mods = Directory.CreateDirectory(Path.Combine(game.Dir, "Mods")).FullName;
        // The updater goes into Mods under the name the mod looks for (the rule test expects
        // "GalriniaModUpdater.exe fehlt im Mods-Ordner" when it is absent).
        Install("GalriniaModUpdater", "GalriniaModUpdater", mods, "GalriniaModUpdater.exe");
        var download = game.UserData("Updates/JalsaVel.5.0.31.download");
        Directory.CreateDirectory(Path.GetDirectoryName(download)!);
        // A real 5.0.31 assembly, so the updater's version and hash checks see a genuine build.
        var build = ModBuild("5.0.31");
        File.WriteAllBytes(download, build);
        var target = Path.Combine(mods, "JalsaVel.dll");
        // The pending file is written by hand, as a finished check would leave it; the hash is
        // lowercase hex of exactly these bytes, so the updater's SHA-256 check passes.
        game.Write("pending_update.json", new { SourceFile = download, TargetFile = target, BackupFile = target + ".bak", Version = "5.0.31",
            Sha256 = Convert.ToHexString(SHA256.HashData(build)).ToLowerInvariant() });
        // The game runs as its own executable in the game dir (the updater checks the process it waits for).
        var gameName = typeof(MainMod).Assembly.GetCustomAttributesData().Single(a => a.AttributeType.Name == "MelonGameAttribute").ConstructorArguments[1].Value;
        // The exe carries the name from the second constructor argument of the mod's game
        // attribute; Play launches this exe and passes the game dir and the built mod.
        var exe = Install("stubs/MelonLoader", "MelonLoader", game.Dir, gameName + ".exe");

        // The updater shares the game's output, so the run ends when the updater has finished too.
        string Play(string script) => Repo.Run(exe, ["--game-dir", game.Dir, "--mod", Path.Combine(Repo.Output("JalsaVel"), "JalsaVel.dll")], script).Output;
        // The updater writes its one-line result here, and the test reads it after the runs.
        var status = Path.Combine(mods, "GalriniaModUpdater.log");
        // Each "screen" writes the visible page after a "> screen" marker. The first shows the
        // page before the check, the second the page after it, and the last click quits through
        // the pending update.
        var log = Play("scene Main_Menu_Scene\nkey leftCtrl q\nclick Community\nclick UPDATES & EINSTELLUNGEN\nframes 2\nscreen\n"
                       + "click Auf Update prüfen\nframes 2\nscreen\nclick Spiel beenden und Update anwenden\n");
        // An updater that finds the game still exiting keeps the update pending; the next quit launches it again.
        for (var retry = 0; retry < 2 && File.Exists(game.UserData("pending_update.json")); retry++)
            Play("quit\n");

        // page[0] is the output before the first screen, page[1] the page before the check and
        // page[2] the page after it.
        var page = log.Split("> screen");
        // 5.0.30 is the version of the built mod, so 5.0.31 counts as newer.
        Assert.Contains("Auto-Update · Installiert: 5.0.30", page[1]);
        Assert.Contains("] Noch nicht konfiguriert", page[1]);
        // Before any check, installing at restart is offered as unavailable.
        Assert.Contains("Beim Neustart installieren (nicht verfügbar)", page[1]);
        Assert.Contains("Fehler · Manifest-URL fehlt in update_config.json.", page[2]);
        // Even after the failed check, the quit-and-apply button is not marked unavailable,
        // because the hand-written pending update is still there.
        Assert.DoesNotContain("Spiel beenden und Update anwenden (nicht verfügbar)", page[2]);
        Assert.Contains("The game quit (Application.Quit)", log);
        // Trim drops the trailing newline the updater may write.
        Assert.Equal("OK · Version 5.0.31 installiert.", File.ReadAllText(status).Trim());
        Assert.Equal(build, File.ReadAllBytes(target));
        // The backup holds the build the stub ran, the one the page reported as 5.0.30.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Repo.Output("JalsaVel"), "JalsaVel.dll")), File.ReadAllBytes(target + ".bak"));
        // After a successful install the updater removes the download and then the pending file,
        // so no later quit installs it again.
        Assert.False(File.Exists(download));
        Assert.False(File.Exists(game.UserData("pending_update.json")));
    }
}

/// <summary>The rules behind the release host: the manifest, the version compare, the hash and assembly checks of the
/// download, and the pending file the updater reads. The release host's answers come from a transport in this test.</summary>
[Collection("InProcess")]
public sealed class UpdateRuleTests : IDisposable
{
    /// <summary>
    /// A manifest's download URL must lie under this exact prefix; the theory rows change only the
    /// scheme or the last folder and are refused.
    /// </summary>
    private const string Release = "https://mod-updates.example/storage/v1/object/public/mod-updates/";
    private readonly InGameDir dir = new();
    /// <summary>
    /// Maps an absolute URL to the body served for it; any other URL gets 404.
    /// </summary>
    private readonly Dictionary<string, byte[]> served = new();
    /// <summary>
    /// The manager's client is static and shared, so replacing its handler affects every caller;
    /// the InProcess collection keeps these tests from running in parallel with others in that
    /// collection.
    /// </summary>
    private readonly HttpClient http = (HttpClient)typeof(ModUpdateManager).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    /// <summary>
    /// HttpClient derives from HttpMessageInvoker, and every send goes through this handler field,
    /// so replacing it reroutes all requests while the client's other settings stay as they are.
    /// </summary>
    private static readonly FieldInfo Handler = typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!;
    private readonly object realHandler;

    public UpdateRuleTests()
    {
        // The real handler is read before it is replaced, so Dispose can put it back.
        realHandler = Handler.GetValue(http)!;
        Handler.SetValue(http, new Served(served));
    }

    public void Dispose()
    {
        // The handler is restored before Initialize runs, and the pending file is deleted first,
        // so the next test's manager finds no pending install from this one.
        Handler.SetValue(http, realHandler);
        File.Delete(dir.UserData("pending_update.json"));
        ModUpdateManager.Initialize();
        // The dir goes last, because the pending file lives inside it.
        dir.Dispose();
    }

    private sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Lookup uses the full absolute URI. The http row of the theory is served too, so only the
        /// manager's own URL rule can keep that download out.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// The file name the manager uses for a 5.0.31 download, as the pending-file assertion
    /// confirms.
    /// </summary>
    private string Download => dir.UserData("Updates/JalsaVel.5.0.31.download");

    /// <summary>Serves the manifest and the download, runs the automatic check (which downloads) and returns the status.</summary>
    private string Check(string version, byte[] build, string? sha256 = null, string download = Release + "JalsaVel.dll", string fileName = "JalsaVel.dll")
    {
        // Convert.ToHexString gives uppercase hex, while the pending file later holds lowercase,
        // so the manager's hash comparison ignores case.
        served[Release + "update.json"] = JsonSerializer.SerializeToUtf8Bytes(new
            { version, fileName, downloadUrl = download, sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(build)), message = "Neu" });
        served[download] = build;
        // Initialize runs before each check so the manager rereads its state; RequestCheck starts
        // the check, and the check downloads on its own.
        ModUpdateManager.Initialize();
        ModUpdateManager.RequestCheck();
        // Waits up to 10 s for the background check to finish and fails the test if it never does.
        Assert.True(SpinWait.SpinUntil(() => !ModUpdateManager.IsBusy, 10_000));
        // An empty LastError leaves a trailing " · ", which the expected strings include.
        return ModUpdateManager.Status + " · " + ModUpdateManager.LastError;
    }

    [Fact]
    public void AVerifiedDownloadIsNamedInThePendingFileForTheUpdater()
    {
        // Installed 5.0.30 against manifest 5.0.31: the update is downloaded, verified and staged.
        Assert.Equal("Version 5.0.31 bereit · Spiel neu starten · ", Check("5.0.31", UpdateJobTests.ModBuild("5.0.31")));

        Assert.True(ModUpdateManager.PendingInstall);
        var pending = JsonDocument.Parse(File.ReadAllText(dir.UserData("pending_update.json"))).RootElement;
        Assert.Equal(Download, pending.GetProperty("SourceFile").GetString());
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Download))).ToLowerInvariant(), pending.GetProperty("Sha256").GetString());
        // The target is the loaded mod assembly itself, so the updater replaces the running mod's
        // file.
        var target = typeof(MainMod).Assembly.Location;
        Assert.Equal(target, pending.GetProperty("TargetFile").GetString());
        Assert.Equal(target + ".bak", pending.GetProperty("BackupFile").GetString());
        Assert.Equal("5.0.31", pending.GetProperty("Version").GetString());
        // Without the updater beside the mod, quitting keeps the update pending for the next start.
        Assert.False(ModUpdateManager.ShutdownAndLaunchUpdater());
        // The check for the updater runs in this test's game dir, which has no Mods updater.
        Assert.Contains("GalriniaModUpdater.exe fehlt im Mods-Ordner", ModUpdateManager.LastError);
        Assert.True(File.Exists(dir.UserData("pending_update.json")));
    }

    /// <summary>
    /// Each row breaks exactly one manifest rule: a two-part version, the http scheme, another
    /// storage folder, a hash that is not 64 hex digits, and a different file name.
    /// </summary>
    [Theory]
    [InlineData("5.0", null, Release + "JalsaVel.dll", "JalsaVel.dll", "Ungültige Versionsnummer im Manifest.")]
    [InlineData("5.0.31", null, "http://mod-updates.example/storage/v1/object/public/mod-updates/JalsaVel.dll", "JalsaVel.dll", "Die Download-URL ist nicht im offiziellen Release-Ordner.")]
    [InlineData("5.0.31", null, "https://mod-updates.example/storage/v1/object/public/other/JalsaVel.dll", "JalsaVel.dll", "Die Download-URL ist nicht im offiziellen Release-Ordner.")]
    [InlineData("5.0.31", "abc", Release + "JalsaVel.dll", "JalsaVel.dll", "Im Manifest fehlt ein gültiger SHA-256-Wert.")]
    [InlineData("5.0.31", null, Release + "JalsaVel.dll", "Other.dll", "Das Manifest enthält einen unerwarteten Dateinamen.")]
    public void AManifestBreakingARuleIsRefusedBeforeAnyDownload(string version, string? sha256, string download, string fileName, string error)
    {
        // The build is always a valid 5.0.31 assembly, so only the manifest decides the refusal.
        Assert.Equal("Fehler · " + error, Check(version, UpdateJobTests.ModBuild("5.0.31"), sha256, download, fileName));
        Assert.False(File.Exists(Download));
        Assert.False(ModUpdateManager.PendingInstall);
    }

    [Fact]
    public void VersionsCompareByNumberNotByText()
    {
        // As text, "5.0.4" sorts after "5.0.30" because '4' > '3'; by number, 4 < 30, so there is
        // no update.
        Assert.Equal("Aktuell · Version 5.0.30 · ", Check("5.0.4", UpdateJobTests.ModBuild("5.0.4")));
        Assert.False(ModUpdateManager.HasUpdate);
        // As text, "5.0.100" sorts before "5.0.30"; by number, 100 > 30, so it is downloaded.
        Assert.Equal("Version 5.0.100 bereit · Spiel neu starten · ", Check("5.0.100", UpdateJobTests.ModBuild("5.0.100")));
    }

    [Fact]
    public void ADownloadWithAnotherHashOrAnotherBuildIsDiscarded()
    {
        // The manifest hash belongs to a 5.0.32 build, while the served bytes are 5.0.31, so the
        // hash check fails and the file is deleted.
        Assert.Equal("Fehler · SHA-256-Prüfung fehlgeschlagen. Das Update wurde verworfen.",
                     Check("5.0.31", UpdateJobTests.ModBuild("5.0.31"), Convert.ToHexString(SHA256.HashData(UpdateJobTests.ModBuild("5.0.32")))));
        Assert.False(File.Exists(Download));

        // Here the hash matches the served 5.0.32 bytes, but the manifest says 5.0.31, so only the
        // assembly-version check can reject it.
        Assert.Equal("Fehler · DLL und Release-Version stimmen nicht überein.", Check("5.0.31", UpdateJobTests.ModBuild("5.0.32")));
        Assert.False(File.Exists(Download));
        Assert.False(File.Exists(dir.UserData("pending_update.json")));
    }
}
