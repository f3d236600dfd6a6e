/*
 * Carries what a bill page shows: the contract and its tenant, the bill's title and sum caption,
 * and the decimal amount.
 */
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    /// <summary>
    /// Квитанция на оплату по договору
    /// </summary>
    public class BillViewModel
    {
        public Contract Contract { get; set; }
        public Arendator Arendator { get; set; }
        public string BillTitle { get; set; }
        public string BillSumTitle { get; set; }
        public decimal Sum { get; set; }
    }
}
