/*
 * Loads a whole single-band elevation raster from an uncompressed classic TIFF/GeoTIFF into memory
 * and then answers point elevation queries by bilinear interpolation. The constructor reads the
 * byte order and the first IFD, collects the layout, georeferencing and no-data tags, and
 * validates them. It then decodes every pixel from either tiles or strips into one row-major float
 * grid. TryGetElevation converts world X/Y to fractional pixel positions using the origin and cell
 * sizes derived in the constructor. It treats NaN or values within 0.01 of NoDataValue as gaps.
 */
#nullable enable
using System;
using System.Globalization;
using System.IO;

namespace Civil3D_API_Rack_Placement.Services
{
    /// <summary>
    /// Minimal GeoTIFF reader for reading a single elevation band and georeferencing.
    /// Supports standard TIFF (not BigTIFF) with uncompressed data.
    /// </summary>
    public sealed class GeoTiffElevationReader : IDisposable
    {
        /// <summary>
        /// Row-major grid of Width*Height samples: index = row * Width + column. Pixels that could
        /// not be decoded hold NaN.
        /// </summary>
        private readonly float[] _data;

        public int Width { get; }
        public int Height { get; }

        /// <summary>X coordinate of the upper-left pixel corner.</summary>
        public double OriginX { get; }

        /// <summary>Y coordinate of the upper-left pixel corner.</summary>
        public double OriginY { get; }

        /// <summary>
        /// Taken from ModelPixelScale. Both are used as positive magnitudes: rows advance downward,
        /// so Y decreases as the row index grows (see TryGetElevation).
        /// </summary>
        public double CellSizeX { get; }
        public double CellSizeY { get; }

        /// <summary>
        /// Parsed from the GDAL_NODATA tag when it holds a number, otherwise -9999.0.
        /// </summary>
        public double NoDataValue { get; }

