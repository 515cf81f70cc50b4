using System.Diagnostics;
using System.Reflection;

namespace GaldeTor.TerrainWorker.Tests;

/// <summary>Runs the built worker apphost as a user does and collects its exit code and output.</summary>
internal static class Worker
{
    private static readonly string Path = typeof(Worker).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "WorkerPath").Value!;

    public static (int Code, string Stdout, string Stderr) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes each argument intact, so paths with spaces need no quoting.
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams drain concurrently before waiting, so a full pipe buffer cannot stall the
        // child and hang WaitForExit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }
}
