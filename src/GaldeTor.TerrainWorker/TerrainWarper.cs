/*
 * Loads and validates a JSON warp request, then resamples one or more elevation rasters onto a
 * caller-defined axis-aligned grid, and writes a single-band Float32 GeoTIFF and a provenance JSON
 * next to the requested output path. The longitude and latitude of each pixel centre come from two
 * raw Float64 files supplied with the request. TerrainWarpRequest.Load deserializes the request
 * and calls Validate. TerrainWarper.Execute creates a private work folder beside the output, and
 * ExecuteCore opens and filters the sources, mosaics several of them through a VRT, and runs a
 * GDAL warp into an in-memory raster driven by those geolocation arrays. WriteOutput then applies
 * the 0/1 mask and the unit scaling, reopens the temporary TIFF to check its CRS, metadata and
 * geotransform, and only then moves it over the output. Checks that fail throw WorkerException
 * with a code from WorkerExitCodes.
 */
using System.Globalization;
using System.Text.Json;
using OSGeo.GDAL;
using OSGeo.OSR;

namespace GaldeTor.TerrainWorker;

/// <summary>
/// Contract for the internal Copernicus terrain worker. Keep the DTO property names in sync
/// with the native TerrainWarpRequest serializer, the native TerrainWarpResult deserializer and
/// the JSON samples.
/// </summary>
public sealed class TerrainWarpRequest
{
    /// <summary>Maximum output area (width x height) the worker will process.</summary>
    public const long MaxPixelCount = 30_000_000L;

