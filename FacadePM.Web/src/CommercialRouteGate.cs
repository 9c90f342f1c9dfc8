/*
 * Decides whether the page a route resolved to may render under the current commercial
 * entitlements. On each parameter set it reads the page type's RouteAttribute templates, keeps
 * those that CommercialFeatureCatalogue.FindRoute classifies, and asks CommercialFeatureGate about
 * the first one. Rendering follows the checking and allowed flags: a waiting message, the wrapped
 * ChildContent, or FeatureNotLicensedNotice inside MainLayout.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using FacadePM.Application.Admin;

namespace FacadePM.Web.Components;

public class CommercialRouteGate : ComponentBase
{
    private bool allowed;
    private string capabilityKey = string.Empty;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Blazor renders while OnParametersSetAsync is awaiting, so this message covers the time
        // the gate call is pending.
        if (checking)
        {
            __builder.AddMarkupContent(0, "<p class=\"empty-state\">Checking module entitlement...</p>");
            return;
        }

        if (allowed)
        {
            __builder.AddContent(1, ChildContent);
            return;
        }

        // A denied page never renders the wrapped AuthorizeRouteView or its default layout, so
        // MainLayout is applied here instead.
        __builder.OpenComponent<LayoutView>(2);
        __builder.AddComponentParameter(3, "Layout", typeof(Layout.MainLayout));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<FeatureNotLicensedNotice>(5);
            __builder2.AddComponentParameter(6, "CapabilityKey", capabilityKey);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [Parameter, EditorRequired]
    public RouteData RouteData { get; set; } = null!;

    [Parameter, EditorRequired]
    public RenderFragment ChildContent { get; set; } = null!;

    [Inject]
    private CommercialFeatureGate FeatureGate { get; set; } = null!;

    private bool checking = true;

    protected override async Task OnParametersSetAsync()
    {
        // Reset on every parameter change so a new route shows the waiting message instead of the
        // previous route's result.
        checking = true;
        var templates = RouteData.PageType
            .GetCustomAttributes<RouteAttribute>()
            .Select(attribute => CommercialFeatureCatalogue.FindRoute(attribute.Template))
            .Where(item => item is not null)
            .Cast<CommercialRouteClassification>()
            .ToArray();

        // A page with no catalogued template is denied, and the sentinel key makes the notice
        // leave out the capability line.
        if (templates.Length == 0)
        {
            allowed = false;
            capabilityKey = "Unclassified.Route";
        }
        else
        {
            var classification = templates[0];
            capabilityKey = classification.CapabilityKey;
            allowed = await FeatureGate.CanAccessRouteAsync(classification.RouteTemplate);
        }

        checking = false;
    }
}
