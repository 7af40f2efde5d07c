using System.Diagnostics;
using System.Text;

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

    /// <summary>Runs a program (a .dll through dotnet) on the text parts as input; an Action part runs once the start has
    /// echoed the script before it, as an administrator acts while a player plays; a Retry part plays its script again
    /// until the output so far passes its check. Ends when all sharing the output have.</summary>
    internal static (int ExitCode, string Output) Run(string program, IEnumerable<string> args, params object[] parts)
    {
        const string Marker = "frames 1";
        var dll = program.EndsWith(".dll");
        var info = new ProcessStartInfo(dll ? "dotnet" : program) { RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(program)! };
        if (dll) info.ArgumentList.Add(program);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var log = new StringBuilder();
        int echoed = 0, sent = 0;
        process.OutputDataReceived += (_, e) => { lock (log) { log.AppendLine(e.Data); if (e.Data == "> " + Marker) echoed++; } };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            void Play(string script)
            {
                process.StandardInput.Write(script + Marker + "\n");
                process.StandardInput.Flush();
                sent++;
                Live.Until(() => { lock (log) return echoed == sent; });
            }
            foreach (var part in parts)
            {
                if (part is Retry retry)
                    for (var tries = 0; tries < 100 && !retry.Done(Output()); tries++)
                        Play(retry.Script + "\n");
                else if (part is Action step)
                {
                    Play("");
                    step();
                }
                else
                {
                    process.StandardInput.Write(part + "\n");
                    process.StandardInput.Flush();
                }
            }
            process.StandardInput.Close();
            if (!process.WaitForExit(120_000)) throw new TimeoutException(program);
        }
        catch
        {
            process.Kill(true);
            throw;
        }
        process.WaitForExit();
        return (process.ExitCode, Output());

        string Output()
        {
            lock (log) return log.ToString();
        }
    }
}

/// <summary>A script that a run plays again (at most 100 times) until its output so far passes the check, as a player
/// waits or tries again.</summary>
internal sealed record Retry(string Script, Func<string, bool> Done);
