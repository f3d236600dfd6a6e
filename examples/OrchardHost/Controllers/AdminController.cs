/*
 * Serves the admin area. Index builds the "admin" navigation from every provider and keeps only
 * the items whose permissions the user holds. The settings and user pages share EditorAsync, which
 * asks each display driver for an editor shape or, on a post, lets it bind the form through this
 * controller as IUpdateModel. A post saves the model only while ModelState stays valid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Navigation;
using OrchardCore.Settings;
using OrchardCore.Users;
using OrchardCore.Users.Models;

namespace OrchardHost.Controllers;

/// <summary>The admin menu, the site settings editor of a group and the signed-in user's editor.</summary>
[Authorize]
public class AdminController : Controller, IUpdateModel
{
    private readonly IAuthorizationService _authorizationService;
    private readonly ISiteService _siteService;
    private readonly ShellHost _shellHost;
    private readonly UserManager<IUser> _userManager;

    public AdminController(IAuthorizationService authorizationService, ISiteService siteService, ShellHost shellHost, UserManager<IUser> userManager)
    {
        _authorizationService = authorizationService;
        _siteService = siteService;
        _shellHost = shellHost;
        _userManager = userManager;
    }

    [HttpGet("/Admin")]
    public async Task<IActionResult> Index([FromServices] IEnumerable<INavigationProvider> navigationProviders)
    {
        var builder = new NavigationBuilder();
        foreach (var navigationProvider in navigationProviders)
        {
            await navigationProvider.BuildNavigationAsync("admin", builder);
        }

        var items = new List<NavigationItemBuilder>();
        foreach (var item in builder.Items)
        {
            // An item with no permissions passes, since All over an empty array is true; only
            // top-level items are checked, and their children are kept as built.
            if ((await Task.WhenAll(item.Permissions.Select(x => _authorizationService.AuthorizeAsync(User, x)))).All(x => x))
            {
                items.Add(item);
            }
        }

        return View(items);
    }

    /// <summary>
    /// Area and ActionName give these actions the route values area OrchardCore.Settings,
    /// controller Admin and action Index, so a URL built from those values and a groupId maps here.
    /// </summary>
    [Area("OrchardCore.Settings"), ActionName("Index"), HttpGet("/Admin/Settings/{groupId}")]
    public async Task<IActionResult> Settings(string groupId, [FromServices] IEnumerable<IDisplayDriver<ISite>> drivers)
    {
        return await EditorAsync(await _siteService.LoadSiteSettingsAsync(), drivers, groupId, false);
    }

    [Area("OrchardCore.Settings"), ActionName("Index"), HttpPost("/Admin/Settings/{groupId}")]
    public async Task<IActionResult> SettingsPost(string groupId, [FromServices] IEnumerable<IDisplayDriver<ISite>> drivers)
    {
        // LoadSiteSettingsAsync returns a deep copy; drivers edit that copy and only
        // UpdateSiteSettingsAsync stores it, so an invalid post leaves the stored settings
        // unchanged.
        var site = await _siteService.LoadSiteSettingsAsync();
        var result = await EditorAsync(site, drivers, groupId, true);
        if (ModelState.IsValid)
        {
            await _siteService.UpdateSiteSettingsAsync(site);
            // Comes after the save and does work only if a driver asked ShellHost for a release
            // while updating.
            await _shellHost.ApplyReleaseAsync();
        }

        return result;
    }

    [HttpGet("/Admin/User")]
    public async Task<IActionResult> EditUser([FromServices] IEnumerable<IDisplayDriver<User>> drivers)
    {
        return await EditorAsync((User)await _userManager.GetUserAsync(User), drivers, null, false);
    }

    [HttpPost("/Admin/User")]
    public async Task<IActionResult> EditUserPost([FromServices] IEnumerable<IDisplayDriver<User>> drivers)
    {
        var user = (User)await _userManager.GetUserAsync(User);
        var result = await EditorAsync(user, drivers, null, true);
        if (ModelState.IsValid)
        {
            // With the in-memory UserStore this only reports success; the drivers have already
            // changed the stored User.
            await _userManager.UpdateAsync(user);
        }

        return result;
    }

    /// <summary>The drivers' shapes of the group; on a post the drivers first take the form.</summary>
    private async Task<IActionResult> EditorAsync<TModel>(TModel model, IEnumerable<IDisplayDriver<TModel>> drivers, string groupId, bool update)
    {
        var context = new BuildEditorContext { GroupId = groupId, Updater = this };
        var shapes = new List<ShapeResult>();
        foreach (var driver in drivers)
        {
            // Only ShapeResults whose Group equals groupId are kept; for the user editor groupId
            // is null, so only shapes without a group appear, and other result kinds are dropped.
            var result = update ? await driver.UpdateEditorAsync(model, context) : await driver.BuildEditorAsync(model, context);
            if (result is ShapeResult shape && shape.Group == groupId)
            {
                shapes.Add(shape);
            }
        }

        // True only for a post that left ModelState valid.
        ViewBag.Saved = update && ModelState.IsValid;
        return View("Editor", shapes);
    }
}
