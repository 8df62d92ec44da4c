namespace Best.Mobile.Core.Services;

/// <summary>The notices the bell shows: newest first, each with its colour, time and what tapping it
/// opens, and how many came since the bell was last opened.</summary>
public sealed class NoticeBoard
{
    public sealed record Notice(string Text, Color Color, DateTime At, Func<Task>? Open);

    private readonly List<Notice> items = [];

    public IReadOnlyList<Notice> Items => items;

    /// <summary>The notices added since <see cref="MarkRead"/>.</summary>
    public int Unread { get; private set; }

    public event EventHandler? Changed;

    public void Add(string text, Color color, Func<Task>? open)
    {
        items.Insert(0, new Notice(text, color, DateTime.Now, open));
        Unread++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkRead()
    {
        Unread = 0;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        items.Clear();
        Unread = 0;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
