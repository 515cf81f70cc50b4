/*
 * Opens a raster with GDAL, checks its size, CRS and geotransform, and traces its pixel-edge
 * outline into WGS84 longitude/latitude. If the CRS is local and carries the
 * GALDETOR_GEOREFERENCING metadata item, the outline stays in native coordinates instead. It also
 * maps three pixel samples for resolution, optionally compares the raster CRS with a drawing CRS,
 * and reads the elevation unit of band 1. Read is the only entry point and initialises the GDAL
 * runtime before any GDAL call.
 */
using OSGeo.GDAL;
using OSGeo.OSR;

namespace GaldeTor.TerrainWorker;

internal sealed record RasterFootprintResult(
    string OutputWkt,
    bool DrawingCoordinates,
    double[][] Boundary,
    double[][] PixelSamples,
    bool? SameDrawingCrs,
    string ElevationUnit,
    double? ElevationUnitsToMetres,
    bool IsWgs84ProjectRaster);

internal static class RasterFootprint
{
    /// <summary>
    /// 64 points per edge gives 256 boundary points. Each edge starts at its own corner and stops
    /// one step short of the next, so every corner appears once and the ring is left open.
    /// </summary>
    internal const int SegmentsPerEdge = 64;

    public static RasterFootprintResult Read(string path, string? drawingWkt = null)
    {
        GdalRuntime.Initialize(null);
        using var ds = Gdal.Open(path, Access.GA_ReadOnly);
        if (ds is null || ds.RasterXSize < 1 || ds.RasterYSize < 1 || ds.RasterCount < 1)
            throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                "The raster has no usable extent.");
        using var sourceCrs = ds.GetSpatialRef()
            ?? throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                "The raster has no CRS. Assign its correct CRS before loading it.");
        // A compound source CRS is reduced to its horizontal part.
        // The target is horizontal geographic WGS84.
        if (sourceCrs.IsCompound() == 1) sourceCrs.StripVertical();
        // Traditional GIS order puts longitude or easting in index 0, which the range check below
        // relies on.
        sourceCrs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
        sourceCrs.ExportToWkt(out string outputWkt, null);
        var isLocalCrs = sourceCrs.IsLocal() == 1;
        // A local CRS is accepted only with the metadata item. No transform is built for it, so
        // its points stay in source units.
        if (isLocalCrs && ds.GetMetadataItem("GALDETOR_GEOREFERENCING", "") is null)
            throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                "The raster uses an unidentified local CRS. Its extent cannot be positioned in the drawing without a geographic mapping.");
        var g = new double[6];
        ds.GetGeoTransform(g);
        // A near-zero determinant means pixels collapse onto a line. For example, g[1]=10,
        // g[5]=-10 and zero rotation give -100, which passes.
        if (g.Any(v => !double.IsFinite(v)) ||
            Math.Abs(g[1] * g[5] - g[2] * g[4]) < double.Epsilon)
            throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                "The raster has an invalid geotransform.");
        using var wgs84 = CrsUtil.CreateWgs84();
        // With a null transform, TransformPoint is skipped and coordinates are left untouched.
        using var transform = isLocalCrs ? null : CrsUtil.CreateStrictTransform(sourceCrs, wgs84);
        var points = new double[SegmentsPerEdge * 4][];
        for (var edge = 0; edge < 4; edge++)
        {
            for (var i = 0; i < SegmentsPerEdge; i++)
            {
                // Fractions run 0 to 63/64. For example, i=32 on edge 0 gives px = half the width,
                // py = 0. Edges go top, right, bottom, left, clockwise in pixel space.
                double fraction = i / (double)SegmentsPerEdge;
                (double px, double py) = edge switch
                {
                    0 => (fraction * ds.RasterXSize, 0.0),
                    1 => (ds.RasterXSize, fraction * ds.RasterYSize),
                    2 => ((1 - fraction) * ds.RasterXSize, ds.RasterYSize),
                    _ => (0.0, (1 - fraction) * ds.RasterYSize)
                };
                double[] p = [g[0] + px * g[1] + py * g[2], g[3] + px * g[4] + py * g[5], 0];
                transform?.TransformPoint(p);
                // Longitude exactly ±180 passes, but latitude ±90 is rejected.
                if (!double.IsFinite(p[0]) || !double.IsFinite(p[1]) ||
                    (!isLocalCrs && (Math.Abs(p[0]) > 180 || Math.Abs(p[1]) >= 90)))
                    throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                        "The raster boundary could not be transformed to valid geographic coordinates.");
                points[edge * SegmentsPerEdge + i] = [p[0], p[1]];
            }
        }

        // Keep the horizontal point samples in WGS84 degrees.
        // Sample the centre and one pixel step along each axis.
        var samples = new double[3][];
        for (int sample = 0; sample < samples.Length; sample++)
        {
            // Sample 0 is the centre, sample 1 is one column right and sample 2 is one row down.
            // Their differences give the pixel size in degrees.
            double col = ds.RasterXSize / 2.0 + (sample == 1 ? 1 : 0);
            double row = ds.RasterYSize / 2.0 + (sample == 2 ? 1 : 0);
            double[] site = [g[0] + col * g[1] + row * g[2], g[3] + col * g[4] + row * g[5], 0];
            transform?.TransformPoint(site);
            if (!double.IsFinite(site[0]) || !double.IsFinite(site[1]))
                throw new WorkerException(WorkerExitCodes.UnsupportedSource,
                    "The raster pixel resolution cannot be mapped geographically.");
            samples[sample] = [site[0], site[1]];
        }
        // This stays null for a local CRS, a missing drawing WKT, or a comparison that raised an
        // ApplicationException.
        bool? sameDrawingCrs = null;
        if (!isLocalCrs && !string.IsNullOrWhiteSpace(drawingWkt))
        {
            try
            {
                using var drawingCrs = new SpatialReference("");
                if (drawingCrs.SetFromUserInput(drawingWkt) != 0 ||
                    (drawingCrs.IsProjected() != 1 && drawingCrs.IsGeographic() != 1))
                    throw new ApplicationException("The assigned drawing CRS has no usable portable definition.");
                if (drawingCrs.IsCompound() == 1) drawingCrs.StripVertical();
                drawingCrs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                // EQUIVALENT lets differently written but matching definitions compare equal, and
                // axis mapping is ignored.
                sameDrawingCrs = sourceCrs.IsSame(drawingCrs,
                    new[] { "CRITERION=EQUIVALENT", "IGNORE_DATA_AXIS_TO_SRS_AXIS_MAPPING=YES" }) == 1;
            }
            catch (ApplicationException diagnostic)
            {
                // The failure only goes to stderr, and Read still returns with sameDrawingCrs left
                // null.
                Console.Error.WriteLine(
                    "Drawing CRS comparison unavailable; raster placement uses native Autodesk geographic mapping: " +
                    diagnostic.Message);
            }
        }
        using var band = ds.GetRasterBand(1);
        // A null unit becomes an empty string before it is converted to a metres factor.
        string elevationUnit = band.GetUnitType() ?? "";
        // All four conditions must hold. The source must be non-local, be marked WGS84, name the
        // terrain worker and be WGS84 geographic.
        bool isWgs84ProjectRaster = !isLocalCrs &&
            ds.GetMetadataItem("GALDETOR_COORDINATE_SPACE", "") == "WGS84" &&
            !string.IsNullOrWhiteSpace(ds.GetMetadataItem("GALDETOR_TERRAIN_WORKER", "")) &&
            CrsUtil.IsWgs84Geographic(sourceCrs, out _);
        return new RasterFootprintResult(outputWkt, isLocalCrs, points, samples, sameDrawingCrs,
            elevationUnit, CrsUtil.ElevationUnitsToMetres(elevationUnit), isWgs84ProjectRaster);
    }
}
