// Stand-in for the GDAL C# bindings' OSGeo.OSR namespace (not GDAL's own code): only the members
// this project calls, each forwarding by P/Invoke to Debian's libgdal.so.32 C API (ogr_srs_api.h).
// After UseExceptions() a non-zero OGRErr or a CE_Failure/CE_Fatal error throws ApplicationException.
// GDAL 3.6 has no OCTCoordinateTransformationOptionsSetOnlyBest (added in GDAL 3.8): SetOnlyBest
// forwards to it where the loaded GDAL exports it, else returns false.
using System.Runtime.InteropServices;

namespace OSGeo.OSR;

/// <summary>
/// Only the traditional GIS order is defined in this stub; the GDAL bindings also define
/// OAMS_AUTHORITY_COMPLIANT (1) and OAMS_CUSTOM (2).
/// </summary>
public enum AxisMappingStrategy { OAMS_TRADITIONAL_GIS_ORDER = 0 }

public static class Osr
{
    internal static bool Exceptions;

    [DllImport(Native.Lib)] private static extern void OSRGetPROJVersion(out int major, out int minor, out int patch);
    [DllImport(Native.Lib)] private static extern void OSRSetPROJSearchPaths(IntPtr paths);

    public static void UseExceptions() => Exceptions = true;

    public static void SetPROJSearchPaths(string[] paths)
    {
        using var list = new StringList(paths);
        Native.Call(Exceptions, () => OSRSetPROJSearchPaths(list.Pointer));
    }

    public static int GetPROJVersionMajor() { OSRGetPROJVersion(out int major, out _, out _); return major; }
    public static int GetPROJVersionMinor() { OSRGetPROJVersion(out _, out int minor, out _); return minor; }
    public static int GetPROJVersionMicro() { OSRGetPROJVersion(out _, out _, out int patch); return patch; }
}

