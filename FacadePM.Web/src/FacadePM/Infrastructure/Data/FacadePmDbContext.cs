/*
 * Registers a set for each entity and adds the rules that EF Core's conventions would not infer.
 * These are unique indexes on business keys, and the pairing of navigations where one entity
 * refers to the same type twice or where two types refer to each other. Relationships not named in
 * OnModelCreating keep their conventional foreign keys and delete behaviour, taken from the entity
 * classes. The InitialCreate migration reproduces these choices, so a change here reaches an
 * existing database only through a new migration.
 */
using FacadePM.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Infrastructure.Data;

/// <summary>
/// The application's EF Core context on SQLite. Every entity of the domain has a set here; the
/// model configuration below covers only what the conventions cannot infer.
/// </summary>
public class FacadePmDbContext(DbContextOptions<FacadePmDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each read calls Set&lt;T&gt;() on this context, so reading a property twice works against
    /// the same change tracker and the same tracked entities rather than a separate store.
    /// </summary>
    public DbSet<ActivityLogEntry> ActivityLogEntries => Set<ActivityLogEntry>();
    public DbSet<ActivityResourceRequirement> ActivityResourceRequirements => Set<ActivityResourceRequirement>();
    public DbSet<ApplicationLicence> ApplicationLicences => Set<ApplicationLicence>();
    public DbSet<ApplicationSetting> ApplicationSettings => Set<ApplicationSetting>();
    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();
    public DbSet<BudgetItem> BudgetItems => Set<BudgetItem>();
    public DbSet<Building> Buildings => Set<Building>();
    public DbSet<CashFlowForecast> CashFlowForecasts => Set<CashFlowForecast>();
    public DbSet<CostCode> CostCodes => Set<CostCode>();
    public DbSet<DatabaseBackupRecord> DatabaseBackupRecords => Set<DatabaseBackupRecord>();
    public DbSet<Elevation> Elevations => Set<Elevation>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EvmActivityControl> EvmActivityControls => Set<EvmActivityControl>();
    public DbSet<EvmMeasurementRun> EvmMeasurementRuns => Set<EvmMeasurementRun>();
    public DbSet<EvmMeasurementRow> EvmMeasurementRows => Set<EvmMeasurementRow>();
    public DbSet<EvmProjectSettings> EvmProjectSettings => Set<EvmProjectSettings>();
    public DbSet<FacadeActivity> FacadeActivities => Set<FacadeActivity>();
    public DbSet<FacadeActivityRelationship> FacadeActivityRelationships => Set<FacadeActivityRelationship>();
    public DbSet<ItpHandoverItem> ItpHandoverItems => Set<ItpHandoverItem>();
    public DbSet<LocalUser> LocalUsers => Set<LocalUser>();
    public DbSet<LocalUserRole> LocalUserRoles => Set<LocalUserRole>();
    public DbSet<ProgrammeLine> ProgrammeLines => Set<ProgrammeLine>();
    public DbSet<ProgressClaim> ProgressClaims => Set<ProgressClaim>();
    public DbSet<ProgressClaimLine> ProgressClaimLines => Set<ProgressClaimLine>();
    public DbSet<ProgressUpdate> ProgressUpdates => Set<ProgressUpdate>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<ProjectCalendar> ProjectCalendars => Set<ProjectCalendar>();
    public DbSet<ProjectCalendarException> ProjectCalendarExceptions => Set<ProjectCalendarException>();
    public DbSet<ProjectDocument> ProjectDocuments => Set<ProjectDocument>();
    public DbSet<ProjectDocumentReviewHistory> ProjectDocumentReviewHistories => Set<ProjectDocumentReviewHistory>();
    public DbSet<ProjectDocumentRevision> ProjectDocumentRevisions => Set<ProjectDocumentRevision>();
    public DbSet<ProjectRfi> ProjectRfis => Set<ProjectRfi>();
    public DbSet<ProjectRfiHistory> ProjectRfiHistories => Set<ProjectRfiHistory>();
    public DbSet<ProjectRisk> ProjectRisks => Set<ProjectRisk>();
    public DbSet<ProjectRiskReviewHistory> ProjectRiskReviewHistories => Set<ProjectRiskReviewHistory>();
    public DbSet<ProjectScheduleBaselineAssignment> ProjectScheduleBaselineAssignments => Set<ProjectScheduleBaselineAssignment>();
    public DbSet<ProjectSubmittal> ProjectSubmittals => Set<ProjectSubmittal>();
    public DbSet<ProjectSubmittalHistory> ProjectSubmittalHistories => Set<ProjectSubmittalHistory>();
    public DbSet<ProjectWbsNode> ProjectWbsNodes => Set<ProjectWbsNode>();
    public DbSet<QualityDefect> QualityDefects => Set<QualityDefect>();
    public DbSet<QualityInspection> QualityInspections => Set<QualityInspection>();
    public DbSet<Resource> Resources => Set<Resource>();
    public DbSet<ResourceActualUsage> ResourceActualUsages => Set<ResourceActualUsage>();
    public DbSet<ResourceAllocation> ResourceAllocations => Set<ResourceAllocation>();
    public DbSet<ResourceAvailabilityException> ResourceAvailabilityExceptions => Set<ResourceAvailabilityException>();
    public DbSet<ResourceCompetency> ResourceCompetencies => Set<ResourceCompetency>();
    public DbSet<ResourceCrewMember> ResourceCrewMembers => Set<ResourceCrewMember>();
    public DbSet<ResourceEquipmentProfile> ResourceEquipmentProfiles => Set<ResourceEquipmentProfile>();
    public DbSet<ResourceLevellingApplyAudit> ResourceLevellingApplyAudits => Set<ResourceLevellingApplyAudit>();
    public DbSet<ResourceLevellingApplyAuditRow> ResourceLevellingApplyAuditRows => Set<ResourceLevellingApplyAuditRow>();
    public DbSet<ResourceLevellingReversalAudit> ResourceLevellingReversalAudits => Set<ResourceLevellingReversalAudit>();
    public DbSet<ResourceLevellingReversalAuditRow> ResourceLevellingReversalAuditRows => Set<ResourceLevellingReversalAuditRow>();
    public DbSet<ResourceLevellingScenario> ResourceLevellingScenarios => Set<ResourceLevellingScenario>();
    public DbSet<ResourceLevellingScenarioRow> ResourceLevellingScenarioRows => Set<ResourceLevellingScenarioRow>();
    public DbSet<ResourceOperationalBooking> ResourceOperationalBookings => Set<ResourceOperationalBooking>();
    public DbSet<ResourceRate> ResourceRates => Set<ResourceRate>();
    public DbSet<RiskTreatmentAction> RiskTreatmentActions => Set<RiskTreatmentAction>();
    public DbSet<SafetyAction> SafetyActions => Set<SafetyAction>();
    public DbSet<SafetyObservation> SafetyObservations => Set<SafetyObservation>();
    public DbSet<ScheduleBaseline> ScheduleBaselines => Set<ScheduleBaseline>();
    public DbSet<ScheduleBaselineActivitySnapshot> ScheduleBaselineActivitySnapshots => Set<ScheduleBaselineActivitySnapshot>();
    public DbSet<ScheduleBaselineAssignmentHistory> ScheduleBaselineAssignmentHistories => Set<ScheduleBaselineAssignmentHistory>();
    public DbSet<ScheduleChangeApplyAudit> ScheduleChangeApplyAudits => Set<ScheduleChangeApplyAudit>();
    public DbSet<ScheduleChangeApplyAuditRow> ScheduleChangeApplyAuditRows => Set<ScheduleChangeApplyAuditRow>();
    public DbSet<ScheduleChangeApprovalRecord> ScheduleChangeApprovalRecords => Set<ScheduleChangeApprovalRecord>();
    public DbSet<ScheduleChangeApprovalRow> ScheduleChangeApprovalRows => Set<ScheduleChangeApprovalRow>();
    public DbSet<ScheduleChangeReversalAudit> ScheduleChangeReversalAudits => Set<ScheduleChangeReversalAudit>();
    public DbSet<SchedulePrintRevision> SchedulePrintRevisions => Set<SchedulePrintRevision>();
    public DbSet<UpdateInstallationTransaction> UpdateInstallationTransactions => Set<UpdateInstallationTransaction>();
    public DbSet<Zone> Zones => Set<Zone>();

    /// <summary>
    /// Runs when the model is built, not for each context instance; EF Core caches the built model
    /// per context type, so nothing here may depend on per-instance state such as the injected
    /// options.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The index has no filter, so ProjectNumber must be unique across all projects, archived
        // ones included; saving a duplicate fails with a database update exception, not a
        // validation message.
        modelBuilder.Entity<Project>().HasIndex(project => project.ProjectNumber).IsUnique();
        // Activity codes repeat across projects but not within one: the key is the pair, so a code
        // such as A100 can exist once in project 1 and once in project 2. Because ProjectId leads
        // this index it also serves lookups by project, and the migration creates no separate
        // ProjectId index for activities.
        modelBuilder.Entity<FacadeActivity>().HasIndex(activity => new { activity.ProjectId, activity.ActivityCode }).IsUnique();
        modelBuilder.Entity<CostCode>().HasIndex(costCode => costCode.Code).IsUnique();
        // SQLite compares TEXT with its default BINARY collation, so this uniqueness is
        // case-sensitive and two names differing only in letter case are both accepted.
        modelBuilder.Entity<LocalUser>().HasIndex(user => user.UserName).IsUnique();
        // One row per key, so a writer changing a setting has to update the existing row;
        // inserting a second row with the same key fails.
        modelBuilder.Entity<ApplicationSetting>().HasIndex(setting => setting.Key).IsUnique();
        // Unique on the foreign key itself, which limits the EVM settings to at most one row per
        // project.
        modelBuilder.Entity<EvmProjectSettings>().HasIndex(settings => settings.ProjectId).IsUnique();
        // At most one EVM control per activity within a project. The composite starts with
        // ProjectId, so the migration adds only a separate index on FacadeActivityId for the
        // activity foreign key.
        modelBuilder.Entity<EvmActivityControl>().HasIndex(control => new { control.ProjectId, control.FacadeActivityId }).IsUnique();
        // Risk numbers are unique within a project only; two projects may each hold the same
        // number.
        modelBuilder.Entity<ProjectRisk>().HasIndex(risk => new { risk.ProjectId, risk.RiskNumber }).IsUnique();

        // A relationship's successor lists it among its predecessors, and the predecessor among
        // its successors.
        modelBuilder.Entity<FacadeActivityRelationship>()
            .HasOne(relationship => relationship.SuccessorActivity)
            .WithMany(activity => activity.PredecessorRelationships)
            .HasForeignKey(relationship => relationship.SuccessorActivityId);
        // Both relationships run between FacadeActivityRelationship and FacadeActivity, so the
        // conventions cannot tell which collection belongs to which key; each HasOne names its key
        // and its inverse. Both keys are required, and in the migration both cascade, so deleting
        // either activity deletes the relationship row.
        modelBuilder.Entity<FacadeActivityRelationship>()
            .HasOne(relationship => relationship.PredecessorActivity)
            .WithMany(activity => activity.SuccessorRelationships)
            .HasForeignKey(relationship => relationship.PredecessorActivityId);

        // A crew and its members are all Resource rows: CrewResourceId names the crew,
        // ComponentResourceId the member. With two links to the same type, each key is tied here
        // to its own collection; the migration cascades both.
        modelBuilder.Entity<ResourceCrewMember>()
            .HasOne(member => member.CrewResource)
            .WithMany(resource => resource.CrewMembers)
            .HasForeignKey(member => member.CrewResourceId);
        // The component side of a crew membership: the member resource sees, through
        // CrewMemberships, every crew it belongs to.
        modelBuilder.Entity<ResourceCrewMember>()
            .HasOne(member => member.ComponentResource)
            .WithMany(resource => resource.CrewMemberships)
            .HasForeignKey(member => member.ComponentResourceId);
        // Scenario rows point at Resource twice, the current and the proposed one, with no inverse
        // collections; both keys are nullable and the migration gives them no delete action.
        modelBuilder.Entity<ResourceLevellingScenarioRow>().HasOne(row => row.Resource).WithMany().HasForeignKey(row => row.ResourceId);
        // Same pattern as ResourceId; WithMany() with no argument keeps Resource free of a
        // collection for this side.
        modelBuilder.Entity<ResourceLevellingScenarioRow>().HasOne(row => row.ProposedResource).WithMany().HasForeignKey(row => row.ProposedResourceId);

        // Scenarios and their audits point at each other: the audit names its scenario, and the
        // scenario keeps the latest audit once it exists.
        modelBuilder.Entity<ResourceLevellingApplyAudit>().HasOne(audit => audit.ResourceLevellingScenario).WithMany().HasForeignKey(audit => audit.ResourceLevellingScenarioId);
        // The scenario keeps an optional key to its apply audit with no delete action, while the
        // audit's key back to the scenario cascades; this pair forms a cycle, which is why the
        // migration adds the audit-to-scenario constraint only after both tables exist.
        modelBuilder.Entity<ResourceLevellingScenario>().HasOne(scenario => scenario.ResourceLevellingApplyAudit).WithMany().HasForeignKey(scenario => scenario.ResourceLevellingApplyAuditId);
        modelBuilder.Entity<ResourceLevellingReversalAudit>().HasOne(audit => audit.ResourceLevellingScenario).WithMany().HasForeignKey(audit => audit.ResourceLevellingScenarioId);
        // Same two-way arrangement for reversal audits: optional from the scenario, cascading from
        // the audit.
        modelBuilder.Entity<ResourceLevellingScenario>().HasOne(scenario => scenario.ResourceLevellingReversalAudit).WithMany().HasForeignKey(scenario => scenario.ResourceLevellingReversalAuditId);
        // A reversal audit also names the apply audit it undoes; in the migration this key
        // cascades, so deleting an apply audit deletes its reversal audits.
        modelBuilder.Entity<ResourceLevellingReversalAudit>().HasOne(audit => audit.ResourceLevellingApplyAudit).WithMany().HasForeignKey(audit => audit.ResourceLevellingApplyAuditId);

        // Two links from one history row to ScheduleBaseline, one for the baseline replaced and
        // one for its replacement; both are nullable, and the migration declares no delete action
        // for either.
        modelBuilder.Entity<ScheduleBaselineAssignmentHistory>().HasOne(history => history.PreviousScheduleBaseline).WithMany().HasForeignKey(history => history.PreviousScheduleBaselineId);
        // Configured separately from the previous link because two relationships to the same type
        // cannot be paired by convention.
        modelBuilder.Entity<ScheduleBaselineAssignmentHistory>().HasOne(history => history.NewScheduleBaseline).WithMany().HasForeignKey(history => history.NewScheduleBaselineId);
    }
}
