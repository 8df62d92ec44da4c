/*
 * Builds a help panel that docks to the right and holds a conversation with the server's help
 * endpoints. OpenedAsync loads a greeting and suggestion chips once. AskAsync sends each question
 * and appends the reply. AddBubble turns every message into views through Render and Paragraph,
 * and those share the InlineMarks pattern with Plain, which prepares text for speech. SpeakAsync
 * keeps at most one read-aloud running in the speaking field, so a second tap or Closed stops it.
 * Link taps and the close glyph are only raised as events; the host decides what to do with them.
 */
using System.Text.RegularExpressions;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Best.Desktop.Pages;

/// <summary>The help assistant: a panel that slides over the right of any page and answers
/// "how do I...?" by word. Its answers come from the server - the assistant here only relays.</summary>
public sealed partial class HelpPanel : Border
{
	readonly SessionService session;
	/// <summary>
	/// Every bubble is appended here in order by AddBubble, and the scroll view wraps this stack.
	/// </summary>
	readonly VerticalStackLayout thread = new() { Spacing = 10, Padding = new Thickness(12) };
	readonly ScrollView scroll;
	/// <summary>
	/// The chips wrap onto new rows. The first question hides them, and nothing in this class shows
	/// them again.
	/// </summary>
	readonly FlexLayout suggestions = new() { Wrap = FlexWrap.Wrap, Margin = new Thickness(12, 0, 12, 6) };
	readonly Entry question = new()
	{
		Placeholder = "Ask how to do something...",
		BackgroundColor = Colors.Transparent,
		TextColor = BestTheme.TextStrong,
		PlaceholderColor = BestTheme.Hint,
		ReturnType = ReturnType.Send
	};
	/// <summary>
	/// This default text stays when loading fails; a successful load replaces it with the server's
	/// note.
	/// </summary>
	readonly Label note = new()
	{
		FontSize = 11, TextColor = BestTheme.TextMuted,
		Text = "Answers from the Best documents only - nothing leaves this computer."
	};
	/// <summary>
	/// IsRunning also serves as the busy flag, because AskAsync refuses new questions while it is
	/// true, so only one question is ever waiting for an answer.
	/// </summary>
	readonly ActivityIndicator thinking = new()
	{
		IsRunning = false, IsVisible = false, Color = BestTheme.Primary, HeightRequest = 22,
		HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(12, 0)
	};
	/// <summary>
	/// Set before the first await, so an OpenedAsync that arrives during the load only refocuses
	/// and cannot add the chips a second time; only an ApiException resets it.
	/// </summary>
	bool loaded;
	/// <summary>
	/// Holds the source of the read-aloud in progress, or null when nothing is speaking.
	/// </summary>
	CancellationTokenSource? speaking;

	/// <summary>A link the answer pointed at - the host navigates to it.</summary>
	public event Action<string>? OpenRoute;

	/// <summary>
	/// Raised by the close glyph; the panel does not hide itself.
	/// </summary>
	public event Action? CloseRequested;

