/*
 * Hooks into the login form events and does real work only after a successful sign-in. When that
 * sign-in came through the "Esia" external provider, it copies the FIO, SNILS, INN and OGRNS
 * claims into an EsiaUserProfile object. That profile is stored as JSON in the user's Properties
 * under the key "EsiaUserProfile". The user is saved through UserManager only when at least one
 * value differs from what was stored. The other event methods return completed tasks and never
 * block or alter a login.
 */
using System.Security.Claims;

using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Esia.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Metadata.Settings;
using OrchardCore.CustomSettings.Services;
using OrchardCore.Settings;
using OrchardCore.Users;
using OrchardCore.Users.Events;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Esia;

public class LoginFormEventHandler : ILoginFormEvent
{
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly SignInManager<IUser> signInManager;
    private readonly IContentManager contentManager;
    private readonly IContentDefinitionManager contentDefinitionManager;
    private readonly CustomSettingsService customSettingsService;
    private readonly UserManager<IUser> userManager;

    public LoginFormEventHandler(
        IHttpContextAccessor httpContextAccessor,
        SignInManager<IUser> signInManager,
        IContentManager contentManager,
        IContentDefinitionManager contentDefinitionManager,
        CustomSettingsService customSettingsService,
        UserManager<IUser> userManager)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.signInManager = signInManager;
        this.contentManager = contentManager;
        this.contentDefinitionManager = contentDefinitionManager;
        this.customSettingsService = customSettingsService;
        this.userManager = userManager;
    }

    /// <summary>
    /// Lockout is not acted on here.
    /// </summary>
    public Task IsLockedOutAsync(IUser user)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs after any sign-in. Profile sync is skipped when there is no external login in progress,
    /// when the user is not the built-in User type, when that login is not through "Esia", or when
    /// no "Esia" login is linked to the account.
    /// </summary>
    public async Task LoggedInAsync(IUser user)
    {
        // This reads the external authentication cookie. It is null for local password sign-ins,
        // so only external logins continue.
        var loginInfo = await this.signInManager.GetExternalLoginInfoAsync();
        if (loginInfo == null)
        {
            return;
        }

        // Properties and LoginInfos exist only on the concrete User class, so other IUser
        // implementations are skipped.
        if (user is not User trueUser)
        {
            return;
        }

        // проверить, вошли мы с помощью Esia

        if (loginInfo.LoginProvider != "Esia" || !trueUser.LoginInfos.Where(x => x.LoginProvider == "Esia").Any())
        {
            return;
        }

        await UpdateUserByInfoAsync(trueUser, loginInfo);
    }

    private async Task UpdateUserByInfoAsync(User user, ExternalLoginInfo info)
    {
        // Materialised once so the four claim lookups below scan a list instead of re-enumerating
        // the principal.
        var serviceClaims = info.Principal.GetSerializableClaims().ToList();
        bool userIsUpdated = false;

        JToken esiaUserProfileJToken;
        EsiaUserProfile esiaUserProfile;

        // With no stored profile, a blank one is used with every field null. Any non-null claim
        // then counts as a change and triggers a save.
        if (user.Properties.TryGetValue(nameof(EsiaUserProfile), out esiaUserProfileJToken))
        {
            esiaUserProfile = user.Properties.GetValue(nameof(EsiaUserProfile)).ToObject<EsiaUserProfile>();
        }
        else
        {
            esiaUserProfile = new EsiaUserProfile();
        }
        bool esiaUserProfileIsUpdated = false;

        // Only the first claim of each type is taken. A missing claim yields null and overwrites a
        // stored value. For example, a stored INN with no esia_inn claim becomes null and marks
        // the profile updated.
        var fioClaimValue = serviceClaims.Where(x => x.Type == "esia_name").FirstOrDefault()?.Value;
        if (esiaUserProfile.FIO != fioClaimValue)
        {
            esiaUserProfile.FIO = fioClaimValue;
            esiaUserProfileIsUpdated = true;
        }

        var snilsClaimValue = serviceClaims.Where(x => x.Type == "esia_snils").FirstOrDefault()?.Value;
        if (esiaUserProfile.SNILS != snilsClaimValue)
        {
            esiaUserProfile.SNILS = snilsClaimValue;
            esiaUserProfileIsUpdated = true;
        }

        var innClaimValue = serviceClaims.Where(x => x.Type == "esia_inn").FirstOrDefault()?.Value;
        if (esiaUserProfile.INN != innClaimValue)
        {
            esiaUserProfile.INN = innClaimValue;
            esiaUserProfileIsUpdated = true;
        }

        var ogrnsClaimValue = serviceClaims.Where(x => x.Type == "esia_ogrns").FirstOrDefault()?.Value;
        if (esiaUserProfile.OGRNS != ogrnsClaimValue)
        {
            esiaUserProfile.OGRNS = ogrnsClaimValue;
            esiaUserProfileIsUpdated = true;
        }

        if (esiaUserProfileIsUpdated)
        {
            // The timestamp moves only when a value changed, so it records the last differing sync
            // rather than the last login.
            esiaUserProfile.UpdatedAt = DateTime.UtcNow;
            user.Properties[nameof(EsiaUserProfile)] = JObject.FromObject(esiaUserProfile);
            userIsUpdated = true;
        }

        // Skipping UpdateAsync when nothing differs avoids a user-store write on every login.
        if (userIsUpdated)
        {
            await this.userManager.UpdateAsync(user);
        }
    }

    /// <summary>
    /// Selects content types whose ContentTypeSettings stereotype equals "CustomUserSettings".
    /// </summary>
    private IEnumerable<ContentTypeDefinition> GetContentTypeDefinitions()
    {
        return this.contentDefinitionManager.ListTypeDefinitions().Where(x => x.GetSettings<ContentTypeSettings>().Stereotype == "CustomUserSettings");
    }

    /// <summary>
    /// reportError is never called, so this handler never rejects a login attempt.
    /// </summary>
    public Task LoggingInAsync(string userName, Action<string, string> reportError)
    {
        return Task.CompletedTask;
    }

    public Task LoggingInFailedAsync(string userName)
    {
        return Task.CompletedTask;
    }

    public Task LoggingInFailedAsync(IUser user)
    {
        return Task.CompletedTask;
    }
}
