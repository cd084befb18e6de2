// Stand-in for Volo.Abp.AspNetCore.Mvc, which no registry here serves: the options that the library sets.
// Plain: the settings are recorded; turning application services into controllers is the framework's work.
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Volo.Abp.AspNetCore.Mvc.Conventions;

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpAspNetCoreMvcOptions
    {
        public AbpConventionalControllerOptions ConventionalControllers { get; } = new();
    }

    public class AbpConventionalControllerOptions
    {
        public List<ConventionalControllerSetting> ConventionalControllerSettings { get; } = new();

        /// <summary>
        /// Create only records the setting in this stub and collects no service types from the
        /// assembly, unlike ABP, whose Create also initializes the setting to gather them.
        /// </summary>
        public AbpConventionalControllerOptions Create(Assembly assembly, Action<ConventionalControllerSetting>? optionsAction = null)
        {
            var setting = new ConventionalControllerSetting(assembly);
            optionsAction?.Invoke(setting);
            ConventionalControllerSettings.Add(setting);
            return this;
        }
    }
}

namespace Volo.Abp.AspNetCore.Mvc.Conventions
{
    public class ConventionalControllerSetting
    {
        public ConventionalControllerSetting(Assembly assembly)
        {
            Assembly = assembly;
        }

        public Assembly Assembly { get; }

        public string RootPath { get; set; } = "app";

        public string RemoteServiceName { get; set; } = "Default";
    }
}

namespace Volo.Abp.AspNetCore.Mvc.AntiForgery
{
    public class AbpAntiForgeryOptions
    {
        public bool AutoValidate { get; set; } = true;

        public CookieBuilder TokenCookie { get; } = new() { Name = "XSRF-TOKEN", HttpOnly = false };
    }
}
