/*
 * A table and the columns read for it.
 */
namespace StingrayDbMasking.Models;

public sealed class TableInfo
{
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public List<ColumnInfo> Columns { get; init; } = [];
}
