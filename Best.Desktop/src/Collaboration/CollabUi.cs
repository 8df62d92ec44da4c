/*
 * Styles the collaboration screens: factory methods return themed buttons, labels and card
 * borders, a timed status banner and local time text. PeoplePicker pairs a typeahead box with a
 * wrapping row of removable chips. It keeps the full people list and a separate picked list, and
 * any change to either redraws both the typeahead items and the chips. Assign People before
 * SelectedIds, because ids are looked up in the current people list.
 */
using Best.Api.Contracts;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Best.Desktop.Collaboration;

internal static class CollabUi
{
    /// <summary>
    /// The async callback runs inside a Command, so the button does not wait for it and can be
    /// clicked again while it is still running.
    /// </summary>
    public static Button Primary(string text, Func<Task> click)
        => new()
        {
            Text = text,
            HeightRequest = 36,
            MinimumWidthRequest = 110,
            CornerRadius = 6,
            Padding = new Thickness(14, 0),
            BackgroundColor = BestTheme.Primary,
            TextColor = Colors.White,
            Command = new Command(async () => await click())
        };

    /// <summary>
    /// A given color sets both the text and the border; with none, both use the theme primary.
    /// </summary>
    public static Button Outline(string text, Func<Task> click, Color? color = null)
        => new()
        {
            Text = text,
            HeightRequest = 32,
            CornerRadius = 6,
            Padding = new Thickness(10, 0),
            FontSize = 13,
            BackgroundColor = Colors.Transparent,
            TextColor = color ?? BestTheme.Primary,
            BorderColor = color ?? BestTheme.Primary,
            BorderWidth = 1,
            Command = new Command(async () => await click())
        };

    public static Label Heading(string text)
        => new()
        {
            Text = text,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = BestTheme.TextStrong,
            Margin = new Thickness(0, 6, 0, 2)
        };

    public static Label Muted(string text, double size = 12)
        => new()
        {
            Text = text,
            FontSize = size,
            TextColor = BestTheme.TextMuted
        };

    public static Label Banner()
        => new()
        {
            IsVisible = false,
            Padding = new Thickness(12, 8),
            FontSize = 13,
            TextColor = Colors.White
        };

    /// <summary>
    /// Hides the banner after 4 seconds, or 8 for errors, but only if it still shows this call's
    /// text. For example, Say "Saved", then an error two seconds later: the first delay ends, finds
    /// other text and leaves the banner up, and the error hides after its own 8 seconds.
    /// </summary>
    public static async void Say(Label banner, string text, bool error = false)
    {
        banner.Text = text;
        banner.BackgroundColor = error ? BestTheme.Danger : BestTheme.Success;
        banner.IsVisible = true;
        var shown = text;
        await Task.Delay(error ? 8000 : 4000);
        if (banner.Text == shown) banner.IsVisible = false;
    }

    /// <summary>
    /// Marks the value as UTC before converting, so a Local or Unspecified Kind is still read as
    /// UTC.
    /// </summary>
    public static string Local(DateTime utc, string format = "dd-MMM-yyyy HH:mm")
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString(format);

    public static Task OpenInBrowserAsync(string url)
        => Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(url));

    public static Border Card(View content, Thickness? padding = null)
        => new()
        {
            Padding = padding ?? new Thickness(12, 10),
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = content
        };
}

internal sealed class PeoplePicker : ContentView
{
    private readonly TypeaheadComboBox finder = new() { Placeholder = "Type a name to add" };
    private readonly FlexLayout chips = new() { Wrap = FlexWrap.Wrap };
    private readonly List<PersonDto> picked = new();
    /// <summary>
    /// Changing this list redraws, but people who are already picked stay picked.
    /// </summary>
    private IReadOnlyList<PersonDto> people = Array.Empty<PersonDto>();

    public PeoplePicker()
    {
        finder.DisplayText = item => ((PersonDto)item).Name
            + (string.IsNullOrWhiteSpace(((PersonDto)item).Email) ? string.Empty : "  ·  " + ((PersonDto)item).Email);
        // Adds the chosen person, then clears the selection on a later dispatcher turn. The null
        // selection that follows fails the type check and is ignored.
        finder.SelectionChanged += (_, _) =>
        {
            if (finder.SelectedItem is PersonDto person)
            {
                Add(person.Id);
                Dispatcher.Dispatch(() => finder.SelectedItem = null);
            }
        };

        Content = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { finder, chips }
        };
    }

    public Entry TextBox => finder.TextBox;

    public IReadOnlyList<PersonDto> People
    {
        get => people;
        set { people = value; Draw(); }
    }

    public IReadOnlyList<string> SelectedIds
    {
        get => picked.Select(p => p.Id).ToList();
        // Unknown ids are dropped: with people holding only "a", setting ["a", "x"] leaves just
        // "a" picked. One redraw runs at the end.
        set
        {
            picked.Clear();
            foreach (var id in value) Add(id, draw: false);
            Draw();
        }
    }

    private void Add(string id, bool draw = true)
    {
        var person = people.FirstOrDefault(p => p.Id == id);
        // Ignores ids that are not in people or are already picked.
        if (person is not null && picked.All(p => p.Id != id)) picked.Add(person);
        if (draw) Draw();
    }

    private void Draw()
    {
        // Offers only people not yet picked.
        finder.Items = people.Where(p => picked.All(x => x.Id != p.Id)).Cast<object>().ToList();
        chips.Clear();
        foreach (var person in picked)
        {
            var remove = new Label
            {
                Text = "\uE711",
                FontFamily = RoundButton.IconFont,
                FontSize = 9,
                TextColor = BestTheme.Primary,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(4, 0, 0, 0)
            };
            ToolTipProperties.SetText(remove, "Remove " + person.Name);
            // Removing a chip redraws, which puts that person back into the typeahead items.
            remove.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { picked.Remove(person); Draw(); })
            });

            chips.Add(new Border
            {
                Padding = new Thickness(10, 4),
                Margin = new Thickness(0, 0, 6, 6),
                BackgroundColor = BestTheme.PrimaryLight,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Content = new HorizontalStackLayout
                {
                    Children =
                    {
                        new Label { Text = person.Name, FontSize = 12, TextColor = BestTheme.PrimaryDark },
                        remove
                    }
                }
            });
        }
    }
}
