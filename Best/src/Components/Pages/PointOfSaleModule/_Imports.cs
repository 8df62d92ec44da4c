/*
 * Brings the Blazor, DevExpress, shared page and control, Point of Sale and Human Resource
 * namespaces into scope; placed inside the namespace block, these directives apply only to code
 * within that block in this file.
 */
namespace Best.Components.Pages.PointOfSaleModule
{
    using Best.Components.Pages;
    using Best.Controls;
    using DevExpress.Blazor;
    using DevExpress.Blazor.Reporting;
    using Best.Components.Pages.HumanResourceModule;
    using PointOfSale.Data;
    using PointOfSale.Models;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using HumanResource;
    using HumanResource.Data;
    using HumanResource.Models;
    using System.Net.Http.Json;

    public class _Imports
    {
        /// <summary>
        /// The body is empty, so a call has no effect and leaves no state behind.
        /// </summary>
        protected void Execute() {}
    }
}
