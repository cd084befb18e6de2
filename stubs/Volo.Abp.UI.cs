// Stand-in for Volo.Abp.UI, which no registry here serves: the branding provider, registered by
// Volo.Abp.Core's conventions so that a host's own provider can take its place. TryRegister keeps a
// provider that a module assembly scanned earlier put in its place.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Ui.Branding;

public interface IBrandingProvider
{
    string AppName { get; }
}

[Dependency(TryRegister = true)]
public class DefaultBrandingProvider : IBrandingProvider, ITransientDependency
{
    public virtual string AppName => "MyApplication";
}
