/*
 * Renders the app's outer page frame: a top bar with the brand link, the navigation menu and a
 * user area, followed by a main element that holds the routed page's Body. The user area depends
 * on authentication state. It shows the signed-in user's name when authorized and a sign-in link
 * otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace FacadePM.Web.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "app-topbar");
        builder.AddMarkupContent(4, "<a class=\"brand top-brand\" href><span class=\"brand-mark\">FPM</span>\n            <div><strong>FacadePM</strong>\n                <small>Project controls</small></div></a>\n\n        ");
        builder.OpenComponent<NavMenu>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n        ");

        builder.OpenComponent<AuthorizeView>(7);
        // The Authorized fragment gets its own builder, so its sequence numbers start again at 0.
        // The shown name prefers a display_name claim and falls back to Identity.Name. If neither
        // exists, the span renders empty.
        builder.AddAttribute(8, "Authorized", (RenderFragment<AuthenticationState>)(auth => bar =>
        {
            bar.OpenElement(0, "div");
            bar.AddAttribute(1, "class", "auth-bar");
            bar.AddAttribute(2, "aria-label", "Current user");
            bar.OpenElement(3, "span");
            bar.AddContent(4, auth.User.FindFirst("display_name")?.Value ?? auth.User.Identity?.Name);
            bar.CloseElement();
            bar.CloseElement();
        }));
        builder.AddAttribute(9, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => bar =>
            bar.AddMarkupContent(0, "<div class=\"auth-bar\"><a href=\"login\">Sign in</a></div>")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n\n    ");
        builder.OpenElement(11, "main");
        builder.AddAttribute(12, "class", "content");
        builder.AddContent(13, Body);
        builder.CloseElement();

        builder.CloseElement();
    }
}
