using OSGeo.OSR;

namespace GaldeTor.TerrainWorker;

internal static class PortableDrawingCrs
{
    /// <summary>
    /// In metres, applied to the worse of the forward and inverse errors per sample.
    /// </summary>
    private const double DrawingCrsTolerance = 0.05;

    /// <summary>
    /// Resolves the authoritative plugin-read CRS definition, projected or geographic, during the
    /// same transaction that proves native intrinsic/layout compatibility.
    /// </summary>
    public static SpatialReference Resolve(string wkt, string? xml) =>
        CrsUtil.ReadWorldCrs(wkt);

    public static string Export(SpatialReference crs)
    {
        // No ExportToPWKT/WKT1 fallback: an unreadable retained drawing CRS may not degrade into a
        // different LOCAL_CS geometry during verification. Failure is the caller's hard error.
        crs.ExportToWkt(out string wkt2, new[] { "FORMAT=WKT2_2019" });
        return wkt2;
    }

    /// <summary>
    /// Independent native oracle: each sample is recorded as (lon, lat, x, y) and checked both
    /// forward and inverse. A drawing CRS with non-degenerate scale factor or meridian convergence
    /// can agree at some points and disagree by kilometres elsewhere; feature-wide minimum coverage
    /// defeats that.
    /// </summary>
    public static double VerifyNative(SpatialReference crs, double[][] samples)
    {
        // Requires 9 to 256 finite [lon, lat, x, y] rows with at least 9 distinct lon/lat pairs.
        // Latitude must be strictly inside ±90, where the longitude scaling is non-zero.
        if (samples is null || samples.Length < 9 || samples.Length > 256 ||
            samples.Any(p => p is null || p.Length != 4 || p.Any(v => !double.IsFinite(v)) ||
                Math.Abs(p[0]) > 180 || Math.Abs(p[1]) >= 90) ||
            samples.Select(p => (p[0], p[1])).Distinct().Count() < 9)
            throw new WorkerException(WorkerExitCodes.InvalidRequest, "Assigned CRS export requires independent native CRS samples across the project.");
        // Samples on a single meridian or parallel could not expose rotation or scale along the
        // other axis.
        if (samples.Max(p => p[0]) == samples.Min(p => p[0]) || samples.Max(p => p[1]) == samples.Min(p => p[1]))
            throw new WorkerException(WorkerExitCodes.InvalidRequest, "Native CRS checks must span both geographic axes.");
        using var wgs84 = CrsUtil.CreateWgs84();
        using var forward = CrsUtil.CreateStrictTransform(wgs84, crs);
        using var inverse = CrsUtil.CreateStrictTransform(crs, wgs84);
        double maxError = 0;
        foreach (var sample in samples)
        {
            var forwardPoint = new[] { sample[0], sample[1], 0.0 };
            forward.TransformPoint(forwardPoint);
            // Projected: CRS units times metres per unit. Geographic: the degree offset is
            // converted to metres.
            var error = crs.IsProjected() == 1
                ? Math.Sqrt(
                    Math.Pow(forwardPoint[0] - sample[2], 2) +
                    Math.Pow(forwardPoint[1] - sample[3], 2)) * crs.GetLinearUnits()
                : GeographicError(forwardPoint[0], forwardPoint[1], sample[2], sample[3]);
            // The inverse maps recorded (x, y) back to lon/lat, so an error in either direction
            // fails the sample.
            var inversePoint = new[] { sample[2], sample[3], 0.0 };
            inverse.TransformPoint(inversePoint);
            error = Math.Max(error, GeographicError(inversePoint[0], inversePoint[1], sample[0], sample[1]));
            if (!double.IsFinite(error))
                throw new WorkerException(WorkerExitCodes.UnsupportedSource, "Portable CRS produced invalid coordinates against Autodesk native checks.");
            maxError = Math.Max(maxError, error);
        }
        if (maxError > DrawingCrsTolerance)
            throw new WorkerException(WorkerExitCodes.UnsupportedSource, $"Portable CRS disagrees with Autodesk's assigned-CRS coordinates by {maxError:F4} m (limit {DrawingCrsTolerance} m). Existing terrain was not replaced.");
        return maxError;

        // Equirectangular approximation at 111320 m per degree, with longitude scaled by cos of
        // the reference latitude. At 60°, 0.0001° of longitude ≈ 5.57 m.
        static double GeographicError(double x, double y, double lon, double lat) =>
            Math.Sqrt(Math.Pow((x - lon) * Math.Cos(lat * Math.PI / 180), 2) +
                      Math.Pow(y - lat, 2)) * 111320;
    }
}
