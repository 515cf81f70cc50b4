namespace GaldeTor.TerrainWorker;

/// <summary>
/// Column/Row are raster indices; CadX/CadY are the drawing coordinates of that pixel's centre.
/// </summary>
internal sealed record GeolocSample(int Column, int Row, double Longitude, double Latitude, double CadX, double CadY);

internal sealed class GeolocationScan
{
    /// <summary>
    /// Infinite seeds let the first pixel set both bounds; with zero pixels they stay infinite.
    /// </summary>
    public double MinLon { get; private set; } = double.PositiveInfinity;
    public double MaxLon { get; private set; } = double.NegativeInfinity;
    public double MinLat { get; private set; } = double.PositiveInfinity;
    public double MaxLat { get; private set; } = double.NegativeInfinity;
    public List<GeolocSample> Samples { get; } = new();

    /// <summary>
    /// Validates the Longitude/Latitude pair (finite, WGS84 bounds) while streaming in block chunks,
    /// computes footprint bounds and picks a layout-independent lattice of native samples (5x5 over
    /// the raster). The lattice is picked BEFORE reading, so this scan retains nothing but the result.
    /// </summary>
    public static GeolocationScan Scan(TerrainWarpRequest request)
    {
        int width = request.Width;
        int height = request.Height;
        var scan = new GeolocationScan();
        var latticeColumns = Lattice(width);
        var latticeRows = Lattice(height);

        // 65536 × 8 bytes = 524288 bytes per buffer, so memory stays fixed regardless of raster
        // size.
        const int probeValues = 65536; // Longitude/Latitude values held at once (512 KB each way)
        var longitudeBuffer = new byte[probeValues * sizeof(double)];
        var latitudeBuffer = new byte[probeValues * sizeof(double)];
        using var longitudeStream = new FileStream(
            request.LongitudePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var latitudeStream = new FileStream(
            request.LatitudePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);

        long total = request.PixelCount;
        for (long value = 0; value < total;)
        {
            int count = (int)Math.Min(probeValues, total - value);
            // Both files must hold at least PixelCount doubles in machine byte order; a short file
            // throws EndOfStreamException.
            longitudeStream.ReadExactly(longitudeBuffer, 0, count * sizeof(double));
            latitudeStream.ReadExactly(latitudeBuffer, 0, count * sizeof(double));
            for (int index = 0; index < count; index++)
            {
                double lon = BitConverter.ToDouble(longitudeBuffer, index * sizeof(double));
                double lat = BitConverter.ToDouble(latitudeBuffer, index * sizeof(double));
                long pixel = value + index;
                if (!double.IsFinite(lon) || !double.IsFinite(lat) || lon < -180 || lon > 180 ||
                    lat < -90 || lat > 90)
                {
                    // Pixel indices are row-major: col = pixel % width, row = pixel / width.
                    throw new WorkerException(WorkerExitCodes.InvalidRequest,
                        $"Invalid request: geolocation at pixel (col {pixel % width}, row {pixel / width}) is not a finite WGS84 lon/lat ({lon}, {lat}).");
                }
                scan.MinLon = Math.Min(scan.MinLon, lon);
                scan.MaxLon = Math.Max(scan.MaxLon, lon);
                scan.MinLat = Math.Min(scan.MinLat, lat);
                scan.MaxLat = Math.Max(scan.MaxLat, lat);
                int column = (int)(pixel % width);
                int row = (int)(pixel / width);
                // At most 5 × 5 = 25 samples; small rasters give fewer because lattice indices
                // collapse.
                if (latticeColumns.Contains(column) && latticeRows.Contains(row))
                {
                    // Pixel centre with Y decreasing down the rows. For example, OriginX 1000,
                    // CellSizeX 2, column 3 gives 1000 + 3.5 × 2 = 1007.
                    scan.Samples.Add(new GeolocSample(
                        column, row, lon, lat,
                        request.OriginX + ((column + 0.5d) * request.CellSizeX),
                        request.OriginY - ((row + 0.5d) * request.CellSizeY)));
                }
            }
            value += count;
        }

        // A field crossing the antimeridian cannot be reduced to a projected footprint.
        if (scan.MaxLon - scan.MinLon > 180)
        {
            throw new WorkerException(WorkerExitCodes.InvalidRequest,
                "Invalid request: geolocation arrays cross the antimeridian, which is not supported.");
        }
        return scan;
    }

    // Layout-independent lattice: a fixed number of evenly spaced native indices per axis, the same
    // regardless of how many pixels the raster has.
    private static HashSet<int> Lattice(int size)
    {
        var picked = new HashSet<int>();
        const int perAxis = 5;
        for (int index = 0; index <= perAxis - 1; index++)
        {
            // Endpoints are always included. Size 101 gives {0, 25, 50, 75, 100}; size 3 gives {0,
            // 1, 2}, because Math.Round rounds 0.5 to 0 and 1.5 to 2.
            picked.Add((int)Math.Round((size - 1) * index / (double)(perAxis - 1)));
        }
        return picked;
    }
}
