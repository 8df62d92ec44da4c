// Stands in for the DevExpress.Blazor enumerations the site's screens and shared controls set on the
// components. Values that only style (size, render style, caption position) are honoured where plain
// HTML can show them and otherwise accepted and ignored.
namespace DevExpress.Blazor;

public enum CaptionPosition { Vertical, Horizontal }
public enum DataEditorClearButtonDisplayMode { Auto, Never, Always }
public enum LabelPosition { Left, Right, After }
public enum ButtonRenderStyle { None, Primary, Secondary, Info, Link, Success, Warning, Danger, Dark, Light }
public enum ButtonRenderStyleMode { Contained, Outline, Text }
public enum ToastRenderStyle { Primary, Info, Success, Warning, Danger }
public enum ListSearchMode { Default, AutoSearch, Manual }
public enum ListSearchFilterCondition { Contains, StartsWith, BeginsWith = StartsWith, Equals }
public enum ListSearchTextParseMode { Default, ExactMatch, SplitBySpace }
public enum DataGridFilteringMode { None, Contains, StartsWith }
public enum GridTextAlignment { Auto, Left, Center, Right }
public enum SizeMode { Small, Medium, Large }
public enum BindValueMode { OnLostFocus, OnInput, OnDelayedInput }
public enum GridElementType { DataRow, DataCell, HeaderCell, FooterCell }
public enum GridSummaryItemType { Sum, Min, Max, Avg, Count }
public enum CheckBoxContentAlignment { Default, Left, Right, Center }
public enum UploadMode { Instant, OnButtonClick }
public enum DropDownPositionMode { Bottom, Top }
public enum DropDownCloseMode { Close, Hide }
public enum GridColumnResizeMode { Disabled, NextColumn, ColumnsContainer }
public enum GridUnboundColumnType { String, Integer, Decimal, DateTime, Boolean, Object }
public enum PagerNavigationMode { Auto, InputBox, NumericButtons }
public enum GridSelectionMode { Single, Multiple }
public enum ListBoxSelectionMode { None, Single, Multiple }
public enum ToolbarRenderStyleMode { Contained, Plain }
public enum Orientation { Horizontal, Vertical }
