using System.Reflection;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Tests that call the mod's code in this process share its static state and the working directory
/// (the game directory, where ModPaths puts UserData), so they run one at a time.</summary>
[CollectionDefinition("InProcess", DisableParallelization = true)]
public sealed class InProcessCollection;

/// <summary>Makes a fresh game directory the working directory for one in-process test, and restores it.</summary>
internal sealed class InGameDir : IDisposable
{
    private readonly string previous = Environment.CurrentDirectory;

    internal InGameDir()
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("jalsavel-inproc-").FullName;
        Directory.CreateDirectory("UserData");
    }

    internal string UserData(string file) => Path.Combine(Environment.CurrentDirectory, "UserData", file);

    public void Dispose()
    {
        var dir = Environment.CurrentDirectory;
        Environment.CurrentDirectory = previous;
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}

/// <summary>Calls the mod's private static methods for the rules tests; what they throw comes through unwrapped.</summary>
internal static class Private
{
    internal static object? Invoke(Type type, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
}
