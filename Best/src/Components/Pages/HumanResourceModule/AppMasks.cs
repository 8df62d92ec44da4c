namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Input masks the HR entry forms hand to their number editors: Decimal takes a number with up to
/// two decimal places (a percentage such as 72.5).
/// </summary>
public static class AppMasks
{
    public const string Decimal = "#0.##";
}
