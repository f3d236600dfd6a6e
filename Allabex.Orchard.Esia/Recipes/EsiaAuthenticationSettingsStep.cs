/*
 * Applies an "EsiaAuthenticationSettings" recipe step. The step's JSON is deserialised into
 * EsiaLoginSettingsStepModel and copied over the settings currently loaded through
 * IEsiaAuthenticationService. The result is then written back through the same service.
 */
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using Allabex.Orchard.Esia.Services;
using Allabex.Orchard.Esia.Settings;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using Newtonsoft.Json;

using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;
using OrchardCore.Security.Services;

namespace Allabex.Orchard.Esia.Recipes;

public class EsiaAuthenticationSettingsStep : IRecipeStepHandler
{
    private readonly IEsiaAuthenticationService _esiaAuthenticationService;

    public EsiaAuthenticationSettingsStep(IEsiaAuthenticationService esiaLoginService)
    {
        _esiaAuthenticationService = esiaLoginService;
    }

    public async Task ExecuteAsync(RecipeExecutionContext context)
    {
        // The step name is matched case-insensitively, and every other step is ignored.
        if (!string.Equals(context.Name, "EsiaAuthenticationSettings", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Newtonsoft matches property names case-insensitively by default. A property absent from
        // the JSON stays null, or false for TestMode.
        var model = context.Step.ToObject<EsiaLoginSettingsStepModel>();

        var esiaAuthenticationSettings = await _esiaAuthenticationService.LoadSettingsAsync();
        // Every field is overwritten, so values omitted from the recipe clear what was stored
        // rather than keeping it.
        esiaAuthenticationSettings.Mnemonic = model.Mnemonic;
        esiaAuthenticationSettings.CertificateThumbprint = model.CertificateThumbprint;
        esiaAuthenticationSettings.Scope = model.Scope;
        esiaAuthenticationSettings.TestMode = model.TestMode;
        // The string converts implicitly to PathString; null or empty gives a path with no value.
        esiaAuthenticationSettings.CallbackPath = model.CallbackPath;

        await _esiaAuthenticationService.UpdateSettingsAsync(esiaAuthenticationSettings);
    }
}

/// <summary>
/// Shape of the recipe step's JSON, mirroring EsiaAuthenticationSettings but with CallbackPath as a
/// plain string.
/// </summary>
public class EsiaLoginSettingsStepModel
{
    public string Mnemonic { get; set; }
    public string CertificateThumbprint { get; set; }
    public string Scope { get; set; }
    public string CallbackPath { get; set; }
    public bool TestMode { get; set; }
}
