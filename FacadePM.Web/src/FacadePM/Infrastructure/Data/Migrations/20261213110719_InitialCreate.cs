/*
 * Creates the whole SQLite schema on an empty database in Up and removes it in Down. Up orders
 * tables so that each inline foreign key names a table that already exists: standalone tables
 * first, then projects and resources, then the tables that hang off them, activities, and the rows
 * that hang off activities. The resource-levelling scenarios and their audit tables refer to each
 * other in a cycle, so five of their constraints are added at the end, after the indexes. Down
 * drops the constraints that would block its order, then drops each table before the tables it
 * references.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FacadePM.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Licence data has no foreign keys, so it can be created first. Status, Edition,
            // DeploymentType and Source are bare integers with no check constraint, so the
            // database accepts any number and only code gives them meaning. Every date column is
            // nullable TEXT, so the schema itself requires none of the trial, activation, expiry
            // or renewal dates.
            migrationBuilder.CreateTable(
                name: "ApplicationLicences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Edition = table.Column<int>(type: "INTEGER", nullable: false),
                    DeploymentType = table.Column<int>(type: "INTEGER", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    TrialStartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TrialEndsAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActivatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExpiresAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RenewalDueAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SupportExpiresAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MaxUsers = table.Column<int>(type: "INTEGER", nullable: true),
                    MaxActiveProjects = table.Column<int>(type: "INTEGER", nullable: true),
                    SupportPlan = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ActivationCodeHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ActivationReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Every table here gets an INTEGER primary key named PK_<table> with SQLite
                    // AUTOINCREMENT. Ids therefore only grow, and an id freed by a delete is never
                    // handed out again: the next value comes from SQLite's sqlite_sequence
                    // bookkeeping, not from the largest id still present.
                    table.PrimaryKey("PK_ApplicationLicences", x => x.Id);
                });

            // Key-value settings. Value is required, unbounded TEXT, so an unset setting is
            // represented by the row's absence rather than a null value. The unique index on Key
            // is created further down, with the other indexes.
            migrationBuilder.CreateTable(
                name: "ApplicationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedByName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // UpdatedByUserId is a plain integer with no foreign key to LocalUsers, so
                    // deleting a user leaves these fields as they are, still naming that user's id
                    // and copied name.
                    table.PrimaryKey("PK_ApplicationSettings", x => x.Id);
                });

            // Audit rows identify their subject only by EntityType text and an optional EntityId
            // number, with no foreign key, so one table can log any entity type and entries
            // outlive the rows they describe.
            migrationBuilder.CreateTable(
                name: "AuditLogEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: true),
                    Action = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ChangesJson = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ChangedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // ChangesJson is unbounded TEXT; SQLite stores it as a string and does not
                    // check that it is JSON. No index is created on EntityType, EntityId or
                    // ChangedAtUtc, so finding the history of one entity scans the whole table.
                    table.PrimaryKey("PK_AuditLogEntries", x => x.Id);
                });

            // Cost codes are global, not per project: Code must be unique across the table,
            // through IX_CostCodes_Code created below.
            migrationBuilder.CreateTable(
                name: "CostCodes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // IsActive and IsArchived are separate 0/1 flags, and ArchivedAt is an
                    // optional time; nothing in the schema ties ArchivedAt to IsArchived, so the
                    // two agree only as far as writes keep them so.
                    table.PrimaryKey("PK_CostCodes", x => x.Id);
                });

            // Backup records locate their file by path, up to 1000 characters in the model.
            // BackupKind and Status are free text of up to 40 and 80 characters rather than
            // integers, so their allowed values are whatever strings the writer uses.
            migrationBuilder.CreateTable(
                name: "DatabaseBackupRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BackupKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    BackupFilePath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    SourceDatabasePath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    LatestMigration = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    AppVersion = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    CreatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedByUserName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // FileSizeBytes is a 64-bit integer, so files larger than 2 GB fit. The
                    // creator is kept as an id and a copied name with no foreign key, so a record
                    // keeps naming its creator after that user is gone.
                    table.PrimaryKey("PK_DatabaseBackupRecords", x => x.Id);
                });

            // Employees hold only a name and an archive flag. Their one inbound link, from
            // ProjectWbsNodes.ResponsibleEmployeeId, has no delete action, so an employee still
            // named as responsible for a node cannot be deleted while SQLite enforces foreign
            // keys.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Employees", x => x.Id);
                });

            // Local accounts. PasswordHash is required, unbounded TEXT, and its format is whatever
            // the writing code produces. UserName is capped at 100 in the model and unique through
            // IX_LocalUsers_UserName, created below.
            migrationBuilder.CreateTable(
                name: "LocalUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordChangedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastLoginAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalUsers", x => x.Id);
                });

            // Calendars come before Projects because a project may point at one. WorkingDaysMask
            // is a single required integer whose encoding lives in the code that reads it.
            // IsDefault is a plain flag with no unique constraint, so the database allows several
            // calendars flagged as default, or none.
            migrationBuilder.CreateTable(
                name: "ProjectCalendars",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WorkingDaysMask = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectCalendars", x => x.Id);
                });

            // Resource master data. ResourceCode is required but, unlike cost codes and project
            // numbers, has no unique index, so duplicate codes are not refused by the database.
            // Decimal columns such as CostRate are stored as TEXT, which keeps their exact digits,
            // but a raw SQL comparison on them compares strings, so '10.5' sorts before '9'.
            migrationBuilder.CreateTable(
                name: "Resources",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ResourceType = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceKind = table.Column<int>(type: "INTEGER", nullable: false),
                    UnitOfMeasure = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    OwningOrganisation = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    HomeLocation = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    DefaultAvailabilityPerDay = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsCapacityTracked = table.Column<bool>(type: "INTEGER", nullable: false),
                    StandardCapacityPerDay = table.Column<decimal>(type: "TEXT", nullable: true),
                    StandardHoursPerDay = table.Column<decimal>(type: "TEXT", nullable: true),
                    CostRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CostRateUnit = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    EffectiveFrom = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    EffectiveTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExternalReference = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // EffectiveFrom and EffectiveTo are DateOnly values stored as yyyy-MM-dd text
                    // and both nullable, so an open-ended range has a null end. Seven child tables
                    // below, and several link columns in others, point back at this table.
                    table.PrimaryKey("PK_Resources", x => x.Id);
                });

            // One row per update-installation transaction, with no foreign keys in or out, so the
            // history survives changes to every other table. TransactionId holds 36 characters,
            // the length of a hyphenated GUID string, matching the TransactionId carried by the
            // backup, handoff and shutdown requests; it has no unique index, so uniqueness rests
            // on how ids are generated.
            migrationBuilder.CreateTable(
                name: "UpdateInstallationTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TransactionId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    InstalledVersion = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    TargetVersion = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Channel = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ReleaseId = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    TrustedReleaseFingerprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    InstallerFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    InstallerSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    InstallerSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PublisherSubject = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    VerificationEvidenceSummary = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    ActiveSlot = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSafeCompletedStep = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    BackupStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    HandoffStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ShutdownStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    RestartStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    HealthCheckStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FailedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    InitiatingAdministratorUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    InitiatingAdministratorUserName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    FailureCategory = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    FailureSummary = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    InstallerReverified = table.Column<bool>(type: "INTEGER", nullable: false),
                    InstallerReverifiedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BackupFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    BackupSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    BackupSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    BackupCreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BackupVerifiedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BackupVerificationVersion = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    BackupRetentionCategory = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    BackupSourceProvider = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    BackupSourceIdentity = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    BackupRecordId = table.Column<int>(type: "INTEGER", nullable: true),
                    BackupOperationId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    BackupOperationStartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HandoffContractFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    HandoffContractSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    HandoffContractSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    HandoffContractCreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HandoffContractVerifiedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HandoffContractSchemaVersion = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    HandoffOperationId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    HandoffOperationStartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ShutdownOperationId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    ShutdownOperationStartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ShutdownRequestedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ShutdownBoundaryAcceptedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ShutdownFailureCategory = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    ShutdownFailureSummary = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // The release, installer, publisher and per-step status columns are required,
                    // while everything about backup, handoff contract and shutdown is nullable; a
                    // new row must already name its release and installer and give each step a
                    // status string. Hash columns hold 64 characters, the hex length of a SHA-256
                    // digest, matching the Sha256 field of UpdateHandoffFile. State is an integer,
                    // while the step statuses are short text.
                    table.PrimaryKey("PK_UpdateInstallationTransactions", x => x.Id);
                });

            // One row per role a user holds. Role is an integer, and there is no unique index on
            // the pair of LocalUserId and Role, so the same role can be stored twice for one user.
            migrationBuilder.CreateTable(
                name: "LocalUserRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocalUserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Only IX_LocalUserRoles_LocalUserId is added below, so reading a user's roles
                    // uses an index, but no index covers searching by Role.
                    table.PrimaryKey("PK_LocalUserRoles", x => x.Id);
                    // Cascade: deleting a LocalUsers row deletes its role rows in the same
                    // statement, so no orphaned roles remain.
                    table.ForeignKey(
                        name: "FK_LocalUserRoles_LocalUsers_LocalUserId",
                        column: x => x.LocalUserId,
                        principalTable: "LocalUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-date entries for one calendar: Date is a DateOnly stored as text and
            // IsWorkingDay a 0/1 flag. No unique index covers the calendar and date together, so
            // two entries for the same date can coexist.
            migrationBuilder.CreateTable(
                name: "ProjectCalendarExceptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectCalendarId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    IsWorkingDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectCalendarExceptions", x => x.Id);
                    // Exceptions belong to their calendar and are deleted with it.
                    table.ForeignKey(
                        name: "FK_ProjectCalendarExceptions_ProjectCalendars_ProjectCalendarId",
                        column: x => x.ProjectCalendarId,
                        principalTable: "ProjectCalendars",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Projects follow ProjectCalendars because of the optional calendar link. Planned
            // start and finish are required DateOnly values, and no check keeps the finish on or
            // after the start.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProjectNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ClientName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Location = table.Column<string>(type: "TEXT", maxLength: 250, nullable: false),
                    PlannedStartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    MustFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualStartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ScheduleDataDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ProjectCalendarId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Each ProjectId foreign key declared further down cascades from this table,
                    // so deleting a project deletes its buildings, activities, documents, claims,
                    // baselines, risks and audits with it.
                    table.PrimaryKey("PK_Projects", x => x.Id);
                    // No onDelete is given, so the database takes no action: deleting a calendar
                    // still used by a project is refused while foreign keys are enforced. EF Core
                    // may still null such a key on projects it is tracking before it sends the
                    // delete, but the database never does.
                    table.ForeignKey(
                        name: "FK_Projects_ProjectCalendars_ProjectCalendarId",
                        column: x => x.ProjectCalendarId,
                        principalTable: "ProjectCalendars",
                        principalColumn: "Id");
                });

            // Date ranges for one resource, with an integer ExceptionType. CapacityPerDay is
            // nullable, so a row can record a period without a capacity figure; StartDate and
            // FinishDate are both required, and no check orders them.
            migrationBuilder.CreateTable(
                name: "ResourceAvailabilityExceptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExceptionType = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    FinishDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    CapacityPerDay = table.Column<decimal>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceAvailabilityExceptions", x => x.Id);
                    // Exceptions, like competencies, equipment profiles and rates below, cascade
                    // from Resources, so deleting a resource deletes all of them.
                    table.ForeignKey(
                        name: "FK_ResourceAvailabilityExceptions_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Qualifications held by a resource. CompetencyType is free text while
            // VerificationState is an integer; IssueDate and ExpiryDate are both optional.
            migrationBuilder.CreateTable(
                name: "ResourceCompetencies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    CompetencyType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    IssueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExpiryDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    VerificationState = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceCompetencies", x => x.Id);
                    // Competencies go with their resource; there is no index on ExpiryDate, so
                    // finding competencies that lapse by a given day scans the table.
                    table.ForeignKey(
                        name: "FK_ResourceCompetencies_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join rows that build a crew from other resources, with a decimal Quantity per
            // member. EffectiveFrom is required and EffectiveTo optional, so an open-ended
            // membership has a null end.
            migrationBuilder.CreateTable(
                name: "ResourceCrewMembers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CrewResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ComponentResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Responsibility = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    EffectiveFrom = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceCrewMembers", x => x.Id);
                    // Deleting the member resource removes the membership; SQLite accepts this
                    // second cascade path from Resources to the same table.
                    table.ForeignKey(
                        name: "FK_ResourceCrewMembers_Resources_ComponentResourceId",
                        column: x => x.ComponentResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the crew resource also removes its memberships, so a membership
                    // disappears when either end goes.
                    table.ForeignKey(
                        name: "FK_ResourceCrewMembers_Resources_CrewResourceId",
                        column: x => x.CrewResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Extra detail for equipment resources: asset, make, serial, capacity and reach are
            // all optional text, and the service and inspection dates are all optional.
            migrationBuilder.CreateTable(
                name: "ResourceEquipmentProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssetNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    MakeModel = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    CapacityOrSwl = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    Reach = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    LastServiceDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    NextServiceDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    LastInspectionDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    NextInspectionDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    OperationalStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceEquipmentProfiles", x => x.Id);
                    // Profiles cascade from their resource. The index built on ResourceId below is
                    // unique, so a resource has at most one profile and a second insert for the
                    // same resource fails.
                    table.ForeignKey(
                        name: "FK_ResourceEquipmentProfiles_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Dated rate history per resource. Nothing prevents two rates with overlapping ranges
            // for one resource: a rate from day 1 with a null end and another from day 100 both
            // cover day 150, so choosing the rate for a date is left to the reader.
            migrationBuilder.CreateTable(
                name: "ResourceRates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    EffectiveFrom = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    RateUnit = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    SourceReference = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceRates", x => x.Id);
                    // Rates go with their resource.
                    table.ForeignKey(
                        name: "FK_ResourceRates_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Budget lines per project, with an optional global cost code. The original,
            // variation, revised, committed, actual and forecast amounts are independent required
            // decimals; the schema derives none of them from the others, so the stored figures are
            // whatever the writer put there.
            migrationBuilder.CreateTable(
                name: "BudgetItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    CostCodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    BudgetItemType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitOfMeasure = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    OriginalRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    OriginalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ApprovedVariationAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    RevisedAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CommittedCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    ForecastCostToComplete = table.Column<decimal>(type: "TEXT", nullable: false),
                    ForecastFinalCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BudgetItems", x => x.Id);
                    // Optional link to a cost code with no delete action: a cost code still used
                    // by a budget item cannot be deleted while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_BudgetItems_CostCodes_CostCodeId",
                        column: x => x.CostCodeId,
                        principalTable: "CostCodes",
                        principalColumn: "Id");
                    // Budget items go with their project. Activities and claim lines point at
                    // budget items without a delete action, so a single budget item still named by
                    // them cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_BudgetItems_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Top of the location chain project, building, elevation, zone; each level cascades
            // from the one above.
            migrationBuilder.CreateTable(
                name: "Buildings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Buildings", x => x.Id);
                    // Deleting a building cascades to its elevations and, through them, to their
                    // zones.
                    table.ForeignKey(
                        name: "FK_Buildings_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Forecast and actual amounts for a period of one project, with an integer
            // CashFlowType. PeriodStart, PeriodEnd and ForecastDate are separate required dates,
            // and nothing stops overlapping periods for the same project and type.
            migrationBuilder.CreateTable(
                name: "CashFlowForecasts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    CashFlowType = table.Column<int>(type: "INTEGER", nullable: false),
                    ForecastDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PeriodStart = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ForecastAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashFlowForecasts", x => x.Id);
                    // Forecasts go with their project; no index covers the period dates.
                    table.ForeignKey(
                        name: "FK_CashFlowForecasts_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Project-level EVM defaults. DefaultRuleOfCredit is an integer, and
            // EvmActivityControls and EvmMeasurementRows below each carry their own RuleOfCredit
            // per activity.
            migrationBuilder.CreateTable(
                name: "EvmProjectSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultRuleOfCredit = table.Column<int>(type: "INTEGER", nullable: false),
                    DataDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EvmProjectSettings", x => x.Id);
                    // Settings go with their project; the index on ProjectId created below is
                    // unique, so there is at most one settings row per project.
                    table.ForeignKey(
                        name: "FK_EvmProjectSettings_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Payment claims. ClaimNumber is required but not unique, not even within a project.
            // Gross, retention, tax, net, certified and paid are separate required decimals, so
            // the database does not compute the net figure from the others.
            migrationBuilder.CreateTable(
                name: "ProgressClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClaimNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ClaimPeriodStart = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ClaimPeriodEnd = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ClaimDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    GrossClaimAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    RetentionAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetClaimAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CertifiedAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaidAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProgressClaims", x => x.Id);
                    // Claims go with their project, and their lines follow through the cascade
                    // declared on ProgressClaimLines.
                    table.ForeignKey(
                        name: "FK_ProgressClaims_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The document register. Revision here is a required text field, while the revision
            // history lives in ProjectDocumentRevisions with its own IsCurrentRevision flag; the
            // schema does not make the two agree.
            migrationBuilder.CreateTable(
                name: "ProjectDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 250, nullable: false),
                    DocumentType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Discipline = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Originator = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Revision = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    DateReceived = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    DateIssued = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectDocuments", x => x.Id);
                    // Documents go with their project. RFIs and submittals link to documents
                    // without a delete action, so a document they still name cannot be deleted by
                    // itself.
                    table.ForeignKey(
                        name: "FK_ProjectDocuments_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The work breakdown tree: ParentId points back into this table, so nodes nest to any
            // depth, and a null ParentId means the node has no parent. The schema does not stop a
            // node from naming itself or one of its descendants as parent.
            migrationBuilder.CreateTable(
                name: "ProjectWbsNodes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentId = table.Column<int>(type: "INTEGER", nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    ManualCode = table.Column<bool>(type: "INTEGER", nullable: false),
                    ResponsibleEmployeeId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectWbsNodes", x => x.Id);
                    // Optional responsible employee with no delete action, which is the link that
                    // keeps a named employee from being deleted.
                    table.ForeignKey(
                        name: "FK_ProjectWbsNodes_Employees_ResponsibleEmployeeId",
                        column: x => x.ResponsibleEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id");
                    // Self-reference with no delete action: deleting a node that still has
                    // children is refused while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_ProjectWbsNodes_ProjectWbsNodes_ParentId",
                        column: x => x.ParentId,
                        principalTable: "ProjectWbsNodes",
                        principalColumn: "Id");
                    // Deleting the project removes every node of its tree through this cascade,
                    // parents and children together.
                    table.ForeignKey(
                        name: "FK_ProjectWbsNodes_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Captured schedules per project; the activity-level detail goes into
            // ScheduleBaselineActivitySnapshots. CapturedAt and CreatedAt are separate required
            // times, and BaselineNumber has no unique index.
            migrationBuilder.CreateTable(
                name: "ScheduleBaselines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    BaselineNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    CapturedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CapturedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleBaselines", x => x.Id);
                    // Baselines go with their project; their snapshots, EVM runs and assignments
                    // cascade from them in turn.
                    table.ForeignKey(
                        name: "FK_ScheduleBaselines_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One application of schedule changes, with per-activity lines in
            // ScheduleChangeApplyAuditRows. CurrentFinishBeforeApply, ProposedFinish and
            // WorkingDayImprovement are nullable, while the applied and skipped counts are
            // required.
            migrationBuilder.CreateTable(
                name: "ScheduleChangeApplyAudits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    AppliedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AppliedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    SourceProposalType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    CurrentFinishBeforeApply = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ProposedFinish = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    WorkingDayImprovement = table.Column<int>(type: "INTEGER", nullable: true),
                    ActivitiesApplied = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivitiesSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleChangeApplyAudits", x => x.Id);
                    // Apply audits go with their project. Approval records and resource-levelling
                    // scenarios point here without a delete action, while reversal audits cascade
                    // from here.
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApplyAudits_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Issue log for printed schedules. RevisionCode is short text of up to 30 characters
            // with no unique index per project, and IssueStatus is free text rather than an
            // integer.
            migrationBuilder.CreateTable(
                name: "SchedulePrintRevisions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    RevisionCode = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    IssueDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DataDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    IssueStatus = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    PreparedBy = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    CheckedBy = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    ApprovedBy = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SchedulePrintRevisions", x => x.Id);
                    // Print revisions go with their project.
                    table.ForeignKey(
                        name: "FK_SchedulePrintRevisions_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Middle of the location chain. Orientation is required free text, so no list of
            // allowed values is enforced.
            migrationBuilder.CreateTable(
                name: "Elevations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BuildingId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Orientation = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Elevations", x => x.Id);
                    // Elevations cascade from their building, and zones cascade from elevations.
                    table.ForeignKey(
                        name: "FK_Elevations_Buildings_BuildingId",
                        column: x => x.BuildingId,
                        principalTable: "Buildings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Revision history per document. ProjectId is stored again beside ProjectDocumentId,
            // so a revision has two cascade parents, and nothing checks that its ProjectId equals
            // its document's ProjectId.
            migrationBuilder.CreateTable(
                name: "ProjectDocumentRevisions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectDocumentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Revision = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReviewDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Comments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    StatusDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsCurrentRevision = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectDocumentRevisions", x => x.Id);
                    // Deleting the document deletes its revisions.
                    table.ForeignKey(
                        name: "FK_ProjectDocumentRevisions_ProjectDocuments_ProjectDocumentId",
                        column: x => x.ProjectDocumentId,
                        principalTable: "ProjectDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the project deletes the revisions directly as well; SQLite accepts
                    // both cascade paths.
                    table.ForeignKey(
                        name: "FK_ProjectDocumentRevisions_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Requests for information. RfiNumber has no unique index; Question and
            // ResponseSummary allow up to 4000 characters in the model.
            migrationBuilder.CreateTable(
                name: "ProjectRfis",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    RfiNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 250, nullable: false),
                    Question = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    Discipline = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    RaisedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    DateRaised = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ResponseDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ResponseSummary = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    LinkedProjectDocumentId = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectRfis", x => x.Id);
                    // Optional link to a document with no delete action.
                    table.ForeignKey(
                        name: "FK_ProjectRfis_ProjectDocuments_LinkedProjectDocumentId",
                        column: x => x.LinkedProjectDocumentId,
                        principalTable: "ProjectDocuments",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ProjectRfis_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds nothing but a required WBS node link.
            migrationBuilder.CreateTable(
                name: "ProgrammeLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WbsNodeId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProgrammeLines", x => x.Id);
                    // Deleting a WBS node deletes its programme lines.
                    table.ForeignKey(
                        name: "FK_ProgrammeLines_ProjectWbsNodes_WbsNodeId",
                        column: x => x.WbsNodeId,
                        principalTable: "ProjectWbsNodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A stored EVM measurement for one data date against one baseline. Budget at
            // completion, planned value, earned value and actual cost are kept as totals, with the
            // per-activity breakdown in EvmMeasurementRows.
            migrationBuilder.CreateTable(
                name: "EvmMeasurementRuns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ScheduleBaselineId = table.Column<int>(type: "INTEGER", nullable: false),
                    DataDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    CapturedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    CapturedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    BudgetAtCompletion = table.Column<decimal>(type: "TEXT", nullable: false),
                    PlannedValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    EarnedValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EvmMeasurementRuns", x => x.Id);
                    // Runs go with their project.
                    table.ForeignKey(
                        name: "FK_EvmMeasurementRuns_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The baseline link is required and cascades, so deleting a baseline deletes
                    // every run measured against it and, through the next cascade, their rows.
                    table.ForeignKey(
                        name: "FK_EvmMeasurementRuns_ScheduleBaselines_ScheduleBaselineId",
                        column: x => x.ScheduleBaselineId,
                        principalTable: "ScheduleBaselines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a project to a baseline under an integer AssignmentType. No unique index
            // covers the project and type together, so the database allows two assignments of the
            // same type for one project.
            migrationBuilder.CreateTable(
                name: "ProjectScheduleBaselineAssignments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssignmentType = table.Column<int>(type: "INTEGER", nullable: false),
                    ScheduleBaselineId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssignedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AssignedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    AssignedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectScheduleBaselineAssignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProjectScheduleBaselineAssignments_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from the baseline: deleting it also deletes its assignments, unlike
                    // the history table below, whose baseline links have no delete action.
                    table.ForeignKey(
                        name: "FK_ProjectScheduleBaselineAssignments_ScheduleBaselines_ScheduleBaselineId",
                        column: x => x.ScheduleBaselineId,
                        principalTable: "ScheduleBaselines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Copy of each activity at capture time: code, name and location names are stored as
            // text, so they do not follow later renames.
            migrationBuilder.CreateTable(
                name: "ScheduleBaselineActivitySnapshots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScheduleBaselineId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ActivityName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    BuildingName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ElevationName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ZoneName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    PlannedStart = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedFinish = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ActualStart = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualFinish = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ProgressPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    CalendarDayDuration = table.Column<int>(type: "INTEGER", nullable: false),
                    WorkingDayDuration = table.Column<int>(type: "INTEGER", nullable: false),
                    PredecessorSummary = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsBlockedAtCapture = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleBaselineActivitySnapshots", x => x.Id);
                    // Only the baseline link is a foreign key. ActivityId and ProjectId are plain
                    // integers, so snapshots survive deletion of the activity; deleting a project
                    // still removes them, through its baselines.
                    table.ForeignKey(
                        name: "FK_ScheduleBaselineActivitySnapshots_ScheduleBaselines_ScheduleBaselineId",
                        column: x => x.ScheduleBaselineId,
                        principalTable: "ScheduleBaselines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Change log for baseline assignments, holding the ids and the copied names of the
            // previous and the new baseline.
            migrationBuilder.CreateTable(
                name: "ScheduleBaselineAssignmentHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssignmentType = table.Column<int>(type: "INTEGER", nullable: false),
                    PreviousScheduleBaselineId = table.Column<int>(type: "INTEGER", nullable: true),
                    PreviousBaselineName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    NewScheduleBaselineId = table.Column<int>(type: "INTEGER", nullable: true),
                    NewBaselineName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ChangeType = table.Column<int>(type: "INTEGER", nullable: false),
                    ChangedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ChangedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    ChangedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleBaselineAssignmentHistories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ScheduleBaselineAssignmentHistories_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Optional link with no delete action: a baseline still named here as the new
                    // one cannot be deleted while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_ScheduleBaselineAssignmentHistories_ScheduleBaselines_NewScheduleBaselineId",
                        column: x => x.NewScheduleBaselineId,
                        principalTable: "ScheduleBaselines",
                        principalColumn: "Id");
                    // The same holds for the previous baseline. The copied PreviousBaselineName
                    // and NewBaselineName keep the history readable.
                    table.ForeignKey(
                        name: "FK_ScheduleBaselineAssignmentHistories_ScheduleBaselines_PreviousScheduleBaselineId",
                        column: x => x.PreviousScheduleBaselineId,
                        principalTable: "ScheduleBaselines",
                        principalColumn: "Id");
                });

            // An approval package for proposed schedule changes: counts of affected activities and
            // warnings, the option flags and thresholds it was built with, and an integer Status.
            migrationBuilder.CreateTable(
                name: "ScheduleChangeApprovalRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    IncludeBaselineWarning = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowNoFinishImpactChanges = table.Column<bool>(type: "INTEGER", nullable: false),
                    CurrentCalculatedFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ProposedScenarioFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    WorkingDayImprovement = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposedActivityChangeCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CriticalActivityCountAffected = table.Column<int>(type: "INTEGER", nullable: false),
                    NearCriticalActivityCountAffected = table.Column<int>(type: "INTEGER", nullable: false),
                    WarningCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    NearCriticalThresholdWorkingDays = table.Column<int>(type: "INTEGER", nullable: false),
                    RecoveryWorkingDays = table.Column<int>(type: "INTEGER", nullable: false),
                    ApplyToHighPriorityDelayedActivities = table.Column<bool>(type: "INTEGER", nullable: false),
                    ApplyOnlyToCriticalAndNearCriticalActivities = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ReviewComments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ReviewedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ScheduleChangeApplyAuditId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleChangeApprovalRecords", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApprovalRecords_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Optional link to the apply audit with no delete action, so an apply audit
                    // named by an approval record cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApprovalRecords_ScheduleChangeApplyAudits_ScheduleChangeApplyAuditId",
                        column: x => x.ScheduleChangeApplyAuditId,
                        principalTable: "ScheduleChangeApplyAudits",
                        principalColumn: "Id");
                });

            // Records the reversal of one apply audit, with reversed and skipped counts. Nothing
            // prevents several reversals of the same apply audit.
            migrationBuilder.CreateTable(
                name: "ScheduleChangeReversalAudits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScheduleChangeApplyAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivitiesReversed = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivitiesSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    WarningSummary = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ReversedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReversedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleChangeReversalAudits", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ScheduleChangeReversalAudits_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Required and cascading: deleting an apply audit deletes its reversal
                    // records.
                    table.ForeignKey(
                        name: "FK_ScheduleChangeReversalAudits_ScheduleChangeApplyAudits_ScheduleChangeApplyAuditId",
                        column: x => x.ScheduleChangeApplyAuditId,
                        principalTable: "ScheduleChangeApplyAudits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lowest location level, bounded by level and gridline ranges held as text. Because
            // they are text, comparing them in SQL is alphabetical, so '10' sorts before '9'.
            migrationBuilder.CreateTable(
                name: "Zones",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ElevationId = table.Column<int>(type: "INTEGER", nullable: false),
                    LevelFrom = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    LevelTo = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    GridlineFrom = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    GridlineTo = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Zones", x => x.Id);
                    // Zones cascade from their elevation. Activities, inspections, defects, safety
                    // observations and ITP handover items point at zones without a delete action,
                    // so a zone still named by any of them cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_Zones_Elevations_ElevationId",
                        column: x => x.ElevationId,
                        principalTable: "Elevations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Review log per document. Revision is also copied as text beside the optional
            // revision link.
            migrationBuilder.CreateTable(
                name: "ProjectDocumentReviewHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectDocumentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectDocumentRevisionId = table.Column<int>(type: "INTEGER", nullable: true),
                    Revision = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReviewDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Comments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectDocumentReviewHistories", x => x.Id);
                    // Optional link to the revision, with no delete action.
                    table.ForeignKey(
                        name: "FK_ProjectDocumentReviewHistories_ProjectDocumentRevisions_ProjectDocumentRevisionId",
                        column: x => x.ProjectDocumentRevisionId,
                        principalTable: "ProjectDocumentRevisions",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ProjectDocumentReviewHistories_ProjectDocuments_ProjectDocumentId",
                        column: x => x.ProjectDocumentId,
                        principalTable: "ProjectDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProjectDocumentReviewHistories_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Status history per RFI, with the RFI and the project both as cascade parents.
            migrationBuilder.CreateTable(
                name: "ProjectRfiHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectRfiId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ResponseDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActionBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponseSummary = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    Comments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectRfiHistories", x => x.Id);
                    // Deleting an RFI deletes its history.
                    table.ForeignKey(
                        name: "FK_ProjectRfiHistories_ProjectRfis_ProjectRfiId",
                        column: x => x.ProjectRfiId,
                        principalTable: "ProjectRfis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProjectRfiHistories_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Submittals may link to a document and to an RFI. Revision is required text, and the
            // review, response and closing dates are optional.
            migrationBuilder.CreateTable(
                name: "ProjectSubmittals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    SubmittalNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 250, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    SubmittalType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    Discipline = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    SubmittedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Supplier = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    DateSubmitted = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ReviewDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ResponseDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Revision = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ResponseSummary = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    LinkedProjectDocumentId = table.Column<int>(type: "INTEGER", nullable: true),
                    LinkedProjectRfiId = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectSubmittals", x => x.Id);
                    // Optional document link with no delete action.
                    table.ForeignKey(
                        name: "FK_ProjectSubmittals_ProjectDocuments_LinkedProjectDocumentId",
                        column: x => x.LinkedProjectDocumentId,
                        principalTable: "ProjectDocuments",
                        principalColumn: "Id");
                    // Optional RFI link, also with no delete action, so an RFI still named by a
                    // submittal cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_ProjectSubmittals_ProjectRfis_LinkedProjectRfiId",
                        column: x => x.LinkedProjectRfiId,
                        principalTable: "ProjectRfis",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ProjectSubmittals_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The central schedule entity. It comes after Zones, BudgetItems and ProjectWbsNodes
            // because it references all three. PercentComplete, the quantities and the dates are
            // independent columns; the database derives none of them from the others.
            migrationBuilder.CreateTable(
                name: "FacadeActivities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: true),
                    ActivityCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ActivityType = table.Column<int>(type: "INTEGER", nullable: false),
                    BudgetItemId = table.Column<int>(type: "INTEGER", nullable: true),
                    WbsNodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    UnitOfMeasure = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PlannedStartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedDurationDays = table.Column<int>(type: "INTEGER", nullable: true),
                    DurationBasis = table.Column<int>(type: "INTEGER", nullable: false),
                    DurationSource = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDurationManuallyOverridden = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConstraintType = table.Column<int>(type: "INTEGER", nullable: false),
                    ConstraintDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualStartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PlannedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    PercentComplete = table.Column<decimal>(type: "TEXT", nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FacadeActivities", x => x.Id);
                    // A budget item still linked from an activity cannot be deleted by itself, and
                    // the database does not clear the link.
                    table.ForeignKey(
                        name: "FK_FacadeActivities_BudgetItems_BudgetItemId",
                        column: x => x.BudgetItemId,
                        principalTable: "BudgetItems",
                        principalColumn: "Id");
                    // The WBS node link works the same way: optional, with no delete action.
                    table.ForeignKey(
                        name: "FK_FacadeActivities_ProjectWbsNodes_WbsNodeId",
                        column: x => x.WbsNodeId,
                        principalTable: "ProjectWbsNodes",
                        principalColumn: "Id");
                    // Deleting the project deletes its activities. Each activity's own cascades
                    // then remove its requirements, EVM controls and rows, relationships, progress
                    // updates, usages, allocations, bookings and schedule-change rows.
                    table.ForeignKey(
                        name: "FK_FacadeActivities_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The zone link is optional with no delete action; only the project link
                    // cascades.
                    table.ForeignKey(
                        name: "FK_FacadeActivities_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "Id");
                });

            // Status history per submittal, matching the RFI history table except for
            // ReviewDueDate in place of DueDate.
            migrationBuilder.CreateTable(
                name: "ProjectSubmittalHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectSubmittalId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReviewDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ResponseDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActionBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResponseSummary = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    Comments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectSubmittalHistories", x => x.Id);
                    // Deleting a submittal deletes its history.
                    table.ForeignKey(
                        name: "FK_ProjectSubmittalHistories_ProjectSubmittals_ProjectSubmittalId",
                        column: x => x.ProjectSubmittalId,
                        principalTable: "ProjectSubmittals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProjectSubmittalHistories_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Free-text log entries for a project, optionally tied to one activity or one WBS
            // node. CreatedByUserId is required but is not a foreign key to LocalUsers;
            // CreatedByName is copied beside it.
            migrationBuilder.CreateTable(
                name: "ActivityLogEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    WbsNodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    EntryType = table.Column<int>(type: "INTEGER", nullable: false),
                    Body = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    CreatedByUserId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedByName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActivityLogEntries", x => x.Id);
                    // The activity and node links have no delete action, so an activity or node
                    // with log entries cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_ActivityLogEntries_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ActivityLogEntries_ProjectWbsNodes_WbsNodeId",
                        column: x => x.WbsNodeId,
                        principalTable: "ProjectWbsNodes",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ActivityLogEntries_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // What an activity needs from a resource, with its own planned dates and units per
            // day. It has three cascade parents: project, activity and resource.
            migrationBuilder.CreateTable(
                name: "ActivityResourceRequirements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    RequiredQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitsPerDay = table.Column<decimal>(type: "TEXT", nullable: false),
                    PlannedStartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActivityResourceRequirements", x => x.Id);
                    // Deleting an activity deletes its requirements.
                    table.ForeignKey(
                        name: "FK_ActivityResourceRequirements_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ActivityResourceRequirements_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Requirements also cascade from their resource. Allocations, bookings and
                    // scenario rows refer to requirements without a delete action, so when a
                    // cascade removes a requirement still named by such a row, and that row is not
                    // removed in the same delete, the delete fails while foreign keys are
                    // enforced.
                    table.ForeignKey(
                        name: "FK_ActivityResourceRequirements_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-activity EVM inputs: budget at completion, actual cost, an integer rule of
            // credit and an optional manual earned percentage.
            migrationBuilder.CreateTable(
                name: "EvmActivityControls",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    BudgetAtCompletion = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    RuleOfCredit = table.Column<int>(type: "INTEGER", nullable: false),
                    ManualEarnedPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EvmActivityControls", x => x.Id);
                    // Controls cascade from their activity; the unique index on project and
                    // activity, created below, allows one control per activity.
                    table.ForeignKey(
                        name: "FK_EvmActivityControls_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EvmActivityControls_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-activity lines of a measurement run, with the activity code and name copied as
            // text. Percents and values are both stored, so a line keeps its captured numbers even
            // if the activity's controls change later.
            migrationBuilder.CreateTable(
                name: "EvmMeasurementRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EvmMeasurementRunId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ActivityName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RuleOfCredit = table.Column<int>(type: "INTEGER", nullable: false),
                    BudgetAtCompletion = table.Column<decimal>(type: "TEXT", nullable: false),
                    PlannedPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    EarnedPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    PlannedValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    EarnedValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualCost = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EvmMeasurementRows", x => x.Id);
                    // Lines cascade from their run.
                    table.ForeignKey(
                        name: "FK_EvmMeasurementRows_EvmMeasurementRuns_EvmMeasurementRunId",
                        column: x => x.EvmMeasurementRunId,
                        principalTable: "EvmMeasurementRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The activity link also cascades, so deleting an activity removes its lines
                    // from every past run while the run's totals stay as stored.
                    table.ForeignKey(
                        name: "FK_EvmMeasurementRows_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EvmMeasurementRows_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Logic links between activities. RelationshipType and LagBasis are integers, and
            // LagDays is a signed integer, so a negative lag can be stored. No index prevents the
            // same predecessor and successor pair from appearing twice.
            migrationBuilder.CreateTable(
                name: "FacadeActivityRelationships",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    PredecessorActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    SuccessorActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    RelationshipType = table.Column<int>(type: "INTEGER", nullable: false),
                    LagDays = table.Column<int>(type: "INTEGER", nullable: false),
                    LagBasis = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FacadeActivityRelationships", x => x.Id);
                    // Both activity links cascade, so deleting either end deletes the
                    // relationship.
                    table.ForeignKey(
                        name: "FK_FacadeActivityRelationships_FacadeActivities_PredecessorActivityId",
                        column: x => x.PredecessorActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_FacadeActivityRelationships_FacadeActivities_SuccessorActivityId",
                        column: x => x.SuccessorActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // With the project link as well, a relationship has three cascade parents.
                    table.ForeignKey(
                        name: "FK_FacadeActivityRelationships_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of a claim. Previous, current and total quantities and amounts are all stored,
            // and the schema does not compute the total: 40 previous and 10 current give a stored
            // total of 50 only if the writer stores 50.
            migrationBuilder.CreateTable(
                name: "ProgressClaimLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProgressClaimId = table.Column<int>(type: "INTEGER", nullable: false),
                    BudgetItemId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    UnitOfMeasure = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PreviousClaimedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrentClaimedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalClaimedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrentClaimAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalClaimedAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProgressClaimLines", x => x.Id);
                    // Optional links to a budget item and an activity, neither with a delete
                    // action.
                    table.ForeignKey(
                        name: "FK_ProgressClaimLines_BudgetItems_BudgetItemId",
                        column: x => x.BudgetItemId,
                        principalTable: "BudgetItems",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ProgressClaimLines_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    // Lines cascade from their claim.
                    table.ForeignKey(
                        name: "FK_ProgressClaimLines_ProgressClaims_ProgressClaimId",
                        column: x => x.ProgressClaimId,
                        principalTable: "ProgressClaims",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Dated progress entries per activity. CreatedBy and Comments have no length set in
            // the model, unlike most text columns in this schema.
            migrationBuilder.CreateTable(
                name: "ProgressUpdates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdateDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ActualQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    PercentComplete = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    LabourUsed = table.Column<decimal>(type: "TEXT", nullable: false),
                    EquipmentUsed = table.Column<decimal>(type: "TEXT", nullable: false),
                    Comments = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProgressUpdates", x => x.Id);
                    // Updates cascade from their activity.
                    table.ForeignKey(
                        name: "FK_ProgressUpdates_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Risk register with three probability-impact pairs, inherent, residual and target,
            // each a separate integer with no range check, so the scoring scale is enforced only
            // in code. ExposureDateSource is an integer beside the optional exposure dates.
            migrationBuilder.CreateTable(
                name: "ProjectRisks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    WbsNodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    RiskNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 250, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    Cause = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Consequence = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    TreatmentStrategy = table.Column<int>(type: "INTEGER", nullable: false),
                    InherentProbability = table.Column<int>(type: "INTEGER", nullable: false),
                    InherentImpact = table.Column<int>(type: "INTEGER", nullable: false),
                    ResidualProbability = table.Column<int>(type: "INTEGER", nullable: false),
                    ResidualImpact = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetProbability = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetImpact = table.Column<int>(type: "INTEGER", nullable: false),
                    RiskOwner = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    AccountableManager = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    IdentifiedDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ReviewDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExposureDateSource = table.Column<int>(type: "INTEGER", nullable: false),
                    ExposureStartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExposureFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExposureOverrideReason = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    TreatmentPlan = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    ContingencyPlan = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectRisks", x => x.Id);
                    // Optional links to an activity and a WBS node, without delete action; only
                    // the project link cascades.
                    table.ForeignKey(
                        name: "FK_ProjectRisks_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ProjectRisks_ProjectWbsNodes_WbsNodeId",
                        column: x => x.WbsNodeId,
                        principalTable: "ProjectWbsNodes",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ProjectRisks_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Inspections may be tied to a building, an elevation, a zone and an activity, each
            // optional. Nothing checks that a chosen zone lies in the chosen elevation or
            // building, or that these belong to the inspection's project.
            migrationBuilder.CreateTable(
                name: "QualityInspections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    BuildingId = table.Column<int>(type: "INTEGER", nullable: true),
                    ElevationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    InspectionNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    InspectionDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    InspectionType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    InspectorName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Result = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationReference = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QualityInspections", x => x.Id);
                    // None of the location or activity links has a delete action.
                    table.ForeignKey(
                        name: "FK_QualityInspections_Buildings_BuildingId",
                        column: x => x.BuildingId,
                        principalTable: "Buildings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityInspections_Elevations_ElevationId",
                        column: x => x.ElevationId,
                        principalTable: "Elevations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityInspections_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityInspections_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_QualityInspections_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "Id");
                });

            // Daily actual use of a resource on an activity, with idle and overtime quantities. No
            // unique index covers resource, activity and day together, so several rows for the
            // same day can exist.
            migrationBuilder.CreateTable(
                name: "ResourceActualUsages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    UsageDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ActualQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    IdleQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    OvertimeQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    DowntimeReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    EnteredBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceActualUsages", x => x.Id);
                    // Usages cascade from both their activity and their resource.
                    table.ForeignKey(
                        name: "FK_ResourceActualUsages_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ResourceActualUsages_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Observations have the same optional location and activity links as inspections and
            // defects. ObservationType, Severity and Status are integers; actions raised from an
            // observation live in SafetyActions, which cascade from here.
            migrationBuilder.CreateTable(
                name: "SafetyObservations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    BuildingId = table.Column<int>(type: "INTEGER", nullable: true),
                    ElevationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    ObservationNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ObservationDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ObservationType = table.Column<int>(type: "INTEGER", nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    LocationReference = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ReportedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SafetyObservations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SafetyObservations_Buildings_BuildingId",
                        column: x => x.BuildingId,
                        principalTable: "Buildings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_SafetyObservations_Elevations_ElevationId",
                        column: x => x.ElevationId,
                        principalTable: "Elevations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_SafetyObservations_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_SafetyObservations_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SafetyObservations_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "Id");
                });

            // Per-activity old and new planned dates of one apply. Classification and recovery
            // priority are stored as text labels, not codes.
            migrationBuilder.CreateTable(
                name: "ScheduleChangeApplyAuditRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScheduleChangeApplyAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ActivityName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ClassificationLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    RecoveryPriorityLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    OldPlannedStart = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    OldPlannedFinish = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    NewPlannedStart = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    NewPlannedFinish = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleChangeApplyAuditRows", x => x.Id);
                    // Both links cascade: deleting an activity removes its lines from past audits,
                    // while each audit's ActivitiesApplied and ActivitiesSkipped counts stay as
                    // stored.
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApplyAuditRows_FacadeActivities_ActivityId",
                        column: x => x.ActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApplyAuditRows_ScheduleChangeApplyAudits_ScheduleChangeApplyAuditId",
                        column: x => x.ScheduleChangeApplyAuditId,
                        principalTable: "ScheduleChangeApplyAudits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-activity proposals within an approval record. The proposed dates and
            // WorkingDayMovement are nullable, so a row can list an activity with no proposed
            // move; Reason and WarningNotes are required text.
            migrationBuilder.CreateTable(
                name: "ScheduleChangeApprovalRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScheduleChangeApprovalRecordId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ActivityName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ClassificationLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    RecoveryPriorityLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    CurrentPlannedStart = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    CurrentPlannedFinish = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ProposedPlannedStart = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ProposedPlannedFinish = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    WorkingDayMovement = table.Column<int>(type: "INTEGER", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    WarningNotes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleChangeApprovalRows", x => x.Id);
                    // Rows cascade from their activity and from their approval record.
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApprovalRows_FacadeActivities_ActivityId",
                        column: x => x.ActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ScheduleChangeApprovalRows_ScheduleChangeApprovalRecords_ScheduleChangeApprovalRecordId",
                        column: x => x.ScheduleChangeApprovalRecordId,
                        principalTable: "ScheduleChangeApprovalRecords",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Assignment of a resource to an activity, optionally tracing back to a requirement.
            // Planned, actual and remaining quantities are stored separately, so planned 20 and
            // actual 5 give a stored remaining of 15 only if written that way.
            migrationBuilder.CreateTable(
                name: "ResourceAllocations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityResourceRequirementId = table.Column<int>(type: "INTEGER", nullable: true),
                    AssignmentStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PlannedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    RemainingQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    PlannedStartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ActualStartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    UnitsPerDay = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceAllocations", x => x.Id);
                    // The requirement link is optional with no delete action; the activity and
                    // resource links cascade.
                    table.ForeignKey(
                        name: "FK_ResourceAllocations_ActivityResourceRequirements_ActivityResourceRequirementId",
                        column: x => x.ActivityResourceRequirementId,
                        principalTable: "ActivityResourceRequirements",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceAllocations_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ResourceAllocations_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Bookings of a resource for an activity. Mobilisation and demobilisation dates are
            // optional while booking start and finish are required, and no check orders them.
            migrationBuilder.CreateTable(
                name: "ResourceOperationalBookings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityResourceRequirementId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    BookingStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PlannedMobilisationDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PlannedDemobilisationDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    BookingStartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    BookingFinishDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ShiftOrWorkingHours = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ResponsiblePerson = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    SupplierReference = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceOperationalBookings", x => x.Id);
                    // Of the four parents, project, activity and resource cascade; the optional
                    // requirement link does not.
                    table.ForeignKey(
                        name: "FK_ResourceOperationalBookings_ActivityResourceRequirements_ActivityResourceRequirementId",
                        column: x => x.ActivityResourceRequirementId,
                        principalTable: "ActivityResourceRequirements",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceOperationalBookings_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ResourceOperationalBookings_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ResourceOperationalBookings_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each review keeps the residual probability and impact as they were then, so the
            // risk's own residual pair can change without altering past reviews.
            migrationBuilder.CreateTable(
                name: "ProjectRiskReviewHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectRiskId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReviewedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ResidualProbability = table.Column<int>(type: "INTEGER", nullable: false),
                    ResidualImpact = table.Column<int>(type: "INTEGER", nullable: false),
                    ReviewNote = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectRiskReviewHistories", x => x.Id);
                    // Reviews cascade from their risk and from the project.
                    table.ForeignKey(
                        name: "FK_ProjectRiskReviewHistories_ProjectRisks_ProjectRiskId",
                        column: x => x.ProjectRiskId,
                        principalTable: "ProjectRisks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProjectRiskReviewHistories_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Actions against a risk. ActionNumber has no unique index, and ProjectId is stored
            // beside ProjectRiskId.
            migrationBuilder.CreateTable(
                name: "RiskTreatmentActions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectRiskId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    ActionOwner = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CompletedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    EvidenceOrNotes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RiskTreatmentActions", x => x.Id);
                    // Actions cascade from their risk as well as from the project.
                    table.ForeignKey(
                        name: "FK_RiskTreatmentActions_ProjectRisks_ProjectRiskId",
                        column: x => x.ProjectRiskId,
                        principalTable: "ProjectRisks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RiskTreatmentActions_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Defects, optionally raised from an inspection. DefectType is free text while
            // Severity and Status are integers.
            migrationBuilder.CreateTable(
                name: "QualityDefects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    BuildingId = table.Column<int>(type: "INTEGER", nullable: true),
                    ElevationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    QualityInspectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    DefectNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    DefectDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DefectType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    LocationReference = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    RaisedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    TargetCloseDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ClosedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CorrectiveAction = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QualityDefects", x => x.Id);
                    table.ForeignKey(
                        name: "FK_QualityDefects_Buildings_BuildingId",
                        column: x => x.BuildingId,
                        principalTable: "Buildings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityDefects_Elevations_ElevationId",
                        column: x => x.ElevationId,
                        principalTable: "Elevations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityDefects_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityDefects_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The inspection link has no delete action, so an inspection with defects
                    // cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_QualityDefects_QualityInspections_QualityInspectionId",
                        column: x => x.QualityInspectionId,
                        principalTable: "QualityInspections",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QualityDefects_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "Id");
                });

            // Actions raised from a safety observation, with the observation and the project as
            // cascade parents.
            migrationBuilder.CreateTable(
                name: "SafetyActions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SafetyObservationId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CompletedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SafetyActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SafetyActions_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an observation deletes its actions.
                    table.ForeignKey(
                        name: "FK_SafetyActions_SafetyObservations_SafetyObservationId",
                        column: x => x.SafetyObservationId,
                        principalTable: "SafetyObservations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ITP handover items. Besides the location and activity links, each item may name an
            // inspection and a defect; all six links are optional.
            migrationBuilder.CreateTable(
                name: "ItpHandoverItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    BuildingId = table.Column<int>(type: "INTEGER", nullable: true),
                    ElevationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacadeActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    QualityInspectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    QualityDefectId = table.Column<int>(type: "INTEGER", nullable: true),
                    ItemNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ItemType = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RequiredBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ResponsibleParty = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CompletedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    EvidenceReference = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItpHandoverItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_Buildings_BuildingId",
                        column: x => x.BuildingId,
                        principalTable: "Buildings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_Elevations_ElevationId",
                        column: x => x.ElevationId,
                        principalTable: "Elevations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_FacadeActivities_FacadeActivityId",
                        column: x => x.FacadeActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // None of the six optional links has a delete action; only the project link
                    // cascades.
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_QualityDefects_QualityDefectId",
                        column: x => x.QualityDefectId,
                        principalTable: "QualityDefects",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_QualityInspections_QualityInspectionId",
                        column: x => x.QualityInspectionId,
                        principalTable: "QualityInspections",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ItpHandoverItems_Zones_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zones",
                        principalColumn: "Id");
                });

            // Created with only its primary key, because both tables its constraints point at,
            // ResourceLevellingApplyAudits and ResourceLevellingScenarioRows, are created after
            // it; both constraints are added at the end of Up. ResourceAllocationId,
            // ResourceAvailabilityExceptionId and ResourceOperationalBookingId are plain integers
            // with no foreign key.
            migrationBuilder.CreateTable(
                name: "ResourceLevellingApplyAuditRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceLevellingApplyAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceLevellingScenarioRowId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionType = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceAllocationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceAvailabilityExceptionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceOperationalBookingId = table.Column<int>(type: "INTEGER", nullable: true),
                    BeforeValues = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    AfterValues = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    Applied = table.Column<bool>(type: "INTEGER", nullable: false),
                    ResultMessage = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    ResourceLevellingScenarioRowId1 = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // BeforeValues and AfterValues are text of up to 4000 characters in the model,
                    // and their format is set by the code that writes them.
                    table.PrimaryKey("PK_ResourceLevellingApplyAuditRows", x => x.Id);
                });

            // Created before ResourceLevellingScenarios even though it names a scenario, because
            // scenarios in turn name their apply audit; the scenario constraint is added at the
            // end of Up.
            migrationBuilder.CreateTable(
                name: "ResourceLevellingApplyAudits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceLevellingScenarioId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsApplied = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    AppliedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AppliedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    WarningSummary = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    // Only the project constraint can be declared inline here; it cascades.
                    table.PrimaryKey("PK_ResourceLevellingApplyAudits", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ResourceLevellingApplyAudits_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Can refer to ResourceLevellingApplyAuditRows inline, since that table already
            // exists, but not to ResourceLevellingReversalAudits, which is created next; that
            // constraint comes at the end.
            migrationBuilder.CreateTable(
                name: "ResourceLevellingReversalAuditRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceLevellingReversalAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceLevellingApplyAuditRowId = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionType = table.Column<int>(type: "INTEGER", nullable: false),
                    RestoreValues = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    BeforeReversalValues = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    Reversed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ResultMessage = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceLevellingReversalAuditRows", x => x.Id);
                    // Cascade from the apply-audit row being reversed: deleting an apply audit
                    // deletes its rows and, through this link, their reversal rows.
                    table.ForeignKey(
                        name: "FK_ResourceLevellingReversalAuditRows_ResourceLevellingApplyAuditRows_ResourceLevellingApplyAuditRowId",
                        column: x => x.ResourceLevellingApplyAuditRowId,
                        principalTable: "ResourceLevellingApplyAuditRows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Names both its scenario and the apply audit it reverses. The apply audit already
            // exists, so that constraint is inline; the scenario does not yet, so that one is
            // added at the end.
            migrationBuilder.CreateTable(
                name: "ResourceLevellingReversalAudits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceLevellingScenarioId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceLevellingApplyAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReversedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReversedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    RowsReversed = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    WarningSummary = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceLevellingReversalAudits", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ResourceLevellingReversalAudits_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an apply audit deletes the reversal audits made against it.
                    table.ForeignKey(
                        name: "FK_ResourceLevellingReversalAudits_ResourceLevellingApplyAudits_ResourceLevellingApplyAuditId",
                        column: x => x.ResourceLevellingApplyAuditId,
                        principalTable: "ResourceLevellingApplyAudits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after both audit tables so that its optional links to them can be declared
            // inline. Status is an integer; the submitted, reviewed, applied and reversed time and
            // name pairs are all nullable.
            migrationBuilder.CreateTable(
                name: "ResourceLevellingScenarios",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DateFrom = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DateTo = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    SubmittedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SubmittedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ReviewedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ReviewComments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    SourceFingerprint = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    AppliedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AppliedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ReversedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReversedBy = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ResourceLevellingApplyAuditId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceLevellingReversalAuditId = table.Column<int>(type: "INTEGER", nullable: true),
                    ScheduleChangeApprovalRecordId = table.Column<int>(type: "INTEGER", nullable: true),
                    ScheduleChangeApplyAuditId = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceLevellingScenarios", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarios_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The scenario's links to its apply and reversal audits are optional with no
                    // delete action, while the audits' links back to the scenario cascade.
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarios_ResourceLevellingApplyAudits_ResourceLevellingApplyAuditId",
                        column: x => x.ResourceLevellingApplyAuditId,
                        principalTable: "ResourceLevellingApplyAudits",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarios_ResourceLevellingReversalAudits_ResourceLevellingReversalAuditId",
                        column: x => x.ResourceLevellingReversalAuditId,
                        principalTable: "ResourceLevellingReversalAudits",
                        principalColumn: "Id");
                    // The scenario can also name a schedule-change apply audit and approval
                    // record, again without a delete action.
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarios_ScheduleChangeApplyAudits_ScheduleChangeApplyAuditId",
                        column: x => x.ScheduleChangeApplyAuditId,
                        principalTable: "ScheduleChangeApplyAudits",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarios_ScheduleChangeApprovalRecords_ScheduleChangeApprovalRecordId",
                        column: x => x.ScheduleChangeApprovalRecordId,
                        principalTable: "ScheduleChangeApprovalRecords",
                        principalColumn: "Id");
                });

            // Proposed changes within a scenario, each able to name the activity, resource,
            // proposed resource, requirement, allocation and booking it concerns.
            // ResourceLevellingApplyAuditRowId and ResourceLevellingReversalAuditRowId are plain
            // integers with no constraint.
            migrationBuilder.CreateTable(
                name: "ResourceLevellingScenarioRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResourceLevellingScenarioId = table.Column<int>(type: "INTEGER", nullable: false),
                    ConflictType = table.Column<int>(type: "INTEGER", nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposedResourceId = table.Column<int>(type: "INTEGER", nullable: true),
                    ActivityResourceRequirementId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceAllocationId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceOperationalBookingId = table.Column<int>(type: "INTEGER", nullable: true),
                    UnitOfMeasure = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BeforeDemand = table.Column<decimal>(type: "TEXT", nullable: true),
                    BeforeCapacity = table.Column<decimal>(type: "TEXT", nullable: true),
                    ProposedDemand = table.Column<decimal>(type: "TEXT", nullable: true),
                    ProposedCapacity = table.Column<decimal>(type: "TEXT", nullable: true),
                    ProposedActionType = table.Column<int>(type: "INTEGER", nullable: false),
                    ScheduleImpactDays = table.Column<int>(type: "INTEGER", nullable: true),
                    CostImpact = table.Column<decimal>(type: "TEXT", nullable: true),
                    BeforeValues = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    ProposedValues = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    Rationale = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Warning = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    IsUserSelected = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsApplied = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsReversed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ResourceLevellingApplyAuditRowId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResourceLevellingReversalAuditRowId = table.Column<int>(type: "INTEGER", nullable: true),
                    LinkedScheduleChangeApprovalRecordId = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceFingerprint = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false)
                },
                constraints: table =>
                {
                    // IsUserSelected, IsApplied and IsReversed are independent flags; the schema
                    // allows any combination.
                    table.PrimaryKey("PK_ResourceLevellingScenarioRows", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_ActivityResourceRequirements_ActivityResourceRequirementId",
                        column: x => x.ActivityResourceRequirementId,
                        principalTable: "ActivityResourceRequirements",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_FacadeActivities_ActivityId",
                        column: x => x.ActivityId,
                        principalTable: "FacadeActivities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_ResourceAllocations_ResourceAllocationId",
                        column: x => x.ResourceAllocationId,
                        principalTable: "ResourceAllocations",
                        principalColumn: "Id");
                    // The scenario link is the only one that cascades: rows go with their
                    // scenario.
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_ResourceLevellingScenarios_ResourceLevellingScenarioId",
                        column: x => x.ResourceLevellingScenarioId,
                        principalTable: "ResourceLevellingScenarios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_ResourceOperationalBookings_ResourceOperationalBookingId",
                        column: x => x.ResourceOperationalBookingId,
                        principalTable: "ResourceOperationalBookings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_Resources_ProposedResourceId",
                        column: x => x.ProposedResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_Resources_ResourceId",
                        column: x => x.ResourceId,
                        principalTable: "Resources",
                        principalColumn: "Id");
                    // Every other link, including this optional approval record, has no delete
                    // action, so a row it names cannot be deleted by itself.
                    table.ForeignKey(
                        name: "FK_ResourceLevellingScenarioRows_ScheduleChangeApprovalRecords_LinkedScheduleChangeApprovalRecordId",
                        column: x => x.LinkedScheduleChangeApprovalRecordId,
                        principalTable: "ScheduleChangeApprovalRecords",
                        principalColumn: "Id");
                });

            // Index creation starts here. SQLite does not index foreign-key columns by itself, so
            // these indexes serve lookups by parent and the child-row checks SQLite runs when a
            // parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogEntries_FacadeActivityId",
                table: "ActivityLogEntries",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogEntries_ProjectId",
                table: "ActivityLogEntries",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogEntries_WbsNodeId",
                table: "ActivityLogEntries",
                column: "WbsNodeId");

            // Requirements get an index for each of their three parents, so cascades from project,
            // activity or resource find rows without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityResourceRequirements_FacadeActivityId",
                table: "ActivityResourceRequirements",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityResourceRequirements_ProjectId",
                table: "ActivityResourceRequirements",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityResourceRequirements_ResourceId",
                table: "ActivityResourceRequirements",
                column: "ResourceId");

            // Unique, so each setting key appears once; under SQLite's default BINARY collation,
            // keys differing only in letter case count as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationSettings_Key",
                table: "ApplicationSettings",
                column: "Key",
                unique: true);

            // CostCodeId is nullable; SQLite allows any number of null entries in this index.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetItems_CostCodeId",
                table: "BudgetItems",
                column: "CostCodeId");

            migrationBuilder.CreateIndex(
                name: "IX_BudgetItems_ProjectId",
                table: "BudgetItems",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_Buildings_ProjectId",
                table: "Buildings",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_CashFlowForecasts_ProjectId",
                table: "CashFlowForecasts",
                column: "ProjectId");

            // Unique across all cost codes, archived ones included, since the index has no filter.
            migrationBuilder.CreateIndex(
                name: "IX_CostCodes_Code",
                table: "CostCodes",
                column: "Code",
                unique: true);

            // Elevations are found by building through this index, which the building cascade also
            // uses.
            migrationBuilder.CreateIndex(
                name: "IX_Elevations_BuildingId",
                table: "Elevations",
                column: "BuildingId");

            migrationBuilder.CreateIndex(
                name: "IX_EvmActivityControls_FacadeActivityId",
                table: "EvmActivityControls",
                column: "FacadeActivityId");

            // The unique composite declared in the context. Its leading ProjectId serves lookups
            // by project, so no ProjectId-only index is created for this table; FacadeActivityId
            // is not the leading column, hence its own index above.
            migrationBuilder.CreateIndex(
                name: "IX_EvmActivityControls_ProjectId_FacadeActivityId",
                table: "EvmActivityControls",
                columns: new[] { "ProjectId", "FacadeActivityId" },
                unique: true);

            // Serves loading a run's lines and the cascade from runs.
            migrationBuilder.CreateIndex(
                name: "IX_EvmMeasurementRows_EvmMeasurementRunId",
                table: "EvmMeasurementRows",
                column: "EvmMeasurementRunId");

            migrationBuilder.CreateIndex(
                name: "IX_EvmMeasurementRows_FacadeActivityId",
                table: "EvmMeasurementRows",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_EvmMeasurementRows_ProjectId",
                table: "EvmMeasurementRows",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_EvmMeasurementRuns_ProjectId",
                table: "EvmMeasurementRuns",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_EvmMeasurementRuns_ScheduleBaselineId",
                table: "EvmMeasurementRuns",
                column: "ScheduleBaselineId");

            // Unique on the foreign key itself, allowing at most one settings row per project.
            migrationBuilder.CreateIndex(
                name: "IX_EvmProjectSettings_ProjectId",
                table: "EvmProjectSettings",
                column: "ProjectId",
                unique: true);

            // BudgetItemId is the first of the activity indexes; ProjectId is covered by the
            // unique composite that follows.
            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivities_BudgetItemId",
                table: "FacadeActivities",
                column: "BudgetItemId");

            // Unique per project; it leads with ProjectId, so FacadeActivities has no
            // ProjectId-only index.
            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivities_ProjectId_ActivityCode",
                table: "FacadeActivities",
                columns: new[] { "ProjectId", "ActivityCode" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivities_WbsNodeId",
                table: "FacadeActivities",
                column: "WbsNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivities_ZoneId",
                table: "FacadeActivities",
                column: "ZoneId");

            // Predecessor and successor keys each get an index, so both directions of the logic
            // network can be walked and both cascades find their rows.
            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivityRelationships_PredecessorActivityId",
                table: "FacadeActivityRelationships",
                column: "PredecessorActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivityRelationships_ProjectId",
                table: "FacadeActivityRelationships",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_FacadeActivityRelationships_SuccessorActivityId",
                table: "FacadeActivityRelationships",
                column: "SuccessorActivityId");

            // ITP items get an index for each of their seven link columns, optional ones included.
            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_BuildingId",
                table: "ItpHandoverItems",
                column: "BuildingId");

            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_ElevationId",
                table: "ItpHandoverItems",
                column: "ElevationId");

            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_FacadeActivityId",
                table: "ItpHandoverItems",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_ProjectId",
                table: "ItpHandoverItems",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_QualityDefectId",
                table: "ItpHandoverItems",
                column: "QualityDefectId");

            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_QualityInspectionId",
                table: "ItpHandoverItems",
                column: "QualityInspectionId");

            migrationBuilder.CreateIndex(
                name: "IX_ItpHandoverItems_ZoneId",
                table: "ItpHandoverItems",
                column: "ZoneId");

            // Serves reading one user's roles and the cascade from LocalUsers.
            migrationBuilder.CreateIndex(
                name: "IX_LocalUserRoles_LocalUserId",
                table: "LocalUserRoles",
                column: "LocalUserId");

            // Unique user names, compared byte for byte under SQLite's default collation.
            migrationBuilder.CreateIndex(
                name: "IX_LocalUsers_UserName",
                table: "LocalUsers",
                column: "UserName",
                unique: true);

            // The only index on ProgrammeLines, matching its only link.
            migrationBuilder.CreateIndex(
                name: "IX_ProgrammeLines_WbsNodeId",
                table: "ProgrammeLines",
                column: "WbsNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_ProgressClaimLines_BudgetItemId",
                table: "ProgressClaimLines",
                column: "BudgetItemId");

            migrationBuilder.CreateIndex(
                name: "IX_ProgressClaimLines_FacadeActivityId",
                table: "ProgressClaimLines",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ProgressClaimLines_ProgressClaimId",
                table: "ProgressClaimLines",
                column: "ProgressClaimId");

            migrationBuilder.CreateIndex(
                name: "IX_ProgressClaims_ProjectId",
                table: "ProgressClaims",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProgressUpdates_FacadeActivityId",
                table: "ProgressUpdates",
                column: "FacadeActivityId");

            // Calendar exceptions are indexed by calendar only; no index covers Date.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectCalendarExceptions_ProjectCalendarId",
                table: "ProjectCalendarExceptions",
                column: "ProjectCalendarId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectDocumentReviewHistories_ProjectDocumentId",
                table: "ProjectDocumentReviewHistories",
                column: "ProjectDocumentId");

            // Indexes the optional revision link of the review history.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectDocumentReviewHistories_ProjectDocumentRevisionId",
                table: "ProjectDocumentReviewHistories",
                column: "ProjectDocumentRevisionId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectDocumentReviewHistories_ProjectId",
                table: "ProjectDocumentReviewHistories",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectDocumentRevisions_ProjectDocumentId",
                table: "ProjectDocumentRevisions",
                column: "ProjectDocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectDocumentRevisions_ProjectId",
                table: "ProjectDocumentRevisions",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectDocuments_ProjectId",
                table: "ProjectDocuments",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRfiHistories_ProjectId",
                table: "ProjectRfiHistories",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRfiHistories_ProjectRfiId",
                table: "ProjectRfiHistories",
                column: "ProjectRfiId");

            // Indexes the RFIs' optional document link, which the database checks when a document
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectRfis_LinkedProjectDocumentId",
                table: "ProjectRfis",
                column: "LinkedProjectDocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRfis_ProjectId",
                table: "ProjectRfis",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRiskReviewHistories_ProjectId",
                table: "ProjectRiskReviewHistories",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRiskReviewHistories_ProjectRiskId",
                table: "ProjectRiskReviewHistories",
                column: "ProjectRiskId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRisks_FacadeActivityId",
                table: "ProjectRisks",
                column: "FacadeActivityId");

            // RiskNumber is unique per project, and the leading ProjectId also serves the project
            // foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectRisks_ProjectId_RiskNumber",
                table: "ProjectRisks",
                columns: new[] { "ProjectId", "RiskNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectRisks_WbsNodeId",
                table: "ProjectRisks",
                column: "WbsNodeId");

            // Indexes the optional calendar link, so checking whether a calendar is still in use
            // does not scan Projects.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_ProjectCalendarId",
                table: "Projects",
                column: "ProjectCalendarId");

            // Unique project numbers, declared in the context.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_ProjectNumber",
                table: "Projects",
                column: "ProjectNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectScheduleBaselineAssignments_ProjectId",
                table: "ProjectScheduleBaselineAssignments",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectScheduleBaselineAssignments_ScheduleBaselineId",
                table: "ProjectScheduleBaselineAssignments",
                column: "ScheduleBaselineId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectSubmittalHistories_ProjectId",
                table: "ProjectSubmittalHistories",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectSubmittalHistories_ProjectSubmittalId",
                table: "ProjectSubmittalHistories",
                column: "ProjectSubmittalId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectSubmittals_LinkedProjectDocumentId",
                table: "ProjectSubmittals",
                column: "LinkedProjectDocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectSubmittals_LinkedProjectRfiId",
                table: "ProjectSubmittals",
                column: "LinkedProjectRfiId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectSubmittals_ProjectId",
                table: "ProjectSubmittals",
                column: "ProjectId");

            // Serves finding a node's children and the check that blocks deleting a node that
            // still has some.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectWbsNodes_ParentId",
                table: "ProjectWbsNodes",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectWbsNodes_ProjectId",
                table: "ProjectWbsNodes",
                column: "ProjectId");

            // Serves the check that blocks deleting an employee still responsible for a node.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectWbsNodes_ResponsibleEmployeeId",
                table: "ProjectWbsNodes",
                column: "ResponsibleEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityDefects_BuildingId",
                table: "QualityDefects",
                column: "BuildingId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityDefects_ElevationId",
                table: "QualityDefects",
                column: "ElevationId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityDefects_FacadeActivityId",
                table: "QualityDefects",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityDefects_ProjectId",
                table: "QualityDefects",
                column: "ProjectId");

            // Indexes the optional inspection link of defects.
            migrationBuilder.CreateIndex(
                name: "IX_QualityDefects_QualityInspectionId",
                table: "QualityDefects",
                column: "QualityInspectionId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityDefects_ZoneId",
                table: "QualityDefects",
                column: "ZoneId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityInspections_BuildingId",
                table: "QualityInspections",
                column: "BuildingId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityInspections_ElevationId",
                table: "QualityInspections",
                column: "ElevationId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityInspections_FacadeActivityId",
                table: "QualityInspections",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityInspections_ProjectId",
                table: "QualityInspections",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_QualityInspections_ZoneId",
                table: "QualityInspections",
                column: "ZoneId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceActualUsages_FacadeActivityId",
                table: "ResourceActualUsages",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceActualUsages_ResourceId",
                table: "ResourceActualUsages",
                column: "ResourceId");

            // Indexes the optional requirement link of allocations.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceAllocations_ActivityResourceRequirementId",
                table: "ResourceAllocations",
                column: "ActivityResourceRequirementId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceAllocations_FacadeActivityId",
                table: "ResourceAllocations",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceAllocations_ResourceId",
                table: "ResourceAllocations",
                column: "ResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceAvailabilityExceptions_ResourceId",
                table: "ResourceAvailabilityExceptions",
                column: "ResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceCompetencies_ResourceId",
                table: "ResourceCompetencies",
                column: "ResourceId");

            // Crew memberships are indexed from both ends, matching the two cascading links.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceCrewMembers_ComponentResourceId",
                table: "ResourceCrewMembers",
                column: "ComponentResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceCrewMembers_CrewResourceId",
                table: "ResourceCrewMembers",
                column: "CrewResourceId");

            // Unique, unlike the other resource child indexes: one equipment profile per resource.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceEquipmentProfiles_ResourceId",
                table: "ResourceEquipmentProfiles",
                column: "ResourceId",
                unique: true);

            // These two indexes cover the apply-audit rows' constraints, which are added only
            // after all indexes exist.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingApplyAuditRows_ResourceLevellingApplyAuditId",
                table: "ResourceLevellingApplyAuditRows",
                column: "ResourceLevellingApplyAuditId");

            // Indexes ResourceLevellingScenarioRowId1, the column the scenario-row constraint is
            // declared on; ResourceLevellingScenarioRowId gets no index.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingApplyAuditRows_ResourceLevellingScenarioRowId1",
                table: "ResourceLevellingApplyAuditRows",
                column: "ResourceLevellingScenarioRowId1");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingApplyAudits_ProjectId",
                table: "ResourceLevellingApplyAudits",
                column: "ProjectId");

            // Indexes the apply audit's scenario key, whose constraint is also added at the end.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingApplyAudits_ResourceLevellingScenarioId",
                table: "ResourceLevellingApplyAudits",
                column: "ResourceLevellingScenarioId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingReversalAuditRows_ResourceLevellingApplyAuditRowId",
                table: "ResourceLevellingReversalAuditRows",
                column: "ResourceLevellingApplyAuditRowId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingReversalAuditRows_ResourceLevellingReversalAuditId",
                table: "ResourceLevellingReversalAuditRows",
                column: "ResourceLevellingReversalAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingReversalAudits_ProjectId",
                table: "ResourceLevellingReversalAudits",
                column: "ProjectId");

            // Reversal audits are indexed by apply audit and by scenario, matching both of their
            // cascades.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingReversalAudits_ResourceLevellingApplyAuditId",
                table: "ResourceLevellingReversalAudits",
                column: "ResourceLevellingApplyAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingReversalAudits_ResourceLevellingScenarioId",
                table: "ResourceLevellingReversalAudits",
                column: "ResourceLevellingScenarioId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ActivityId",
                table: "ResourceLevellingScenarioRows",
                column: "ActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ActivityResourceRequirementId",
                table: "ResourceLevellingScenarioRows",
                column: "ActivityResourceRequirementId");

            // Indexes the row-level approval link, separate from the scenario-level one indexed
            // further down.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_LinkedScheduleChangeApprovalRecordId",
                table: "ResourceLevellingScenarioRows",
                column: "LinkedScheduleChangeApprovalRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ProposedResourceId",
                table: "ResourceLevellingScenarioRows",
                column: "ProposedResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ResourceAllocationId",
                table: "ResourceLevellingScenarioRows",
                column: "ResourceAllocationId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ResourceId",
                table: "ResourceLevellingScenarioRows",
                column: "ResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ResourceLevellingScenarioId",
                table: "ResourceLevellingScenarioRows",
                column: "ResourceLevellingScenarioId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarioRows_ResourceOperationalBookingId",
                table: "ResourceLevellingScenarioRows",
                column: "ResourceOperationalBookingId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarios_ProjectId",
                table: "ResourceLevellingScenarios",
                column: "ProjectId");

            // Scenarios are indexed on each optional audit and approval link, so deleting any of
            // those parents finds referencing scenarios quickly.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarios_ResourceLevellingApplyAuditId",
                table: "ResourceLevellingScenarios",
                column: "ResourceLevellingApplyAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarios_ResourceLevellingReversalAuditId",
                table: "ResourceLevellingScenarios",
                column: "ResourceLevellingReversalAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarios_ScheduleChangeApplyAuditId",
                table: "ResourceLevellingScenarios",
                column: "ScheduleChangeApplyAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceLevellingScenarios_ScheduleChangeApprovalRecordId",
                table: "ResourceLevellingScenarios",
                column: "ScheduleChangeApprovalRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceOperationalBookings_ActivityResourceRequirementId",
                table: "ResourceOperationalBookings",
                column: "ActivityResourceRequirementId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceOperationalBookings_FacadeActivityId",
                table: "ResourceOperationalBookings",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceOperationalBookings_ProjectId",
                table: "ResourceOperationalBookings",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceOperationalBookings_ResourceId",
                table: "ResourceOperationalBookings",
                column: "ResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceRates_ResourceId",
                table: "ResourceRates",
                column: "ResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_RiskTreatmentActions_ProjectId",
                table: "RiskTreatmentActions",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_RiskTreatmentActions_ProjectRiskId",
                table: "RiskTreatmentActions",
                column: "ProjectRiskId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyActions_ProjectId",
                table: "SafetyActions",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyActions_SafetyObservationId",
                table: "SafetyActions",
                column: "SafetyObservationId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyObservations_BuildingId",
                table: "SafetyObservations",
                column: "BuildingId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyObservations_ElevationId",
                table: "SafetyObservations",
                column: "ElevationId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyObservations_FacadeActivityId",
                table: "SafetyObservations",
                column: "FacadeActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyObservations_ProjectId",
                table: "SafetyObservations",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_SafetyObservations_ZoneId",
                table: "SafetyObservations",
                column: "ZoneId");

            // Snapshots are indexed by baseline only; their ActivityId and ProjectId columns have
            // neither index nor constraint.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleBaselineActivitySnapshots_ScheduleBaselineId",
                table: "ScheduleBaselineActivitySnapshots",
                column: "ScheduleBaselineId");

            // Both baseline links of the history table get indexes, though neither cascades.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleBaselineAssignmentHistories_NewScheduleBaselineId",
                table: "ScheduleBaselineAssignmentHistories",
                column: "NewScheduleBaselineId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleBaselineAssignmentHistories_PreviousScheduleBaselineId",
                table: "ScheduleBaselineAssignmentHistories",
                column: "PreviousScheduleBaselineId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleBaselineAssignmentHistories_ProjectId",
                table: "ScheduleBaselineAssignmentHistories",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleBaselines_ProjectId",
                table: "ScheduleBaselines",
                column: "ProjectId");

            // Serves the cascade from activities into apply-audit lines.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApplyAuditRows_ActivityId",
                table: "ScheduleChangeApplyAuditRows",
                column: "ActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApplyAuditRows_ScheduleChangeApplyAuditId",
                table: "ScheduleChangeApplyAuditRows",
                column: "ScheduleChangeApplyAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApplyAudits_ProjectId",
                table: "ScheduleChangeApplyAudits",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApprovalRecords_ProjectId",
                table: "ScheduleChangeApprovalRecords",
                column: "ProjectId");

            // Indexes the approval records' optional link to an apply audit.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApprovalRecords_ScheduleChangeApplyAuditId",
                table: "ScheduleChangeApprovalRecords",
                column: "ScheduleChangeApplyAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApprovalRows_ActivityId",
                table: "ScheduleChangeApprovalRows",
                column: "ActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeApprovalRows_ScheduleChangeApprovalRecordId",
                table: "ScheduleChangeApprovalRows",
                column: "ScheduleChangeApprovalRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeReversalAudits_ProjectId",
                table: "ScheduleChangeReversalAudits",
                column: "ProjectId");

            // Serves the cascade from apply audits into reversal audits.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleChangeReversalAudits_ScheduleChangeApplyAuditId",
                table: "ScheduleChangeReversalAudits",
                column: "ScheduleChangeApplyAuditId");

            migrationBuilder.CreateIndex(
                name: "IX_SchedulePrintRevisions_ProjectId",
                table: "SchedulePrintRevisions",
                column: "ProjectId");

            // Last index. The five constraints that could not be declared inline follow.
            migrationBuilder.CreateIndex(
                name: "IX_Zones_ElevationId",
                table: "Zones",
                column: "ElevationId");

            // SQLite's ALTER TABLE cannot add a constraint, so the provider applies each of these
            // by rebuilding the table; at this point every table is still empty. Deleting an apply
            // audit now deletes its rows.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceLevellingApplyAuditRows_ResourceLevellingApplyAudits_ResourceLevellingApplyAuditId",
                table: "ResourceLevellingApplyAuditRows",
                column: "ResourceLevellingApplyAuditId",
                principalTable: "ResourceLevellingApplyAudits",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Links apply-audit rows to scenario rows through ResourceLevellingScenarioRowId1; the
            // link is optional and has no delete action.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceLevellingApplyAuditRows_ResourceLevellingScenarioRows_ResourceLevellingScenarioRowId1",
                table: "ResourceLevellingApplyAuditRows",
                column: "ResourceLevellingScenarioRowId1",
                principalTable: "ResourceLevellingScenarioRows",
                principalColumn: "Id");

            // Closes the cycle: apply audits cascade from their scenario, while the scenario's own
            // link to the audit does not cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceLevellingApplyAudits_ResourceLevellingScenarios_ResourceLevellingScenarioId",
                table: "ResourceLevellingApplyAudits",
                column: "ResourceLevellingScenarioId",
                principalTable: "ResourceLevellingScenarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Reversal rows cascade from their reversal audit.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceLevellingReversalAuditRows_ResourceLevellingReversalAudits_ResourceLevellingReversalAuditId",
                table: "ResourceLevellingReversalAuditRows",
                column: "ResourceLevellingReversalAuditId",
                principalTable: "ResourceLevellingReversalAudits",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Reversal audits cascade from their scenario, completing the cascade from a scenario
            // down to every audit made for it.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceLevellingReversalAudits_ResourceLevellingScenarios_ResourceLevellingScenarioId",
                table: "ResourceLevellingReversalAudits",
                column: "ResourceLevellingScenarioId",
                principalTable: "ResourceLevellingScenarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first removes constraints that would block its drop order. These tables are
            // dropped after Projects, so their links to Projects go first.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceLevellingApplyAudits_Projects_ProjectId",
                table: "ResourceLevellingApplyAudits");

            // Reversal audits are dropped after Projects too.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceLevellingReversalAudits_Projects_ProjectId",
                table: "ResourceLevellingReversalAudits");

            // Scenarios are dropped after Projects as well.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceLevellingScenarios_Projects_ProjectId",
                table: "ResourceLevellingScenarios");

            // ScheduleChangeApplyAudits is the last table dropped, well after Projects, so its
            // project link is removed here.
            migrationBuilder.DropForeignKey(
                name: "FK_ScheduleChangeApplyAudits_Projects_ProjectId",
                table: "ScheduleChangeApplyAudits");

            // ScheduleChangeApprovalRecords is dropped second to last, also after Projects.
            migrationBuilder.DropForeignKey(
                name: "FK_ScheduleChangeApprovalRecords_Projects_ProjectId",
                table: "ScheduleChangeApprovalRecords");

            // ResourceLevellingApplyAudits is dropped before the reversal audits and scenarios
            // that point at it, so those links go first.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceLevellingReversalAudits_ResourceLevellingApplyAudits_ResourceLevellingApplyAuditId",
                table: "ResourceLevellingReversalAudits");

            // Scenarios point at apply audits too, and are dropped after them.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceLevellingScenarios_ResourceLevellingApplyAudits_ResourceLevellingApplyAuditId",
                table: "ResourceLevellingScenarios");

            // Scenarios are dropped before reversal audits, which point at them, so this link goes
            // as well.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceLevellingReversalAudits_ResourceLevellingScenarios_ResourceLevellingScenarioId",
                table: "ResourceLevellingReversalAudits");

            // Tables are then dropped with each one before any table it references, starting with
            // leaves such as ActivityLogEntries, which points at activities, WBS nodes and
            // projects.
            migrationBuilder.DropTable(
                name: "ActivityLogEntries");

            migrationBuilder.DropTable(
                name: "ApplicationLicences");

            migrationBuilder.DropTable(
                name: "ApplicationSettings");

            migrationBuilder.DropTable(
                name: "AuditLogEntries");

            migrationBuilder.DropTable(
                name: "CashFlowForecasts");

            migrationBuilder.DropTable(
                name: "DatabaseBackupRecords");

            migrationBuilder.DropTable(
                name: "EvmActivityControls");

            migrationBuilder.DropTable(
                name: "EvmMeasurementRows");

            migrationBuilder.DropTable(
                name: "EvmProjectSettings");

            migrationBuilder.DropTable(
                name: "FacadeActivityRelationships");

            migrationBuilder.DropTable(
                name: "ItpHandoverItems");

            // Roles go before LocalUsers, which they reference.
            migrationBuilder.DropTable(
                name: "LocalUserRoles");

            migrationBuilder.DropTable(
                name: "ProgrammeLines");

            migrationBuilder.DropTable(
                name: "ProgressClaimLines");

            migrationBuilder.DropTable(
                name: "ProgressUpdates");

            migrationBuilder.DropTable(
                name: "ProjectCalendarExceptions");

            migrationBuilder.DropTable(
                name: "ProjectDocumentReviewHistories");

            migrationBuilder.DropTable(
                name: "ProjectRfiHistories");

            migrationBuilder.DropTable(
                name: "ProjectRiskReviewHistories");

            migrationBuilder.DropTable(
                name: "ProjectScheduleBaselineAssignments");

            migrationBuilder.DropTable(
                name: "ProjectSubmittalHistories");

            migrationBuilder.DropTable(
                name: "ResourceActualUsages");

            migrationBuilder.DropTable(
                name: "ResourceAvailabilityExceptions");

            migrationBuilder.DropTable(
                name: "ResourceCompetencies");

            migrationBuilder.DropTable(
                name: "ResourceCrewMembers");

            migrationBuilder.DropTable(
                name: "ResourceEquipmentProfiles");

            // Reversal-audit rows go well before the apply-audit rows they point at.
            migrationBuilder.DropTable(
                name: "ResourceLevellingReversalAuditRows");

            migrationBuilder.DropTable(
                name: "ResourceRates");

            migrationBuilder.DropTable(
                name: "RiskTreatmentActions");

            migrationBuilder.DropTable(
                name: "SafetyActions");

            migrationBuilder.DropTable(
                name: "ScheduleBaselineActivitySnapshots");

            migrationBuilder.DropTable(
                name: "ScheduleBaselineAssignmentHistories");

            migrationBuilder.DropTable(
                name: "ScheduleChangeApplyAuditRows");

            migrationBuilder.DropTable(
                name: "ScheduleChangeApprovalRows");

            migrationBuilder.DropTable(
                name: "ScheduleChangeReversalAudits");

            migrationBuilder.DropTable(
                name: "SchedulePrintRevisions");

            // UpdateInstallationTransactions has no links, so its place in the order does not
            // matter.
            migrationBuilder.DropTable(
                name: "UpdateInstallationTransactions");

            // From here on, tables that others referenced are dropped, once all their dependents
            // are gone.
            migrationBuilder.DropTable(
                name: "EvmMeasurementRuns");

            migrationBuilder.DropTable(
                name: "QualityDefects");

            // LocalUsers goes after LocalUserRoles, its only dependent.
            migrationBuilder.DropTable(
                name: "LocalUsers");

            migrationBuilder.DropTable(
                name: "ProgressClaims");

            migrationBuilder.DropTable(
                name: "ProjectDocumentRevisions");

            migrationBuilder.DropTable(
                name: "ProjectSubmittals");

            // Apply-audit rows go after the reversal rows that referenced them and before the
            // scenario rows they reference.
            migrationBuilder.DropTable(
                name: "ResourceLevellingApplyAuditRows");

            migrationBuilder.DropTable(
                name: "ProjectRisks");

            migrationBuilder.DropTable(
                name: "SafetyObservations");

            migrationBuilder.DropTable(
                name: "ScheduleBaselines");

            migrationBuilder.DropTable(
                name: "QualityInspections");

            migrationBuilder.DropTable(
                name: "ProjectRfis");

            // Scenario rows go after apply-audit rows and before the allocations, bookings and
            // requirements they name.
            migrationBuilder.DropTable(
                name: "ResourceLevellingScenarioRows");

            migrationBuilder.DropTable(
                name: "ProjectDocuments");

            migrationBuilder.DropTable(
                name: "ResourceAllocations");

            migrationBuilder.DropTable(
                name: "ResourceOperationalBookings");

            migrationBuilder.DropTable(
                name: "ActivityResourceRequirements");

            // Activities go after every table that named them, and before BudgetItems,
            // ProjectWbsNodes and Zones, which they reference.
            migrationBuilder.DropTable(
                name: "FacadeActivities");

            // Resources go after requirements, allocations, bookings, usages and the resource
            // child tables.
            migrationBuilder.DropTable(
                name: "Resources");

            migrationBuilder.DropTable(
                name: "BudgetItems");

            migrationBuilder.DropTable(
                name: "ProjectWbsNodes");

            migrationBuilder.DropTable(
                name: "Zones");

            migrationBuilder.DropTable(
                name: "CostCodes");

            migrationBuilder.DropTable(
                name: "Employees");

            migrationBuilder.DropTable(
                name: "Elevations");

            migrationBuilder.DropTable(
                name: "Buildings");

            // Projects goes before the levelling scenarios, levelling audits and schedule-change
            // audits, which is why their project links were dropped at the start of Down.
            migrationBuilder.DropTable(
                name: "Projects");

            // Calendars go after Projects, which referenced them.
            migrationBuilder.DropTable(
                name: "ProjectCalendars");

            // The last five tables had the links that could block this order removed at the start
            // of Down.
            migrationBuilder.DropTable(
                name: "ResourceLevellingApplyAudits");

            // Scenarios still point at ScheduleChangeApprovalRecords and
            // ScheduleChangeApplyAudits, both dropped after them.
            migrationBuilder.DropTable(
                name: "ResourceLevellingScenarios");

            // Reversal audits had their scenario and apply-audit links removed, so they can go
            // last among the levelling tables.
            migrationBuilder.DropTable(
                name: "ResourceLevellingReversalAudits");

            // Approval records still point at ScheduleChangeApplyAudits, which is dropped last.
            migrationBuilder.DropTable(
                name: "ScheduleChangeApprovalRecords");

            // Every table that referenced ScheduleChangeApplyAudits is gone by now, so it is
            // dropped last.
            migrationBuilder.DropTable(
                name: "ScheduleChangeApplyAudits");
        }
    }
}
