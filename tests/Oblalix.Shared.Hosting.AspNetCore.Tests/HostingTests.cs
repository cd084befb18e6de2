/*
 * Integration tests of the shared ASP.NET Core hosting. They cover application building, API
 * versioning, conventional controller settings and CORS, the localization, forwarding, auditing,
 * anti-forgery, gRPC and claims options, tenant resolution and request logging. Most tests start
 * the example host through TestSupport. The CORS failure test builds a bare service collection
 * instead, so the missing origin setting surfaces only when the options are resolved.
 */
using System.Net;
using System.Security.Claims;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblalix.Example.Host;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc.AntiForgery;
using Volo.Abp.Auditing;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Ui.Branding;
using Xunit;

namespace Oblalix.Shared.Hosting.AspNetCore.Tests;

public class HostingTests
{
    [Fact]
    public async Task BuildApplicationAsync_joins_secrets_autofac_serilog_modules_and_branding()
    {
        // A fresh temporary content root, so the app reads only the two settings files written
        // here.
        var contentRoot = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(contentRoot, "appsettings.json"), """{ "Abp": { "Telemetry": { "IsEnabled": false } } }""");
        // A key found only in the secrets file shows that this file is loaded into configuration.
        File.WriteAllText(Path.Combine(contentRoot, "appsettings.secrets.json"), """{ "Probe": { "Secret": "from-secrets" } }""");

        await using var app = await ApplicationBuilderHelper.BuildApplicationAsync<ExampleHostModule>(new[] { "--contentRoot=" + contentRoot });

