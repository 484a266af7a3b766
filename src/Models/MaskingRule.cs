/*
 * Names the column to mask and the function to mask it with.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskingRule
{
    public string Schema { get; init; } = "";
    public string Table { get; init; } = "";
    public string Column { get; init; } = "";
    public MaskFunction Function { get; init; } = new();

    /// <summary>
    /// Used in warnings; for example, HR.EMPLOYEES.EMAIL.
    /// </summary>
    public string Key => $"{Schema}.{Table}.{Column}";
}
