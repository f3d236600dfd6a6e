/*
 * Model of the contracts list page: one page of contracts, each filter column's distinct values
 * keyed by column name, the active filter and a pager shape.
 */
using System.Collections.Generic;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.Models;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    public class ContractListViewModel
    {
        public IList<Contract> Contracts { get; set; }
        public IDictionary<string, IList<string>> FilterOptions { get; set; }
        public ContractListOptions Options { get; set; }
        public dynamic Pager { get; set; }
    }
}
