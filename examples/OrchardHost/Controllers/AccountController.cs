/*
 * Handles sign-in through external schemes only. Login lists the schemes, ExternalLogin challenges
 * one with a callback URL, and ExternalLoginCallback reads the external login, finds or creates a
 * local user, signs them in and runs the login events. The external cookie is cleared afterwards,
 * and LogOff ends the local session.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.Users;
using OrchardCore.Users.Events;
using OrchardCore.Users.Models;

namespace OrchardHost.Controllers;

/// <summary>Sign-in with the external schemes; the first user who signs in is the Administrator.</summary>
public class AccountController : Controller
{
    private readonly SignInManager<IUser> _signInManager;
    private readonly UserManager<IUser> _userManager;
    private readonly IEnumerable<ILoginFormEvent> _loginFormEvents;

    public AccountController(SignInManager<IUser> signInManager, UserManager<IUser> userManager, IEnumerable<ILoginFormEvent> loginFormEvents)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _loginFormEvents = loginFormEvents;
    }

    [HttpGet("/Account/Login")]
    public async Task<IActionResult> Login(string returnUrl = null)
    {
        ViewBag.ReturnUrl = returnUrl;
        return View(await _signInManager.GetExternalAuthenticationSchemesAsync());
    }

    [HttpPost("/Account/ExternalLogin")]
    public IActionResult ExternalLogin(string provider, string returnUrl = null)
    {
        // returnUrl rides in the callback URL so the callback can redirect there after sign-in.
        var redirectUrl = Url.Action(nameof(ExternalLoginCallback), new { returnUrl });
        return Challenge(_signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl), provider);
    }

    [HttpGet("/Account/ExternalLoginCallback")]
    public async Task<IActionResult> ExternalLoginCallback(string returnUrl = null)
    {
        var info = await _signInManager.GetExternalLoginInfoAsync();
        // No external login info, e.g. the callback opened directly, sends the user back to the
        // login page.
        if (info == null)
        {
            return RedirectToAction(nameof(Login));
        }

        var user = await _userManager.FindByLoginAsync(info.LoginProvider, info.ProviderKey);
        if (user == null)
        {
            // A new local user is named provider-key, e.g. provider P and key 42 give "P-42".
            user = new User { UserName = info.LoginProvider + "-" + info.ProviderKey };
            if (!_userManager.Users.Any())
            {
                ((User)user).RoleNames.Add("Administrator");
            }

            // The user is created before the login is attached, so later FindByLoginAsync calls
            // find them.
            await _userManager.CreateAsync(user);
            await _userManager.AddLoginAsync(user, info);
        }

        await _signInManager.SignInAsync(user, false, info.LoginProvider);
        foreach (var loginFormEvent in _loginFormEvents)
        {
            await loginFormEvent.LoggedInAsync(user);
        }

        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
        // LocalRedirect throws for a returnUrl that isn't local; with no returnUrl the user lands
        // on /Admin.
        return LocalRedirect(returnUrl ?? "/Admin");
    }

    [HttpPost("/Account/LogOff")]
    public async Task<IActionResult> LogOff()
    {
        await _signInManager.SignOutAsync();
        return Redirect("/Account/Login");
    }
}
