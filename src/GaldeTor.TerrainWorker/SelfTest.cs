/*
 * Runs an end-to-end self-test of the terrain worker. It builds synthetic elevation rasters whose
 * values follow a known plane, writes longitude, latitude and mask grids for several drawing
 * layouts, serializes each request to JSON and starts the current executable as a child process.
 * Each child's exit code, stdout JSON and stderr are compared with expectations, and the published
 * rasters are read back through GeoTiffElevationReader, raw GDAL and a small classic-TIFF tag
 * parser. Results accumulate in shared static counters through Check and Fail. Run sets the work
 * directory in _work once, before any case builds files under it, and GDAL must be initialised and
 * the source tiles written before the cases, which reuse those tiles.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Civil3D_API_Rack_Placement.Services;
using OSGeo.GDAL;
using OSGeo.OSR;

namespace GaldeTor.TerrainWorker;

/// <summary>
/// End-to-end self-test of the helper. Run receives an optional work directory and '--keep'.
/// It writes synthetic GeoTIFFs with GDAL, a CAD geolocation grid plus mask, launches THIS
/// executable as a child process and validates the published GeoTIFF with the
/// GeoTiffElevationReader, raw GDAL reads and an independent classic-TIFF tag parser:
/// <list type="bullet">
/// <item>Footprints - boundaries of external, rotated and CRS-less rasters.</item>
/// <item>A - UTM 32N axis-aligned drawing, two WGS84 tiles (EPSG:4326 + ESRI-named) mosaicked;
/// f32 elevations match the analytic DEM within 2 mm; pixel accounting exact; DrawingWkt verified.</item>
/// <item>B - drawing rotated 30 deg, translated and in US survey feet relative to UTM, DrawingWkt EPSG:32632 -&gt; LOCAL_CS.</item>
/// <item>C - partial coverage, elliptical mask, sources on different grids, no DrawingWkt -&gt; LOCAL_CS.</item>
/// <item>GIS export in the assigned CRS, WGS84 export and preparation of the drawing sampling grid.</item>
/// <item>Error cases - every CLI exit code, empty stdout on failure, workspace cleanup and input protection.</item>
/// </list>
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Reference longitude and latitude of the analytic DEM plane; Dem returns exactly 400 m at
    /// this point, and e.g. at (8.52, 47.38) it returns 400 + 5000·0.04 + 8000·0.02 = 760 m.
    /// </summary>
    private const double Lon0 = 8.48;
    private const double Lat0 = 47.36;
    /// <summary>
    /// One arc-second in degrees, used as the pixel size of most geographic test rasters and as the
    /// margin unit in VerifyOutput.
    /// </summary>
    private const double Arcsec = 1.0 / 3600.0;

    /// <summary>
    /// Counters shared by every case through Check and Fail; Run turns any non-zero _failures into
    /// the SelfTestFailed exit code.
    /// </summary>
    private static int _failures;
    private static int _checks;
    /// <summary>
    /// Absolute work directory assigned by Run before any case runs; every generated file and grid
    /// folder lives below it.
    /// </summary>
    private static string _work = "";

    /// <summary>
    /// Paths of the five generated source rasters; all hold the same analytic plane, so output from
    /// any of them can be compared with Dem.
    /// </summary>
    private sealed record Tiles(
        string West,          // EPSG:4326, western half
        string EastEsriName,  // ESRI-named WGS84 geographic CS ('GCS_WGS_1984'), eastern half
        string Compound,      // WGS84 + EGM2008 height (EPSG:9518), full area
        string CoarseEast,    // EPSG:4326, 2 arcsec, eastern strip
        string Nad83);        // EPSG:4269 (NAD83)

    /// <summary>
    /// One drawing sampling grid as sent to the worker: its pixel layout in drawing units, the
    /// row-major per-pixel longitude, latitude and 0/1 mask arrays kept in memory for verification,
    /// and the paths of the same arrays written as raw files.
    /// </summary>
    private sealed record Grid(
        string Dir, int Width, int Height, double OriginX, double OriginY, double CellX, double CellY,
        double[] Lon, double[] Lat, byte[] Mask, string LonPath, string LatPath, string MaskPath);

    /// <summary>Analytic test DEM (plane, metres).</summary>
    private static double Dem(double lon, double lat) => 400.0 + 5000.0 * (lon - Lon0) + 8000.0 * (lat - Lat0);

    /// <summary>
    /// Parses arguments, prepares the work directory, runs the cases in a fixed order and returns
    /// Success only when no check failed. '--keep' retains the directory; the first argument not
    /// starting with '--' becomes the directory, otherwise a fresh GUID-named folder under the temp
    /// path is used.
    /// </summary>
    public static int Run(string[] args)
    {
        bool keep = args.Contains("--keep", StringComparer.Ordinal);
        string? userDir = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        _work = userDir is not null
            ? Path.GetFullPath(userDir)
            : Path.Combine(Path.GetTempPath(), "GaldeTorTerrainWorkerSelfTest", Guid.NewGuid().ToString("N"));
        // A non-empty directory is refused before anything is created, because the cleanup at the
        // end deletes the whole directory recursively.
        if (Directory.Exists(_work) && Directory.EnumerateFileSystemEntries(_work).Any())
        {
            Console.Error.WriteLine("Self-test work directory must be new or empty: " + _work);
            return WorkerExitCodes.InvalidRequest;
        }
        Directory.CreateDirectory(_work);
        Log("Self-test work directory: " + _work);

        // An exception escaping a case skips the remaining cases but is recorded as one failure,
        // so the summary, cleanup and exit code still follow.
        try
        {
            // GDAL must be initialised before the tiles are written or any case opens a raster.
            GdalRuntime.Initialize(_work);
            Log("GDAL " + GdalRuntime.GdalVersion + ", PROJ " + GdalRuntime.ProjVersion);
            var tiles = CreateSourceTiles();
            CaseRasterFootprints(tiles);

            // Cases run in sequence and share the source tiles; each creates its own grid folder
            // so their outputs do not collide.
            CaseProjectedAxisAligned(tiles);
            CaseRotatedScaledLocal(tiles);
            CasePartialCoverageMaskMixedGrids(tiles);
            CaseAssignedCrsExportAndPreparation(tiles);
            CaseWgs84Export(tiles);
            CaseWgs84Regions();
            ErrorCases(tiles);
        }
        catch (Exception ex)
        {
            Fail("Unhandled self-test exception: " + ex);
        }

        Log($"Self-test finished: {_checks} checks, {_failures} failures.");
        // A failed cleanup only logs a warning and does not count as a test failure.
        if (!keep)
        {
            try { Directory.Delete(_work, true); }
            catch (Exception ex) { Log("Warning: could not delete self-test directory: " + ex.Message); }
        }
        return _failures == 0 ? WorkerExitCodes.Success : WorkerExitCodes.SelfTestFailed;
    }

    /// <summary>Regression tests for real external source footprints and their geographic boundary.</summary>
    private static void CaseRasterFootprints(Tiles tiles)
    {
        // The western tile spans 8.40–8.52 E and 47.30–47.46 N with 1" pixels, so its outer
        // corners are known exactly.
        var result = RasterFootprint.Read(tiles.West);
        Check(!result.IsWgs84ProjectRaster,
            "External WGS84 rasters are not mistaken for generated project fallbacks");
        Check(!result.DrawingCoordinates && result.Boundary.Length == 256,
            "Footprint geographic raster uses 256 geographic boundary vertices");
        // Index 0 must be the north-west outer corner (8.40, 47.46); a pixel-centre boundary would
        // sit half an arc-second inside it.
        Check(Math.Abs(result.Boundary[0][0] - 8.4) < 1e-10 && Math.Abs(result.Boundary[0][1] - 47.46) < 1e-10,
            "Footprint uses pixel outer edges, not centres");
        // Index 64 must lie on the east edge (8.52) and index 128 on the south edge (47.30), so
        // the 256 vertices pass through the corners rather than cutting them off.
        Check(Math.Abs(result.Boundary[64][0] - 8.52) < 1e-10 && Math.Abs(result.Boundary[128][1] - 47.30) < 1e-10,
            "Footprint retains all geographic corners");

        string rotated = Path.Combine(_work, "rotated-footprint.tif");
        using (var driver = Gdal.GetDriverByName("GTiff"))
        using (var ds = driver.Create(rotated, 10, 20, 1, DataType.GDT_Float32, null))
        {
            // Sheared geotransform on a 10×20 raster: the far corner at pixel (10, 20) is x = 8.4
            // + 10·0.001 + 20·0.0002 = 8.414 and y = 47.46 + 10·0.0001 − 20·0.001 = 47.441, which
            // is the value expected at Boundary[128].
            ds.SetGeoTransform([8.4, 1e-3, 2e-4, 47.46, 1e-4, -1e-3]);
            ds.SetProjection(CrsUtil.Wgs84Wkt());
        }
        var rotatedResult = RasterFootprint.Read(rotated);
        Check(Math.Abs(rotatedResult.Boundary[128][0] - 8.414) < 1e-10 &&
            Math.Abs(rotatedResult.Boundary[128][1] - 47.441) < 1e-10,
            "Footprint respects rotated raster geotransform");

        // A geotransform but no projection: reading must fail with UnsupportedSource rather than
        // treat the numbers as geographic coordinates.
        string missingCrs = Path.Combine(_work, "missing-crs-footprint.tif");
        using (var driver = Gdal.GetDriverByName("GTiff"))
        using (var ds = driver.Create(missingCrs, 10, 10, 1, DataType.GDT_Float32, null))
            ds.SetGeoTransform([0, 1, 0, 10, 0, -1]);
        // Only a WorkerException with the UnsupportedSource code counts as rejection; any other
        // exception propagates to Run and is recorded as an unhandled failure.
        bool rejectedWithoutCrs = false;
        try { RasterFootprint.Read(missingCrs); }
        catch (WorkerException ex) when (ex.ExitCode == WorkerExitCodes.UnsupportedSource) { rejectedWithoutCrs = true; }
        Check(rejectedWithoutCrs, "Footprint rejects a raster without a CRS");
    }

    // ------------------------------------------------------------------- sources

    private static Tiles CreateSourceTiles()
    {
        // All sources go into one 'sources' folder; ErrorCases later points at a non-existent file
        // in the same folder.
        string srcDir = Directory.CreateDirectory(Path.Combine(_work, "sources")).FullName;
        string west = Path.Combine(srcDir, "west_4326.tif");
        string east = Path.Combine(srcDir, "east_esri.tif");
        string compound = Path.Combine(srcDir, "all_4326_egm2008.tif");
        string coarse = Path.Combine(srcDir, "coarse_east.tif");
        string nad83 = Path.Combine(srcDir, "nad83.tif");

        // West and east tiles meet at 8.52 E on the same 1" lattice, so case A's mosaic has a seam
        // but no grid offset between the tiles.
        WriteGeographicTile(west, 8.40, 8.52, 47.30, 47.46, Arcsec, "EPSG:4326");
        // The eastern tile carries an alternatively named WGS84 geographic WKT instead of an EPSG
        // code, so WGS84 must be recognised by its definition rather than its name.
        WriteGeographicTile(east, 8.52, 8.64, 47.30, 47.46, Arcsec,
            "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]]," +
            "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]");
        // Geographic 2D + EGM2008 height.
        WriteGeographicTile(compound, 8.40, 8.64, 47.30, 47.46, Arcsec, "EPSG:9518");
        // Coarser grid (2 arcsec) over the eastern part only -> different grid than the others and a
        // partial-coverage test. Same Lon0/Lat0 datum so the analytic DEM still holds.
        WriteGeographicTile(coarse, 8.52, 8.58, 47.30, 47.46, 2.0 * Arcsec, "EPSG:4326");
        // NAD83 uses a different datum and is used only to be rejected in ErrorCases.
        WriteGeographicTile(nad83, 8.40, 8.64, 47.30, 47.46, Arcsec, "EPSG:4269");
        return new Tiles(west, east, compound, coarse, nad83);
    }

    /// <summary>
    /// Writes a single-band Float32 GeoTIFF over the given bounds with north-up pixels of size res,
    /// each pixel holding Dem at its centre. Width and height are rounded, e.g. (8.52 − 8.40) /
    /// (1/3600) = 432 columns and 0.16·3600 = 576 rows; the coarse tile gets 108 × 288 at 2".
    /// </summary>
    private static string WriteGeographicTile(string path, double west, double east, double south, double north,
        double res, string srsInput)
    {
        int w = (int)Math.Round((east - west) / res);
        int h = (int)Math.Round((north - south) / res);
        using (var driver = Gdal.GetDriverByName("GTiff"))
        using (var ds = driver.Create(path, w, h, 1, DataType.GDT_Float32,
            ["COMPRESS=DEFLATE", "TILED=YES"]))
        {
            // North-up geotransform: the origin is the north-west outer corner and the row step is
            // negative.
            ds.SetGeoTransform([west, res, 0, north, 0, -res]);
            // SetFromUserInput accepts both the EPSG codes and the WKT string passed by
            // CreateSourceTiles.
            using (var srs = new SpatialReference("")) { srs.SetFromUserInput(srsInput); ds.SetSpatialRef(srs); }
            // One row buffer is reused for every row, so memory stays at one raster line
            // regardless of tile size.
            var row = new float[w];
            var band = ds.GetRasterBand(1);
            try
            {
                for (int j = 0; j < h; j++)
                {
                    // Values are taken at pixel centres; since Dem is linear in longitude and
                    // latitude, any linear interpolation between centres reproduces it apart from
                    // Float32 rounding.
                    double lat = north - (j + 0.5) * res;
                    for (int i = 0; i < w; i++) row[i] = (float)Dem(west + (i + 0.5) * res, lat);
                    band.WriteRaster(0, j, w, 1, row, w, 1, 0, 0);
                }
            }
            finally { band.Dispose(); }
        }
        return path;
    }

    // ----------------------------------------------------------------- geometry

    private static (double X, double Y) UtmCentre()
    {
        using var wgs = CrsUtil.CreateWgs84();
        using var utm = Utm();
        using var fwd = CrsUtil.CreateStrictTransform(wgs, utm);
        // 8.52 E is the seam between the west and east tiles and 47.38 N lies mid-way in their
        // latitude range, so grids centred here draw from both tiles.
        double[] xyz = [8.52, 47.38, 0.0];
        // TransformPoint overwrites the array in place with easting and northing.
        fwd.TransformPoint(xyz);
        return (xyz[0], xyz[1]);
    }

    /// <summary>
    /// Creates EPSG:32632 (UTM 32N) with traditional GIS axis order so coordinate arrays are
    /// easting then northing; callers own and dispose the returned object.
    /// </summary>
    private static SpatialReference Utm()
    {
        var srs = new SpatialReference("");
        srs.ImportFromEPSG(32632);
        srs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
        return srs;
    }

    /// <summary>
    /// Builds a test grid: cad(x,y) -> WGS84 is an optional rigid/scaled map into UTM 32N native
    /// coordinates (cadToUtm) followed by the inverse UTM transform, evaluated at each pixel centre.
    /// The mask is written next to the geolocation grids.
    /// </summary>
    private static Grid MakeGrid(string name, int width, int height, double originX, double originY,
        double cellX, double cellY, Func<double, double, (double X, double Y)> cadToUtm, Func<int, int, bool> inside)
    {
        // CreateDirectory returns an existing folder when a name is reused, so repeating a name
        // overwrites that grid's files.
        string dir = Directory.CreateDirectory(Path.Combine(_work, name)).FullName;
        // Pixel count taken in long so width × height is multiplied without int overflow.
        long n = (long)width * height;
        var lon = new double[n];
        var lat = new double[n];
        var mask = new byte[n];
        using (var utm = Utm())
        using (var wgs = CrsUtil.CreateWgs84())
        using (var inverse = CrsUtil.CreateStrictTransform(utm, wgs))
        {
            // Per-row buffers let each row be converted with one batched TransformPoints call
            // instead of one call per pixel.
            var xs = new double[width];
            var ys = new double[width];
            var zs = new double[width];
            for (int row = 0; row < height; row++)
            {
                for (int i = 0; i < width; i++)
                {
                    // Drawing coordinates of the pixel centre; row 0 is the top row, so Y falls
                    // from originY by (row + 0.5) cells.
                    var p = cadToUtm(originX + (i + 0.5) * cellX, originY - (row + 0.5) * cellY);
                    xs[i] = p.X;
                    ys[i] = p.Y;
                    zs[i] = 0;
                }
                // Converts the whole row from UTM easting/northing to WGS84 in place; xs then
                // holds longitudes and ys latitudes.
                inverse.TransformPoints(width, xs, ys, zs);
                for (int i = 0; i < width; i++)
                {
                    // Row-major index shared by the lon, lat and mask arrays and by the raw files
                    // the worker reads.
                    long idx = (long)row * width + i;
                    lon[idx] = xs[i];
                    lat[idx] = ys[i];
                    // The inside predicate receives column then row; 1 means the pixel must be
                    // sampled, 0 means it must come out as NoData.
                    mask[idx] = inside(i, row) ? (byte)1 : (byte)0;
                }
            }
        }

        // Longitude and latitude are raw float64 files and the mask a raw byte file, all in the
        // same row-major order with no header.
        string lonPath = Path.Combine(dir, "lon.f64");
        string latPath = Path.Combine(dir, "lat.f64");
        string maskPath = Path.Combine(dir, "mask.u8");
        WriteDoubles(lonPath, lon);
        WriteDoubles(latPath, lat);
        File.WriteAllBytes(maskPath, mask);
        return new Grid(dir, width, height, originX, originY, cellX, cellY, lon, lat, mask, lonPath, latPath, maskPath);
    }

    /// <summary>
    /// Writes the array as raw 8-byte doubles with no header, so the file length is 8 × the value
    /// count.
    /// </summary>
    private static void WriteDoubles(string path, double[] values)
    {
        // BlockCopy copies the in-memory representation, which matches the required little-endian
        // layout only on little-endian hosts; the check before writing enforces that.
        var bytes = new byte[values.Length * sizeof(double)];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        // The boundary format is defined as native little-endian.
        if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException();
        File.WriteAllBytes(path, bytes);
    }

    // ------------------------------------------------------------------ cases

    private static Dictionary<string, object?> RequestFor(Grid g, string[] sources,
        double verticalScale, string? drawingWkt, string? drawingCs) => new()
    {
        ["SourcePaths"] = sources,
        ["OutputPath"] = Path.Combine(g.Dir, "out", "terrain.tif"),
        ["Width"] = g.Width,
        ["Height"] = g.Height,
        ["OriginX"] = g.OriginX,
        ["OriginY"] = g.OriginY,
        ["CellSizeX"] = g.CellX,
        ["CellSizeY"] = g.CellY,
        ["LongitudePath"] = g.LonPath,
        ["LatitudePath"] = g.LatPath,
        ["MaskPath"] = g.MaskPath,
        ["VerticalUnitsScale"] = verticalScale,
        ["DrawingWkt"] = drawingWkt,
        ["DrawingCoordinateSystem"] = drawingCs
    };

    /// <summary>
    /// Real GIS export: the drawing is deliberately represented by a rotated, shifted and
    /// feet-labelled local test coordinate system. The published GeoTIFFs contain the actual UTM
    /// geotransform and metre elevations; the returned drawing PCS remains verifiable provenance
    /// and the subsequent GDAL preparation stage consumes those native projected pixels as its
    /// source grid.
    /// </summary>
    private static void CaseAssignedCrsExportAndPreparation(Tiles tiles)
    {
        Log("GIS export: local shifted/rotated feet drawing publishes UTM metres, then GDAL prepares the local sampling grid.");
        // Both grids are anchored at the UTM point of the tile seam, so they lie inside the
        // combined west/east coverage.
        var (ec, nc) = UtmCentre();
        // 30 degree rotation between drawing axes and UTM axes.
        const double theta = Math.PI / 6.0;
        // 80×60 cells of 40 ft covering drawing X 4000–7200 and Y 11000–8600 ft; the mapping
        // shifts so (5000, 10000) ft lands on the UTM centre, converts feet to metres and rotates
        // by theta.
        var preparationGrid = MakeGrid("gisExport", 80, 60, 4000.0, 11000.0, 40.0, 40.0, (x, y) =>
        {
            double ex = (x - 5000.0) * 0.3048;
            double ey = (y - 10000.0) * 0.3048;
            return (ec + Math.Cos(theta) * ex + Math.Sin(theta) * ey,
                    nc - Math.Sin(theta) * ex + Math.Cos(theta) * ey);
        }, (_, _) => true);
        // Identity mapping: drawing X/Y are UTM metres, 120×100 cells of 20 m forming a 2400 ×
        // 2000 m block that starts 1000 m west and 1200 m north of the centre.
        var gisGrid = MakeGrid("assignedExportGrid", 120, 100, ec - 1000.0, nc + 1200.0,
            20.0, 20.0, (x, y) => (x, y), (_, _) => true);

        // The assigned-CRS export combines DrawingWkt, the native sample points and
        // ExportAssignedCrs, with the drawing units labelled as feet through HorizontalUnitsScale.
        var req = RequestFor(gisGrid, [tiles.West, tiles.EastEsriName], 1.0,
            "EPSG:32632", "native-test-utm");
        // Each sample pairs a pixel's WGS84 position with its drawing X/Y, letting the worker
        // compare the assigned CRS with the geolocation grid.
        req["NativeCrsSamples"] = ValidationSamples(gisGrid);
        req["HorizontalUnitsScale"] = 0.3048;
        req["ExportAssignedCrs"] = true;
        var (code, stdout, stderr) = RunWorker(gisGrid, req);
        Check(code == WorkerExitCodes.Success, $"GIS export succeeds ({code}: {stderr})");
        // Later steps read the exported TIFF, so the rest of the case is skipped when the export
        // fails.
        if (code != WorkerExitCodes.Success) return;
        var result = ParseResult(stdout);
        Check(result.GetProperty("UsesDrawingCrs").GetBoolean(),
            "GIS output uses the assigned CRS despite local drawing offsets");
        string outTif = (string)req["OutputPath"]!;
        using (var ds = Gdal.Open(outTif, Access.GA_ReadOnly))
        {
            using var srs = ds.GetSpatialRef();
            using var expected = Utm();
            // Compared by equivalence with axis mapping ignored, since the reopened CRS may carry
            // a different axis-order setting than Utm().
            Check(srs.IsSame(expected, ["CRITERION=EQUIVALENT", "IGNORE_DATA_AXIS_TO_SRS_AXIS_MAPPING=YES"]) == 1,
                "GIS TIFF reopens as exact UTM CRS");
            using var band = ds.GetRasterBand(1);
            Check(band.GetUnitType() == "m", "GIS TIFF stores metre elevations, not drawing feet");
            var gt = new double[6];
            ds.GetGeoTransform(gt);
            // The thresholds separate real UTM 32N coordinates (eastings in the hundreds of
            // thousands, northings in the millions) from small local drawing numbers.
            Check(gt[0] > 100000 && gt[3] > 1000000, "GIS geotransform is real-world UTM, not local CAD XY");
            var tags = ClassicTiffTags.Read(outTif);
            // The assigned-CRS export must still be a classic little-endian, uncompressed,
            // stripped TIFF.
            Check(tags.IsClassicLittleEndian && tags.Compression == ClassicTiffTags.CompressionNone && tags.HasStrips && !tags.HasTiles,
                "GIS export preserves the classic uncompressed TIFF reader contract");
        }
        // The second argument is the drawing CRS to compare against; the same CRS given as an EPSG
        // code must be detected as identical.
        var gisFootprint = RasterFootprint.Read(outTif, "EPSG:32632");
        Check(gisFootprint.SameDrawingCrs == true && !gisFootprint.DrawingCoordinates,
            "Equivalent CRS is detected semantically");
        Check(RasterFootprint.Read(outTif, "EPSG:3857").SameDrawingCrs == false,
            "Different CRS is reported explicitly");
        // The plain UTM export holds metres, so its factor to metres is 1.
        Check(gisFootprint.ElevationUnitsToMetres == 1 && gisFootprint.PixelSamples.Length == 3,
            "Inspection returns source units and geographic pixel resolution");

        // Prepare the published UTM export on the rotated, shifted feet drawing grid.
        var prepareReq = RequestFor(preparationGrid, [outTif], 0.3048, "EPSG:32632", "native-test-utm");
        // The prepared output goes to its own folder so it does not replace the GIS export it
        // reads from.
        prepareReq["OutputPath"] = Path.Combine(preparationGrid.Dir, "prepared", "terrain.tif");
        prepareReq["PrepareDrawingGrid"] = true;
        prepareReq["HorizontalUnitsScale"] = 0.3048;
        var prepared = RunWorker(preparationGrid, prepareReq);
        Check(prepared.Code == WorkerExitCodes.Success,
            $"GDAL prepares a projected source for shifted rotated feet drawing ({prepared.Code}: {prepared.Stderr})");
        if (prepared.Code == WorkerExitCodes.Success)
        {
            result = ParseResult(prepared.Stdout);
            Check(!result.GetProperty("UsesDrawingCrs").GetBoolean(),
                "Internal preparation is explicitly a local sampling grid");
            // The prepared raster is addressed in drawing feet and holds values in drawing
            // vertical units, so they are scaled by 0.3048 back to metres and compared within 4
            // cm.
            VerifyPreparedElevations(preparationGrid, (string)prepareReq["OutputPath"]!, 0.3048, 0.04);
        }

        // Also exercise a rotated, DEFLATE-compressed, tiled UTM source with elevations in feet.
        string rotatedTif = Path.Combine(preparationGrid.Dir, "rotated-compressed.tif");
        // 100×100 source with 50 m pixels and 5 m shear terms, DEFLATE-compressed and tiled,
        // starting 3000 m west and north of the centre, with elevations stored in feet.
        using (var driver = Gdal.GetDriverByName("GTiff"))
        using (var ds = driver.Create(rotatedTif, 100, 100, 1, DataType.GDT_Float32,
            ["COMPRESS=DEFLATE", "TILED=YES"]))
        {
            using var utmWkt = Utm();
            // SetProjection takes WKT, so the UTM definition is exported first.
            utmWkt.ExportToWkt(out var utmProjection, null);
            ds.SetProjection(utmProjection);
            double[] geotransform =
                [ec - 3000.0, 50.0, 5.0, nc + 3000.0, 5.0, -50.0];
            ds.SetGeoTransform(geotransform);
            using var band = ds.GetRasterBand(1);
            // The declared 'ft' unit tells the worker to convert these values to metres.
            band.SetUnitType("ft");
            using var wgs = CrsUtil.CreateWgs84();
            using var toWgs = CrsUtil.CreateStrictTransform(utmWkt, wgs);
            var row = new float[100];
            for (int j = 0; j < 100; j++)
            {
                for (int i = 0; i < 100; i++)
                {
                    // Pixel-centre position through the full affine geotransform, shear terms
                    // included, so each stored value matches the terrain at the true location.
                    double[] utmPoint =
                    {
                        geotransform[0] + (i + 0.5) * geotransform[1] + (j + 0.5) * geotransform[2],
                        geotransform[3] + (i + 0.5) * geotransform[4] + (j + 0.5) * geotransform[5], 0.0
                    };
                    toWgs.TransformPoint(utmPoint);
                    double metres = Dem(utmPoint[0], utmPoint[1]);
                    // Metres converted to feet, e.g. 760 m becomes about 2493.4 ft.
                    row[i] = (float)(metres / 0.3048);
                }
                band.WriteRaster(0, j, 100, 1, row, 100, 1, 0, 0);
            }
        }
        // prepareReq is reused with only the sources replaced, so grid, output path and scales
        // stay those of the previous run.
        prepareReq["SourcePaths"] = new[] { rotatedTif };
        var compressed = RunWorker(preparationGrid, prepareReq);
        Check(compressed.Code == WorkerExitCodes.Success,
            $"GDAL accepts compressed tiled rotated projected source ({compressed.Code}: {compressed.Stderr})");
        if (compressed.Code == WorkerExitCodes.Success)
            VerifyPreparedElevations(preparationGrid, (string)prepareReq["OutputPath"]!,
                0.3048, 0.04);

        // The generated tiles declare no elevation unit, so preparation must refuse them until
        // AcceptUnspecifiedElevationUnits is set.
        prepareReq["SourcePaths"] = new[] { tiles.West };
        ExpectFailure("undeclared elevation units", preparationGrid, prepareReq,
            WorkerExitCodes.UnsupportedSource, "elevation unit");
        prepareReq["AcceptUnspecifiedElevationUnits"] = true;
        var accepted = RunWorker(preparationGrid, prepareReq);
        // Accepting unspecified units must succeed and be reported on stderr with the phrase
        // 'explicitly accepted'.
        Check(accepted.Code == WorkerExitCodes.Success && accepted.Stderr.Contains("explicitly accepted",
            StringComparison.Ordinal), "Missing source units require explicit acceptance and are logged");

        // Snapshot of the earlier successful export; the next failing run targets the same
        // OutputPath and must leave these bytes untouched.
        byte[] beforeFailure = File.ReadAllBytes(outTif);
        // The following failures mutate req step by step, so each run inherits the earlier changes
        // except the key being set for that run.
        req["DrawingWkt"] = "PROJCS[\"broken";
        ExpectFailure("unsupported GIS export CRS", gisGrid, req,
            WorkerExitCodes.UnsupportedSource, "exact assigned");
        Check(File.ReadAllBytes(outTif).SequenceEqual(beforeFailure),
            "Failed GIS export preserves the previous TIFF byte-for-byte");
        // A LOCAL_CS cannot serve as an assigned GIS CRS even when it is well-formed.
        req["DrawingWkt"] = CrsUtil.BuildLocalCsWkt(1.0);
        ExpectFailure("local CRS cannot be published as GIS", gisGrid, req,
            WorkerExitCodes.UnsupportedSource, "exact assigned");

        req["DrawingWkt"] = "EPSG:32632";
        // Without native samples the assigned CRS cannot be checked independently, which must be
        // an invalid request rather than an unsupported source.
        req["NativeCrsSamples"] = null;
        ExpectFailure("missing native export verification", gisGrid, req,
            WorkerExitCodes.InvalidRequest, "independent native");
        // For this 120×100 grid the samples are rows 0, 24, 48, 72, 96 × columns 0, 29, 58, 87,
        // 116, so index 4 is row 0, column 116, and element 2 is its drawing X, shifted by one
        // metre.
        var forged = ValidationSamples(gisGrid);
        forged[4][2]++; // WGS84 stays internally consistent, but not what the assigned CRS says.
        req["NativeCrsSamples"] = forged;
        ExpectFailure("incorrect portable CRS coordinates", gisGrid, req,
            WorkerExitCodes.UnsupportedSource, "disagrees");
        // Valid samples are restored, then the origin moves 10 m so drawing X no longer matches
        // the geolocation, and the worker must reject the pixel mapping.
        req["NativeCrsSamples"] = ValidationSamples(gisGrid);
        req["OriginX"] = gisGrid.OriginX + 10.0;
        ExpectFailure("local offset cannot be relabeled as assigned CRS", gisGrid, req,
            WorkerExitCodes.UnsupportedSource, "pixel mapping");
    }

    /// <summary>
    /// Picks about five rows and five columns spread over the grid with step max(1, (n − 1) / 4)
    /// and returns [lon, lat, drawingX, drawingY] for each pixel centre. For 120×100 the steps are
    /// 29 and 24, giving 25 samples; the Max keeps the step at least 1 on tiny grids.
    /// </summary>
    private static double[][] ValidationSamples(Grid grid)
    {
        var samples = new List<double[]>();
        for (int row = 0; row < grid.Height; row += Math.Max(1, (grid.Height - 1) / 4))
        {
            for (int column = 0; column < grid.Width; column += Math.Max(1, (grid.Width - 1) / 4))
            {
                // Row-major index into the lon/lat arrays built by MakeGrid.
                int index = row * grid.Width + column;
                samples.Add([
                    grid.Lon[index],
                    grid.Lat[index],
                    grid.OriginX + (column + 0.5) * grid.CellX,
                    grid.OriginY - (row + 0.5) * grid.CellY
                ]);
            }
        }
        return samples.ToArray();
    }

    /// <summary>
    /// Publishes a geographic WGS84 (EPSG:4326) GeoTIFF when the drawing CRS is unavailable or
    /// not a proper projected CRS. The fallback raster is checked for its embedded CRS, metre
    /// elevations, absent .aux.xml, footprint and the GDAL preparation stage on a shifted/rotated
    /// feet drawing grid.
    /// </summary>
    private static void CaseWgs84Export(Tiles tiles)
    {
        // The grid starts 20" west and 16" north of the DEM reference point; with 40×32 cells of
        // 1" it spans 8.48 ± 20" in longitude and 47.36 ± 16" in latitude.
        const double lon0 = Lon0 - 20.0 * Arcsec;
        const double lat0 = Lat0 + 16.0 * Arcsec;
        string dir = Directory.CreateDirectory(Path.Combine(_work, "wgs84-export")).FullName;
        // Drawing X/Y equal longitude/latitude here: origin and cell sizes are in degrees, so the
        // geolocation is a plain regular lattice.
        var lon = new double[32 * 40];
        var lat = new double[32 * 40];
        for (int row = 0; row < 32; row++)
            for (int column = 0; column < 40; column++)
            {
                lon[row * 40 + column] = lon0 + (column + 0.5) * Arcsec;
                lat[row * 40 + column] = lat0 - (row + 0.5) * Arcsec;
            }
        string lonPath = Path.Combine(dir, "lon.raw");
        string latPath = Path.Combine(dir, "lat.raw");
        string maskPath = Path.Combine(dir, "mask.raw");
        WriteDoubles(lonPath, lon);
        WriteDoubles(latPath, lat);
        // Every pixel lies inside the mask.
        byte[] mask = Enumerable.Repeat((byte)1, 40 * 32).ToArray();
        File.WriteAllBytes(maskPath, mask);
        var grid = new Grid(dir, 40, 32, lon0, lat0, Arcsec, Arcsec, lon, lat, mask,
            lonPath, latPath, maskPath);

        // Three drawing CRS inputs that are not a usable projected CRS: non-WKT text, an empty
        // string and a local feet CS; each must still export WGS84.
        string[] fallbackCases = ["unsupported drawing WKT", "", "LOCAL_CS[\"Arbitrary local drawing\",UNIT[\"foot\",0.3048]]"];
        foreach (string drawingWkt in fallbackCases)
        {
            var request = RequestFor(grid, [tiles.West], 0.3048, drawingWkt,
                "<unsupported Autodesk definition/>");
            request["ExportWgs84"] = true;
            // The source bytes are captured each iteration to prove the export never writes to its
            // input.
            byte[] original = File.ReadAllBytes(tiles.West);
            var result = RunWorker(grid, request);
            Check(result.Code == WorkerExitCodes.Success,
                $"WGS84 export does not require portable drawing CRS ({drawingWkt}; {result.Code}: {result.Stderr})");
            if (result.Code != WorkerExitCodes.Success)
                continue;
            string exported = (string)request["OutputPath"]!;
            // Deserialised into the worker's own result type, so the output contract is also
            // exercised from the consumer side.
            var response = JsonSerializer.Deserialize<TerrainWarpResult>(result.Stdout);
            Check(response is not null && !response.UsesDrawingCrs &&
                string.IsNullOrWhiteSpace(response.Warning),
                "Standard WGS84 export reports no fallback warning");
            using (var ds = Gdal.Open(exported, Access.GA_ReadOnly))
            using (var srs = ds.GetSpatialRef())
            using (var band = ds.GetRasterBand(1))
            {
                Check(CrsUtil.IsWgs84Geographic(srs, out _),
                    "Fallback TIFF embeds original WGS84 without a CRS-specific adapter");
                Check(band.GetUnitType() == "m", "Fallback elevations remain metres even for a feet drawing");
            }
            // The CRS must be embedded in the TIFF itself, so no .aux.xml may appear.
            Check(!File.Exists(exported + ".aux.xml"), "WGS84 TIFF needs no mandatory CRS companion");
            // Grid X/Y are degrees here, so the reader is queried with longitude/latitude and
            // values are compared unscaled within 1 cm.
            VerifyPreparedElevations(grid, exported, 1.0, 0.01);
            Check(original.SequenceEqual(File.ReadAllBytes(tiles.West)),
                "WGS84 export leaves source raster unchanged");

            // A malformed drawing CRS is passed on purpose: the export must be identified as the
            // project WGS84 raster without parsing it.
            var footprint = RasterFootprint.Read(exported, "malformed drawing WKT");
            Check(footprint.IsWgs84ProjectRaster,
                "Generated WGS84 fallback is recognized without comparing the drawing CRS");
            Check(footprint.SameDrawingCrs is null && !footprint.DrawingCoordinates,
                "Unparseable drawing CRS does not block WGS84 footprint and native sampling");
            // Boundary[0] is the north-west outer corner, which here is the grid origin lon0/lat0.
            Check(Math.Abs(footprint.Boundary[0][0] - lon0) < 1e-10 &&
                Math.Abs(footprint.Boundary[0][1] - lat0) < 1e-10,
                "WGS84 footprint retains true geographic position");

            // drawingCentre becomes the UTM position of the DEM reference point.
            using var wgs84 = CrsUtil.CreateWgs84();
            using var projected = Utm();
            using var toProjected = CrsUtil.CreateStrictTransform(wgs84, projected);
            double[] drawingCentre = [Lon0, Lat0, 0];
            toProjected.TransformPoint(drawingCentre);
            // A fresh folder name per iteration keeps each loop's grid and output apart. 16×12
            // cells of 10 ft centred on drawing (0, 0) are rotated with cos 0.8 and sin 0.6,
            // scaled to metres and placed at drawingCentre.
            var localGrid = MakeGrid("wgs84-local-" + Guid.NewGuid().ToString("N"), 16, 12,
                -80, 60, 10, 10, (x, y) =>
                (drawingCentre[0] + 0.3048 * (0.8 * x + 0.6 * y), drawingCentre[1] + 0.3048 * (-0.6 * x + 0.8 * y)),
                (_, _) => true);
            // The exported WGS84 raster is the source, and DrawingCoordinateSystem is null.
            var prepared = RequestFor(localGrid, [exported], 0.3048, drawingWkt, null);
            prepared["PrepareDrawingGrid"] = true;
            var sampled = RunWorker(localGrid, prepared);
            Check(sampled.Code == WorkerExitCodes.Success,
                $"WGS84 fallback remains usable by shifted/rotated feet drawing sampling ({sampled.Code}: {sampled.Stderr})");
            if (sampled.Code == WorkerExitCodes.Success)
                VerifyPreparedElevations(localGrid, (string)prepared["OutputPath"]!, 0.3048, 0.02);
        }

        // DrawingWkt is null and an OriginX of 1000 makes drawing X disagree with the longitudes,
        // which WGS84 export must reject as InvalidRequest.
        var mandatory = RequestFor(grid, [tiles.West], 1.0, null, null);
        mandatory["ExportWgs84"] = true;
        mandatory["OriginX"] = 1000.0;
        Check(RunWorker(grid, mandatory).Code == WorkerExitCodes.InvalidRequest,
            "WGS84 export rejects relabeled drawing X/Y");
    }

    /// <summary>
    /// WGS84 export in several hemisphere/longitude families: a constant-elevation Float32 GeoTIFF
    /// around a nominal site is exported and the result must keep its elevation, location and
    /// embedded CRS.
    /// </summary>
    private static void CaseWgs84Regions()
    {
        // Sites on both sides of the equator and of Greenwich, including one at high latitude.
        var regions = new (string Name, double Lon, double Lat)[]
        {
            ("US", -93.374, 43.636), ("Australia", 149.100, -35.300),
            ("SouthAfrica", 18.400, -33.900), ("Brazil", -47.900, -15.800),
            ("Japan", 139.700, 35.700), ("Norway", 18.900, 69.600)
        };
        foreach (var region in regions)
        {
            string dir = Directory.CreateDirectory(Path.Combine(_work, "region-" + region.Name)).FullName;
            const int cellCount = 12 * 12;
            // The 12×12 grid of 1" cells is centred on the site, with its origin 6" west and north
            // of it.
            double originX = region.Lon - 6.0 * Arcsec;
            double originY = region.Lat + 6.0 * Arcsec;
            var lon = new double[cellCount];
            var lat = new double[cellCount];
            for (int row = 0; row < 12; row++)
                for (int column = 0; column < 12; column++)
                {
                    lon[row * 12 + column] = originX + (column + 0.5) * Arcsec;
                    lat[row * 12 + column] = originY - (row + 0.5) * Arcsec;
                }
            string lonPath = Path.Combine(dir, "lon.raw");
            string latPath = Path.Combine(dir, "lat.raw");
            string maskPath = Path.Combine(dir, "mask.raw");
            WriteDoubles(lonPath, lon);
            WriteDoubles(latPath, lat);
            byte[] mask = Enumerable.Repeat((byte)1, cellCount).ToArray();
            File.WriteAllBytes(maskPath, mask);
            var grid = new Grid(dir, 12, 12, originX, originY, Arcsec, Arcsec,
                lon, lat, mask, lonPath, latPath, maskPath);

            // 80×80 source at 1" extending 40" each way from the site, fully covering the 12"
            // grid; every pixel holds 350 m.
            string sourcePath = Path.Combine(dir, "source.tif");
            using (var driver = Gdal.GetDriverByName("GTiff"))
            using (var ds = driver.Create(sourcePath, 80, 80, 1, DataType.GDT_Float32, null))
            {
                ds.SetProjection(CrsUtil.Wgs84Wkt());
                ds.SetGeoTransform([region.Lon - 40 * Arcsec, Arcsec, 0, region.Lat + 40 * Arcsec, 0, -Arcsec]);
                using var band = ds.GetRasterBand(1);
                band.SetUnitType("m");
                // A constant elevation shows no location error in the values, so location is
                // checked separately through the footprint.
                band.Fill(350.0, 0.0);
            }
            // VerticalUnitsScale is feet, yet the WGS84 export must keep metres, as the 350 m
            // check confirms.
            var request = RequestFor(grid, [sourcePath], 0.3048,
                "unsupported CRS from any Autodesk catalog", null);
            request["ExportWgs84"] = true;
            var result = RunWorker(grid, request);
            Check(result.Code == WorkerExitCodes.Success,
                region.Name + ": WGS84 export succeeds without drawing projection support (" + result.Stderr + ")");
            if (result.Code != WorkerExitCodes.Success)
                continue;
            string exportPath = (string)request["OutputPath"]!;
            using (var reader = new GeoTiffElevationReader(exportPath))
            {
                // The reader is queried in longitude/latitude at the site, which is the grid
                // centre.
                Check(reader.TryGetElevation(region.Lon, region.Lat, out double value) &&
                    Math.Abs(value - 350.0) < 1e-3,
                    region.Name + ": output preserves metre elevation at its actual longitude/latitude");
                var footprint = RasterFootprint.Read(exportPath);
                Check(footprint.IsWgs84ProjectRaster,
                    region.Name + ": expected WGS84 project export is identified for warning-free native sampling");
                // The first pixel sample must equal the site's longitude and latitude within 1e-10
                // degrees, so a flipped sign or wrong hemisphere fails.
                Check(Math.Abs(footprint.PixelSamples[0][0] - region.Lon) < 1e-10 &&
                    Math.Abs(footprint.PixelSamples[0][1] - region.Lat) < 1e-10,
                    region.Name + ": GIS footprint retains correct hemisphere and location");
                Check(!File.Exists(exportPath + ".aux.xml"),
                    region.Name + ": WGS84 CRS is embedded directly in TIFF");
            }
        }
    }

    /// <summary>
    /// Samples a prepared or exported raster through the reader at every fifth pixel centre of the
    /// grid and compares the elevations, scaled to metres, with the analytic DEM.
    /// </summary>
    private static void VerifyPreparedElevations(Grid grid, string path, double verticalScale, double tolerance)
    {
        using var reader = new GeoTiffElevationReader(path);
        double maxError = 0;
        int sampled = 0;
        // Samples rows and columns 2, 7, 12, … staying two cells from the edges; the reader is
        // addressed in drawing units while the expected value uses the pixel's stored lon/lat.
        for (int row = 2; row < grid.Height - 2; row += 5)
            for (int column = 2; column < grid.Width - 2; column += 5)
            {
                if (reader.TryGetElevation(grid.OriginX + (column + 0.5) * grid.CellX,
                    grid.OriginY - (row + 0.5) * grid.CellY, out double value))
                {
                    int index = row * grid.Width + column;
                    // Values are converted to metres through verticalScale before comparing with
                    // the metre DEM.
                    maxError = Math.Max(maxError,
                        Math.Abs(value * verticalScale - Dem(grid.Lon[index], grid.Lat[index])));
                    sampled++;
                }
            }
        // Closed-form count of the loop positions: for width 40 the columns are 2, 7, …, 37, that
        // is (40 − 5) / 5 + 1 = 8; every position must hit valid data.
        int expected = ((grid.Width - 5) / 5 + 1) * ((grid.Height - 5) / 5 + 1);
        Check(sampled == expected, $"Mapped elevations cover every test location ({sampled}/{expected})");
        Check(maxError < tolerance, $"Mapped elevation maximum error {maxError:F6} m < {tolerance} m");
    }

    /// <summary>
    /// Shared assertions for the public round trip: sidecars and workspace cleanup, classic TIFF
    /// tags, reader values against raw GDAL values, footprint, CRS metadata, and every pixel against
    /// the analytic DEM or NoData.
    /// </summary>
    private static void VerifyOutput(string label, Grid g, string tifPath, double verticalScale,
        double tolerance, double? seamLon, double? coverageEastLon, bool expectLocal,
        string expectedRawCs)
    {
        Check(File.Exists(tifPath), label + " output exists");
        Check(!File.Exists(tifPath + ".aux.xml"), label + " no .aux.xml sidecar");
        Check(File.Exists(tifPath + ".provenance.json"), label + " provenance sidecar exists");
        // The worker's temporary '.galdetor-terrain-*' folders next to the output must be gone
        // after a successful run.
        Check(!Directory.EnumerateDirectories(Path.GetDirectoryName(tifPath)!, ".galdetor-terrain-*").Any(),
            label + " worker workspace cleaned up");
        // An empty expectedRawCs skips the provenance content check, as case C uses.
        if (File.Exists(tifPath + ".provenance.json") && expectedRawCs.Length > 0)
        {
            using var provenance = JsonDocument.Parse(File.ReadAllText(tifPath + ".provenance.json"));
            Check(provenance.RootElement.GetProperty("drawing_coordinate_system").GetString() == expectedRawCs,
                label + " provenance keeps raw DrawingCoordinateSystem");
        }

        // Strict classic TIFF header/tag checks independently of GDAL.
        var tags = ClassicTiffTags.Read(tifPath);
        Check(tags.IsClassicLittleEndian, label + " classic little-endian TIFF");
        // Standard TIFF values: Compression 1, 32-bit IEEE float samples and one sample per pixel.
        Check(tags.Compression == ClassicTiffTags.CompressionNone && tags.BitsPerSample == 32 &&
            tags.SampleFormat == ClassicTiffTags.SampleFormatIeee &&
            tags.SamplesPerPixel == 1, label + " uncompressed single-band Float32");
        Check(tags.HasStrips && !tags.HasTiles, label + " strip layout");
        Check(tags.HasTiePoint && tags.HasPixelScale, label + " ModelTiepoint + ModelPixelScale present");
        // NoData is read as the GDAL_NODATA ASCII string and must be exactly '-9999'.
        Check(tags.GdalNoData == "-9999", label + " GDAL_NODATA == -9999 (got '" + tags.GdalNoData + "')");
        // The tiepoint must map raster (0, 0) to the requested drawing origin, and the pixel scale
        // must equal the requested cell sizes.
        Check(Math.Abs(tags.TiePointX - g.OriginX) < 1e-9 && Math.Abs(tags.TiePointY - g.OriginY) < 1e-9 &&
            Math.Abs(tags.ScaleX - g.CellX) < 1e-12 && Math.Abs(tags.ScaleY - g.CellY) < 1e-12,
            label + " tiepoint/scale equal requested origin/cell sizes");

        // Decode every seventh pixel twice with independent code: once through the repository's
        // TIFF reader, once through raw GDAL (GDT_Float32 via ReadRaster).
        using (var reader = new GeoTiffElevationReader(tifPath))
        {
            Check(reader.Width == g.Width && reader.Height == g.Height,
                label + " GeoTiffElevationReader size");
            // Exact equality is required, so any rounding of origin or cell size on the writing
            // side fails here.
            Check(reader.OriginX == g.OriginX && reader.OriginY == g.OriginY &&
                reader.CellSizeX == g.CellX && reader.CellSizeY == g.CellY,
                $"{label} GeoTiffElevationReader origin/cell exactly equal request ({reader.OriginX},{reader.OriginY},{reader.CellSizeX},{reader.CellSizeY})");
            Check(reader.NoDataValue == -9999.0, label + " GeoTiffElevationReader nodata -9999");

            int checkedPixels = 0, mismatches = 0;
            using (var ds = Gdal.Open(tifPath, Access.GA_ReadOnly))
            using (var band = ds.GetRasterBand(1))
            {
                // The whole band is read once as Float32 for the comparisons below.
                var raw = new float[g.Width * g.Height];
                band.ReadRaster(0, 0, g.Width, g.Height, raw, g.Width, g.Height, 0, 0);
                // Every seventh pixel from 1, skipping the last row and column; e.g. 300×200 gives
                // 43 × 29 = 1247 positions.
                for (int row = 1; row < g.Height - 1; row += 7)
                    for (int col = 1; col < g.Width - 1; col += 7)
                    {
                        float rawValue = raw[row * g.Width + col];
                        double centreX = g.OriginX + (col + 0.5) * g.CellX;
                        double centreY = g.OriginY - (row + 0.5) * g.CellY;
                        bool got = reader.TryGetElevation(centreX, centreY, out double value);
                        // A NoData pixel in the raw data must be reported as no elevation by the
                        // reader.
                        if (rawValue == -9999f)
                        {
                            if (got) mismatches++; // NoData must never appear as a valid elevation
                            continue;
                        }
                        // A reader miss on a non-NoData pixel is skipped without counting it as
                        // checked.
                        if (!got) continue;
                        checkedPixels++;
                        if (Math.Abs(value - rawValue) > 1e-4) mismatches++;
                    }
            }
            Check(checkedPixels > 100 && mismatches == 0,
                $"{label} GeoTiffElevationReader pixel-centre values match ({checkedPixels} checked, {mismatches} mismatches)");
        }

        // Footprint and CRS metadata of the published TIFF, opened read-only.
        using var gdalDs = Gdal.Open(tifPath, Access.GA_ReadOnly);
        // Read without a drawing CRS; local outputs must report drawing coordinates, the others
        // geographic ones.
        var footprint = RasterFootprint.Read(tifPath);
        Check(footprint.DrawingCoordinates == expectLocal && footprint.Boundary.Length == 256,
            label + " footprint distinguishes local drawing coordinates from geographic coordinates");
        if (expectLocal)
            Check(Math.Abs(footprint.Boundary[0][0] - g.OriginX) < 1e-9 &&
                Math.Abs(footprint.Boundary[0][1] - g.OriginY) < 1e-9,
                label + " footprint retains native drawing outer extent");

        // The geolocation arrays used as input must not appear in the output as GEOLOCATION
        // metadata.
        Check((gdalDs.GetMetadata("GEOLOCATION") ?? []).Length == 0,
            label + " no GEOLOCATION metadata in output");
        string wkt = gdalDs.GetProjectionRef() ?? "";
        // Local outputs must carry LOCAL_CS; the others the UTM 32N definition by code or by name.
        Check(expectLocal ? wkt.Contains("LOCAL_CS", StringComparison.Ordinal)
                          : wkt.Contains("32632", StringComparison.Ordinal) ||
                            wkt.Contains("UTM zone 32N", StringComparison.Ordinal),
            label + " TIFF CRS is " + (expectLocal ? "LOCAL_CS" : "UTM 32N"));
        Check(gdalDs.GetMetadataItem("GALDETOR_USES_DRAWING_CRS", "") == (expectLocal ? "NO" : "YES"),
            label + " GALDETOR_USES_DRAWING_CRS metadata");

        using var band1 = gdalDs.GetRasterBand(1);

        var got1 = new float[g.Width * g.Height];
        band1.ReadRaster(0, 0, g.Width, g.Height, got1, g.Width, g.Height, 0, 0);
        double maxErr = 0, seamMaxErr = 0;
        int wrongNoData = 0, wrongValue = 0, compared = 0, sawMasked = 0;
        // Pixels within 5" of the seam longitude are held to a separate, looser bound.
        double seamTol = 5 * Arcsec;
        for (int i = 0; i < got1.Length; i++)
        {
            float v = got1[i];
            // Outside the mask the value must be exactly NoData, and such pixels are not compared
            // further.
            if (g.Mask[i] == 0) { if (v != -9999f) wrongNoData++; continue; }
            double lon = g.Lon[i], lat = g.Lat[i];
            // With partial coverage, pixels more than 2" east of the coverage edge must be NoData
            // and the band from 4" west to 2" east of it is not compared; e.g. with edge 8.58, a
            // pixel at 8.5806 lies beyond 8.58 + 0.000556 and must be NoData.
            if (coverageEastLon is double split)
            {
                if (lon > split + 2 * Arcsec) { if (v != -9999f) wrongValue++; continue; }
                if (lon > split - 4 * Arcsec) continue; // bilinear margin near the coarse tile edge
            }
            // Any NoData inside the compared area counts as unexpected.
            if (v == -9999f) { sawMasked++; }
            else
            {
                // The expected value is converted to drawing vertical units, so the tolerance is
                // in those units too.
                double expected = Dem(lon, lat) / verticalScale;
                double err = Math.Abs(v - expected);
                // Seam pixels are kept out of the main error and the compared count.
                bool atSeam = seamLon is double s && Math.Abs(lon - s) < seamTol;
                if (atSeam) seamMaxErr = Math.Max(seamMaxErr, err);
                else { maxErr = Math.Max(maxErr, err); compared++; }
            }
        }
        Check(wrongNoData == 0, $"{label} all outside-mask pixels are nodata ({wrongNoData} wrong)");
        Check(sawMasked == 0, $"{label} no unexpected nodata inside coverage ({sawMasked})");
        Check(wrongValue == 0, $"{label} no values outside source coverage ({wrongValue})");
        // At least 1000 compared pixels guards against a run in which almost every pixel was
        // skipped.
        Check(compared > 1000, $"{label} compared {compared} pixels against analytic DEM");
        Check(maxErr <= tolerance, $"{label} max elevation error {maxErr:E3} <= {tolerance:E1} (drawing units)");
        if (seamLon is not null)
            Check(seamMaxErr < 2.0,
                $"{label} max error near different-grid seam {seamMaxErr:0.###} < 2");
    }

    // ------------------------------------------------------------------- case A

    private static void CaseProjectedAxisAligned(Tiles tiles)
    {
        Log("Case A: UTM 32N axis-aligned drawing, two tiles (EPSG:4326 + ESRI-named WGS84) mosaicked, DrawingWkt verified.");
        var (ec, nc) = UtmCentre();
        // 300x200 pixels @ 10 m across the seam between the two tiles, all inside the mask.
        double originX = Math.Round(ec - 1500.0);
        double originY = Math.Round(nc + 1000.0);
        var g = MakeGrid("caseA", 300, 200, originX, originY, 10.0, 10.0, (x, y) => (x, y),
            (_, _) => true);

        // The full WKT of UTM 32N, not an EPSG code, must be accepted and verified as the drawing
        // CRS.
        string drawingWkt;
        using (var utm = Utm()) utm.ExportToWkt(out drawingWkt, null);
        var req = RequestFor(g, [tiles.West, tiles.EastEsriName], 1.0, drawingWkt,
            "<CoordinateSystem><Name>UTM84-32N</Name></CoordinateSystem>");
        var (code, stdout, stderr) = RunWorker(g, req);
        Check(code == WorkerExitCodes.Success, $"A exit code 0 (got {code}; stderr: {stderr.Trim()})");
        if (code != WorkerExitCodes.Success) return;
        var result = ParseResult(stdout);
        Check(result.GetProperty("UsesDrawingCrs").GetBoolean(), "A UsesDrawingCrs == true");
        // Warning must be JSON null, not merely empty, when the drawing CRS is used.
        Check(result.GetProperty("Warning").ValueKind == JsonValueKind.Null, "A Warning is null");
        string outWkt = result.GetProperty("OutputWkt").GetString() ?? "";
        Check(outWkt.Contains("UTM zone 32N", StringComparison.OrdinalIgnoreCase) &&
              !outWkt.StartsWith("LOCAL_CS", StringComparison.Ordinal), "A OutputWkt is the verified UTM 32N CRS");
        // With the mask fully set and both tiles covering the grid, every pixel must be valid.
        Check(result.GetProperty("ValidPixels").GetInt64() == (long)g.Width * g.Height,
            $"A ValidPixels == all pixels ({result.GetProperty("ValidPixels")})");
        Check(result.GetProperty("MaskedPixels").GetInt64() == 0, "A MaskedPixels == 0");
        double disc = result.GetProperty("MaxCrsDiscrepancyMetres").GetDouble();
        // Discrepancy between the drawing coordinates under the given CRS and the geolocation
        // grid; the identity mapping keeps it below 1 mm.
        Check(disc < 1e-3, $"A CRS discrepancy {disc:E2} m < 1 mm");

        // 2 mm tolerance in metres, with no seam or coverage limits and a non-local CRS.
        VerifyOutput("A", g, (string)req["OutputPath"]!, 1.0, 2e-3, null, null, false,
            (string)req["DrawingCoordinateSystem"]!);
    }

    // ------------------------------------------------------------------- case B

    private static void CaseRotatedScaledLocal(Tiles tiles)
    {
        Log("Case B: drawing rotated 30 deg, translated and in US feet relative to UTM; DrawingWkt EPSG:32632 must be REJECTED (LOCAL_CS).");
        var (ec, nc) = UtmCentre();
        double theta = Math.PI / 6.0;
        const double ft = 0.3048;
        // 8000x5600 ft, DEM variation over the *feet-domain plane* (cad coords shifted at -5000,-10000 ft).
        var g = MakeGrid("caseB", 320, 280, 1000.0, 12800.0, 25.0, 20.0, (x, y) =>
        {
            // Same mapping as the GIS-export preparation grid: shift so (5000, 10000) ft hits the
            // centre, feet to metres, then rotate by 30 degrees.
            double ex = (x - 5000.0) * ft, ey = (y - 10000.0) * ft;
            return (ec + Math.Cos(theta) * ex + Math.Sin(theta) * ey,
                    nc - Math.Sin(theta) * ex + Math.Cos(theta) * ey);
        }, (_, _) => true);

        const string rawCs = "LOCAL-ROTATED-FEET (custom Autodesk definition)";
        // The compound WGS84 + EGM2008 source is used, and DrawingWkt claims plain UTM, which the
        // rotated mapping contradicts, so the output must fall back to LOCAL_CS.
        var req = RequestFor(g, [tiles.Compound], ft, "EPSG:32632", rawCs);
        req["HorizontalUnitsScale"] = ft;
        var (code, stdout, stderr) = RunWorker(g, req);
        Check(code == WorkerExitCodes.Success, $"B exit code 0 (got {code}; stderr: {stderr.Trim()})");
        if (code != WorkerExitCodes.Success) return;
        var result = ParseResult(stdout);
        Check(!result.GetProperty("UsesDrawingCrs").GetBoolean(), "B UsesDrawingCrs == false");
        string warning = result.GetProperty("Warning").GetString() ?? "";
        Check(warning.Contains("LOCAL_CS", StringComparison.Ordinal) &&
              warning.Contains("discrepancy", StringComparison.Ordinal), "B Warning explains LOCAL_CS (" + warning + ")");
        string outWkt = result.GetProperty("OutputWkt").GetString() ?? "";
        Check(outWkt.Contains("LOCAL_CS", StringComparison.Ordinal), "B OutputWkt is LOCAL_CS");
        using (var t = new SpatialReference(outWkt))
        {
            // The LOCAL_CS linear unit must carry the HorizontalUnitsScale factor.
            Check(Math.Abs(t.GetLinearUnits() - ft) < 1e-12,
                $"B LOCAL_CS linear unit factor is HorizontalUnitsScale 0.3048 (got {t.GetLinearUnits()})");
        }
        // With a 30 degree rotation and offsets, the claimed UTM positions lie far off, so more
        // than 100 m is required.
        Check(result.GetProperty("MaxCrsDiscrepancyMetres").GetDouble() > 100.0,
            "B CRS discrepancy is large (> 100 m)");
        Check(result.GetProperty("ValidPixels").GetInt64() == (long)g.Width * g.Height,
            "B ValidPixels == all pixels");
        // 2 mm expressed in feet, 2e-3 / 0.3048 ≈ 0.0066 ft.
        VerifyOutput("B", g, (string)req["OutputPath"]!, ft, 2e-3 / ft, null, null, true, rawCs);

        // A naive, non-rotated reading of the drawing coordinates must clearly disagree with the
        // published values, showing that the rotation is honoured.
        using (var ds = Gdal.Open((string)req["OutputPath"]!, Access.GA_ReadOnly))
        using (var band = ds.GetRasterBand(1))
        {
            var got = new float[g.Width * g.Height];
            band.ReadRaster(0, 0, g.Width, g.Height, got, g.Width, g.Height, 0, 0);
            using var utm = Utm();
            using var wgs = CrsUtil.CreateWgs84();
            using var fwd = CrsUtil.CreateStrictTransform(utm, wgs);
            double naiveError = 0;
            int n = 0;
            // Every 20th row and column: 14 × 16 = 224 positions.
            for (int row = 0; row < g.Height; row += 20)
                for (int col = 0; col < g.Width; col += 20)
                {
                    double cx = g.OriginX + (col + 0.5) * g.CellX;
                    double cy = g.OriginY - (row + 0.5) * g.CellY;
                    // Applies the shift and unit change but no rotation to the drawing
                    // coordinates.
                    double[] xyz = { ec + (cx - 5000.0) * ft, nc + (cy - 10000.0) * ft, 0 };
                    fwd.TransformPoint(xyz);
                    naiveError += Math.Abs(Dem(xyz[0], xyz[1]) / ft - got[row * g.Width + col]);
                    n++;
                }
            // A mean difference above 10 ft shows the output follows the rotated mapping.
            Check(naiveError / n > 10.0,
                $"B naive non-rotated interpretation differs by {naiveError / n:0.0} ft on average (rotation really honoured)");
        }
    }

    // ------------------------------------------------------------------- case C

    private static void CasePartialCoverageMaskMixedGrids(Tiles tiles)
    {
        Log("Case C: partial coverage, circular mask, sources on different grids (sequential warp), no DrawingWkt.");
        using var wgs = CrsUtil.CreateWgs84();
        using var utm = Utm();
        using var fwd = CrsUtil.CreateStrictTransform(wgs, utm);
        // 8.58 E is the east edge of the coarse tile, so the grid straddles the end of coverage.
        double[] c = { 8.58, 47.38, 0 };
        fwd.TransformPoint(c);
        // 240x160 pixels @ 15 m centred on the eastern edge of the coarse tile, so part of the
        // elliptical mask lies outside any source coverage.
        const int w = 240, h = 160;
        const double cell = 15.0;
        // Origin rounded to whole metres, half of the 3600 × 2400 m extent west and north of that
        // point.
        double originX = Math.Round(c[0] - w * cell / 2.0);
        double originY = Math.Round(c[1] + h * cell / 2.0);
        // Ellipse with semi-axes 0.45 × 240 = 108 and 0.45 × 160 = 72 pixels around the grid
        // centre; e.g. pixel (228, 80) gives ((228 − 120) / 108)² = 1 and is inside, while (229,
        // 80) is outside.
        var g = MakeGrid("caseC", w, h, originX, originY, cell, cell, (x, y) => (x, y),
            (i, j) => Math.Pow((i - w / 2.0) / (w * 0.45), 2) + Math.Pow((j - h / 2.0) / (h * 0.45), 2) <= 1.0);
        // The west and coarse-east sources sit on 1" and 2" lattices.
        var req = RequestFor(g, [tiles.West, tiles.CoarseEast], 1.0, null, null); // DrawingWkt absent
        var (code, stdout, stderr) = RunWorker(g, req);
        Check(code == WorkerExitCodes.Success, $"C exit code 0 (got {code}; stderr: {stderr.Trim()})");
        if (code != WorkerExitCodes.Success) return;
        var result = ParseResult(stdout);
        // The masked count is derived from the grid's own mask array.
        long insideMaskCount = g.Mask.LongCount(m => m == 1);
        long maskedCount = g.Mask.Length - insideMaskCount;
        Check(result.GetProperty("MaskedPixels").GetInt64() == maskedCount, $"C MaskedPixels == {maskedCount}");
        long valid = result.GetProperty("ValidPixels").GetInt64();
        long nodata = result.GetProperty("NoCoveragePixels").GetInt64();
        Check(valid > 0 && nodata > 0, $"C partial coverage: valid {valid}, no coverage {nodata}");
        // Valid, no-coverage and masked pixels must partition the grid exactly: 240 × 160 = 38400.
        Check(valid + nodata + maskedCount == (long)w * h, "C pixel accounting adds up");
        Check(!result.GetProperty("UsesDrawingCrs").GetBoolean() &&
              (result.GetProperty("Warning").GetString() ?? "").Length > 0,
            "C LOCAL_CS with warning when DrawingWkt absent");
        string crsWkt = result.GetProperty("OutputWkt").GetString() ?? "";
        // The LOCAL_CS unit must be 1 when HorizontalUnitsScale is absent.
        using (var t = new SpatialReference(crsWkt))
            Check(Math.Abs(t.GetLinearUnits() - 1.0) < 1e-12, "C LOCAL_CS unit defaults to metre when HorizontalUnitsScale omitted");

        // Seam at 8.52, coverage edge at 8.58, local CRS expected, and no provenance CS check.
        VerifyOutput("C", g, (string)req["OutputPath"]!, 1.0, 2e-3, 8.52, 8.58, true, "");
    }

    // ------------------------------------------------------------- error cases

    private static void ErrorCases(Tiles tiles)
    {
        Log("Error cases: CLI exit codes, stderr, empty stdout, workspace cleanup.");
        var (ec, nc) = UtmCentre();
        // Small 40×30 grid of 10 m cells at the UTM centre, shared by most failure requests.
        var g = MakeGrid("errors", 40, 30, Math.Round(ec), Math.Round(nc), 10.0, 10.0, (x, y) => (x, y), (_, _) => true);

        // Every failure also has to leave stdout empty and the workspace cleaned, as ExpectFailure
        // checks.
        ExpectFailure("missing source", g,
            RequestFor(g, [Path.Combine(_work, "sources", "does_not_exist.tif")], 1.0, null, null),
            WorkerExitCodes.MissingInput, "not found");

        // NAD83 must be rejected with a message naming WGS 84.
        ExpectFailure("non-WGS84 source (NAD83)", g,
            RequestFor(g, [tiles.Nad83], 1.0, null, null), WorkerExitCodes.UnsupportedSource, "WGS 84");

        // Shifted 200 km east, outside every tile.
        var gFar = MakeGrid("errors_far", 40, 30, Math.Round(ec) + 200000.0, Math.Round(nc), 10.0, 10.0,
            (x, y) => (x, y), (_, _) => true);
        ExpectFailure("no coverage", gFar, RequestFor(gFar, [tiles.West], 1.0, null, null),
            WorkerExitCodes.NoValidCoverage, "No valid coverage");

        // Mask all zeros, so nothing is to be sampled.
        var gEmptyMask = MakeGrid("errors_emptymask", 40, 30, Math.Round(ec), Math.Round(nc), 10.0, 10.0,
            (x, y) => (x, y), (_, _) => false);
        ExpectFailure("empty mask", gEmptyMask, RequestFor(gEmptyMask, [tiles.West], 1.0, null, null),
            WorkerExitCodes.NoValidCoverage, "mask");

        var badSize = RequestFor(g, [tiles.West], 1.0, null, null);
        // Width 41 no longer matches the 40×30 arrays on disk.
        badSize["Width"] = 41;
        ExpectFailure("array size mismatch", g, badSize, WorkerExitCodes.InvalidRequest, "expected");

        var overLimit = RequestFor(g, [tiles.West], 1.0, null, null);
        overLimit["Width"] = 6000; overLimit["Height"] = 6000; // 36 M pixels
        ExpectFailure("pixel limit", g, overLimit, WorkerExitCodes.InvalidRequest, "exceeds");

        var nonFinite = RequestFor(g, [tiles.West], 1.0, null, null);
        // Extent 1.7e308 + 40 × 1e307 = 5.7e308, above the largest double of about 1.8e308.
        nonFinite["OriginX"] = 1.7e308; nonFinite["CellSizeX"] = 1e307; // extent overflows to infinity
        ExpectFailure("non-finite bounds", g, nonFinite, WorkerExitCodes.InvalidRequest, "finite");

        var badCell = RequestFor(g, [tiles.West], 1.0, null, null);
        badCell["CellSizeY"] = -10.0;
        ExpectFailure("negative cell size", g, badCell, WorkerExitCodes.InvalidRequest, "positive");

        var badScale = RequestFor(g, [tiles.West], 1.0, null, null);
        badScale["VerticalUnitsScale"] = 0.0;
        ExpectFailure("zero vertical scale", g, badScale, WorkerExitCodes.InvalidRequest, "VerticalUnitsScale");

        var badHScale = RequestFor(g, [tiles.West], 1.0, null, null);
        badHScale["HorizontalUnitsScale"] = -1.0;
        ExpectFailure("negative horizontal scale", g, badHScale, WorkerExitCodes.InvalidRequest, "HorizontalUnitsScale");

        var extra = RequestFor(g, [tiles.West], 1.0, null, null);
        // Unknown keys must be rejected with the key name in the message.
        extra["Extra"] = 1;
        ExpectFailure("unknown property", g, extra, WorkerExitCodes.InvalidRequest, "Extra");

        var camel = RequestFor(g, [tiles.West], 1.0, null, null);
        // Property names are case-sensitive: 'width' replaces 'Width'.
        camel.Remove("Width");
        camel["width"] = 40;
        ExpectFailure("camelCase property rejected", g, camel, WorkerExitCodes.InvalidRequest, "JSON");

        var missing = RequestFor(g, [tiles.West], 1.0, null, null);
        missing.Remove("MaskPath");
        ExpectFailure("missing required property", g, missing, WorkerExitCodes.InvalidRequest, "MaskPath");

        // A relative source path is refused while the output path stays absolute.
        var relative = RequestFor(g, ["relative.tif"], 1.0, null, null);
        ExpectFailure("relative path", g, relative, WorkerExitCodes.InvalidRequest, "absolute");

        // float64 NaN inside the longitude file.
        byte[] lonBytes = File.ReadAllBytes(g.LonPath);
        // Element 17 is row 0, column 17 of the 40-wide grid.
        BitConverter.GetBytes(double.NaN).CopyTo(lonBytes, 17 * sizeof(double));
        string lonBad = Path.Combine(g.Dir, "lon_nan.f64");
        File.WriteAllBytes(lonBad, lonBytes);
        var nanR = RequestFor(g, [tiles.West], 1.0, null, null);
        nanR["LongitudePath"] = lonBad;
        ExpectFailure("NaN geolocation", g, nanR, WorkerExitCodes.InvalidRequest, "finite");

        byte[] maskBytes = File.ReadAllBytes(g.MaskPath);
        // Mask byte 5 set to 7, while only 0 and 1 are accepted.
        maskBytes[5] = 7;
        string maskBad = Path.Combine(g.Dir, "mask_bad.u8");
        File.WriteAllBytes(maskBad, maskBytes);
        var maskR = RequestFor(g, [tiles.West], 1.0, null, null);
        maskR["MaskPath"] = maskBad;
        ExpectFailure("mask value not 0/1", g, maskR, WorkerExitCodes.InvalidRequest, "MaskPath");

        // Malformed JSON request file.
        string badJson = Path.Combine(g.Dir, "garbage.json");
        // Truncated JSON goes through RunProcess directly because RunWorker only writes valid
        // JSON.
        File.WriteAllText(badJson, "{ \"SourcePaths\": [ ");
        var (code, stdout, stderr) = RunProcess(badJson);
        Check(code == WorkerExitCodes.InvalidRequest && stdout.Trim().Length == 0 &&
              stderr.Contains("JSON", StringComparison.Ordinal), $"malformed JSON -> exit 2 (got {code})");

        // Missing request file.
        (code, stdout, stderr) = RunProcess(Path.Combine(g.Dir, "nope.json"));
        // A missing request file only has to produce a non-zero code, a stderr message and empty
        // stdout.
        Check(code != WorkerExitCodes.Success && stderr.Length > 0 && stdout.Trim().Length == 0,
            $"missing request file -> nonzero (got {code})");

        // Unparsable DrawingWkt -> LOCAL_CS with a warning.
        var unparsable = RequestFor(g, [tiles.Compound], 1.0, "PROJCS[\"broken", "raw");
        // Broken WKT must not fail the run; the output falls back to LOCAL_CS with a 'cannot
        // interpret' warning.
        var (code2, stdout2, stderr2) = RunWorker(g, unparsable);
        Check(code2 == WorkerExitCodes.Success,
            $"unparsable DrawingWkt still succeeds as LOCAL_CS (got {code2}; {stderr2.Trim()})");
        if (code2 == WorkerExitCodes.Success)
        {
            var r = ParseResult(stdout2);
            Check(!r.GetProperty("UsesDrawingCrs").GetBoolean() &&
                  (r.GetProperty("Warning").GetString() ?? "").Contains("cannot interpret", StringComparison.Ordinal),
                "unparsable DrawingWkt -> warning");
        }
    }

    /// <summary>
    /// Runs a request expected to fail and checks the exit code, empty stdout, stderr mentioning
    /// the given text case-insensitively, and that no '.galdetor-terrain-*' workspace remains next
    /// to the output.
    /// </summary>
    private static void ExpectFailure(string label, Grid g, Dictionary<string, object?> request,
        int expectedCode, string stderrContains)
    {
        var (code, stdout, stderr) = RunWorker(g, request);
        Check(code == expectedCode, $"{label}: exit {expectedCode} (got {code})");
        Check(stdout.Trim().Length == 0, $"{label}: stdout empty");
        Check(stderr.Contains(stderrContains, StringComparison.OrdinalIgnoreCase),
            $"{label}: stderr mentions '{stderrContains}' ({stderr.Trim()})");
        string outPath = (string)(request.GetValueOrDefault("OutputPath") ?? "");
        // The workspace check applies only when the output path is absolute and its folder exists;
        // RunWorker creates that folder beforehand.
        if (outPath.Length > 0 && Path.IsPathFullyQualified(outPath) &&
            Directory.Exists(Path.GetDirectoryName(outPath)))
            Check(!Directory.EnumerateDirectories(Path.GetDirectoryName(outPath)!, ".galdetor-terrain-*").Any(),
                label + ": workspace cleaned up");
    }

    // ------------------------------------------------------------- process I/O

    private static (int Code, string Stdout, string Stderr) RunWorker(Grid g, Dictionary<string, object?> request)
    {
        // The output folder is created first, for absolute paths only, so the worker finds an
        // existing directory.
        if (request.TryGetValue("OutputPath", out var output) && output is string outputPath &&
            Path.IsPathFullyQualified(outputPath))
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // A unique request file per run next to the grid, so earlier requests stay on disk for
        // inspection with --keep.
        string requestPath = Path.Combine(g.Dir, $"request_{Guid.NewGuid():N}.json");
        // Dictionary keys serialise exactly as written, keeping property names PascalCase, and
        // null entries are written as JSON null.
        File.WriteAllText(requestPath, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
        return RunProcess(requestPath);
    }

    /// <summary>
    /// Starts this same executable with the request path as its only argument and returns exit
    /// code, stdout and stderr; after 10 minutes the process tree is killed and (-1, "", "timeout")
    /// returned.
    /// </summary>
    private static (int Code, string Stdout, string Stderr) RunProcess(string requestPath)
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath!)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        psi.ArgumentList.Add(requestPath);
        using var process = Process.Start(psi)!;
        // Both streams are read asynchronously before waiting, so a child filling one pipe cannot
        // block while the parent waits for it to exit.
        var outTask = process.StandardOutput.ReadToEndAsync();
        var errTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(600_000))
        {
            process.Kill(entireProcessTree: true);
            return (-1, "", "timeout");
        }
        // Once the process has exited, the read tasks finish as its streams close.
        return (process.ExitCode, outTask.Result, errTask.Result);
    }

    /// <summary>Parses the worker result and checks that all documented fields are present.</summary>
    private static JsonElement ParseResult(string stdout)
    {
        using var doc = JsonDocument.Parse(stdout);
        // Cloned so the element outlives the disposed JsonDocument.
        var root = doc.RootElement.Clone();
        // Missing fields count as failures but the element is still returned; a later GetProperty
        // on a missing field throws and ends in Run's catch.
        foreach (string field in new[] { "ValidPixels", "MaskedPixels", "Width", "Height", "UsesDrawingCrs", "Warning", "OutputWkt" })
            Check(root.TryGetProperty(field, out _), "result JSON has PascalCase property " + field);
        return root;
    }

    // ------------------------------------------------------------- helpers

    private static void Check(bool condition, string message)
    {
        // Each check increments _checks; passes are logged to stdout only.
        _checks++;
        if (condition)
            Log("  PASS " + message);
        else
        {
            Fail(message);
        }
    }

    /// <summary>
    /// Counts a failure and writes it to both stderr and stdout, so it appears in either stream's
    /// log.
    /// </summary>
    private static void Fail(string message)
    {
        _failures++;
        Console.Error.WriteLine("  FAIL " + message);
        Console.Out.WriteLine("  FAIL " + message);
    }

    private static void Log(string message) => Console.Out.WriteLine(message);

    /// <summary>Minimal classic-TIFF parser that verifies a GeoTIFF independently of GDAL.</summary>
    private sealed class ClassicTiffTags
    {
        /// <summary>
        /// Standard TIFF values: Compression 1 means none, SampleFormat 3 means IEEE floating
        /// point.
        /// </summary>
        public const int CompressionNone = 1;
        public const int SampleFormatIeee = 3;

        /// <summary>
        /// Defaults follow the TIFF specification for absent tags: no compression, unsigned integer
        /// samples, one sample per pixel.
        /// </summary>
        public int Compression = CompressionNone;
        public int BitsPerSample;
        public int SampleFormat = 1;
        public int SamplesPerPixel = 1;
        public bool HasStrips, HasTiles, HasTiePoint, HasPixelScale;
        public double TiePointX, TiePointY, ScaleX, ScaleY;
        public string GdalNoData = "";
        public bool IsClassicLittleEndian;

        /// <summary>
        /// Reads the whole file and walks only the first IFD; a file that is not classic
        /// little-endian TIFF returns with IsClassicLittleEndian false and every other field at its
        /// default.
        /// </summary>
        public static ClassicTiffTags Read(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // 'II' plus magic 42 identifies classic little-endian TIFF; BigTIFF (43) and
            // big-endian 'MM' files fail this test.
            var tags = new ClassicTiffTags
            {
                IsClassicLittleEndian = bytes.Length > 8 && bytes[0] == (byte)'I' && bytes[1] == (byte)'I' &&
                    BitConverter.ToUInt16(bytes, 2) == 42
            };
            if (!tags.IsClassicLittleEndian) return tags;

            // Bytes 4–7 hold the offset of the first IFD, which begins with a 2-byte entry count.
            uint ifdOffset = BitConverter.ToUInt32(bytes, 4);
            ushort count = BitConverter.ToUInt16(bytes, (int)ifdOffset);
            for (int i = 0; i < count; i++)
            {
                // Entries are 12 bytes: tag (2), type (2), count (4), then the value or an offset
                // (4).
                int entry = (int)ifdOffset + 2 + i * 12;
                ushort tag = BitConverter.ToUInt16(bytes, entry);
                ushort type = BitConverter.ToUInt16(bytes, entry + 2);
                uint itemCount = BitConverter.ToUInt32(bytes, entry + 4);
                int valuePos = entry + 8;
                int ScalarUInt(ushort t, uint n, int pos)
                {
                    // Type 3 is SHORT and read as 16 bits; every other type is read as a 32-bit
                    // LONG.
                    if (t == 3)
                        return BitConverter.ToUInt16(bytes, pos);
                    return (int)BitConverter.ToUInt32(bytes, pos);
                }
                double[] Doubles(ushort t, uint n, int pos)
                {
                    // Doubles take 8 bytes each and never fit in the 4-byte value field, so it
                    // holds an offset to the array.
                    int offset = (int)BitConverter.ToUInt32(bytes, pos);
                    var values = new double[n];
                    for (int index = 0; index < n; index++)
                        values[index] = BitConverter.ToDouble(bytes, offset + index * 8);
                    return values;
                }

                switch (tag)
                {
                    // TIFF tags 258 BitsPerSample, 259 Compression, 273 StripOffsets, 277
                    // SamplesPerPixel, 322/324 TileWidth/TileOffsets and 339 SampleFormat.
                    case 258: tags.BitsPerSample = ScalarUInt(type, itemCount, valuePos); break;
                    case 259: tags.Compression = ScalarUInt(type, itemCount, valuePos); break;
                    case 273: tags.HasStrips = true; break;
                    case 277: tags.SamplesPerPixel = ScalarUInt(type, itemCount, valuePos); break;
                    case 322 or 324: tags.HasTiles = true; break;
                    case 339: tags.SampleFormat = ScalarUInt(type, itemCount, valuePos); break;
                    case 33550: // ModelPixelScale
                        double[] scale = Doubles(type, itemCount, valuePos);
                        // Only the X and Y scale are kept.
                        tags.HasPixelScale = true; tags.ScaleX = scale[0]; tags.ScaleY = scale[1];
                        break;
                    case 33922: // ModelTiepoint
                        double[] tie = Doubles(type, itemCount, valuePos);
                        // The tiepoint is used only when it anchors raster point (0, 0); otherwise
                        // X/Y become NaN so every comparison with the origin fails.
                        bool rasterOrigin = tie[0] == 0.0 && tie[1] == 0.0;
                        tags.HasTiePoint = true;
                        tags.TiePointX = rasterOrigin ? tie[3] : double.NaN;
                        tags.TiePointY = rasterOrigin ? tie[4] : double.NaN;
                        break;
                    case 42113: // GDAL_NODATA
                        // ASCII values of up to 4 bytes sit inline, longer ones at an offset;
                        // '-9999' plus its terminator is 6 bytes, so it is read from the offset.
                        int offset = itemCount <= 4 ? valuePos : (int)BitConverter.ToUInt32(bytes, valuePos);
                        // Trailing NUL terminators are removed before comparison.
                        tags.GdalNoData = Encoding.ASCII.GetString(bytes, offset, (int)itemCount).TrimEnd('\0');
                        break;
                }
            }
            return tags;
        }
    }
}
