/*
 * Shared System.Text.Json option sets: a strict one for reading requests, and two for writing
 * output, one compact and one indented.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldeTor.TerrainWorker;

public static class WorkerJson
{
    /// <summary>
    /// Rejects unknown properties, comments, trailing commas and numbers written as strings, and
    /// matches property names case-sensitively.
    /// </summary>
    public static readonly JsonSerializerOptions RequestOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict
    };

    /// <summary>
    /// Writes null properties too, and keeps property names as declared.
    /// </summary>
    public static readonly JsonSerializerOptions ResultOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static readonly JsonSerializerOptions IndentedOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true
    };
}
