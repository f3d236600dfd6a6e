/*
 * Registers the module's services and routes: the MSS service client bound to the MssServiceConfig
 * section, a scoped IMssService, and conventional controller routes under /mss.
 */
using System;
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Modules.Mss.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.Modules;

namespace Allabex.Orchard.Modules.Mss
{
    public class Startup : StartupBase
    {
        private readonly IConfiguration configuration;

        public Startup(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.AddMssServiceClient(configuration.GetSection("MssServiceConfig"));
            // Scoped, so each request gets its own MssService with that request's UserManager.
            services.AddScoped<IMssService, MssService>();
        }

        public override void Configure(IApplicationBuilder builder, IEndpointRouteBuilder routes, IServiceProvider serviceProvider)
        {
            // Необработанные ошибки страниц /mss показывает ErrorController
            builder.UseWhen(context => context.Request.Path.StartsWithSegments("/mss"), mss => mss.UseExceptionHandler(error => error
                .UseRouting()
                .UseEndpoints(endpoints => endpoints.MapControllerRoute("MssError", "{**path}", new { controller = "Error", action = "Index" }))));
            // Action defaults to Index and id is optional, so /mss/Profile reaches
            // ProfileController.Index.
            routes.MapControllerRoute("Mss", "mss/{controller}/{action=Index}/{id?}");
        }
    }
}
