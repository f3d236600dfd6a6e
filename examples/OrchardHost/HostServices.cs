// The host's in-memory parts of the OrchardCore CMS: users, site settings, the tenant's release and
// the (empty) content types.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Environment.Shell;
using OrchardCore.Settings;
using OrchardCore.Users;
using OrchardCore.Users.Models;

namespace OrchardHost;

/// <summary>The users, in memory; a user's changes are made on the stored object itself.</summary>
public class UserStore : IUserLoginStore<IUser>, IQueryableUserStore<IUser>
{
    /// <summary>
    /// The only copy of the users; lock (_users) guards adds, removes and searches.
    /// </summary>
    private readonly List<User> _users = [];

    /// <summary>
    /// Queries run over a copy taken at the time of the call, so users added later don't appear in
    /// a query already built.
    /// </summary>
    public IQueryable<IUser> Users => _users.ToList().AsQueryable();

    public Task<string> GetUserIdAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult(((User)user).UserId);

    public Task<string> GetUserNameAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult(user.UserName);

    public Task SetUserNameAsync(IUser user, string userName, CancellationToken cancellationToken)
    {
        ((User)user).UserName = userName;
        return Task.CompletedTask;
    }

    public Task<string> GetNormalizedUserNameAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult(((User)user).NormalizedUserName);

    public Task SetNormalizedUserNameAsync(IUser user, string normalizedName, CancellationToken cancellationToken)
    {
        ((User)user).NormalizedUserName = normalizedName;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A user without an id gets a new GUID in format "n", 32 hex digits without hyphens; an id
    /// already set is kept, and the result is always success.
    /// </summary>
    public Task<IdentityResult> CreateAsync(IUser user, CancellationToken cancellationToken)
    {
        ((User)user).UserId ??= Guid.NewGuid().ToString("n");
        lock (_users)
        {
            _users.Add((User)user);
        }

        return Task.FromResult(IdentityResult.Success);
    }

    /// <summary>
    /// Nothing to write, since callers change the stored User object directly.
    /// </summary>
    public Task<IdentityResult> UpdateAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult(IdentityResult.Success);

    public Task<IdentityResult> DeleteAsync(IUser user, CancellationToken cancellationToken)
    {
        lock (_users)
        {
            _users.Remove((User)user);
        }

        return Task.FromResult(IdentityResult.Success);
    }

    public Task<IUser> FindByIdAsync(string userId, CancellationToken cancellationToken) => FindAsync(x => x.UserId == userId);

    /// <summary>
    /// Matches NormalizedUserName, which UserManager.CreateAsync fills in through
    /// SetNormalizedUserNameAsync before calling CreateAsync here.
    /// </summary>
    public Task<IUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken) => FindAsync(x => x.NormalizedUserName == normalizedUserName);

    /// <summary>
    /// Logins live on the User itself, so FindByLoginAsync searches every user's LoginInfos.
    /// </summary>
    public Task AddLoginAsync(IUser user, UserLoginInfo login, CancellationToken cancellationToken)
    {
        ((User)user).LoginInfos.Add(login);
        return Task.CompletedTask;
    }

