using System.Diagnostics;

namespace JalsaVel.Tests;

/// <summary>Finds the built programs of this checkout and runs them as processes.</summary>
internal static class Repo
{
    internal static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "JalsaVel.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("JalsaVel.sln not found");
    }

    /// <summary>The build output folder of a project, in the configuration the tests were built in.</summary>
    internal static string Output(string project)
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        return Path.Combine(Root, project, "bin", configuration, "net10.0");
    }

    internal static (int ExitCode, string Output) Run(string dll, IEnumerable<string> args, string? stdin = null,
                                                     string? workingDirectory = null, int timeoutMs = 120_000)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardError = true, RedirectStandardInput = stdin is not null,
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(dll)! };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (stdin is not null) { process.StandardInput.Write(stdin); process.StandardInput.Close(); }
        if (!process.WaitForExit(timeoutMs)) { process.Kill(true); throw new TimeoutException(dll); }
        return (process.ExitCode, output.Result + error.Result);
    }
}
