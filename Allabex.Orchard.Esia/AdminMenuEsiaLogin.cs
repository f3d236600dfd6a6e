/*
 * Adds an "ESIA authentication" entry to the admin menu that opens the site settings editor for
 * the group named after the feature id. Only users holding ManageEsiaAuthentication see the entry.
 */
using OrchardCore.Navigation;

namespace Allabex.Orchard.Esia;

/// <summary>
/// The admin menu entry of the ESIA settings.
/// </summary>
public class AdminMenuEsiaLogin : INavigationProvider
{
    public Task BuildNavigationAsync(string name, NavigationBuilder builder)
    {
        // Every other menu is left untouched; the name is compared without regard to case.
        if (!string.Equals(name, "admin", StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        builder.Add("ESIA authentication", item => item
            .Action("Index", "Admin", new { area = "OrchardCore.Settings", groupId = "Allabex.Orchard.EsiaAuthentication" })
            .Permission(Permissions.ManageEsiaAuthentication));

        return Task.CompletedTask;
    }
}
