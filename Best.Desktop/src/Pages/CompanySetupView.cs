/*
 * Builds a scrollable company-settings form, fills it from the server once the view has loaded,
 * and sends it back as one CompanyDto on Save. The constructor registers each text field in a
 * key-to-Entry map and each tax-rate field in a second map. Show writes a CompanyDto into those
 * maps and the other controls, and SaveAsync reads them back in the CompanyDto constructor's
 * order. Show also keeps the record it was given, so Undo can restore it. Validation, test
 * printing and saving all report through one banner that hides itself after 3.5 seconds.
 */
using Best.ApiClient;
using Best.Api.Contracts;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Desktop.Pages;
/// <summary>
/// The company's letterhead, GST registration, default tax rates, bank account and printing
/// settings, loaded from and saved to the server.
/// </summary>
public sealed class CompanySetupView : ContentView
{
	private readonly SessionService session;
	/// <summary>
	/// Box fills this map with text entries, keyed by the same names that Show and Text use; a key
	/// read there but never passed to Box would throw KeyNotFoundException.
	/// </summary>
	private readonly Dictionary<string, Entry> boxes = new();
	private readonly CheckBox gstRegistered;
	private readonly DateBox registeredOn = new(false);
	private readonly Label banner;
	private readonly ActivityIndicator busy;
	private readonly Button save;
	/// <summary>
	/// The three default tax-rate entries are kept apart from boxes so that SaveAsync can validate
	/// every rate by walking only this map's keys.
	/// </summary>
	private readonly Dictionary<string, Entry> rates = [];
	private readonly TypeaheadComboBox printer = new() { Placeholder = "Default printer" };
	private readonly CheckBox askToPrint;
	private readonly Label ratesLine = new() { FontSize = 12, TextColor = BestTheme.TextMuted };
	private readonly Label printerNote = new() { FontSize = 12, TextColor = BestTheme.TextMuted };
	/// <summary>
	/// Holds the last record passed to Show. It stays null until a load succeeds, so Undo does
	/// nothing before then.
	/// </summary>
	private CompanyDto? saved;

