using Accounting.Models;
using Microsoft.AspNetCore.Components;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// A thin banner naming the financial year a book page posts into, so the clerk always knows the open year and its locked date. A closed year reads in
/// the warning colour: nothing can be posted or changed there. <see cref="Missing"/> covers a branch with no year at all, which has no books to work in.
/// </summary>
public partial class YearBanner
{
    /// <summary>The year being worked in, null when the page has not loaded one.</summary>
    [Parameter] public FiscalYearInfo? Info { get; set; }

    /// <summary>True when the branch has no financial year at all.</summary>
    [Parameter] public bool Missing { get; set; }
}
