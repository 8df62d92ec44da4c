/*
 * Answers help questions offline by word overlap against the application's own documents.
 * AddHelpAssistant registers the options and a single LocalHelpChatClient under a key. The
 * paragraphs of every listed file are read once, on the first question, and kept for the client's
 * lifetime. AnswerAsync turns the question into a set of significant words and scores each passage
 * the user's role may read by how many of those words it holds. It then joins the three best with
 * their document titles. The IChatClient members send the last user message through the same path
 * for a principal with no roles.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Best.Core.Branding;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Core.Help;

/// <summary>A document the help assistant answers from; a role keeps it to that role's users.</summary>
public sealed record HelpDocument(string File, string Title, string? Role = null);

/// <summary>The help assistant's documents (files in <see cref="DocumentsFolder"/>) and the questions it suggests.</summary>
public sealed class HelpAssistantOptions
{
    public string DocumentsFolder { get; set; } = string.Empty;
    public List<HelpDocument> Documents { get; set; } = [];
    public IReadOnlyList<string> SuggestedQuestions { get; set; } = [];
}

public static class HelpAssistantServices
{
    /// <summary>The key the assistant's chat client is registered under.</summary>
    public const string ClientKey = "best-help";

    public static IServiceCollection AddHelpAssistant(this IServiceCollection services, HelpAssistantOptions options)
    {
        services.AddSingleton(options);
        services.AddKeyedSingleton<IChatClient>(ClientKey, (sp, _) =>
            new LocalHelpChatClient(options, sp.GetRequiredService<AppBranding>()));
        return services;
    }
}

/// <summary>
/// Answers questions from the application's own documents, on this computer: the paragraphs that
/// share the most words with the question, from the documents the user's role may read. Word
/// documents (.docx), text, Markdown and HTML files are read; a missing one is passed over.
/// </summary>
public sealed partial class LocalHelpChatClient(HelpAssistantOptions options, AppBranding branding) : IChatClient
{
    private const int PassagesPerAnswer = 3;
    /// <summary>
    /// Words this common would match almost every passage, so they are dropped from both questions
    /// and passages.
    /// </summary>
    private static readonly HashSet<string> Common = ["the", "and", "how", "what", "who", "where", "when", "why", "can", "does", "for", "with", "from", "into", "this", "that", "you", "your", "are", "was", "have", "has", "not", "but", "its", "our", "there", "which", "then", "than", "will", "would", "should"];

    private IReadOnlyList<(HelpDocument Document, string Text, HashSet<string> Words)>? passages;

    /// <summary>The answer for the user; an empty question gets the greeting.</summary>
    public Task<string> AnswerAsync(string question, ClaimsPrincipal user)
    {
        if (string.IsNullOrWhiteSpace(question))
            return Task.FromResult($"Hello - ask me how to do something in {branding.Name}, and I will answer from its documents.");

        var wanted = Words(question);
        var best = Passages()
            .Where(p => p.Document.Role is null || user.IsInRole(p.Document.Role))
            .Select(p => (Passage: p, Score: p.Words.Count(wanted.Contains)))
            .Where(p => p.Score > 0)
            .OrderByDescending(p => p.Score)
            .Take(PassagesPerAnswer)
            .ToList();
        return Task.FromResult(best.Count == 0
            ? "I found nothing about that in the documents. Try other words, or open the Documents page."
            : string.Join("\n\n", best.Select(b => $"From {b.Passage.Document.Title}: {b.Passage.Text}")));
    }

    /// <summary>
    /// Built on first use and cached; passages of 20 characters or fewer, such as headings, are
    /// left out.
    /// </summary>
    private IReadOnlyList<(HelpDocument Document, string Text, HashSet<string> Words)> Passages() => passages ??=
        options.Documents.SelectMany(d => Read(Path.Combine(options.DocumentsFolder, d.File))
            .Where(text => text.Length > 20)
            .Select(text => (d, text, Words(text))))
            .ToList();

    private static HashSet<string> Words(string text) =>
        WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).Where(w => w.Length > 2 && !Common.Contains(w)).ToHashSet();

    private static IEnumerable<string> Read(string file)
    {
        if (!File.Exists(file)) return [];
        // Only the listed exceptions fall back to no passages. The .docx list and the whole-file
        // reads run inside the try, so their read errors are caught here.
        try
        {
            return Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".docx" => WordParagraphs(file),
                ".html" or ".htm" => Blocks(TagPattern().Replace(File.ReadAllText(file), "\n")),
                _ => Blocks(File.ReadAllText(file))
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static List<string> WordParagraphs(string file)
    {
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        using var zip = ZipFile.OpenRead(file);
        // A .docx is a zip archive whose body is word/document.xml; without it, the
        // InvalidDataException is caught by Read.
        using var stream = zip.GetEntry("word/document.xml")?.Open() ?? throw new InvalidDataException("no document body");
        // Each w:p paragraph becomes the text of its w:t runs joined without separators; empty
        // paragraphs are skipped.
        return XDocument.Load(stream).Descendants(w + "p")
            .Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value)).Trim())
            .Where(t => t.Length > 0)
            .ToList();
    }

    private static IEnumerable<string> Blocks(string text) =>
        BlankLines().Split(text).Select(b => System.Net.WebUtility.HtmlDecode(WhiteSpace().Replace(b, " ")).Trim()).Where(b => b.Length > 0);

    [GeneratedRegex(@"[\p{L}\p{N}]+")] private static partial Regex WordPattern();
    [GeneratedRegex(@"<[^>]+>")] private static partial Regex TagPattern();
    [GeneratedRegex(@"\n\s*\n")] private static partial Regex BlankLines();
    [GeneratedRegex(@"\s+")] private static partial Regex WhiteSpace();

    // As a chat client: the last user message is the question, answered from the documents every role may read.
    public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        CancellationToken cancellationToken = default) =>
        new(new ChatMessage(ChatRole.Assistant, await AnswerAsync(Question(messages), new ClaimsPrincipal())));

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages,
        ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The whole answer comes back as one update.
        yield return new ChatResponseUpdate(ChatRole.Assistant, await AnswerAsync(Question(messages), new ClaimsPrincipal()));
    }

    private static string Question(IEnumerable<ChatMessage> messages) =>
        messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? string.Empty;

    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose() { }
}
