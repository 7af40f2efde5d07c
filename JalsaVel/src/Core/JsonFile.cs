using System;
using System.IO;
using System.Text.Json;

namespace JalsaVel.Core;

/// <summary>
/// Reads and writes the mod's save files as indented JSON, with the property names as the classes
/// spell them. Every write also leaves an exact copy at "&lt;file&gt;.bak", so the last state the mod
/// itself wrote survives an edited or damaged file (MoneyManager trusts that copy when the signed
/// file was changed). One lock serialises all file access, since online operations read the
/// config and session files from worker threads.
/// </summary>
internal static class JsonFile
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A present file is only read, never rewritten, so a caller with a narrower class (AuctionManager
    /// reads online_config.json) cannot drop fields. A file that cannot be read falls back to its
    /// .bak copy, then to the factory's value without saving it. Only a missing file is created.
    /// </summary>
    internal static T LoadOrCreate<T>(string path, Func<T> create) where T : class
    {
        lock (Gate)
        {
            if (File.Exists(path))
            {
                T? loaded = TryRead<T>(path, out string error) ?? TryRead<T>(path + ".bak", out _);
                if (loaded != null)
                    return loaded;
                ModLog.Warning($"[Speicher] {Path.GetFileName(path)} ist nicht lesbar ({error}). Standardwerte werden verwendet.");
                return create();
            }

            T created = create();
            TrySave(path, created);
            return created;
        }
    }

    /// <summary>
    /// Writes a temporary file first and moves it over the target, so a crash never leaves half a
    /// file behind; then refreshes the .bak copy. Throws on failure.
    /// </summary>
    internal static void Save(string path, object value)
    {
        string json = JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);
        lock (Gate)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            string temp = path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, path, overwrite: true);
            File.Copy(path, path + ".bak", overwrite: true);
        }
    }

    /// <summary>
    /// Like Save, but a failure is logged and reported as false instead of thrown.
    /// </summary>
    internal static bool TrySave(string path, object value)
    {
        try
        {
            Save(path, value);
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Warning($"[Speicher] {Path.GetFileName(path)} konnte nicht gespeichert werden: {ex.Message}");
            return false;
        }
    }

    private static T? TryRead<T>(string path, out string error) where T : class
    {
        error = string.Empty;
        try
        {
            if (!File.Exists(path))
                return null;
            T? value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            if (value == null)
                error = "leer";
            return value;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
