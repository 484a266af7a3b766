/*
 * How one column is masked: Prefix, Suffix and Padding serve Partial, and Padding alone serves
 * Custom.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskFunction
{
    public MaskFunctionType Type { get; init; }
    public int Prefix { get; init; }
    public int Suffix { get; init; }
    public string Padding { get; init; } = "";

    /// <summary>
    /// For example, Partial with 3, "***", 2 prints partial(3,"***",2), and Email prints email.
    /// </summary>
    public override string ToString() => Type switch
    {
        MaskFunctionType.Partial => $"partial({Prefix},\"{Padding}\",{Suffix})",
        MaskFunctionType.Custom => $"custom(\"{Padding}\")",
        _ => Type.ToString().ToLowerInvariant(),
    };
}
