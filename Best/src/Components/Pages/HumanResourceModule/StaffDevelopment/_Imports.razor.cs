/*
 * Brings the Blazor component, forms, routing, authentication, JS interop, HTTP and DevExpress
 * namespaces into scope for the StaffDevelopment namespace, and declares a class with one empty
 * method.
 */
using System.Net.Http;
using System.Security.Claims;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Best.Controls;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

public class _Imports
{
    /// <summary>
    /// The body is empty, so a call reads nothing, changes no state and returns at once.
    /// </summary>
    protected void Execute()
    {
    }
}
