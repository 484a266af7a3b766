/*
 * Rows read for a preview, with database nulls held as null.
 */
namespace StingrayDbMasking.Models;

public sealed class DataPreview
{
    public string? AsUser { get; init; }
    public List<string> Columns { get; init; } = [];
    public List<object?[]> Rows { get; init; } = [];
}
