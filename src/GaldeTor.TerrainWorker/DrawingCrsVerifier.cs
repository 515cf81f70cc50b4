/*
 * Tests a caller-supplied drawing CRS definition and returns a CrsDecision: either that CRS's WKT
 * for the raster, or a LOCAL_CS WKT plus a warning. Verify first parses the definition with
 * GDAL/OSR and drops any vertical part. It then requires a projected CRS with a positive, finite
 * linear unit. Next it pushes each geolocation sample's lon/lat through a strict WGS 84 transform
 * and measures how far each result lands from the sample's drawing X/Y. Every rejection, including
 * GDAL exceptions, becomes a LOCAL_CS decision rather than an error, with diagnostics written to
 * standard error.
 */
using OSGeo.OSR;

namespace GaldeTor.TerrainWorker;

/// <summary>
/// Result of Verify: UsesDrawingCrs is true only when OutputWkt is the drawing CRS, and
/// MaxDiscrepancyMetres is set once the sample comparison has run, on both acceptance and
/// over-tolerance rejection.
/// </summary>
internal sealed record CrsDecision(
    bool UsesDrawingCrs,
    string OutputWkt,
    string? Warning = null,
    double? MaxDiscrepancyMetres = null);

/// <summary>
/// Decides whether the drawing's own CRS can be emitted as the raster CRS. The candidate must be a
/// projected, non-ballpark CRS whose forward solve from native geographic samples reproduces the
/// project's own drawing coordinates within tolerance; otherwise the caller emits a LOCAL_CS and the
/// drawing geolocation remains the sole spatial truth (the documented degraded mode).
/// </summary>
internal static class DrawingCrsVerifier
{
    /// <summary>
    /// Appended to every warning so each degraded decision states the same consequence.
    /// </summary>
    private const string OutputConsequenceSentence =
        "Output is tagged LOCAL_CS; drawing XY remains correct and is georeferenced only through the native drawing geolocation (see provenance).";

    public static CrsDecision Verify(TerrainWarpRequest request, GeolocationScan geoloc)
    {
        // Built before any check because every rejecting return hands back this same LOCAL_CS WKT.
        string localWkt = CrsUtil.BuildLocalCsWkt(request.HorizontalUnitsScale);

        if (string.IsNullOrWhiteSpace(request.DrawingWkt))
        {
            return new CrsDecision(false, localWkt,
                "No DrawingWkt candidate was supplied. " + OutputConsequenceSentence, null);
        }

        SpatialReference? drawingCrs = null;
        try
        {
            // Starts empty and is filled by SetFromUserInput; the outer finally disposes it on
            // every return path, including the early ones inside the try.
            drawingCrs = new SpatialReference("");
            try
            {
                drawingCrs.SetFromUserInput(request.DrawingWkt);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Drawing CRS interpretation diagnostic: " + exception);
                return new CrsDecision(false, localWkt,
                    "GDAL/PROJ cannot interpret the drawing CRS definition. Full diagnostic details are in the import log. " +
                    OutputConsequenceSentence, null);
            }

            // A compound CRS carries a vertical part; stripping it lets the projected test and the
            // unit lookup apply to the horizontal CRS alone.
            if (drawingCrs.IsCompound() == 1)
            {
                drawingCrs.StripVertical();
            }

            if (drawingCrs.IsProjected() != 1)
            {
                return new CrsDecision(false, localWkt,
                    "The DrawingWkt candidate is not a projected CRS. " + OutputConsequenceSentence, null);
            }

            // Traditional GIS order makes the transform take longitude first and return easting
            // first, matching the (Longitude, Latitude, 0) input and the CadX/CadY comparison
            // below, whatever axis order the CRS authority defines.
            drawingCrs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
            double drawingUnit = drawingCrs.GetLinearUnits();
            if (drawingUnit <= 0 || !double.IsFinite(drawingUnit))
            {
                return new CrsDecision(false, localWkt,
                    "The DrawingWkt candidate has no usable linear unit. " + OutputConsequenceSentence, null);
            }

            // Forward strict WGS84 -> drawing-grid solve over native samples.
            double maxDiscrepancyMetres = 0.0;
            using (var wgs84 = CrsUtil.CreateWgs84())
            {
                // Declared outside the try so a creation failure can return early, while the using
                // below owns disposal once the transform exists.
                CoordinateTransformation forward;
                try
                {
                    forward = CrsUtil.CreateStrictTransform(wgs84, drawingCrs);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Drawing CRS transformation diagnostic: " + exception);
                    return new CrsDecision(false, localWkt,
                        "No strict (non-ballpark) PROJ transformation from WGS 84 to the drawing CRS is available. " +
                        "The terrain was sampled using Autodesk's native geographic mapping instead. Full diagnostic details are in the import log. " +
                        OutputConsequenceSentence, null);
                }

                using (forward)
                {
                    foreach (var sample in geoloc.Samples)
                    {
                        var point = new[] { sample.Longitude, sample.Latitude, 0.0d };
                        try
                        {
                            forward.TransformPoint(point);
                        }
                        catch (Exception exception)
                        {
                            // A partial PROJ failure degrades to LOCAL_CS instead of aborting the job:
                            // the drawing geolocation remains the spatial truth.
                            Console.Error.WriteLine("Drawing CRS sample transformation diagnostic: " + exception);
                            return new CrsDecision(false, localWkt,
                                "Verifying the drawing CRS against native geographic samples failed. Full diagnostic details are in the import log. " +
                                OutputConsequenceSentence, null);
                        }
                        if (!double.IsFinite(point[0]) || !double.IsFinite(point[1]))
                        {
                            return new CrsDecision(false, localWkt,
                                "Transforming native geolocation samples into the DrawingWkt candidate produced non-finite coordinates. " +
                                OutputConsequenceSentence, null);
                        }
                        // Euclidean distance in the CRS's own units, converted to metres by the
                        // linear unit; for example, a 10-unit miss in a CRS measured in
                        // international feet (0.3048) counts as 3.048 m.
                        double errorMetres = Math.Sqrt(
                            ((point[0] - sample.CadX) * (point[0] - sample.CadX)) +
                            ((point[1] - sample.CadY) * (point[1] - sample.CadY))) * drawingUnit;
                        maxDiscrepancyMetres = Math.Max(maxDiscrepancyMetres, errorMetres);
                    }
                }
            }

            // Only the worst sample decides, and a value exactly equal to the tolerance still
            // passes.
            if (maxDiscrepancyMetres > TerrainWarper.CrsToleranceMetres)
            {
                return new CrsDecision(false, localWkt,
                    $"The DrawingWkt candidate does not reproduce the drawing grid from the native geolocation " +
                    $"(max discrepancy {maxDiscrepancyMetres:0.###} m > {TerrainWarper.CrsToleranceMetres} m; the drawing is translated/rotated/scaled or uses other units relative to that CRS). " +
                    OutputConsequenceSentence,
                    maxDiscrepancyMetres);
            }

            string outputWkt;
            try
            {
                // The default export is tried first; if it throws, WKT2_2019 is requested
                // explicitly.
                drawingCrs.ExportToWkt(out outputWkt, null);
            }
            catch
            {
                drawingCrs.ExportToWkt(out outputWkt, new[] { "FORMAT=WKT2_2019" });
            }
            return new CrsDecision(true, outputWkt, null, maxDiscrepancyMetres);
        }
        finally
        {
            drawingCrs?.Dispose();
        }
    }
}
