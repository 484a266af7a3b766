namespace StingrayDbMasking.Models;

/// <summary>A profile, and the schema its rules are checked against.</summary>
public sealed class MaskingPlan
{
    public MaskingProfile Profile { get; init; } = new();
    public DatabaseSchema Schema { get; init; } = new();
}
