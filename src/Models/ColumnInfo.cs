/*
 * One column as read from the database, and whether a rule may target it.
 */
namespace StingrayDbMasking.Models;

public sealed class ColumnInfo
{
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "";
    public ColumnDataCategory Category { get; init; }
    public int? MaxLength { get; init; }
    public bool IsNullable { get; init; }
    public int Ordinal { get; init; }
    public bool IsMaskable { get; init; }
    public string? NotMaskableReason { get; init; }
    /// <summary>
    /// ValidRules skips any rule on a column whose IsMaskable is false, and adds NotMaskableReason
    /// to the warning when it is set.
    /// </summary>
    public string? ExistingMask { get; init; }
}
