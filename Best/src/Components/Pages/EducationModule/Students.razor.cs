/*
 * A Blazor entry page for student records. It renders the student form, the list grid's columns
 * and, for a saved student, read-only panels of his contacts, siblings and yearly rows, and it
 * fills in the query, search, copy, fingerprint, validation and save hooks of the EduEntryPage
 * base. OnLoadedAsync reads the year, class and section lookups once into fields, and the form's
 * choices, ClassPicked, YearClass and the section checks all filter those fields in memory.
 * OnEntityLoaded starts ShowYearsAsync without awaiting it, and yearsOf records whose rows the
 * panels hold, so they stay hidden until the rows match the student on the form. Saving runs
 * through ValidateBeforeSaveAsync, which tidies and checks the fields, PrepareForSave, which
 * strips navigation properties, and AfterSavedAsync, which re-reads the row to sync its year
 * record.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Students - the heart of the school module. A student is admitted once and
/// carries his class, section, roll number, guardian and fees from then on.
/// One student is one row: his class, section and roll live on him for the
/// year in progress.
/// <para>
/// Every year he is in also has a StudentYear row, shown under Years on the
/// form next to his parents and siblings; the row is brought up to date after
/// every save.
/// </para>
/// <para>
/// Choosing a class clears a section that does not belong to it, and the
/// section lookup only offers the chosen class's sections.
/// </para>
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/students")]
[Students.NoPrerenderMode]
public class Students : EduEntryPage<Student>
{
    /// <summary>
    /// Every academic year (newest first), class and section - the sources of
    /// the form's lookups and of the Years panel's labels.
    /// </summary>
    private List<AcademicYear> academicYears = [];
    /// <summary>
    /// Ordered by Level and then Code, so the class lookup lists classes in that order.
    /// ClassChoices filters this list and never re-queries it.
    /// </summary>
    private List<SchoolClass> classes = [];
    /// <summary>
    /// Holds the sections of every class, ordered by SortOrder and then Name. SectionChoices,
    /// ClassPicked, YearClass and the save-time section check all search this one list rather than
    /// reading the database again.
    /// </summary>
    private List<Section> sections = [];

    /// <summary>The yearly rows of the viewed student - the Years panel.</summary>
    private List<StudentYear> years = [];

    /// <summary>
    /// The student's own contacts - the links to the parent screen in the
    /// Parents panel.
    /// </summary>
    private List<StudentContact> contacts = [];

    /// <summary>
    /// His siblings - the other students who share one of his contacts.
    /// Read-only, and absent on a new form: a student without an id has no
    /// contacts yet.
    /// </summary>
    private List<Student> siblings = [];

    /// <summary>
    /// The student whose year rows are loaded - the panels show only while he is
    /// the one on the form.
    /// </summary>
    private int yearsOf;
    /// <summary>
    /// The Id of the year AcademicRules.CurrentYearAsync reports, or 0 when it reports none.
    /// CreateNew and OnLoadedAsync use it as the default year of a new student.
    /// </summary>
    private int currentYearId;

    /// <summary>
    /// Each pair names a Student property and the CSS selector of the input that edits it. Every
    /// selector is '#' plus an InputId set in the form below; for example, '#studentNameInput' is
    /// the Name box and '#studentConcessionInput' is the concession spin edit. If an InputId is
    /// renamed, its selector here has to change with it. The array is passed to EntryScreen as its
    /// ValidatedFields parameter.
    /// </summary>
    private static readonly (string Label, string Selector)[] ValidatedFields =
    [
        ("Name", "#studentNameInput"),
        ("Phone", "#studentPhoneInput"),
        ("Email", "#studentEmailInput"),
        ("AcademicYearId", "#studentYearInput"),
        ("ClassId", "#studentClassInput"),
        ("GuardianName", "#studentGuardianNameInput"),
        ("GuardianPhone", "#studentGuardianPhoneInput"),
        ("ConcessionPercent", "#studentConcessionInput")
    ];

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. The integer passed with each frame is its
    /// sequence number, a fixed literal that Blazor's diff uses to match frames between renders. A
    /// new frame needs a number of its own, and numbers are not reused when lines move. Nested
    /// lambdas render the form, the panels and the grid columns as RenderFragments handed to
    /// EntryScreen.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Disabled comes from the base page. When it is set, only NotFoundContent renders, and the
        // early return skips the form and grid completely.
        if (Disabled)
        {
            __builder.OpenComponent<NotFoundContent>(0);
            __builder.CloseComponent();
            return;
        }

        // EntryScreen receives this page as its Page parameter along with the fragments below, so
        // the shared screen can call back into the overrides further down.
        __builder.OpenComponent<EntryScreen>(1);
        __builder.AddComponentParameter(2, "Title", "Students");
        __builder.AddComponentParameter(3, "Page", this);
        __builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // The Fields fragment holds the whole form layout and, for a saved student whose rows have
        // loaded, the Parents and Years panels under it.
        __builder.AddAttribute(5, "Fields", (RenderFragment)(__builder3 =>
        {
            __builder3.OpenComponent<DxFormLayout>(6);
            __builder3.AddComponentParameter(7, "CssClass", "w-100 floating-form");
            __builder3.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
            __builder3.AddAttribute(9, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.OpenComponent<DxFormLayoutGroup>(10);
                __builder4.AddComponentParameter(11, "Caption", "Student");
                __builder4.AddComponentParameter(12, "ColSpanMd", 12);
                __builder4.AddAttribute(13, "ChildContent", (RenderFragment)(__builder5 =>
                {
                    __builder5.OpenComponent<DxFormLayoutItem>(14);
                    __builder5.AddComponentParameter(15, "Caption", "Admission No");
                    __builder5.AddComponentParameter(16, "ColSpanMd", 2);
                    __builder5.AddAttribute(17, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(18);
                            // SerialInputId comes from the base rather than being a literal like
                            // the other inputs, and this box has no pair in ValidatedFields.
                            __builder6.AddComponentParameter(19, "InputId", SerialInputId);
                            __builder6.AddComponentParameter(20, "NullText", "#auto on save");
                            __builder6.AddComponentParameter(21, "Text", Entity.SerialNumber);
                            // Each editor is bound the same way: the current value goes in, the
                            // changed callback writes it back to Entity, and the third argument of
                            // CreateInferred only fixes the callback's value type. The callback
                            // targets this page, so the page re-renders after the edit.
                            __builder6.AddComponentParameter(22, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.SerialNumber = __value, Entity.SerialNumber));
                            // The expression identifies Entity.SerialNumber as a field, which
                            // Blazor's EditContext uses to tie the editor to that field's
                            // validation state.
                            __builder6.AddComponentParameter(23, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(24, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(25);
                    __builder5.AddComponentParameter(26, "Caption", "Name");
                    __builder5.AddComponentParameter(27, "ColSpanMd", 4);
                    __builder5.AddAttribute(28, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(29);
                            __builder6.AddComponentParameter(30, "InputId", "studentNameInput");
                            __builder6.AddComponentParameter(31, "CssClass", "required-field");
                            __builder6.AddComponentParameter(32, "NullText", "#the student's full name");
                            __builder6.AddComponentParameter(33, "Text", Entity.Name);
                            __builder6.AddComponentParameter(34, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.Name = __value, Entity.Name));
                            __builder6.AddComponentParameter(35, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(36, "\r\n                        ");
                            // Shows messages from the form's EditContext for Entity.Name. Only
                            // Name, Phone, Email, academic year, class, guardian name, guardian
                            // phone and concession have such a message slot, which is the same set
                            // of fields listed in ValidatedFields.
                            __builder6.OpenComponent<ValidationMessage<string>>(37);
                            __builder6.AddComponentParameter(38, "For", (Expression<Func<string>>)(() => Entity.Name));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(39, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(40);
                    __builder5.AddComponentParameter(41, "Caption", "Date of birth");
                    __builder5.AddComponentParameter(42, "ColSpanMd", 2);
                    __builder5.AddAttribute(43, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<AppDateEdit<DateTime?>>(44);
                            __builder6.AddComponentParameter(45, "InputId", "studentBirthInput");
                            __builder6.AddComponentParameter(46, "RequireTimeSection", false);
                            // With MaxDate set to Today, the picker cannot choose a future birth
                            // date. ValidateBeforeSaveAsync separately requires the birth date to
                            // come before the admission date.
                            __builder6.AddComponentParameter(47, "MaxDate", Today);
                            __builder6.AddComponentParameter(48, "Date", Entity.DateOfBirth);
                            __builder6.AddComponentParameter(49, "DateChanged", EventCallback.Factory.CreateInferred<DateTime?>(this, __value => Entity.DateOfBirth = __value, Entity.DateOfBirth));
                            __builder6.AddComponentParameter(50, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.DateOfBirth));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(51, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(52);
                    __builder5.AddComponentParameter(53, "Caption", "Gender");
                    __builder5.AddComponentParameter(54, "ColSpanMd", 2);
                    __builder5.AddAttribute(55, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            // The picker is typed by the enum. ValidateBeforeSaveAsync rejects a
                            // save whose Gender is not a defined value of it.
                            __builder6.OpenComponent<EnumComboBox<Gender>>(56);
                            __builder6.AddComponentParameter(57, "InputId", "studentGenderInput");
                            __builder6.AddComponentParameter(58, "CssClass", "required-field");
                            __builder6.AddComponentParameter(59, "NullText", "#pick one");
                            __builder6.AddComponentParameter(60, "Value", Entity.Gender);
                            __builder6.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.CreateInferred<Gender>(this, __value => Entity.Gender = __value, Entity.Gender));
                            __builder6.AddComponentParameter(62, "ValueExpression", (Expression<Func<Gender>>)(() => Entity.Gender));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(63, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(64);
                    __builder5.AddComponentParameter(65, "Caption", "Blood group");
                    __builder5.AddComponentParameter(66, "ColSpanMd", 2);
                    __builder5.AddAttribute(67, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(68);
                            __builder6.AddComponentParameter(69, "InputId", "studentBloodInput");
                            __builder6.AddComponentParameter(70, "NullText", "#e.g. O+");
                            __builder6.AddComponentParameter(71, "Text", Entity.BloodGroup);
                            __builder6.AddComponentParameter(72, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.BloodGroup = __value, Entity.BloodGroup));
                            __builder6.AddComponentParameter(73, "TextExpression", (Expression<Func<string>>)(() => Entity.BloodGroup));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(74, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(75);
                    __builder5.AddComponentParameter(76, "Caption", "Phone");
                    __builder5.AddComponentParameter(77, "ColSpanMd", 3);
                    __builder5.AddAttribute(78, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(79);
                            __builder6.AddComponentParameter(80, "InputId", "studentPhoneInput");
                            __builder6.AddComponentParameter(81, "NullText", "#optional");
                            __builder6.AddComponentParameter(82, "Text", Entity.Phone);
                            __builder6.AddComponentParameter(83, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.Phone = __value, Entity.Phone));
                            __builder6.AddComponentParameter(84, "TextExpression", (Expression<Func<string>>)(() => Entity.Phone));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(85, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<string>>(86);
                            __builder6.AddComponentParameter(87, "For", (Expression<Func<string>>)(() => Entity.Phone));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(88, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(89);
                    __builder5.AddComponentParameter(90, "Caption", "Email");
                    __builder5.AddComponentParameter(91, "ColSpanMd", 4);
                    __builder5.AddAttribute(92, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(93);
                            __builder6.AddComponentParameter(94, "InputId", "studentEmailInput");
                            __builder6.AddComponentParameter(95, "NullText", "#optional");
                            __builder6.AddComponentParameter(96, "Text", Entity.Email);
                            __builder6.AddComponentParameter(97, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.Email = __value, Entity.Email));
                            __builder6.AddComponentParameter(98, "TextExpression", (Expression<Func<string>>)(() => Entity.Email));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(99, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<string>>(100);
                            __builder6.AddComponentParameter(101, "For", (Expression<Func<string>>)(() => Entity.Email));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(102, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(103);
                    __builder5.AddComponentParameter(104, "Caption", "Nationality");
                    __builder5.AddComponentParameter(105, "ColSpanMd", 2);
                    __builder5.AddAttribute(106, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(107);
                            __builder6.AddComponentParameter(108, "InputId", "studentNationalityInput");
                            __builder6.AddComponentParameter(109, "NullText", "#optional");
                            __builder6.AddComponentParameter(110, "Text", Entity.Nationality);
                            __builder6.AddComponentParameter(111, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.Nationality = __value, Entity.Nationality));
                            __builder6.AddComponentParameter(112, "TextExpression", (Expression<Func<string>>)(() => Entity.Nationality));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(113, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(114);
                    __builder5.AddComponentParameter(115, "Caption", "City");
                    __builder5.AddComponentParameter(116, "ColSpanMd", 3);
                    __builder5.AddAttribute(117, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(118);
                            __builder6.AddComponentParameter(119, "InputId", "studentCityInput");
                            __builder6.AddComponentParameter(120, "NullText", "#optional");
                            __builder6.AddComponentParameter(121, "Text", Entity.City);
                            __builder6.AddComponentParameter(122, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.City = __value, Entity.City));
                            __builder6.AddComponentParameter(123, "TextExpression", (Expression<Func<string>>)(() => Entity.City));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(124, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(125);
                    __builder5.AddComponentParameter(126, "Caption", "Address");
                    __builder5.AddComponentParameter(127, "ColSpanMd", 12);
                    __builder5.AddAttribute(128, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(129);
                            __builder6.AddComponentParameter(130, "InputId", "studentAddressInput");
                            __builder6.AddComponentParameter(131, "NullText", "#door number, street, area - optional");
                            __builder6.AddComponentParameter(132, "Text", Entity.Address);
                            __builder6.AddComponentParameter(133, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.Address = __value, Entity.Address));
                            __builder6.AddComponentParameter(134, "TextExpression", (Expression<Func<string>>)(() => Entity.Address));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();

                __builder4.AddMarkupContent(135, "\r\n\r\n                ");
                __builder4.OpenComponent<DxFormLayoutGroup>(136);
                __builder4.AddComponentParameter(137, "Caption", "Class");
                __builder4.AddComponentParameter(138, "ColSpanMd", 12);
                __builder4.AddAttribute(139, "ChildContent", (RenderFragment)(__builder5 =>
                {
                    __builder5.OpenComponent<DxFormLayoutItem>(140);
                    __builder5.AddComponentParameter(141, "Caption", "Academic year");
                    __builder5.AddComponentParameter(142, "ColSpanMd", 2);
                    __builder5.AddAttribute(143, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<LookupComboBox<AcademicYear>>(144);
                            // YearChoices and ClassChoices keep inactive rows out of the lists but
                            // keep the value already on the student. Without that, the combo would
                            // have no item to show for a student in an inactive year or class.
                            __builder6.AddComponentParameter(145, "Data", YearChoices);
                            __builder6.AddComponentParameter(146, "InputId", "studentYearInput");
                            __builder6.AddComponentParameter(147, "NullText", "#pick the year");
                            __builder6.AddComponentParameter(148, "ItemLabel", "academic year");
                            __builder6.AddComponentParameter(149, "Value", Entity.AcademicYearId);
                            __builder6.AddComponentParameter(150, "ValueChanged", EventCallback.Factory.CreateInferred<int>(this, __value => Entity.AcademicYearId = __value, Entity.AcademicYearId));
                            __builder6.AddComponentParameter(151, "ValueExpression", (Expression<Func<int>>)(() => Entity.AcademicYearId));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(152, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<int>>(153);
                            __builder6.AddComponentParameter(154, "For", (Expression<Func<int>>)(() => Entity.AcademicYearId));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(155, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(156);
                    __builder5.AddComponentParameter(157, "Caption", "Class");
                    __builder5.AddComponentParameter(158, "ColSpanMd", 4);
                    __builder5.AddAttribute(159, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<LookupComboBox<SchoolClass>>(160);
                            __builder6.AddComponentParameter(161, "Data", ClassChoices);
                            __builder6.AddComponentParameter(162, "InputId", "studentClassInput");
                            __builder6.AddComponentParameter(163, "NullText", "#pick the class");
                            __builder6.AddComponentParameter(164, "ItemLabel", "class");
                            __builder6.AddComponentParameter(165, "Value", Entity.ClassId);
                            // The lambda assigns ClassId before it calls ClassPicked, because
                            // ClassPicked tests the section against Entity.ClassId. Reversing the
                            // two lines would test the old class.
                            __builder6.AddComponentParameter(166, "ValueChanged", EventCallback.Factory.CreateInferred<int>(this, __value =>
                            {
                                Entity.ClassId = __value;
                                ClassPicked();
                            }, Entity.ClassId));
                            __builder6.AddComponentParameter(167, "ValueExpression", (Expression<Func<int>>)(() => Entity.ClassId));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(168, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<int>>(169);
                            __builder6.AddComponentParameter(170, "For", (Expression<Func<int>>)(() => Entity.ClassId));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(171, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(172);
                    __builder5.AddComponentParameter(173, "Caption", "Section");
                    __builder5.AddComponentParameter(174, "ColSpanMd", 2);
                    __builder5.AddAttribute(175, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            // A plain DevExpress combo, not LookupComboBox, with an int? value, so
                            // SectionId can be null. Sections are matched on Name and stored by
                            // Id.
                            __builder6.OpenComponent<DxComboBox<Section, int?>>(176);
                            __builder6.AddComponentParameter(177, "Data", SectionChoices);
                            __builder6.AddComponentParameter(178, "TextFieldName", "Name");
                            __builder6.AddComponentParameter(179, "ValueFieldName", "Id");
                            __builder6.AddComponentParameter(180, "InputId", "studentSectionInput");
                            // Before a class is chosen, the placeholder text changes to prompt for
                            // the class first.
                            __builder6.AddComponentParameter(181, "NullText", Entity.ClassId > 0 ? "#optional" : "#pick the class first");
                            __builder6.AddComponentParameter(182, "SearchMode", ListSearchMode.AutoSearch);
                            __builder6.AddComponentParameter(183, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
                            __builder6.AddComponentParameter(184, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
                            // The clear button lets the user set SectionId back to null; a student
                            // may have no section.
                            __builder6.AddComponentParameter(185, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                            __builder6.AddComponentParameter(186, "Value", Entity.SectionId);
                            __builder6.AddComponentParameter(187, "ValueChanged", EventCallback.Factory.CreateInferred<int?>(this, __value => Entity.SectionId = __value, Entity.SectionId));
                            __builder6.AddComponentParameter(188, "ValueExpression", (Expression<Func<int?>>)(() => Entity.SectionId));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(189, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(190);
                    __builder5.AddComponentParameter(191, "Caption", "Roll number");
                    __builder5.AddComponentParameter(192, "ColSpanMd", 2);
                    __builder5.AddAttribute(193, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(194);
                            __builder6.AddComponentParameter(195, "InputId", "studentRollInput");
                            __builder6.AddComponentParameter(196, "NullText", "#optional");
                            __builder6.AddComponentParameter(197, "Text", Entity.RollNumber);
                            __builder6.AddComponentParameter(198, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.RollNumber = __value, Entity.RollNumber));
                            __builder6.AddComponentParameter(199, "TextExpression", (Expression<Func<string>>)(() => Entity.RollNumber));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(200, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(201);
                    __builder5.AddComponentParameter(202, "Caption", "Admission date");
                    __builder5.AddComponentParameter(203, "ColSpanMd", 2);
                    __builder5.AddAttribute(204, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<AppDateEdit<DateTime>>(205);
                            __builder6.AddComponentParameter(206, "InputId", "studentAdmissionDateInput");
                            // Unlike the birth and left dates, this editor asks for a time
                            // section. ValidateBeforeSaveAsync and Fingerprint both reduce
                            // AdmissionDate to its date, so the time part never reaches a saved
                            // comparison.
                            __builder6.AddComponentParameter(207, "RequireTimeSection", true);
                            __builder6.AddComponentParameter(208, "Date", Entity.AdmissionDate);
                            __builder6.AddComponentParameter(209, "DateChanged", EventCallback.Factory.CreateInferred<DateTime>(this, __value => Entity.AdmissionDate = __value, Entity.AdmissionDate));
                            __builder6.AddComponentParameter(210, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.AdmissionDate));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();

                __builder4.AddMarkupContent(211, "\r\n\r\n                ");
                __builder4.OpenComponent<DxFormLayoutGroup>(212);
                __builder4.AddComponentParameter(213, "Caption", "Guardian");
                __builder4.AddComponentParameter(214, "ColSpanMd", 12);
                __builder4.AddAttribute(215, "ChildContent", (RenderFragment)(__builder5 =>
                {
                    __builder5.OpenComponent<DxFormLayoutItem>(216);
                    __builder5.AddComponentParameter(217, "Caption", "Father's name");
                    __builder5.AddComponentParameter(218, "ColSpanMd", 6);
                    __builder5.AddAttribute(219, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(220);
                            __builder6.AddComponentParameter(221, "InputId", "studentFatherInput");
                            __builder6.AddComponentParameter(222, "NullText", "#optional");
                            __builder6.AddComponentParameter(223, "Text", Entity.FatherName);
                            __builder6.AddComponentParameter(224, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.FatherName = __value, Entity.FatherName));
                            __builder6.AddComponentParameter(225, "TextExpression", (Expression<Func<string>>)(() => Entity.FatherName));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(226, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(227);
                    __builder5.AddComponentParameter(228, "Caption", "Mother's name");
                    __builder5.AddComponentParameter(229, "ColSpanMd", 6);
                    __builder5.AddAttribute(230, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(231);
                            __builder6.AddComponentParameter(232, "InputId", "studentMotherInput");
                            __builder6.AddComponentParameter(233, "NullText", "#optional");
                            __builder6.AddComponentParameter(234, "Text", Entity.MotherName);
                            __builder6.AddComponentParameter(235, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.MotherName = __value, Entity.MotherName));
                            __builder6.AddComponentParameter(236, "TextExpression", (Expression<Func<string>>)(() => Entity.MotherName));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(237, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(238);
                    __builder5.AddComponentParameter(239, "Caption", "Guardian name");
                    __builder5.AddComponentParameter(240, "ColSpanMd", 6);
                    __builder5.AddAttribute(241, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(242);
                            __builder6.AddComponentParameter(243, "InputId", "studentGuardianNameInput");
                            __builder6.AddComponentParameter(244, "CssClass", "required-field");
                            __builder6.AddComponentParameter(245, "NullText", "#whom the institution contacts");
                            __builder6.AddComponentParameter(246, "Text", Entity.GuardianName);
                            __builder6.AddComponentParameter(247, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.GuardianName = __value, Entity.GuardianName));
                            __builder6.AddComponentParameter(248, "TextExpression", (Expression<Func<string>>)(() => Entity.GuardianName));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(249, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<string>>(250);
                            __builder6.AddComponentParameter(251, "For", (Expression<Func<string>>)(() => Entity.GuardianName));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(252, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(253);
                    __builder5.AddComponentParameter(254, "Caption", "Guardian phone");
                    __builder5.AddComponentParameter(255, "ColSpanMd", 3);
                    __builder5.AddAttribute(256, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(257);
                            __builder6.AddComponentParameter(258, "InputId", "studentGuardianPhoneInput");
                            __builder6.AddComponentParameter(259, "CssClass", "required-field");
                            __builder6.AddComponentParameter(260, "NullText", "#the number to call");
                            __builder6.AddComponentParameter(261, "Text", Entity.GuardianPhone);
                            __builder6.AddComponentParameter(262, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.GuardianPhone = __value, Entity.GuardianPhone));
                            __builder6.AddComponentParameter(263, "TextExpression", (Expression<Func<string>>)(() => Entity.GuardianPhone));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(264, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<string>>(265);
                            __builder6.AddComponentParameter(266, "For", (Expression<Func<string>>)(() => Entity.GuardianPhone));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(267, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(268);
                    __builder5.AddComponentParameter(269, "Caption", "Relation");
                    __builder5.AddComponentParameter(270, "ColSpanMd", 3);
                    __builder5.AddAttribute(271, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<EnumComboBox<GuardianRelation>>(272);
                            __builder6.AddComponentParameter(273, "InputId", "studentRelationInput");
                            __builder6.AddComponentParameter(274, "Value", Entity.GuardianRelation);
                            __builder6.AddComponentParameter(275, "ValueChanged", EventCallback.Factory.CreateInferred<GuardianRelation>(this, __value => Entity.GuardianRelation = __value, Entity.GuardianRelation));
                            __builder6.AddComponentParameter(276, "ValueExpression", (Expression<Func<GuardianRelation>>)(() => Entity.GuardianRelation));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();

                __builder4.AddMarkupContent(277, "\r\n\r\n                ");
                __builder4.OpenComponent<DxFormLayoutGroup>(278);
                __builder4.AddComponentParameter(279, "Caption", "Fees");
                __builder4.AddComponentParameter(280, "ColSpanMd", 12);
                __builder4.AddAttribute(281, "ChildContent", (RenderFragment)(__builder5 =>
                {
                    __builder5.OpenComponent<DxFormLayoutItem>(282);
                    __builder5.AddComponentParameter(283, "Caption", "Concession %");
                    __builder5.AddComponentParameter(284, "ColSpanMd", 3);
                    __builder5.AddAttribute(285, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            // The spin edit limits the value to between 0 and 100 and shows up to
                            // two decimals. For example, 12.5 displays as 12.5 and 10 displays as
                            // 10.
                            __builder6.OpenComponent<DxSpinEdit<decimal>>(286);
                            __builder6.AddComponentParameter(287, "MinValue", 0m);
                            __builder6.AddComponentParameter(288, "MaxValue", 100m);
                            __builder6.AddComponentParameter(289, "NumberFormat", "0.##");
                            __builder6.AddComponentParameter(290, "ShowSpinButtons", false);
                            __builder6.AddComponentParameter(291, "InputId", "studentConcessionInput");
                            __builder6.AddComponentParameter(292, "CssClass", "amount-field");
                            __builder6.AddComponentParameter(293, "Value", Entity.ConcessionPercent);
                            __builder6.AddComponentParameter(294, "ValueChanged", EventCallback.Factory.CreateInferred<decimal>(this, __value => Entity.ConcessionPercent = __value, Entity.ConcessionPercent));
                            __builder6.AddComponentParameter(295, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.ConcessionPercent));
                            __builder6.CloseComponent();

                            __builder6.AddMarkupContent(296, "\r\n                        ");
                            __builder6.OpenComponent<ValidationMessage<decimal>>(297);
                            __builder6.AddComponentParameter(298, "For", (Expression<Func<decimal>>)(() => Entity.ConcessionPercent));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(299, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(300);
                    __builder5.AddComponentParameter(301, "Caption", "Concession reason");
                    __builder5.AddComponentParameter(302, "ColSpanMd", 9);
                    __builder5.AddAttribute(303, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DxTextBox>(304);
                            __builder6.AddComponentParameter(305, "InputId", "studentConcessionReasonInput");
                            // The reason box gets the required-field style only while the
                            // concession is above 0. This matches the save rule that a positive
                            // concession needs a reason.
                            __builder6.AddComponentParameter(306, "CssClass", Entity.ConcessionPercent > 0 ? "required-field" : null);
                            __builder6.AddComponentParameter(307, "NullText", "#why - needed when a concession is given (it is taken off every fee, not deposits or fines)");
                            __builder6.AddComponentParameter(308, "Text", Entity.ConcessionReason);
                            __builder6.AddComponentParameter(309, "TextChanged", EventCallback.Factory.CreateInferred<string>(this, __value => Entity.ConcessionReason = __value, Entity.ConcessionReason));
                            __builder6.AddComponentParameter(310, "TextExpression", (Expression<Func<string>>)(() => Entity.ConcessionReason));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();

                __builder4.AddMarkupContent(311, "\r\n\r\n                ");
                __builder4.OpenComponent<DxFormLayoutGroup>(312);
                __builder4.AddComponentParameter(313, "Caption", "Status");
                __builder4.AddComponentParameter(314, "ColSpanMd", 12);
                __builder4.AddAttribute(315, "ChildContent", (RenderFragment)(__builder5 =>
                {
                    __builder5.OpenComponent<DxFormLayoutItem>(316);
                    __builder5.AddComponentParameter(317, "Caption", "Status");
                    __builder5.AddComponentParameter(318, "ColSpanMd", 3);
                    __builder5.AddAttribute(319, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<EnumComboBox<StudentStatus>>(320);
                            __builder6.AddComponentParameter(321, "InputId", "studentStatusInput");
                            __builder6.AddComponentParameter(322, "Value", Entity.Status);
                            __builder6.AddComponentParameter(323, "ValueChanged", EventCallback.Factory.CreateInferred<StudentStatus>(this, __value => Entity.Status = __value, Entity.Status));
                            __builder6.AddComponentParameter(324, "ValueExpression", (Expression<Func<StudentStatus>>)(() => Entity.Status));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(325, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(326);
                    __builder5.AddComponentParameter(327, "Caption", "Left on");
                    __builder5.AddComponentParameter(328, "ColSpanMd", 3);
                    __builder5.AddAttribute(329, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<AppDateEdit<DateTime?>>(330);
                            __builder6.AddComponentParameter(331, "InputId", "studentLeftDateInput");
                            __builder6.AddComponentParameter(332, "RequireTimeSection", false);
                            __builder6.AddComponentParameter(333, "NullText", "#the day they left");
                            __builder6.AddComponentParameter(334, "Date", Entity.LeftDate);
                            __builder6.AddComponentParameter(335, "DateChanged", EventCallback.Factory.CreateInferred<DateTime?>(this, __value => Entity.LeftDate = __value, Entity.LeftDate));
                            __builder6.AddComponentParameter(336, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.LeftDate));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();

                    __builder5.AddMarkupContent(337, "\r\n                    ");
                    __builder5.OpenComponent<DxFormLayoutItem>(338);
                    __builder5.AddComponentParameter(339, "ColSpanMd", 6);
                    __builder5.AddAttribute(340, "ChildContent", (RenderFragment<object>)(__context =>
                        (RenderFragment)(__builder6 =>
                        {
                            // IsActive is a separate flag from Status; nothing in this page sets
                            // one from the other.
                            __builder6.OpenComponent<DxCheckBox<bool>>(341);
                            __builder6.AddComponentParameter(342, "LabelPosition", LabelPosition.Left);
                            __builder6.AddComponentParameter(343, "Checked", Entity.IsActive);
                            __builder6.AddComponentParameter(344, "CheckedChanged", EventCallback.Factory.CreateInferred<bool>(this, __value => Entity.IsActive = __value, Entity.IsActive));
                            __builder6.AddComponentParameter(345, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                            __builder6.AddComponentParameter(346, "ChildContent", (RenderFragment)(__builder7 =>
                                __builder7.AddContent(347, "Active")));
                            __builder6.CloseComponent();
                        })));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();

            // The student's parents and years, once his own rows are loaded - a
            // new student has neither yet.
            if (Entity.Id > 0 && yearsOf == Entity.Id)
            {
                // The panel is inside the if above, so it renders only for a saved student whose
                // rows LoadYearsAsync has stored under yearsOf. After a switch to another student,
                // the old rows are not shown under the new name.
                __builder3.OpenElement(348, "div");
                __builder3.AddAttribute(349, "class", "mt-2");
                __builder3.AddAttribute(350, "id", "studentParents");
                __builder3.AddMarkupContent(351, "<strong>Parents</strong>");

                // With no contacts, the panel shows a pointer to the parents screen instead of an
                // empty list.
                if (contacts.Count == 0)
                {
                    __builder3.AddMarkupContent(352, "<span class=\"text-muted ms-2\">None on record - add them under <a href=\"/education/parents\">Parents</a>.</span>");
                }
                else
                {
                    foreach (var contact in contacts)
                    {
                        __builder3.OpenElement(353, "div");
                        __builder3.AddAttribute(354, "class", "d-flex align-items-center gap-2 flex-wrap mt-1");

                        __builder3.OpenElement(355, "a");
                        // Each contact links to the parents screen with its Serial in the open
                        // query parameter.
                        __builder3.AddAttribute(356, "href", $"/education/parents?open={contact.Serial}");
                        __builder3.AddAttribute(357, "title", "Open the parent");
                        __builder3.AddContent(358, contact.Serial);
                        __builder3.AddContent(359, " - ");
                        __builder3.AddContent(360, contact.Name);
                        __builder3.CloseElement();

                        __builder3.AddMarkupContent(361, "\r\n                                ");
                        __builder3.OpenElement(362, "span");
                        __builder3.AddAttribute(363, "class", "text-muted");
                        // The relation is shown with the label from EnumOption, the same helper
                        // the grid and export use for enum text.
                        __builder3.AddContent(364, EnumOption<GuardianRelation>.Label(contact.Relation));
                        __builder3.AddContent(365, ", ");
                        __builder3.AddContent(366, contact.Phone);
                        __builder3.CloseElement();

                        // Only contacts flagged IsPrimary get the Primary contact badge.
                        if (contact.IsPrimary)
                        {
                            __builder3.OpenComponent<StatusBadge>(367);
                            __builder3.AddComponentParameter(368, "Tone", BadgeTone.Info);
                            __builder3.AddComponentParameter(369, "Text", "Primary contact");
                            __builder3.CloseComponent();
                        }

                        __builder3.CloseElement();
                    }
                }

                // Siblings travel with the parents: one parent often owns both.
                foreach (var sibling in siblings)
                {
                    // The sibling lines render inside the Parents block, after the contacts, and
                    // have no link.
                    __builder3.OpenElement(370, "div");
                    __builder3.AddAttribute(371, "class", "small text-muted mt-1 student-sibling");
                    __builder3.AddContent(372, "Sibling of ");
                    __builder3.AddContent(373, sibling.SerialNumber);
                    __builder3.AddContent(374, " - ");
                    __builder3.AddContent(375, sibling.Name);
                    __builder3.CloseElement();
                }

                __builder3.CloseElement();

                // The Years block shows the same yearsOf-checked data as the Parents block above
                // it.
                __builder3.OpenElement(376, "div");
                __builder3.AddAttribute(377, "class", "mt-2");
                __builder3.AddAttribute(378, "id", "studentYears");
                __builder3.AddMarkupContent(379, "<strong>Years</strong>");

                // An empty list shows an EmptyState whose text says the year row is written when
                // the student is saved.
                if (years.Count == 0)
                {
                    __builder3.OpenComponent<EmptyState>(380);
                    __builder3.AddComponentParameter(381, "Text", "No year on record yet - it is written when the student is saved.");
                    __builder3.CloseComponent();
                }
                else
                {
                    foreach (var record in years)
                    {
                        __builder3.OpenElement(382, "div");
                        __builder3.AddAttribute(383, "class", "d-flex align-items-center gap-2 flex-wrap mt-1");

                        __builder3.OpenComponent<StatusBadge>(384);
                        __builder3.AddComponentParameter(385, "Tone", BadgeTone.Muted);
                        // AcademicYear is included by LoadYearsAsync. If a row still has no year,
                        // the badge shows a dash instead of failing.
                        __builder3.AddComponentParameter(386, "Text", record.AcademicYear?.Name ?? "-");
                        __builder3.CloseComponent();

                        __builder3.AddMarkupContent(387, "\r\n                                ");
                        __builder3.OpenElement(388, "span");
                        // YearClass builds the class, section and roll text for the row.
                        __builder3.AddContent(389, YearClass(record));
                        __builder3.CloseElement();

                        __builder3.AddMarkupContent(390, "\r\n                                ");
                        __builder3.OpenComponent<StatusBadge>(391);
                        // ResultTone picks the badge colour and EnumOption gives the text, so a
                        // row's result shows as a coloured word.
                        __builder3.AddComponentParameter(392, "Tone", ResultTone(record.Result));
                        __builder3.AddComponentParameter(393, "Text", EnumOption<YearResult>.Label(record.Result));
                        __builder3.CloseComponent();

                        __builder3.CloseElement();
                    }
                }

                __builder3.CloseElement();
            }
        }));
        // The grid's columns. The Class.Name and Section.Name field paths read navigation
        // properties that Query includes, so removing those Include calls would leave those two
        // columns empty.
        __builder.AddAttribute(394, "Columns", (RenderFragment)(__builder3 =>
        {
            __builder3.OpenComponent<DxGridDataColumn>(395);
            __builder3.AddComponentParameter(396, "VisibleIndex", 0);
            __builder3.AddComponentParameter(397, "FieldName", "SerialNumber");
            __builder3.AddComponentParameter(398, "Caption", "Admission No");
            __builder3.AddComponentParameter(399, "Width", "125px");
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(400, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(401);
            __builder3.AddComponentParameter(402, "VisibleIndex", 1);
            __builder3.AddComponentParameter(403, "FieldName", "Name");
            __builder3.AddComponentParameter(404, "MinWidth", 180);
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(405, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(406);
            __builder3.AddComponentParameter(407, "VisibleIndex", 2);
            // The path into the related class; it works because Query includes Class.
            __builder3.AddComponentParameter(408, "FieldName", "Class.Name");
            __builder3.AddComponentParameter(409, "Caption", "Class");
            __builder3.AddComponentParameter(410, "MinWidth", 140);
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(411, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(412);
            __builder3.AddComponentParameter(413, "VisibleIndex", 3);
            __builder3.AddComponentParameter(414, "FieldName", "Section.Name");
            __builder3.AddComponentParameter(415, "Caption", "Section");
            __builder3.AddComponentParameter(416, "Width", "90px");
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(417, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(418);
            __builder3.AddComponentParameter(419, "VisibleIndex", 4);
            __builder3.AddComponentParameter(420, "FieldName", "RollNumber");
            __builder3.AddComponentParameter(421, "Caption", "Roll");
            __builder3.AddComponentParameter(422, "Width", "90px");
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(423, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(424);
            __builder3.AddComponentParameter(425, "VisibleIndex", 5);
            __builder3.AddComponentParameter(426, "FieldName", "GuardianName");
            __builder3.AddComponentParameter(427, "Caption", "Guardian");
            __builder3.AddComponentParameter(428, "MinWidth", 150);
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(429, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(430);
            __builder3.AddComponentParameter(431, "VisibleIndex", 6);
            __builder3.AddComponentParameter(432, "FieldName", "GuardianPhone");
            __builder3.AddComponentParameter(433, "Caption", "Guardian phone");
            __builder3.AddComponentParameter(434, "Width", "140px");
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(435, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(436);
            __builder3.AddComponentParameter(437, "VisibleIndex", 7);
            __builder3.AddComponentParameter(438, "Caption", "Status");
            __builder3.AddComponentParameter(439, "Width", "125px");
            // This column and the Concession column draw their cells from templates and have no
            // FieldName, and sorting is turned off on both.
            __builder3.AddComponentParameter(440, "AllowSort", false);
            __builder3.AddAttribute(441, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(__context =>
                (RenderFragment)(__builder4 =>
                {
                    // The grid's DataItem is a Student here because the page is an EduEntryPage of
                    // Student.
                    var student = (Student)__context.DataItem;
                    __builder4.OpenComponent<StatusBadge>(442);
                    __builder4.AddComponentParameter(443, "Tone", StatusTone(student.Status));
                    __builder4.AddComponentParameter(444, "Text", EnumOption<StudentStatus>.Label(student.Status));
                    __builder4.CloseComponent();
                })));
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(445, "\r\n            ");
            __builder3.OpenComponent<DxGridDataColumn>(446);
            __builder3.AddComponentParameter(447, "VisibleIndex", 8);
            __builder3.AddComponentParameter(448, "Caption", "Concession");
            __builder3.AddComponentParameter(449, "Width", "110px");
            __builder3.AddComponentParameter(450, "AllowSort", false);
            __builder3.AddAttribute(451, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(__context =>
                (RenderFragment)(__builder4 =>
                {
                    // ConcessionText gives, for example, 12.5% for a 12.50 concession and an empty
                    // cell for 0.
                    __builder4.AddContent(452, ConcessionText((Student)__context.DataItem));
                })));
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(453, "\r\n            ");
            // ActiveColumn and AuditColumns are shared column sets dropped in after the student
            // columns.
            __builder3.OpenComponent<ActiveColumn>(454);
            __builder3.CloseComponent();

            __builder3.AddMarkupContent(455, "\r\n            ");
            __builder3.OpenComponent<AuditColumns>(456);
            __builder3.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The year lookup's items: every active year, plus the one the student is
    /// already in - an archived year on a saved student stays displayable.
    /// </summary>
    private IEnumerable<AcademicYear> YearChoices =>
        academicYears.Where(y => y.IsActive || y.Id == Entity.AcademicYearId);

    /// <summary>The class lookup's items: every active class, plus the one the student is already in.</summary>
    private IEnumerable<SchoolClass> ClassChoices =>
        classes.Where(c => c.IsActive || c.Id == Entity.ClassId);

    /// <summary>The sections the section lookup offers - the selected class's own sections.</summary>
    private IEnumerable<Section> SectionChoices => sections.Where(s => s.ClassId == Entity.ClassId);

    // ---- EntryPage contract ---------------------------------------------------------

    protected override string SequenceKey => "EduStudent";
    /// <summary>
    /// A string passed to the base for admission numbers, next to SequenceKey.
    /// </summary>
    protected override string SerialPrefix => "A";
    protected override string EntityLabel => "student";
    protected override string DisplayName(Student entity) => entity.Name;

    /// <summary>
    /// One column for each exported field, in this order. Navigation names use '?.', so a row
    /// loaded without Class or Section exports a blank cell instead of failing. A Gender value
    /// outside the enum exports as blank instead of being passed to the label lookup.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Admission No", e => e.SerialNumber),
        Col("Name", e => e.Name),
        Col("Date of birth", e => e.DateOfBirth),
        Col("Gender", e => Enum.IsDefined(e.Gender) ? EnumOption<Gender>.Label(e.Gender) : null),
        Col("Class", e => e.Class?.Name),
        Col("Section", e => e.Section?.Name),
        Col("Roll", e => e.RollNumber),
        Col("Admission date", e => e.AdmissionDate),
        Col("Phone", e => e.Phone),
        Col("Email", e => e.Email),
        Col("Address", e => e.Address),
        Col("City", e => e.City),
        Col("Blood group", e => e.BloodGroup),
        Col("Nationality", e => e.Nationality),
        Col("Father", e => e.FatherName),
        Col("Mother", e => e.MotherName),
        Col("Guardian", e => e.GuardianName),
        Col("Guardian phone", e => e.GuardianPhone),
        Col("Concession %", e => e.ConcessionPercent),
        Col("Concession reason", e => e.ConcessionReason),
        Col("Status", e => EnumOption<StudentStatus>.Label(e.Status)),
        Col("Left on", e => e.LeftDate),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// The defaults for a fresh form are an admission date of today, the studying status, a father
    /// as guardian, and currentYearId as the year. If currentYearId has not been read yet, the year
    /// is 0, and OnLoadedAsync fills it for an unsaved student.
    /// </summary>
    protected override Student CreateNew() => new()
    {
        AdmissionDate = Today,
        AcademicYearId = currentYearId,
        Status = StudentStatus.Studying,
        GuardianRelation = GuardianRelation.Father
    };

    /// <summary>
    /// Class and Section are included so the grid's Class.Name and Section.Name columns and the
    /// export have data. Newest admissions come first, and among rows with the same admission date
    /// the higher Id comes first, which keeps the order stable.
    /// </summary>
    protected override IQueryable<Student> Query(EducationDbContext context) =>
        context.Students.Include(s => s.Class).Include(s => s.Section)
            .OrderByDescending(s => s.AdmissionDate).ThenByDescending(s => s.Id);

    protected override IQueryable<Student> ApplySearch(IQueryable<Student> query, string text)
    {
        // LikePattern comes from the base. Whatever it builds is matched against admission number,
        // name, roll, guardian name and guardian phone, and a row matching any one of them is
        // kept.
        var pattern = LikePattern(text);
        return query.Where(s => EF.Functions.Like(s.SerialNumber, pattern) ||
                                EF.Functions.Like(s.Name, pattern) ||
                                EF.Functions.Like(s.RollNumber, pattern) ||
                                EF.Functions.Like(s.GuardianName, pattern) ||
                                EF.Functions.Like(s.GuardianPhone, pattern));
    }

    /// <summary>
    /// Copies every scalar field plus the ids and audit fields, so the copy can be edited without
    /// touching the grid's row. Navigation properties such as Class and Section are not set on the
    /// copy.
    /// </summary>
    protected override Student Clone(Student s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Name = s.Name,
        DateOfBirth = s.DateOfBirth,
        Gender = s.Gender,
        Phone = s.Phone,
        Email = s.Email,
        Address = s.Address,
        City = s.City,
        BloodGroup = s.BloodGroup,
        Nationality = s.Nationality,
        RollNumber = s.RollNumber,
        AdmissionDate = s.AdmissionDate,
        ClassId = s.ClassId,
        SectionId = s.SectionId,
        AcademicYearId = s.AcademicYearId,
        FatherName = s.FatherName,
        MotherName = s.MotherName,
        GuardianName = s.GuardianName,
        GuardianPhone = s.GuardianPhone,
        GuardianRelation = s.GuardianRelation,
        ConcessionPercent = s.ConcessionPercent,
        ConcessionReason = s.ConcessionReason,
        Status = s.Status,
        LeftDate = s.LeftDate,
        ApplicationId = s.ApplicationId,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Joins the editable fields into one '|'-separated string. Dates are cut to their day, so a
    /// birth date of 10:30 and one of 00:00 on the same day give the same text. string.Join writes
    /// null values as empty strings. SerialNumber, ApplicationId and the audit fields are not part
    /// of it.
    /// </summary>
    protected override string Fingerprint(Student e) => string.Join("|",
        e.Name, e.DateOfBirth?.Date, e.Gender, e.Phone, e.Email, e.Address, e.City,
        e.BloodGroup, e.Nationality, e.RollNumber, e.AdmissionDate.Date, e.ClassId,
        e.SectionId, e.AcademicYearId, e.FatherName, e.MotherName, e.GuardianName,
        e.GuardianPhone, e.GuardianRelation, e.ConcessionPercent, e.ConcessionReason,
        e.Status, e.LeftDate?.Date, e.IsActive);

    /// <summary>
    /// Reads the three lookups without tracking, because they are only read and filtered in memory.
    /// </summary>
    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Ordered newest StartDate first, so the year lookup opens with the latest year.
        academicYears = await context.AcademicYears.AsNoTracking()
            .OrderByDescending(y => y.StartDate).ToListAsync();
        classes = await context.Classes.AsNoTracking()
            .OrderBy(c => c.Level).ThenBy(c => c.Code).ToListAsync();
        sections = await context.Sections.AsNoTracking()
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Name).ToListAsync();

        // A missing current year gives 0, the same value an unchosen year has.
        var current = await AcademicRules.CurrentYearAsync(context);
        currentYearId = current?.Id ?? 0;
        // Only an unsaved student with no year chosen takes the current year. A saved student
        // keeps the year on his record, even if it is not the current one.
        if (Entity.Id == 0 && Entity.AcademicYearId == 0)
        {
            Entity.AcademicYearId = currentYearId;
        }

        // This fills the panels in the same pass for a saved student. ShowYearsAsync fills them
        // again through OnEntityLoaded.
        if (Entity.Id > 0)
        {
            await LoadYearsAsync(context, Entity.Id);
        }
    }

    /// <summary>
    /// Loads the viewed student's parents, siblings and years without holding up
    /// the form; the task is not awaited here.
    /// </summary>
    protected override void OnEntityLoaded() => _ = ShowYearsAsync();

    /// <summary>
    /// Loads the panel rows for the student on the form, using its own context, and re-renders when
    /// they arrive.
    /// </summary>
    private async Task ShowYearsAsync()
    {
        // Nothing is loaded when the page is disabled or for an unsaved student, who has no rows
        // yet.
        if (Disabled || Entity.Id == 0)
        {
            return;
        }

        // The Id is captured before the first await. If the user opens another student meanwhile,
        // this load still asks for the first one, and the yearsOf check keeps its rows off the new
        // form.
        var studentId = Entity.Id;
        // This context belongs to this method alone; it is disposed when the method returns.
        await using var context = await DbFactory.CreateDbContextAsync();
        try
        {
            await LoadYearsAsync(context, studentId);
        }
        catch (Exception ex)
        {
            // On failure, the panels keep whatever they held before, because LoadYearsAsync
            // assigns nothing until all of its reads succeed. The message is shown and no
            // re-render is requested.
            ShowError("The student's years could not be read: " + ex.Message);
            return;
        }

        // Because the task is not awaited by the base, StateHasChanged is sent through InvokeAsync
        // so it runs on the component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Every year the student has been in, with its class, plus his parents and siblings.</summary>
    private async Task LoadYearsAsync(EducationDbContext context, int studentId)
    {
        // Ordered by year start, newest first, so the Years panel lists the latest year at the
        // top.
        var rows = await context.StudentYears.AsNoTracking()
            .Include(y => y.AcademicYear).Include(y => y.Class)
            .Where(y => y.StudentId == studentId)
            .OrderByDescending(y => y.AcademicYear.StartDate)
            .ToListAsync();

        // ContactsOfAsync returns the student's contacts, which the Parents panel lists.
        var people = await AcademicRules.ContactsOfAsync(context, studentId);

        // Siblings: the same parent rows, the other way round - every student a
        // person of this one is a contact for, except this one. Read-only, like
        // the parents - the parent screen edits them.
        var brothers = await AcademicRules.SiblingsOfAsync(context, studentId);

        // All four fields are set together after the three reads. A read that throws leaves
        // contacts, siblings, years and yearsOf as they were, and setting yearsOf last is what
        // makes the panels show.
        contacts = people;
        siblings = brothers;
        years = rows;
        yearsOf = studentId;
    }

    /// <summary>The class and section a year row put the student into (read-off labels).</summary>
    private string YearClass(StudentYear year)
    {
        // The section name is found in the loaded sections list, not through a navigation
        // property. A SectionId that is not in the list gives no section name.
        var section = year.SectionId is { } sectionId
            ? sections.FirstOrDefault(s => s.Id == sectionId)?.Name
            : null;
        // For example, with class 'Grade 5' and section 'B' the text is 'Grade 5 - B'; with no
        // section it is 'Grade 5'; with no class it is '-', whatever the section.
        var place = year.Class is null
            ? "-"
            : section is null ? year.Class.Name : $"{year.Class.Name} - {section}";
        // A roll of '12' turns 'Grade 5 - B' into 'Grade 5 - B, roll 12'. A blank or whitespace
        // roll adds nothing.
        return string.IsNullOrWhiteSpace(year.RollNumber)
            ? place
            : $"{place}, roll {year.RollNumber}";
    }

    /// <summary>
    /// Choosing a class clears a section that does not belong to it.
    /// </summary>
    private void ClassPicked()
    {
        // For example, section 7 belongs to class 3. Picking class 4 clears SectionId, while
        // picking class 3 again keeps it. A null SectionId is left alone.
        if (Entity.SectionId is { } sectionId &&
            !sections.Any(s => s.Id == sectionId && s.ClassId == Entity.ClassId))
        {
            // Clearing the section here keeps the form from holding a pair that the save-time
            // check below would reject.
            Entity.SectionId = null;
        }
    }

    /// <summary>
    /// Studying shows as Ok, PassedOut as Info, Discontinued as Danger and Transferred as Warn; any
    /// other status shows as Muted.
    /// </summary>
    private static BadgeTone StatusTone(StudentStatus status) => status switch
    {
        StudentStatus.Studying => BadgeTone.Ok,
        StudentStatus.PassedOut => BadgeTone.Info,
        StudentStatus.Discontinued => BadgeTone.Danger,
        StudentStatus.Transferred => BadgeTone.Warn,
        _ => BadgeTone.Muted
    };

    /// <summary>
    /// Promoted shows as Info, Detained and InProgress both as Ok, and Left as Danger; any other
    /// result shows as Muted.
    /// </summary>
    private static BadgeTone ResultTone(YearResult result) => result switch
    {
        YearResult.Promoted => BadgeTone.Info,
        YearResult.Detained or YearResult.InProgress => BadgeTone.Ok,
        YearResult.Left => BadgeTone.Danger,
        _ => BadgeTone.Muted
    };

    /// <summary>The concession as it reads on the grid: a percentage, or nothing.</summary>
    private static string ConcessionText(Student student) =>
        student.ConcessionPercent > 0 ? $"{student.ConcessionPercent:0.##}%" : string.Empty;

    /// <summary>
    /// Turns empty or whitespace text into null and trims the rest: '  ' becomes null and ' O+ '
    /// becomes 'O+'.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Tidies the fields first, then runs the checks in order, showing only the first failure and
    /// returning false. The tidying stays on the form even when a check fails. Checks that need
    /// only memory come before those that open a context, so a form that fails early never touches
    /// the database.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // The three required text fields are trimmed but never set to null; a missing value
        // becomes an empty string.
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        Entity.GuardianName = Entity.GuardianName?.Trim() ?? string.Empty;
        Entity.GuardianPhone = Entity.GuardianPhone?.Trim() ?? string.Empty;
        // The optional fields go through Blank, so whitespace-only entries are stored as null. The
        // concession check below depends on this.
        Entity.Phone = Blank(Entity.Phone);
        Entity.Email = Blank(Entity.Email);
        Entity.Address = Blank(Entity.Address);
        Entity.City = Blank(Entity.City);
        Entity.BloodGroup = Blank(Entity.BloodGroup);
        Entity.Nationality = Blank(Entity.Nationality);
        Entity.FatherName = Blank(Entity.FatherName);
        Entity.MotherName = Blank(Entity.MotherName);
        Entity.RollNumber = Blank(Entity.RollNumber);
        Entity.ConcessionReason = Blank(Entity.ConcessionReason);
        // Cutting the admission date to its day here makes the birth-date and left-date
        // comparisons below compare whole days.
        Entity.AdmissionDate = Entity.AdmissionDate.Date;

        // An undefined value means no gender was picked; the export treats such a value the same
        // way.
        if (!Enum.IsDefined(Entity.Gender))
        {
            ShowError("Pick the gender.");
            return false;
        }

        if (!Enum.IsDefined(Entity.GuardianRelation))
        {
            ShowError("Pick how the guardian is related to the student.");
            return false;
        }

        // The birth date has to be strictly earlier: a birth date on the admission day itself
        // fails.
        if (Entity.DateOfBirth is { } birth && birth.Date >= Entity.AdmissionDate)
        {
            ShowError("The date of birth must be before the admission date.");
            return false;
        }

        // ConcessionReason has already been through Blank, so a reason of only spaces counts as
        // missing here.
        if (Entity.ConcessionPercent > 0 && Entity.ConcessionReason is null)
        {
            ShowError("Type the reason for the fee concession.");
            return false;
        }

        // A student who left or graduated has a date he left on; one who did not
        // has none.
        if (Entity.Status is StudentStatus.Studying or StudentStatus.Discontinued)
        {
            // Students who are studying or discontinued must have no Left on date.
            if (Entity.LeftDate is not null)
            {
                ShowError($"A student who is {EnumOption<StudentStatus>.Label(Entity.Status).ToLowerInvariant()} " +
                          "has no 'Left on' date - clear it, or change the status.");
                return false;
            }
        }
        else
        {
            // Any other status gets a Left on date, today if none was typed, cut to the day. For
            // example, a Transferred student with an empty date saves with today's date.
            Entity.LeftDate = (Entity.LeftDate ?? Today).Date;
            // Both dates are whole days here, so leaving on the admission day itself is accepted.
            if (Entity.LeftDate < Entity.AdmissionDate)
            {
                ShowError("The 'Left on' date cannot be before the admission date.");
                return false;
            }
        }

        // This repeats ClassPicked's rule at save time, so a section that does not belong to the
        // class is rejected however the pair was reached.
        if (Entity.SectionId is { } sectionId &&
            !sections.Any(s => s.Id == sectionId && s.ClassId == Entity.ClassId))
        {
            ShowError("That section does not belong to the class - pick one of the class's sections.");
            return false;
        }

        // One context serves the seat check and the roll check that follow; it is disposed when
        // validation returns.
        await using var context = await DbFactory.CreateDbContextAsync();

        // A studying student needs a free seat in the section.
        if (Entity.Status == StudentStatus.Studying)
        {
            // SectionProblemAsync returns text when the section is not acceptable; the text is
            // shown as it is. Students with any other status skip this check.
            var full = await AcademicRules.SectionProblemAsync(context, Entity.SectionId, Entity.Id);
            if (full is not null)
            {
                ShowError(full);
                return false;
            }
        }

        // The roll check runs only when a roll number is set; a null roll never clashes.
        if (Entity.RollNumber is { } roll)
        {
            // The values are copied into locals so the query captures them as plain values, not as
            // reads from Entity.
            var id = Entity.Id;
            var classId = Entity.ClassId;
            var yearId = Entity.AcademicYearId;
            var section = Entity.SectionId;
            // A clash is another student with the same roll, class, section and year. Excluding
            // the student's own Id keeps a saved student from clashing with himself.
            var clash = await context.Students.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id != id && s.RollNumber == roll &&
                    s.ClassId == classId && s.SectionId == section && s.AcademicYearId == yearId);
            if (clash is not null)
            {
                // The message names the other student by admission number and name so the user can
                // find him.
                ShowError($"Roll number {roll} is already {clash.SerialNumber} - {clash.Name} " +
                          "in that class and section this year.");
                return false;
            }
        }

        // Returning true means every check above passed.
        return true;
    }

    /// <summary>
    /// Runs the base preparation first, then cuts the birth date to its day, the same way
    /// validation cuts the admission date.
    /// </summary>
    protected override void PrepareForSave(Student entity)
    {
        base.PrepareForSave(entity);
        entity.DateOfBirth = entity.DateOfBirth?.Date;

        // A graph handed to SaveChanges is walked and changed - the lookups stay out.
        entity.Class = null;
        // ClassId, SectionId and AcademicYearId stay on the entity, so the links are saved through
        // the foreign keys even with the navigation properties cleared.
        entity.Section = null;
        entity.AcademicYear = null;
        // The Years collection is emptied as well, so year rows are left out of this save;
        // AfterSavedAsync writes them.
        entity.Years = [];
    }

    /// <summary>
    /// Re-reads the saved student by Id in a fresh context, with tracking, and hands that row to
    /// SyncYearRowAsync.
    /// </summary>
    protected override async Task AfterSavedAsync(Student entity, bool wasEditing)
    {
        // Own context for the year row - the save's context is disposed by now.
        await using var context = await DbFactory.CreateDbContextAsync();
        var student = await context.Students.FirstOrDefaultAsync(s => s.Id == entity.Id);
        // If the row cannot be found, the year sync is skipped.
        if (student is not null)
        {
            // The year row mirrors the student - a change of his class or section
            // is taken by the year in progress.
            await AcademicRules.SyncYearRowAsync(context, student);
        }
    }

    /// <summary>Runs the page interactively, without prerendering.</summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The page's render mode is taken from RenderModes.InteractiveNoPrerender; the nested
        /// attribute is how the class-level [Students.NoPrerenderMode] applies it.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
