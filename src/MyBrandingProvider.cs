/*
 * Replaces ABP's default branding service so the application name shown in the UI is the fixed
 * string below.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Ui.Branding;

namespace Oblalix.Shared.Hosting.AspNetCore;

[Dependency(ReplaceServices = true)]
public class MyBrandingProvider : DefaultBrandingProvider
{
    public override string AppName => "示例业务平台";
}
