// Stand-in for Volo.Abp.AspNetCore, which no registry here serves: AddApplicationAsync on the web builder
// (handed on to Volo.Abp.Core), the CORS exposed error-format header and the claims transformation.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpWebApplicationBuilderExtensions
    {
        /// <summary>
        /// Unlike ABP, this stub takes no options action, so the environment is always the
        /// builder's; ABP runs a caller's action first and uses the builder's environment only when
        /// it is left blank.
        /// </summary>
        public static Task<IAbpApplicationWithExternalServiceProvider> AddApplicationAsync<TStartupModule>(
            this WebApplicationBuilder builder)
            where TStartupModule : IAbpModule
        {
            return builder.Services.AddApplicationAsync<TStartupModule>(options =>
            {
                options.Services.ReplaceConfiguration(builder.Configuration);
                options.Environment = builder.Environment.EnvironmentName;
            });
        }
    }
}

namespace Microsoft.AspNetCore.Cors
{
    using Microsoft.AspNetCore.Cors.Infrastructure;

    public static class AbpCorsPolicyBuilderExtensions
    {
        public const string ErrorFormatHeaderName = "_AbpErrorFormat";

        public static CorsPolicyBuilder WithAbpExposedHeaders(this CorsPolicyBuilder builder)
        {
            return builder.WithExposedHeaders(ErrorFormatHeaderName);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpClaimsTransformationServiceCollectionExtensions
    {
        public static IServiceCollection TransformAbpClaims(this IServiceCollection services)
        {
            return services.AddTransient<IClaimsTransformation, AbpClaimsTransformation>();
        }
    }

    /// <summary>Adds, beside the token's sub, name, email and role claims, the ClaimTypes claims that ASP.NET reads.</summary>
    public class AbpClaimsTransformation : IClaimsTransformation
    {
        private static readonly (string Source, string Target)[] ClaimMap =
        {
            ("sub", ClaimTypes.NameIdentifier),
            ("name", ClaimTypes.Name),
            ("email", ClaimTypes.Email),
            ("role", ClaimTypes.Role)
        };

        public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            if (principal.Identity is ClaimsIdentity identity)
            {
                foreach (var (source, target) in ClaimMap)
                {
                    if (identity.HasClaim(c => c.Type == target))
                    {
                        continue;
                    }

                    foreach (var claim in identity.FindAll(source).ToList())
                    {
                        identity.AddClaim(new Claim(target, claim.Value));
                    }
                }
            }

            return Task.FromResult(principal);
        }
    }
}
