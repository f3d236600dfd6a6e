/*
 * Caches contract and notification lists as JSON files in the MssServiceCache folder under the
 * system temp path. Each entry gets one file, named by a hash of the service URL, the data kind,
 * the key type and the key. A read counts as a miss when caching is off, the file is missing, or
 * the file is older than the lifetime. A write does nothing when caching is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Libs.MssServiceClient.Service
{
    /// <summary>
    /// Кеш на диске (каталог MssServiceCache во временной папке); запись живет
    /// DiskCacheLifeTimeMinutes минут, 0 - без кеширования
    /// </summary>
    public class MssServiceDiskCache : IMssServiceCache
    {
        private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "MssServiceCache");
        private readonly MssServiceConfig mssServiceConfig;

        public MssServiceDiskCache(IOptions<MssServiceConfig> options)
        {
            mssServiceConfig = options.Value;
        }

        public Task<IList<Contract>> GetContractsAsync(string keyType, string key) => get<Contract>("contracts", keyType, key);

        public Task SetContractsAsync(string keyType, string key, IList<Contract> contracts) => set("contracts", keyType, key, contracts);

        public Task<IList<Notification>> GetNotificationsAsync(string keyType, string key) => get<Notification>("notifications", keyType, key);

        public Task SetNotificationsAsync(string keyType, string key, IList<Notification> notifications) => set("notifications", keyType, key, notifications);

        /// <summary>
        /// Имя файла - хеш адреса сервиса, вида данных, типа ключа и ключа
        /// </summary>
        private string fileName(string kind, string keyType, string key)
        {
            // For URL "u", kind "contracts", key type "snils" and key "k", this hashes
            // "u|contracts|snils|k", giving 64 hex characters plus ".json". Because the URL is
            // part of the hash, different services never share a file.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{mssServiceConfig.Url}|{kind}|{keyType}|{key}"));
            return Path.Combine(CacheDir, Convert.ToHexString(hash) + ".json");
        }

        private async Task<IList<T>> get<T>(string kind, string keyType, string key)
        {
            string file = fileName(kind, keyType, key);
            // With a lifetime of 30, a file last written at time t is served until t plus 30
            // minutes and treated as a miss after that. Null means a miss, so a cached empty list
            // still counts as a hit.
            if (mssServiceConfig.DiskCacheLifeTimeMinutes <= 0 || !File.Exists(file) ||
                File.GetLastWriteTimeUtc(file).AddMinutes(mssServiceConfig.DiskCacheLifeTimeMinutes) < DateTime.UtcNow)
            {
                return null;
            }

            return JsonSerializer.Deserialize<List<T>>(await File.ReadAllTextAsync(file));
        }

        private async Task set<T>(string kind, string keyType, string key, IList<T> items)
        {
            if (mssServiceConfig.DiskCacheLifeTimeMinutes <= 0)
            {
                return;
            }

            // The folder is created before every write in case it does not exist yet; an existing
            // file is overwritten, which also resets its age.
            Directory.CreateDirectory(CacheDir);
            await File.WriteAllTextAsync(fileName(kind, keyType, key), JsonSerializer.Serialize(items));
        }
    }
}
