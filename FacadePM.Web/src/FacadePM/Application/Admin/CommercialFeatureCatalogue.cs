/*
 * Maps every page route template to the capability key that licenses it and defines the grouped
 * top-menu links, both as static tables built once when the class is first used. RouteTable is the
 * single source: Routes flattens it into a case-insensitive lookup for FindRoute, and Capabilities
 * keeps its row order. Navigation pairs each href with a label under a menu group. The gate
 * resolves each href back through FindRoute, so a menu link shows only when its href is a
 * catalogued template.
 */
namespace FacadePM.Application.Admin;

/// <summary>A page route template and the capability that licenses it.</summary>
public sealed record CommercialRouteClassification(string RouteTemplate, string CapabilityKey);

/// <summary>One top-menu link; NavMenu groups the links by Group.</summary>
public sealed record CommercialNavigationItem(string Group, string Href, string Label);

/// <summary>
/// Every route template of every page, each with its capability key, and the top-menu links.
/// Templates are the page's route text, matched ignoring case; a page whose template is missing
/// here is denied by the route gate. The recovery capabilities stay on whatever the licence.
/// </summary>
public static class CommercialFeatureCatalogue
{
    /// <summary>
    /// These six keys are the recovery capabilities gathered in RecoveryCapabilities and are the
    /// first six rows of RouteTable. Every other capability key appears only as a string literal in
    /// its RouteTable row.
    /// </summary>
    public const string PlatformAccess = "Platform.Access";
    public const string PlatformAdministration = "Platform.Administration";
    public const string LicenceRecovery = "Licence.Recovery";
    public const string MaintenanceBackup = "Maintenance.Backup";
    public const string SupportDiagnostics = "Support.Diagnostics";
    public const string DataExport = "Data.Export";

    /// <summary>Sign-in, administration, licence recovery, backup and maintenance, diagnostics and data export.</summary>
    public static IReadOnlySet<string> RecoveryCapabilities { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        PlatformAccess, PlatformAdministration, LicenceRecovery, MaintenanceBackup, SupportDiagnostics, DataExport
    };

    /// <summary>
    /// Static initializers run in text order, so Routes and Capabilities must stay below this
    /// field. Moved above it, they would read a null table when the class is first used.
    /// </summary>
    private static readonly (string Capability, string[] Templates)[] RouteTable =
    [
        (PlatformAccess, ["/", "/login", "/first-use", "/logout", "/access-denied", "/Error", "/feature-not-licensed", "/change-password"]),
        (PlatformAdministration, ["/admin/users", "/admin/settings", "/admin/updates", "/admin/audit"]),
        (LicenceRecovery, ["/admin/licence"]),
        (MaintenanceBackup, ["/admin/database-maintenance"]),
        (SupportDiagnostics, ["/admin/support-diagnostics"]),
        (DataExport, ["/programme-import-export"]),
        ("Scheduling.Core", ["/projects", "/projects/create", "/projects/{Id:int}", "/projects/{Id:int}/edit",
            "/buildings", "/buildings/create", "/buildings/{Id:int}/edit", "/zones", "/zones/create", "/zones/{Id:int}/edit",
            "/elevations", "/elevations/create", "/elevations/{Id:int}/edit",
            "/activities", "/activities/create", "/activities/{Id:int}/edit", "/activities/quick-add",
            "/activity-dependencies", "/activity-relationships", "/project-wbs", "/project-calendars", "/schedule-builder",
            "/critical-path", "/schedule-dashboard", "/lookahead-planning", "/schedule-reporting-pack", "/project-status-pack"]),
        ("Scheduling.Governance", ["/schedule-baselines", "/schedule-change-proposals", "/schedule-change-approvals", "/schedule-change-history",
            "/schedule-governance", "/schedule-governance-guardrails", "/schedule-delay-impact", "/schedule-recovery-scenarios"]),
        ("Resources.Basic", ["/resources", "/resources/create", "/resources/{Id:int}/edit", "/allocations", "/resource-allocations",
            "/project-resource-planning", "/project-resource-operations", "/resource-demand"]),
        ("Resources.Planning", ["/resource-levelling", "/resource-aware-planning-review"]),
        ("Commercial.Core", ["/commercial", "/cost-codes", "/cost-codes/create", "/cost-codes/{Id:int}/edit", "/budget-items", "/budget-items/create",
            "/budget-items/{Id:int}/edit", "/progress-claims", "/progress-claims/create", "/progress-claims/{Id:int}", "/progress-claim-report", "/cash-flow"]),
        ("Commercial.EarnedValue", ["/earned-value"]),
        ("Quality.Management", ["/quality-inspections", "/quality-defects", "/itp-handover"]),
        ("Safety.Management", ["/safety-observations"]),
        ("Documents.Control", ["/project-documents", "/project-rfis", "/project-submittals", "/document-control-dashboard"]),
        ("Risk.Management", ["/project-risks"]),
        ("Reports.DashboardExport", ["/dashboard-export-pack"]),
        ("Portfolio.Dashboard", ["/portfolio"])
    ];

