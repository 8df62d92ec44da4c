using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace __Blazor.Best.Controls.GridPageSizeSelector;

// The type-inference helper the Razor compiler makes beside a page that opens a generic component; the
// generated GridPageSizeSelector.razor.cs calls it for its spin box, in the order the markup gives the
// parameters.
internal static class TypeInference
{
    public static void CreateDxSpinEdit_0<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, TValue __arg0,
        int __seq1, EventCallback<TValue> __arg1, int __seq2, bool? __arg2, int __seq3, object __arg3,
        int __seq4, object __arg4, int __seq5, bool __arg5, int __seq6, string __arg6)
    {
        __builder.OpenComponent<DxSpinEdit<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Value", __arg0);
        __builder.AddComponentParameter(__seq1, "ValueChanged", __arg1);
        __builder.AddComponentParameter(__seq2, "ValidationEnabled", __arg2);
        __builder.AddComponentParameter(__seq3, "MinValue", __arg3);
        __builder.AddComponentParameter(__seq4, "Increment", __arg4);
        __builder.AddComponentParameter(__seq5, "ShowSpinButtons", __arg5);
        __builder.AddComponentParameter(__seq6, "CssClass", __arg6);
        __builder.CloseComponent();
    }
}
