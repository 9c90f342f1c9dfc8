/*
 * Renders the not-licensed message that CommercialRouteGate shows and adds the required capability
 * key as a warning line when one is known.
 */
using Microsoft.AspNetCore.Components;

namespace FacadePM.Web.Components;

public class FeatureNotLicensedNotice : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<header class=\"page-header\"><div><h1>Feature not licensed</h1>\n        <p>This module is not included in the current verified commercial entitlement set.</p></div></header>");
        // A blank key or the "Unclassified.Route" sentinel, which the gate sets for uncatalogued
        // pages, produces no capability line.
        if (!string.IsNullOrWhiteSpace(CapabilityKey) && CapabilityKey != "Unclassified.Route")
        {
            __builder.OpenElement(1, "p");
            __builder.AddAttribute(2, "class", "warning-state");
            __builder.AddContent(3, "Required capability: ");
            __builder.AddContent(4, CapabilityKey);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(5, "<p>Use Admin &gt; Licence to review authority status or recover licensing access.</p>");
    }

    [Parameter]
    public string? CapabilityKey { get; set; }
}