    /// <summary>
    /// Each template becomes its own classification, keyed ignoring case. ToDictionary throws when
    /// a key repeats, so a template listed twice, even as "/Error" and "/error", makes the class
    /// fail on first use. Matching is on the template text only: "/projects/{Id:int}" is found, but
    /// "/projects/5" is not.
    /// </summary>
    private static readonly Dictionary<string, CommercialRouteClassification> Routes = RouteTable
        .SelectMany(row => row.Templates.Select(template => new CommercialRouteClassification(template, row.Capability)))
        .ToDictionary(route => route.RouteTemplate, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every capability key, recovery ones first, in catalogue order.</summary>
    public static IReadOnlyList<string> Capabilities { get; } = RouteTable.Select(row => row.Capability).ToArray();

    /// <summary>The classification of a route template (ignoring case), or null when uncatalogued.</summary>
    public static CommercialRouteClassification? FindRoute(string template) => Routes.GetValueOrDefault(template);

    /// <summary>The top-menu links in menu order; each Href is a catalogued template.</summary>
    public static IEnumerable<CommercialNavigationItem> Navigation { get; } = NavigationItems(
        ("File", ["/", "Home", "/projects", "Projects", "/projects/create", "New project", "/portfolio", "Portfolio",
            "/change-password", "Change password", "/logout", "Sign out"]),
        ("Project", ["/buildings", "Buildings", "/zones", "Zones", "/elevations", "Elevations", "/project-wbs", "Work breakdown structure",
            "/project-calendars", "Project calendars", "/project-risks", "Risk register", "/quality-inspections", "Quality inspections",
            "/quality-defects", "Quality defects", "/itp-handover", "ITP handover", "/safety-observations", "Safety observations"]),
        ("Edit", ["/activities", "Activities", "/activities/create", "New activity", "/activities/quick-add", "Quick add activities",
            "/activity-dependencies", "Activity dependencies", "/schedule-builder", "Schedule builder",
            "/schedule-change-proposals", "Change proposals", "/schedule-change-approvals", "Change approvals"]),
        ("View", ["/schedule-dashboard", "Schedule dashboard", "/critical-path", "Critical path", "/lookahead-planning", "Lookahead planning",
            "/schedule-baselines", "Baselines", "/schedule-change-history", "Change history", "/schedule-governance", "Schedule governance",
            "/schedule-governance-guardrails", "Governance guardrails", "/schedule-delay-impact", "Delay impact",
            "/schedule-recovery-scenarios", "Recovery scenarios"]),
        ("Resources", ["/resources", "Resources", "/allocations", "Allocations", "/resource-demand", "Resource demand",
            "/project-resource-operations", "Resource operations", "/resource-levelling", "Resource levelling",
            "/resource-aware-planning-review", "Resource-aware planning review"]),
        ("Commercial", ["/commercial", "Commercial dashboard", "/cost-codes", "Cost codes", "/budget-items", "Budget items",
            "/progress-claims", "Progress claims", "/progress-claim-report", "Progress claim report", "/cash-flow", "Cash flow",
            "/earned-value", "Earned value"]),
        ("Tools", ["/schedule-reporting-pack", "Schedule reporting pack", "/project-status-pack", "Project status pack",
            "/dashboard-export-pack", "Dashboard export pack", "/programme-import-export", "Programme import / export"]),
        ("Documents", ["/document-control-dashboard", "Document control dashboard", "/project-documents", "Documents",
            "/project-rfis", "RFIs", "/project-submittals", "Submittals"]),
        ("Admin", ["/admin/users", "Users", "/admin/settings", "Settings", "/admin/licence", "Licence",
            "/admin/database-maintenance", "Database maintenance", "/admin/updates", "Updates",
            "/admin/support-diagnostics", "Support diagnostics", "/admin/audit", "Audit trail"]));

    /// <summary>
    /// Reads each group's flat list two entries at a time as href then label. For example, ("File",
    /// ["/", "Home", "/projects", "Projects"]) gives two items: File "/" "Home" and File
    /// "/projects" "Projects". Each list therefore needs an even count, because a lone last entry
    /// has no pair[1].
    /// </summary>
    private static CommercialNavigationItem[] NavigationItems(params (string Group, string[] HrefLabelPairs)[] groups) =>
        groups.SelectMany(group => group.HrefLabelPairs.Chunk(2).Select(pair => new CommercialNavigationItem(group.Group, pair[0], pair[1]))).ToArray();
}
