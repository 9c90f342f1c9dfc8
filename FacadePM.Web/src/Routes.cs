/*
 * Sets up the app's router over the Program assembly and puts two checks in front of each matched
 * page. The commercial gate runs first and renders the AuthorizeRouteView only when the route is
 * licensed. The authorization view then applies its checks and uses MainLayout as the default
 * layout. Unauthorized users get an inline denial inside MainLayout, and unknown URLs get a
 * not-found message in the same layout.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace FacadePM.Web.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
        __builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((Microsoft.AspNetCore.Components.RouteData routeData) => (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // The gate wraps the authorization view, so an unlicensed page shows the licence
            // notice whether or not the user is authorized.
            __builder2.OpenComponent<CommercialRouteGate>(3);
            __builder2.AddComponentParameter(4, "RouteData", routeData);
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<AuthorizeRouteView>(6);
                __builder3.AddComponentParameter(7, "RouteData", routeData);
                __builder3.AddComponentParameter(8, "DefaultLayout", typeof(Layout.MainLayout));
                // Rendered in place of the page when authorization fails. The authentication state
                // it receives is not used.
                __builder3.AddAttribute(9, "NotAuthorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<LayoutView>(10);
                    __builder4.AddComponentParameter(11, "Layout", typeof(Layout.MainLayout));
                    __builder4.AddAttribute(12, "ChildContent", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddMarkupContent(13, "<h1>Access denied</h1>\n                        ");
                        __builder5.AddMarkupContent(14, "<p>You are not signed in or your role does not allow access to this page.</p>\n                        ");
                        __builder5.AddMarkupContent(15, "<p><a href=\"login\">Sign in</a></p>");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(16, "\n        ");
            // This sits outside the gate, so after each navigation focus moves to the first h1 of
            // whatever content rendered, including the licence notice.
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(17);
            __builder2.AddComponentParameter(18, "RouteData", routeData);
            __builder2.AddComponentParameter(19, "Selector", "h1");
            __builder2.CloseComponent();
        }));
        // Used when no page in the assembly matches the URL. The gate is not involved here.
        __builder.AddAttribute(20, "NotFound", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<LayoutView>(21);
            __builder2.AddComponentParameter(22, "Layout", typeof(Layout.MainLayout));
            __builder2.AddAttribute(23, "ChildContent", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddMarkupContent(24, "<h1>Page not found</h1>\n            ");
                __builder3.AddMarkupContent(25, "<p>The requested page could not be found.</p>");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