    /// <summary>Absolute source DEM file paths in deterministic source-manifest order.</summary>
    public required string[] SourcePaths { get; init; }
    /// <summary>
    /// Absolute path of the final GeoTIFF. Its directory must already exist, because the work
    /// folder, the temporary TIFF and the provenance file are all created there.
    /// </summary>
    public required string OutputPath { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// OriginX and OriginY are the top-left corner of the grid. The output geotransform is
    /// (OriginX, CellSizeX, 0, OriginY, 0, -CellSizeY), so OriginY is the northern edge and rows
    /// run southwards.
    /// </summary>
    public required double OriginX { get; init; }
    public required double OriginY { get; init; }
    public required double CellSizeX { get; init; }
    public required double CellSizeY { get; init; }
    /// <summary>
    /// Raw little-endian Float64 file with one value per pixel, Width*Height values stored row by
    /// row. Validate requires exactly PixelCount*8 bytes, for example 8,000,000 bytes for a 1000 x
    /// 1000 grid.
    /// </summary>
    public required string LongitudePath { get; init; }
    public required string LatitudePath { get; init; }
    /// <summary>
    /// One byte per pixel in the same row-major order: 1 means inside and 0 means outside.
    /// ExecuteCore rejects any other byte value.
    /// </summary>
    public required string MaskPath { get; init; }

    /// <summary>Metres per drawing Z unit (pure multiplier, no datum).</summary>
    public required double VerticalUnitsScale { get; init; }

    /// <summary>Metres per drawing X/Y unit. The drawing footprint and raster geolocation
    /// stay in the same raw CAD units; only world-space heights are replaced.</summary>
    public double HorizontalUnitsScale { get; init; } = 1.0;

    /// <summary>
    /// Written only to the output metadata and the provenance file; none of the code here uses it
    /// to make a decision.
    /// </summary>
    public string? DrawingWkt { get; init; }

    /// <summary>Validated DotSpatial DisplayString of Autodesk's active DotNetProj
    /// CoordinateSystem. Null when no active assigned CRS is supplied.</summary>
    public string? DrawingCoordinateSystem { get; init; }

    /// <summary>True exports the grid to an ordinary GeoTIFF in the assigned CRS.</summary>
    public bool ExportAssignedCrs { get; init; }

    /// <summary>True exports the source-native grid to an ordinary EPSG:4326 GeoTIFF.</summary>
    public bool ExportWgs84 { get; init; }

    /// <summary>True when a source is relabeled onto a local drawing coordinate system for the
    /// internal GeoLocationData path. This must not be combined with an assigned export CRS.</summary>
    public bool PrepareDrawingGrid { get; init; }

    /// <summary>Only with PrepareDrawingGrid: accept metres for a source band that declares
    /// no elevation unit. Never applied to exports or an assigned CRS.</summary>
    public bool AcceptUnspecifiedElevationUnits { get; init; }

    /// <summary>Autodesk-transformed sample/vertex longitude/latitude pairs in degrees.</summary>
    public double[][]? NativeCrsSamples { get; init; }

    /// <summary>
    /// The cast to long is needed because Width*Height in int arithmetic overflows for large grids.
    /// For example, 50,000 x 50,000 gives 2.5e9, which is above int.MaxValue.
    /// </summary>
    public long PixelCount => (long)Width * Height;

    /// <summary>Load and validate a JSON request file.</summary>
    public static TerrainWarpRequest Load(string requestPath)
    {
        // A missing or blank path is reported as InvalidRequest rather than MissingInput, which
        // Validate uses for missing input files.
        if (string.IsNullOrWhiteSpace(requestPath) || !File.Exists(requestPath))
        {
            throw new WorkerException(WorkerExitCodes.InvalidRequest,
                "Request file not found: " + requestPath);
        }

        TerrainWarpRequest? request;
        try
        {
            using var stream = File.OpenRead(requestPath);
            // Only JsonException is translated into InvalidRequest. With System.Text.Json this
            // also covers required properties missing from the document. A literal JSON null
            // deserializes to null and is handled below.
            request = JsonSerializer.Deserialize<TerrainWarpRequest>(stream, WorkerJson.RequestOptions);
        }
        catch (JsonException ex)
        {
            throw new WorkerException(WorkerExitCodes.InvalidRequest, "Invalid request JSON: " + ex.Message);
        }

        if (request == null)
        {
            throw new WorkerException(WorkerExitCodes.InvalidRequest, "Invalid request JSON: empty document.");
        }

        request.Validate();
        return request;
    }

    /// <summary>
    /// Passing requireSources false lets an empty SourcePaths through, but drawing-grid preparation
    /// still demands exactly one source. The checks run in order: mode flags and source count, path
    /// form, numeric ranges, output directory, source existence, then the sizes of the geolocation
    /// and mask files.
    /// </summary>
    public void Validate(bool requireSources = true)
    {
        static void RequireFinite(double value, string name)
        {
            if (!double.IsFinite(value))
            {
                throw Fail(name + " must be a finite number.");
            }
        }

        // A missing file raises MissingInput and a wrong size raises InvalidRequest. This lets the
        // caller tell a lost input apart from a malformed one.
        static void RequireFileLength(string path, string name, long expected)
        {
            if (!File.Exists(path)) throw new WorkerException(
                WorkerExitCodes.MissingInput, name + " file not found: " + path);
            long length = new FileInfo(path).Length;
            if (length != expected) throw Fail(
                $"{name} size is {length} bytes; expected {expected} bytes for Width*Height.");
        }
        // Together these two conditions allow at most one of ExportAssignedCrs, ExportWgs84 and
        // PrepareDrawingGrid to be true.
        if ((ExportAssignedCrs && PrepareDrawingGrid)
            || (ExportWgs84 && (ExportAssignedCrs || PrepareDrawingGrid)))
        {
            throw Fail("GIS export and internal drawing-grid preparation are separate operations.");
        }
        // Also fails when SourcePaths is null, because null != 1 is true.
        if (PrepareDrawingGrid && SourcePaths?.Length != 1)
        {
            throw Fail("Drawing-grid preparation requires one source raster.");
        }
        if (requireSources && (SourcePaths == null || SourcePaths.Length == 0))
        {
            throw Fail("SourcePaths must contain at least one source raster.");
        }

        foreach (string source in SourcePaths ?? Array.Empty<string>())
        {
            RequirePath(source, nameof(SourcePaths));
        }
        RequirePath(OutputPath, nameof(OutputPath));
        RequirePath(LongitudePath, nameof(LongitudePath));
        RequirePath(LatitudePath, nameof(LatitudePath));
        RequirePath(MaskPath, nameof(MaskPath));

        if (Width <= 0 || Height <= 0)
        {
            throw Fail($"Width and Height must be positive (got {Width} x {Height}).");
        }
        if (PixelCount > MaxPixelCount)
        {
            throw Fail($"Pixel count {PixelCount} exceeds the limit of {MaxPixelCount}.");
        }
        RequireFinite(OriginX, nameof(OriginX));
        RequireFinite(OriginY, nameof(OriginY));
        RequireFinite(CellSizeX, nameof(CellSizeX));
        RequireFinite(CellSizeY, nameof(CellSizeY));
        RequireFinite(VerticalUnitsScale, nameof(VerticalUnitsScale));
        RequireFinite(HorizontalUnitsScale, nameof(HorizontalUnitsScale));
        if (HorizontalUnitsScale <= 0)
        {
            throw Fail("HorizontalUnitsScale must be positive (metres per drawing X/Y unit).");
        }
        if (CellSizeX <= 0 || CellSizeY <= 0)
        {
            throw Fail("CellSizeX and CellSizeY must be positive.");
        }
        if (VerticalUnitsScale <= 0)
        {
            throw Fail("VerticalUnitsScale must be positive (metres per drawing Z unit).");
        }
        // These are the far corners of the grid. The comparison with the origin also catches cell
        // sizes too small to change a huge origin. For example, OriginX = 1e20 with CellSizeX =
        // 0.001 and Width = 10 gives east == OriginX, so the request is rejected.
        double east = OriginX + Width * CellSizeX;
        double north = OriginY - Height * CellSizeY;
        if (!double.IsFinite(east) || !double.IsFinite(north) || east <= OriginX || north >= OriginY)
        {
            throw Fail("Raster bounds are not finite or not representable.");
        }

        string? outDir = Path.GetDirectoryName(OutputPath);
        if (string.IsNullOrEmpty(outDir) || !Directory.Exists(outDir))
        {
            throw Fail("Output directory does not exist: " + outDir);
        }

        foreach (string src in SourcePaths ?? Array.Empty<string>())
        {
            if (!File.Exists(src))
            {
                throw new WorkerException(WorkerExitCodes.MissingInput, "Source raster not found: " + src);
            }
        }

        // Each geolocation file holds 8 bytes per pixel and the mask 1 byte per pixel. For 1000 x
        // 500 that is 4,000,000 bytes per geolocation file and 500,000 bytes for the mask.
        // ExecuteCore relies on these sizes when it indexes the mask and builds the VRTs.
        RequireFileLength(LongitudePath, nameof(LongitudePath), PixelCount * sizeof(double));
        RequireFileLength(LatitudePath, nameof(LatitudePath), PixelCount * sizeof(double));
        RequireFileLength(MaskPath, nameof(MaskPath), PixelCount);
    }

    /// <summary>
    /// Every InvalidRequest raised through this helper carries the "Invalid request: " prefix.
    /// </summary>
    internal static WorkerException Fail(string message)
        => new(WorkerExitCodes.InvalidRequest, "Invalid request: " + message);

    internal static void RequirePath(string? path, string name)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw Fail(name + " must be a non-empty path.");
        }
        // Relative paths are rejected so the result does not depend on the worker's current
        // directory.
        if (!Path.IsPathFullyQualified(path))
        {
            throw Fail(name + " must be an absolute path: " + path);
        }
    }
}

