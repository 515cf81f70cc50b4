using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace GaldeTor.TerrainWorker.Tests;

/// <summary>
/// Shares one KeptSelfTest fixture with the other classes in this collection; xUnit runs a
/// collection's tests one at a time.
/// </summary>
[Collection("kept self-test")]
public class InspectionTests(KeptSelfTest kept)
{
    private static JsonElement Succeeds((int Code, string Stdout, string Stderr) run)
    {
        // Passing stderr as the message makes a failed assertion show the worker's own error.
        Assert.True(run.Code == 0, run.Stderr);
        return JsonDocument.Parse(run.Stdout).RootElement;
    }

    private static void Fails((int Code, string Stdout, string Stderr) run, int code, string message)
    {
        Assert.Equal(code, run.Code);
        // A failing command must write nothing to stdout, only its message to stderr.
        Assert.Empty(run.Stdout);
        Assert.Contains(message, run.Stderr);
    }

    private string Request(Action<JsonObject> change)
    {
        var request = kept.ExportRequest();
        change(request);
        // A fresh file name per call keeps tests from overwriting each other's requests in the
        // shared folder.
        return kept.Write("request-" + Guid.NewGuid().ToString("N") + ".json", request.ToJsonString());
    }

    [Fact]
    public void FootprintOfAPublishedRasterRecognisesTheDrawingCrs()
    {
        var json = Succeeds(Worker.Run("--footprint", kept.PathOf("caseA", "out", "terrain.tif"),
            kept.Write("utm.wkt", "EPSG:32632")));

        Assert.True(json.GetProperty("SameDrawingCrs").GetBoolean());
        Assert.False(json.GetProperty("DrawingCoordinates").GetBoolean());
        Assert.Equal(256, json.GetProperty("Boundary").GetArrayLength());
        Assert.Contains("UTM zone 32N", json.GetProperty("OutputWkt").GetString());
    }

    [Fact]
    public void FootprintRejectsARasterWithoutCrs() =>
        Fails(Worker.Run("--footprint", kept.PathOf("missing-crs-footprint.tif")), 5, "no CRS");

    [Fact]
    public void ResolveCrsExportsTheDrawingWktAsWkt2()
    {
        var json = Succeeds(Worker.Run("--resolve-crs", Request(_ => { })));

        string wkt2 = json.GetProperty("wkt2").GetString()!;
        Assert.StartsWith("PROJCRS[\"WGS 84 / UTM zone 32N\"", wkt2);
        Assert.Contains("ID[\"EPSG\",32632]", wkt2);
    }

    [Fact]
    public void ResolveCrsRejectsAnUnusableDrawingWkt() =>
        Fails(Worker.Run("--resolve-crs", Request(r => r["DrawingWkt"] = "PROJCS[\"broken")), 5, "exact assigned drawing CRS");

    [Fact]
    public void ValidateExportDecidesForTheAssignedCrsWithoutWarping()
    {
        string request = Request(r => r["OutputPath"] = kept.PathOf("assignedExportGrid", "out", "validated.tif"));

        var json = Succeeds(Worker.Run("--validate-export", request));

        Assert.True(json.GetProperty("UsesDrawingCrs").GetBoolean());
        Assert.StartsWith("PROJCRS[\"WGS 84 / UTM zone 32N\"", json.GetProperty("OutputWkt").GetString());
        Assert.InRange(json.GetProperty("MaxDiscrepancyMetres").GetDouble(), 0, 0.05);
        // Validation decides the CRS without warping, so the output path must not exist
        // afterwards.
        Assert.False(File.Exists(kept.PathOf("assignedExportGrid", "out", "validated.tif")));
    }

    [Fact]
    public void ValidateExportRequiresNativeCrsSamples() =>
        Fails(Worker.Run("--validate-export", Request(r => r["NativeCrsSamples"] = null)), 2, "independent native CRS samples");

    [Fact]
    public void ValidateCrsAcceptsAProjectedCrs() =>
        Assert.Equal("{}", Succeeds(Worker.Run("--validate-crs", kept.Write("projected.wkt", "EPSG:25832"))).GetRawText());

    [Fact]
    public void ValidateCrsRejectsALocalCs() =>
        Fails(Worker.Run("--validate-crs", kept.Write("local.wkt", "LOCAL_CS[\"drawing\",UNIT[\"metre\",1]]")), 5, "exact assigned drawing CRS");
}
