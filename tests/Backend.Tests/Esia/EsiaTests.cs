/*
 * Runs end-to-end tests of ESIA sign-in against a real host. EsiaHost is shared by every test in
 * the class as an xUnit class fixture. It creates a self-signed certificate and adds it to the
 * current user's personal store. It starts the EsiaStub app on a loopback port, reading people
 * from a users file. It then builds the host with a start recipe that names the certificate and
 * sets the ESIA endpoints to the stub. SignInAsync passes the host's challenge redirect to the
 * stub and the stub's redirect back to the host. Because the fixture is shared, tests that change
 * settings or the users file restore them before asserting, so other tests still see the recipe's
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Allabex.Cryptography.Exceptions;
using Allabex.Orchard.Esia;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Esia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OrchardCore.Security.Permissions;
using OrchardCore.Users;
using OrchardCore.Users.Models;
using Xunit;

namespace Backend.Tests.Esia;

/// <summary>
/// The ESIA stand-in on a free loopback port with its users file, a self-signed certificate in the
/// current user's personal store, and the host started with a recipe naming it. Person 1 signs in
/// first and so is the Administrator.
/// </summary>
public sealed class EsiaHost : IDisposable
{
    /// <summary>
    /// Tests use this path both to find the admin menu link and to GET or POST the settings form.
    /// </summary>
    public const string Settings = "/Admin/Settings/Allabex.Orchard.EsiaAuthentication";
    /// <summary>
    /// Public so tests and MssHost can rewrite the people the stub returns. The profile test shows
    /// the stub reads the file again after a rewrite.
    /// </summary>
    public readonly string UsersFile = Path.GetTempFileName();
    /// <summary>
    /// Holds the start recipe JSON for the host; Dispose deletes it.
    /// </summary>
    private readonly string _recipe = Path.GetTempFileName();
    /// <summary>
    /// Kept so Dispose can remove this same certificate from the store.
    /// </summary>
    private readonly X509Certificate2 _certificate;
    private readonly WebApplication _esia;
    public readonly WebApplicationFactory<OrchardHost.Program> Host;
    /// <summary>
    /// Client carrying person 1's sign-in cookies; tests that need administrator rights go through
    /// it.
    /// </summary>
    public readonly HttpClient Admin;

    public EsiaHost()
    {
        // The key is needed only while the certificate request is built and signed.
        using var rsa = RSA.Create(2048);
        // The validity window runs from a day before now to a day after, so the certificate is
        // valid while the tests run.
        _certificate = new CertificateRequest("CN=esia-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The recipe names the certificate only by thumbprint, so it must be in a store where a
        // lookup can find it. Dispose removes it again.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }

        // The users file is written before the stub starts because the stub gets its path on the
        // command line. This INN is the value the profile test restores.
        WriteUsers("771000000001");
        // Port 0 lets the system pick a free port; the bound address is read back from Urls after
        // Start.
        _esia = EsiaStub.Program.Build(["--urls", "http://127.0.0.1:0", "--Users", UsersFile]);
        _esia.Start();
        var esia = _esia.Urls.First();
        // Double-dollar raw string: single braces stay literal JSON and only the doubled braces
        // interpolate the thumbprint. The five values are the ones RecipeStepSetsTheFiveSettings
        // checks.
        File.WriteAllText(_recipe, $$"""
            {"steps":[{"name":"EsiaAuthenticationSettings","Mnemonic":"TESTSYS","CertificateThumbprint":"{{_certificate.Thumbprint}}",
            "Scope":"openid fullname","CallbackPath":"/signin-esia","TestMode":true}]}
            """);
        // StartRecipe makes the host run the recipe on setup. The three endpoint settings send the
        // authorization, token and user-information calls to the stub's paths.
        Host = new WebApplicationFactory<OrchardHost.Program>().WithWebHostBuilder(x => x
            .UseSetting("StartRecipe", _recipe)
            .UseSetting("Esia:AuthorizationEndpoint", esia + "/aas/oauth2/ac")
            .UseSetting("Esia:TokenEndpoint", esia + "/aas/oauth2/te")
            .UseSetting("Esia:UserInformationEndpoint", esia + "/rs/prns"));
        // A constructor cannot await, so it blocks. This is also the factory's first CreateClient,
        // which starts the host.
        Admin = SignInAsync(1).GetAwaiter().GetResult().Client;
    }

    /// <summary>Person 1 (INN given, two organisations), 2 untrusted, 3 trusted without organisations.</summary>
    public void WriteUsers(string inn) => File.WriteAllText(UsersFile, $$"""
        [{"oid":1,"lastName":"Иванов","firstName":"Иван","middleName":"Иванович","snils":"111-222-333 44","inn":"{{inn}}","trusted":true,
          "orgs":[{"ogrn":"1027700000001"},{"ogrn":"1027700000002"}]},
         {"oid":2,"lastName":"Петров","firstName":"Пётр","trusted":false},
         {"oid":3,"lastName":"Сидоров","firstName":"Сидор","trusted":true}]
        """);

    /// <summary>The sign-in page's "Esia" button, the person picked on the stand-in's page, back to the host.</summary>
    public async Task<(HttpClient Client, HttpResponseMessage Response)> SignInAsync(int oid)
    {
        // Redirects are not followed so each Location can be read and handed to the right client.
        // The factory client's cookie handling keeps what the challenge sets until the callback
        // comes back.
        var client = Host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Posting provider=Esia makes the host answer with a redirect to the stub's authorization
        // endpoint.
        var challenge = await client.PostAsync("/Account/ExternalLogin", new FormUrlEncodedContent([new("provider", "Esia")]));
        // The stub is a real server on loopback, which the factory's in-memory client cannot
        // reach, so a plain HttpClient is used.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Appending "&oid=" picks the person on the stub's page; it relies on the challenge
        // Location already having a query string. The stub's answer redirects back to the host's
        // callback.
        var back = await browser.GetAsync(challenge.Headers.Location + "&oid=" + oid);
        // The host's callback completes the sign-in through the stub's token and user-information
        // endpoints.
        var response = await client.GetAsync(back.Headers.Location);
        // Only one more redirect is followed. The result can itself be a redirect, such as the one
        // to /Admin that EsiaSignInSignsTheUserIn checks, or a refusal page.
        if (response.StatusCode == HttpStatusCode.Redirect)
        {
            response = await client.GetAsync(response.Headers.Location);
        }

        return (client, response);
    }

    /// <summary>
    /// Resolves from the host's root provider, without a scope.
    /// </summary>
    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public async Task<User> FindUserAsync(int oid)
    {
        // UserManager is resolved inside a scope. The user is looked up by login provider "Esia"
        // with the oid as key, and the result is null when that person never got an account.
        using var scope = Host.Services.CreateScope();
        return (User)await scope.ServiceProvider.GetRequiredService<UserManager<IUser>>().FindByLoginAsync("Esia", oid.ToString());
    }

    /// <summary>
    /// Each field is "name=value" split on '='. For example, Form("User", "FIO=x") gives the pair
    /// "User.FIO"="x", and "Mnemonic=" gives an empty value.
    /// </summary>
    public static FormUrlEncodedContent Form(string prefix, params string[] fields) =>
        new(fields.Select(x => x.Split('=')).Select(x => new KeyValuePair<string, string>(prefix + "." + x[0], x[1])));

    /// <summary>
    /// The host goes first, then the stub. Only then are the certificate and the temp files
    /// removed.
    /// </summary>
    public void Dispose()
    {
        Host.Dispose();
        _esia.DisposeAsync().AsTask().Wait();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_certificate);
        File.Delete(UsersFile);
        File.Delete(_recipe);
    }
}

/// <summary>
/// All tests share one EsiaHost, so any test that changes settings or users puts them back.
/// </summary>
public class EsiaTests : IClassFixture<EsiaHost>
{
    private readonly EsiaHost _host;

    public EsiaTests(EsiaHost host)
    {
        _host = host;
    }

    private Task<Allabex.Orchard.Esia.Settings.EsiaAuthenticationSettings> LoadSettingsAsync() => _host.Get<IEsiaAuthenticationService>().LoadSettingsAsync();

    [Fact]
    public async Task RecipeStepSetsTheFiveSettings()
    {
        // Reads the settings as the recipe in the fixture left them.
        var settings = await LoadSettingsAsync();

        // A certificate thumbprint is 40 hexadecimal characters, so only its length is checked.
        Assert.Equal(("TESTSYS", 40, "openid fullname", "/signin-esia", true),
            (settings.Mnemonic, settings.CertificateThumbprint.Length, settings.Scope, settings.CallbackPath.Value, settings.TestMode));
    }

    [Fact]
    public async Task AdministratorFindsTheMenuEntryAndSavesTheSettings()
    {
        // The recipe's settings are kept so they can be written back after the form post.
        var original = await LoadSettingsAsync();

        Assert.Contains($"href=\"{EsiaHost.Settings}\"", await _host.Admin.GetStringAsync("/Admin"));
        Assert.Contains("value=\"TESTSYS\"", await _host.Admin.GetStringAsync(EsiaHost.Settings));
        // The form's field names carry the EsiaAuthenticationSettings prefix; the posted
        // CallbackUrl field is read back as CallbackPath.
        var page = await (await _host.Admin.PostAsync(EsiaHost.Settings, EsiaHost.Form("EsiaAuthenticationSettings",
            "Mnemonic=OTHERSYS", "CertificateThumbprint=" + original.CertificateThumbprint, "Scope=openid", "CallbackUrl=/signin-other", "TestMode=false")))
            .Content.ReadAsStringAsync();
        var saved = await LoadSettingsAsync();
        // The original settings are restored before any assertion, so a failing assertion cannot
        // leave other tests with changed settings.
        await _host.Get<IEsiaAuthenticationService>().UpdateSettingsAsync(original);

        Assert.Contains("Saved.", page);
        Assert.Equal(("OTHERSYS", "openid", "/signin-other", false), (saved.Mnemonic, saved.Scope, saved.CallbackPath.Value, saved.TestMode));
    }

    [Fact]
    public async Task SettingsWithoutMnemonicOrWithARelativeCallbackAreRefused()
    {
        // Posts a form with only the mnemonic, a thumbprint and a callback; Scope and TestMode are
        // left out.
        async Task<string> PostAsync(string mnemonic, string callback) =>
            await (await _host.Admin.PostAsync(EsiaHost.Settings, EsiaHost.Form("EsiaAuthenticationSettings",
                "Mnemonic=" + mnemonic, "CertificateThumbprint=AB", "CallbackUrl=" + callback))).Content.ReadAsStringAsync();

        Assert.Contains("<li>Mnemonic is required</li>", await PostAsync("", "/signin-esia"));
        // A callback without a leading slash is refused as a path.
        Assert.Contains("<li>Invalid path</li>", await PostAsync("TESTSYS", "signin-esia"));
        // Neither refused post changed the stored mnemonic.
        Assert.Equal("TESTSYS", (await LoadSettingsAsync()).Mnemonic);
    }

    [Fact]
    public async Task UserWithoutThePermissionsGetsNeitherSection()
    {
        // Person 3 is trusted but signs in after the administrator, so the test expects no
        // permissions.
        var user = (await _host.SignInAsync(3)).Client;

        Assert.DoesNotContain(EsiaHost.Settings, await user.GetStringAsync("/Admin"));
        Assert.DoesNotContain("EsiaAuthenticationSettings.Mnemonic", await user.GetStringAsync(EsiaHost.Settings));
        Assert.DoesNotContain("User.FIO", await user.GetStringAsync("/Admin/User"));
    }

    [Fact]
    public async Task EsiaSignInSignsTheUserIn()
    {
        var (client, response) = await _host.SignInAsync(1);

        // The last response of SignInAsync is the unfollowed redirect to /Admin.
        Assert.Equal("/Admin", response.Headers.Location.OriginalString);
        // Expects the text "Esia-1" right before a button on the admin page.
        Assert.Contains("Esia-1 <button", await client.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task UntrustedAccountIsRefused()
    {
        var response = (await _host.SignInAsync(2)).Response;

        // The stub marks person 2 as untrusted. The host answers with this message as the whole
        // body.
        Assert.Equal("The ESIA account is not confirmed", await response.Content.ReadAsStringAsync());
        // A refused sign-in leaves no user with an Esia login.
        Assert.Null(await _host.FindUserAsync(2));
    }

    [Fact]
    public async Task UnknownThumbprintGivesCertificateNotFound()
    {
        var service = _host.Get<IEsiaAuthenticationService>();
        var settings = await service.LoadSettingsAsync();
        var thumbprint = settings.CertificateThumbprint;
        // The thumbprint is swapped for one no certificate has, so the next challenge fails to
        // find the certificate.
        settings.CertificateThumbprint = "ABCDEF";
        await service.UpdateSettingsAsync(settings);

        // This client follows redirects, so the error body from the challenge is read directly.
        var client = _host.Host.CreateClient();
        var response = await client.PostAsync("/Account/ExternalLogin", new FormUrlEncodedContent([new("provider", "Esia")]));
        // Restored before asserting so other tests keep a usable certificate.
        settings.CertificateThumbprint = thumbprint;
        await service.UpdateSettingsAsync(settings);

        // The expected text is built from the same exception type and arguments rather than
        // written out.
        Assert.Equal(new CertificateNotFoundException(X509FindType.FindByThumbprint, "ABCDEF").Message, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignInStoresTheProfileAndUpdatesItOnlyOnChange()
    {
        // Person 1 already signed in when the fixture was built; this sign-in's profile is the
        // base for comparison.
        await _host.SignInAsync(1);
        var first = (await _host.FindUserAsync(1)).Properties[nameof(EsiaUserProfile)].ToObject<EsiaUserProfile>();
        await _host.SignInAsync(1);
        // A sign-in with identical data must leave UpdatedAt as it was.
        var same = (await _host.FindUserAsync(1)).Properties[nameof(EsiaUserProfile)].ToObject<EsiaUserProfile>();
        // Only the INN changes, so the third sign-in brings a different profile. The file is
        // restored right after, before anything is checked.
        _host.WriteUsers("772000000009");
        await _host.SignInAsync(1);
        _host.WriteUsers("771000000001");
        var changed = (await _host.FindUserAsync(1)).Properties[nameof(EsiaUserProfile)].ToObject<EsiaUserProfile>();

        Assert.Equal(("Иванов Иван Иванович", "111-222-333 44", "771000000001", "1027700000001,1027700000002"), (first.FIO, first.SNILS, first.INN, first.OGRNS));
        Assert.Equal(first.UpdatedAt, same.UpdatedAt);
        Assert.Equal("772000000009", changed.INN);
        Assert.True(changed.UpdatedAt > first.UpdatedAt);
    }

    [Fact]
    public async Task SignInThroughAnotherProviderLeavesTheProfile()
    {
        await _host.SignInAsync(1);
        using var scope = _host.Host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<IUser>>();
        var user = await _host.FindUserAsync(1);

        // Only the sign-in manager and user manager are given; the handler is expected to leave
        // the ESIA profile alone for a login from another provider.
        await new LoginFormEventHandler(null, new OtherProviderSignIn(users, scope.ServiceProvider), null, null, null, users).LoggedInAsync(user);

        Assert.Equal("111-222-333 44", user.Properties[nameof(EsiaUserProfile)].ToObject<EsiaUserProfile>().SNILS);
    }

    /// <summary>An external sign-in in progress through a provider other than ESIA, with none of its claims.</summary>
    private sealed class OtherProviderSignIn(UserManager<IUser> users, IServiceProvider services) : SignInManager<IUser>(users,
        services.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>(), services.GetRequiredService<IUserClaimsPrincipalFactory<IUser>>(), null, null, null, null)
    {
        /// <summary>
        /// Returns a fixed login with provider "Other" and an empty identity, so no ESIA claims are
        /// present.
        /// </summary>
        public override Task<ExternalLoginInfo> GetExternalLoginInfoAsync(string expectedXsrf = null) =>
            Task.FromResult(new ExternalLoginInfo(new ClaimsPrincipal(new ClaimsIdentity()), "Other", "1", "Other"));
    }

    [Fact]
    public async Task UserEditorShowsAndSavesTheProfile()
    {
        // Makes sure person 1's profile exists before the Admin client, which is person 1, opens
        // its own user editor.
        await _host.SignInAsync(1);

        Assert.Contains("value=\"Иванов Иван Иванович\"", await _host.Admin.GetStringAsync("/Admin/User"));
        // The fields post under the "User" prefix and are expected to replace all four profile
        // values.
        await _host.Admin.PostAsync("/Admin/User", EsiaHost.Form("User", "FIO=Иванов И. И.", "SNILS=1", "INN=2", "OGRNS=3"));
        var profile = (await _host.FindUserAsync(1)).Properties[nameof(EsiaUserProfile)].ToObject<EsiaUserProfile>();
        Assert.Equal(("Иванов И. И.", "1", "2", "3"), (profile.FIO, profile.SNILS, profile.INN, profile.OGRNS));
    }

    [Fact]
    public async Task AdministratorHoldsBothPermissionsByDefault()
    {
        using var scope = _host.Host.Services.CreateScope();
        var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
        // Giving the identity an authentication type makes it authenticated. The Administrator
        // role claim alone is what is tested.
        var administrator = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, "Administrator")], "test"));
        var permissions = new List<string>();
        // Collects permission names from every registered provider, in order. The exact-list
        // assertion means these two are the only permissions any provider declares.
        foreach (var provider in scope.ServiceProvider.GetServices<IPermissionProvider>())
        {
            permissions.AddRange((await provider.GetPermissionsAsync()).Select(x => x.Name));
        }

        Assert.Equal(new[] { "ManageEsiaAuthentication", "ManageOwnEsiaUserProfile" }, permissions);
        Assert.True(await authorization.AuthorizeAsync(administrator, Permissions.ManageEsiaAuthentication));
        Assert.True(await authorization.AuthorizeAsync(administrator, Permissions.ManageOwnEsiaUserProfile));
        // An anonymous identity must not get the profile permission.
        Assert.False(await authorization.AuthorizeAsync(new ClaimsPrincipal(new ClaimsIdentity()), Permissions.ManageOwnEsiaUserProfile));
    }
}
