/* Stand-in for Windows' kernel32 SetDllDirectory (not Microsoft's code), built by the worker's
 * project file with cc into its output folder as kernel32.dll. On Linux the GDAL library is found
 * by the system loader, so there is no DLL search path to change: the call accepts the folder. */
int SetDllDirectory(const unsigned short *path)
{
    (void)path;
    return 1;
}
