namespace Best.Core.Entry;

/// <summary>The words on a form's undo/clear button.</summary>
public static class FormButtons
{
    /// <summary>A saved record's changes are undone; a new record's form is cleared.</summary>
    public static string TextFor(bool editing) => editing ? "Undo" : "Clear";

    /// <summary>The button's tip, with its keyboard shortcut when one is given.</summary>
    public static string TipFor(bool editing, bool dirty, string? shortcut = null)
    {
        var tip = (editing, dirty) switch
        {
            (true, true) => "Undo the changes and go back to the saved record",
            (true, false) => "Nothing to undo",
            (false, true) => "Clear the form and start again",
            _ => "Nothing to clear"
        };
        return shortcut is null ? tip : $"{tip} ({shortcut})";
    }
}
