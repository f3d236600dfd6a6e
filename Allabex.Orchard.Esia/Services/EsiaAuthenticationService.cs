/*
 * Reads and writes the ESIA settings as a section of the site settings. An update loads the site
 * settings, replaces the section, and saves the whole site settings again.
 */
using Allabex.Orchard.Esia.Settings;

using OrchardCore.DisplayManagement.Entities;
using OrchardCore.Settings;

namespace Allabex.Orchard.Esia.Services;

/// <summary>
/// Keeps the ESIA settings as a section of the site settings.
/// </summary>
public class EsiaAuthenticationService : IEsiaAuthenticationService
{
    private readonly ISiteService _siteService;

    public EsiaAuthenticationService(ISiteService siteService)
    {
        _siteService = siteService;
    }

    public async Task<EsiaAuthenticationSettings> LoadSettingsAsync()
    {
        var site = await _siteService.LoadSiteSettingsAsync();
        return site.As<EsiaAuthenticationSettings>();
    }

    public async Task UpdateSettingsAsync(EsiaAuthenticationSettings settings)
    {
        var site = await _siteService.LoadSiteSettingsAsync();
        // Put stores the section under the settings type, replacing any earlier value.
        site.Put(settings);
        await _siteService.UpdateSiteSettingsAsync(site);
    }
}
