// Stand-in for the OrchardCore CMS's content types and custom settings, which the host has none of.
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;

namespace OrchardCore.ContentManagement
{
    public interface IContentManager
    {
    }
}

namespace OrchardCore.ContentManagement.Metadata
{
    public interface IContentDefinitionManager
    {
        IEnumerable<ContentTypeDefinition> ListTypeDefinitions();
    }
}

namespace OrchardCore.ContentManagement.Metadata.Models
{
    public class ContentTypeDefinition
    {
        public JObject Settings { get; set; } = [];

        public T GetSettings<T>() => Settings.ToObject<T>();
    }
}

namespace OrchardCore.ContentManagement.Metadata.Settings
{
    public class ContentTypeSettings
    {
        public string Stereotype { get; set; }
    }
}

namespace OrchardCore.CustomSettings.Services
{
    public class CustomSettingsService
    {
    }
}

namespace OrchardCore.Recipes.Models
{
    /// <summary>One step of a recipe file: its "name" and the step's whole JSON object.</summary>
    public class RecipeExecutionContext
    {
        public string Name { get; set; }
        public JObject Step { get; set; }
    }
}

namespace OrchardCore.Recipes.Services
{
    /// <summary>Called for every step of a recipe; acts on the steps it knows by name.</summary>
    public interface IRecipeStepHandler
    {
        Task ExecuteAsync(RecipeExecutionContext context);
    }
}

namespace OrchardCore.Recipes
{
    public static class RecipeServiceCollectionExtensions
    {
        public static IServiceCollection AddRecipeExecutionStep<TImplementation>(this IServiceCollection services)
            where TImplementation : class, IRecipeStepHandler
        {
            return services.AddScoped<IRecipeStepHandler, TImplementation>();
        }
    }
}
