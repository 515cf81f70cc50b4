/*
 * Command-line entry for the terrain worker: the arguments select a CRS resolve or check, an
 * export validation, a footprint probe, a self-test, a version report or a full warp from a
 * request file. Successful modes write one JSON value to standard output and return Success. A
 * WorkerException ends the process with its own exit code and its message on standard error. Any
 * other exception returns Failure with the full exception text.
 */
using System.Text.Json;
using OSGeo.OSR;

namespace GaldeTor.TerrainWorker;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            // Both modes need exactly two arguments and share request loading; a JSON null request
            // is turned into an InvalidRequest error.
            if (args.Length == 2 && args[0] is "--resolve-crs" or "--validate-export")
            {
                GdalRuntime.Initialize(null);
                var crsRequest = JsonSerializer.Deserialize<TerrainWarpRequest>(
                    File.ReadAllText(args[1]), WorkerJson.RequestOptions) ??
                    throw new WorkerException(WorkerExitCodes.InvalidRequest, "Empty drawing CRS request.");
                if (args[0] == "--validate-export")
                {
                    crsRequest.Validate(requireSources: false);
                    // The geolocation scan reads the full longitude and latitude arrays and throws
                    // InvalidRequest on any non-finite or out-of-range value or an antimeridian
                    // crossing, before the export decision is made.
                    var decisionOnly = AssignedCrsRaster.Validate(crsRequest, GeolocationScan.Scan(crsRequest));
                    Console.Out.WriteLine(JsonSerializer.Serialize(decisionOnly, WorkerJson.ResultOptions));
                }
                else
                {
                    using var crs = PortableDrawingCrs.Resolve(crsRequest.DrawingWkt, crsRequest.DrawingCoordinateSystem);
                    var wkt2 = PortableDrawingCrs.Export(crs);
                    Console.Out.WriteLine(JsonSerializer.Serialize(new { wkt2 }, WorkerJson.ResultOptions));
                }
                return WorkerExitCodes.Success;
            }

            if (args.Length == 2 && args[0] == "--validate-crs")
            {
                GdalRuntime.Initialize(null);
                // Reading the WKT is the whole check: the CRS is disposed at once, and the empty
                // JSON object only signals that no exception was thrown.
                using (CrsUtil.ReadWorldCrs(File.ReadAllText(args[1]))) { }
                Console.Out.WriteLine("{}");
                return WorkerExitCodes.Success;
            }

            // Read-only footprint probe: reports the raster's projected footprint model. An optional
            // second argument supplies the verified drawing CRS for local->world coordinates.
            if ((args.Length is 2 or 3) && args[0] == "--footprint")
            {
                var footprint = RasterFootprint.Read(args[1],
                    args.Length == 3 ? File.ReadAllText(args[2]) : null);
                Console.Out.WriteLine(JsonSerializer.Serialize(footprint, WorkerJson.ResultOptions));
                return WorkerExitCodes.Success;
            }

            if (args.Length >= 1 && string.Equals(args[0], "--self-test", StringComparison.Ordinal))
            {
                return SelfTest.Run(args.Skip(1).ToArray());
            }

            if (args.Length == 1 && string.Equals(args[0], "--version", StringComparison.Ordinal))
            {
                GdalRuntime.Initialize(null);
                Console.Out.WriteLine(JsonSerializer.Serialize(new
                {
                    gdal = GdalRuntime.GdalVersion,
                    proj = GdalRuntime.ProjVersion,
                    gdalData = GdalRuntime.GdalDataPath,
                    projData = GdalRuntime.ProjDataPath
                }, WorkerJson.ResultOptions));
                return WorkerExitCodes.Success;
            }

            // Anything not matched above, including an unknown flag or a wrong argument count,
            // prints usage and returns InvalidRequest.
            if (args.Length != 1 || args[0].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine(
                    "Usage: GaldeTor.TerrainWorker.exe <request.json> | --self-test [workDir] [--keep] | " +
                    "--version | --footprint <raster> [drawing-wkt] | --resolve-crs <request.json> | " +
                    "--validate-export <request.json> | --validate-crs <wkt>");
                return WorkerExitCodes.InvalidRequest;
            }

            var request = TerrainWarpRequest.Load(args[0]);
            var result = TerrainWarper.Execute(request);
            Console.Out.WriteLine(JsonSerializer.Serialize(result, WorkerJson.ResultOptions));
            // Flushing before returning ensures the result JSON is written out before the process
            // exits.
            Console.Out.Flush();
            return WorkerExitCodes.Success;
        }
        catch (WorkerException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return exception.ExitCode;
        }
        catch (Exception exception)
        {
            // Unlike the WorkerException path, this writes the whole exception, including its
            // stack trace, for diagnosis.
            Console.Error.WriteLine("Terrain worker failed: " + exception);
            return WorkerExitCodes.Failure;
        }
    }
}