    public Task RemoveLoginAsync(IUser user, string loginProvider, string providerKey, CancellationToken cancellationToken)
    {
        ((User)user).LoginInfos.RemoveAll(x => x.LoginProvider == loginProvider && x.ProviderKey == providerKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a copy, so the caller can't change the user's logins through the list.
    /// </summary>
    public Task<IList<UserLoginInfo>> GetLoginsAsync(IUser user, CancellationToken cancellationToken) => Task.FromResult<IList<UserLoginInfo>>(((User)user).LoginInfos.ToList());

    public Task<IUser> FindByLoginAsync(string loginProvider, string providerKey, CancellationToken cancellationToken) =>
        FindAsync(x => x.LoginInfos.Any(y => y.LoginProvider == loginProvider && y.ProviderKey == providerKey));

    public void Dispose()
    {
    }

    /// <summary>
    /// The first match wins; no match gives a completed task holding null, which UserManager passes
    /// on as no user.
    /// </summary>
    private Task<IUser> FindAsync(Func<User, bool> predicate)
    {
        lock (_users)
        {
            return Task.FromResult<IUser>(_users.FirstOrDefault(predicate));
        }
    }
}

/// <summary>Adds the user's roles to the signed-in user's claims.</summary>
public class RoleClaimsPrincipalFactory : UserClaimsPrincipalFactory<IUser>
{
    public RoleClaimsPrincipalFactory(UserManager<IUser> userManager, IOptions<IdentityOptions> optionsAccessor) : base(userManager, optionsAccessor)
    {
    }

    /// <summary>
    /// Each role name becomes a claim of the identity's role claim type, so User.IsInRole works:
    /// RoleNames ["Administrator"] gives one role claim "Administrator", which the permission
    /// handler matches against stereotype names.
    /// </summary>
    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(IUser user)
    {
        var identity = await base.GenerateClaimsAsync(user);
        identity.AddClaims(((User)user).RoleNames.Select(x => new Claim(identity.RoleClaimType, x)));
        return identity;
    }
}

public class SiteSettings : ISite
{
    public JObject Properties { get; init; } = [];
}

public class SiteService : ISiteService
{
    /// <summary>
    /// The stored settings; callers only get and give deep copies, so a loaded ISite can be edited
    /// freely and changes count only after UpdateSiteSettingsAsync.
    /// </summary>
    private SiteSettings _site = new();

    public Task<ISite> LoadSiteSettingsAsync() => Task.FromResult<ISite>(new SiteSettings { Properties = (JObject)_site.Properties.DeepClone() });

    public Task UpdateSiteSettingsAsync(ISite site)
    {
        // Replaced as a whole, so copies already handed out are not affected.
        _site = new SiteSettings { Properties = (JObject)site.Properties.DeepClone() };
        return Task.CompletedTask;
    }
}

/// <summary>
/// A release asked for during a request is done once the request's changes are saved: the
/// authentication schemes and their options are built again from the settings.
/// </summary>
public class ShellHost : IShellHost
{
    private readonly IServiceProvider _services;
    private readonly IAuthenticationSchemeProvider _schemes;
    private readonly IOptionsFactory<AuthenticationOptions> _optionsFactory;
    /// <summary>
    /// Set by a release request and never reset here, so after the first release every
    /// ApplyReleaseAsync rebuilds the schemes.
    /// </summary>
    private bool _released;

    public ShellHost(IServiceProvider services, IAuthenticationSchemeProvider schemes, IOptionsFactory<AuthenticationOptions> optionsFactory)
    {
        _services = services;
        _schemes = schemes;
        _optionsFactory = optionsFactory;
    }

    /// <summary>
    /// Only records the request; settings and eventSource are ignored, and the work waits for
    /// ApplyReleaseAsync.
    /// </summary>
    public Task ReleaseShellContextAsync(ShellSettings settings, bool eventSource = true)
    {
        _released = true;
        return Task.CompletedTask;
    }

    public async Task ApplyReleaseAsync()
    {
        if (!_released)
        {
            return;
        }

        // AuthenticationOptions are created fresh, so every configure step for them runs again
        // against the current settings.
        var schemes = _optionsFactory.Create(Options.DefaultName).Schemes.Select(x => x.Build()).ToList();
        // Registered schemes missing from the new options are removed.
        foreach (var scheme in await _schemes.GetAllSchemesAsync())
        {
            if (!schemes.Any(x => x.Name == scheme.Name))
            {
                _schemes.RemoveScheme(scheme.Name);
            }
        }

        foreach (var scheme in schemes)
        {
            // TryAddScheme leaves an already registered scheme of that name as it was; only its
            // options are refreshed below.
            _schemes.TryAddScheme(scheme);
            var handlerType = scheme.HandlerType;
            // Walks up the handler's base types to AuthenticationHandler<TOptions> to learn its
            // options type, e.g. a RemoteAuthenticationHandler<OAuthOptions> subclass ends at
            // AuthenticationHandler<OAuthOptions>; a handler type without that base runs out of
            // base types and throws.
            while (!handlerType.IsGenericType || handlerType.GetGenericTypeDefinition() != typeof(AuthenticationHandler<>))
            {
                handlerType = handlerType.BaseType;
            }

            // Removing the scheme's entry from that options type's IOptionsMonitorCache makes the
            // next handler read options built again.
            dynamic cache = _services.GetRequiredService(typeof(IOptionsMonitorCache<>).MakeGenericType(handlerType.GenericTypeArguments));
            cache.TryRemove(scheme.Name);
        }
    }
}

public class ContentManager : IContentManager
{
}

public class ContentDefinitionManager : IContentDefinitionManager
{
    /// <summary>
    /// No content types are defined, so anything listing them gets an empty sequence.
    /// </summary>
    public IEnumerable<ContentTypeDefinition> ListTypeDefinitions() => [];
}
