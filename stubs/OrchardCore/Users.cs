// Stand-in for the OrchardCore CMS's users: the user, its permissions and sign-in events.
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json.Linq;
using OrchardCore.Security.Permissions;

namespace OrchardCore.Users
{
    public interface IUser
    {
        string UserName { get; }
    }

    public static class CommonPermissions
    {
        public static readonly Permission ManageUsers = new Permission("ManageUsers", "Manage users");
    }

    public class SerializableClaim
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public static class ClaimsPrincipalExtensions
    {
        public static IEnumerable<SerializableClaim> GetSerializableClaims(this ClaimsPrincipal principal)
        {
            return principal.Claims.Select(x => new SerializableClaim { Type = x.Type, Value = x.Value });
        }
    }
}

namespace OrchardCore.Users.Models
{
    public class User : IUser
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string NormalizedUserName { get; set; }
        public List<string> RoleNames { get; set; } = [];
        public List<UserLoginInfo> LoginInfos { get; set; } = [];

        /// <summary>Extra data kept with the user, under the names its owners choose.</summary>
        public JObject Properties { get; set; } = [];
    }
}

namespace OrchardCore.Users.Events
{
    public interface ILoginFormEvent
    {
        /// <summary>Called by the host after a user signed in, while an external sign-in's cookie is still there.</summary>
        Task LoggedInAsync(IUser user);
    }
}
