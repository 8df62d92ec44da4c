using System.Text.Json.Nodes;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;

namespace Best.Mobile.Core.Pages;

/// <summary>The kit behind every field: read, write, show an error, and the optional hooks
/// (changed, blurred, open, late-arriving rows) that only some fields expose.</summary>
public sealed class FieldEditor
{
	public required Field Field { get; init; }
	public required View View { get; init; }
	/// <summary>
	/// Read and Write move the field's value as a JsonNode, so every field kind shares one record
	/// format.
	/// </summary>
	public required Func<JsonNode> Read { get; init; }
	public required Action<JsonNode> Write { get; init; }
	public required Action<string> SetError { get; init; }
	/// <summary>
	/// Null when the field has no list to fill; set only by editors whose rows arrive after the
	/// view is built.
	/// </summary>
	public Action<IReadOnlyList<Best.Api.Contracts.LookupItem>> SetItems { get; init; }
	/// <summary>The date control, when this editor shows one.</summary>
	public Controls.DateBox DateBox { get; set; }

	/// <summary>Fired after the user changes the value.</summary>
	public event Action Changed;
	public void RaiseChanged () => Changed?.Invoke();

	/// <summary>Fired when focus leaves the field.</summary>
	public event Action Blurred;
	public void RaiseBlurred () => Blurred?.Invoke();

	/// <summary>Fired when the user asks to open the field's list, with what was typed so far.</summary>
	public event Action<string> OpenRequested;
	/// <summary>
	/// Passes the typed text so the opened list can start already filtered.
	/// </summary>
	public void RaiseOpen (string typed) => OpenRequested?.Invoke(typed);
}
