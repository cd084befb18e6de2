// Stand-in for Volo.Abp.MultiTenancy, which no registry here serves: the tenant resolve contract and the
// plain context that the framework's resolver hands to each contributor.
namespace Volo.Abp.MultiTenancy;

public interface ITenantResolveContributor
{
    string Name { get; }

    Task ResolveAsync(ITenantResolveContext context);
}

public interface ITenantResolveContext
{
    string? TenantIdOrName { get; set; }

    bool Handled { get; set; }
}

public class TenantResolveContext : ITenantResolveContext
{
    public string? TenantIdOrName { get; set; }

    public bool Handled { get; set; }
}
