/*
 * Adds an ESIA profile editor to the user editor for those holding ManageOwnEsiaUserProfile. The
 * profile lives as JSON in the user's Properties under the key "EsiaUserProfile". EditAsync shows
 * the stored profile, or an empty one if none is stored. UpdateAsync binds the form, writes the
 * profile back only when it differs from the stored one, and then shows the editor again.
 */
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Esia.ViewModels;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

using Newtonsoft.Json.Linq;

using OrchardCore.DisplayManagement.Views;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Esia.Drivers;

/// <summary>
/// Shows and edits the user's ESIA profile in the user editor.
/// </summary>
public class EsiaUserProfileDisplayDriver : DisplayDriver<User>
{
    private readonly IAuthorizationService _authorizationService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public EsiaUserProfileDisplayDriver(IAuthorizationService authorizationService, IHttpContextAccessor httpContextAccessor)
    {
        _authorizationService = authorizationService;
        _httpContextAccessor = httpContextAccessor;
    }

    public override async Task<IDisplayResult> EditAsync(User user, BuildEditorContext context)
    {
        if (!await _authorizationService.AuthorizeAsync(_httpContextAccessor.HttpContext?.User, Permissions.ManageOwnEsiaUserProfile))
        {
            // Returning null renders no shape, so unauthorized users never see the fields.
            return null;
        }

        var profile = GetProfile(user);
        return Initialize<EditEsiaUserProfileViewModel>("EsiaUserProfile_Edit", model =>
        {
            model.FIO = profile.FIO;
            model.SNILS = profile.SNILS;
            model.INN = profile.INN;
            model.OGRNS = profile.OGRNS;
        }).Location("Content:2");
    }

    public override async Task<IDisplayResult> UpdateAsync(User user, BuildEditorContext context)
    {
        if (!await _authorizationService.AuthorizeAsync(_httpContextAccessor.HttpContext?.User, Permissions.ManageOwnEsiaUserProfile))
        {
            return null;
        }

        var model = new EditEsiaUserProfileViewModel();
        // If binding fails, nothing is stored, and the editor is still shown again below.
        if (await context.Updater.TryUpdateModelAsync(model, Prefix))
        {
            var profile = new EsiaUserProfile { FIO = model.FIO, SNILS = model.SNILS, INN = model.INN, OGRNS = model.OGRNS };
            // As at sign-in, UpdatedAt moves only when a value changed.
            if (!profile.Equals(GetProfile(user)))
            {
                profile.UpdatedAt = DateTime.UtcNow;
                // The whole profile replaces the stored object, so fields not set above are not
                // kept.
                user.Properties[nameof(EsiaUserProfile)] = JObject.FromObject(profile);
            }
        }

        // Calling EditAsync here runs the permission check again and shows the values just saved.
        return await EditAsync(user, context);
    }

    private static EsiaUserProfile GetProfile(User user)
    {
        return user.Properties.GetValue(nameof(EsiaUserProfile))?.ToObject<EsiaUserProfile>() ?? new EsiaUserProfile();
    }
}
