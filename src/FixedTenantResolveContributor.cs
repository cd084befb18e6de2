/*
 * Tenant resolver that ignores the request and always reports the tenant id given to its
 * constructor, marking the context handled so later contributors are not consulted.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// 租户解析策略。每次请求都解析为构造时指定的固定租户。
/// </summary>
public class FixedTenantResolveContributor : ITenantResolveContributor
{
    public const string ContributorName = "FixedTenant";

    private readonly Guid _tenantId;

    public FixedTenantResolveContributor(Guid tenantId)
    {
        _tenantId = tenantId;
    }

    public string Name => ContributorName;

    public Task ResolveAsync(ITenantResolveContext context)
    {
        context.Handled = true;
        context.TenantIdOrName = _tenantId.ToString();
        return Task.CompletedTask;
    }
}
