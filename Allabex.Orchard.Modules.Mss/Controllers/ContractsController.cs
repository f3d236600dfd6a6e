/*
 * Serves three authorized pages for the signed-in user's contracts: a paged, filterable list, a
 * detail view with its operations, and a page of bills to print. Each action asks IMssService for
 * the arendators linked to User and uses only the first one. If there is none, the action returns
 * ErrorAction. Detail and PrintBill also return ErrorAction when GetContractAsync yields null for
 * that arendator and id. Index builds an Orchard Core pager shape through the shape factory, and
 * PrintBill uses BillViewModelBuilder to produce up to two bills.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.Builders;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.Services;
using Allabex.Orchard.Modules.Mss.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.DisplayManagement;
using OrchardCore.Navigation;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class ContractsController : BaseMssController
    {
        private readonly IMssService mssService;
        /// <summary>
        /// Typed dynamic so that shape calls such as Pager(...) and the chained setters are
        /// resolved at runtime.
        /// </summary>
        private readonly dynamic New;

        public ContractsController(
            IMssService mssService,
            IShapeFactory shapeFactory
        )
        {
            this.mssService = mssService;
            New = shapeFactory;
        }
        [Authorize]
        public async Task<ActionResult> Index(ContractListOptions options, PagerParameters pagerParameters)
        {
            // The page size of 10 must stay equal to the skip and take values used below, or the
            // pager links and the fetched rows would disagree.
            var pager = new Pager(pagerParameters, 10);
            var arendators = await mssService.GetArendatorsAsync(User);
            if(arendators.Count == 0) {
                return ErrorAction("Арендатор не найден");
            }
            // Skip is 10 × (page − 1), and the page defaults to 1 when absent, so page 3 skips 20
            // rows and takes 10.
            var listContracts = await mssService.GetContractsBunchAsync(arendators[0], 10 * ((pagerParameters.Page ?? 1) - 1), 10, options, new string[] { "Type", "Status" });
            // Puts the search number into the pager's route data so that page links keep the
            // current filter.
            var routeData = new Microsoft.AspNetCore.Routing.RouteData()
            {
                Values = { { "Options.Search", options.Number } }
            };
            // The pager's page count comes from the Total of the fetched result, not from the
            // number of contracts returned for this page.
            var shape = (await New.Pager(pager)).TotalItemCount(listContracts.Total).TagName("ul").ItemTagName("li").Classes("pagination").ItemClasses(new List<string>() { "pager-item" }).RouteData(routeData);
            var viewModel = new ContractListViewModel()
            {
                Contracts = listContracts.Contracts,
                FilterOptions = listContracts.UniqueColumns,
                Options = options,
                Pager = shape
            };
            return View(model: viewModel);
        }

        [Authorize]
        public async Task<ActionResult> Detail(long id)
        {
            var arendators = await mssService.GetArendatorsAsync(User);
            if(arendators.Count == 0) {
                return ErrorAction("Арендатор не найден");
            }
            var contract = await mssService.GetContractAsync(arendators[0], id);
            if(contract == null) {
                return ErrorAction("Контракт не найден");
            }
            var operations = await mssService.GetContractOperationsAsync(contract.Id);
            
            // The current contract entry comes first, followed by a "{parent}" entry pointing back
            // to the contract list.
            this.ViewBag.Breadcrumbs = new List<(string Name, string Url)>(){
                ("Контракт", "~/mss/Contracts/Detail/"+id),
                ("{parent}", "~/mss/contracts")
            };
            // Detail passes its data to the view through ViewBag rather than through a model.
            ViewBag.Contract = contract;
            ViewBag.ContractOperations = operations;
            return View();
        }

        [Authorize]
        public async Task<ActionResult> PrintBill(long id)
        {
            var arendators = await mssService.GetArendatorsAsync(User);
            if(arendators.Count == 0) {
                return ErrorAction("Арендатор не найден");
            }
            var arendator = arendators[0];
            var contract = await mssService.GetContractAsync(arendator, id);
            if(contract == null) {
                return ErrorAction("Контракт не найден");
            }
            // The list stays empty when neither debt is above zero, and the view then receives no
            // bills.
            List<BillViewModel> viewModelBills = new List<BillViewModel>();
            // Only a positive base debt produces a bill, so a zero or negative debt is skipped.
            if(contract.DebtBase > 0) {
                BillViewModel viewModelBillAnnualFee = new BillViewModelBuilder()
                    .UseContract(contract)
                    .UseArendator(arendator)
                    .WithBillTitle("Реквизиты АРЕНДНАЯ ПЛАТА по договору")
                    .WithBillSumTitle("Сумма к оплате  по основному долгу")
                    .WithSum(contract.DebtBase)
                    .Build();
                viewModelBills.Add(viewModelBillAnnualFee);
            }
            // Penalties get their own bill, built from the same contract and arendator but with
            // their own titles and sum.
            if (contract.DebtPenalties > 0) {
                BillViewModel viewModelBillAdditionalFee = new BillViewModelBuilder()
                    .UseContract(contract)
                    .UseArendator(arendator)
                    .WithBillTitle("Реквизиты ПЕНИ по договору")
                    .WithBillSumTitle("Сумма к оплате  по пеням")
                    .WithSum(contract.DebtPenalties)
                    .Build();
                viewModelBills.Add(viewModelBillAdditionalFee);
            }
            return View(viewModelBills);
        }
    }
}
