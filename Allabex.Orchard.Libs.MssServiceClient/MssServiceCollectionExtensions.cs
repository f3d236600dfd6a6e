using Allabex.Orchard.Libs.MssServiceClient.Options;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Allabex.Orchard.Libs.MssServiceClient
{
    /// <summary>
    /// Регистрация клиента МСС
    /// </summary>
    public static class MssServiceCollectionExtensions
    {
        /// <summary>
        /// Регистрирует настройки MssServiceConfig из секции, кеш памяти, HttpClient, кеш на диске и IMssServiceClient
        /// </summary>
        /// <param name="services"></param>
        /// <param name="section">секция с ключами MssServiceConfig (Url, LicenseKey, UserName, ...)</param>
        /// <returns></returns>
        public static IServiceCollection AddMssServiceClient(this IServiceCollection services, IConfiguration section)
        {
            services.Configure<MssServiceConfig>(section);
            services.AddMemoryCache();
            services.AddHttpClient<IMssServiceHttpClient, MssServiceHttpClient>();
            services.AddSingleton<IMssServiceCache, MssServiceDiskCache>();
            services.AddTransient<IMssServiceClient, Service.MssServiceClient>();
            return services;
        }
    }
}
