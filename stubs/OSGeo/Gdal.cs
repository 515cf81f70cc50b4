// Stand-in for the GDAL C# bindings' OSGeo.GDAL namespace (not GDAL's own code): only the members
// this project calls, each forwarding by P/Invoke to Debian's libgdal.so.32 C API (gdal.h,
// gdal_utils.h, cpl_conv.h). After UseExceptions() a call that leaves a CE_Failure/CE_Fatal error
// throws ApplicationException with GDAL's message. Disposing a Dataset closes it.
using System.Runtime.InteropServices;
using OSGeo.OSR;

namespace OSGeo.GDAL;

/// <summary>
/// Only read-only access is declared in this stub, whereas the bindings' Access enum also has
/// GA_Update.
/// </summary>
public enum Access { GA_ReadOnly = 0 }

/// <summary>
/// Only Float32 is declared in this stub; the bindings' DataType enum lists every GDAL pixel type.
/// </summary>
public enum DataType { GDT_Float32 = 6 }

public static class Gdal
{
    public delegate int GDALProgressFuncDelegate(double complete, IntPtr message, IntPtr data);

    internal static bool Exceptions;

    [DllImport(Native.Lib)] private static extern void GDALAllRegister();
    [DllImport(Native.Lib)] private static extern IntPtr GDALGetDriverByName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Native.Lib)] private static extern IntPtr GDALOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int access);
    [DllImport(Native.Lib)] private static extern void CPLSetConfigOption([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string? value);
    [DllImport(Native.Lib)] private static extern IntPtr GDALVersionInfo([MarshalAs(UnmanagedType.LPUTF8Str)] string request);
    [DllImport(Native.Lib)] private static extern void GDALWarpAppOptionsSetProgress(IntPtr options, IntPtr progress, IntPtr data);
    [DllImport(Native.Lib)] private static extern IntPtr GDALWarp(IntPtr dest, IntPtr destDataset, int count, IntPtr[] sources, IntPtr options, out int usageError);
    [DllImport(Native.Lib)] private static extern void GDALBuildVRTOptionsSetProgress(IntPtr options, IntPtr progress, IntPtr data);
    [DllImport(Native.Lib)] private static extern IntPtr GDALBuildVRT([MarshalAs(UnmanagedType.LPUTF8Str)] string dest, int count, IntPtr[] sources, IntPtr names, IntPtr options, out int usageError);

    public static void UseExceptions() => Exceptions = true;

    public static void AllRegister() => GDALAllRegister();

    public static void SetConfigOption(string key, string? value) => CPLSetConfigOption(key, value);

    public static string VersionInfo(string request) => Native.Utf8(GDALVersionInfo(request)) ?? "";

    public static string GetLastErrorMsg() => Native.LastErrorMessage();

    public static Driver GetDriverByName(string name) =>
        new(Native.Handle(Exceptions, () => GDALGetDriverByName(name), "GDALGetDriverByName " + name));

    public static Dataset Open(string path, Access access)
    {
        IntPtr handle = Native.Handle(Exceptions, () => GDALOpen(path, (int)access), "GDALOpen " + path);
        return handle == IntPtr.Zero ? null! : new Dataset(handle);
    }

    /// <summary>Warps the sources into an existing destination; 1 on success, 0 on failure.</summary>
    public static int Warp(Dataset destination, Dataset[] sources, GDALWarpAppOptions options,
        GDALProgressFuncDelegate? callback, object? callbackData)
    {
        // callbackData is ignored, so the progress function always receives a null data pointer,
        // unlike the bindings, which pass the callback data through to the callback.
        GDALWarpAppOptionsSetProgress(options.Handle, Progress(callback), IntPtr.Zero);
        IntPtr result = Native.Call(Exceptions, () => GDALWarp(IntPtr.Zero, destination.Handle,
            sources.Length, sources.Select(s => s.Handle).ToArray(), options.Handle, out _));
        GC.KeepAlive(callback);
        return result == IntPtr.Zero ? 0 : 1;
    }

    public static Dataset BuildVRT(string destination, Dataset[] sources, GDALBuildVRTOptions options,
        GDALProgressFuncDelegate? callback, object? callbackData)
    {
        // As in Warp, callbackData is ignored and the progress function receives a null data
        // pointer.
        GDALBuildVRTOptionsSetProgress(options.Handle, Progress(callback), IntPtr.Zero);
        IntPtr handle = Native.Handle(Exceptions, () => GDALBuildVRT(destination, sources.Length,
            sources.Select(s => s.Handle).ToArray(), IntPtr.Zero, options.Handle, out _), "GDALBuildVRT");
        GC.KeepAlive(callback);
        return handle == IntPtr.Zero ? null! : new Dataset(handle);
    }

    private static IntPtr Progress(GDALProgressFuncDelegate? callback) =>
        callback is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(callback);
}

