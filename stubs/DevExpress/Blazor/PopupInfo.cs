// Stands in for the DevExpress.Blazor popup/accordion template contexts (the callers read nothing from them).
namespace DevExpress.Blazor;

internal sealed class PopupInfo : IPopupElementInfo
{
    public static readonly PopupInfo Instance = new();
}

internal sealed record AccordionItemInfo(string? Text, bool Expanded) : IAccordionItemInfo;
