/*
 * Renders and saves the Esia authentication section of the site settings editor. EditAsync checks
 * the ManageEsiaAuthentication permission and fills the view model from the stored settings.
 * UpdateAsync acts only on posts for the "Allabex.Orchard.EsiaAuthentication" group. It binds and
 * validates the posted form, then copies the values onto the settings. It then releases the
 * tenant's shell so that services are rebuilt with the new values. Both paths end by returning the
 * editor shape from EditAsync.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

using Allabex.Orchard.Esia.Settings;
using Allabex.Orchard.Esia.ViewModels;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using OrchardCore.DisplayManagement.Entities;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Environment.Shell;
using OrchardCore.Settings;

namespace Allabex.Orchard.Esia.Drivers;

/// <summary>
/// Represents a display driver for the Esia authentication settings.
/// </summary>
public class EsiaAuthenticationSettingsDisplayDriver : SectionDisplayDriver<ISite, EsiaAuthenticationSettings>
{
    private readonly IAuthorizationService _authorizationService;
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IShellHost _shellHost;
    private readonly ShellSettings _shellSettings;
    private readonly ILogger _logger;

    public EsiaAuthenticationSettingsDisplayDriver(
        IAuthorizationService authorizationService,
        IDataProtectionProvider dataProtectionProvider,
        IHttpContextAccessor httpContextAccessor,
        IShellHost shellHost,
        ShellSettings shellSettings,
        ILogger<EsiaAuthenticationSettingsDisplayDriver> logger)
    {
        _authorizationService = authorizationService;
        _dataProtectionProvider = dataProtectionProvider;
        _httpContextAccessor = httpContextAccessor;
        _shellHost = shellHost;
        _shellSettings = shellSettings;
        _logger = logger;
    }

    /// <inheritdoc />
    public override async Task<IDisplayResult> EditAsync(EsiaAuthenticationSettings settings, BuildEditorContext context)
    {
        var user = _httpContextAccessor.HttpContext?.User;

        // A null result means no editor shape is shown, so users without the permission never see
        // the section.
        if (!await _authorizationService.AuthorizeAsync(user, Permissions.ManageEsiaAuthentication))
        {
            return null;
        }

        return Initialize<EsiaAuthenticationSettingsViewModel>("EsiaAuthenticationSettings_Edit", model =>
        {
            model.Mnemonic = settings.Mnemonic;
            model.CertificateThumbprint = settings.CertificateThumbprint;
            model.Scope = settings.Scope;
            model.TestMode = settings.TestMode;
            // PathString has no value when it is null or empty, so CallbackUrl stays null and the
            // form field renders blank.
            if (settings.CallbackPath.HasValue)
            {
                model.CallbackUrl = settings.CallbackPath.Value;
            }
        }).Location("Content:5").OnGroup("Allabex.Orchard.EsiaAuthentication");
    }

    /// <inheritdoc />
    public override async Task<IDisplayResult> UpdateAsync(EsiaAuthenticationSettings settings, BuildEditorContext context)
    {
        // Posts for other settings groups skip binding and saving, and still fall through to
        // EditAsync below.
        if (context.GroupId == "Allabex.Orchard.EsiaAuthentication")
        {
            var user = _httpContextAccessor.HttpContext?.User;

            if (!await _authorizationService.AuthorizeAsync(user, Permissions.ManageEsiaAuthentication))
            {
                return null;
            }

            var model = new EsiaAuthenticationSettingsViewModel();

            // Binding uses the driver's Prefix. The view model's attributes fill ModelState:
            // Mnemonic and CertificateThumbprint are required, and CallbackUrl must match a path
            // pattern.
            await context.Updater.TryUpdateModelAsync(model, Prefix);

            if (context.Updater.ModelState.IsValid)
            {
                settings.Mnemonic = model.Mnemonic;
                settings.CertificateThumbprint = model.CertificateThumbprint;
                settings.Scope = model.Scope;
                settings.TestMode = model.TestMode;
                // The validated string becomes a PathString through implicit conversion. The regex
                // on CallbackUrl only accepts values that start with '/'.
                settings.CallbackPath = model.CallbackUrl;

                // Release the tenant to apply the settings.
                await _shellHost.ReleaseShellContextAsync(_shellSettings, true);
            }
        }

        // The returned editor is built from settings, and settings are left unchanged when
        // validation failed.
        return await EditAsync(settings, context);
    }
}
