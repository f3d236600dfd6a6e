// Stands in for the OrchardCore CMS that runs the modules: it loads the modules named in "Modules" by
// running their Startup classes, serves their controllers and views, keeps the site settings and the
// users in memory, grants roles the permissions of the providers' default stereotypes, runs the start
// recipe ("StartRecipe") and offers sign-in, /Admin with the admin menu, the settings editor
// /Admin/Settings/{groupId} and the signed-in user's editor /Admin/User.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Allabex.Orchard.Esia.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json.Linq;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.CustomSettings.Services;
using OrchardCore.Environment.Shell;
using OrchardCore.Modules;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;
using OrchardCore.Security.Services;
using OrchardCore.Settings;
using OrchardCore.Users;
using StartupBase = OrchardCore.Modules.StartupBase;

namespace OrchardHost;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var services = builder.Services;

        // A shape "A_B" of a driver is the view /Views/A.B.cshtml of its module.
        var mvc = services.AddControllersWithViews().AddRazorOptions(options =>
        {
            options.ViewLocationFormats.Add("/Views/{0}.cshtml");
            options.AreaViewLocationFormats.Add("/Views/{0}.cshtml");
        });

        var startups = new List<StartupBase>();
        foreach (var name in builder.Configuration.GetSection("Modules").Get<string[]>() ?? [])
        {
            var assembly = Assembly.Load(name);
            var features = assembly.GetCustomAttributes<OrchardCore.Modules.Manifest.FeatureAttribute>().Select(x => x.Id).ToList();
            if (!mvc.PartManager.ApplicationParts.Any(x => x.Name == name))
            {
                mvc.AddApplicationPart(assembly);
            }

            startups.AddRange(assembly.GetTypes()
                .Where(x => x.IsSubclassOf(typeof(StartupBase)) && !x.IsAbstract)
                .Where(x => x.GetCustomAttribute<FeatureAttribute>() is not { } feature || features.Contains(feature.FeatureName))
                .Select(x => (StartupBase)(x.GetConstructor([typeof(IConfiguration)])?.Invoke([builder.Configuration]) ?? Activator.CreateInstance(x))));
        }

        services.AddWebEncoders(options => options.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));
        services.AddHttpContextAccessor();
        services.AddSingleton<ISiteService, SiteService>();
        services.AddSingleton<ShellSettings>();
        services.AddScoped<ShellHost>();
        services.AddScoped<IShellHost>(x => x.GetRequiredService<ShellHost>());
        services.AddScoped<IContentManager, ContentManager>();
        services.AddScoped<IContentDefinitionManager, ContentDefinitionManager>();
        services.AddScoped<CustomSettingsService>();
        services.AddScoped<OrchardCore.DisplayManagement.IShapeFactory, OrchardCore.DisplayManagement.ShapeFactory>();
        services.AddScoped<IAuthorizationHandler, PermissionHandler>();
        services.AddSingleton<IUserStore<IUser>, UserStore>();
        services.AddIdentityCore<IUser>().AddSignInManager().AddClaimsPrincipalFactory<RoleClaimsPrincipalFactory>();
        services.AddAuthentication(options =>
        {
            options.DefaultScheme = IdentityConstants.ApplicationScheme;
            options.DefaultSignInScheme = IdentityConstants.ExternalScheme;
        }).AddIdentityCookies();

        // The host's settings point the ESIA addresses at the stand-in; plain http on loopback.
        services.AddOptions<EsiaOptions>("Esia").PostConfigure<IConfiguration>((options, configuration) =>
        {
            configuration.GetSection("Esia").Bind(options);
            options.CorrelationCookie.SameSite = SameSiteMode.Lax;
            options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        });

        foreach (var startup in startups)
        {
            startup.ConfigureServices(services);
        }

        var app = builder.Build();
        app.UseExceptionHandler(errors => errors.Run(context =>
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            return context.Response.WriteAsync(context.Features.Get<IExceptionHandlerFeature>().Error.GetBaseException().Message);
        }));
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        foreach (var startup in startups)
        {
            startup.Configure(app, app, app.Services);
        }

        app.MapControllers();
        app.MapGet("/", () => Results.Redirect("/Admin"));

        RunRecipeAsync(app).GetAwaiter().GetResult();
        app.Run();
    }

    /// <summary>Gives each step of the start recipe to every recipe step handler.</summary>
    private static async Task RunRecipeAsync(WebApplication app)
    {
        var file = app.Configuration["StartRecipe"];
        if (string.IsNullOrEmpty(file))
        {
            return;
        }

        using var scope = app.Services.CreateScope();
        var handlers = scope.ServiceProvider.GetServices<IRecipeStepHandler>().ToList();
        var recipe = JObject.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, file)));
        foreach (JObject step in recipe["steps"])
        {
            foreach (var handler in handlers)
            {
                await handler.ExecuteAsync(new RecipeExecutionContext { Name = (string)step["name"], Step = step });
            }
        }
    }
}
