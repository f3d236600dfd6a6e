/*
 * Registers the Esia login services when the "Allabex.Orchard.EsiaAuthentication" feature is
 * enabled. These cover permissions, user and site display drivers, the admin menu, the recipe
 * step, authentication options configuration and the login event handler.
 */
using Allabex.Orchard.Esia.Configuration;
using Allabex.Orchard.Esia.Drivers;
using Allabex.Orchard.Esia.Recipes;
using Allabex.Orchard.Esia.Services;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.Modules;
using OrchardCore.Navigation;
using OrchardCore.Recipes;
using OrchardCore.Security.Permissions;
using OrchardCore.Settings;
using OrchardCore.Users.Events;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Esia;

[Feature("Allabex.Orchard.EsiaAuthentication")]
public class EsiaLoginStartup : StartupBase
{
    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddScoped<IPermissionProvider, Permissions>();
        services.AddScoped<IDisplayDriver<User>, EsiaUserProfileDisplayDriver>();

        // Singletons live for the lifetime of the tenant's container, which the settings driver
        // releases after each saved change.
        services.AddSingleton<IEsiaAuthenticationService, EsiaAuthenticationService>();
        services.AddSingleton<IEsiaSignService, EsiaSignService>();
        services.AddScoped<IDisplayDriver<ISite>, EsiaAuthenticationSettingsDisplayDriver>();
        services.AddScoped<INavigationProvider, AdminMenuEsiaLogin>();

        services.AddRecipeExecutionStep<EsiaAuthenticationSettingsStep>();

        // TryAddEnumerable skips any descriptor whose service and implementation pair is already
        // registered. EsiaOptionsConfiguration configures both the authentication options and
        // EsiaOptions. OAuthPostConfigureOptions then fills the standard OAuth defaults for
        // EsiaHandler after configuration.
        services.TryAddEnumerable(new[]
        {
            ServiceDescriptor.Transient<IConfigureOptions<AuthenticationOptions>, EsiaOptionsConfiguration>(),
            ServiceDescriptor.Transient<IConfigureOptions<EsiaOptions>, EsiaOptionsConfiguration>(),
            ServiceDescriptor.Transient<IPostConfigureOptions<EsiaOptions>, OAuthPostConfigureOptions<EsiaOptions, EsiaHandler>>()
        });

        services.AddScoped<ILoginFormEvent, LoginFormEventHandler>();
    }
}
