/*
 * Records one database backup: the file written, the database it was copied from, its size, the
 * latest migration and app version noted, who created it, its status and optional notes. A new
 * instance starts as a manual, succeeded backup stamped with the current UTC time, so callers
 * override these for other kinds or for failures.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class DatabaseBackupRecord
{
    public int Id { get; set; }

    [Required]
    [StringLength(40)]
    public string BackupKind { get; set; } = "Manual";

    [Required]
    [StringLength(1000)]
    public string BackupFilePath { get; set; } = string.Empty;

    [Required]
    [StringLength(1000)]
    public string SourceDatabasePath { get; set; } = string.Empty;

    public long FileSizeBytes { get; set; }

    [StringLength(120)]
    public string? LatestMigration { get; set; }

    [StringLength(120)]
    public string? AppVersion { get; set; }

    [StringLength(80)]
    public string Status { get; set; } = "Succeeded";

    public int? CreatedByUserId { get; set; }

    [StringLength(200)]
    public string? CreatedByUserName { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    [StringLength(500)]
    public string? Notes { get; set; }
}
