/*
 * Loads customer, supplier and unpaid-bill balances from PosBooks for display; the onlyOwing flag
 * filters parties only when Shown is called, while bills arrive already filtered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule
{
	[Authorize(Policy = "PageAccess")]
	public partial class PosOutstanding : PosViewPage
	{
		private List<PosPartyBalance> customers = [];
		private List<PosPartyBalance> suppliers = [];
		private List<BillBalance> unpaidBills = [];
		private bool onlyOwing = true;
		private int tab;

		/// <summary>
		/// Only exactly-zero balances are hidden, so credits stay: balances 0, 50 and -20 show as
		/// 50 and -20.
		/// </summary>
		private List<PosPartyBalance> Shown(List<PosPartyBalance> all) => onlyOwing ? all.Where(b => b.Outstanding != 0).ToList() : all;

		protected override async Task LoadDataAsync(PointOfSaleDbContext context)
		{
			customers = await PosBooks.CustomerBalancesAsync(context);
			suppliers = await PosBooks.SupplierBalancesAsync(context);
			// The literal true keeps this list fixed whatever onlyOwing holds.
			var allBillBalances = await PosBooks.BillBalancesAsync(context, onlyOwing: true);
			unpaidBills = allBillBalances
				.ToList();
		}
	}
}
