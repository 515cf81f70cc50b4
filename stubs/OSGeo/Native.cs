// Stand-in for the GDAL C# bindings (not GDAL's own code): shared P/Invoke plumbing over Debian's
// libgdal.so.32 C API (cpl_error.h, cpl_conv.h) used by the OSGeo.GDAL and OSGeo.OSR stand-ins.
using System.Runtime.InteropServices;

namespace OSGeo;

internal static class Native
{
    internal const string Lib = "libgdal.so.32";
    private const int CE_Failure = 3;

    [DllImport(Lib)] private static extern void CPLErrorReset();
    [DllImport(Lib)] private static extern int CPLGetLastErrorType();
    [DllImport(Lib)] private static extern IntPtr CPLGetLastErrorMsg();
    [DllImport(Lib)] private static extern void VSIFree(IntPtr pointer);

    internal static string LastErrorMessage() => Marshal.PtrToStringUTF8(CPLGetLastErrorMsg()) ?? "";

    /// <summary>Runs one C call; with exceptions on, a CE_Failure/CE_Fatal it leaves throws.</summary>
    internal static T Call<T>(bool exceptions, Func<T> call)
    {
        CPLErrorReset();
        T result = call();
        if (exceptions && CPLGetLastErrorType() >= CE_Failure)
            throw new ApplicationException(LastErrorMessage());
        return result;
    }

    internal static void Call(bool exceptions, Action call) => Call(exceptions, () => { call(); return 0; });

    /// <summary>An OGRErr-returning OSR call: non-zero throws with exceptions on.</summary>
    internal static int CallOgr(bool exceptions, Func<int> call)
    {
        int error = Call(exceptions, call);
        if (exceptions && error != 0)
        {
            string message = LastErrorMessage();
            throw new ApplicationException(message.Length > 0 ? message : "OGR Error: " + error);
        }
        return error;
    }

    /// <summary>Non-null handle, else (exceptions on) ApplicationException.</summary>
    internal static IntPtr Handle(bool exceptions, Func<IntPtr> call, string what)
    {
        IntPtr handle = Call(exceptions, call);
        if (exceptions && handle == IntPtr.Zero)
        {
            string message = LastErrorMessage();
            throw new ApplicationException(message.Length > 0 ? message : what + " failed.");
        }
        return handle;
    }

    internal static string? Utf8(IntPtr text) => Marshal.PtrToStringUTF8(text);

    /// <summary>Takes a string allocated by GDAL and frees it.</summary>
    internal static string? TakeUtf8(IntPtr text)
    {
        string? value = Marshal.PtrToStringUTF8(text);
        if (text != IntPtr.Zero) VSIFree(text);
        return value;
    }

    internal static string[] ReadList(IntPtr list)
    {
        var values = new List<string>();
        for (int index = 0; list != IntPtr.Zero; index++)
        {
            IntPtr item = Marshal.ReadIntPtr(list, index * IntPtr.Size);
            if (item == IntPtr.Zero) break;
            values.Add(Marshal.PtrToStringUTF8(item)!);
        }
        return values.ToArray();
    }
}

/// <summary>A NULL-terminated char** built from managed strings, freed on dispose.</summary>
internal sealed class StringList : IDisposable
{
    private readonly IntPtr[] _items = [];
    public IntPtr Pointer { get; }

    public StringList(string[]? values)
    {
        if (values is null) return;
        _items = values.Select(Marshal.StringToCoTaskMemUTF8).Append(IntPtr.Zero).ToArray();
        Pointer = Marshal.AllocHGlobal(IntPtr.Size * _items.Length);
        Marshal.Copy(_items, 0, Pointer, _items.Length);
    }

    public void Dispose()
    {
        if (Pointer == IntPtr.Zero) return;
        foreach (IntPtr item in _items) Marshal.FreeCoTaskMem(item);
        Marshal.FreeHGlobal(Pointer);
    }
}