/// <summary>Success payload.</summary>
public sealed class TerrainWarpResult
{
    public long ValidPixels { get; init; }
    public long MaskedPixels { get; init; }
    /// <summary>Inside-mask pixels with no coverage in any source (no-data information).</summary>
    public long NoCoveragePixels { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool UsesDrawingCrs { get; init; }
    public string? Warning { get; init; }
    public double NoDataValue { get; init; }
    public string OutputWkt { get; init; } = "";
    public double? MaxCrsDiscrepancyMetres { get; init; }
    public string ProvenancePath { get; init; } = "";
    public string GdalVersion { get; init; } = "";
    public string ProjVersion { get; init; } = "";
}

/// <summary>Warps the Copernicus source rasters onto the prepared CAD grid.</summary>
internal static class TerrainWarper
{
    /// <summary>
    /// -9999 is exactly representable as a float. WriteOutput therefore compares the Float32 warp
    /// result to it with plain equality.
    /// </summary>
    public const double NoData = -9999.0;

    /// <summary>CRS discrepancy tolerance recorded in the provenance.</summary>
    public const double CrsToleranceMetres = 0.05;
    /// <summary>
    /// WriteOutput reads and writes at most this many rows at a time, so its buffer holds width*256
    /// floats instead of the whole grid.
    /// </summary>
    private const int RowChunk = 256;
    /// <summary>
    /// A return value of 1 tells GDAL to continue, so BuildVRT and Warp run without reporting
    /// progress and cannot be cancelled through this callback.
    /// </summary>
    private static readonly Gdal.GDALProgressFuncDelegate NoProgress = static (_, _, _) => 1;

    /// <summary>
    /// Execute does not call Validate itself, so the request is expected to have come through Load
    /// or a prior Validate call.
    /// </summary>
    public static TerrainWarpResult Execute(TerrainWarpRequest request)
    {
        // The work folder sits in the output directory under a fresh 32-hex-digit GUID name.
        // Temporary files therefore land on the same volume as the output and cannot collide with
        // another run.
        string work = Path.Combine(
            Path.GetDirectoryName(request.OutputPath)!,
            ".galdetor-terrain-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            GdalRuntime.Initialize(work);
            return ExecuteCore(request, work);
        }
        finally
        {
            // Clearing CPL_TMPDIR before the folder is deleted stops later GDAL calls in this
            // process from using the removed folder for temporary files. This runs on both success
            // and failure.
            Gdal.SetConfigOption("CPL_TMPDIR", null);
            TryDeleteDirectory(work);
        }
    }

    private static TerrainWarpResult ExecuteCore(TerrainWarpRequest request, string work)
    {
        int width = request.Width;
        int height = request.Height;

        // The scan result supplies the per-pixel Samples and the lon/lat extent (MinLon..MaxLat)
        // used below for the WGS84 grid check, the overlap prune and the CRS decisions.
        GeolocationScan geolocation = GeolocationScan.Scan(request);
        // Exactly one of three CRS sources applies. A WGS84 export uses a fixed WGS84 decision
        // with no discrepancy. An assigned-CRS export validates against the geolocation. In every
        // other case the value is null, and the drawing-grid or drawing-CRS decision is made after
        // the warp.
        CrsDecision? assignedCrs = request.ExportWgs84
            ? new CrsDecision(false, CrsUtil.Wgs84Wkt(),
                MaxDiscrepancyMetres: null)
            : request.ExportAssignedCrs
                ? AssignedCrsRaster.Validate(request, geolocation)
                : null;
        if (request.ExportWgs84)
        {
            // For a WGS84 export, the grid coordinates of each sample must equal its longitude and
            // latitude within 1e-10 degrees. In other words, the grid itself must already be a
            // lon/lat grid.
            foreach (var sample in geolocation.Samples)
            {
                if (Math.Abs(sample.Longitude - sample.CadX) > 1e-10
                    || Math.Abs(sample.Latitude - sample.CadY) > 1e-10)
                {
                    throw new WorkerException(WorkerExitCodes.InvalidRequest,
                        "WGS84 export requires a longitude/latitude grid, not relabeled drawing coordinates.");
                }
            }
            // X bounds are inclusive and Y bounds exclusive. For example, OriginX = -180 with an
            // east edge of exactly 180 passes, but OriginY = 90 is rejected.
            if (request.OriginX < -180.0 || request.OriginX + request.Width * request.CellSizeX > 180.0
                || request.OriginY >= 90.0 || request.OriginY - request.Height * request.CellSizeY <= -90.0)
            {
                throw new WorkerException(WorkerExitCodes.InvalidRequest,
                    "WGS84 export bounds exceed the supported geographic range.");
            }
        }

        // Mask: file size validated for PixelCount bytes; zero coverage is a blocking condition.
        byte[] mask = File.ReadAllBytes(request.MaskPath);
        // Counts inside pixels. If any inside pixel exists, the later warp has something to fill;
        // an all-zero mask stops here before any source is opened.
        long validMask = 0;
        for (long index = 0; index < mask.Length; index++)
        {
            byte value = mask[index];
            if (value == 1)
            {
                validMask++;
            }
            else if (value != 0)
            {
                throw new WorkerException(WorkerExitCodes.InvalidRequest,
                    $"Invalid request: MaskPath byte at index {index} is {value}; expected 0 or 1.");
            }
        }
        if (validMask == 0)
        {
            throw new WorkerException(WorkerExitCodes.NoValidCoverage,
                "No valid coverage: the mask contains no inside pixels.");
        }

        // Source and geolocation CRS: WGS84 geographic.
        string targetWkt = CrsUtil.Wgs84Wkt();

        // Source datasets, each checked for a band, a CRS and (outside drawing-grid
        // preparation) a north-up WGS84 geographic grid.
        var openedSources = new List<Dataset>();
        var openedSourceNames = new List<string>();
        Dataset? destination = null;
        Dataset? mosaicVrt = null;
        double inputVerticalScale = 1.0;
        try
        {
            // Each exit path below disposes the raster explicitly, because a dataset not yet added
            // to openedSources is not reached by the finally block.
            foreach (string path in request.SourcePaths)
            {
                Dataset raster;
                try
                {
                    raster = Gdal.Open(path, Access.GA_ReadOnly);
                }
                catch (Exception ex)
                {
                    throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                        $"Cannot open source raster '{path}': {ex.Message}");
                }
                if (raster == null)
                {
                    throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                        $"Cannot open source raster '{path}'.");
                }

                if (raster.RasterCount < 1)
                {
                    raster.Dispose();
                    throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                        "Source raster has no bands: " + path);
                }

