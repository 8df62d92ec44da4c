/*
 * Renders a quick-add form for a new product category with a single Name text box and its
 * validation message, and supplies the form's save routine. The form model, the Prepare step, the
 * saved-message text and SaveAsync all read or write the same category instance. SaveAsync rejects
 * a name that already exists, showing a danger toast and returning null. Otherwise it records the
 * current user as creator, has SerialNumbers assign a serial and add the category, and returns its
 * Id.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule
{
    public class CategoryQuickAdd : ComponentBase
    {
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        [Parameter]
        public EventCallback<int> OnSaved { get; set; }

        [Inject]
        private ILogger<CategoryQuickAdd> Logger { get; set; } = default!;

        [Inject]
        private IToastNotificationService ToastService { get; set; } = default!;

        [Inject]
        private IDbContextFactory<PointOfSaleDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// The one category object edited by the text box and saved by SaveAsync for the life of
        /// this component.
        /// </summary>
        private readonly ProductCategory category = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<QuickAddForm>(0);
            builder.AddComponentParameter(1, "Model", category);
            builder.AddComponentParameter(2, "Prepare", new Action(() =>
            {
                // A null name becomes empty and surrounding spaces are removed, so "  Groceries "
                // is stored, and checked for duplicates, as "Groceries".
                category.Name = category.Name?.Trim() ?? string.Empty;
            }));
            builder.AddComponentParameter(3, "Save", new Func<Task<int?>>(SaveAsync));
            // Passed as a function rather than a string, so the message reads SerialNumber when it
            // is called rather than while the form is being built.
            builder.AddComponentParameter(4, "SavedText", new Func<string>(() =>
                $"Category {category.SerialNumber} \"{category.Name}\" saved."));
            builder.AddComponentParameter(5, "ItemLabel", "category");
            builder.AddComponentParameter(6, "Logger", (ILogger)Logger);
            // Re-wraps the parent's callback with this component as the receiver.
            builder.AddComponentParameter(7, "OnSaved", EventCallback.Factory.Create<int>(this, OnSaved));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(formBuilder =>
            {
                formBuilder.OpenComponent<DxFormLayoutItem>(9);
                formBuilder.AddComponentParameter(10, "Caption", "Name");
                formBuilder.AddComponentParameter(11, "ColSpanMd", 12);
                formBuilder.AddAttribute(12, "ChildContent", (RenderFragment<object>)(context => itemBuilder =>
                {
                    itemBuilder.OpenComponent<DxTextBox>(13);
                    itemBuilder.AddComponentParameter(14, "InputId", "quickCategoryNameInput");
                    itemBuilder.AddComponentParameter(15, "CssClass", "required-field");
                    itemBuilder.AddComponentParameter(16, "NullText", "#e.g. Groceries");
                    // Text, TextChanged and TextExpression together bind the box two-way to
                    // category.Name, and the expression names the field whose validation messages
                    // are shown.
                    itemBuilder.AddComponentParameter(17, "Text", category.Name);
                    itemBuilder.AddComponentParameter(18, "TextChanged",
                        EventCallback.Factory.Create<string>(this, value => category.Name = value));
                    itemBuilder.AddComponentParameter(19, "TextExpression",
                        (Expression<Func<string>>)(() => category.Name));
                    itemBuilder.CloseComponent();
                    itemBuilder.AddMarkupContent(20, "\r\n        ");
                    itemBuilder.OpenComponent<ValidationMessage<string>>(21);
                    itemBuilder.AddComponentParameter(22, "For",
                        (Expression<Func<string>>)(() => category.Name));
                    itemBuilder.CloseComponent();
                }));
                formBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private async Task<int?> SaveAsync()
        {
            // This context serves only the duplicate check and is disposed before saving, since
            // SerialNumbers is handed the factory instead.
            await using (var db = await DbFactory.CreateDbContextAsync())
            {
                // Compares the exact current name against stored names.
                if (await db.ProductCategories.AnyAsync(c => c.Name == category.Name))
                {
                    ToastService.ShowToast(new ToastOptions
                    {
                        Text = $"There is already a category named {category.Name}.",
                        RenderStyle = ToastRenderStyle.Danger,
                        ShowCloseButton = true
                    });
                    // Null tells the form that nothing was saved.
                    return null;
                }
            }

            // CreatedBy stays null when there is no cascading authentication state or the user has
            // no identity.
            category.CreatedBy = AuthenticationStateTask is null
                ? null
                : (await AuthenticationStateTask).User.Identity?.Name;

            // The setter callback writes the serial that SerialNumbers passes it onto the
            // category.
            await SerialNumbers.AddAsync<PointOfSaleDbContext, ProductCategory>(
                DbFactory, category, "PosCategory", "CT", (c, serial) => c.SerialNumber = serial);

            // Returns the Id as it stands once AddAsync has completed.
            return category.Id;
        }
    }
}
