/*
 * Empty ABP module, with no dependencies or configuration.
 */
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting;

public class TelvofenSharedHostingModule : AbpModule
{
}
