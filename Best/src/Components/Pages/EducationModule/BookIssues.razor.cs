/*
 * Runs the library loan screen: a grid of book loans plus a form that edits one loan, all drawn by
 * hand in BuildRenderTree on top of EduEntryPage. OnLoadedAsync fills the book and student pick
 * lists and the education settings, and OnEntityLoaded then works out the fine and the shelf count
 * for the loan on the form. Every edit that can move the fine (book, issue, due or return date,
 * the lost flag) goes through Recompute. Recompute hands the loan, the book's price from the
 * loaded list, the settings and today to LibraryRules.Apply. On save, ValidateBeforeSaveAsync
 * tidies and checks the loan, PrepareForSave strips times, recomputes and drops navigations, and
 * AfterSavedAsync posts the fine to the books. The fields books, settings and copiesOnShelf are
 * shared by the loading, editing and rendering code.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Core.Models;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Book circulation: which book went out to which student, when it is due and when it came back, whether it
/// was lost, and the fine it raises - paid, waived or set off against the caution deposit.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/book-issues")]
[BookIssues.NoPrerenderModeAttribute]
public class BookIssues : EduEntryPage<BookIssue>
{
    // Books and students the fields pick from. A picked row that has since been made inactive stays in
    // the list, or its current value would go unmatched and save back as none.
    private List<Book> books = [];
    /// <summary>
    /// Students picked for the student field; StudentChoices offers only those with status
    /// Studying, plus the one already on the loan.
    /// </summary>
    private List<Student> students = [];
    /// <summary>
    /// Starts as a default-constructed settings object, so a loan made by CreateNew before
    /// OnLoadedAsync runs takes its due date from the default LibraryLoanDays, not the stored one.
    /// </summary>
    private EduSettings settings = new();

    /// <summary>
    /// Copies LibraryRules.AvailableAsync reports for the picked book, given this loan's own Id. It
    /// is 0 when no book is picked and is shown only while BookId is above 0.
    /// </summary>
    private int copiesOnShelf;

    // Each validated property to the input that shows it.
    private static readonly (string Field, string Target)[] ValidatedFields =
    [
        (nameof(BookIssue.BookId), "#bookIssueBookInput"),
        (nameof(BookIssue.StudentId), "#bookIssueStudentInput"),
    ];

    private IEnumerable<Book> BookChoices =>
        books.Where(b => b.IsActive || b.Id == Entity.BookId);

    private IEnumerable<Student> StudentChoices =>
        students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

    /// <summary>
    /// The fine on the screen was set off against the member's caution deposit by a No Due Certificate.
    /// </summary>
    private bool FineFromDeposit =>
        Entity.FinePaid && Entity.FinePayMode == PayMode.Deposit;

    /// <summary>
    /// Looks the price up in the loaded list, not the database. A BookId of 0 or a book missing
    /// from the list gives a price of 0 to LibraryRules.Apply.
    /// </summary>
    private decimal PriceOf(int bookId) =>
        books.FirstOrDefault(b => b.Id == bookId)?.Price ?? 0;

    protected override string SequenceKey => "EduBookIssue";
    protected override string SerialPrefix => "BI";
    protected override string EntityLabel => "book issue";

    /// <summary>
    /// Falls back from the navigation title to the title in the loaded list, then to the serial.
    /// The second step matters after a save, because PrepareForSave sets Book to null.
    /// </summary>
    protected override string DisplayName(BookIssue entity) =>
        entity.Book?.Title ?? books.FirstOrDefault(b => b.Id == entity.BookId)?.Title ?? entity.SerialNumber;

    /// <summary>
    /// Uses whatever settings are loaded at the time; OnLoadedAsync corrects the due date if the
    /// defaults were used.
    /// </summary>
    protected override BookIssue CreateNew() => new()
    {
        IssueDate = Today,
        DueDate = Today.AddDays(settings.LibraryLoanDays),
    };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Both lists are read without tracking and sorted, so the pickers show books by title and
        // students by serial number.
        books = await context.Books.AsNoTracking().OrderBy(b => b.Title).ToListAsync();
        students = await context.Students.AsNoTracking().OrderBy(s => s.SerialNumber).ToListAsync();

        // Kept in a local rather than written to the field straight away, because the check below
        // must compare against the loan period the due date was first made with.
        var settings = await FeeRules.SettingsAsync(context);

        // A new, still empty loan whose due date sits at the default made before the settings were loaded
        // takes the loaded loan period; a hand-picked due date is kept.
        if (Entity.Id == 0 && Entity.BookId == 0 && Entity.DueDate.Date == Entity.IssueDate.Date.AddDays(this.settings.LibraryLoanDays))
        {
            // Example: if the default settings held 14 days and the loaded ones hold 21, a blank
            // loan issued on the 1st moves from due on the 15th to due on the 22nd. Had the
            // librarian set the due date to the 20th, the check fails and the 20th stays.
            Entity.DueDate = Entity.IssueDate.Date.AddDays(settings.LibraryLoanDays);
        }

        // Assigned only after the check above, which still needed the old loan period.
        this.settings = settings;
        // Reuses the loading context. A loan with no book skips the query and shows no shelf
        // badge.
        copiesOnShelf = Entity.BookId > 0
            ? await LibraryRules.AvailableAsync(context, Entity.BookId, Entity.Id)
            : 0;
    }

    // Work the fine and the shelf count out for the loan just loaded.
    protected override void OnEntityLoaded()
    {
        // BookPickedAsync is not awaited here, because this method is synchronous. The shelf count
        // therefore arrives later, and BookPickedAsync re-renders the page itself when it does.
        Recompute();
        _ = BookPickedAsync();
    }

    private void Recompute() =>
        LibraryRules.Apply(Entity, PriceOf(Entity.BookId), settings, Today);

    /// <summary>
    /// A book was picked - work the fine out from its price and show how many copies are still on the shelf.
    /// </summary>
    private async Task BookPickedAsync()
    {
        // Reset first, so a count for a previously picked book is not shown while the new one is
        // fetched. It also stays 0 when the page is disabled or no book is picked.
        copiesOnShelf = 0;

        // A disabled page renders only NotFoundContent, so there is no fine or shelf count to work
        // out.
        if (!Disabled)
        {
            Recompute();

            // A fresh context of its own, since this runs from a field change or from
            // OnEntityLoaded, after the loading context is gone.
            await using var context = await DbFactory.CreateDbContextAsync();
            if (Entity.BookId > 0)
            {
                copiesOnShelf = await LibraryRules.AvailableAsync(context, Entity.BookId, Entity.Id);
            }
        }

        // Goes through InvokeAsync so the re-render runs on the component's dispatcher. The call
        // from OnEntityLoaded is not awaited, so nothing else would show the fetched count.
        await InvokeAsync(StateHasChanged);
    }

    // A new loan takes its due date from its issue date.
    private void IssueDateChanged()
    {
        // Only a new loan follows its issue date. Example: with a 14-day loan period, picking the
        // 3rd as issue date sets the due date to the 17th. A saved loan keeps its due date when
        // its issue date is moved.
        if (Entity.Id == 0)
        {
            Entity.DueDate = Entity.IssueDate.Date.AddDays(settings.LibraryLoanDays);
        }

        // Runs for saved loans too, since moving the issue date can change what LibraryRules.Apply
        // works out.
        Recompute();
    }

    /// <summary>
    /// Flips the payment checkbox. A paid fine keeps its date and mode, or takes today and cash; an unpaid one
    /// has neither.
    /// </summary>
    private void SetFinePaid(bool paid)
    {
        Entity.FinePaid = paid;
        // Ticking keeps a date already there, or takes today; unticking clears it. So ticking
        // again on a later day takes that later day.
        Entity.FinePaidOn = paid ? Entity.FinePaidOn ?? Today : null;
        Entity.FinePayMode = paid ? Entity.FinePayMode ?? PayMode.Cash : null;
    }

    /// <summary>Flips the lost checkbox - hands off to <see cref="LibraryRules.Apply"/>, which prices it.</summary>
    private void SetLost(bool lost)
    {
        // Unticking always sets Issued, whatever the status was before it was marked lost.
        Entity.Status = lost ? BookIssueStatus.Lost : BookIssueStatus.Issued;
        Recompute();
    }

    /// <summary>
    /// A loan due today is not overdue; one due yesterday and still Issued is. Returned and Lost
    /// loans never count as overdue.
    /// </summary>
    private bool IsOverdue(BookIssue issue) =>
        issue.Status == BookIssueStatus.Issued && issue.DueDate.Date < Today;

    /// <summary>
    /// Overdue loans share the warning tone with lost ones; loans still out and on time get the
    /// info tone.
    /// </summary>
    private BadgeTone StatusTone(BookIssue issue) => issue.Status switch
    {
        BookIssueStatus.Returned => BadgeTone.Ok,
        BookIssueStatus.Lost => BadgeTone.Warn,
        _ => IsOverdue(issue) ? BadgeTone.Warn : BadgeTone.Info,
    };

    /// <summary>
    /// Only an overdue loan reads differently from its status name; every other case shows the enum
    /// name, such as "Issued", "Returned" or "Lost".
    /// </summary>
    private string StatusText(BookIssue issue) =>
        IsOverdue(issue) ? "Overdue" : issue.Status.ToString();

    /// <summary>
    /// Tidies the remarks, works the fine out again and checks the loan against the library rules.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Whitespace-only remarks are saved as null rather than as blanks.
        Entity.Remarks = string.IsNullOrWhiteSpace(Entity.Remarks) ? null : Entity.Remarks.Trim();

        // Runs before the checks below, so they see the fine as the rules give it now and not as
        // last shown.
        Recompute();

        if (Entity.FinePaid)
        {
            // A paid fine with no mode is saved as cash, matching the Cash the "Paid by" box shows
            // for a null mode.
            Entity.FinePayMode ??= PayMode.Cash;
        }

        // Only a No Due Certificate sets a fine off against the caution deposit - a loan may keep that mode,
        // but is not given it here.
        if (Entity.FinePayMode == PayMode.Deposit && Original?.FinePayMode != PayMode.Deposit)
        {
            // Original is null for a new loan, so a new loan with Deposit is always refused. A
            // saved loan passes this check only if its stored copy already had Deposit.
            ShowError("Pick how the fine was paid - only a No Due Certificate takes a fine from the caution deposit.");
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // Each problem is a message; they are joined with spaces into a single error, and the save
        // stops on any of them.
        var problems = await LibraryRules.IssueProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Saves the dates without their time, works the fine out again and drops the navigations, so only the
    /// keys are saved.
    /// </summary>
    protected override void PrepareForSave(BookIssue entity)
    {
        // The base preparation runs first; the date and fine steps below then work on what it
        // leaves.
        base.PrepareForSave(entity);

        // Only the day part is stored, so a time picked by a date editor cannot shift the overdue
        // or fine sums.
        entity.IssueDate = entity.IssueDate.Date;
        entity.DueDate = entity.DueDate.Date;
        entity.ReturnDate = entity.ReturnDate?.Date;
        entity.FinePaidOn = entity.FinePaidOn?.Date;

        // The fine and its flags are re-derived from the saved prices and flags, so a hand-picked value
        // cannot stray from the rules.
        LibraryRules.Apply(entity, PriceOf(entity.BookId), settings, Today);

        // Cleared after Apply, which gets the price through PriceOf from the loaded list and not
        // from these navigations.
        entity.Book = null;
        entity.Student = null;
    }

    /// <summary>
    /// Posts the saved fine to the books.
    /// </summary>
    protected override Task AfterSavedAsync(BookIssue entity, bool wasEditing) =>
        PostToBooksAsync("library-fine", entity.Id);

    protected override IQueryable<BookIssue> ApplySearch(IQueryable<BookIssue> query, string text)
    {
        // The same pattern is matched against the loan serial, the book title and serial, and the
        // student name and serial; a match on any one of them keeps the loan.
        var pattern = LikePattern(text);
        return query.Where(i =>
            EF.Functions.Like(i.SerialNumber, pattern) ||
            EF.Functions.Like(i.Book.Title, pattern) ||
            EF.Functions.Like(i.Book.SerialNumber, pattern) ||
            EF.Functions.Like(i.Student.Name, pattern) ||
            EF.Functions.Like(i.Student.SerialNumber, pattern));
    }

    /// <summary>
    /// Book and Student are included because the grid, the export and the search read their fields.
    /// Loans issued on the same day are ordered by Id, the newest first.
    /// </summary>
    protected override IQueryable<BookIssue> Query(EducationDbContext context) =>
        context.BookIssues
            .Include(i => i.Book)
            .Include(i => i.Student)
            .OrderByDescending(i => i.IssueDate)
            .ThenByDescending(i => i.Id);

    // A copy of the loan with its key, serial and audit fields.
    protected override BookIssue Clone(BookIssue s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,

        BookId = s.BookId,
        StudentId = s.StudentId,
        IssueDate = s.IssueDate,
        DueDate = s.DueDate,
        ReturnDate = s.ReturnDate,
        Status = s.Status,
        FineAmount = s.FineAmount,
        FinePaid = s.FinePaid,
        FinePaidOn = s.FinePaidOn,
        FinePayMode = s.FinePayMode,
        FineWaived = s.FineWaived,
        Remarks = s.Remarks,
    };

    // What the librarian can change on the screen, to tell an edited loan from an untouched one.
    protected override string Fingerprint(BookIssue e) => string.Join("|",
        e.BookId, e.StudentId, e.IssueDate.Date, e.DueDate.Date, e.ReturnDate?.Date,
        e.Status == BookIssueStatus.Lost, e.FinePaid, e.FinePaidOn?.Date, e.FinePayMode, e.FineWaived, e.Remarks);

    // ---- Export ---------------------------------------------------------------------------
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Issue No", e => e.SerialNumber),
        Col("Book", e => e.Book?.Title),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name),
        Col("Issued", e => e.IssueDate),
        Col("Due", e => e.DueDate),
        Col("Returned", e => e.ReturnDate),
        Col("Status", e => e.Status.ToString()),
        Col("Fine", e => e.FineAmount),
        Col("Fine paid", e => e.FinePaid),
        Col("Fine paid on", e => e.FinePaidOn),
        Col("Paid by", e => e.FinePayMode is { } m ? FeeRules.Label(m) : null),
        Col("Fine waived", e => e.FineWaived),
        Col("Fine due", e => e.FineDue),
        Col("Remarks", e => e.Remarks),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    // ---- Layout ---------------------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page shows only the not-found content and none of the entry screen.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // EntryScreen gets this page as its IEntryScreen, together with the field and column
        // fragments built below.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Book Issues");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        // Lets the entry screen point a validation message for BookId or StudentId at the matching
        // input.
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// The form layout comes first, followed by a row of status badges under it, each with its own
    /// element id.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center gap-2 mt-2 flex-wrap");
        builder.AddAttribute(6, "id", "bookIssueInfo");

        // Badges take sequence numbers 10, 20, 30 and 40, since AddBadge uses up to three numbers
        // after the one it is given.
        AddBadge(builder, 10, StatusTone(Entity), StatusText(Entity), "bookIssueStatus");

        if (Entity.BookId > 0)
        {
            AddBadge(builder, 20, copiesOnShelf > 0 ? BadgeTone.Ok : BadgeTone.Warn,
                $"Copies on the shelf: {copiesOnShelf}", "bookIssueOnShelf");
        }

        // Shown only when something is still owed; a settled or zero fine adds no badge.
        if (Entity.FineDue > 0)
        {
            AddBadge(builder, 30, BadgeTone.Warn, $"Fine due: {Entity.FineDue:N2}", "bookIssueFineDue");
        }

        // Marks a fine that the deposit settled; the "Fine paid" box and the paid-on date are
        // locked for such a fine.
        if (FineFromDeposit)
        {
            AddBadge(builder, 40, BadgeTone.Muted,
                "Fine set off against the caution deposit by a No Due Certificate", "bookIssueFineFromDeposit");
        }

        builder.CloseElement();
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // Items step by 10 in sequence number, since AddItem also uses the three numbers after the
        // one it is given.
        AddItem(builder, 0, "Issue No", 2, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", SerialInputId);
            b.AddComponentParameter(2, "NullText", "#auto on save");
            b.AddComponentParameter(3, "Text", Entity.SerialNumber);
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        });

        AddItem(builder, 10, "Book", 5, b =>
        {
            b.OpenComponent<LookupComboBox<Book>>(0);
            b.AddComponentParameter(1, "Data", BookChoices);
            b.AddComponentParameter(2, "InputId", "bookIssueBookInput");
            b.AddComponentParameter(3, "NullText", "#pick the book");
            b.AddComponentParameter(4, "ItemLabel", "book");
            b.AddComponentParameter(5, "Value", Entity.BookId);
            b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
            {
                Entity.BookId = value;
                // The returned task lets the callback await the price and shelf-count refresh
                // before the field's change completes.
                return BookPickedAsync();
            }));
            b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.BookId));
            b.CloseComponent();

            b.OpenComponent<ValidationMessage<int>>(8);
            b.AddComponentParameter(9, "For", (Expression<Func<int>>)(() => Entity.BookId));
            b.CloseComponent();
        });

        AddItem(builder, 20, "Student", 5, b =>
        {
            b.OpenComponent<LookupComboBox<Student>>(0);
            // The current student is kept in the choices even when no longer Studying, so an old
            // loan still shows who holds the book.
            b.AddComponentParameter(1, "Data", StudentChoices);
            b.AddComponentParameter(2, "InputId", "bookIssueStudentInput");
            b.AddComponentParameter(3, "NullText", "#who takes the book");
            b.AddComponentParameter(4, "ItemLabel", "student");
            b.AddComponentParameter(5, "Value", Entity.StudentId);
            b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.StudentId = value));
            b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.StudentId));
            b.CloseComponent();

            b.OpenComponent<ValidationMessage<int>>(8);
            b.AddComponentParameter(9, "For", (Expression<Func<int>>)(() => Entity.StudentId));
            b.CloseComponent();
        });

        AddItem(builder, 30, "Issue date", 2, b =>
        {
            b.OpenComponent<AppDateEdit<DateTime>>(0);
            b.AddComponentParameter(1, "InputId", "bookIssueDateInput");
            b.AddComponentParameter(2, "ShowValidationIcon", (bool?)true);
            b.AddComponentParameter(3, "Date", Entity.IssueDate);
            b.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value =>
            {
                Entity.IssueDate = value;
                // Sets the date first, because IssueDateChanged derives the due date from it.
                IssueDateChanged();
            }));
            b.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.IssueDate));
            b.CloseComponent();
        });

        AddItem(builder, 40, "Due date", 2, b =>
        {
            b.OpenComponent<AppDateEdit<DateTime>>(0);
            b.AddComponentParameter(1, "InputId", "bookIssueDueInput");
            b.AddComponentParameter(2, "ShowValidationIcon", (bool?)true);
            // Stops a due date earlier than the issue date from being picked in the editor.
            b.AddComponentParameter(3, "MinDate", (DateTime?)Entity.IssueDate);
            b.AddComponentParameter(4, "Date", Entity.DueDate);
            b.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value =>
            {
                Entity.DueDate = value;
                Recompute();
            }));
            b.AddComponentParameter(6, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DueDate));
            b.CloseComponent();
        });

        AddItem(builder, 50, "Return date", 2, b =>
        {
            // Nullable, so clearing the field makes the loan look not returned when the fine is
            // recomputed.
            b.OpenComponent<AppDateEdit<DateTime?>>(0);
            b.AddComponentParameter(1, "InputId", "bookIssueReturnInput");
            b.AddComponentParameter(2, "ShowValidationIcon", (bool?)false);
            b.AddComponentParameter(3, "NullText", "#when it came back");
            b.AddComponentParameter(4, "Date", Entity.ReturnDate);
            b.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
            {
                Entity.ReturnDate = value;
                Recompute();
            }));
            b.AddComponentParameter(6, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.ReturnDate));
            b.CloseComponent();
        });

        AddItem(builder, 60, "Fine", 2, b =>
        {
            // Read-only with no change callback; the fine only changes through LibraryRules.Apply.
            b.OpenComponent<DxSpinEdit<decimal>>(0);
            b.AddComponentParameter(1, "Value", Entity.FineAmount);
            b.AddComponentParameter(2, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.FineAmount));
            b.AddComponentParameter(3, "ReadOnly", true);
            b.AddComponentParameter(4, "DisplayFormat", "N2");
            b.AddComponentParameter(5, "ShowSpinButtons", false);
            b.AddComponentParameter(6, "InputId", "bookIssueFineInput");
            b.AddComponentParameter(7, "CssClass", "amount-field");
            b.AddComponentParameter(8, "ShowValidationIcon", (bool?)false);
            b.CloseComponent();
        });

        AddItem(builder, 70, null, 4, b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "d-flex flex-wrap gap-3");

            b.OpenComponent<DxCheckBox<bool>>(2);
            // Ticked only while the status is Lost; Returned and Issued both show as unticked.
            b.AddComponentParameter(3, "Checked", Entity.Status == BookIssueStatus.Lost);
            b.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => SetLost(on)));
            b.AddComponentParameter(5, "InputId", "bookIssueLostInput");
            b.AddComponentParameter(6, "ShowValidationIcon", (bool?)false);
            b.AddComponentParameter(7, "LabelPosition", LabelPosition.Right);
            b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Lost")));
            b.CloseComponent();

            b.OpenComponent<DxCheckBox<bool>>(10);
            b.AddComponentParameter(11, "Checked", Entity.FinePaid);
            b.AddComponentParameter(12, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => SetFinePaid(on)));
            // Disabled when there is no fine, and for a fine the deposit settled, so that payment
            // cannot be unticked here.
            b.AddComponentParameter(13, "Enabled", Entity.FineAmount > 0 && !FineFromDeposit);
            b.AddComponentParameter(14, "InputId", "bookIssueFinePaidInput");
            b.AddComponentParameter(15, "ShowValidationIcon", (bool?)false);
            b.AddComponentParameter(16, "LabelPosition", LabelPosition.Right);
            b.AddAttribute(17, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Fine paid")));
            b.CloseComponent();

            b.OpenComponent<DxCheckBox<bool>>(20);
            // Waiving needs a fine above 0. The tick is kept as set, and LibraryRules.Apply gets
            // it on the next recompute or save.
            b.AddComponentParameter(21, "Enabled", Entity.FineAmount > 0);
            b.AddComponentParameter(22, "InputId", "bookIssueFineWaivedInput");
            b.AddComponentParameter(23, "LabelPosition", LabelPosition.Right);
            b.AddComponentParameter(24, "Checked", Entity.FineWaived);
            b.AddComponentParameter(25, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.FineWaived = value));
            b.AddComponentParameter(26, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.FineWaived));
            b.AddAttribute(27, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Fine waived")));
            b.CloseComponent();

            b.CloseElement();
        });

        // The payment date and mode are asked for only once the fine is marked paid; SetFinePaid
        // clears both when it is unticked.
        if (Entity.FinePaid)
        {
            AddItem(builder, 80, "Fine paid on", 2, b =>
            {
                b.OpenComponent<AppDateEdit<DateTime?>>(0);
                b.AddComponentParameter(1, "InputId", "bookIssueFinePaidOnInput");
                b.AddComponentParameter(2, "ShowValidationIcon", (bool?)true);
                // A payment date cannot be in the future.
                b.AddComponentParameter(3, "MaxDate", (DateTime?)Today);
                b.AddComponentParameter(4, "ReadOnly", FineFromDeposit);
                b.AddComponentParameter(5, "Date", Entity.FinePaidOn);
                b.AddComponentParameter(6, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => Entity.FinePaidOn = value));
                b.AddComponentParameter(7, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.FinePaidOn));
                b.CloseComponent();
            });

            AddItem(builder, 90, "Paid by", 3, b =>
            {
                b.OpenComponent<EduPayModeBox>(0);
                // Shows Cash while no mode is stored, but writes nothing until the librarian picks
                // a mode; ValidateBeforeSaveAsync fills in Cash on save.
                b.AddComponentParameter(1, "Value", Entity.FinePayMode ?? PayMode.Cash);
                b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<PayMode>(this, mode => Entity.FinePayMode = mode));
                b.AddComponentParameter(3, "InputId", "bookIssueFineModeInput");
                b.CloseComponent();
            });
        }

        AddItem(builder, 100, "Remarks", 12, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", "bookIssueRemarksInput");
            b.AddComponentParameter(2, "NullText", "#why a fine is waived, the state of the book - optional");
            b.AddComponentParameter(3, "Text", Entity.Remarks);
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Remarks = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.Remarks));
            b.CloseComponent();
        });
    }

    /// <summary>
    /// Builds the grid columns: serial, book, student, the three dates, status, fine and fine due,
    /// then the audit columns.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Issue No");
        builder.AddComponentParameter(4, "Width", "105px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 1);
        builder.AddComponentParameter(12, "FieldName", "Book.Title");
        builder.AddComponentParameter(13, "Caption", "Book");
        builder.AddComponentParameter(14, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(20);
        builder.AddComponentParameter(21, "VisibleIndex", 2);
        builder.AddComponentParameter(22, "Caption", "Student");
        builder.AddComponentParameter(23, "MinWidth", 180);
        builder.AddComponentParameter(24, "AllowSort", (bool?)false);
        // Computed from the Student navigation with no FieldName, so sorting is turned off.
        builder.AddAttribute(25, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((BookIssue)context.DataItem).Student?.Display)));
        builder.CloseComponent();

        AddDateColumn(builder, 30, 3, "IssueDate", "Issued");
        AddDateColumn(builder, 40, 4, "DueDate", "Due");
        AddDateColumn(builder, 50, 5, "ReturnDate", "Returned");

        builder.OpenComponent<DxGridDataColumn>(60);
        builder.AddComponentParameter(61, "VisibleIndex", 6);
        builder.AddComponentParameter(62, "Caption", "Status");
        builder.AddComponentParameter(63, "Width", "110px");
        builder.AddComponentParameter(64, "AllowSort", (bool?)false);
        // Uses the same tone and text rules as the form badge, so the list and the form agree on
        // overdue.
        builder.AddAttribute(65, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            var issue = (BookIssue)context.DataItem;
            AddBadge(cell, 0, StatusTone(issue), StatusText(issue), null);
        }));
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(70);
        builder.AddComponentParameter(71, "VisibleIndex", 7);
        builder.AddComponentParameter(72, "FieldName", "FineAmount");
        builder.AddComponentParameter(73, "Caption", "Fine");
        builder.AddComponentParameter(74, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(80);
        builder.AddComponentParameter(81, "VisibleIndex", 8);
        builder.AddComponentParameter(82, "Caption", "Fine due");
        builder.AddComponentParameter(83, "Width", "110px");
        builder.AddComponentParameter(84, "AllowSort", (bool?)false);
        builder.AddAttribute(85, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            // A zero due shows as an empty cell rather than 0.00; a positive one is shown in red
            // and right-aligned.
            var due = ((BookIssue)context.DataItem).FineDue;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "d-block text-end " + (due > 0 ? "text-danger" : null));
            cell.AddContent(2, due == 0 ? "" : due.ToString("N2"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Adds the columns AuditColumns supplies after the loan columns.
        builder.OpenComponent<AuditColumns>(90);
        builder.CloseComponent();
    }

    /// <summary>
    /// Leaves out the caption when it is null, as for the checkbox row. The sequence numbers from
    /// sequence to sequence + 3 belong to this item. The layout item's context argument is ignored.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        if (caption != null)
        {
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
        }
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// Without an id the badge gets no Id parameter, as in grid cells, where many rows would share
    /// one id.
    /// </summary>
    private static void AddBadge(RenderTreeBuilder builder, int sequence, BadgeTone tone, string text, string? id)
    {
        builder.OpenComponent<StatusBadge>(sequence);
        builder.AddComponentParameter(sequence + 1, "Tone", tone);
        builder.AddComponentParameter(sequence + 2, "Text", text);
        if (id != null)
        {
            builder.AddComponentParameter(sequence + 3, "Id", id);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the sequence numbers from sequence to sequence + 3, so callers step by 10.
    /// </summary>
    private static void AddDateColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName, string caption)
    {
        builder.OpenComponent<DateColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(sequence + 2, "FieldName", fieldName);
        builder.AddComponentParameter(sequence + 3, "Caption", caption);
        builder.CloseComponent();
    }

    /// <summary>
    /// Puts this page in interactive rendering with no prerender; the attribute is nested and
    /// private, so only this page uses it.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
