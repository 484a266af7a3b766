namespace StingrayDbMasking.Models;

public sealed class MaskingScript
{
    public DatabaseProviderType Provider { get; init; }
    public string BatchSeparator { get; init; } = "";
    public List<ScriptStatement> Statements { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>The script as a user saves and runs it: each statement after its description, then the separator on its own line.</summary>
    public override string ToString()
        => string.Concat(Statements.Select(s => $"-- {s.Description}\n{s.Sql}\n{BatchSeparator}\n"));
}
