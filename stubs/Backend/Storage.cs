// Stand-in for the online backend: storage objects (upload, public and signed-in download, delete), in memory.
using System.Text.Json.Nodes;

namespace Backend;

internal static class Storage
{
    private sealed record StoredObject(byte[] Data, string ContentType, string Owner);

    private static readonly Dictionary<string, StoredObject> Objects = new();

    /// <summary>
    /// Any bucket name is accepted, both for upload and for download by the public path. The real
    /// storage service answers an unknown bucket with an error, and serves the public path only for
    /// buckets marked public.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // Public download: no key or token (the mod's logo URL and the video board's manifest and sheets).
        app.MapGet("/storage/v1/object/public/{bucket}/{**path}", (string bucket, string path) => Download(bucket, path));
        app.MapGet("/storage/v1/object/authenticated/{bucket}/{**path}", (HttpContext ctx, string bucket, string path) => Signed(ctx, () => Download(bucket, path)));
        app.MapGet("/storage/v1/object/{bucket}/{**path}", (HttpContext ctx, string bucket, string path) => Signed(ctx, () => Download(bucket, path)));
        app.MapMethods("/storage/v1/object/{bucket}/{**path}", ["POST", "PUT"], async (HttpContext ctx, string bucket, string path) =>
        {
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            return Signed(ctx, c => Upload(c, bucket, path, buffer.ToArray(), ctx.Request));
        });
        app.MapDelete("/storage/v1/object/{bucket}/{**path}", (HttpContext ctx, string bucket, string path) => Signed(ctx, c => Delete(c, bucket, path)));
    }

    private static IResult Signed(HttpContext ctx, Func<IResult> work) => Signed(ctx, _ => work());

    private static IResult Signed(HttpContext ctx, Func<Caller, IResult> work)
    {
        try
        {
            var caller = Auth.Resolve(ctx.Request);
            lock (Db.Sync) return work(caller);
        }
        catch (ApiError e) { return Program.Json(new JsonObject { ["statusCode"] = e.Status.ToString(), ["error"] = e.Code, ["message"] = e.Message }, e.Status); }
    }

    private static IResult Download(string bucket, string path)
    {
        lock (Db.Sync)
            return Objects.TryGetValue(bucket + "/" + path, out var o)
                ? Results.Bytes(o.Data, o.ContentType)
                : Program.Json(new JsonObject { ["statusCode"] = "404", ["error"] = "not_found", ["message"] = "Object not found" }, 404);
    }

    /// <summary>An existing object is replaced only with x-upsert: true, and only by its uploader or an administrator.</summary>
    private static IResult Upload(Caller c, string bucket, string path, byte[] data, HttpRequest request)
    {
        string key = bucket + "/" + path;
        if (Objects.TryGetValue(key, out var existing))
        {
            if (!string.Equals(request.Headers["x-upsert"].ToString(), "true", StringComparison.OrdinalIgnoreCase))
                throw new ApiError(409, "Duplicate", "The resource already exists");
            if (existing.Owner != c.Uid && !c.IsAdmin) throw new ApiError(403, "Unauthorized", "new row violates row-level security policy");
        }
        Objects[key] = new StoredObject(data, request.ContentType ?? "application/octet-stream", c.Uid);
        return Program.Json(new JsonObject { ["Key"] = key, ["Id"] = Guid.NewGuid().ToString("D") });
    }

    private static IResult Delete(Caller c, string bucket, string path)
    {
        string key = bucket + "/" + path;
        if (!Objects.TryGetValue(key, out var existing)) throw new ApiError(404, "not_found", "Object not found");
        if (existing.Owner != c.Uid && !c.IsAdmin) throw new ApiError(403, "Unauthorized", "new row violates row-level security policy");
        Objects.Remove(key);
        return Program.Json(new JsonArray(new JsonObject { ["name"] = path, ["bucket_id"] = bucket }));
    }
}
