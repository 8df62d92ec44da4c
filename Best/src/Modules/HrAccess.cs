using Best.Core.Modules;
using System.Security.Claims;

namespace Best.Modules;

/// <summary>
/// Who may see full document numbers unmasked: whoever may open the
/// document-numbers page.
/// </summary>
public sealed class HrAccess
{
   // The route of the page whose grant decides it.
   public const string DocumentNumbersRoute = "/human-resource/document-numbers";

   private PageAccessService access;
   private ModuleRegistry registry;

   public HrAccess(PageAccessService access, ModuleRegistry registry)
   {
      this.access = access;
      this.registry = registry;
   }

   public async Task<bool> CanSeeFullNumbersAsync(ClaimsPrincipal? user)
   {
      // Anonymous or unauthenticated callers never see full numbers, whatever the page grants say.
      if (user is null || user.Identity?.IsAuthenticated != true)
         return false;

      // If the page is not registered in this app, nobody sees full numbers.
      var page = registry.FindPage(DocumentNumbersRoute);
      if (page is null)
         return false;

      // Grants must be loaded before CanOpen is asked.
      await access.EnsureLoadedAsync();
      return access.CanOpen(user, page);
   }
}
