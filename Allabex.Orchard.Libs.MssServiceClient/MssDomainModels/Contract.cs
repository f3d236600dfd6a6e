/*
 * Domain models for a lease contract, an operation on a contract, and a tenant notification. Dates
 * are nullable, so a missing date stays null rather than becoming a default, while amounts are
 * plain decimals and read 0 when unset.
 */
using System;

namespace Allabex.Orchard.Libs.MssDomainModels
{
    /// <summary>
    /// Договор аренды
    /// </summary>
    public class Contract
    {
        /// <summary>
        /// A long, the same type as ContractOperation.ContractId and as the argument of
        /// IMssServiceClient.GetContractOperations.
        /// </summary>
        public long Id { get; set; }
        public string Type { get; set; }
        public string Mode { get; set; }
        public string Number { get; set; }
        public DateTime? Date { get; set; }
        public string Status { get; set; }
        public string PayPeriod { get; set; }
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; }
        public DateTime? DateCancel { get; set; }
        public string AboutObject { get; set; }
        public decimal AboutArea { get; set; }
        public string AboutAddress { get; set; }
        public decimal AboutSumma { get; set; }
        /// <summary>
        /// The debt is split into five parts: base, penalties, percents for use, percents for
        /// instalments, and fines.
        /// </summary>
        public decimal DebtBase { get; set; }
        public decimal DebtPenalties { get; set; }
        public decimal DebtPercentsForUse { get; set; }
        public decimal DebtPercentsForInstalments { get; set; }
        public decimal DebtFines { get; set; }
        public string BenefitName { get; set; }
        public string DelayName { get; set; }
        public string ExecutorFullName { get; set; }
        public string ExecutorPosition { get; set; }
        public string ExecutorPhone { get; set; }
    }

    /// <summary>
    /// Операция по договору
    /// </summary>
    public class ContractOperation
    {
        public long Id { get; set; }
        /// <summary>
        /// Holds a long contract key, the same type as Contract.Id.
        /// </summary>
        public long ContractId { get; set; }
        public string OperationType { get; set; }
        public DateTime? Date { get; set; }
        public string Note { get; set; }
        public string Period { get; set; }
        public decimal SumA { get; set; }
        public decimal SumP { get; set; }
        public decimal SumS { get; set; }
        public decimal SumPrc { get; set; }
        public decimal SumRas { get; set; }
    }

    /// <summary>
    /// Уведомление арендатора
    /// </summary>
    public class Notification
    {
        public long Id { get; set; }
        /// <summary>
        /// Null when no send time is known.
        /// </summary>
        public DateTime? Sended { get; set; }
        public string Theme { get; set; }
        public string Text { get; set; }
    }
}
