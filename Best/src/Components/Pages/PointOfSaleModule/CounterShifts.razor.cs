/*
 * Runs the counter-shift screen of the point of sale: opening a shift, counting the drawer note by
 * note, closing it with a hand-over to a named person, and accepting shifts handed to the
 * signed-in user. OnLoadedAsync fills the page state that the render tree and the handlers read:
 * mode, locations, counters, the waiting list and the people lists. Counts live in a dictionary
 * keyed by denomination, which SetCount writes back into the entity as text and a total, and
 * PrepareForSave writes again before saving. The takings shown come from the fields stored on the
 * shift once it is no longer open, or from a live read of the bills while it is open, matched to
 * the shift by id. Closing and accepting each work on a fresh database context and reload the list
 * afterwards; a successful accept can also open the accepter's next shift and ends on the print
 * page.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Core.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;
using System.Linq.Expressions;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>Shifts: count the drawer and hand it over, or open one and accept what is waiting.</summary>
/// <remarks>
/// In single-counter mode each location has one counter, made on its first shift and left at that - so
/// the page never asks a till. The counts are there whatever the mode, so the hand-over slip is always
/// printable. Which people can be handed to comes from who has a sign-in with billing rights (Cashier,
/// Admin, SuperAdmin); managers are Admin and SuperAdmin.
/// </remarks>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/counter-shifts")]
[CounterShiftsPage.PageRenderMode]
public class CounterShiftsPage : PosEntryPage<CounterShift>
{
    /// <summary>
    /// Every counter, active or not, with its location joined and ordered by code. Inactive ones
    /// stay in the list so that saved shifts on them still get a name through CounterName.
    /// ValidateBeforeSaveAsync appends a counter it has just made for a location, so that counter
    /// resolves too.
    /// </summary>
    private List<PosCounter> counters = [];
    /// <summary>
    /// All stock locations, read without tracking and ordered by code. The location picker narrows
    /// them to the active ones plus the one already chosen.
    /// </summary>
    private List<StockLocation> locations = [];
    /// <summary>
    /// Starts as Off, so the off notice shows until OnLoadedAsync reads the setting.
    /// ValidateBeforeSaveAsync reads the mode again before it opens a shift.
    /// </summary>
    private CounterMode mode = CounterMode.Off;

    /// <summary>Shifts waiting for the person at the next till to accept.</summary>
    private List<CounterShift> waiting = [];

    /// <summary>Who can be handed over to, by hand-over role.</summary>
    private List<string> cashiers = [];
    /// <summary>
    /// Sign-ins in Admin or SuperAdmin only. PeopleChoices uses this list when the role is Manager.
    /// Like cashiers, it is distinct and sorted without regard to case, and it stays empty when no
    /// Identity user manager is registered.
    /// </summary>
    private List<string> managers = [];

    /// <summary>The location a new shift is opened at.</summary>
    private int shiftLocationId;

    /// <summary>How many of each note and coin were counted.</summary>
    private Dictionary<decimal, int> counts = [];

    /// <summary>The takings of the open shift, as of <see cref="totalsFor"/>'s last read.</summary>
    private ShiftTotals? totals;
    /// <summary>
    /// Id of the shift that the last takings read was for. Slip uses totals only while this matches
    /// the shift on the form, so a read that finishes after another shift has been loaded is
    /// ignored.
    /// </summary>
    private int totalsFor;

    /// <summary>
    /// Set from the Admin or SuperAdmin role at load. CloseAsync passes it to
    /// CounterShifts.CloseProblems.
    /// </summary>
    private bool isManager;

    /// <summary>The open shift being accepted; its slip is printed once the hand-over is done.</summary>
    private int? printAfterAccept;

    /// <summary>
    /// Pairs the CounterId property with the #shiftCounterInput selector and is handed to the entry
    /// screen as ValidatedFields. The location picker, the counter picker and the read-only counter
    /// box all render with that same input id, so whichever one is on screen carries it.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields = [("CounterId", "#shiftCounterInput")];

    /// <summary>
    /// These are the same literals that AcceptAsync passes to SerialNumbers.AddAsync when it opens
    /// a follow-on shift.
    /// </summary>
    protected override string SequenceKey => "CounterShift";

    protected override string SerialPrefix => "SH";

    protected override string EntityLabel => "shift";

    /// <summary>A new shift is the signed-in cashier's from the start, so the form's required cashier is filled.</summary>
    protected override CounterShift CreateNew() => new() { Cashier = SignedInUser ?? string.Empty };

    /// <summary>
    /// Builds the entry screen from three fragments: Fields for the form and the shift panels,
    /// ExtraActions for the close button, and Columns for the list grid. One form serves three
    /// states, told apart by Entity.Id and Status: a new shift (Id 0), a saved open shift, and a
    /// shift that has been handed over or has moved past that.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // When Disabled is set, the page shows only the not-found content and returns before
        // building anything else.
        if (Disabled) { __builder.OpenComponent<NotFoundContent>(0); __builder.CloseComponent(); return; }
        __builder.OpenComponent<EntryScreen>(1); __builder.AddAttribute(2, "Title", "Counter Shifts"); __builder.AddAttribute(3, "Page", (IEntryScreen)this);
        var validatedFields = ValidatedFields; __builder.AddAttribute(4, "ValidatedFields", validatedFields);
        __builder.AddAttribute(5, "Fields", (RenderFragment)(__builder2 =>
        {
            if (waiting.Count > 0)
            {
                // On top always, so the hand-over is the first thing at a fresh till.
                __builder2.OpenElement(6, "div"); __builder2.AddAttribute(7, "class", "pos-shift-panel mb-2"); __builder2.AddAttribute(8, "id", "shiftWaiting");
                __builder2.AddAttribute(9, "data-vk-skip-autofocus", "true");
                foreach (var shift in waiting)
                {
                    // The id is copied into a local so that each row's button lambdas accept that
                    // row's shift. open is true only when the shift went to the next cashier. In
                    // that case the row also offers to open a shift on the same counter.
                    var id = shift.Id; var open = shift.HandoverRole == HandoverRole.NextCashier;
                    __builder2.OpenElement(10, "div"); __builder2.AddAttribute(11, "class", "d-flex align-items-center gap-2 flex-wrap py-1 shift-waiting-row"); __builder2.AddAttribute(12, "data-shift", shift.SerialNumber);
                    __builder2.OpenComponent<StatusBadge>(13); __builder2.AddAttribute(14, "Tone", BadgeTone.Warn); __builder2.AddAttribute(15, "Text", "Handed to you"); __builder2.CloseComponent();
                    __builder2.AddMarkupContent(16, "\r\n                            ");
                    __builder2.OpenElement(17, "span"); __builder2.OpenElement(18, "strong"); __builder2.AddContent(19, shift.SerialNumber); __builder2.CloseElement(); __builder2.AddContent(20, " - "); __builder2.AddContent(21, shift.Counter?.Name ?? "counter"); __builder2.AddContent(22, " from "); __builder2.AddContent(23, shift.Cashier);
                    // The difference shown here is the one stored on the closed shift, worded by
                    // DifferenceText. It is not a recount.
                    __builder2.AddMarkupContent(24, ":\r\n                                cash "); __builder2.AddContent(25, shift.CountedCash.ToString("N2")); __builder2.AddContent(26, " ("); __builder2.AddContent(27, CounterShifts.DifferenceText(shift.Difference)); __builder2.AddContent(28, "), "); __builder2.AddContent(29, shift.BillCount); __builder2.AddContent(30, " bill(s) of "); __builder2.AddContent(31, shift.SalesTotal.ToString("N2"));
                    __builder2.CloseElement();
                    if (open)
                    {
                        // The primary action: take the cash and be where it is.
                        __builder2.OpenComponent<DxButton>(32); __builder2.AddAttribute(33, "Text", CounterShifts.AcceptCaption(shift, open: true));
                        __builder2.AddAttribute(34, "CssClass", "shift-accept-open-btn");
                        // With open set to true, AcceptAsync accepts the shift and then tries to
                        // open the accepter's own shift, starting from this one.
                        __builder2.AddAttribute(35, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptAsync(id, open: true)));
                        __builder2.AddAttribute(36, "tabindex", "-1");
                        __builder2.AddAttribute(37, "title", "Take the cash and start billing on this counter with it");
                        __builder2.CloseComponent();
                    }
                    // The slip can be seen before accepting it or not. It opens the print page.
                    __builder2.OpenElement(38, "a"); __builder2.AddAttribute(39, "href", $"/point-of-sale/counter-shifts/print/{id}"); __builder2.AddAttribute(40, "class", "small");
                    __builder2.AddAttribute(41, "tabindex", "-1"); __builder2.AddAttribute(42, "id", $"shiftSlip{id}");
                    __builder2.AddContent(43, "See the slip");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(44, "\r\n                            ");
                    // Just accepting can be the last thing done for a while (say, before a holiday), so
                    // the button says exactly what will happen.
                    __builder2.OpenComponent<DxButton>(45); __builder2.AddAttribute(46, "Text", CounterShifts.AcceptCaption(shift, open: false));
                    __builder2.AddAttribute(47, "CssClass", "shift-accept-btn");
                    __builder2.AddAttribute(48, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptAsync(id, open: false)));
                    __builder2.AddAttribute(49, "tabindex", "-1");
                    // When the open button sits beside it, the plain accept is drawn as a
                    // secondary outline. When it stands alone, because the role is not
                    // NextCashier, it becomes the primary contained button.
                    __builder2.AddAttribute(50, "RenderStyle", open ? ButtonRenderStyle.Secondary : ButtonRenderStyle.Primary);
                    __builder2.AddAttribute(51, "RenderStyleMode", open ? ButtonRenderStyleMode.Outline : ButtonRenderStyleMode.Contained);
                    __builder2.AddAttribute(52, "title", "I have received this cash");
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }

            // The off notice only explains the mode. The form below it still renders in this mode.
            if (mode == CounterMode.Off)
            {
                __builder2.AddMarkupContent(53, "<div class=\"pos-shift-panel mb-2 small\" id=\"shiftsOff\" data-vk-skip-autofocus=\"true\"><strong>Counter shifts are off.</strong> Bills are saved without a shift. To count and hand over the cash, switch them on under\r\n                    <a href=\"/point-of-sale/settings\" tabindex=\"-1\">POS Settings</a>: <em>Single counter</em> (one cash drawer per location, nothing to set up) or\r\n                    <em>Multiple counters</em> (several counters per location, set up under Counters).\r\n                </div>");
            }
            __builder2.OpenComponent<DxFormLayout>(54); __builder2.AddAttribute(55, "CssClass", "w-100 floating-form"); __builder2.AddAttribute(56, "CaptionPosition", CaptionPosition.Vertical); __builder2.AddAttribute(57, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<DxFormLayoutItem>(58); __builder3.AddAttribute(59, "Caption", "Shift No"); __builder3.AddAttribute(60, "ColSpanMd", 2); __builder3.AddAttribute(61, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                {
                    // The serial box is bound to the entity and is editable. Left empty, its hint
                    // says a number comes when the shift is opened.
                    __builder4.OpenComponent<DxTextBox>(62); __builder4.AddAttribute(63, "InputId", SerialInputId); __builder4.AddAttribute(64, "NullText", "#auto on open"); __builder4.AddAttribute(65, "Text", Entity.SerialNumber); __builder4.AddAttribute(66, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.SerialNumber = __value, Entity.SerialNumber)); __builder4.AddAttribute(67, "TextExpression", (Expression<Func<string?>>)(() => Entity.SerialNumber));
                    __builder4.CloseComponent();
                })); __builder3.CloseComponent();
                __builder3.AddMarkupContent(68, "\r\n                ");
                // The caption follows the same test as the field below it: only a new shift in
                // single-counter mode asks for a location instead of a counter.
                __builder3.OpenComponent<DxFormLayoutItem>(69); __builder3.AddAttribute(70, "Caption", Entity.Id == 0 && mode == CounterMode.SingleCounter ? "Location" : "Counter"); __builder3.AddAttribute(71, "ColSpanMd", 4); __builder3.AddAttribute(72, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                {
                    if (Entity.Id == 0 && mode == CounterMode.SingleCounter)
                    {
                        // The counter a location has in this mode is made on its first shift and left
                        // at that, so the place is picked here and the till stays out of sight.
                        __builder4.OpenComponent<Best.Controls.LookupComboBox<StockLocation>>(73); __builder4.AddAttribute(74, "Data", LocationChoices); __builder4.AddAttribute(75, "InputId", "shiftCounterInput"); __builder4.AddAttribute(76, "NullText", "#the shop you bill at"); __builder4.AddAttribute(77, "ItemLabel", "location");
                        // This picker binds shiftLocationId, not the entity. The shift's CounterId
                        // is therefore set only in ValidateBeforeSaveAsync, when the location's
                        // counter is looked up or made. Validation is switched off on this picker.
                        __builder4.AddAttribute(78, "ValidationEnabled", false); __builder4.AddAttribute(79, "Value", shiftLocationId); __builder4.AddAttribute(80, "ValueChanged", EventCallback.Factory.CreateInferred<int>(this, __value => shiftLocationId = __value, shiftLocationId)); __builder4.AddAttribute(81, "ValueExpression", (Expression<Func<int>>)(() => shiftLocationId));
                        __builder4.CloseComponent();
                    }
                    else if (Entity.Id == 0)
                    {
                        // Used for a new shift when the mode is not single-counter, and that
                        // includes Off. CounterChoices keeps the active counters plus the current
                        // one. If only one counter is active, OnLoadedAsync has already
                        // preselected it.
                        __builder4.OpenComponent<Best.Controls.LookupComboBox<PosCounter>>(82); __builder4.AddAttribute(83, "Data", CounterChoices); __builder4.AddAttribute(84, "InputId", "shiftCounterInput"); __builder4.AddAttribute(85, "NullText", "#the counter you bill at"); __builder4.AddAttribute(86, "ItemLabel", "counter");
                        __builder4.AddAttribute(87, "Value", Entity.CounterId); __builder4.AddAttribute(88, "ValueChanged", EventCallback.Factory.CreateInferred<int>(this, __value => Entity.CounterId = __value, Entity.CounterId)); __builder4.AddAttribute(89, "ValueExpression", (Expression<Func<int>>)(() => Entity.CounterId));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(90, "\r\n                        ");
                        // Only this branch shows validation messages for CounterId beside the
                        // field.
                        __builder4.OpenComponent<ValidationMessage<int>>(91); __builder4.AddAttribute(92, "For", (Expression<Func<int>>)(() => Entity.CounterId)); __builder4.CloseComponent();
                    }
                    else
                    {
                        // Once a shift has been made the counter is fixed: the drawer travels with the
                        // shift, and the next one at the same location opens its own.
                        __builder4.OpenComponent<DxTextBox>(93); __builder4.AddAttribute(94, "InputId", "shiftCounterInput"); __builder4.AddAttribute(95, "Text", CounterName(Entity.CounterId)); __builder4.AddAttribute(96, "ReadOnly", true); __builder4.AddAttribute(97, "ValidationEnabled", (bool?)false);
                        __builder4.CloseComponent();
                    }
                })); __builder3.CloseComponent();
                __builder3.AddMarkupContent(98, "\r\n                ");
                __builder3.OpenComponent<DxFormLayoutItem>(99); __builder3.AddAttribute(100, "Caption", "Cashier"); __builder3.AddAttribute(101, "ColSpanMd", 3); __builder3.AddAttribute(102, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                {
                    // A new shift shows the signed-in user, whom CreateNew sets as the cashier. A
                    // saved shift shows the cashier stored on it.
                    __builder4.OpenComponent<DxTextBox>(103); __builder4.AddAttribute(104, "InputId", "shiftCashierInput"); __builder4.AddAttribute(105, "Text", Entity.Id == 0 ? SignedInUser : Entity.Cashier); __builder4.AddAttribute(106, "ReadOnly", true); __builder4.AddAttribute(107, "ValidationEnabled", (bool?)false);
                    __builder4.CloseComponent();
                })); __builder3.CloseComponent();
                __builder3.AddMarkupContent(108, "\r\n                ");
                __builder3.OpenComponent<DxFormLayoutItem>(109); __builder3.AddAttribute(110, "Caption", "Opening cash"); __builder3.AddAttribute(111, "ColSpanMd", 3); __builder3.AddAttribute(112, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                {
                    // Opening cash can be typed only before the shift is saved, from 0 up to
                    // 9,999,999,999. After that it is read-only and feeds the Opening cash line of
                    // the slip.
                    __builder4.OpenComponent<DxSpinEdit<decimal>>(113); __builder4.AddAttribute(114, "MinValue", decimal.Zero); __builder4.AddAttribute(115, "MaxValue", 9999999999m); __builder4.AddAttribute(116, "DisplayFormat", "N2"); __builder4.AddAttribute(117, "ShowSpinButtons", false);
                    __builder4.AddAttribute(118, "InputId", "shiftOpeningInput"); __builder4.AddAttribute(119, "CssClass", "amount-field"); __builder4.AddAttribute(120, "ReadOnly", Entity.Id != 0); __builder4.AddAttribute(121, "ValidationEnabled", (bool?)false);
                    __builder4.AddAttribute(122, "Value", Entity.OpeningCash); __builder4.AddAttribute(123, "ValueChanged", EventCallback.Factory.CreateInferred<decimal>(this, __value => Entity.OpeningCash = __value, Entity.OpeningCash)); __builder4.AddAttribute(124, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.OpeningCash));
                    __builder4.CloseComponent();
                })); __builder3.CloseComponent();
                __builder3.AddMarkupContent(125, "\r\n                ");
                __builder3.OpenComponent<DxFormLayoutItem>(126); __builder3.AddAttribute(127, "Caption", "Notes"); __builder3.AddAttribute(128, "ColSpanMd", 12); __builder3.AddAttribute(129, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                {
                    // Notes stay editable on a new shift and on a saved open one, because
                    // CloseAsync copies them onto the stored row. Once the shift is no longer open
                    // they are read-only.
                    __builder4.OpenComponent<DxTextBox>(130); __builder4.AddAttribute(131, "InputId", "shiftNotesInput"); __builder4.AddAttribute(132, "NullText", "#anything the next person should know - optional"); __builder4.AddAttribute(133, "ReadOnly", !IsOpenShift && Entity.Id != 0); __builder4.AddAttribute(134, "Text", Entity.Notes); __builder4.AddAttribute(135, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.Notes = __value, Entity.Notes)); __builder4.AddAttribute(136, "TextExpression", (Expression<Func<string?>>)(() => Entity.Notes));
                    __builder4.CloseComponent();
                })); __builder3.CloseComponent();
            })); __builder2.CloseComponent();

            // Everything below — the status bar, the takings and the count — is built only for a
            // saved shift. A new shift shows just the form.
            if (Entity.Id != 0)
            {
                __builder2.OpenElement(137, "div"); __builder2.AddAttribute(138, "class", "d-flex align-items-center gap-2 flex-wrap mt-2 mb-1"); __builder2.AddAttribute(139, "id", "shiftStatusBar");
                __builder2.OpenComponent<StatusBadge>(140); __builder2.AddAttribute(141, "Tone", StatusTone); __builder2.AddAttribute(142, "Text", CounterShifts.Label(Entity.Status)); __builder2.AddAttribute(143, "Id", "shiftStatus"); __builder2.CloseComponent();
                __builder2.AddMarkupContent(144, "\r\n                    ");
                __builder2.OpenElement(145, "span"); __builder2.AddAttribute(146, "class", "small text-muted");
                __builder2.AddContent(147, "Opened "); __builder2.AddContent(148, Entity.OpenedAt.ToString("dd/MM/yyyy HH:mm"));
                // The hand-over time is added only when ClosedAt has a value, in the same
                // day/month/year, 24-hour format as the opening time.
                __builder2.AddContent(149, Entity.ClosedAt is { } closed ? $" - handed over {closed:dd/MM/yyyy HH:mm}" : "");
                __builder2.CloseElement();
                // For any status past Open, the bar names who the shift went to, the role in
                // words, and the text AcceptanceText gives for the entity.
                if (Entity.Status != ShiftStatus.Open)
                {
                    __builder2.OpenElement(150, "span"); __builder2.AddAttribute(151, "class", "small"); __builder2.AddContent(152, "to "); __builder2.OpenElement(153, "strong"); __builder2.AddContent(154, Entity.HandedTo); __builder2.CloseElement(); __builder2.AddContent(155, " ("); __builder2.AddContent(156, CounterShifts.Label(Entity.HandoverRole)); __builder2.AddContent(157, ") - ");
                    __builder2.OpenElement(158, "span"); __builder2.AddAttribute(159, "id", "shiftAcceptance"); __builder2.AddContent(160, CounterShifts.AcceptanceText(Entity)); __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(161, "a"); __builder2.AddAttribute(162, "class", "small ms-auto"); __builder2.AddAttribute(163, "href", $"/point-of-sale/counter-shifts/print/{Entity.Id}"); __builder2.AddAttribute(164, "id", "shiftPrintSlip");
                // Both wordings link to the same print page, chosen by the shift's id.
                __builder2.AddContent(165, Entity.Status == ShiftStatus.Open ? "Print the takings so far" : "Print the hand-over slip");
                __builder2.CloseElement();
                __builder2.CloseElement();

                __builder2.AddMarkupContent(166, "\r\n                ");
                __builder2.OpenElement(167, "div"); __builder2.AddAttribute(168, "class", "row g-3");
                __builder2.OpenElement(169, "div"); __builder2.AddAttribute(170, "class", "col-md-5");
                __builder2.OpenElement(171, "div"); __builder2.AddAttribute(172, "class", "pos-shift-panel"); __builder2.AddAttribute(173, "id", "shiftTakings");
                // Every figure in this panel except Opening cash comes from Slip. That makes it
                // live for an open shift and the stored slip otherwise. Opening cash is read
                // straight from the entity.
                __builder2.OpenElement(174, "strong"); __builder2.AddAttribute(175, "class", "d-block mb-1"); __builder2.AddContent(176, IsOpenShift ? "Takings so far" : "The slip"); __builder2.CloseElement();
                __builder2.AddMarkupContent(177, "\r\n                            ");
                __builder2.OpenElement(178, "table"); __builder2.AddAttribute(179, "class", "table table-sm mb-0 pos-shift-table");
                __builder2.OpenElement(180, "tbody");
                __builder2.OpenElement(181, "tr"); __builder2.AddMarkupContent(182, "<td>Bills</td>"); __builder2.OpenElement(183, "td"); __builder2.AddAttribute(184, "class", "text-end"); __builder2.AddAttribute(185, "id", "shiftBills"); __builder2.AddContent(186, Slip.Bills); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(187, "\r\n                                    ");
                __builder2.OpenElement(188, "tr"); __builder2.AddMarkupContent(189, "<td>Sales total</td>"); __builder2.OpenElement(190, "td"); __builder2.AddAttribute(191, "class", "text-end"); __builder2.AddAttribute(192, "id", "shiftSales"); __builder2.AddContent(193, Slip.Sales.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(194, "\r\n                                    ");
                __builder2.OpenElement(195, "tr"); __builder2.AddMarkupContent(196, "<td class=\"ps-3\">Cash taken</td>"); __builder2.OpenElement(197, "td"); __builder2.AddAttribute(198, "class", "text-end"); __builder2.AddAttribute(199, "id", "shiftCashSales"); __builder2.AddContent(200, Slip.Cash.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(201, "\r\n                                    ");
                __builder2.OpenElement(202, "tr"); __builder2.AddMarkupContent(203, "<td class=\"ps-3\">UPI</td>"); __builder2.OpenElement(204, "td"); __builder2.AddAttribute(205, "class", "text-end"); __builder2.AddContent(206, Slip.Upi.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(207, "\r\n                                    ");
                __builder2.OpenElement(208, "tr"); __builder2.AddMarkupContent(209, "<td class=\"ps-3\">Card</td>"); __builder2.OpenElement(210, "td"); __builder2.AddAttribute(211, "class", "text-end"); __builder2.AddContent(212, Slip.Card.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(213, "\r\n                                    ");
                __builder2.OpenElement(214, "tr"); __builder2.AddMarkupContent(215, "<td class=\"ps-3\">Cheque / DD / bank</td>"); __builder2.OpenElement(216, "td"); __builder2.AddAttribute(217, "class", "text-end"); __builder2.AddContent(218, Slip.Other.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(219, "\r\n                                    ");
                __builder2.OpenElement(220, "tr"); __builder2.AddMarkupContent(221, "<td class=\"ps-3\">Credit</td>"); __builder2.OpenElement(222, "td"); __builder2.AddAttribute(223, "class", "text-end"); __builder2.AddContent(224, Slip.Credit.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(225, "\r\n                                    ");
                __builder2.OpenElement(226, "tr"); __builder2.AddMarkupContent(227, "<td class=\"ps-3\">From salary</td>"); __builder2.OpenElement(228, "td"); __builder2.AddAttribute(229, "class", "text-end"); __builder2.AddContent(230, Slip.Salary.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(231, "\r\n                                    ");
                __builder2.OpenElement(232, "tr"); __builder2.AddMarkupContent(233, "<td>Opening cash</td>"); __builder2.OpenElement(234, "td"); __builder2.AddAttribute(235, "class", "text-end"); __builder2.AddContent(236, Entity.OpeningCash.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(237, "\r\n                                    ");
                __builder2.OpenElement(238, "tr"); __builder2.AddMarkupContent(239, "<td>+ Cash collections</td>"); __builder2.OpenElement(240, "td"); __builder2.AddAttribute(241, "class", "text-end"); __builder2.AddContent(242, Slip.Collections.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(243, "\r\n                                    ");
                __builder2.OpenElement(244, "tr"); __builder2.AddMarkupContent(245, "<td>- Cash refunds</td>"); __builder2.OpenElement(246, "td"); __builder2.AddAttribute(247, "class", "text-end"); __builder2.AddContent(248, Slip.Refunds.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(249, "\r\n                                    ");
                // Expected is taken as CounterShifts computed it; the page does not add up the
                // rows above it. The Against expected row in the count panel is measured against
                // this figure.
                __builder2.OpenElement(250, "tr"); __builder2.AddAttribute(251, "class", "fw-semibold"); __builder2.AddMarkupContent(252, "<td>Cash expected in the drawer</td>"); __builder2.OpenElement(253, "td"); __builder2.AddAttribute(254, "class", "text-end"); __builder2.AddAttribute(255, "id", "shiftExpected"); __builder2.AddContent(256, Slip.Expected.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.CloseElement(); __builder2.CloseElement(); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(257, "\r\n                    ");
                __builder2.OpenElement(258, "div"); __builder2.AddAttribute(259, "class", "col-md-7");
                __builder2.OpenElement(260, "div"); __builder2.AddAttribute(261, "class", "pos-shift-panel"); __builder2.AddAttribute(262, "id", "shiftCount");
                __builder2.AddMarkupContent(263, "<strong class=\"d-block mb-1\">Cash counted</strong>\r\n                            ");
                __builder2.OpenElement(264, "table"); __builder2.AddAttribute(265, "class", "table table-sm mb-2 pos-shift-table");
                __builder2.AddMarkupContent(266, "<thead><tr><th>Note / coin</th><th class=\"text-end\">Count</th><th class=\"text-end\">Amount</th></tr></thead>\r\n                                ");
                __builder2.OpenElement(267, "tbody");
                // One row for each entry in CounterShifts.Denominations. A denomination missing
                // from the dictionary shows a count of 0 through GetValueOrDefault.
                foreach (var denomination in CounterShifts.Denominations)
                {
                    __builder2.OpenElement(268, "tr");
                    __builder2.OpenElement(269, "td"); __builder2.AddContent(270, denomination.ToString("N0")); __builder2.CloseElement();
                    __builder2.AddMarkupContent(271, "\r\n                                            ");
                    __builder2.OpenElement(272, "td"); __builder2.AddAttribute(273, "style", "width: 9rem;");
                    // Changes go through SetCount, which stores a negative value as 0 and rewrites
                    // the entity's count text and counted cash. The amount cell and the totals
                    // rows then redraw from the same dictionary.
                    __builder2.OpenComponent<DxSpinEdit<int>>(274); __builder2.AddAttribute(275, "Value", counts.GetValueOrDefault(denomination)); __builder2.AddAttribute(276, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => SetCount(denomination, value)));
                    __builder2.AddAttribute(277, "MinValue", 0); __builder2.AddAttribute(278, "MaxValue", 1_000_000); __builder2.AddAttribute(279, "ShowSpinButtons", false); __builder2.AddAttribute(280, "CssClass", "amount-field shift-count");
                    // A count can be edited only while the shift is open. A shift that has been
                    // handed over shows its parsed count read-only.
                    __builder2.AddAttribute(281, "InputId", $"shiftCount{denomination:0}"); __builder2.AddAttribute(282, "ReadOnly", !IsOpenShift); __builder2.AddAttribute(283, "ValidationEnabled", (bool?)false);
                    __builder2.CloseComponent(); __builder2.CloseElement();
                    __builder2.AddMarkupContent(284, "\r\n                                            ");
                    // The amount is the denomination times its count. For example, a denomination
                    // of 500 counted 3 times shows 1,500.00.
                    __builder2.OpenElement(285, "td"); __builder2.AddAttribute(286, "class", "text-end"); __builder2.AddContent(287, (denomination * counts.GetValueOrDefault(denomination)).ToString("N2")); __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // Counted sums the whole dictionary through CounterShifts.Counted, the same call
                // SetCount uses to fill the entity's counted cash.
                __builder2.OpenElement(288, "tr"); __builder2.AddAttribute(289, "class", "fw-semibold"); __builder2.AddMarkupContent(290, "<td colspan=\"2\">Counted</td>"); __builder2.OpenElement(291, "td"); __builder2.AddAttribute(292, "class", "text-end"); __builder2.AddAttribute(293, "id", "shiftCounted"); __builder2.AddContent(294, Counted.ToString("N2")); __builder2.CloseElement(); __builder2.CloseElement();
                __builder2.AddMarkupContent(295, "\r\n                                    ");
                // The colour follows the sign of Difference: short is the danger colour, over is
                // the warning colour, exact is the success colour. For example, expected 2,000.00
                // against counted 1,950.00 gives -50.00 and text-danger.
                __builder2.OpenElement(296, "tr"); __builder2.AddAttribute(297, "class", $"fw-semibold {(Difference < 0 ? "text-danger" : Difference > 0 ? "text-warning" : "text-success")}");
                __builder2.AddMarkupContent(298, "<td colspan=\"2\">Against expected</td>");
                __builder2.OpenElement(299, "td"); __builder2.AddAttribute(300, "class", "text-end"); __builder2.AddAttribute(301, "id", "shiftDifference"); __builder2.AddContent(302, CounterShifts.DifferenceText(Difference)); __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement(); __builder2.CloseElement();

                // The hand-over fields show only while the shift is open. CloseAsync copies the
                // role and the person from them onto the stored row.
                if (IsOpenShift)
                {
                    __builder2.OpenComponent<DxFormLayout>(303); __builder2.AddAttribute(304, "CssClass", "w-100 floating-form"); __builder2.AddAttribute(305, "CaptionPosition", CaptionPosition.Vertical); __builder2.AddAttribute(306, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<DxFormLayoutItem>(307); __builder3.AddAttribute(308, "Caption", "Hand over to"); __builder3.AddAttribute(309, "ColSpanMd", 5); __builder3.AddAttribute(310, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                        {
                            __builder4.OpenComponent<Best.Controls.EnumComboBox<HandoverRole>>(311);
                            __builder4.AddAttribute(312, "Value", Entity.HandoverRole);
                            // Role changes go through RoleChanged, which clears a person who is
                            // not in the new role's list.
                            __builder4.AddAttribute(313, "ValueChanged", EventCallback.Factory.Create<HandoverRole>(this, (HandoverRole role) => RoleChanged(role)));
                            __builder4.AddAttribute(314, "ValueExpression", (Expression<Func<HandoverRole>>)(() => Entity.HandoverRole));
                            __builder4.AddAttribute(315, "InputId", "shiftRoleInput"); __builder4.AddAttribute(316, "NullText", "#next cashier or manager"); __builder4.AddAttribute(317, "ValidationEnabled", false);
                            __builder4.CloseComponent();
                        })); __builder3.CloseComponent();
                        __builder3.AddMarkupContent(318, "\r\n                                    ");
                        __builder3.OpenComponent<DxFormLayoutItem>(319); __builder3.AddAttribute(320, "Caption", "Person"); __builder3.AddAttribute(321, "ColSpanMd", 7); __builder3.AddAttribute(322, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                        {
                            // The list is PeopleChoices for the current role, which leaves out the
                            // shift's own cashier. Typing filters to names that start with the
                            // text.
                            __builder4.OpenComponent<DxComboBox<string, string>>(323); __builder4.AddAttribute(324, "Data", PeopleChoices); __builder4.AddAttribute(325, "InputId", "shiftHandedToInput"); __builder4.AddAttribute(326, "SearchMode", ListSearchMode.AutoSearch); __builder4.AddAttribute(327, "SearchFilterCondition", ListSearchFilterCondition.StartsWith); __builder4.AddAttribute(328, "NullText", "#who takes the cash (they accept it under their sign-in)");
                            __builder4.AddAttribute(329, "ValidationEnabled", (bool?)false); __builder4.AddAttribute(330, "Value", Entity.HandedTo); __builder4.AddAttribute(331, "ValueChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.HandedTo = __value, Entity.HandedTo)); __builder4.AddAttribute(332, "ValueExpression", (Expression<Func<string?>>)(() => Entity.HandedTo));
                            __builder4.CloseComponent();
                        })); __builder3.CloseComponent();
                    })); __builder2.CloseComponent();
                }
                __builder2.CloseElement(); __builder2.CloseElement(); __builder2.CloseElement();
            }
        })); __builder.AddAttribute(333, "ExtraActions", (RenderFragment)(__builder2 =>
        {
            // Close and hand over is offered only for a saved open shift, the same state in which
            // the count and the hand-over fields are editable.
            if (IsOpenShift)
            {
                __builder2.OpenComponent<DxButton>(334); __builder2.AddAttribute(335, "Text", "Close and hand over"); __builder2.AddAttribute(336, "CssClass", "shift-close-btn ms-auto"); __builder2.AddAttribute(337, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync)); __builder2.AddAttribute(338, "RenderStyle", ButtonRenderStyle.Primary); __builder2.AddAttribute(339, "title", "Write the slip with the cash counted and hand it to the person picked - they accept it under their own sign-in"); __builder2.CloseComponent();
            }
        })); __builder.AddAttribute(340, "Columns", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DxGridDataColumn>(341); __builder2.AddAttribute(342, "VisibleIndex", 0); __builder2.AddAttribute(343, "FieldName", "SerialNumber"); __builder2.AddAttribute(344, "Caption", "Shift No"); __builder2.AddAttribute(345, "Width", "110px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(346, "\r\n            ");
            // Counter.Name is read through the Counter navigation that Query includes.
            __builder2.OpenComponent<DxGridDataColumn>(347); __builder2.AddAttribute(348, "VisibleIndex", 1); __builder2.AddAttribute(349, "FieldName", "Counter.Name"); __builder2.AddAttribute(350, "Caption", "Counter"); __builder2.AddAttribute(351, "Width", "140px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(352, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(353); __builder2.AddAttribute(354, "VisibleIndex", 2); __builder2.AddAttribute(355, "FieldName", nameof(CounterShift.Cashier)); __builder2.AddAttribute(356, "MinWidth", 160); __builder2.CloseComponent();
            __builder2.AddMarkupContent(357, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(358); __builder2.AddAttribute(359, "VisibleIndex", 3); __builder2.AddAttribute(360, "FieldName", nameof(CounterShift.OpenedAt)); __builder2.AddAttribute(361, "Caption", "Opened"); __builder2.AddAttribute(362, "Width", "140px"); __builder2.AddAttribute(363, "DisplayFormat", "dd/MM/yyyy HH:mm"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(364, "\r\n            ");
            // Status has no field name. Its cell shows the label of the row's status, and sorting
            // is switched off.
            __builder2.OpenComponent<DxGridDataColumn>(365); __builder2.AddAttribute(366, "VisibleIndex", 4); __builder2.AddAttribute(367, "Caption", "Status"); __builder2.AddAttribute(368, "Width", "170px"); __builder2.AddAttribute(369, "AllowSort", (bool?)false);
            __builder2.AddAttribute(370, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => __builder3 =>
            {
                var shift = (CounterShift)context.DataItem;
                __builder3.AddContent(371, CounterShifts.Label(shift.Status));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(372, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(373); __builder2.AddAttribute(374, "VisibleIndex", 5); __builder2.AddAttribute(375, "FieldName", nameof(CounterShift.BillCount)); __builder2.AddAttribute(376, "Caption", "Bills"); __builder2.AddAttribute(377, "Width", "80px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(378, "\r\n            ");
            __builder2.OpenComponent<AmountColumn>(379); __builder2.AddAttribute(380, "VisibleIndex", 6); __builder2.AddAttribute(381, "FieldName", nameof(CounterShift.SalesTotal)); __builder2.AddAttribute(382, "Caption", "Sales"); __builder2.AddAttribute(383, "Width", "120px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(384, "\r\n            ");
            __builder2.OpenComponent<AmountColumn>(385); __builder2.AddAttribute(386, "VisibleIndex", 7); __builder2.AddAttribute(387, "FieldName", nameof(CounterShift.ExpectedCash)); __builder2.AddAttribute(388, "Caption", "Expected"); __builder2.AddAttribute(389, "Width", "120px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(390, "\r\n            ");
            __builder2.OpenComponent<AmountColumn>(391); __builder2.AddAttribute(392, "VisibleIndex", 8); __builder2.AddAttribute(393, "FieldName", nameof(CounterShift.CountedCash)); __builder2.AddAttribute(394, "Caption", "Counted"); __builder2.AddAttribute(395, "Width", "120px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(396, "\r\n            ");
            __builder2.OpenComponent<AmountColumn>(397); __builder2.AddAttribute(398, "VisibleIndex", 9); __builder2.AddAttribute(399, "FieldName", nameof(CounterShift.Difference)); __builder2.AddAttribute(400, "Caption", "Short / excess"); __builder2.AddAttribute(401, "Width", "130px"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(402, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(403); __builder2.AddAttribute(404, "VisibleIndex", 10); __builder2.AddAttribute(405, "FieldName", nameof(CounterShift.HandedTo)); __builder2.AddAttribute(406, "Caption", "Handed to"); __builder2.AddAttribute(407, "MinWidth", 160); __builder2.CloseComponent();
            __builder2.AddMarkupContent(408, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(409); __builder2.AddAttribute(410, "VisibleIndex", 11); __builder2.AddAttribute(411, "FieldName", nameof(CounterShift.AcceptedBy)); __builder2.AddAttribute(412, "Caption", "Accepted by"); __builder2.AddAttribute(413, "MinWidth", 160); __builder2.CloseComponent();
            __builder2.AddMarkupContent(414, "\r\n            ");
            // Each row links to the same print page as the slip links above, by shift id.
            __builder2.OpenComponent<PrintColumn<CounterShift>>(415); __builder2.AddAttribute(416, "HrefFor", (Func<CounterShift, string>)(s => $"/point-of-sale/counter-shifts/print/{s.Id}")); __builder2.AddAttribute(417, "Title", "Preview and print the hand-over slip (Ctrl+P)"); __builder2.CloseComponent();
            __builder2.AddMarkupContent(418, "\r\n            ");
            __builder2.OpenComponent<AuditColumns>(419); __builder2.CloseComponent();
        })); __builder.CloseComponent();
    }

    /// <summary>
    /// The export carries more than the grid: each payment-mode line, collections and refunds, the
    /// raw count text, the closing and acceptance times, and the created and updated times. Enum
    /// values are turned into their labels.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Shift No", e => e.SerialNumber), Col("Counter", e => e.Counter?.Name),
        Col("Cashier", e => e.Cashier), Col("Opened", e => e.OpenedAt),
        Col("Status", e => CounterShifts.Label(e.Status)), Col("Opening cash", e => e.OpeningCash),
        Col("Bills", e => e.BillCount), Col("Sales", e => e.SalesTotal), Col("Cash", e => e.CashSales),
        Col("UPI", e => e.UpiSales), Col("Card", e => e.CardSales), Col("Cheque / DD / bank", e => e.OtherSales),
        Col("Credit", e => e.CreditSales), Col("From salary", e => e.SalarySales),
        Col("Cash collections", e => e.CashCollections), Col("Cash refunds", e => e.CashRefunds),
        Col("Expected", e => e.ExpectedCash), Col("Counted", e => e.CountedCash),
        Col("Short / excess", e => e.Difference), Col("Count", e => e.CashCount),
        Col("Closed", e => e.ClosedAt), Col("Hand over to", e => CounterShifts.Label(e.HandoverRole)),
        Col("Handed to", e => e.HandedTo), Col("Accepted by", e => e.AcceptedBy), Col("Accepted", e => e.AcceptedAt),
        Col("Notes", e => e.Notes), Col("Created", e => e.CreatedLocal), Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Joins the counter's display text and the cashier. If the counter is not in the loaded list,
    /// the name part is empty, leaving " - " followed by the cashier.
    /// </summary>
    protected override string DisplayName(CounterShift entity)
        => CounterName(entity.CounterId) + " - " + entity.Cashier;

    /// <summary>
    /// Fills the page state in this order: the mode; the locations and a default location; the
    /// counters and a default counter; the manager flag; the waiting list; and the people lists.
    /// </summary>
    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        mode = await CounterShifts.ModeAsync(context);
        locations = await context.StockLocations.AsNoTracking().OrderBy(l => l.Code).ToListAsync();
        // A location is picked only when none is set yet, so a reload keeps the user's choice. The
        // order is the default active location, then the first active one by code, else 0.
        // ValidateBeforeSaveAsync treats 0 as no location.
        if (shiftLocationId == 0)
            shiftLocationId = locations.FirstOrDefault(l => l.IsDefault && l.IsActive)?.Id
                              ?? locations.FirstOrDefault(l => l.IsActive)?.Id ?? 0;
        // Counters are read with their location and without tracking, ordered by code. The
        // single-active-counter default below counts only active ones, so one active counter among
        // several inactive ones is still picked.
        counters = await context.Counters.AsNoTracking().Include(c => c.Location).OrderBy(c => c.Code).ToListAsync();
        // With one active counter there is nothing to pick - default it.
        if (Entity.Id == 0 && Entity.CounterId == 0
            && counters.Count(c => c.IsActive) == 1)
            Entity.CounterId = counters.First(c => c.IsActive).Id;
        // Without an authentication state, isManager keeps its previous value, which is false on
        // first load.
        if (AuthenticationStateTask is not null)
        {
            var state = await AuthenticationStateTask;
            isManager = state.User.IsInRole("SuperAdmin") || state.User.IsInRole("Admin");
        }
        // Waiting shifts are read for the signed-in user. The panel at the top of the form renders
        // one row for each.
        waiting = await CounterShifts.WaitingForAsync(context, SignedInUser);
        await LoadPeopleAsync();
    }

    /// <summary>Who can be handed the cash - people who can open a till, by what their sign-in is called.</summary>
    private async Task LoadPeopleAsync()
    {
        // Without Identity there is no one to hand over to.
        if (Services.GetService<UserManager<ApplicationUser>>() is not { } users) return;
        // If the first lookup throws, neither list changes. If only the second one throws,
        // cashiers has already been updated and managers keeps its old value.
        try
        {
            // Cashiers includes Admin and SuperAdmin sign-ins as well. A shift handed to the next
            // cashier can therefore go to a manager too.
            cashiers = await Names("Cashier", "Admin", "SuperAdmin");
            managers = await Names("Admin", "SuperAdmin");
        }
        catch (InvalidOperationException)
        {
            // Identity is not configured here - there is no one to hand over to.
        }

        // Collects sign-in names from each role in turn, taking the user name, else the email, and
        // dropping users with neither. A name found in more than one role appears once, compared
        // without case, and the result is sorted the same way. For example, a sign-in in both
        // Cashier and Admin is listed once in cashiers.
        async Task<List<string>> Names(params string[] roles)
        {
            var names = new List<string>();
            foreach (var role in roles)
                names.AddRange((await users.GetUsersInRoleAsync(role))
                    .Select(u => u.UserName ?? u.Email ?? string.Empty).Where(n => n.Length > 0));
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    protected override void OnEntityLoaded()
    {
        // Rebuilds the count dictionary from the entity's count text, so the counts always belong
        // to the shift that is loaded. For a saved open shift, the takings read is started through
        // InvokeAsync and not awaited. This method returns at once, and the read redraws the page
        // when it finishes.
        counts = CounterShifts.ParseCount(Entity.CashCount);
        // An open shift has its takings read fresh from the bills.
        if (Entity.Id != 0 && Entity.Status == ShiftStatus.Open)
            _ = InvokeAsync(RefreshTotalsAsync);
    }

    /// <summary>
    /// Reads the live takings on a context of its own and tags them with the id of the shift they
    /// were read for. Slip ignores them if a different shift is on the form by the time they
    /// arrive.
    /// </summary>
    private async Task RefreshTotalsAsync()
    {
        try
        {
            var shift = Entity; // the copy being looked at when the read was asked for
            await using var context = await DbFactory.CreateDbContextAsync();
            totals = await CounterShifts.TotalsAsync(context, shift);
            totalsFor = shift.Id;
            // The read was not started by an event callback, so the page has to be told to redraw.
            StateHasChanged();
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // The display is worth showing even when the read is not - the takings can be read again.
            ShowWarning("The takings could not be read just now - open the shift again.");
        }
    }

    /// <summary>A count cell changed - the value, the counted total and the difference redo.</summary>
    private void SetCount(decimal note, int value)
    {
        // Negative input is stored as 0, matching the spin editor's minimum. The count text and
        // CountedCash are both rewritten on every change, so the fingerprint and the saved count
        // follow the cells.
        counts[note] = Math.Max(0, value);
        Entity.CashCount = CounterShifts.FormatCount(counts);
        Entity.CountedCash = CounterShifts.Counted(counts);
    }

    /// <summary>The role changed - the person only stays if there is a person for that job.</summary>
    private void RoleChanged(HandoverRole role)
    {
        // A picked person survives a role change only if they are in the new role's list, compared
        // without case. For example, moving from NextCashier to Manager clears a person who is
        // only a Cashier.
        Entity.HandoverRole = role;
        if (Entity.HandedTo is { } named && !PeopleChoices.Contains(named, StringComparer.OrdinalIgnoreCase))
            Entity.HandedTo = null;
    }

    /// <summary>
    /// Refuses saves of shifts that are no longer open. For a new shift it settles the counter and
    /// checks the opening rules. A saved open shift passes straight through.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A handed-over shift's slip stays as it was handed over - the settings here cannot reopen it.
        if (Entity.Id != 0 && Original is { } original && original.Status != ShiftStatus.Open)
        {
            ShowError($"{Entity.SerialNumber} has been handed over - its slip stays as it was handed over.");
            return false;
        }
        if (Entity.Id == 0)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            // The mode is read again on a fresh context, so a setting changed since the page
            // loaded takes effect here. The field is updated too, so the next render follows the
            // new mode.
            mode = await CounterShifts.ModeAsync(context);
            // In single-counter mode the counter comes from the location: the one that place has, made
            // here on its first shift - so a new location opens its own till without anyone naming one.
            if (mode == CounterMode.SingleCounter && shiftLocationId > 0
                && await CounterShifts.CounterOfLocationAsync(context, shiftLocationId, SignedInUser) is { } counter)
            {
                // The counter may have just been made, so it is added to the loaded list if
                // missing. Without that, CounterName and DisplayName would give an empty name for
                // it.
                Entity.CounterId = counter.Id;
                if (counters.All(c => c.Id != counter.Id)) counters.Add(counter);
            }
            // OpenProblemsAsync sees the entity with its final CounterId. At most the first three
            // problems are shown, joined by spaces, and the save stops.
            var problems = await CounterShifts.OpenProblemsAsync(context, Entity, SignedInUser);
            if (problems.Count > 0)
            {
                ShowError(string.Join(" ", problems.Take(3)));
                return false;
            }
        }
        return true;
    }

    protected override void PrepareForSave(CounterShift entity)
    {
        // Base preparation runs first. A new shift is then passed to PrepareOpen with the
        // signed-in user, or an empty string, and the local time. The count text is rewritten from
        // the dictionary for new and saved shifts alike.
        base.PrepareForSave(entity);
        if (entity.Id == 0) CounterShifts.PrepareOpen(entity, SignedInUser ?? string.Empty, Now);
        entity.CashCount = CounterShifts.FormatCount(counts);
        // The joined counter must not shadow the one saved.
        entity.Counter = null;
    }

    /// <summary>Counts the cash and hands the shift over to the person chosen.</summary>
    private async Task CloseAsync()
    {
        // Works on the stored row, read with tracking from a fresh context, and not on the form's
        // copy. The saved figures come from the database; only the role, the person and the notes
        // come from the form.
        await using var context = await DbFactory.CreateDbContextAsync();
        if (await context.CounterShifts.FirstOrDefaultAsync(s => s.Id == Entity.Id) is not { } stored)
        {
            ShowError("This shift is no longer there - refresh the list.");
            return;
        }
        stored.HandoverRole = Entity.HandoverRole;
        // A blank or whitespace person becomes null, and a named one is trimmed, before
        // CloseProblems checks it.
        stored.HandedTo = string.IsNullOrWhiteSpace(Entity.HandedTo) ? null : Entity.HandedTo.Trim();
        stored.Notes = Entity.Notes;
        // CloseProblems is given the signed-in user, the manager flag and the counts. Any problem
        // stops the close before anything is saved.
        if (CounterShifts.CloseProblems(stored, SignedInUser, isManager, counts) is { Count: > 0 } problems)
        {
            ShowError(string.Join(" ", problems));
            return;
        }

        // Takings are read at the moment of closing, from the stored row on this context, not from
        // the page's last read. They are passed to Close together with the counts and the local
        // time.
        var totals = await CounterShifts.TotalsAsync(context, stored);
        CounterShifts.Close(stored, totals, counts, Now);
        stored.UpdatedBy = SignedInUser;
        await context.SaveChangesAsync();
        ShowSuccess($"{stored.SerialNumber} handed over to {stored.HandedTo}: cash {stored.CountedCash:N2} ({CounterShifts.DifferenceText(stored.Difference)}). It waits for them to accept it.");
        // After the save, the list is reloaded and the closed row is loaded back into the form, so
        // the page switches to the handed-over view.
        await ReloadAsync();
        LoadForEdit(stored);
    }

    /// <summary>
    /// The person named at the hand-over takes the shift. With <paramref name="open"/> their own shift is
    /// opened on the same counter with what was counted.
    /// </summary>
    private async Task AcceptAsync(int id, bool open)
    {
        var user = SignedInUser ?? string.Empty;
        await using var context = await DbFactory.CreateDbContextAsync();
        // The shift is read fresh by id, because the waiting list on screen may be out of date.
        if (await context.CounterShifts.FirstOrDefaultAsync(s => s.Id == id) is not { } shift)
        {
            ShowError("That hand-over is no longer there - refresh the list.");
            return;
        }
        // The check for the user's own open shift runs only when opening too and the accept itself
        // has no problems. A plain accept never fails on it.
        var problems = CounterShifts.AcceptProblems(shift, user);
        // "Open here too" only when there is no shift of this person open yet.
        var mine = open && problems.Count == 0
            ? await CounterShifts.OpenShiftOfAsync(context, user) : null;
        if (mine is not null)
            problems.Add("You already have shift " + mine.SerialNumber + " open - hand it over first, or just Accept.");
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return;
        }

        // The accept is saved before the next shift is tried. If opening then fails, the hand-over
        // stays accepted, and the warning says so.
        CounterShifts.Accept(shift, user, Now);
        shift.UpdatedBy = user;
        await context.SaveChangesAsync();
        if (open)
        {
            // NextShift builds the follow-on shift from the accepted one. Its opening rules are
            // checked on the same context, and then SerialNumbers.AddAsync gives it a number under
            // the CounterShift key and the SH prefix.
            var next = CounterShifts.NextShift(shift, user, Now);
            if (await CounterShifts.OpenProblemsAsync(context, next, user) is { Count: > 0 } opening)
                ShowWarning($"{shift.SerialNumber} accepted, but your shift could not be opened: " + string.Join(" ", opening));
            else
            {
                await SerialNumbers.AddAsync(DbFactory, next, "CounterShift", "SH",
                    (s, serial) => s.SerialNumber = serial);
                ShowSuccess($"{shift.SerialNumber} accepted - your shift {next.SerialNumber} is open with {next.OpeningCash:N2} in the drawer.");
            }
        }
        else ShowSuccess($"{shift.SerialNumber} accepted: {shift.CountedCash:N2} received from {shift.Cashier} - {CounterShifts.DifferenceText(shift.Difference).ToLowerInvariant()}.");
        // The print id is set here and cleared below within the same call, after the waiting list
        // and the page list have been reloaded. The accepted shift's slip then opens whether or
        // not the follow-on shift was opened.
        printAfterAccept = shift.Id;
        // Waiting is read again on the same context for the same user after the save.
        waiting = await CounterShifts.WaitingForAsync(context, user);
        await ReloadAsync();
        if (printAfterAccept is { } printId)
        {
            printAfterAccept = null;
            Services.GetRequiredService<NavigationManager>().NavigateTo($"/point-of-sale/counter-shifts/print/{printId}");
        }
    }

    /// <summary>
    /// Matches the LIKE pattern against the serial, the cashier, the person handed to and the
    /// counter name. Rows without a person or counter can still match on the other fields.
    /// </summary>
    protected override IQueryable<CounterShift> ApplySearch(IQueryable<CounterShift> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(s => EF.Functions.Like(s.SerialNumber, pattern)
            || EF.Functions.Like(s.Cashier, pattern)
            || (s.HandedTo != null && EF.Functions.Like(s.HandedTo, pattern))
            || (s.Counter != null && EF.Functions.Like(s.Counter.Name, pattern)));
    }

    /// <summary>
    /// Newest opening first, with the higher id first when opening times are equal, so the order is
    /// stable. The counter is included for its name in the grid, the search and the export.
    /// </summary>
    protected override IQueryable<CounterShift> Query(PointOfSaleDbContext context)
        => context.CounterShifts.Include(s => s.Counter).OrderByDescending(s => s.OpenedAt).ThenByDescending(s => s.Id);

    /// <summary>
    /// Copies every stored field into a new object. Counter is shared as the same instance, not
    /// copied.
    /// </summary>
    protected override CounterShift Clone(CounterShift s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        CounterId = s.CounterId, Counter = s.Counter, Cashier = s.Cashier, OpenedAt = s.OpenedAt, OpeningCash = s.OpeningCash, ReceivedFromShiftId = s.ReceivedFromShiftId, Status = s.Status, ClosedAt = s.ClosedAt,
        BillCount = s.BillCount, SalesTotal = s.SalesTotal, CashSales = s.CashSales, CardSales = s.CardSales, UpiSales = s.UpiSales,
        OtherSales = s.OtherSales, CreditSales = s.CreditSales, SalarySales = s.SalarySales, CashCollections = s.CashCollections,
        CashRefunds = s.CashRefunds, ExpectedCash = s.ExpectedCash, CountedCash = s.CountedCash, Difference = s.Difference,
        CashCount = s.CashCount, HandoverRole = s.HandoverRole, HandedTo = s.HandedTo, AcceptedAt = s.AcceptedAt,
        AcceptedBy = s.AcceptedBy, Notes = s.Notes,
    };

    /// <summary>
    /// Joins, with '|', the fields the form edits: counter, opening cash, notes, count text, role
    /// and person. Changes to other fields do not change the result.
    /// </summary>
    protected override string Fingerprint(CounterShift e) => string.Join("|", e.CounterId, e.OpeningCash, e.Notes, e.CashCount, e.HandoverRole, e.HandedTo);

    /// <summary>
    /// Active locations plus the one currently chosen, so a chosen location that was later made
    /// inactive still shows in the picker.
    /// </summary>
    private IEnumerable<StockLocation> LocationChoices => locations.Where(l => l.IsActive || l.Id == shiftLocationId);

    /// <summary>The local time now, from the registered time provider when there is one.</summary>
    private DateTime Now => (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().DateTime;

    /// <summary>
    /// Active counters plus the one on the entity, so an inactive counter already set still shows
    /// as the value.
    /// </summary>
    private IEnumerable<PosCounter> CounterChoices => counters.Where(c => c.IsActive || c.Id == Entity.CounterId);

    /// <summary>
    /// Uses the counter's Display text. An id that is not in the loaded list, 0 included, gives an
    /// empty string.
    /// </summary>
    private string CounterName(int id) => counters.FirstOrDefault(c => c.Id == id)?.Display ?? string.Empty;

    /// <summary>Who the shift may go to - managers for a manager, cashiers otherwise; never the person who counted.</summary>
    private IEnumerable<string> PeopleChoices
        => (Entity.HandoverRole == HandoverRole.Manager ? managers : cashiers)
            .Where(n => !string.Equals(n, Entity.Cashier, StringComparison.OrdinalIgnoreCase));

    /// <summary>The total of the notes and coins counted in the drawer.</summary>
    private decimal Counted => CounterShifts.Counted(counts);

    /// <summary>Counted against expected - positive over, negative short.</summary>
    private decimal Difference => Counted - Slip.Expected;

    /// <summary>A saved shift still open - its takings are read live instead of from the frozen slip lines.</summary>
    private bool IsOpenShift => Entity.Id != 0 && Entity.Status == ShiftStatus.Open;

    /// <summary>
    /// Open gets the ok tone and HandedOver the warning tone; every other status is muted.
    /// </summary>
    private BadgeTone StatusTone => Entity.Status switch
    {
        ShiftStatus.Open => BadgeTone.Ok,
        ShiftStatus.HandedOver => BadgeTone.Warn,
        _ => BadgeTone.Muted,
    };

    /// <summary>The slip's lines - live off the bills for an open shift, frozen off the shift once handed over.</summary>
    private SlipView Slip
    {
        get
        {
            // A shift that is not open reads the slip fields stored on the entity.
            if (!IsOpenShift)
                return new(Entity.BillCount, Entity.SalesTotal, Entity.CashSales, Entity.UpiSales, Entity.CardSales, Entity.OtherSales, Entity.CreditSales,
                    Entity.SalarySales, Entity.CashCollections, Entity.CashRefunds, Entity.ExpectedCash);
            // Live totals are used only when they were read for this very shift. Until a read for
            // it arrives, CounterShifts.Totals builds totals from the opening cash and three empty
            // lists.
            var t = totals is { } read && totalsFor == Entity.Id
                ? read
                : CounterShifts.Totals(Entity.OpeningCash, [], [], []);
            // Cheque, demand draft and bank transfer are added into the one Other line. Cash on
            // the slip is the cash from bills, kept apart from collections and refunds.
            return new(t.Bills, t.Sales, t.CashFromBills, t.Of(PaymentMode.Upi), t.Of(PaymentMode.Card), t.Of(PaymentMode.Cheque, PaymentMode.DemandDraft, PaymentMode.BankTransfer), t.Of(PaymentMode.Credit), t.Of(PaymentMode.Salary), t.CashCollections, t.CashRefunds, t.ExpectedCash);
        }
    }

    /// <summary>The lines the hand-over slip shows.</summary>
    private sealed record SlipView(int Bills, decimal Sales, decimal Cash, decimal Upi, decimal Card, decimal Other, decimal Credit, decimal Salary, decimal Collections, decimal Refunds, decimal Expected);

    /// <summary>The page renders interactively, without prerendering.</summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