	public CompanySetupView(SessionService session)
	{
		this.session = session;
		banner = new Label
		{
			IsVisible = false,
			Padding = new Thickness(12, 8),
			FontSize = 13,
			TextColor = Colors.White,
			BackgroundColor = BestTheme.Success,
		};
		// The spinner starts running, and the finally block in LoadAsync hides it whether the load
		// succeeds or fails.
		busy = new ActivityIndicator { IsRunning = true, Color = BestTheme.Primary, HeightRequest = 26 };
		gstRegistered = CheckBoxLook.WhiteTick(new CheckBox { Color = BestTheme.Primary, WidthRequest = 32, MinimumWidthRequest = 32 });
		save = new Button
		{
			Text = "Save",
			HeightRequest = 38,
			MinimumWidthRequest = 120,
			CornerRadius = 6,
			BackgroundColor = BestTheme.Primary,
			TextColor = Colors.White,
			HorizontalOptions = LayoutOptions.Start,
			Command = new Command(async () => await SaveAsync()),
		};

		FluidForm form = new();
		form.AddSection("Letterhead");
		// Each slots value goes to form.Add with its box; rows meant to stand alone, such as the
		// GST checkbox line and the rates summary, pass 12. Only Name is created as required,
		// which matches the first check in SaveAsync.
		foreach ((string key, string label, int slots) in new (string, string, int)[]
		{
			("Name", "Trade Name", 6),
			("Tagline", "Tagline", 6),
			("AddressLine1", "Address Line 1", 6),
			("AddressLine2", "Address Line 2", 6),
			("City", "City / PIN", 4),
			("Phone", "Phone", 4),
			("Email", "Email", 4),
		})
			form.Add(Box(key, label, key == "Name"), slots);

		form.AddSection("GST Registration");
		form.Add(new HorizontalStackLayout
		{
			Spacing = 6,
			Children =
			{
				gstRegistered,
				new Label { Text = "Registered under GST - print the GST details on tax invoices", VerticalOptions = LayoutOptions.Center, TextColor = BestTheme.TextStrong },
			},
		}, 12);
		foreach ((string key, string label, int slots) in new (string, string, int)[]
		{
			("Gstin", "GSTIN", 4),
			("LegalName", "Legal Name", 8),
			("Constitution", "Constitution", 4),
			("StateName", "State", 4),
			("StateCode", "State Code", 4),
		})
			form.Add(Box(key, label), slots);
		// FloatingBox returns a tuple, and only its first item, the view to place in the form, is
		// used here.
		form.Add(FieldEditors.FloatingBox("Registered On", registeredOn, "not set").Item1, 4);
		form.Add(Box("GstRegistrationType", "Registration Type"), 4);
		form.Add(Box("PrincipalPlaceOfBusiness", "Principal Place of Business"), 12);

		form.AddSection("Default Taxation");
		foreach ((string key, string label) in new (string, string)[]
		{
			("DefaultCgstPercent", "CGST %"),
			("DefaultSgstPercent", "SGST %"),
			("DefaultIgstPercent", "IGST % (inter-state)"),
		})
		{
			Entry entry = new() { Keyboard = Keyboard.Numeric, TextColor = BestTheme.TextStrong, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.End };
			// Every edit to any rate recomputes the summary line, so the shown total follows what
			// is typed before anything is saved.
			entry.TextChanged += (_, _) => ShowRatesLine();
			rates[key] = entry;
			form.Add(FieldEditors.FloatingBox(label, entry, "0 to 100").Item1, 4);
		}
		form.Add(ratesLine, 12);

		form.AddSection("Bank Account");
		foreach ((string key, string label, int slots) in new (string, string, int)[]
		{
			("BankAccountName", "Account Holder", 6),
			("BankName", "Bank", 6),
			("BankBranch", "Branch", 4),
			("BankAccountNumber", "Account No", 4),
			("BankIfsc", "IFSC Code", 4),
			("UpiId", "UPI ID", 4),
		})
			form.Add(Box(key, label), slots);

		askToPrint = CheckBoxLook.WhiteTick(new CheckBox { Color = BestTheme.Primary, IsChecked = true, WidthRequest = 32, MinimumWidthRequest = 32 });
		// Items appear by their ToString text, and a null item appears as empty text.
		printer.DisplayText = item => item?.ToString() ?? string.Empty;
		printer.CommitTyped();
		form.AddSection("Printing");
		form.Add(FieldEditors.FloatingBox("Printer for direct printing", printer, "Default printer").Item1, 8);
		form.Add(new HorizontalStackLayout
		{
			Margin = new Thickness(0, 10, 0, 0),
			Children =
			{
				new Button
				{
					Text = "Test print",
					HeightRequest = 36,
					CornerRadius = 6,
					BackgroundColor = Colors.Transparent,
					TextColor = BestTheme.Primary,
					BorderColor = BestTheme.Primary,
					BorderWidth = 1,
					Command = new Command(async () => await TestPrintAsync()),
				},
			},
		}, 4);
		form.Add(printerNote, 12);
		form.Add(new HorizontalStackLayout
		{
			Spacing = 6,
			Children =
			{
				askToPrint,
				new Label { Text = "Ask to print after saving a new proposal, invoice or receipt", VerticalOptions = LayoutOptions.Center, TextColor = BestTheme.TextStrong },
			},
		}, 12);
		// Undo re-applies the record from the last load through Show, replacing every field
		// including the rates and the printer.
		Button undo = new()
		{
			Text = "Undo",
			HeightRequest = 38,
			MinimumWidthRequest = 100,
			CornerRadius = 6,
			BackgroundColor = Colors.Transparent,
			TextColor = BestTheme.Primary,
			BorderColor = BestTheme.Primary,
			BorderWidth = 1,
			Command = new Command(() => { if (saved is not null) Show(saved); }),
		};
		VerticalStackLayout body = new()
		{
			Spacing = 6,
			Padding = new Thickness(6, 4, 6, 24),
			Children =
			{
				banner,
				busy,
				form,
				new ContentView { Padding = new Thickness(14, 6), Content = new HorizontalStackLayout { Spacing = 10, Children = { save, undo } } },
			},
		};
		Content = new ScrollView { Content = body };
		EnterKeyNavigation.Attach(form, save);
		// Loading waits for the Loaded event because the constructor cannot await the server
		// calls.
		Loaded += async (_, _) => await LoadAsync();
	}

	/// <summary>
	/// Gives outside callers the same validation and save path that the Save button uses.
	/// </summary>
	public Task SaveNowAsync() => SaveAsync();

