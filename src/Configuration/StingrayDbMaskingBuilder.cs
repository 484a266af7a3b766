using StingrayDbMasking.Providers;

namespace StingrayDbMasking.Configuration;

/// <summary>Collects the providers that the application takes from Providers.</summary>
public sealed class StingrayDbMaskingBuilder
{
    public List<MaskingProviderBase> Providers { get; } = [];

    public StingrayDbMaskingBuilder AddProvider<T>() where T : MaskingProviderBase, new()
    {
        Providers.Add(new T());
        return this;
    }
}
