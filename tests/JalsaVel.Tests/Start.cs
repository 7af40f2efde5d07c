using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>A fresh game directory that the start (the loader stand-in) runs the built mod in.</summary>
internal sealed class Game : IDisposable
{
    private static readonly string StartDll = Path.Combine(Repo.Output("stubs/MelonLoader"), "MelonLoader.dll");
    private static readonly string ModDll = Path.Combine(Repo.Output("JalsaVel"), "JalsaVel.dll");

    internal string Dir { get; } = Directory.CreateTempSubdirectory("jalsavel-game-").FullName;

    /// <summary>The online, update and caravan asset settings start switched off, so a run reaches none of the
    /// code's fixed hosts; a test that needs one writes its own setting (Backend.Connect points online at the stand-in).</summary>
    internal Game()
    {
        Write("online_config.json", new { Enabled = false });
        Write("update_config.json", new { Enabled = false });
        Write("caravan_assets.json", new { Enabled = false });
    }

    internal string UserData(string file = "") => Path.Combine(Dir, "UserData", file);

    /// <summary>Writes a file under UserData, as a player or an earlier run would have left it.</summary>
    internal void Write(string file, object content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserData(file))!);
        File.WriteAllText(UserData(file), content as string ?? JsonSerializer.Serialize(content));
    }

    internal JsonNode Read(string file) => JsonNode.Parse(File.ReadAllText(UserData(file)))!;

    /// <summary>A founded (locked) company, so the economy jobs are open.</summary>
    internal Game WithCompany(string manager = "Max", string company = "Testfirma", string park = "Testpark")
    {
        Write("company_profile.json", new { ManagerName = manager, CompanyName = company, ParkName = park, Locked = true, FoundedAt = DateTime.UtcNow });
        return this;
    }

    /// <summary>Runs the start with the script (one command a line; parts between steps, see Repo.Run) and returns its
    /// log; the run must end cleanly.</summary>
    internal string Run(params object[] script)
    {
        var (exitCode, output) = Repo.Run(StartDll, ["--game-dir", Dir, "--mod", ModDll], script);
        Assert.True(exitCode == 0, output);
        return output;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The backend stand-in on a free loopback port, with an owner account that seeds and reads its tables.</summary>
public sealed class Backend : IDisposable
{
    internal const string OwnerEmail = "owner@test.local";
    internal const string OwnerPassword = "owner-pass";
    private readonly System.Diagnostics.Process process;
    private readonly HttpClient http = new();
    private string? ownerToken;

    public Backend()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(Repo.Output("stubs/Backend"), "Backend.dll"), "--urls", Url,
                                    "--owner-email", OwnerEmail, "--owner-password", OwnerPassword })
            info.ArgumentList.Add(arg);
        process = System.Diagnostics.Process.Start(info)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        string? line;
        while ((line = process.StandardOutput.ReadLine()) is not null && !line.Contains("Now listening")) { }
        _ = process.StandardOutput.ReadToEndAsync();
        // Play waits behind the active rulebook; Connect lets each profile take over an earlier acceptance of it.
        Insert("rulebook_settings", new { version = RulebookVersion, title = "REGELWERK", content = "Regeln", updated_at = new DateTime(2020, 1, 1) });
    }

    internal const string RulebookVersion = "test";

    internal string Url { get; }

    /// <summary>Points a game directory at this backend (or a proxy's url in front of it), with a locked online profile that has accepted the rulebook.</summary>
    internal Game Connect(Game game, string player = "Max", string park = "Testpark", string? url = null)
    {
        game.Write("online_config.json", new { Enabled = true, SupabaseUrl = url ?? Url, PublishableKey = "test-key", PlayerName = player, ParkName = park, ProfileLocked = true });
        Insert("rulebook_acceptances", new { user_id = Guid.NewGuid(), rule_version = RulebookVersion, player_name = player, park_name = park, accepted_at = DateTime.UtcNow });
        return game;
    }

    /// <summary>A REST or RPC call as the owner (the administrator), e.g. to seed news or read what the mod wrote; a byte[] body goes as is (a storage upload).</summary>
    internal JsonNode? Call(HttpMethod method, string path, object? body = null, string? prefer = null)
    {
        ownerToken ??= SignIn();
        using var request = new HttpRequestMessage(method, Url + path);
        request.Headers.Add("apikey", "test-key");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ownerToken);
        if (prefer is not null) request.Headers.Add("Prefer", prefer);
        if (body is not null) request.Content = body is byte[] bytes ? new ByteArrayContent(bytes) : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = http.Send(request);
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    internal JsonArray Rows(string table, string query = "select=*") => (JsonArray)Call(HttpMethod.Get, $"/rest/v1/{table}?{query}")!;

    internal void Insert(string table, object row) => Call(HttpMethod.Post, $"/rest/v1/{table}", row, "return=minimal");

    private string SignIn()
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url + "/auth/v1/token?grant_type=password");
        request.Headers.Add("apikey", "test-key");
        request.Content = new StringContent(JsonSerializer.Serialize(new { email = OwnerEmail, password = OwnerPassword }), Encoding.UTF8, "application/json");
        using var response = http.Send(request);
        return JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!["access_token"]!.GetValue<string>();
    }

    public void Dispose()
    {
        try { process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
        http.Dispose();
    }
}

/// <summary>Passes each call on to the backend, but answers 503 to one that fails picks ("METHOD /path?query"), as a
/// network or server error would.</summary>
internal sealed class FlakyProxy : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly HttpClient http = new();

    internal FlakyProxy(Backend backend, Func<string, bool> fails)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                    _ = Answer(await listener.GetContextAsync(), backend.Url, fails);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
        });
    }

    private async Task Answer(HttpListenerContext context, string target, Func<string, bool> fails)
    {
        var call = context.Request;
        // The body is read even for a failed call, so the connection stays in step for the next one.
        var body = new MemoryStream();
        await call.InputStream.CopyToAsync(body);
        bool fail;
        lock (listener) fail = fails(call.HttpMethod + " " + call.Url!.PathAndQuery);
        if (fail)
            context.Response.StatusCode = 503;
        else
        {
            using var request = new HttpRequestMessage(new HttpMethod(call.HttpMethod), target + call.Url!.PathAndQuery);
            foreach (var name in new[] { "apikey", "Authorization", "Prefer" })
                if (call.Headers[name] is string value) request.Headers.TryAddWithoutValidation(name, value);
            if (call.HasEntityBody)
            {
                request.Content = new ByteArrayContent(body.ToArray());
                request.Content.Headers.TryAddWithoutValidation("Content-Type", call.ContentType);
            }
            using var response = await http.SendAsync(request);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
            await context.Response.OutputStream.WriteAsync(await response.Content.ReadAsByteArrayAsync());
        }
        context.Response.Close();
    }

    internal string Url { get; }

    public void Dispose()
    {
        listener.Close();
        http.Dispose();
    }
}
