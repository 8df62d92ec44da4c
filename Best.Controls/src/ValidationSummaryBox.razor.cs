using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Best.Controls;

/// <summary>
/// Shared form-validation summary: renders the validation messages of one or
/// more fields as a box, suppressed until the form has been submitted once so
/// a fresh form does not open on errors. Clicking a message asks
/// <c>formValidation.focusElement</c> to focus that field.
///
/// Messages are rendered in the order the fields are given.
/// </summary>
public partial class ValidationSummaryBox : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; }

    [CascadingParameter] private EditContext EditContext { get; set; }

    /// <summary>Pairs of a model field name, whose validation messages are
    /// shown, and the argument passed to <c>formValidation.focusElement</c>
    /// when one of them is clicked.</summary>
    [Parameter, EditorRequired] public (string field, string message)[] Fields { get; set; } = [];

    private readonly List<(string field, string message)> messages = [];
    private EditContext subscribedEditContext;
    private bool submitted;

    protected override void OnParametersSet()
    {
        // Re-subscribes only when a different EditContext cascades in; otherwise handlers would be
        // added again on every parameter set.
        if (EditContext == subscribedEditContext)
        {
            return;
        }

        if (subscribedEditContext is not null)
        {
            subscribedEditContext.OnValidationStateChanged -= HandleValidationStateChanged;
            subscribedEditContext.OnValidationRequested -= HandleValidationRequested;
        }

        subscribedEditContext = EditContext;
        // A new form starts unsubmitted, so its errors stay hidden until it is validated.
        submitted = false;

        if (subscribedEditContext is not null)
        {
            subscribedEditContext.OnValidationStateChanged += HandleValidationStateChanged;
            subscribedEditContext.OnValidationRequested += HandleValidationRequested;
            RefreshMessages();
            return;
        }

        messages.Clear();
    }

    private void HandleValidationRequested(object sender, ValidationRequestedEventArgs e)
    {
        // Validation requested means the form was submitted; from then on the box shows messages
        // as they change.
        submitted = true;
        RefreshMessages();
        StateHasChanged();
    }

    private void HandleValidationStateChanged(object sender, ValidationStateChangedEventArgs e)
    {
        RefreshMessages();
        StateHasChanged();
    }

    private void RefreshMessages()
    {
        // Rebuilt from scratch each time, so messages follow the order of Fields, and each field's
        // messages keep the context's order.
        messages.Clear();
        if (subscribedEditContext is null)
        {
            return;
        }

        foreach (var (field, label) in Fields)
        {
            var identifier = new FieldIdentifier(subscribedEditContext.Model, field);
            foreach (var text in subscribedEditContext.GetValidationMessages(identifier))
            {
                // The label, not the model field name, is stored, so clicking focuses via the
                // focus argument.
                messages.Add((label, text));
            }
        }
    }

    private async Task FocusFieldAsync(string selector) =>
        await JS.InvokeVoidAsync("formValidation.focusElement", selector);

    /// <summary>
    /// Unhooks from the EditContext, which can outlive this component and would otherwise keep it
    /// alive and call into it.
    /// </summary>
    public void Dispose()
    {
        if (subscribedEditContext is not null)
        {
            subscribedEditContext.OnValidationStateChanged -= HandleValidationStateChanged;
            subscribedEditContext.OnValidationRequested -= HandleValidationRequested;
        }
    }
}
