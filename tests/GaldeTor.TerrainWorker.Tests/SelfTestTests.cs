using System.Text.Json.Nodes;
using Xunit;

namespace GaldeTor.TerrainWorker.Tests;

/// <summary>One run of `--self-test &lt;dir&gt; --keep`; the inspection tests reuse what it leaves.</summary>
public sealed class KeptSelfTest : IDisposable
{
    /// <summary>
    /// A fresh GUID per fixture keeps concurrent or leftover runs from sharing a directory.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "galdetor-self-test-" + Guid.NewGuid().ToString("N"));
    public (int Code, string Stdout, string Stderr) Result { get; }

    /// <summary>
    /// Runs once per collection; every test in it reads this same result.
    /// </summary>
    public KeptSelfTest() => Result = Worker.Run("--self-test", Dir, "--keep");

    public string PathOf(params string[] parts) => Path.Combine([Dir, .. parts]);

    public string Write(string name, string text)
    {
        File.WriteAllText(PathOf(name), text);
        return PathOf(name);
    }

    /// <summary>The assigned-CRS export request that succeeded: the first one written for its grid.</summary>
    public JsonObject ExportRequest() => JsonNode.Parse(File.ReadAllText(
        Directory.GetFiles(PathOf("assignedExportGrid"), "request_*.json").OrderBy(File.GetLastWriteTimeUtc).First()))!.AsObject();

    /// <summary>
    /// Recursive, because --keep leaves the run's files in place.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

[CollectionDefinition("kept self-test")]
public class KeptSelfTestCollection : ICollectionFixture<KeptSelfTest>;

[Collection("kept self-test")]
public class SelfTestTests(KeptSelfTest kept)
{
    [Fact]
    public void SelfTestPassesEveryCheckOfEveryWarpMode()
    {
        Assert.True(kept.Result.Code == 0, kept.Result.Stdout + kept.Result.Stderr);
        // The leading space keeps counts like "10 failures." from matching.
        Assert.Contains(" 0 failures.", kept.Result.Stdout);
    }
}
