using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System;
using System.Collections.Generic;

namespace Best.Controls;

// Surfaces submission validation problems on the matching fields of the cascading EditContext.
// The store is created once the EditContext is known (OnParametersSet), and its messages are
// refreshed whenever the Problems collection changes. Editing a field clears that field's
// problem, and a new validation request clears all of them. The event handlers are removed when
// the EditContext changes or the component is disposed.
public class FormProblems : ComponentBase, IDisposable {
    // Currently registered EditContext, used to detect parameter changes between renders.
    EditContext? attached;
    // Validation message store under management; recreated with each EditContext.
    ValidationMessageStore? store;
    // Problems reference last applied; re-applied when a different collection arrives.
    IReadOnlyList<(string, string)>? applied;

    [CascadingParameter]
    private EditContext? EditContext { get; set; }
    [Parameter]
    public IReadOnlyList<(string Field, string Message)>? Problems { get; set; }

    protected override void OnParametersSet() {
        // A reference comparison means only a different EditContext instance triggers
        // re-attachment; the same context re-rendered keeps its store and handlers.
        if (!ReferenceEquals(EditContext, attached)) {
            // The old handlers come off before the new ones go on, so a replaced context never
            // keeps calling into this component.
            Detach();
            attached = EditContext;
            if (attached is not null) {
                store = new ValidationMessageStore(attached);
                attached.OnFieldChanged += OnFieldChanged;
                attached.OnValidationRequested += OnValidationRequested;
            }
            // Clearing the applied marker forces the current Problems to be written into the fresh
            // store, even if the collection is the same instance.
            applied = null;
        }
        // A Problems list mutated in place keeps the same reference and is not re-applied; only a
        // new collection refreshes the messages.
        if (store is null || attached is null || ReferenceEquals(Problems, applied))
            return;
        applied = Problems;
        store.Clear();
        // A null Problems clears every message this store added.
        foreach ((string field, string message) in Problems ?? System.Array.Empty<(string, string)>())
            store.Add(new FieldIdentifier(attached.Model, field), message);
        attached.NotifyValidationStateChanged();
    }

    private void OnFieldChanged(object? sender, FieldChangedEventArgs e) {
        // Only the edited field loses its message; problems on other fields stay visible until
        // they are edited.
        store?.Clear(e.FieldIdentifier);
        attached?.NotifyValidationStateChanged();
    }

    private void OnValidationRequested(object? sender, ValidationRequestedEventArgs e)
        => store?.Clear();

    private void Detach() {
        if (attached is not null) {
            attached.OnFieldChanged -= OnFieldChanged;
            attached.OnValidationRequested -= OnValidationRequested;
        }
        // The store's messages are not cleared on detach, so any still shown stay with the old
        // context.
        store = null;
    }

    public void Dispose() => Detach();
}