	/// <summary>
	/// Hint text per field key; keys missing here, such as StateName or BankBranch, give a null
	/// hint through GetValueOrDefault.
	/// </summary>
	private static readonly Dictionary<string, string> Hints = new()
	{
		["Name"] = "name printed on every document",
		["Tagline"] = "e.g. INTERIOR & EXTERIOR & CONSTRUCTION",
		["AddressLine1"] = "building and street",
		["AddressLine2"] = "area",
		["City"] = "city and PIN",
		["Phone"] = "mobile or landline",
		["Email"] = "printed on documents",
		["Gstin"] = "15 characters",
		["LegalName"] = "as on the registration certificate",
		["Constitution"] = "e.g. Proprietorship",
		["StateCode"] = "e.g. 33",
		["GstRegistrationType"] = "e.g. Regular",
		["BankAccountName"] = "as on the account",
		["BankName"] = "bank name",
	};

	private static Label Section(string text) => new()
	{
		Text = text,
		FontSize = 15,
		FontAttributes = FontAttributes.Bold,
		TextColor = BestTheme.Primary,
		Margin = new Thickness(0, 10, 0, 0),
	};

	/// <summary>
	/// Creates the entry, registers it under key so Show and Text can reach it, and returns only
	/// the floating-label wrapper for layout.
	/// </summary>
	private View Box(string key, string label, bool required = false)
	{
		Entry entry = new() { TextColor = BestTheme.TextStrong, BackgroundColor = Colors.Transparent };
		boxes[key] = entry;
		return FieldEditors.FloatingBox(label, entry, Hints.GetValueOrDefault(key), required).Item1;
	}

	/// <summary>
	/// Trims the entry's text and turns null into empty, so a Name of only spaces counts as empty
	/// in SaveAsync.
	/// </summary>
	private string Text(string key) => boxes[key].Text?.Trim() ?? string.Empty;

	/// <summary>
	/// The company record is loaded first and the printer list second. A failure in the inner try
	/// only leaves the printer list unfilled, while a failure of the outer call shows an error
	/// banner and leaves the fields empty.
	/// </summary>
	private async Task LoadAsync()
	{
		try
		{
			CompanyDto company = await session.Api.GetCompanyAsync();
			Show(company);
			try
			{
				IReadOnlyList<string> names = await session.Api.GetPrintersAsync();
				// The "Default printer" item comes first; PrinterText turns that choice back into
				// an empty string before it is sent.
				printer.Items = ["Default printer", .. names];
				// The plural depends on the count: 1 gives "1 printer found." and 3 gives "3
				// printers found."
				printerNote.Text = "Printers installed for all users are shown; the Best service cannot see printers connected only for one Windows user. "
					+ $"{names.Count} printer{(names.Count == 1 ? "" : "s")} found.";
			}
			catch (ApiException)
			{
				// just the list; the saved name still shows
			}
		}
		catch (ApiException exception)
		{
			Say(exception.FullMessage, error: true);
		}
		finally
		{
			busy.IsRunning = busy.IsVisible = false;
		}
	}

