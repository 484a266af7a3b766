/*
 * A snapshot of the schema that a plan checks its rules against.
 */
namespace StingrayDbMasking.Models;

public sealed class DatabaseSchema
{
    public DatabaseProviderType Provider { get; init; }
    public string? DatabaseName { get; init; }
    public string? ServerVersion { get; init; }
    public List<TableInfo> Tables { get; init; } = [];
}
