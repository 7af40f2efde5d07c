// Stand-in for the online backend: start, sign-in service (anonymous, refresh, owner password) and the request pipeline.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

/// <summary>An error answered as PostgREST/GoTrue would: status plus {code, message}.</summary>
internal sealed class ApiError(int status, string code, string message) : Exception(message)
{
    internal int Status { get; } = status;
    internal string Code { get; } = code;
}

/// <summary>The user the bearer token names. The owner (password account) is also an administrator.</summary>
internal sealed record Caller(string Uid, bool IsOwner)
{
    internal bool IsAdmin => IsOwner || Db.T("admin_users").Any(r => r.S("user_id") == Uid);
}

internal static class Program
{
    private static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        Auth.OwnerEmail = builder.Configuration["owner-email"];
        Auth.OwnerPassword = builder.Configuration["owner-password"];
        var app = builder.Build();
        Db.Seed();

        // Every signup creates a fresh anonymous user and ignores the request body, so an email
        // and password sent here still give an anonymous account; GoTrue would create an email
        // user from them.
        app.MapPost("/auth/v1/signup", (Delegate)((HttpContext ctx) => Handle(ctx, false, (_, _) => Json(Auth.Issue(Auth.NewUser())))));
        app.MapPost("/auth/v1/token", (Delegate)((HttpContext ctx) => Handle(ctx, false, (_, body) => Json(Auth.Grant(ctx.Request.Query["grant_type"].ToString(), Body(body))))));

        app.MapGet("/rest/v1/{name}", (HttpContext ctx, string name) => Handle(ctx, true, (c, _) => Json(Rest.Get(c, name, ctx.Request.Query))));
        app.MapPost("/rest/v1/{name}", (HttpContext ctx, string name) => Handle(ctx, true, (c, body) => Rest.Post(c, name, ctx.Request, JsonNode.Parse(body))));
        app.MapPatch("/rest/v1/{name}", (HttpContext ctx, string name) => Handle(ctx, true, (c, body) => Rest.Patch(c, name, ctx.Request, Body(body))));
        app.MapPost("/rest/v1/rpc/{fn}", (HttpContext ctx, string fn) => Handle(ctx, true, (c, body) => Rpc.Call(c, fn, Body(body))));

        Storage.Map(app);
        app.Run();
    }

    /// <summary>
    /// Reads the body, checks the apikey and (where asked) the bearer token, then runs the work under the one store
    /// lock, so every call sees and leaves the tables consistent.
    /// </summary>
    internal static async Task<IResult> Handle(HttpContext ctx, bool needsUser, Func<Caller, string, IResult> work)
    {
        string body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
        try
        {
            // Any non-empty apikey header passes because the value is never compared with a
            // project key, whereas the Supabase gateway rejects an unknown key.
            if (string.IsNullOrWhiteSpace(ctx.Request.Headers["apikey"].ToString()))
                throw new ApiError(401, "401", "No API key found in request");
            Caller caller = needsUser ? Auth.Resolve(ctx.Request) : new Caller("", false);
            lock (Db.Sync) return work(caller, body);
        }
        catch (ApiError e) { return Error(e); }
        catch (JsonException e) { return Error(new ApiError(400, "PGRST102", "Invalid JSON: " + e.Message)); }
    }

    internal static IResult Error(ApiError e) =>
        Json(new JsonObject { ["code"] = e.Code, ["details"] = null, ["hint"] = null, ["message"] = e.Message }, e.Status);

    internal static IResult Json(JsonNode? node, int status = 200) =>
        Results.Text(node?.ToJsonString(Out) ?? "null", "application/json; charset=utf-8", Encoding.UTF8, status);

    internal static JsonObject Body(string body) =>
        string.IsNullOrWhiteSpace(body) ? new JsonObject()
        : JsonNode.Parse(body) as JsonObject ?? throw new ApiError(400, "PGRST102", "A JSON object is expected");
}

/// <summary>The sign-in service: opaque tokens that name a user id; access tokens last an hour.</summary>
internal static class Auth
{
    private const int Lifetime = 3600;
    private static readonly Dictionary<string, (string Uid, DateTime Expires)> Access = new();
    private static readonly Dictionary<string, string> Refresh = new();
    internal static string? OwnerEmail, OwnerPassword;
    private static string? ownerId;

    internal static string NewUser() => Guid.NewGuid().ToString("D");

    internal static JsonObject Grant(string grantType, JsonObject body)
    {
        if (grantType == "refresh_token")
        {
            string token = body.S("refresh_token");
            if (!Refresh.TryGetValue(token, out string? uid))
                throw new ApiError(400, "invalid_grant", "Invalid Refresh Token: Refresh Token Not Found");
            // The used refresh token stays stored and can be redeemed again, and every refresh
            // adds a new pair; GoTrue rotates refresh tokens and revokes the used one.
            return Issue(uid);
        }
        if (grantType == "password")
        {
            if (string.IsNullOrEmpty(OwnerEmail) || !string.Equals(body.S("email"), OwnerEmail, StringComparison.OrdinalIgnoreCase)
                || body.S("password") != OwnerPassword)
                throw new ApiError(400, "invalid_grant", "Invalid login credentials");
            ownerId ??= NewUser();
            return Issue(ownerId, OwnerEmail);
        }
        throw new ApiError(400, "unsupported_grant_type", "Unsupported grant type: " + grantType);
    }

    internal static JsonObject Issue(string uid, string? email = null)
    {
        string access = Token(), refresh = Token();
        var expires = DateTime.UtcNow.AddSeconds(Lifetime);
        Access[access] = (uid, expires);
        Refresh[refresh] = uid;
        return new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = Lifetime,
            ["expires_at"] = new DateTimeOffset(expires).ToUnixTimeSeconds(), ["refresh_token"] = refresh,
            ["user"] = new JsonObject
            {
                ["id"] = uid, ["aud"] = "authenticated", ["role"] = "authenticated", ["email"] = email ?? "",
                ["is_anonymous"] = email == null
            }
        };
    }

    /// <summary>401 for a missing, unknown or expired token, so the mod refreshes and retries.</summary>
    internal static Caller Resolve(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        lock (Db.Sync)
        {
            if (!Access.TryGetValue(token, out var session)) throw new ApiError(401, "PGRST301", "Invalid JWT");
            if (session.Expires <= DateTime.UtcNow) throw new ApiError(401, "PGRST301", "JWT expired");
            return new Caller(session.Uid, session.Uid == ownerId);
        }
    }

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