	private void Show(CompanyDto company)
	{
		// The record is stored before the fields are filled, which keeps Undo pointing at what is
		// actually on screen after a load.
		saved = company;
		// A short-lived key-to-value map lets one loop fill every text entry; its keys must match
		// the ones registered through Box.
		foreach ((string key, string? value) in new Dictionary<string, string?>
		{
			["Name"] = company.Name,
			["Tagline"] = company.Tagline,
			["AddressLine1"] = company.AddressLine1,
			["AddressLine2"] = company.AddressLine2,
			["City"] = company.City,
			["Phone"] = company.Phone,
			["Email"] = company.Email,
			["Gstin"] = company.Gstin,
			["LegalName"] = company.LegalName,
			["Constitution"] = company.Constitution,
			["StateName"] = company.StateName,
			["StateCode"] = company.StateCode,
			["GstRegistrationType"] = company.GstRegistrationType,
			["PrincipalPlaceOfBusiness"] = company.PrincipalPlaceOfBusiness,
			["BankAccountName"] = company.BankAccountName,
			["BankName"] = company.BankName,
			["BankBranch"] = company.BankBranch,
			["BankAccountNumber"] = company.BankAccountNumber,
			["BankIfsc"] = company.BankIfsc,
			["UpiId"] = company.UpiId,
		})
			boxes[key].Text = value;
		gstRegistered.IsChecked = company.IsGstRegistered;
		registeredOn.Date = company.GstRegistrationDate;
		// Missing rates show as 9, 9 and 18, written in invariant culture with at most two
		// decimals, so 18.00 shows as "18" and 2.50 as "2.5".
		rates["DefaultCgstPercent"].Text = (company.DefaultCgstPercent ?? 9m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		rates["DefaultSgstPercent"].Text = (company.DefaultSgstPercent ?? 9m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		rates["DefaultIgstPercent"].Text = (company.DefaultIgstPercent ?? 18m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		// A blank or whitespace printer name leaves the box empty rather than showing spaces.
		printer.TextBox.Text = string.IsNullOrWhiteSpace(company.PrinterName) ? string.Empty : company.PrinterName;
		// A null setting shows as checked, the same as the box's initial state.
		askToPrint.IsChecked = company.AskToPrintAfterSave ?? true;
		ShowRatesLine();
	}

	/// <summary>
	/// Parses with invariant culture so that a dot is always the decimal mark; empty or non-numeric
	/// text gives null.
	/// </summary>
	private decimal? Rate(string key) =>
		decimal.TryParse(rates[key].Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal value)
			? value
			: null;

	private void ShowRatesLine()
	{
		// Unreadable rates count as 0, and IGST is not included; for example CGST 9 and SGST 9
		// give "18%".
		decimal total = (Rate("DefaultCgstPercent") ?? 0) + (Rate("DefaultSgstPercent") ?? 0);
		ratesLine.Text = $"Total GST on a local supply: {total:0.##}% (CGST + SGST). New invoices and purchase bills start with these rates.";
	}

	private string PrinterText()
	{
		// Reads the typed text rather than a selected item, so a typed name is used as it stands.
		string value = printer.TextBox.Text?.Trim() ?? string.Empty;
		return value == "Default printer" ? string.Empty : value;
	}

	private async Task TestPrintAsync()
	{
		try
		{
			// Tests the printer currently typed or selected, even if it differs from the one last
			// saved.
			DirectPrintResultDto result = await session.Api.TestPrintAsync(PrinterText());
			// When the server names no printer the message falls back to "the printer"; a failure
			// shows the server's reason in the red banner.
			Say(result.Printed
				? "Test page sent to " + (string.IsNullOrWhiteSpace(result.Printer) ? "the printer" : result.Printer) + "."
				: "Could not print (" + result.Reason + ").", error: !result.Printed);
		}
		catch (ApiException exception)
		{
			Say(exception.FullMessage, error: true);
		}
	}

	private async Task SaveAsync()
	{
		// Both checks run before any server call and return early with a banner, leaving the Save
		// button enabled.
		if (Text("Name").Length == 0)
		{
			Say("Trade Name is required.", error: true);
			return;
		}
		// Each rate must parse and lie between 0 and 100 inclusive, so "101", "-1" or an empty box
		// blocks the save and a null rate is never sent from here.
		if (rates.Keys.Any(key => Rate(key) is not decimal value || value is < 0 or > 100))
		{
			Say("A GST rate must be between 0 and 100%.", error: true);
			return;
		}
		DateTime? registered = registeredOn.Date;
		// The button stays disabled while the request is running and is turned back on in finally,
		// whatever the outcome.
		save.IsEnabled = false;
		try
		{
			// The arguments are positional, so their order must follow the CompanyDto
			// constructor's parameter order exactly.
			await session.Api.SaveCompanyAsync(new CompanyDto(
				Text("Name"),
				Text("Tagline"),
				Text("AddressLine1"),
				Text("AddressLine2"),
				Text("City"),
				Text("Phone"),
				Text("Email"),
				gstRegistered.IsChecked,
				Text("Gstin"),
				Text("LegalName"),
				Text("Constitution"),
				Text("StateName"),
				Text("StateCode"),
				registered,
				Text("GstRegistrationType"),
				Text("PrincipalPlaceOfBusiness"),
				Text("BankAccountName"),
				Text("BankName"),
				Text("BankBranch"),
				Text("BankAccountNumber"),
				Text("BankIfsc"),
				Text("UpiId"),
				Rate("DefaultCgstPercent"),
				Rate("DefaultSgstPercent"),
				Rate("DefaultIgstPercent"),
				PrinterText(),
				askToPrint.IsChecked));
			// saved is not updated here, so Undo still returns to the values from the last load.
			Say("Company details saved.", error: false);
		}
		catch (ApiException exception)
		{
			Say(exception.FullMessage, error: true);
		}
		finally
		{
			save.IsEnabled = true;
		}
	}

	/// <summary>
	/// Shows the message in red for errors and green otherwise, then hides the banner after 3.5
	/// seconds.
	/// </summary>
	private async void Say(string message, bool error)
	{
		banner.Text = message;
		banner.BackgroundColor = error ? BestTheme.Danger : BestTheme.Success;
		banner.IsVisible = true;
		await Task.Delay(3500);
		banner.IsVisible = false;
	}
}
