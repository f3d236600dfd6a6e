/*
 * Base module startup that registers no services of its own.
 */
using Microsoft.Extensions.DependencyInjection;

using OrchardCore.Modules;

namespace Allabex.Orchard.Esia;

public class Startup : StartupBase
{
    public override void ConfigureServices(IServiceCollection services)
    {
    }
}