        /// <summary>
        /// The whole file is read here and the stream is closed before the constructor returns.
        /// </summary>
        public GeoTiffElevationReader(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Raster file not found", path);

            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var br = new BinaryReader(fs);

            // The first two bytes give the byte order: 0x4949 means little-endian and 0x4D4D means
            // big-endian.
            ushort order = br.ReadUInt16();
            bool le = order == 0x4949; // "II"
            if (!le && order != 0x4D4D) // "MM"
                throw new FormatException("Not a TIFF file");

            // The byte order is decided once. For big-endian files these readers reverse the bytes
            // before conversion, which assumes the host BitConverter is little-endian.
            Func<BinaryReader, ushort> ru16 = le ? (r => r.ReadUInt16()) : (r => { var b = r.ReadBytes(2); Array.Reverse(b); return BitConverter.ToUInt16(b, 0); });
            Func<BinaryReader, uint> ru32 = le ? (r => r.ReadUInt32()) : (r => { var b = r.ReadBytes(4); Array.Reverse(b); return BitConverter.ToUInt32(b, 0); });
            Func<BinaryReader, double> rf64 = le ? (r => r.ReadDouble()) : (r => { var b = r.ReadBytes(8); Array.Reverse(b); return BitConverter.ToDouble(b, 0); });

            // Classic TIFF has 42 here. BigTIFF uses a different value with 64-bit offsets that
            // this parser cannot follow.
            if (ru16(br) != 42)
                throw new FormatException("Not a standard TIFF (BigTIFF not supported)");

            // Only the first IFD (first image) is read. Any further sub-images or overviews are
            // ignored.
            uint ifdOffset = ru32(br);
            fs.Seek(ifdOffset, SeekOrigin.Begin);

            ushort entryCount = ru16(br);

            int imgWidth = 0, imgHeight = 0;
            ushort bitsPerSample = 0;
            // The defaults follow the TIFF specification when a tag is absent: SampleFormat 1
            // means unsigned integer and Compression 1 means none.
            ushort sampleFormat = 1;
            ushort compression = 1;
            uint[]? stripOffsets = null, stripByteCounts = null;
            uint rowsPerStrip = 0;
            uint[]? tileOffsets = null;
            int tileWidth = 0, tileHeight = 0;
            double[]? pixelScale = null, tiepoint = null;
            // NaN marks "no GDAL_NODATA tag parsed" so the fallback can be applied later.
            double noData = double.NaN;

            for (int i = 0; i < entryCount; i++)
            {
                ushort tag = ru16(br);
                ushort type = ru16(br);
                uint count = ru32(br);
                long valuePos = fs.Position;

                // These are standard TIFF/GeoTIFF tag numbers. 256/257 are width/height, 258 bits
                // per sample and 259 compression. 273/278/279 are the strip offsets, rows per
                // strip and byte counts. 322–325 are the tile width, height, offsets and byte
                // counts. 339 is sample format, and 33550/33922 are ModelPixelScale and
                // ModelTiepoint.
                switch (tag)
                {
                    case 256: imgWidth = (int)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 257: imgHeight = (int)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 258: bitsPerSample = (ushort)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 259: compression = (ushort)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 273: stripOffsets = ReadUIntArray(fs, br, type, count, ru16, ru32); break;
                    case 278: rowsPerStrip = ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 279: stripByteCounts = ReadUIntArray(fs, br, type, count, ru16, ru32); break;
                    case 322: tileWidth = (int)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 323: tileHeight = (int)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 324: tileOffsets = ReadUIntArray(fs, br, type, count, ru16, ru32); break;
                    // The tile byte counts are read but not kept. The tile read length is computed
                    // from tile size times bytes per sample instead.
                    case 325: ReadUIntArray(fs, br, type, count, ru16, ru32); break;
                    case 339: sampleFormat = (ushort)ReadUIntValue(fs, br, type, count, ru16, ru32); break;
                    case 33550: pixelScale = ReadDoubleArray(fs, br, type, count, ru32, rf64); break;
                    case 33922: tiepoint = ReadDoubleArray(fs, br, type, count, ru32, rf64); break;
                    case 42113: // GDAL_NODATA
                        var ndStr = ReadAsciiValue(fs, br, count, ru32);
                        // The ASCII value is NUL-terminated, so trailing NULs and spaces are
                        // stripped. The invariant culture makes '.' the decimal separator
                        // regardless of the machine locale.
                        if (ndStr != null && double.TryParse(ndStr.Trim().TrimEnd('\0'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedNoData))
                            noData = parsedNoData;
                        break;
                }

                // Re-synchronises to the next IFD entry, whatever the tag readers consumed.
                fs.Seek(valuePos + 4, SeekOrigin.Begin);
            }

            if (imgWidth <= 0 || imgHeight <= 0) throw new FormatException("Invalid image dimensions");
            if (compression != 1) throw new NotSupportedException($"Compressed TIFF not supported (compression={compression}). Please use an uncompressed GeoTIFF.");

            Width = imgWidth;
            Height = imgHeight;
            NoDataValue = double.IsNaN(noData) ? -9999.0 : noData;

            // A tiepoint is (I, J, K, X, Y, Z): raster position (I, J) sits at model (X, Y). The
            // origin is moved back to pixel (0,0). For example, a tiepoint at (10, 5) → (500020,
            // 6000000) with a 2 m scale gives OriginX = 500020 − 20 = 500000 and OriginY = 6000000
            // + 10 = 6000010.
            if (pixelScale != null && pixelScale.Length >= 2 && tiepoint != null && tiepoint.Length >= 6)
            {
                CellSizeX = pixelScale[0];
                CellSizeY = pixelScale[1];
                OriginX = tiepoint[3] - tiepoint[0] * CellSizeX;
                OriginY = tiepoint[4] + tiepoint[1] * CellSizeY;
            }
            else
            {
                throw new FormatException("Missing geo-referencing tags (ModelTiepointTag / ModelPixelScaleTag)");
            }

            // This is integer division, so a bit depth that is not a multiple of 8 is truncated.
            // DecodePixel only recognises 16, 32 and 64 bits.
            int bytesPerSample = bitsPerSample / 8;
            long pixelCount = (long)imgWidth * imgHeight;
            // Rejects headers claiming more pixel data than the file could hold before allocating.
            // For example, 1000×1000 at 32 bits needs 4,000,000 bytes, so a smaller file fails
            // here.
            if (pixelCount > Array.MaxLength || (pixelCount * bitsPerSample + 7) / 8 > fs.Length)
                throw new FormatException("Image dimensions exceed the raster data contained in the file");
            _data = new float[pixelCount];

            if (tileOffsets != null && tileOffsets.Length > 0 && tileWidth > 0 && tileHeight > 0)
            {
                // Tile format
                int tilesAcross = (int)(((long)imgWidth + tileWidth - 1) / tileWidth);

                for (int tileIdx = 0; tileIdx < tileOffsets.Length; tileIdx++)
                {
                    // Tiles are stored row by row, left to right, so the tile index splits into a
                    // column and a row of tiles.
                    int tx = tileIdx % tilesAcross;
                    int ty = tileIdx / tilesAcross;
                    // Any offsets beyond the last tile row that covers the image are ignored.
                    if ((long)ty * tileHeight >= imgHeight) break;

                    long tilePixels = (long)tileWidth * tileHeight;
                    // ReadBlock may return fewer bytes than requested near the end of the file.
                    // DecodePixel then yields NaN for samples past the buffer.
                    byte[] tileBuf = ReadBlock(fs, br, tileOffsets[tileIdx], tilePixels * bytesPerSample);

                    // Edge tiles are padded beyond the image. The gy/gx checks below clip that
                    // padding so only real pixels are copied.
                    for (int py = 0; py < tileHeight; py++)
                    {
                        int gy = ty * tileHeight + py;
                        if (gy >= imgHeight) break;
                        for (int px = 0; px < tileWidth; px++)
                        {
                            int gx = tx * tileWidth + px;
                            if (gx >= imgWidth) break;
                            int srcOffset = (py * tileWidth + px) * bytesPerSample;
                            _data[gy * imgWidth + gx] = DecodePixel(tileBuf, srcOffset, bitsPerSample, sampleFormat, le);
                        }
                    }
                }
            }
            else if (stripOffsets != null && stripOffsets.Length > 0)
            {
                // Strip format
                if (rowsPerStrip == 0) rowsPerStrip = (uint)imgHeight;
                int row = 0;
                for (int s = 0; s < stripOffsets.Length && row < imgHeight; s++)
                {
                    // The StripByteCounts entry is preferred. Without one, the size is computed as
                    // rowsPerStrip full rows of samples.
                    long bytesInStrip = stripByteCounts != null && s < stripByteCounts.Length
                        ? stripByteCounts[s]
                        : (long)rowsPerStrip * imgWidth * bytesPerSample;
                    byte[] buf = ReadBlock(fs, br, stripOffsets[s], bytesInStrip);

                    // The last strip may be shorter. For example, a height of 100 with 16 rows per
                    // strip gives 7 strips, and the last holds 100 − 96 = 4 rows.
                    int rowsInStrip = (int)Math.Min(rowsPerStrip, (uint)(imgHeight - row));
                    for (int ry = 0; ry < rowsInStrip; ry++)
                    {
                        for (int cx = 0; cx < imgWidth; cx++)
                        {
                            int srcOffset = (ry * imgWidth + cx) * bytesPerSample;
                            // A strip shorter than its rows leaves the uncovered samples as NaN,
                            // which later counts as no data.
                            if (srcOffset + bytesPerSample <= buf.Length)
                                _data[(row + ry) * imgWidth + cx] = DecodePixel(buf, srcOffset, bitsPerSample, sampleFormat, le);
                            else
                                _data[(row + ry) * imgWidth + cx] = float.NaN;
                        }
                    }
                    // This running row count stops the loop once the image height is filled, even
                    // if more strip offsets remain.
                    row += rowsInStrip;
                }
            }
            else
            {
                throw new FormatException("No strip or tile offsets found in TIFF");
            }
        }

        /// <summary>
        /// Sample elevation at world coordinate. Uses bilinear interpolation.
        /// </summary>
        public bool TryGetElevation(double worldX, double worldY, out double z)
        {
            z = double.NaN;
            // Pixel values are taken to sit at cell centres, hence the −0.5. For example, with
            // OriginX 1000 and cell size 2, worldX 1003 gives colF = 1.5 − 0.5 = 1.0, exactly the
            // centre of column 1.
            double colF = (worldX - OriginX) / CellSizeX - 0.5;
            double rowF = (OriginY - worldY) / CellSizeY - 0.5;
            int c0 = (int)Math.Floor(colF);
            int r0 = (int)Math.Floor(rowF);
            int c1 = c0 + 1;
            int r1 = r0 + 1;
            // All four surrounding centres must exist. Points within half a cell of the raster
            // edge therefore return false rather than extrapolating.
            if (c0 < 0 || r0 < 0 || c1 >= Width || r1 >= Height) return false;

            float v00 = _data[r0 * Width + c0];
            float v10 = _data[r0 * Width + c1];
            float v01 = _data[r1 * Width + c0];
            float v11 = _data[r1 * Width + c1];

            // A single gap among the four neighbours makes the whole sample fail instead of
            // returning a partly weighted value.
            if (IsNoData(v00) || IsNoData(v10) || IsNoData(v01) || IsNoData(v11)) return false;

            double fx = colF - c0;
            double fy = rowF - r0;
            // The four weights sum to 1. For example, fx = 0.25 and fy = 0 gives 0.75·v00 +
            // 0.25·v10.
            z = v00 * (1 - fx) * (1 - fy) + v10 * fx * (1 - fy) + v01 * (1 - fx) * fy + v11 * fx * fy;
            return true;
        }

        /// <summary>
        /// The 0.01 tolerance absorbs the float rounding of stored no-data values such as -9999.
        /// </summary>
        private bool IsNoData(float v) => float.IsNaN(v) || Math.Abs(v - NoDataValue) < 0.01;

        /// <summary>
        /// Nothing needs releasing: the data is a managed array and the stream is closed at the end
        /// of the constructor.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Returns at most the bytes that remain after offset and no more than int.MaxValue. An
        /// offset at or beyond the end, or a negative length, yields an empty array.
        /// </summary>
        private static byte[] ReadBlock(FileStream fs, BinaryReader br, long offset, long length)
        {
            fs.Seek(offset, SeekOrigin.Begin);
            long available = Math.Max(0, fs.Length - offset);
            return br.ReadBytes((int)Math.Min(Math.Max(0, length), Math.Min(available, int.MaxValue)));
        }

        /// <summary>
        /// SHORT (type 3) entries are read as one 16-bit value from the start of the value field.
        /// Every other type is read as 32 bits.
        /// </summary>
        private static uint ReadUIntValue(FileStream fs, BinaryReader br, ushort type, uint count,
            Func<BinaryReader, ushort> ru16, Func<BinaryReader, uint> ru32)
        {
            if (type == 3 && count == 1) return ru16(br);
            if (type == 4 && count == 1) return ru32(br);
            if (type == 3 && count > 1) return ru16(br);
            return ru32(br);
        }

        /// <summary>
        /// Values totalling at most 4 bytes sit inline in the entry; larger ones are reached via
        /// the stored offset. For example, 2 SHORTs (4 bytes) are inline, while 3 SHORTs (6 bytes)
        /// are read from the offset. The size check against the file length stops huge counts
        /// before allocation.
        /// </summary>
        private static uint[] ReadUIntArray(FileStream fs, BinaryReader br, ushort type, uint count,
            Func<BinaryReader, ushort> ru16, Func<BinaryReader, uint> ru32)
        {
            int elemSize = type == 3 ? 2 : 4;
            if ((long)count * elemSize > fs.Length)
                throw new FormatException("TIFF tag data exceeds file size");
            if ((long)count * elemSize > 4)
            {
                uint dataOffset = ru32(br);
                fs.Seek(dataOffset, SeekOrigin.Begin);
            }
            else if (count == 1)
            {
                uint val = type == 3 ? ru16(br) : ru32(br);
                return new uint[] { val };
            }
            var arr = new uint[count];
            for (uint i = 0; i < count; i++)
                arr[i] = type == 3 ? ru16(br) : ru32(br);
            return arr;
        }

        /// <summary>
        /// Each double is 8 bytes, so any non-zero count is read from the offset in the value
        /// field. A count of 0 returns an empty array.
        /// </summary>
        private static double[] ReadDoubleArray(FileStream fs, BinaryReader br, ushort type, uint count,
            Func<BinaryReader, uint> ru32, Func<BinaryReader, double> rf64)
        {
            if ((long)count * 8 > fs.Length)
                throw new FormatException("TIFF tag data exceeds file size");
            if ((long)count * 8 > 4)
            {
                uint dataOffset = ru32(br);
                fs.Seek(dataOffset, SeekOrigin.Begin);
            }
            var arr = new double[count];
            for (uint i = 0; i < count; i++)
                arr[i] = rf64(br);
            return arr;
        }

        /// <summary>
        /// Up to 4 characters are stored inline, longer strings at the offset. At most 256 bytes
        /// are decoded as ASCII.
        /// </summary>
        private static string? ReadAsciiValue(FileStream fs, BinaryReader br, uint count, Func<BinaryReader, uint> ru32)
        {
            if (count > 4)
            {
                uint offset = ru32(br);
                fs.Seek(offset, SeekOrigin.Begin);
            }
            var bytes = br.ReadBytes((int)Math.Min(count, 256));
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Decodes 32-bit IEEE float, 32-bit signed int, 64-bit float (narrowed to float), and
        /// 16-bit signed or unsigned samples. Any other bit depth or format combination, such as
        /// 8-bit or unsigned 32-bit, returns NaN.
        /// </summary>
        private static float DecodePixel(byte[] buf, int offset, ushort bitsPerSample, ushort sampleFormat, bool le)
        {
            // Out-of-range offsets give NaN instead of an exception, which lets truncated tiles
            // and strips degrade to no data.
            if (offset < 0 || offset + bitsPerSample / 8 > buf.Length) return float.NaN;
            switch (bitsPerSample)
            {
                case 32:
                    if (sampleFormat == 3) // IEEE float
                    {
                        if (!le) { byte[] tmp = new byte[4]; Array.Copy(buf, offset, tmp, 0, 4); Array.Reverse(tmp); return BitConverter.ToSingle(tmp, 0); }
                        return BitConverter.ToSingle(buf, offset);
                    }
                    if (sampleFormat == 2) // signed int
                    {
                        if (!le) { byte[] tmp = new byte[4]; Array.Copy(buf, offset, tmp, 0, 4); Array.Reverse(tmp); return BitConverter.ToInt32(tmp, 0); }
                        return BitConverter.ToInt32(buf, offset);
                    }
                    break;
                case 64:
                    if (sampleFormat == 3)
                    {
                        if (!le) { byte[] tmp = new byte[8]; Array.Copy(buf, offset, tmp, 0, 8); Array.Reverse(tmp); return (float)BitConverter.ToDouble(tmp, 0); }
                        return (float)BitConverter.ToDouble(buf, offset);
                    }
                    break;
                case 16:
                    if (sampleFormat == 2) // signed 16-bit
                    {
                        if (!le) { byte[] tmp = new byte[2]; Array.Copy(buf, offset, tmp, 0, 2); Array.Reverse(tmp); return BitConverter.ToInt16(tmp, 0); }
                        return BitConverter.ToInt16(buf, offset);
                    }
                    if (sampleFormat == 1) // unsigned 16-bit
                    {
                        if (!le) { byte[] tmp = new byte[2]; Array.Copy(buf, offset, tmp, 0, 2); Array.Reverse(tmp); return BitConverter.ToUInt16(tmp, 0); }
                        return BitConverter.ToUInt16(buf, offset);
                    }
                    break;
            }
            return float.NaN;
        }
    }
}
