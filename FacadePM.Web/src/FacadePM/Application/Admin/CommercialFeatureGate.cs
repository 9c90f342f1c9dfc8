namespace FacadePM.Application.Admin;

/// <summary>
/// Route and menu decisions from the catalogue and the licence. The same for every user, signed
/// in or not; evaluated on each call.
/// </summary>
public sealed class CommercialFeatureGate(ApplicationLicenceService licence)
{
    /// <summary>False for an uncatalogued template; otherwise whether its capability is on.</summary>
    public async Task<bool> CanAccessRouteAsync(string template) =>
        CommercialFeatureCatalogue.FindRoute(template) is { } route && await licence.HasFeatureAsync(route.CapabilityKey);

    /// <summary>The menu hrefs whose capability is on, compared ignoring case.</summary>
    public async Task<IReadOnlySet<string>> GetVisibleNavigationHrefsAsync()
    {
        var enabled = await licence.GetEnabledFeaturesAsync();
        return CommercialFeatureCatalogue.Navigation
            .Where(item => CommercialFeatureCatalogue.FindRoute(item.Href) is { } route && enabled.Contains(route.CapabilityKey))
            .Select(item => item.Href)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