public sealed class Driver : IDisposable
{
    [DllImport(Native.Lib)] private static extern IntPtr GDALCreate(IntPtr driver, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int width, int height, int bands, int type, IntPtr options);

    private readonly IntPtr _handle;
    internal Driver(IntPtr handle) => _handle = handle;

    public Dataset Create(string name, int width, int height, int bands, DataType type, string[]? options)
    {
        using var list = new StringList(options);
        IntPtr handle = Native.Handle(Gdal.Exceptions,
            () => GDALCreate(_handle, name, width, height, bands, (int)type, list.Pointer), "GDALCreate " + name);
        return handle == IntPtr.Zero ? null! : new Dataset(handle);
    }

    /// <summary>Drivers belong to GDAL's driver manager: nothing to release.</summary>
    public void Dispose() { }
}

public sealed class Dataset : IDisposable
{
    [DllImport(Native.Lib)] private static extern void GDALClose(IntPtr dataset);
    [DllImport(Native.Lib)] private static extern int GDALGetRasterCount(IntPtr dataset);
    [DllImport(Native.Lib)] private static extern int GDALGetRasterXSize(IntPtr dataset);
    [DllImport(Native.Lib)] private static extern int GDALGetRasterYSize(IntPtr dataset);
    [DllImport(Native.Lib)] private static extern IntPtr GDALGetRasterBand(IntPtr dataset, int band);
    [DllImport(Native.Lib)] private static extern IntPtr GDALGetSpatialRef(IntPtr dataset);
    [DllImport(Native.Lib)] private static extern int GDALSetSpatialRef(IntPtr dataset, IntPtr srs);
    [DllImport(Native.Lib)] private static extern IntPtr OSRClone(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int GDALSetProjection(IntPtr dataset, [MarshalAs(UnmanagedType.LPUTF8Str)] string wkt);
    [DllImport(Native.Lib)] private static extern IntPtr GDALGetProjectionRef(IntPtr dataset);
    [DllImport(Native.Lib)] private static extern int GDALSetGeoTransform(IntPtr dataset, double[] transform);
    [DllImport(Native.Lib)] private static extern int GDALGetGeoTransform(IntPtr dataset, [Out] double[] transform);
    [DllImport(Native.Lib)] private static extern int GDALSetMetadata(IntPtr dataset, IntPtr list, [MarshalAs(UnmanagedType.LPUTF8Str)] string domain);
    [DllImport(Native.Lib)] private static extern IntPtr GDALGetMetadata(IntPtr dataset, [MarshalAs(UnmanagedType.LPUTF8Str)] string domain);
    [DllImport(Native.Lib)] private static extern IntPtr GDALGetMetadataItem(IntPtr dataset, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string domain);
    [DllImport(Native.Lib)] private static extern void GDALFlushCache(IntPtr dataset);

    internal IntPtr Handle { get; private set; }
    internal Dataset(IntPtr handle) => Handle = handle;

    public int RasterCount => GDALGetRasterCount(Handle);
    public int RasterXSize => GDALGetRasterXSize(Handle);
    public int RasterYSize => GDALGetRasterYSize(Handle);

    public Band GetRasterBand(int number) =>
        new(Native.Handle(Gdal.Exceptions, () => GDALGetRasterBand(Handle, number), "GDALGetRasterBand"));

    /// <summary>An owned clone of the dataset's CRS, or null when it has none.</summary>
    public SpatialReference? GetSpatialRef()
    {
        IntPtr clone = Native.Call(Gdal.Exceptions, () =>
            GDALGetSpatialRef(Handle) is var srs && srs != IntPtr.Zero ? OSRClone(srs) : IntPtr.Zero);
        return clone == IntPtr.Zero ? null : new SpatialReference(clone);
    }

    public void SetSpatialRef(SpatialReference srs) => Native.Call(Gdal.Exceptions, () => GDALSetSpatialRef(Handle, srs.Handle));
    public void SetProjection(string wkt) => Native.Call(Gdal.Exceptions, () => GDALSetProjection(Handle, wkt));
    public string GetProjectionRef() => Native.Utf8(Native.Call(Gdal.Exceptions, () => GDALGetProjectionRef(Handle))) ?? "";
    public void SetGeoTransform(double[] transform) => Native.Call(Gdal.Exceptions, () => GDALSetGeoTransform(Handle, transform));
    public void GetGeoTransform(double[] transform) => Native.Call(Gdal.Exceptions, () => GDALGetGeoTransform(Handle, transform));

    public void SetMetadata(string[] metadata, string domain)
    {
        using var list = new StringList(metadata);
        Native.Call(Gdal.Exceptions, () => GDALSetMetadata(Handle, list.Pointer, domain));
    }

    public string[] GetMetadata(string domain) => Native.ReadList(Native.Call(Gdal.Exceptions, () => GDALGetMetadata(Handle, domain)));

    public string? GetMetadataItem(string name, string domain) =>
        Native.Utf8(Native.Call(Gdal.Exceptions, () => GDALGetMetadataItem(Handle, name, domain)));

    public void FlushCache() => Native.Call(Gdal.Exceptions, () => GDALFlushCache(Handle));

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        Native.Call(Gdal.Exceptions, () => GDALClose(Handle));
        Handle = IntPtr.Zero;
    }
}

