/*
 * Empty ABP module; the hosting tests only check that it is loaded.
 */
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Auditing;

public class OblalixSharedAuditingModule : AbpModule
{
}
