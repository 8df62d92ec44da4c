using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// One entity, one screen. List on top (search,
/// page by page), editor one tap away.
/// </summary>
public sealed class EntityListPage : PageBase
{
	/// <summary>
	/// Each fetch asks the server for this many records; with the threshold of 3 the next page
	/// starts loading when three rows remain.
	/// </summary>
	private const int PageSize = 25;
	private readonly EntityDef def;
	private readonly RefreshView refresh;
	private readonly CollectionView list;
	private readonly Label empty, banner;
	private readonly ActivityIndicator busy;
	private readonly ObservableCollection<RowVm> rows = [];
	private readonly SkeletonView skeleton = new(6);
	/// <summary>
	/// page is the last page loaded, 1-based; total is the server's count for the current search,
	/// so 60 matches means pages 1, 2 and 3.
	/// </summary>
	private int page = 1, total;
	/// <summary>
	/// Null means no filter; whitespace-only text is stored as null, other text trimmed.
	/// </summary>
	private string search;
	private bool loading, reloadPending;
	private CancellationTokenSource searchDelay;

	public EntityListPage (SessionService session, EntityDef def) : base(session, $"{def.Module}  >  {def.Plural}", true, false)
	{
		this.def = def;
		var searchBox = new Entry
		{
			Placeholder = $"Search {def.Plural.ToLowerInvariant()}",
			ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
			Margin = new Thickness(12, 10, 12, 4),
		};
		searchBox.TextChanged += (_, _) => DebounceSearch(searchBox.Text);

		banner = new Label
		{
			IsVisible = false, BackgroundColor = BestTheme.Success, TextColor = Colors.White,
			Padding = new Thickness(14, 8), FontSize = 13,
		};
		busy = new ActivityIndicator { IsVisible = false, IsRunning = false, Color = BestTheme.Primary, HeightRequest = 24 };
		empty = new Label
		{
			Text = "Nothing here yet. Tap + to add one.", TextColor = BestTheme.TextMuted,
			HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 40, 0, 0), IsVisible = false,
		};

		list = new CollectionView
		{
			ItemsSource = rows,
			ItemTemplate = new DataTemplate(BuildRow),
			RemainingItemsThreshold = 3,
			RemainingItemsThresholdReachedCommand = new Command(async () => await LoadMoreAsync()),
		};
		refresh = new RefreshView
		{
			Content = list,
			Command = new Command(async () => await RefreshAsync()),
			RefreshColor = BestTheme.Primary,
		};

