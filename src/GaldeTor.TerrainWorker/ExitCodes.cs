/*
 * Named integer process exit codes: zero means success, and each failure kind gets its own nonzero
 * value.
 */
namespace GaldeTor.TerrainWorker;

public static class WorkerExitCodes
{
    public const int Success = 0;
    public const int Failure = 1;
    public const int InvalidRequest = 2;
    public const int MissingInput = 3;
    public const int NoValidCoverage = 4;
    public const int UnsupportedSource = 5;
    public const int SelfTestFailed = 10;
}
