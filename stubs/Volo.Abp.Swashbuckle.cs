// Stand-in for Volo.Abp.Swashbuckle, which no registry here serves: the module, and SwaggerGen with an
// OAuth2 authorization-code scheme whose URLs lie under the caller's authority.
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using Volo.Abp.Modularity;

namespace Volo.Abp.Swashbuckle
{
    /// <summary>
    /// Empty in this stub; ABP's module declares module dependencies and adds its embedded Swagger
    /// UI scripts to the virtual file system.
    /// </summary>
    public class AbpSwashbuckleModule : AbpModule
    {
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpSwaggerGenServiceCollectionExtensions
    {
        public const string OAuthSchemeName = "oauth2";

        public static IServiceCollection AddAbpSwaggerGenWithOAuth(
            this IServiceCollection services,
            string authority,
            Dictionary<string, string> scopes,
            Action<SwaggerGenOptions>? setupAction = null,
            string authorizationEndpoint = "/connect/authorize",
            string tokenEndpoint = "/connect/token")
        {
            var authorityUri = new Uri(authority.EnsureEndsWith('/'));
            return services.AddSwaggerGen(options =>
            {
                options.AddSecurityDefinition(OAuthSchemeName, new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.OAuth2,
                    Flows = new OpenApiOAuthFlows
                    {
                        AuthorizationCode = new OpenApiOAuthFlow
                        {
                            AuthorizationUrl = new Uri(authorityUri, authorizationEndpoint.TrimStart('/')),
                            TokenUrl = new Uri(authorityUri, tokenEndpoint.TrimStart('/')),
                            Scopes = scopes
                        }
                    }
                });
                options.AddSecurityRequirement(document => new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference(OAuthSchemeName, document)] = scopes.Keys.ToList()
                });
                setupAction?.Invoke(options);
            });
        }
    }
}
