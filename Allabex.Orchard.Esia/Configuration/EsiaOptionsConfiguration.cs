/*
 * Registers the "Esia" scheme and fills its options from the stored ESIA settings. GetSettings
 * treats the settings as absent until both the mnemonic and the certificate thumbprint are set.
 * Until then no scheme is added and the named options stay empty. The settings are loaded
 * synchronously, blocking on the async service.
 */
using Allabex.Orchard.Esia.Services;
using Allabex.Orchard.Esia.Settings;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Esia.Configuration;

/// <summary>
/// Adds the "Esia" scheme and fills its options from the site settings, once they hold a mnemonic
/// and a certificate thumbprint.
/// </summary>
public class EsiaOptionsConfiguration : IConfigureOptions<AuthenticationOptions>, IConfigureNamedOptions<EsiaOptions>
{
    private readonly IEsiaAuthenticationService _esiaAuthenticationService;

    public EsiaOptionsConfiguration(IEsiaAuthenticationService esiaAuthenticationService)
    {
        _esiaAuthenticationService = esiaAuthenticationService;
    }

    public void Configure(AuthenticationOptions options)
    {
        // With incomplete settings the scheme is never added, so EsiaHandler never runs.
        if (GetSettings() == null)
        {
            return;
        }

        options.AddScheme("Esia", builder =>
        {
            builder.DisplayName = "ESIA";
            builder.HandlerType = typeof(EsiaHandler);
        });
    }

    public void Configure(string name, EsiaOptions options)
    {
        var settings = GetSettings();
        // Options of any other scheme name are left as they are.
        if (name != "Esia" || settings == null)
        {
            return;
        }

        options.ClientId = settings.Mnemonic;
        // The secret sent is a signature made with this certificate for each request.
        options.ClientSecret = settings.CertificateThumbprint;
        options.Scope.Clear();
        // The scope setting is split on spaces, and empty pieces are dropped: "a  b" gives two
        // scopes, and a null setting gives none.
        foreach (var scope in (settings.Scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            options.Scope.Add(scope);
        }

        // Without a configured path, the default callback path of the options stays in place.
        if (settings.CallbackPath.HasValue)
        {
            options.CallbackPath = settings.CallbackPath;
        }

        // TestMode selects the test host; all three endpoints are then derived from the chosen
        // host.
        var address = settings.TestMode ? "https://esia-portal1.test.gosuslugi.ru" : "https://esia.gosuslugi.ru";
        options.AuthorizationEndpoint = address + "/aas/oauth2/ac";
        options.TokenEndpoint = address + "/aas/oauth2/te";
        options.UserInformationEndpoint = address + "/rs/prns";
    }

    /// <summary>
    /// Only the named overload sets values; the unnamed one does nothing.
    /// </summary>
    public void Configure(EsiaOptions options)
    {
    }

    private EsiaAuthenticationSettings GetSettings()
    {
        var settings = _esiaAuthenticationService.LoadSettingsAsync().GetAwaiter().GetResult();
        return string.IsNullOrEmpty(settings.Mnemonic) || string.IsNullOrEmpty(settings.CertificateThumbprint) ? null : settings;
    }
}
