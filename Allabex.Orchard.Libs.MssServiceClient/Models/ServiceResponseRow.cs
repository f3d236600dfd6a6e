/*
 * Rows returned by the MSS service, one class per statement kind, all sharing the base row's long
 * link. Each property is filled from the JSON field of the same name, so renaming a property stops
 * that field from being read. The generic fetch methods of IMssServiceHttpClient accept only types
 * derived from ServiceResponseRow.
 */
namespace Allabex.Orchard.Libs.MssServiceClient.Models
{
    /// <summary>
    /// Строка ответа сервиса; имена свойств - имена полей JSON сервиса
    /// </summary>
    public class ServiceResponseRow
    {
        /// <summary>
        /// Present on every row kind, so code that is generic over ServiceResponseRow can read it
        /// without knowing the concrete row type.
        /// </summary>
        public long link { get; set; }
    }

    /// <summary>
    /// Строка выписки TPAL (договор)
    /// </summary>
    public class ContractServiceResponseRow : ServiceResponseRow
    {
        public string a_type_n { get; set; }
        public string mode { get; set; }
        public string a_number { get; set; }
        /// <summary>
        /// Dates stay as the text the service sent; this class does no parsing, while Contract
        /// holds its dates as DateTime?.
        /// </summary>
        public string a_date { get; set; }
        public string a_status_name { get; set; }
        public string nach_p_name { get; set; }
        public string a_date_b { get; set; }
        public string a_date_e { get; set; }
        public string a_date_canc { get; set; }
        public string obj_n { get; set; }
        /// <summary>
        /// Amounts are non-nullable decimals, so a row without the field reads 0, which looks the
        /// same as a real zero.
        /// </summary>
        public decimal area { get; set; }
        public string obj_addr { get; set; }
        public decimal summa { get; set; }
        public decimal saldo_a { get; set; }
        public decimal saldo_p { get; set; }
        public decimal saldo_prc { get; set; }
        public decimal saldo_ras { get; set; }
        public decimal saldo_s { get; set; }
        public string benefit_name { get; set; }
        public string delay_name { get; set; }
        public string isp { get; set; }
        public string post { get; set; }
        public string phone { get; set; }
    }

    /// <summary>
    /// Строка выписки TINFO (арендатор)
    /// </summary>
    public class ArendatorServiceResponseRow : ServiceResponseRow
    {
        /// <summary>
        /// Every field here is text, including has_active_agreement, whereas Arendator holds that
        /// flag as a bool.
        /// </summary>
        public string corr_type { get; set; }
        public string snils { get; set; }
        public string ogrn { get; set; }
        public string inn { get; set; }
        public string kpp { get; set; }
        public string sname { get; set; }
        public string name { get; set; }
        public string corr_address { get; set; }
        public string postal_address { get; set; }
        public string corr_phone { get; set; }
        public string corr_email { get; set; }
        public string in_bank { get; set; }
        public string bank_bik { get; set; }
        public string corr_acc { get; set; }
        public string ras_account { get; set; }
        public string doc_type { get; set; }
        public string doc_ser { get; set; }
        public string doc_num { get; set; }
        public string has_active_agreement { get; set; }
    }

    /// <summary>
    /// Строка выписки MAI2L (уведомление)
    /// </summary>
    public class NotificationServiceResponseRow : ServiceResponseRow
    {
        /// <summary>
        /// The send time is text, whereas Notification.Sended is a DateTime?.
        /// </summary>
        public string sent_at { get; set; }
        public string theme { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// Строка выписки OPERL (операция по договору)
    /// </summary>
    public class ContractOperationServiceResponseRow : ServiceResponseRow
    {
        /// <summary>
        /// A second long key, held beside the inherited link.
        /// </summary>
        public long pcLink { get; set; }
        public string otype { get; set; }
        public string rdate { get; set; }
        public string dnote { get; set; }
        public string period { get; set; }
        /// <summary>
        /// As in the contract row, a missing sum reads 0.
        /// </summary>
        public decimal sum_a { get; set; }
        public decimal sum_p { get; set; }
        public decimal sum_s { get; set; }
        public decimal sum_prc { get; set; }
        public decimal sum_ras { get; set; }
    }
}
