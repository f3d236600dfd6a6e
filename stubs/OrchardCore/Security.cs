// Stand-in for the OrchardCore CMS's permissions: a role holds the permissions that the providers'
// default stereotypes give it, and a permission is also held through any permission implying it.
using System.Security.Claims;
using OrchardCore.Security.Permissions;
using OrchardCore.Security.Services;

namespace OrchardCore.Security.Permissions
{
    public class Permission
    {
        public Permission(string name, string description, IEnumerable<Permission> impliedBy = null)
        {
            Name = name;
            Description = description;
            ImpliedBy = impliedBy ?? [];
        }

        public string Name { get; }
        public string Description { get; }
        public IEnumerable<Permission> ImpliedBy { get; }
    }

    public class PermissionStereotype
    {
        public string Name { get; set; }
        public IEnumerable<Permission> Permissions { get; set; }
    }

    public interface IPermissionProvider
    {
        Task<IEnumerable<Permission>> GetPermissionsAsync();

        IEnumerable<PermissionStereotype> GetDefaultStereotypes();
    }
}

namespace OrchardCore.Security.Services
{
    using Microsoft.AspNetCore.Authorization;

    public class PermissionRequirement : IAuthorizationRequirement
    {
        public PermissionRequirement(Permission permission)
        {
            Permission = permission;
        }

        public Permission Permission { get; }
    }

    /// <summary>Grants a permission to a user whose roles get it, or a permission implying it, by default.</summary>
    public class PermissionHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly IEnumerable<IPermissionProvider> _permissionProviders;

        public PermissionHandler(IEnumerable<IPermissionProvider> permissionProviders)
        {
            _permissionProviders = permissionProviders;
        }

        /// <summary>
        /// OrchardCore's handler checks the user's permission claims, which come from roles kept in
        /// the role store; this stub ignores those and grants from the providers' default
        /// stereotypes whose name matches a role the user is in.
        /// </summary>
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            var granted = _permissionProviders
                .SelectMany(x => x.GetDefaultStereotypes())
                .Where(x => context.User.IsInRole(x.Name))
                .SelectMany(x => x.Permissions)
                .Select(x => x.Name)
                .ToHashSet();

            bool Grants(Permission permission) => granted.Contains(permission.Name) || permission.ImpliedBy.Any(Grants);

            if (Grants(requirement.Permission))
            {
                context.Succeed(requirement);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class PermissionAuthorizationExtensions
    {
        public static async Task<bool> AuthorizeAsync(this IAuthorizationService service, ClaimsPrincipal user, Permission permission)
        {
            return (await service.AuthorizeAsync(user, null, new PermissionRequirement(permission))).Succeeded;
        }
    }
}
