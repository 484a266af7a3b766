/*
 * Registers the Oracle masking provider with the StingrayDbMasking builder through one extension
 * method.
 */
using StingrayDbMasking.Configuration;

namespace StingrayDbMasking.Oracle;

public static class OracleStingrayDbMaskingBuilderExtensions
{
    /// <summary>Registers the Oracle provider.</summary>
    public static StingrayDbMaskingBuilder AddOracle(this StingrayDbMaskingBuilder builder)
        => builder.AddProvider<OracleMaskingProvider>();
}