public sealed class Band : IDisposable
{
    private const int GF_Read = 0, GF_Write = 1;

    [DllImport(Native.Lib)] private static extern IntPtr GDALGetRasterUnitType(IntPtr band);
    [DllImport(Native.Lib)] private static extern int GDALSetRasterUnitType(IntPtr band, [MarshalAs(UnmanagedType.LPUTF8Str)] string unit);
    [DllImport(Native.Lib)] private static extern int GDALSetRasterNoDataValue(IntPtr band, double value);
    [DllImport(Native.Lib)] private static extern int GDALFillRaster(IntPtr band, double real, double imaginary);
    [DllImport(Native.Lib)] private static extern int GDALRasterIO(IntPtr band, int flag, int x, int y, int width, int height,
        float[] buffer, int bufferWidth, int bufferHeight, int type, int pixelSpace, int lineSpace);

    private readonly IntPtr _handle;
    internal Band(IntPtr handle) => _handle = handle;

    public string GetUnitType() => Native.Utf8(GDALGetRasterUnitType(_handle)) ?? "";
    public void SetUnitType(string unit) => Native.Call(Gdal.Exceptions, () => GDALSetRasterUnitType(_handle, unit));
    public void SetNoDataValue(double value) => Native.Call(Gdal.Exceptions, () => GDALSetRasterNoDataValue(_handle, value));
    public void Fill(double real, double imaginary) => Native.Call(Gdal.Exceptions, () => GDALFillRaster(_handle, real, imaginary));

    /// <summary>
    /// This stub accepts only float buffers and always tells GDAL the buffer is Float32, unlike the
    /// bindings, which also offer byte, short, int and double overloads.
    /// </summary>
    public void ReadRaster(int x, int y, int width, int height, float[] buffer, int bufferWidth, int bufferHeight,
        int pixelSpace, int lineSpace) => Native.Call(Gdal.Exceptions, () => GDALRasterIO(_handle, GF_Read, x, y, width, height,
            buffer, bufferWidth, bufferHeight, (int)DataType.GDT_Float32, pixelSpace, lineSpace));

    public void WriteRaster(int x, int y, int width, int height, float[] buffer, int bufferWidth, int bufferHeight,
        int pixelSpace, int lineSpace) => Native.Call(Gdal.Exceptions, () => GDALRasterIO(_handle, GF_Write, x, y, width, height,
            buffer, bufferWidth, bufferHeight, (int)DataType.GDT_Float32, pixelSpace, lineSpace));

    /// <summary>Bands belong to their dataset: nothing to release.</summary>
    public void Dispose() { }
}

public sealed class GDALWarpAppOptions : IDisposable
{
    [DllImport(Native.Lib)] private static extern IntPtr GDALWarpAppOptionsNew(IntPtr argv, IntPtr forBinary);
    [DllImport(Native.Lib)] private static extern void GDALWarpAppOptionsFree(IntPtr options);

    internal IntPtr Handle { get; private set; }

    public GDALWarpAppOptions(string[] arguments)
    {
        using var list = new StringList(arguments);
        Handle = Native.Handle(Gdal.Exceptions, () => GDALWarpAppOptionsNew(list.Pointer, IntPtr.Zero), "GDALWarpAppOptionsNew");
    }

    public void Dispose()
    {
        GDALWarpAppOptionsFree(Handle);
        Handle = IntPtr.Zero;
    }
}

public sealed class GDALBuildVRTOptions : IDisposable
{
    [DllImport(Native.Lib)] private static extern IntPtr GDALBuildVRTOptionsNew(IntPtr argv, IntPtr forBinary);
    [DllImport(Native.Lib)] private static extern void GDALBuildVRTOptionsFree(IntPtr options);

    internal IntPtr Handle { get; private set; }

    public GDALBuildVRTOptions(string[] arguments)
    {
        using var list = new StringList(arguments);
        Handle = Native.Handle(Gdal.Exceptions, () => GDALBuildVRTOptionsNew(list.Pointer, IntPtr.Zero), "GDALBuildVRTOptionsNew");
    }

    public void Dispose()
    {
        GDALBuildVRTOptionsFree(Handle);
        Handle = IntPtr.Zero;
    }
}
