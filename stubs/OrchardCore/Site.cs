// Stand-in for the OrchardCore CMS's site settings and shell (tenant) types.
using OrchardCore.DisplayManagement.Entities;

namespace OrchardCore.Settings
{
    /// <summary>The site's settings; each section lives under its type name.</summary>
    public interface ISite : IEntity
    {
    }

    public interface ISiteService
    {
        /// <summary>A copy of the settings to change and save with UpdateSiteSettingsAsync.</summary>
        Task<ISite> LoadSiteSettingsAsync();

        Task UpdateSiteSettingsAsync(ISite site);
    }
}

namespace OrchardCore.Environment.Shell
{
    public class ShellSettings
    {
    }

    public interface IShellHost
    {
        /// <summary>Asks for the tenant's services to be built again from the saved settings once the request's changes are saved.</summary>
        Task ReleaseShellContextAsync(ShellSettings settings, bool eventSource = true);
    }
}
