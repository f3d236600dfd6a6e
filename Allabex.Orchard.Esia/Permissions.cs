/*
 * Declares the two Esia permissions and grants both to the Administrator role by default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using OrchardCore.Security.Permissions;
using OrchardCore.Users;

namespace Allabex.Orchard.Esia;

public class Permissions : IPermissionProvider
{
    /// <summary>
    /// The third argument lists ManageUsers as an implying permission, so anyone holding
    /// ManageUsers also passes checks for this one.
    /// </summary>
    public static readonly Permission ManageOwnEsiaUserProfile = new Permission("ManageOwnEsiaUserProfile", "Manage own Esia user profile", new[] { CommonPermissions.ManageUsers });
    public static readonly Permission ManageEsiaAuthentication = new Permission("ManageEsiaAuthentication", "Manage Esia Authentication settings");

    public Task<IEnumerable<Permission>> GetPermissionsAsync()
    {
        return Task.FromResult(new[]
        {
            ManageEsiaAuthentication,
            ManageOwnEsiaUserProfile
        }.AsEnumerable());
    }

    public IEnumerable<PermissionStereotype> GetDefaultStereotypes()
    {
        return new[]
        {
            new PermissionStereotype
            {
                // Two stereotype entries share the name Administrator, each carrying one of the
                // two permissions.
                Name = "Administrator",
                Permissions = new[] { ManageEsiaAuthentication },
            },
            new PermissionStereotype
            {
                Name = "Administrator",
                Permissions = new[] { ManageOwnEsiaUserProfile },
            },
        };
    }
}
