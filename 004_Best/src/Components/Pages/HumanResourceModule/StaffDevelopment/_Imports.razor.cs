using System.Net.Http;
using System.Security.Claims;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Best.Controls.ElementExtensions;
using Best.Controls.Forms;
using Best.Controls.Grids;
using Best.Controls;
using Best.Host.Components;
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
using Best.Host.Components.StaffAppraisal;
namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Carries the folder's shared usings into the code-behind; the class itself holds nothing and its
/// empty Execute does no work.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
