/*
 * Serves a static access-denied page at /access-denied with a page title, an explanation and a
 * link to sign in as another user.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Anonymous access is allowed so users who fail authorization can still reach this page.
/// </summary>
[AllowAnonymous]
[Route("/access-denied")]
public class AccessDenied : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.AddContent(2, "Access Denied");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Access denied</h1>\n        <p>Your current role does not allow access to this page.</p></div></header>\n\n");
        // The href is relative, so the login target follows the app's base path.
        __builder.AddMarkupContent(5, "<p><a href=\"login\">Sign in with another account</a></p>");
    }
}
