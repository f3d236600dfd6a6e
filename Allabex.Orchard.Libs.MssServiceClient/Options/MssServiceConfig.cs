namespace Allabex.Orchard.Libs.MssServiceClient.Options
{
    /// <summary>
    /// Класс описывающий настройки для клиента МСС
    /// </summary>
    public class MssServiceConfig
    {
        /// <summary>
        /// Адрес сервера
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Имя сервера БД
        /// </summary>
        public string DbServer { get; set; }

        /// <summary>
        /// Имя базы данных
        /// </summary>
        public string DbName { get; set; }

        /// <summary>
        /// Имя учетной записи
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Пароль учетной записи
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Лицензионный ключ
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Время жизни блоков данных в кеше на диске
        /// 0 - без кеширования
        /// </summary>
        public long DiskCacheLifeTimeMinutes { get; set; }

        /// <summary>
        /// Время жизни данных в кеше памяти http клиента
        /// 0 - без кеширования
        /// </summary>
        public long HttpMemoryCacheLifeTimeMinutes { get; set; }
    }
}
