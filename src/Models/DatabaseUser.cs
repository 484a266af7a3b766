/*
 * A database account listed so a profile can pick which users it masks.
 */
namespace StingrayDbMasking.Models;

public sealed class DatabaseUser
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool AlwaysSeesRealData { get; init; }
    public bool IsConnectionUser { get; init; }
    public string? Notes { get; init; }
}
