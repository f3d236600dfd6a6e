/*
 * Loads and saves the ESIA settings; both the sign service and the options setup read the settings
 * through this interface.
 */
using Allabex.Orchard.Esia.Settings;

namespace Allabex.Orchard.Esia.Services;

public interface IEsiaAuthenticationService
{
    Task<EsiaAuthenticationSettings> LoadSettingsAsync();

    Task UpdateSettingsAsync(EsiaAuthenticationSettings settings);
}
