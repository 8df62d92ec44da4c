using Accounting;
using Best.Core.Components.Entry;
using Best.Receivables;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.AccountingModule;

public partial class ReceivablesPage
{
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>Every bill that is not settled, from wherever it was billed.</summary>
    private List<ReceivableItem> items = new();

    /// <summary>Modules that were not reachable - named so a blank list is not mistaken for a clean one.</summary>
    private List<string> failed = new();

    /// <summary>Modules that reported anything, for the cards and the selector.</summary>
    private List<string> modules = new();

    private const string AllModules = "Every module";

    private string module = AllModules;

    private DateTime asOn;

    private bool loading = true;

    private IEnumerable<string> ModuleChoices => new[] { AllModules }.Concat(modules);

    /// <summary>
    /// Cards per module read from items, not Shown, so they keep their totals whichever module is
    /// selected.
    /// </summary>
    private List<ReceivableItem> Shown => module == AllModules ? items : items.Where(i => i.Module == module).ToList();

    protected override async Task OnInitializedAsync()
    {
        // With the feature off, loading stays true and nothing is fetched; the markup shows the
        // not-found content instead, so the skeleton never appears.
        if (Services.GetService<AccountingFeature>() is not { Enabled: true })
        {
            return;
        }

        // Only the date part is kept, so ages count whole days from local midnight.
        asOn = (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        loading = true;
        var overview = Services.GetService<ReceivablesOverview>();
        modules = overview?.Modules.ToList() ?? new List<string>();

        // A missing overview yields empty lists, which the markup reports as no module billing
        // customers rather than as a failure.
        var (loaded, unread) = overview is null
            ? (new List<ReceivableItem>(), new List<string>())
            : await overview.OwedAsync(asOn);

        items = loaded;
        failed = unread;
        loading = false;
        await InvokeAsync(StateHasChanged);
    }
}