		var add = new Button
		{
			Text = "+", FontSize = 28, WidthRequest = 56, HeightRequest = 56, CornerRadius = 28, Padding = 0,
			BackgroundColor = BestTheme.Primary, TextColor = Colors.White,
			HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 18, 22),
			Command = new Command(async () => await OpenEditorAsync(null)),
		};

		var container = new VerticalStackLayout { Spacing = 0 };
		container.Add(banner);
		container.Add(searchBox);
		container.Add(busy);
		// The list, skeleton, empty label and add button share the second row; later children draw
		// on top, so the button stays above the placeholders.
		var body = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
		body.Add(container, 0, 0); body.Add(refresh, 0, 1); body.Add(skeleton, 0, 1); body.Add(empty, 0, 1); body.Add(add, 0, 1);
		SetBody(body);
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// Subscribed here and removed on disappearing so a page off screen neither reloads nor
		// stays held by the engine's event.
		Session.Engine.Changed += OnSyncChanged;
		await ReloadAsync();
	}

	protected override void OnDisappearing()
	{
		Session.Engine.Changed -= OnSyncChanged;
		base.OnDisappearing();
	}

	/// <summary>Records from elsewhere (a sync tick, a detail edit) landing while the list is open reload it too.</summary>
	private void OnSyncChanged (object sender, EventArgs e)
	{
		// Reloads only while the first page is showing, so a user scrolled into later pages
		// doesn't lose their place; the event may arrive off the UI thread.
		if (page is 1) MainThread.BeginInvokeOnMainThread(async () => await ReloadAsync());
	}

	/// <summary>Skeleton rows while the first page is loading (or syncing); the empty message when truly nothing is here.</summary>
	private void ShowPlaceholders ()
	{
		// Shadows the field on purpose: true only while nothing is listed and a load or sync is in
		// progress.
		bool loading = rows.Count is 0 && (this.loading || Session.Engine.IsRunning);
		skeleton.IsVisible = loading;
		empty.IsVisible = rows.Count is 0 && !loading;
	}

	private void SetRefreshing (bool on) => refresh.IsRefreshing = on;

	private async Task RefreshAsync ()
	{
		await Session.SyncAsync(); // bring down whatever the web has added since this phone last worked
		await ReloadAsync();
	}

	private View BuildRow ()
	{
		var title = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, LineBreakMode = LineBreakMode.TailTruncation };
		title.SetBinding(Label.TextProperty, "Title");
		var subtitle = new Label { FontSize = 12, TextColor = BestTheme.TextMuted, LineBreakMode = LineBreakMode.TailTruncation };
		subtitle.SetBinding(Label.TextProperty, "Subtitle");
		var trailing = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.Primary, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
		trailing.SetBinding(Label.TextProperty, "Trailing");

		// The second line, shown only when the row carries a badge.
		var badge = new Label { FontSize = 11, FontAttributes = FontAttributes.Bold };
		badge.SetBinding(Label.TextProperty, "Badge");
		badge.SetBinding(Label.TextColorProperty, "BadgeColor");
		badge.SetBinding(VisualElement.IsVisibleProperty, "HasBadge");

		var info = new VerticalStackLayout { Spacing = 2, Children = { title, subtitle, badge } };
		var cells = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 10 };
		cells.Add(info, 0, 0); cells.Add(trailing, 1, 0);
		var card = new Border { Style = BestTheme.CardStyle, Margin = new Thickness(12, 4), Padding = new Thickness(14, 10),
			Content = cells };
		Cards.AddHoverGlow(card);

		// The card knows its own record; open it rather than making the user find the right button.
		card.GestureRecognizers.Add(new TapGestureRecognizer
		{
			Command = new Command<object>(async _ =>
			{
				// Rows without an id don't open the editor.
				if (card.BindingContext is RowVm row && row.Id is { } id) await OpenEditorAsync(id);
			}),
		});
		return card;
	}

	/// <summary>Typing isn't a search per letter; it waits a beat, then asks the server once.</summary>
	private void DebounceSearch (string text)
	{
		// Each keystroke cancels the pending wait, so only text left alone for 400 ms triggers a
		// reload.
		searchDelay?.Cancel();
		var cts = searchDelay = new CancellationTokenSource();
		_ = Task.Run(async () =>
		{
			try
			{
				// A cancelled delay throws TaskCanceledException, which ends this attempt quietly.
				await Task.Delay(400, cts.Token);
				search = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
				// Rows and controls belong to the UI thread, so the reload is marshalled back
				// there.
				await MainThread.InvokeOnMainThreadAsync(ReloadAsync);
			}
			catch (TaskCanceledException) { }
		});
	}

	private async Task ReloadAsync ()
	{
		// A load already running keeps its own page, so this reload waits until it ends, but the
		// pull spinner must still be cleared.
		if (loading) { reloadPending = true; SetRefreshing(false); return; }
		page = 1;
		await LoadPageAsync(replace: true);
		SetRefreshing(false);
	}

	private async Task LoadMoreAsync ()
	{
		// Stops once every counted record is listed; with no search result yet, total is 0 and
		// nothing more loads.
		if (loading || rows.Count >= total) return;
		page++;
		await LoadPageAsync(replace: false);
	}

	private async Task LoadPageAsync (bool replace = false)
	{
		// Guards against overlapping fetches from scroll, refresh and search arriving together.
		if (loading) return;
		loading = true;
		busy.IsVisible = busy.IsRunning = true;
		ShowPlaceholders();       // the first load is the moment the app feels empty; show a shape for it
		try
		{
			var (items, count) = await Session.Data.ListAsync(def.Key, page, PageSize, search);
			// Total is refreshed on every page, so a count that shrinks on the server stops paging
			// early.
			total = count;
			// Clearing only after the fetch returns keeps the old rows on screen while waiting.
			if (replace) rows.Clear();

			foreach (var o in items)
				rows.Add(new RowVm(o, def.RowTitle(o), def.RowSubtitle(o), def.RowTrailing?.Invoke(o) ?? string.Empty));
		}
		finally { loading = false; busy.IsVisible = busy.IsRunning = false; ShowPlaceholders(); }
		if (reloadPending) { reloadPending = false; page = 1; await LoadPageAsync(replace: true); }
	}

	/// <summary>
	/// Null id opens the editor for a new record; the callback shows the save message back on this
	/// list.
	/// </summary>
	private Task OpenEditorAsync (int? id) => Navigation.PushAsync(new EntityEditPage(Session, def, id, message => ShowSavedAsync(message)));

	private async Task ShowSavedAsync (string message)
	{
		banner.Text = message;
		banner.IsVisible = true;
		// The banner stays for 3.5 seconds; a second save inside that time is hidden by the first
		// one's timer.
		await Task.Delay(3500);
		banner.IsVisible = false;
	}
}

/// <summary>One row in the list, with an optional second line (the badge) for the state the row is in.</summary>
public sealed class RowVm (JsonObject record, string title, string subtitle, string trailing)
{
	public string Badge { get; } = record[Offline.OfflineData.SyncField]?.ToString() switch
	{
		"pending" => "Waiting to sync",
		"failed" => "Not accepted: " + Short(record[Offline.OfflineData.ErrorField]?.ToString()),
		"conflict" => "Changed on the server - review it",
		_ => string.Empty,
	};
	public bool HasBadge => Badge.Length > 0;

	/// <summary>Why the server refused a saved change; kept to a line that fits the row.</summary>
	static string Short (string reason)
	{
		string text = (reason ?? "the server refused it.").Replace(Environment.NewLine, " ").Trim();
		// Keeps at most 90 characters: 87 of text plus three dots.
		return text.Length > 90 ? text[..87] + "..." : text;
	}

	public Color BadgeColor { get; } = record[Offline.OfflineData.SyncField]?.ToString() is "failed" or "conflict" ? BestTheme.Danger : BestTheme.TextMuted;
	public JsonObject Record { get; } = record;
	public string SerialText { get; }
	public string Title { get; } = title;
	public string Subtitle { get; } = subtitle;
	public string Trailing { get; } = trailing;
	public int? Id { get; } = Model.Values.Int(record, "id");
	public IReadOnlyList<string> Cells { get; init; }
}
