/*
 * Empty ABP module with no dependencies or service setup of its own.
 */
using Volo.Abp.Modularity;

namespace Oblalix.Web.Foundation.Server;

public class FoundationServerModule : AbpModule
{
}
