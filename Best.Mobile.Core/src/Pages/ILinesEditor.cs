using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// What a form page sees of a repeating-lines editor: load the rows already captured and lift every
/// captured row out as JSON.
/// </summary>
public interface ILinesEditor
{
    /// <summary>Seed the captured rows from an array of rows.</summary>
    void Load(JsonArray array);

    /// <summary>The captured rows as an array of rows.</summary>
    JsonArray ToJson();

    /// <summary>Show an error message in the editor.</summary>
    void SetError(string message);

    /// <summary>Fires when the captured lines change.</summary>
    event Action LinesChanged;

    /// <summary>
    /// Let the editor read the host's latest data through this accessor.
    /// </summary>
    void Watch(Func<string, JsonNode?> value) { }
}