        Assert.Equal("from-secrets", app.Configuration["Probe:Secret"]);
        // The service provider type proves Autofac replaced the default container.
        Assert.IsType<AutofacServiceProvider>(app.Services);
        Assert.StartsWith("Serilog", app.Services.GetRequiredService<ILoggerFactory>().GetType().FullName);
        var modules = app.Services.GetRequiredService<IModuleContainer>().Modules.Select(m => m.Type).ToList();
        Assert.Contains(typeof(TelvofenSharedHostingAspNetCoreModule), modules);
        Assert.Contains(typeof(SharedHostModule), modules);
        Assert.Contains(typeof(Oblalix.Shared.Auditing.OblalixSharedAuditingModule), modules);
        // Exactly one branding provider must be registered, and it must be MyBrandingProvider.
        var branding = Assert.Single(app.Services.GetServices<IBrandingProvider>());
        Assert.IsType<MyBrandingProvider>(branding);
        Assert.Equal("示例业务平台", branding.AppName);
    }

    [Fact]
    public async Task Api_versioning_serves_v1_by_url_segment_and_reports_versions()
    {
        await using var host = TestSupport.StartExample();
        var client = host.CreateClient();

        var response = await client.GetAsync("/api/v1/orders");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The api-supported-versions header lists 1.0 alone, since that is the only version the
        // controller declares.
        Assert.Equal("1.0", Assert.Single(response.Headers.GetValues("api-supported-versions")));

        // v2 is not declared on the controller, so its URL must fail.
        Assert.False((await client.GetAsync("/api/v2/orders")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Conventional_controllers_setting_is_recorded()
    {
        await using var host = TestSupport.StartExample();

        // Exactly one conventional controller setting exists, with the assembly, root path and
        // remote service name that the example module passes.
        var setting = Assert.Single(host.Services.GetRequiredService<IOptions<AbpAspNetCoreMvcOptions>>()
            .Value.ConventionalControllers.ConventionalControllerSettings);
        Assert.Equal(typeof(ExampleHostModule).Assembly, setting.Assembly);
        Assert.Equal("example", setting.RootPath);
        Assert.Equal("Example", setting.RemoteServiceName);
    }

    [Fact]
    public async Task Cors_allows_exact_and_wildcard_origins_only()
    {
        await using var host = TestSupport.StartExample();
        var client = host.CreateClient();

        // Sends a GET carrying only the given Origin header, so the response shows whether CORS
        // accepted that origin.
        async Task<HttpResponseMessage> GetFrom(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/orders");
            request.Headers.Add("Origin", origin);
            return await client.SendAsync(request);
        }

        var exact = await GetFrom("https://app.example.com");
        Assert.Equal("https://app.example.com", Assert.Single(exact.Headers.GetValues("Access-Control-Allow-Origin")));
        // Credentials are allowed for accepted origins.
        Assert.Equal("true", Assert.Single(exact.Headers.GetValues("Access-Control-Allow-Credentials")));
        // This origin is accepted through a wildcard entry and echoed back as is, and the ABP
        // error-format header is exposed.
        var wildcard = await GetFrom("https://shop.example.org");
        Assert.Equal("https://shop.example.org", Assert.Single(wildcard.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal("_AbpErrorFormat", Assert.Single(wildcard.Headers.GetValues("Access-Control-Expose-Headers")));
        // An origin that matches no entry gets no Allow-Origin header at all.
        Assert.False((await GetFrom("https://other.example.net")).Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task Shared_host_configurations_set_localization_forwarding_auditing_and_the_rest()
    {
        await using var host = TestSupport.StartExample();
        var services = host.Services;

        // Language order matters: the assertion compares the sequence, not a set.
        Assert.Equal(new[] { "zh-CN", "zh-Hans", "en" },
            services.GetRequiredService<IOptions<AbpLocalizationOptions>>().Value.Languages.Select(l => l.CultureName));
        Assert.Equal("zh-CN", services.GetRequiredService<IOptions<RequestLocalizationOptions>>().Value.DefaultRequestCulture.Culture.Name);
        var forwarded = services.GetRequiredService<IOptions<ForwardedHeadersOptions>>().Value;
        Assert.Equal(ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto, forwarded.ForwardedHeaders);
        // Known proxies are cleared and only one forwarded hop is read.
        Assert.Empty(forwarded.KnownProxies);
        Assert.Equal(1, forwarded.ForwardLimit);
        Assert.False(services.GetRequiredService<IOptions<AbpAuditingOptions>>().Value.IsEnabled);
        var antiForgery = services.GetRequiredService<IOptions<AbpAntiForgeryOptions>>().Value;
        // Automatic anti-forgery validation is off, and the token cookie uses SameSite Lax.
        Assert.False(antiForgery.AutoValidate);
        Assert.Equal(Microsoft.AspNetCore.Http.SameSiteMode.Lax, antiForgery.TokenCookie.SameSite);
        Assert.True(services.GetRequiredService<IOptions<Grpc.AspNetCore.Server.GrpcServiceOptions>>().Value.EnableDetailedErrors);

        // Token-style sub and role claims with no ClaimTypes equivalents; after the
        // transformation, the NameIdentifier lookup and the role check must both work.
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", "u1"), new Claim("role", "admin") }, "Bearer"));
        principal = await services.GetRequiredService<IClaimsTransformation>().TransformAsync(principal);
        Assert.Equal("u1", principal.FindFirstValue(ClaimTypes.NameIdentifier));
        Assert.True(principal.IsInRole("admin"));
    }

    [Fact]
    public void Cors_without_App_CorsOrigins_fails_when_the_policy_is_built()
    {
        // A bare context with no App:CorsOrigins, so the error appears only when the CORS options
        // are first resolved, not during configuration.
        var context = TestSupport.Context();
        context.AddSharedHostConfigurations();
        using var provider = context.Services.BuildServiceProvider();

        var error = Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IOptions<CorsOptions>>().Value);
        Assert.Equal("缺少配置项 App:CorsOrigins。", error.Message);
    }

    [Fact]
    public async Task Fixed_tenant_contributor_resolves_every_request_to_its_tenant()
    {
        // A fresh tenant id shows the contributor hands back its own id, as a string, and marks
        // the context handled.
        var tenantId = Guid.NewGuid();
        var context = new TenantResolveContext();

        await new FixedTenantResolveContributor(tenantId).ResolveAsync(context);

        Assert.True(context.Handled);
        Assert.Equal(tenantId.ToString(), context.TenantIdOrName);
    }

    [Fact]
    public async Task Request_logging_writes_the_forwarded_url_without_its_query()
    {
        // A unique marker, so the log search cannot match output from other tests.
        var marker = Guid.NewGuid().ToString("N");
        await using (var host = TestSupport.StartExample())
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/orders?access_token=" + marker);
            // The forwarded proto and host set the logged scheme and host, so the expected URL is
            // built from the marker host over https.
            request.Headers.Add("X-Forwarded-Proto", "https");
            request.Headers.Add("X-Forwarded-Host", marker + ".example.com");
            request.Headers.Add("X-Forwarded-For", "203.0.113.9");
            (await host.CreateClient().SendAsync(request)).EnsureSuccessStatusCode();
        }

        var logs = TestSupport.ReadLogs("logs*.txt");
        Assert.Contains($"Request URL: https://{marker}.example.com/api/v1/orders", logs);
        // The access_token query value must never appear in the logs.
        Assert.DoesNotContain("access_token=" + marker, logs);
    }
}
