// Stands in for what every DevExpress.Blazor component shares: CssClass, extra HTML attributes put on the
// root element, and for editors the Enabled/ReadOnly/NullText/InputId parameters and the two-way link to
// the surrounding EditForm (field change notification and valid/invalid CSS). Parameters that only style
// (size mode, validation icon) are accepted and ignored.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace DevExpress.Blazor;

public abstract class DxComponentBase : ComponentBase
{
    [Parameter] public string? CssClass { get; set; }

    /// <summary>Anything else a caller passes: HTML attributes land on the root element, other names are ignored.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>The caller's HTML attributes (id, title, style, tabindex, aria-*, data-*), without the unknown parameters.</summary>
    protected IReadOnlyDictionary<string, object>? HtmlAttributes => Html.Attributes(AdditionalAttributes);

    protected static string Classes(params string?[] parts) => Html.Classes(parts);
}

public abstract class DxEditorBase : DxComponentBase
{
    [CascadingParameter] protected EditContext? EditContext { get; set; }

    [Parameter] public string? InputId { get; set; }
    [Parameter] public string? NullText { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool? ValidationEnabled { get; set; }
    [Parameter] public bool? ShowValidationIcon { get; set; }
    [Parameter] public DataEditorClearButtonDisplayMode ClearButtonDisplayMode { get; set; }
    [Parameter] public SizeMode? SizeMode { get; set; }
    [Parameter] public string? InputCssClass { get; set; }

    protected bool Disabled => !Enabled;

    /// <summary>Tells the form the bound field changed, so its validation runs as it does for Blazor's own inputs.</summary>
    protected void NotifyChanged(LambdaExpression? expression)
    {
        if (EditContext is not null && Field(expression) is { } field)
            EditContext.NotifyFieldChanged(field);
    }

    /// <summary>"modified valid" / "invalid" for the bound field, as Blazor's own inputs mark themselves.</summary>
    protected string? ValidationCss(LambdaExpression? expression)
    {
        if (EditContext is null || ValidationEnabled == false || Field(expression) is not { } field)
            return null;
        var css = EditContext.FieldCssClass(field);
        return EditContext.GetValidationMessages(field).Any() ? css + " is-invalid" : css;
    }

    private static FieldIdentifier? Field(LambdaExpression? expression)
    {
        if (expression?.Body is not MemberExpression member)
            return null;
        // The model is the object the member is read from; a closure field stands for itself.
        var model = member.Expression is null ? null : Evaluate(member.Expression);
        return model is null ? null : new FieldIdentifier(model, member.Member.Name);
    }

    private static object? Evaluate(Expression expression) => expression switch
    {
        ConstantExpression constant => constant.Value,
        MemberExpression { Expression: var inner } member when member.Member is System.Reflection.FieldInfo f =>
            f.GetValue(inner is null ? null : Evaluate(inner)),
        MemberExpression { Expression: var inner } member when member.Member is System.Reflection.PropertyInfo p =>
            p.GetValue(inner is null ? null : Evaluate(inner)),
        _ => Expression.Lambda(expression).Compile().DynamicInvoke(),
    };
}

internal static class Html
{
    public static string Classes(params string?[] parts) =>
        string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// <summary>
    /// The attributes that read as HTML (lower-case names, data-*, aria-*) with plain values; PascalCase names are
    /// parameters the stand-in does not have, and are dropped rather than rendered.
    /// </summary>
    public static IReadOnlyDictionary<string, object>? Attributes(IReadOnlyDictionary<string, object>? all)
    {
        if (all is null || all.Count == 0)
            return null;
        Dictionary<string, object>? kept = null;
        foreach (var (name, value) in all)
        {
            if (name.Length == 0 || !char.IsLower(name[0]) || value is Delegate or Expression)
                continue;
            if (value is not (string or bool or int or long or decimal or double or float))
                continue;
            (kept ??= new())[name] = value;
        }
        return kept;
    }

    public static string? Width(string? width) => string.IsNullOrWhiteSpace(width) ? null : "width:" + width;
}
