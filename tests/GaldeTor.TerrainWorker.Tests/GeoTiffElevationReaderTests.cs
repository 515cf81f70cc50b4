using System.Text;
using Civil3D_API_Rack_Placement.Services;
using Xunit;

namespace GaldeTor.TerrainWorker.Tests;

/// <summary>The reader as the Civil 3D plug-in calls it, on a 2x2 classic Float32 TIFF of 0, 10, 20, 30.</summary>
public class GeoTiffElevationReaderTests
{
    private static double SampleCentre(string gdalNoData, uint rowsPerStrip)
    {
        string path = Path.Combine(Path.GetTempPath(), "galdetor-reader-" + Guid.NewGuid().ToString("N") + ".tif");
        try
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                void Entry(ushort tag, ushort type, uint count, uint value)
                {
                    writer.Write(tag); writer.Write(type); writer.Write(count); writer.Write(value);
                }
                writer.Write("II"u8); writer.Write((ushort)42); writer.Write(8u);
                // Layout: header 8 bytes, IFD at 8, pixel scale at 146 (3 doubles, 24 bytes),
                // tiepoint at 170 (6 doubles, 48 bytes), strip at 218 (4 floats, 16 bytes).
                writer.Write((ushort)11); // the IFD ends at 8 + 2 + 11 * 12 + 4 = 146
                Entry(256, 3, 1, 2); Entry(257, 3, 1, 2); Entry(258, 3, 1, 32); Entry(259, 3, 1, 1);
                // BitsPerSample 32 with SampleFormat 3 makes the samples IEEE floats; the strip
                // offset 218 and byte count 16 must match the layout above.
                Entry(273, 4, 1, 218); Entry(278, 4, 1, rowsPerStrip); Entry(279, 4, 1, 16); Entry(339, 3, 1, 3);
                Entry(33550, 12, 3, 146); Entry(33922, 12, 6, 170);
                // The ASCII count includes the terminating NUL, and the value sits inline in four
                // bytes, so the string may hold at most three characters.
                writer.Write((ushort)42113); writer.Write((ushort)2); writer.Write((uint)gdalNoData.Length + 1);
                writer.Write(Encoding.ASCII.GetBytes(gdalNoData.PadRight(4, '\0')));
                // A next-IFD offset of zero ends the IFD chain.
                writer.Write(0u);
                // Scale 10 by 10 and pixel (0, 0) at (1000, 2000) place the image over x 1000 to
                // 1020 and y 1980 to 2000.
                foreach (double value in new double[] { 10, 10, 0, 0, 0, 0, 1000, 2000, 0 }) writer.Write(value);
                foreach (float value in new float[] { 0, 10, 20, 30 }) writer.Write(value);
            }
            using var reader = new GeoTiffElevationReader(path);
            // (1010, 1990) is the image centre, where all four pixels meet; the tests expect 15,
            // the mean of 0, 10, 20 and 30.
            return reader.TryGetElevation(1010, 1990, out double z) ? z : double.NaN;
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AnUnparsableGdalNoDataKeepsZeroElevationsValid() => Assert.Equal(15.0, SampleCentre("", 2));

    [Fact]
    public void RowsPerStripOfTwoToThe32MinusOneReadsTheWholeImageAsOneStrip() =>
        Assert.Equal(15.0, SampleCentre("-1", uint.MaxValue));
}