public sealed class SpatialReference : IDisposable
{
    [DllImport(Native.Lib)] private static extern IntPtr OSRNewSpatialReference([MarshalAs(UnmanagedType.LPUTF8Str)] string? wkt);
    [DllImport(Native.Lib)] private static extern void OSRRelease(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int OSRImportFromEPSG(IntPtr srs, int code);
    [DllImport(Native.Lib)] private static extern int OSRSetFromUserInput(IntPtr srs, [MarshalAs(UnmanagedType.LPUTF8Str)] string definition);
    [DllImport(Native.Lib)] private static extern void OSRSetAxisMappingStrategy(IntPtr srs, int strategy);
    [DllImport(Native.Lib)] private static extern int OSRExportToWktEx(IntPtr srs, out IntPtr wkt, IntPtr options);
    [DllImport(Native.Lib)] private static extern int OSRIsCompound(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int OSRIsProjected(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int OSRIsGeographic(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int OSRIsLocal(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int OSRStripVertical(IntPtr srs);
    [DllImport(Native.Lib)] private static extern int OSRIsSameEx(IntPtr srs, IntPtr other, IntPtr options);
    [DllImport(Native.Lib)] private static extern IntPtr OSRCloneGeogCS(IntPtr srs);
    [DllImport(Native.Lib)] private static extern double OSRGetSemiMajor(IntPtr srs, out int error);
    [DllImport(Native.Lib)] private static extern double OSRGetInvFlattening(IntPtr srs, out int error);
    [DllImport(Native.Lib)] private static extern double OSRGetAngularUnits(IntPtr srs, IntPtr name);
    [DllImport(Native.Lib)] private static extern double OSRGetLinearUnits(IntPtr srs, IntPtr name);
    [DllImport(Native.Lib)] private static extern IntPtr OSRGetAttrValue(IntPtr srs, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, int child);

    internal IntPtr Handle { get; private set; }

    internal SpatialReference(IntPtr handle) => Handle = handle;

    public SpatialReference(string wkt) =>
        Handle = Native.Handle(Osr.Exceptions, () => OSRNewSpatialReference(wkt), "OSRNewSpatialReference");

    public int ImportFromEPSG(int code) => Native.CallOgr(Osr.Exceptions, () => OSRImportFromEPSG(Handle, code));
    public int SetFromUserInput(string definition) => Native.CallOgr(Osr.Exceptions, () => OSRSetFromUserInput(Handle, definition));
    public void SetAxisMappingStrategy(AxisMappingStrategy strategy) =>
        Native.Call(Osr.Exceptions, () => OSRSetAxisMappingStrategy(Handle, (int)strategy));

    public int ExportToWkt(out string wkt, string[]? options)
    {
        using var list = new StringList(options);
        IntPtr text = IntPtr.Zero;
        int error;
        try { error = Native.CallOgr(Osr.Exceptions, () => OSRExportToWktEx(Handle, out text, list.Pointer)); }
        finally { wkt = Native.TakeUtf8(text) ?? ""; }
        return error;
    }

    public int IsCompound() => OSRIsCompound(Handle);
    public int IsProjected() => OSRIsProjected(Handle);
    public int IsGeographic() => OSRIsGeographic(Handle);
    public int IsLocal() => OSRIsLocal(Handle);
    public int StripVertical() => Native.CallOgr(Osr.Exceptions, () => OSRStripVertical(Handle));

    public int IsSame(SpatialReference other, string[]? options)
    {
        using var list = new StringList(options);
        return Native.Call(Osr.Exceptions, () => OSRIsSameEx(Handle, other.Handle, list.Pointer));
    }

    public SpatialReference CloneGeogCS() =>
        new(Native.Handle(Osr.Exceptions, () => OSRCloneGeogCS(Handle), "OSRCloneGeogCS"));

    public double GetSemiMajor() => WithOgrError((IntPtr srs, out int error) => OSRGetSemiMajor(srs, out error));
    public double GetInvFlattening() => WithOgrError((IntPtr srs, out int error) => OSRGetInvFlattening(srs, out error));

    private delegate double ValueWithError(IntPtr srs, out int error);

    private double WithOgrError(ValueWithError call)
    {
        double value = 0;
        Native.CallOgr(Osr.Exceptions, () => { value = call(Handle, out int error); return error; });
        return value;
    }

    public double GetAngularUnits() => Native.Call(Osr.Exceptions, () => OSRGetAngularUnits(Handle, IntPtr.Zero));
    public double GetLinearUnits() => Native.Call(Osr.Exceptions, () => OSRGetLinearUnits(Handle, IntPtr.Zero));

    public string? GetAttrValue(string key, int child) =>
        Native.Utf8(Native.Call(Osr.Exceptions, () => OSRGetAttrValue(Handle, key, child)));

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        OSRRelease(Handle);
        Handle = IntPtr.Zero;
    }
}

public sealed class CoordinateTransformationOptions : IDisposable
{
    [DllImport(Native.Lib)] private static extern IntPtr OCTNewCoordinateTransformationOptions();
    [DllImport(Native.Lib)] private static extern void OCTDestroyCoordinateTransformationOptions(IntPtr options);
    [DllImport(Native.Lib)] private static extern int OCTCoordinateTransformationOptionsSetBallparkAllowed(IntPtr options, int allowed);
    private delegate int SetOnlyBestFunction(IntPtr options, int onlyBest);
    private static readonly IntPtr SetOnlyBestExport = NativeLibrary.TryGetExport(NativeLibrary.Load(Native.Lib),
        "OCTCoordinateTransformationOptionsSetOnlyBest", out IntPtr export) ? export : IntPtr.Zero;

    internal IntPtr Handle { get; private set; } = OCTNewCoordinateTransformationOptions();

    public bool SetBallparkAllowed(bool allowed) =>
        Native.Call(Osr.Exceptions, () => OCTCoordinateTransformationOptionsSetBallparkAllowed(Handle, allowed ? 1 : 0)) != 0;

    /// <summary>Forwards where the loaded GDAL exports the call (3.8+); false on GDAL 3.6.</summary>
    public bool SetOnlyBest(bool onlyBest)
    {
        if (SetOnlyBestExport == IntPtr.Zero) return false;
        var setOnlyBest = Marshal.GetDelegateForFunctionPointer<SetOnlyBestFunction>(SetOnlyBestExport);
        return Native.Call(Osr.Exceptions, () => setOnlyBest(Handle, onlyBest ? 1 : 0)) != 0;
    }

    public void Dispose()
    {
        OCTDestroyCoordinateTransformationOptions(Handle);
        Handle = IntPtr.Zero;
    }
}

public sealed class CoordinateTransformation : IDisposable
{
    [DllImport(Native.Lib)] private static extern IntPtr OCTNewCoordinateTransformationEx(IntPtr source, IntPtr target, IntPtr options);
    [DllImport(Native.Lib)] private static extern void OCTDestroyCoordinateTransformation(IntPtr transform);
    [DllImport(Native.Lib)] private static extern int OCTTransform(IntPtr transform, int count, double[] x, double[] y, double[] z);

    private IntPtr _handle;

    public CoordinateTransformation(SpatialReference source, SpatialReference target, CoordinateTransformationOptions options) =>
        _handle = Native.Handle(Osr.Exceptions,
            () => OCTNewCoordinateTransformationEx(source.Handle, target.Handle, options.Handle), "OCTNewCoordinateTransformationEx");

    /// <summary>Transforms (x, y, z) in place; a failed point becomes infinite, as in GDAL.</summary>
    public void TransformPoint(double[] point)
    {
        double[] x = [point[0]], y = [point[1]], z = [point.Length > 2 ? point[2] : 0.0];
        TransformPoints(1, x, y, z);
        point[0] = x[0];
        point[1] = y[0];
        if (point.Length > 2) point[2] = z[0];
    }

    public void TransformPoints(int count, double[] x, double[] y, double[] z) =>
        Native.Call(Osr.Exceptions, () => OCTTransform(_handle, count, x, y, z));

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        OCTDestroyCoordinateTransformation(_handle);
        _handle = IntPtr.Zero;
    }
}
