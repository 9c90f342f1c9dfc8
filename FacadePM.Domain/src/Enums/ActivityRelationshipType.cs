namespace FacadePM.Domain.Enums;

/// <summary>
/// The logical meaning of a predecessor -> successor relationship.
/// FS stays the default because it is the most common: the successor cannot begin until the
/// predecessor has finished. The other directions exist for the genuinely-less-common cases.
/// </summary>
public enum ActivityRelationshipType
{
    /// <summary>
    /// Values are explicit because they are stored; keep each number fixed for existing data.
    /// </summary>
    FinishToStart = 0,
    StartToStart = 1,
    FinishToFinish = 2,
    StartToFinish = 3
}
