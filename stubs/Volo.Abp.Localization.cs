// Stand-in for Volo.Abp.Localization, which no registry here serves: the language list that the library fills.
namespace Volo.Abp.Localization;

public class AbpLocalizationOptions
{
    public List<LanguageInfo> Languages { get; } = new();
}

public class LanguageInfo
{
    public LanguageInfo(string cultureName, string uiCultureName, string displayName)
    {
        CultureName = cultureName;
        UiCultureName = uiCultureName;
        DisplayName = displayName;
    }

    public string CultureName { get; }

    public string UiCultureName { get; }

    public string DisplayName { get; }
}
