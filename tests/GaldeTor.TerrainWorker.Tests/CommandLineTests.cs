using System.Text.Json;
using Xunit;

namespace GaldeTor.TerrainWorker.Tests;

public class CommandLineTests
{
    [Fact]
    public void VersionReportsGdalProjAndTheBundledDataFolders()
    {
        var (code, stdout, _) = Worker.Run("--version");

        Assert.Equal(0, code);
        var json = JsonDocument.Parse(stdout).RootElement;
        // GDAL's version is anchored only at its start, so a suffix after the three numbers
        // passes; PROJ's must be exactly three dot-separated numbers.
        Assert.Matches(@"^\d+\.\d+\.\d+", json.GetProperty("gdal").GetString());
        Assert.Matches(@"^\d+\.\d+\.\d+$", json.GetProperty("proj").GetString());
        // Each data folder must hold a file it is known for; an existing folder alone does not
        // pass.
        Assert.True(File.Exists(Path.Combine(json.GetProperty("gdalData").GetString()!, "gdalvrt.xsd")));
        Assert.True(File.Exists(Path.Combine(json.GetProperty("projData").GetString()!, "proj.db")));
    }

    [Fact]
    public void UnknownArgumentPrintsTheUsageLineAndExits2()
    {
        var (code, stdout, stderr) = Worker.Run("--nonsense");

        // Usage errors exit 2 and leave stdout empty.
        Assert.Equal(2, code);
        Assert.Empty(stdout);
        Assert.StartsWith("Usage: ", stderr);
    }
}
