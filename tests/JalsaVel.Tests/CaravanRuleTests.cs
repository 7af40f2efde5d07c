/*
 * Checks the rules under the caravan jobs in the test process itself. These cover which asset
 * manifests may be fetched, that a download installs only when its SHA-256 matches, that a failed
 * install keeps the version already installed, that the scene reader takes exact files, and the
 * money checks for buying the caravan and filling its fridge. Each test opens an InGameDir,
 * initializes the static managers it needs, and reaches private members of CaravanAssetManager by
 * name. The Collection attribute keeps these tests from running in parallel with others in that
 * collection, because the managers hold static state. FileServer serves downloads over loopback.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using JalsaVel.Core;
using Xunit;
using static JalsaVel.Tests.Private;

namespace JalsaVel.Tests;

/// <summary>The rules the caravan jobs rest on: the asset pack's https settings, download and install, the scene file,
/// the purchase and the fridge.</summary>
[Collection("InProcess")]
public sealed class CaravanRuleTests
{
    private static readonly Type Assets = typeof(CaravanAssetManager);

    /// <summary>
    /// RemoteManifest is private and nested, so it is created through reflection and its four
    /// string properties are set by name. The file name defaults to the seed pack's name.
    /// </summary>
    private static object Manifest(string version, string url, string sha256, string fileName = Caravan.SeedPackName)
    {
        var manifest = Activator.CreateInstance(Assets.GetNestedType("RemoteManifest", BindingFlags.NonPublic)!)!;
        foreach (var (name, value) in new[] { ("AssetVersion", version), ("DownloadUrl", url), ("Sha256", sha256), ("FileName", fileName) })
            manifest.GetType().GetProperty(name)!.SetValue(manifest, value);
        return manifest;
    }

    /// <summary>
    /// A manifest URL using http counts as not configured: the status stays at the unconfigured
    /// text and no request is made.
    /// </summary>
    [Fact]
    public async Task AManifestUrlWithoutHttpsIsNotRequested()
    {
        using var dir = new InGameDir();
        File.WriteAllText(ModPaths.CaravanAssetConfigFile, """{"Enabled":true,"ManifestUrl":"http://127.0.0.1:9/manifest.json"}""");
        CaravanAssetManager.Initialize();

        await (Task)Invoke(Assets, "CheckAndDownloadAsync")!;

        Assert.Equal("Asset-Manifest noch nicht konfiguriert", CaravanAssetManager.Status);
        Assert.Equal("", CaravanAssetManager.LastError);
    }

    /// <summary>
    /// The same valid 64-character hash is used throughout, so each call fails only on the field it
    /// changes: an http download URL, a "../" in the file name, or a version that climbs out of the
    /// assets folder.
    /// </summary>
    [Fact]
    public void AManifestWithAnHttpDownloadOrAFolderInItsFileNameOrVersionIsRefused()
    {
        var hash = new string('a', 64);
        var http = Assert.Throws<InvalidOperationException>(() => Invoke(Assets, "ValidateManifest", Manifest("1.0.2", "http://127.0.0.1/p.zip", hash)));
        Assert.Equal("Asset-Download-URL ist ungültig.", http.Message);
        var folder = Assert.Throws<InvalidOperationException>(() => Invoke(Assets, "ValidateManifest", Manifest("1.0.2", "https://127.0.0.1/p.zip", hash, "../p.zip")));
        Assert.Equal("Unerwarteter Asset-Dateiname.", folder.Message);
        var version = Assert.Throws<InvalidOperationException>(() => Invoke(Assets, "ValidateManifest", Manifest("../../Mods", "https://127.0.0.1/p.zip", hash)));
        Assert.Equal("Asset-Version ist ungültig.", version.Message);
    }

    /// <summary>
    /// First comes a hash that is not the pack's: the call throws, no 1.0.3 folder appears and
    /// Incoming stays empty. Then the real SHA-256 of the served bytes installs 1.0.2, and Incoming
    /// is emptied again.
    /// </summary>
    [Fact]
    public async Task AVerifiedDownloadInstallsItsVersionAndABadHashInstallsNothing()
    {
        using var dir = new InGameDir();
        CaravanAssetManager.Initialize();
        var pack = dir.UserData("pack.zip");
        Caravan.WritePack(pack);
        var bytes = File.ReadAllBytes(pack);
        using var server = new FileServer(bytes);

        await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)Invoke(Assets, "DownloadAndInstallAsync", Manifest("1.0.3", server.Url, new string('0', 64)))!);
        Assert.False(Directory.Exists(Path.Combine(ModPaths.CaravanAssetsDirectory, "1.0.3")));
        Assert.Empty(Directory.GetFiles(ModPaths.CaravanAssetIncomingDirectory));

        await (Task)Invoke(Assets, "DownloadAndInstallAsync", Manifest("1.0.2", server.Url, Convert.ToHexString(SHA256.HashData(bytes))))!;
        Assert.Equal("1.0.2", CaravanAssetManager.InstalledVersion);
        Assert.True(CaravanAssetManager.IsInstalled);
        Assert.Empty(Directory.GetFiles(ModPaths.CaravanAssetIncomingDirectory));
    }

    /// <summary>
    /// The good pack is installed as 1.0.1 first. Installing the incomplete pack under the same
    /// version must throw, keep the good install's credits file and leave no .staging folder
    /// behind.
    /// </summary>
    [Fact]
    public void AnIncompletePackLeavesTheInstalledOneAsItWas()
    {
        using var dir = new InGameDir();
        Directory.CreateDirectory(ModPaths.CaravanAssetsDirectory);
        var good = dir.UserData("good.zip");
        var incomplete = dir.UserData("incomplete.zip");
        Caravan.WritePack(good);
        Caravan.WritePack(incomplete, withCredits: false);
        Invoke(Assets, "InstallPackage", good, "1.0.1");

        var ex = Assert.Throws<InvalidOperationException>(() => Invoke(Assets, "InstallPackage", incomplete, "1.0.1"));

        Assert.Equal("Wohnwagenpaket ist unvollständig.", ex.Message);
        var installed = Path.Combine(ModPaths.CaravanAssetsDirectory, "1.0.1");
        Assert.True(File.Exists(Path.Combine(installed, "CREDITS_LICENSE.txt")));
        Assert.False(Directory.Exists(installed + ".staging"));
    }

    /// <summary>
    /// Four extra bytes after a valid scene make LoadScene throw InvalidDataException, so the
    /// reader must check that it consumed the whole file.
    /// </summary>
    [Fact]
    public void ASceneFileWithBytesLeftOverIsRefused()
    {
        using var dir = new InGameDir();
        var file = dir.UserData("CaravanScene.bin");
        File.WriteAllBytes(file, Caravan.SceneBytes().Concat(new byte[4]).ToArray());

        Assert.Throws<InvalidDataException>(() => Invoke(typeof(CaravanRuntimeLoader), "LoadScene", file));
    }

    /// <summary>
    /// A balance of 24,999 must not be enough to buy the caravan. Purchase returns false, ownership
    /// stays false and the balance is not touched.
    /// </summary>
    [Fact]
    public void WithoutEnoughMoneyNoCaravanIsBoughtOrCharged()
    {
        using var dir = new InGameDir();
        ModSettings.Load();
        MoneyManager.Load();
        MoneyManager.ApplyServerState(24_999m, 0);
        PersonalCaravanManager.Initialize();

        Assert.False(PersonalCaravanManager.Purchase());

        Assert.False(PersonalCaravanManager.Owned);
        Assert.Equal(24_999m, MoneyManager.Balance);
    }

    /// <summary>
    /// With 15 water already in the fridge, a water pack would overfill it, so the purchase is
    /// refused and nothing is charged. FillFridge then tops up to 17 water, 2 cola and 1 energy
    /// drink. That is 2 + 2 + 1 = 5 missing units at 2 € each, so 10 € in all.
    /// </summary>
    [Fact]
    public void AFridgePackThatWouldOverfillIsRefusedBeforePayingAndFillingChargesTwoPerMissingUnit()
    {
        using var dir = new InGameDir();
        File.WriteAllText(ModPaths.CaravanLivingFile, """{"Water":15,"Cola":0,"EnergyDrinks":0}""");
        ModSettings.Load();
        MoneyManager.Load();
        CaravanLivingManager.Initialize();
        var balance = MoneyManager.Balance;

        Assert.False(CaravanLivingManager.BuyWaterPack());
        Assert.Equal(balance, MoneyManager.Balance);

        Assert.True(CaravanLivingManager.FillFridge());
        Assert.Equal(balance - 10m, MoneyManager.Balance);
        Assert.Equal((17, 2, 1), (CaravanLivingManager.Water, CaravanLivingManager.Cola, CaravanLivingManager.Energy));
    }

    /// <summary>Answers every request on a free loopback port with the same bytes.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new();

        /// <summary>
        /// Port 0 lets the TCP probe take a free loopback port from the system. The probe is
        /// stopped so that HttpListener can register that port in its prefix.
        /// </summary>
        internal FileServer(byte[] body)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Answers every request with the same body until Dispose closes the listener. The
            // exceptions that closing raises end the loop without failing the test.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var context = await listener.GetContextAsync();
                        await context.Response.OutputStream.WriteAsync(body);
                        context.Response.Close();
                    }
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
            });
        }

        internal string Url { get; }

        public void Dispose() => listener.Close();
    }
}
