/*
 * Builds the navigation menu from the commercial feature catalogue. It shows only the items whose
 * href the feature gate reports as visible, grouped by menu group.
 */
using FacadePM.Application.Admin;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace FacadePM.Web.Components.Layout;

public partial class NavMenu
{
    private static readonly string[] primaryGroups = { "File", "Project", "Edit", "View" };
    private static readonly string[] secondaryGroups = { "Tools", "Documents" };

    [Inject] private CommercialFeatureGate FeatureGate { get; set; } = null!;

    /// <summary>
    /// Starts empty, so no catalogue item is shown until OnInitializedAsync replaces this set.
    /// </summary>
    private IReadOnlySet<string> visibleHrefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    protected override async Task OnInitializedAsync() =>
        visibleHrefs = await FeatureGate.GetVisibleNavigationHrefsAsync();

    /// <summary>
    /// Keeps catalogue order. Group names must match exactly, because == compares ordinally and is
    /// case-sensitive.
    /// </summary>
    private IEnumerable<CommercialNavigationItem> VisibleItems(string group) =>
        CommercialFeatureCatalogue.Navigation.Where(item =>
            item.Group == group && visibleHrefs.Contains(item.Href));
}