                if (request.PrepareDrawingGrid)
                {
                    // Only in drawing-grid mode, where Validate allows a single source, is the
                    // band unit read. The conversion factor found here is the one WriteOutput
                    // applies. An undeclared unit with explicit acceptance leaves the factor at
                    // 1.0, which means metres.
                    using var band = raster.GetRasterBand(1);
                    // A null unit string is treated as empty, so it falls into the "undeclared"
                    // branch.
                    string unit = band.GetUnitType() ?? "";
                    double? scale = CrsUtil.ElevationUnitsToMetres(unit);
                    if (scale.HasValue)
                    {
                        inputVerticalScale = scale.Value;
                    }
                    else if (string.IsNullOrWhiteSpace(unit)
                             && request.AcceptUnspecifiedElevationUnits)
                    {
                        Console.Error.WriteLine(
                            "The source raster declares no elevation unit; metres were explicitly accepted by the user.");
                    }
                    else
                    {
                        raster.Dispose();
                        throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                            "The source raster elevation unit is missing or unsupported. Declare its correct band unit before evaluation, or explicitly accept metres for an undeclared unit.");
                    }
                }

                using (var sourceRef = raster.GetSpatialRef())
                {
                    if (sourceRef == null)
                    {
                        raster.Dispose();
                        throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                            "Source raster has no CRS: " + path);
                    }
                    // IsLocal() returns 1 for a local (engineering) CRS, which has no geographic
                    // mapping to reproject from.
                    if (request.PrepareDrawingGrid && sourceRef.IsLocal() == 1)
                    {
                        raster.Dispose();
                        throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                            "A local-coordinate raster cannot be reprojected without its original geographic mapping.");
                    }
                    if (!request.PrepareDrawingGrid && !CrsUtil.IsWgs84Geographic(sourceRef, out string geogWhy))
                    {
                        raster.Dispose();
                        throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                            $"Source raster CRS is not WGS 84 geographic ({geogWhy}): " + path);
                    }
                }

                var geo = new double[6];
                raster.GetGeoTransform(geo);
                // geo[1] > 0 and geo[5] < 0 mean pixels run east and south, and zero geo[2]/geo[4]
                // mean no rotation. The overlap test below assumes this layout. Drawing-grid
                // sources skip the check.
                if (!request.PrepareDrawingGrid && (geo[1] <= 0 || geo[5] >= 0 || geo[2] != 0 || geo[4] != 0))
                {
                    raster.Dispose();
                    throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                        "Source raster must be a north-up geographic grid: " + path);
                }

                // Per-raster overlap prune: near-miss tiles of a Copernicus mosaic are EXPECTED;
                // only a raster overlapping the target can supply and define the coverage.
                // Prepared-drawing sources are always kept.
                double sW = geo[0];
                double sE = geo[0] + geo[1] * raster.RasterXSize;
                double sN = geo[3];
                double sS = geo[3] + geo[5] * raster.RasterYSize;
                // The extent is padded by one source pixel on each side. For example, a tile
                // ending at longitude 11.0 with 1/3600° pixels still counts when the target begins
                // at 11.0001, because 11.000278 >= 11.0001.
                double margin = geo[1];
                double latMargin = -geo[5];
                bool overlaps = sE + margin >= geolocation.MinLon && sW - margin <= geolocation.MaxLon
                    && sN + latMargin >= geolocation.MinLat && sS - latMargin <= geolocation.MaxLat;
                // Drawing-grid sources are kept regardless, because their extent may not be in
                // lon/lat and cannot be compared with the geolocation extent.
                if (request.PrepareDrawingGrid || overlaps)
                {
                    openedSources.Add(raster);
                    openedSourceNames.Add(Path.GetFileName(path));
                }
                else
                {
                    raster.Dispose();
                }
            }

            // Reached when every source was pruned as non-overlapping. Failures to open or
            // classify a source throw earlier with UnsupportedSource.
            if (openedSources.Count == 0)
            {
                throw new WorkerException(WorkerExitCodes.NoValidCoverage,
                    "No valid coverage: no source raster overlaps the target geolocation extent.");
            }

            // Single source warps directly; several rasters are stitched through a VRT.
            Dataset[] warpSources;
            string mosaicMode;
            // Drawing-grid preparation always has one source, so the mosaic branch only ever
            // combines WGS84 geographic sources.
            if (openedSources.Count == 1)
            {
                warpSources = openedSources.ToArray();
                mosaicMode = "single source";
            }
            else
            {
                // The mosaic SRS is forced to the WGS84 WKT.
                var buildOptions = new GDALBuildVRTOptions(new[]
                {
                    "-resolution", "highest",
                    "-allow_projection_difference",
                    "-a_srs", targetWkt,
                    "-vrtnodata", NoData.ToString("R", CultureInfo.InvariantCulture)
                });
                try
                {
                    // "-resolution highest" takes the finest source pixel size.
                    // "-allow_projection_difference" together with "-a_srs" lets tiles whose CRS
                    // is written differently share one WGS84 definition. The "R" invariant
                    // formatting keeps -9999 independent of the current culture.
                    mosaicVrt = Gdal.BuildVRT(Path.Combine(work, "mosaic.vrt"),
                        openedSources.ToArray(), buildOptions, NoProgress, null);
                }
                finally
                {
                    buildOptions?.Dispose();
                }
                if (mosaicVrt == null)
                {
                    throw new WorkerException(WorkerExitCodes.Failure,
                        "GDAL could not build the Copernicus tile mosaic.");
                }
                warpSources = new[] { mosaicVrt };
                mosaicMode = $"virtual mosaic ({openedSources.Count} sources)";
            }

            // Geolocation datasets: per-pixel centre longitude/latitude as raw little-endian Float64.
            string longitudePath = WriteRawFloat64Vrt(Path.Combine(work, "lon.vrt"),
                request.LongitudePath, width, height);
            string latitudePath = WriteRawFloat64Vrt(Path.Combine(work, "lat.vrt"),
                request.LatitudePath, width, height);

            // Destination: Float32 MEM raster initialized to the explicit NoData value.
            using var memDriver = Gdal.GetDriverByName("MEM");
            // An empty name is enough for the in-memory driver. The band is filled with NoData
            // first, so any pixel the warp never writes still reads as NoData in WriteOutput.
            destination = memDriver.Create("", width, height, 1, DataType.GDT_Float32, null);
            using (var fill = destination.GetRasterBand(1))
            {
                fill.SetNoDataValue(NoData);
                fill.Fill(NoData, 0);
            }
            // Sets up one geolocation sample per destination pixel (step 1, offset 0), interpreted
            // at pixel centres in WGS84. This is what lets DST_METHOD=GEOLOC_ARRAY map each
            // destination pixel to a source location.
            destination.SetMetadata(new[]
            {
                "X_DATASET=" + longitudePath, "X_BAND=1",
                "Y_DATASET=" + latitudePath, "Y_BAND=1",
                "PIXEL_OFFSET=0", "LINE_OFFSET=0", "PIXEL_STEP=1", "LINE_STEP=1",
                "GEOREFERENCING_CONVENTION=PIXEL_CENTER",
                "SRS=" + targetWkt
            }, "GEOLOCATION");

            // "-et 0" forces an exact transform with no approximation, "-novshift" prevents any
            // vertical datum shift, and ALLOW_BALLPARK=NO with ONLY_BEST=YES refuses any
            // transformation except the best PROJ operation. "-wm 512" sets the warp memory in
            // megabytes.
            var warpArgs = new List<string>
            {
                "-r", "bilinear",
                "-et", "0",
                "-novshift",
                "-dstnodata", NoData.ToString("R", CultureInfo.InvariantCulture),
                "-to", "SRC_METHOD=GEOTRANSFORM",
                "-to", "DST_METHOD=GEOLOC_ARRAY",
                "-to", "ALLOW_BALLPARK=NO",
                "-to", "ONLY_BEST=YES",
                "-wm", "512",
                "-wo", "NUM_THREADS=ALL_CPUS"
            };
            // Outside drawing-grid mode the source CRS is stated explicitly as WGS84. In
            // drawing-grid mode GDAL uses the CRS stored in the source raster.
            if (!request.PrepareDrawingGrid)
            {
                warpArgs.AddRange(new[] { "-s_srs", targetWkt });
            }
            int warped;
            try
            {
                using var options = new GDALWarpAppOptions(warpArgs.ToArray());
                warped = Gdal.Warp(destination, warpSources, options, NoProgress, null);
            }
            catch (Exception ex)
            {
                throw new WorkerException(WorkerExitCodes.Failure,
                    "GDAL Warp (DST_METHOD=GEOLOC_ARRAY) failed: " + ex.Message);
            }
            // Gdal.Warp returns 0 on failure without throwing in some cases, so the last GDAL
            // error message is reported instead.
            if (warped == 0)
            {
                throw new WorkerException(WorkerExitCodes.Failure,
                    "GDAL Warp (DST_METHOD=GEOLOC_ARRAY) failed: " + Gdal.GetLastErrorMsg());
            }

            // The geolocation arrays are read-only working metadata: remove before the
            // final TIFF is created and strictly verify the removal on the GeoTIFF below.
            destination.SetMetadata(Array.Empty<string>(), "GEOLOCATION");

            // An assigned or WGS84 decision takes precedence. Otherwise drawing-grid mode labels
            // the output with a local CS scaled by HorizontalUnitsScale, and the remaining mode
            // checks the drawing CRS against the geolocation.
            CrsDecision crs = assignedCrs
                ?? (request.PrepareDrawingGrid
                    ? new CrsDecision(false, CrsUtil.BuildLocalCsWkt(request.HorizontalUnitsScale),
                        MaxDiscrepancyMetres: null)
                    : DrawingCrsVerifier.Verify(request, geolocation));
            return WriteOutput(request, work, destination, mask, crs, openedSourceNames, mosaicMode,
                inputVerticalScale);
        }
        finally
        {
            // Disposed in the reverse order of dependency: the destination first, then the mosaic
            // that references the opened sources, then the sources themselves.
            destination?.Dispose();
            mosaicVrt?.Dispose();
            foreach (var raster in openedSources)
            {
                raster.Dispose();
            }
        }
    }

    private static TerrainWarpResult WriteOutput(TerrainWarpRequest request, string work, Dataset warped,
        byte[] mask, CrsDecision crs, List<string> sourceNames, string mosaicMode, double inputVerticalScale)
    {
        int width = request.Width;
        int height = request.Height;
        string temp = Path.Combine(work, "terrain.tif");
        long valid = 0;
        long masked = 0;
        long noCoverage = 0;
        // Exports stay in metres. Drawing output is expressed in drawing Z units, so metres are
        // divided by VerticalUnitsScale (metres per Z unit).
        double outputScale = request.ExportAssignedCrs || request.ExportWgs84 ? 1.0 : request.VerticalUnitsScale;
        float noData32 = (float)NoData;

        // These key/value pairs are written as the default-domain metadata of the TIFF. The
        // provenance JSON reuses two of them.
        var metadata = new Dictionary<string, string>
        {
            ["GALDETOR_TERRAIN_WORKER"] = typeof(TerrainWarper).Assembly.GetName().Version?.ToString() ?? "",
            ["GALDETOR_GEOREFERENCING"] = (request.ExportWgs84
                ? "Original WGS84 longitude/latitude export grid"
                : request.ExportAssignedCrs
                ? "Assigned-CRS grid; pixel-centre WGS84 lon/lat supplied by native Autodesk GeoCoordinateTransformer; portable CRS checked independently against Autodesk"
                : "Axis-aligned drawing XY grid; pixel-centre WGS84 lon/lat supplied by native Autodesk GeoLocationData.TransformToLonLatAlt")
                + "; resampled with GDAL DST_METHOD=GEOLOC_ARRAY (PIXEL_CENTER), -et 0, -novshift, bilinear, ALLOW_BALLPARK=NO, ONLY_BEST=YES, PROJ network off",
            ["GALDETOR_COORDINATE_SPACE"] = request.ExportWgs84
                ? "WGS84" : request.ExportAssignedCrs ? "ASSIGNED_CRS" : "DRAWING_LOCAL",
            ["GALDETOR_USES_DRAWING_CRS"] = crs.UsesDrawingCrs ? "YES" : "NO",
            ["GALDETOR_DRAWING_COORDINATE_SYSTEM"] = request.DrawingCoordinateSystem ?? "",
            ["GALDETOR_DRAWING_WKT_CANDIDATE"] = request.DrawingWkt ?? "",
            ["GALDETOR_CRS_MAX_DISCREPANCY_M"] = crs.MaxDiscrepancyMetres?.ToString("R", CultureInfo.InvariantCulture) ?? "",
            ["GALDETOR_VERTICAL_REFERENCE"] = "Source DEM heights retained (Copernicus GLO-30: EGM2008 geoid heights); no vertical datum or origin shift applied",
            ["GALDETOR_VERTICAL_UNITS_SCALE"] = outputScale.ToString("R", CultureInfo.InvariantCulture),
            ["GALDETOR_SOURCE_ELEVATION_UNITS_TO_METRES"] = inputVerticalScale.ToString("R", CultureInfo.InvariantCulture),
            ["GALDETOR_HORIZONTAL_UNITS_SCALE"] = request.HorizontalUnitsScale.ToString("R", CultureInfo.InvariantCulture),
            ["GALDETOR_SOURCES"] = string.Join(";", sourceNames),
            ["GALDETOR_SOURCE_MOSAIC"] = mosaicMode,
            ["GALDETOR_GDAL_VERSION"] = GdalRuntime.GdalVersion,
            ["GALDETOR_PROJ_VERSION"] = GdalRuntime.ProjVersion
        };
        if (!string.IsNullOrEmpty(crs.Warning))
        {
            metadata["GALDETOR_WARNING"] = crs.Warning;
        }

        // An uncompressed, untiled little-endian classic TIFF. BIGTIFF=NO fits, because at most
        // 30,000,000 pixels x 4 bytes is 120 MB.
        using (var tiffDriver = Gdal.GetDriverByName("GTiff"))
        using (var output = tiffDriver.Create(temp, width, height, 1, DataType.GDT_Float32,
                   new[] { "TILED=NO", "COMPRESS=NONE", "BIGTIFF=NO", "INTERLEAVE=BAND",
                           "ENDIANNESS=LITTLE", "PROFILE=GDALGeoTIFF", "GEOTIFF_VERSION=1.1" }))
        {
            output.SetGeoTransform(new[]
            {
                request.OriginX, request.CellSizeX, 0.0,
                request.OriginY, 0.0, -request.CellSizeY
            });
            // Keep the requested horizontal CRS and drawing grid.
            output.SetProjection(crs.OutputWkt);
            output.SetMetadata(metadata.Select(kv => kv.Key + "=" + kv.Value).ToArray(), "");

            using var warpedBand = warped.GetRasterBand(1);
            using var outputBand = output.GetRasterBand(1);
            outputBand.SetNoDataValue(NoData);
            // Only exports declare "m", since only they are guaranteed to hold metres. Drawing
            // output holds drawing Z units.
            if (request.ExportAssignedCrs || request.ExportWgs84)
            {
                outputBand.SetUnitType("m");
            }
            // Example: with height 600, the loop reads chunks of 256, 256 and 88 rows, and the
            // last chunk uses only the front of the buffer.
            var row = new float[(long)width * Math.Min(RowChunk, height)];
            for (int y0 = 0; y0 < height; y0 += RowChunk)
            {
                int rows = Math.Min(RowChunk, height - y0);
                warpedBand.ReadRaster(0, y0, width, rows, row, width, rows, 0, 0);
                long mapOffset = (long)y0 * width;
                int count = rows * width;
                for (int i = 0; i < count; i++)
                {
                    float value = row[i];
                    // The mask is checked first, so an outside pixel counts as masked even when
                    // the warp produced a value there.
                    bool insideMask = mask[mapOffset + i] == 1;
                    if (!insideMask)
                    {
                        row[i] = noData32;
                        masked++;
                    }
                    else if (value == noData32 || float.IsNaN(value) || float.IsInfinity(value))
                    {
                        row[i] = noData32;
                        noCoverage++;
                    }
                    else
                    {
                        // Example: a 100 m source height (factor 1.0) with VerticalUnitsScale
                        // 0.001, that is millimetre drawing units, becomes 100 * 1.0 / 0.001 =
                        // 100000.
                        row[i] = (float)(value * inputVerticalScale / outputScale);
                        valid++;
                    }
                }
                outputBand.WriteRaster(0, y0, width, rows, row, width, rows, 0, 0);
            }
            output.FlushCache();
        }

        // The temporary TIFF lives only in the work folder at this point, so an existing output
        // file is left as it was.
        if (valid == 0)
        {
            throw new WorkerException(WorkerExitCodes.NoValidCoverage,
                $"No valid coverage: no source elevation was warped inside the mask ({noCoverage} inside pixels without coverage).");
        }

        // Strict post-validation before the output is accepted:
        // CRS and original grid preserved, no GEOLOCATION metadata in the file.
        string outputWkt;
        using (var verify = Gdal.Open(temp, Access.GA_ReadOnly))
        {
            outputWkt = verify.GetProjectionRef() ?? "";
            if (request.ExportAssignedCrs || request.ExportWgs84)
            {
                // Equivalence is tested with axis order ignored. A mismatch is UnsupportedSource
                // for an assigned CRS, which the written GeoTIFF could not represent, and Failure
                // for WGS84.
                using var actual = verify.GetSpatialRef();
                using var expected = CrsUtil.ReadWorldCrs(crs.OutputWkt);
                if (actual == null || actual.IsSame(expected,
                        new[] { "CRITERION=EQUIVALENT", "IGNORE_DATA_AXIS_TO_SRS_AXIS_MAPPING=YES" }) != 1)
                {
                    Console.Error.WriteLine("Expected portable CRS: " + crs.OutputWkt);
                    Console.Error.WriteLine("Reopened GeoTIFF CRS: " + outputWkt);
                    throw new WorkerException(
                        request.ExportAssignedCrs
                            ? WorkerExitCodes.UnsupportedSource : WorkerExitCodes.Failure,
                        "GeoTIFF did not preserve the requested CRS. Existing terrain was not replaced.");
                }
                // Switches the reopened CRS to longitude-first order before the native sample
                // pairs are checked against it.
                actual.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                if (request.ExportAssignedCrs)
                {
                    PortableDrawingCrs.VerifyNative(actual, request.NativeCrsSamples);
                }
            }
            // Confirms that the GEOLOCATION domain emptied in ExecuteCore did not reach the
            // written file.
            string[]? geolocationAfter = verify.GetMetadata("GEOLOCATION");
            if (geolocationAfter != null && geolocationAfter.Length > 0)
            {
                throw new WorkerException(WorkerExitCodes.Failure,
                    "Output TIFF unexpectedly retained GEOLOCATION metadata.");
            }
            var verifyGeo = new double[6];
            verify.GetGeoTransform(verifyGeo);
            // Exact comparison: any difference between the stored geotransform and the requested
            // origin or cell sizes rejects the output.
            if (verifyGeo[0] != request.OriginX || verifyGeo[3] != request.OriginY
                || verifyGeo[1] != request.CellSizeX || verifyGeo[5] != -request.CellSizeY
                || verifyGeo[2] != 0 || verifyGeo[4] != 0)
            {
                throw new WorkerException(WorkerExitCodes.Failure,
                    "Output TIFF geotransform does not match the requested CAD grid.");
            }
        }

        // Written next to the output under the same base name, for example
        // terrain.tif.provenance.json.
        string provenancePath = request.OutputPath + ".provenance.json";
        var provenance = new
        {
            width = request.Width,
            height = request.Height,
            origin_x = request.OriginX,
            origin_y = request.OriginY,
            cell_size_x = request.CellSizeX,
            cell_size_y = request.CellSizeY,
            vertical_units_scale = request.VerticalUnitsScale,
            horizontal_units_scale = request.HorizontalUnitsScale,
            drawing_coordinate_system = request.DrawingCoordinateSystem,
            native_crs_samples = request.NativeCrsSamples,
            drawing_wkt = request.DrawingWkt,
            uses_drawing_crs = crs.UsesDrawingCrs,
            drawing_warning = crs.Warning,
            output_wkt = outputWkt,
            max_crs_discrepancy_m = crs.MaxDiscrepancyMetres,
            crs_tolerance_m = CrsToleranceMetres,
            georeferencing = metadata["GALDETOR_GEOREFERENCING"],
            vertical_reference = metadata["GALDETOR_VERTICAL_REFERENCE"],
            sources = sourceNames,
            source_mosaic = mosaicMode,
            no_data = NoData,
            valid_pixel_count = valid,
            masked_pixel_count = masked,
            no_coverage_pixel_count = noCoverage,
            gdal_version = GdalRuntime.GdalVersion,
            proj_version = GdalRuntime.ProjVersion
        };
        // Serialized inside the work folder first, so it is only moved into place after the TIFF
        // has been promoted.
        string provenanceTemp = Path.Combine(work, "terrain.provenance.json");
        File.WriteAllText(provenanceTemp, JsonSerializer.Serialize(provenance, WorkerJson.IndentedOptions));

        // Atomic promotion only after every validation passed.
        File.Move(temp, request.OutputPath, overwrite: true);
        // Move the emitted auxiliary metadata file along, or remove the one of a replaced
        // output, so no stale statistics/nodata survive under the new data.
        string emittedAux = temp + ".aux.xml";
        // GDAL may write a .aux.xml sidecar next to the temporary TIFF. It follows the TIFF;
        // otherwise a leftover sidecar from an earlier output is deleted.
        if (File.Exists(emittedAux))
        {
            File.Move(emittedAux, request.OutputPath + ".aux.xml", overwrite: true);
        }
        else if (File.Exists(request.OutputPath + ".aux.xml"))
        {
            File.Delete(request.OutputPath + ".aux.xml");
        }
        // The provenance is moved last, after the TIFF and its sidecar.
        File.Move(provenanceTemp, provenancePath, overwrite: true);

        // The counts here are the same ones written to the provenance file.
        return new TerrainWarpResult
        {
            ValidPixels = valid,
            MaskedPixels = masked,
            NoCoveragePixels = noCoverage,
            NoDataValue = NoData,
            Width = width,
            Height = height,
            UsesDrawingCrs = crs.UsesDrawingCrs,
            Warning = crs.Warning,
            OutputWkt = outputWkt,
            MaxCrsDiscrepancyMetres = crs.MaxDiscrepancyMetres,
            ProvenancePath = provenancePath,
            GdalVersion = GdalRuntime.GdalVersion,
            ProjVersion = GdalRuntime.ProjVersion
        };
    }

    private static string WriteRawFloat64Vrt(string vrtPath, string rawPath, int width, int height)
    {
        // For example, "…/lon.vrt" becomes "…/lon.raw". File.Copy without overwrite throws if the
        // name exists, which the fresh work folder and the distinct lon/lat names avoid.
        string rawName = Path.ChangeExtension(vrtPath, ".raw");
        File.Copy(rawPath, rawName);
        // Describes the raw file as Float64 with an 8-byte pixel stride and a width*8-byte row
        // stride in little-endian order. For example, width 1000 gives LineOffset 8000. The
        // escaped file name is resolved relative to the VRT.
        string xml = $"<VRTDataset rasterXSize=\"{width}\" rasterYSize=\"{height}\">\n" +
            "  <VRTRasterBand dataType=\"Float64\" band=\"1\" subClass=\"VRTRawRasterBand\">\n" +
            "    <SourceFilename relativeToVRT=\"1\">" +
            System.Security.SecurityElement.Escape(Path.GetFileName(rawName)) + "</SourceFilename>\n" +
            "    <ImageOffset>0</ImageOffset>\n    <PixelOffset>8</PixelOffset>\n" +
            $"    <LineOffset>{(long)width * sizeof(double)}</LineOffset>\n" +
            "    <ByteOrder>LSB</ByteOrder>\n  </VRTRasterBand>\n</VRTDataset>\n";
        File.WriteAllText(vrtPath, xml);
        return vrtPath;
    }

    private static void TryDeleteDirectory(string path)
    {
        // Up to three attempts with 100 ms pauses in between for I/O or access errors. After the
        // third failure the error is only logged, so cleanup inside Execute's finally never
        // replaces the result or the original exception.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }

                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 2)
                {
                    Console.Error.WriteLine(
                        "Terrain temporary-file cleanup failed for '" + path + "': " + ex.Message);
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

/// <summary>Classified worker failure carrying the process exit code.</summary>
public sealed class WorkerException(int exitCode, string message) : Exception(message)
{
    /// <summary>
    /// The process exit code the caller reports for this failure, taken from WorkerExitCodes.
    /// </summary>
    public int ExitCode { get; } = exitCode;
}
