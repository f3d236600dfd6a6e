/*
 * Domain models of a tenant: the identifiers, names, addresses, contacts, bank details and
 * document that the client methods return. ArendatorAdditionalInfo carries only a phone and an
 * email, the part sent back through the UpdateArendatorAdditionalInfo methods of
 * IMssServiceClient.
 */
namespace Allabex.Orchard.Libs.MssDomainModels
{
    /// <summary>
    /// Тип арендатора
    /// </summary>
    public enum ArendatorType
    {
        /// <summary>
        /// Индивидуальный предприниматель
        /// </summary>
        IP,
        /// <summary>
        /// Юридическое лицо
        /// </summary>
        UR
    }

    /// <summary>
    /// Арендатор
    /// </summary>
    public class Arendator
    {
        public long Id { get; set; }
        public ArendatorType Type { get; set; }
        public string Snils { get; set; }
        public string Ogrn { get; set; }
        public string Inn { get; set; }
        public string Kpp { get; set; }
        public string ShortName { get; set; }
        public string FullName { get; set; }
        public string LegalAddress { get; set; }
        public string RealAddress { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// The bank details are a separate object; nothing here guarantees that it is set.
        /// </summary>
        public BankDetails BankDetails { get; set; }
        public string IdentificationDocument { get; set; }
        public bool HasActiveAgreement { get; set; }
    }

    /// <summary>
    /// Банковские реквизиты
    /// </summary>
    public class BankDetails
    {
        public string Recipient { get; set; }
        public string BankName { get; set; }
        public string Bik { get; set; }
        public string CorrAccount { get; set; }
        public string Account { get; set; }
    }

    /// <summary>
    /// Дополнительные данные арендатора
    /// </summary>
    public class ArendatorAdditionalInfo
    {
        public string Phone { get; set; }
        public string Email { get; set; }
    }
}
