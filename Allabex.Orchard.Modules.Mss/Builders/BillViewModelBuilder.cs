/*
 * Assembles a BillViewModel step by step. Each Use or With call sets one field on a single model
 * and returns the same builder, so calls can be chained in any order.
 */
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.ViewModels;

namespace Allabex.Orchard.Modules.Mss.Builders
{
    public class BillViewModelBuilder
    {
        private readonly BillViewModel bill = new BillViewModel();

        public BillViewModelBuilder UseContract(Contract contract)
        {
            bill.Contract = contract;
            return this;
        }

        public BillViewModelBuilder UseArendator(Arendator arendator)
        {
            bill.Arendator = arendator;
            return this;
        }

        public BillViewModelBuilder WithBillTitle(string title)
        {
            bill.BillTitle = title;
            return this;
        }

        public BillViewModelBuilder WithBillSumTitle(string title)
        {
            bill.BillSumTitle = title;
            return this;
        }

        public BillViewModelBuilder WithSum(decimal sum)
        {
            bill.Sum = sum;
            return this;
        }

        public BillViewModel Build()
        {
            // Returns the same instance every time, so setter calls made after Build still change
            // a model that was already returned.
            return bill;
        }
    }
}
