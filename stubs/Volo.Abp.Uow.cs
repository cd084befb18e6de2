// Stand-in for Volo.Abp.Uow, which no registry here serves: the options type that the library configures.
namespace Volo.Abp.Uow;

public class AbpUnitOfWorkDefaultOptions
{
}
