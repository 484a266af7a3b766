/*
 * A named set of rules, plus the users that its Scope applies to.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskingProfile
{
    public string Name { get; init; } = "";
    public MaskingScope Scope { get; init; }
    public List<ProfileUser> Users { get; init; } = [];
    public List<MaskingRule> Rules { get; init; } = [];
}
