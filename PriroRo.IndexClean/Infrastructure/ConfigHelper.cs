/*
 * Reads settings, with environment variables taking precedence over appsettings.json in the
 * application base directory. The static constructor builds one shared instance before any static
 * property is read. If loading fails, the error is logged and Configuration stays null, so lookups
 * can come only from environment variables and otherwise return null.
 */
using Microsoft.Extensions.Configuration;
using System;


namespace PriroRo.IndexClean.Infrastructure
{
    public  class ConfigHelper
    {
        static ConfigHelper _configHelper;
        static ConfigHelper()
        {
            _configHelper = new ConfigHelper();
            try
            {
                var configurationBuilder = new ConfigurationBuilder().
                 SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                  .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                _configHelper.Configuration = configurationBuilder.Build();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.ToString());
            }
        }
        public IConfiguration Configuration { get; set; }
        public string GetConfig(string key)
        {
            var keyValue = GetEnvironmentVariable(key);
            // A blank environment value counts as unset, so a whitespace-only variable falls
            // through to the JSON file.
            if (string.IsNullOrWhiteSpace(keyValue))
            {
                keyValue = GetJsonConfig(key);
            }
            return keyValue;
        }

        private string GetJsonConfig(string key)
        {
            // Keys use the configuration colon path, so ConnectionStrings:MySQLConnectionString
            // reads the nested property; a missing key gives null.
            return Configuration?.GetSection(key)?.Value;
        }
        private string GetEnvironmentVariable(string key)
        {
            return Environment.GetEnvironmentVariable(key);
        }


        /// <summary>
        /// 数据库连接
        /// </summary>
        public static string ConnectionStrings
        {
            get
            {
                // 优先取环境变量
                return _configHelper.GetConfig("ConnectionStrings:MySQLConnectionString");
            }
        }
        /// <summary>
        /// es地址
        /// </summary>
        public static string ESUrl
        {
            get
            {
                // 优先取环境变量
                return _configHelper.GetConfig("ESUrl");
            }
        }
    }
}