	public HelpPanel(SessionService session)
	{
		this.session = session;
		WidthRequest = 400;
		HorizontalOptions = LayoutOptions.End;
		BackgroundColor = Colors.White;
		Stroke = BestTheme.CardBorder;
		StrokeThickness = 1;
		StrokeShape = new RoundRectangle { CornerRadius = 0 };
		// The negative X offset throws the shadow to the left, onto the page the panel covers.
		Shadow = new Shadow { Brush = Colors.Black, Opacity = 0.14f, Radius = 12, Offset = new Point(-2, 0) };
		Padding = 0;

		var close = new Label
		{
			Text = "\uE711", FontFamily = RoundButton.IconFont, FontSize = 12,
			TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(8)
		};
		ToolTipProperties.SetText(close, "Close (Esc)");
		close.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => CloseRequested?.Invoke()) });

		var header = new Grid
		{
			Padding = new Thickness(14, 10, 6, 8),
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
		};
		header.Add(new Label { Text = "Help assistant", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong }, 0, 0);
		header.Add(note, 0, 1);
		header.Add(close, 1, 0);

		// The conversation, with the suggested questions offered as chips once it has loaded.
		scroll = new ScrollView { Content = thread };

		var send = new Label
		{
			Text = "\uE724", FontFamily = RoundButton.IconFont, FontSize = 16,
			TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(6)
		};
		ToolTipProperties.SetText(send, "Ask (Enter)");
		// Tapping send and pressing Enter both pass the box's current text to AskAsync, which
		// ignores blank text.
		send.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await AskAsync(question.Text)) });

		// Ask - the question box and a send affordance on one row.
		var ask = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			ColumnSpacing = 4
		};
		ask.Add(question, 0, 0);
		ask.Add(send, 1, 0);

		var form = new Border
		{
			Margin = new Thickness(12, 4, 12, 12), Padding = new Thickness(8, 0, 4, 0),
			Stroke = BestTheme.CardBorder, StrokeThickness = 1,
			StrokeShape = new RoundRectangle { CornerRadius = 6 },
			Content = ask
		};

		question.Completed += async (_, _) => await AskAsync(question.Text);

		// The rows hold, in order: the header, a one-pixel rule, the thread taking all remaining
		// height, the spinner, the chips and the question form.
		var layout = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto), new RowDefinition(1), new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)
			}
		};
		layout.Add(header, 0, 0);
		layout.Add(new BoxView { Color = BestTheme.CardBorder, HeightRequest = 1 }, 0, 1);
		layout.Add(scroll, 0, 2);
		layout.Add(thinking, 0, 3);
		layout.Add(suggestions, 0, 4);
		layout.Add(form, 0, 5);
		Content = layout;
	}

	/// <summary>Opened - greet the user and load the suggested questions.</summary>
	public async Task OpenedAsync()
	{
		// Later opens keep the existing conversation and only return focus to the box.
		if (loaded)
		{
			question.Focus();
			return;
		}

		loaded = true;
		try
		{
			// Only ApiException is caught below; any other exception leaves this method and goes
			// to the caller.
			var info = await session.Api.HelpInfoAsync();
			note.Text = info.Note;
			AddBubble(info.Greeting, fromPerson: false, speakable: false);

			foreach (var suggestion in info.Suggestions)
			{
				var chip = new Border
				{
					Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 6, 6),
					Stroke = BestTheme.Primary, StrokeThickness = 1,
					StrokeShape = new RoundRectangle { CornerRadius = 14 },
					Content = new Label { Text = suggestion, FontSize = 12, TextColor = BestTheme.Primary }
				};
				// Each chip's command captures its own suggestion, because a foreach variable is
				// fresh on every iteration.
				chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await AskAsync(suggestion)) });
				suggestions.Add(chip);
			}
		}
		catch (ApiException ex)
		{
			loaded = false;      // allow a retry the next time the panel is opened
			// A 404 is read as the server lacking the help endpoints; every other status shows the
			// exception's full message.
			AddBubble(ex.Status == System.Net.HttpStatusCode.NotFound
				? "This server does not offer the help assistant yet - it may be an older version of Best."
				: "The help assistant could not be reached: " + ex.FullMessage, fromPerson: false, speakable: false);
		}

		question.Focus();
	}

	/// <summary>Closed - stop any read-aloud still running.</summary>
	public void Closed() => speaking?.Cancel();

	async Task AskAsync(string? text)
	{
		text = text?.Trim();
		// Blank input, or a question sent while another is still waiting, is dropped without
		// clearing the box.
		if (string.IsNullOrEmpty(text) || thinking.IsRunning)
			return;

		question.Text = string.Empty;
		suggestions.IsVisible = false;      // the chips are for getting started
		AddBubble(text, fromPerson: true, speakable: false);

		thinking.IsRunning = thinking.IsVisible = true;
		try
		{
			var answer = await session.Api.AskHelpAsync(text);
			// Only real answers get a read-aloud link; greetings and errors never do.
			AddBubble(answer.Answer, fromPerson: false, speakable: true);
		}
		catch (ApiException ex)
		{
			AddBubble("The question could not be answered: " + ex.FullMessage, fromPerson: false, speakable: false);
		}
		finally
		{
			// Because this runs in finally, the spinner clears and the next question is accepted
			// even when an exception other than ApiException escapes.
			thinking.IsRunning = thinking.IsVisible = false;
			question.Focus();
		}
	}

	// ---- the conversation --------------------------------------------------------------------

	/// <summary>A speech bubble - the user's question, or an answer rendered from the small markdown
	/// subset the server produces (paragraphs, bullets, bold spans and [links](/route)).</summary>
	void AddBubble(string markdown, bool fromPerson, bool speakable)
	{
		var content = new VerticalStackLayout { Spacing = 6 };
		foreach (var view in Render(markdown))
			content.Add(view);

		// Read-aloud sits under the answer, not beside it - it speaks the same words already shown.
		if (speakable)
		{
			var read = new Label
			{
				Text = "\uE767  Read aloud", FontFamily = RoundButton.IconFont, FontSize = 11,
				TextColor = BestTheme.TextMuted, HorizontalOptions = LayoutOptions.Start
			};
			ToolTipProperties.SetText(read, "Read the answer aloud");
			// The closure keeps the raw markdown; Plain strips the markers only when speech
			// starts.
			read.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await SpeakAsync(markdown)) });
			content.Add(read);
		}

		// A question is shown as a plain white Label with its raw text, so markdown in a question
		// is not rendered and the content stack built above goes unused. Questions are
		// right-aligned and capped at 300 wide, while answers fill the width.
		thread.Add(new Border
		{
			Padding = new Thickness(10, 8),
			HorizontalOptions = fromPerson ? LayoutOptions.End : LayoutOptions.Fill,
			MaximumWidthRequest = fromPerson ? 300 : double.PositiveInfinity,
			BackgroundColor = fromPerson ? BestTheme.Primary : Color.FromArgb("#F3F5F8"),
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle { CornerRadius = 8 },
			Content = fromPerson
				? new Label { Text = markdown, TextColor = Colors.White, FontSize = 13 }
				: content
		});

		// Keep the newest bubble in view.
		Dispatcher.Dispatch(async () => await scroll.ScrollToAsync(thread, ScrollToPosition.End, animated: true));
	}

	async Task SpeakAsync(string markdown)
	{
		// A tap on any bubble's read-aloud while speech runs only stops it; it does not start the
		// newly tapped answer.
		if (speaking is { IsCancellationRequested: false })
		{
			speaking.Cancel();   // a second tap stops
			speaking = null;
			return;
		}

		// The source is also kept in a local, so the finally block clears the field only if no
		// newer read-aloud has replaced it.
		var own = speaking = new CancellationTokenSource();
		try
		{
			await TextToSpeech.Default.SpeakAsync(Plain(markdown), cancelToken: own.Token);
		}
		catch (OperationCanceledException) { }
		catch (Exception)
		{
			// No speech engine on this machine - the answer is still on the screen to read.
		}
		finally
		{
			// The field is cleared only when it still holds this call's source.
			if (speaking == own)
				speaking = null;
		}
	}

	/// <summary>Strips the markdown markers so the text reads naturally aloud.</summary>
	static string Plain(string markdown) =>
		InlineMarks().Replace(markdown, m => m.Groups[1].Success ? m.Groups[1].Value
			: m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value)   // bold / italic / link text
			.Replace("- ", string.Empty)
			.Replace("·", ",");

	/// <summary>
	/// Group 1 is bold, group 2 italic, group 3 link text and group 4 a route that starts with "/"
	/// and contains no spaces or ')'. Bold is tried first, so "**x**" is never taken as italic. For
	/// speech, Plain turns "See [Orders](/orders) **now**" into "See Orders now". It also removes
	/// every "- " anywhere in the text and turns "·" into a comma.
	/// </summary>
	[GeneratedRegex(@"\*\*(.+?)\*\*|\*(.+?)\*|\[([^\]]+)\]\((/[^)\s]*)\)")]
	private static partial Regex InlineMarks();

	/// <summary>Renders the assistant's markdown subset to Maui views: blank lines split paragraphs,
	/// lines starting "- " become bullets, a line ending in two spaces keeps its break, **bold**
	/// becomes bold text, and a [link](/route) becomes a tappable route the host navigates to.</summary>
	IEnumerable<View> Render(string markdown)
	{
		// CRLF is normalised first, so Windows line ends still split paragraphs. A run of three
		// newlines leaves a block that starts with "\n", and the empty-line filter below absorbs
		// it.
		foreach (var block in markdown.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
		{
			var lines = block.Split('\n').Where(l => l.Length > 0).ToList();
			// A block is a list only if every non-empty line starts with "- ", so a mixed block
			// renders as one paragraph with literal dashes. The count check stops All returning
			// true for an empty list.
			if (lines.Count > 0 && lines.All(l => l.StartsWith("- ", StringComparison.Ordinal)))
			{
				var list = new VerticalStackLayout { Spacing = 2 };
				foreach (var bullet in lines)
					list.Add(Paragraph("•  " + bullet[2..]));
				yield return list;
				continue;
			}

			// Lines are joined with spaces, but a line ending in two spaces is trimmed and ends
			// with a newline instead. For example, "a  \nb\nc" becomes "a\nb c".
			yield return Paragraph(string.Join(string.Empty, lines.Select(l => l.EndsWith("  ", StringComparison.Ordinal) ? l.TrimEnd() + "\n" : l + " ")).TrimEnd());
		}
	}

	Label Paragraph(string text)
	{
		var spans = new FormattedString();

		// Empty pieces are skipped, so back-to-back matches add no blank spans; when bold and
		// italic are both set, bold wins.
		void Append(string content, bool bold, bool italic, Color? color = null, TextDecorations decorations = TextDecorations.None, Action? tap = null)
		{
			if (content.Length == 0)
				return;

			var span = new Span
			{
				Text = content,
				FontAttributes = bold ? FontAttributes.Bold : italic ? FontAttributes.Italic : FontAttributes.None,
				TextColor = color,
				TextDecorations = decorations
			};
			if (tap is not null)
				span.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => tap()) });
			spans.Spans.Add(span);
		}

		// The caret marks the end of the last match, and the text between matches is added as
		// plain spans. For "x **y** z", the match is at index 2 with length 5, giving "x ", then
		// bold "y", then the caret moves to 7 and the tail " z" follows.
		var caret = 0;
		foreach (Match match in InlineMarks().Matches(text))
		{
			Append(text[caret..match.Index], bold: false, italic: false);
			if (match.Groups[1].Success)
				Append(match.Groups[1].Value, bold: true, italic: false);
			else if (match.Groups[2].Success)
				Append(match.Groups[2].Value, bold: false, italic: true);
			else
			{
				// The route is copied into a local, so each link's tap raises its own route and
				// not a later match's.
				var route = match.Groups[4].Value;
				Append(match.Groups[3].Value, bold: false, italic: false, color: BestTheme.Primary, TextDecorations.Underline, tap: () => OpenRoute?.Invoke(route));
			}
			caret = match.Index + match.Length;
		}
		Append(text[caret..], bold: false, italic: false);

		return new Label { FormattedText = spans, FontSize = 13, TextColor = BestTheme.TextStrong, LineBreakMode = LineBreakMode.WordWrap };
	}
}
