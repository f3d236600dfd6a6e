// Stand-in for the OrchardCore CMS's navigation: menu providers and the menu they build.
using OrchardCore.Security.Permissions;

namespace OrchardCore.Navigation
{
    public interface INavigationProvider
    {
        /// <summary>Adds the provider's entries to the menu called name ("admin" for the admin menu).</summary>
        Task BuildNavigationAsync(string name, NavigationBuilder builder);
    }

    public class NavigationBuilder
    {
        public List<NavigationItemBuilder> Items { get; } = [];

        public NavigationBuilder Add(string text, Action<NavigationItemBuilder> itemBuilder)
        {
            var item = new NavigationItemBuilder { Text = text };
            itemBuilder(item);
            Items.Add(item);
            return this;
        }
    }

    /// <summary>A menu entry: it leads to an action and is shown to the holders of all its permissions.</summary>
    public class NavigationItemBuilder
    {
        public string Text { get; set; }
        public string ActionName { get; private set; }
        public string ControllerName { get; private set; }
        public object RouteValues { get; private set; }
        public List<Permission> Permissions { get; } = [];

        public NavigationItemBuilder Action(string actionName, string controllerName, object routeValues)
        {
            ActionName = actionName;
            ControllerName = controllerName;
            RouteValues = routeValues;
            return this;
        }

        public NavigationItemBuilder Permission(Permission permission)
        {
            Permissions.Add(permission);
            return this;
        }
    }
}
