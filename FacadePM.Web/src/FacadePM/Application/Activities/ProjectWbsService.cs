/*
 * Reads and writes a project's work breakdown structure nodes through one injected EF Core
 * context. Single-node saves run ValidateAndNormalizeAsync before Add or Update. SaveTableAsync
 * rewrites a whole table of rows in one save, linking new rows to their parents by row position.
 * ArchiveSubtreeAsync walks a node's descendants, refuses if programme lines point into the
 * branch, unlinks active activities from it, and writes one audit entry per archived node. All
 * methods share the context, so entities it tracks stay tracked across calls until a failed
 * SaveTableAsync clears them.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Activities;

public sealed class ProjectWbsService(FacadePmDbContext context)
{
    /// <summary>
    /// Siblings come out together, ordered by SortOrder and then Code. AsNoTracking returns
    /// detached nodes, so edits to them persist only if they are passed back through SaveAsync.
    /// </summary>
    public async Task<IReadOnlyList<ProjectWbsNode>> ListAsync(int projectId, bool includeArchived = false, CancellationToken cancellationToken = default)
    {
        IQueryable<ProjectWbsNode> query = context.ProjectWbsNodes
            .Include(node => node.ResponsibleEmployee)
            .Where(node => node.ProjectId == projectId);

        if (!includeArchived)
        {
            // Nodes of an archived project are hidden too, so an archived project yields an empty
            // list unless includeArchived is true.
            query = query.Where(node => !node.IsArchived && !node.Project.IsArchived);
        }

        return await query
            .OrderBy(node => node.ParentId)
            .ThenBy(node => node.SortOrder)
            .ThenBy(node => node.Code)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike ListAsync, the result is tracked and archived nodes are not filtered out; returns
    /// null when no node has the id.
    /// </summary>
    public async Task<ProjectWbsNode?> FindAsync(int id, CancellationToken cancellationToken = default)
    {
        return await context.ProjectWbsNodes
            .Include(node => node.ResponsibleEmployee)
            .FirstOrDefaultAsync(node => node.Id == id, cancellationToken);
    }

    public async Task SaveAsync(ProjectWbsNode node, CancellationToken cancellationToken = default)
    {
        await ValidateAndNormalizeAsync(node, cancellationToken);

        // An Id of 0 marks a new node. Update marks an existing, possibly detached node as
        // modified as a whole.
        if (node.Id == 0)
        {
            context.ProjectWbsNodes.Add(node);
        }
        else
        {
            context.ProjectWbsNodes.Update(node);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task ArchiveAsync(int id, CancellationToken cancellationToken = default)
    {
        // FirstAsync throws when the id is missing. Only this node is archived; its children keep
        // their state.
        ProjectWbsNode node = await context.ProjectWbsNodes.FirstAsync(candidate => candidate.Id == id, cancellationToken);
        node.IsArchived = true;
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<int> ArchiveSubtreeAsync(int id, CancellationToken cancellationToken = default)
    {
        return await ArchiveSubtreeAsync(id, "branch", cancellationToken);
    }

    public async Task<int> ArchiveSubtreeAsync(int id, string reason, CancellationToken cancellationToken = default)
    {
        ProjectWbsNode node = await context.ProjectWbsNodes
            .Include(candidate => candidate.Children)
            .Include(candidate => candidate.Activities)
            .FirstAsync(candidate => candidate.Id == id, cancellationToken);
        // Only the root's archived flag is checked; already archived descendants are still
        // collected, re-archived and audited.
        if (node.IsArchived)
        {
            throw new InvalidOperationException("This WBS item is already archived.");
        }

        // nodeIds is both the visited set and the result. Add returning false skips a node seen
        // before, so the walk cannot loop. Example: a root with two children, each with one child,
        // gives five ids and a return value of 5.
        HashSet<int> nodeIds = new() { node.Id };
        Queue<ProjectWbsNode> pending = new(node.Children);
        while (pending.Count > 0)
        {
            ProjectWbsNode child = pending.Dequeue();
            if (nodeIds.Add(child.Id))
            {
                // Children are loaded one node at a time, so each level below the root costs one
                // query per collected node.
                await context.Entry(child).Collection(candidate => candidate.Children).LoadAsync(cancellationToken);
                foreach (ProjectWbsNode grandchild in child.Children)
                {
                    pending.Enqueue(grandchild);
                }
            }
        }

        // The check covers the whole branch and runs before anything is changed, so a refusal
        // leaves every node and activity untouched.
        int programmeLineCount = await context.ProgrammeLines
            .CountAsync(candidate => nodeIds.Contains(candidate.WbsNodeId), cancellationToken);
        if (programmeLineCount > 0)
        {
            throw new InvalidOperationException($"Remove or reassign the {programmeLineCount} programme line(s) linked to this branch before removing it.");
        }

        // Only unarchived activities of the same project are unlinked. Their count is written into
        // every audit entry, not split per node.
        List<FacadeActivity> linkedActivities = await context.FacadeActivities
            .Where(activity => activity.ProjectId == node.ProjectId && !activity.IsArchived && activity.WbsNodeId != null && nodeIds.Contains(activity.WbsNodeId.Value))
            .ToListAsync(cancellationToken);
        foreach (FacadeActivity activity in linkedActivities)
        {
            activity.WbsNodeId = null;
        }

        // One timestamp is shared by all audit entries of this archive.
        DateTime timestamp = DateTime.UtcNow;
        foreach (int archivedNodeId in nodeIds)
        {
            // Descendants were already loaded while walking the tree. The root is reused directly
            // because it is already in hand.
            ProjectWbsNode branchNode = archivedNodeId == node.Id
                ? node
                : await context.ProjectWbsNodes.FirstAsync(candidate => candidate.Id == archivedNodeId, cancellationToken);
            branchNode.IsArchived = true;
            // ChangesJson is built by hand: the reason goes through JsonString for quoting and
            // escaping, while the numeric ids and the count are written raw.
            context.AuditLogEntries.Add(new AuditLogEntry
            {
                EntityType = nameof(ProjectWbsNode),
                EntityId = branchNode.Id,
                Action = "BranchArchived",
                ChangesJson = $"{{\"reason\":{JsonString(reason)},\"projectId\":{node.ProjectId},\"rootWbsId\":{node.Id},\"unassignedActivities\":{linkedActivities.Count}}}",
                ChangedAtUtc = timestamp
            });
        }

        // A single save commits the archive flags, the unlinked activities and the audit entries
        // together.
        await context.SaveChangesAsync(cancellationToken);
        return nodeIds.Count;
    }

    /// <summary>
    /// Rows with a positive Id that exists reuse that node; any other row becomes a new node,
    /// including a positive Id that is not in the database. Every row is validated, and nothing is
    /// saved unless all rows pass.
    /// </summary>
    public async Task SaveTableAsync(IReadOnlyList<ProjectWbsTableRowRequest> rows, CancellationToken cancellationToken = default)
    {
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("Unable to save the WBS hierarchy. Add or import at least one WBS row before saving.");
        }

        HashSet<int> ids = rows.Where(row => row.Id > 0).Select(row => row.Id).ToHashSet();
        Dictionary<int, ProjectWbsNode> existingNodes = ids.Count == 0
            ? []
            : await context.ProjectWbsNodes
                .Where(node => ids.Contains(node.Id))
                .ToDictionaryAsync(node => node.Id, cancellationToken);

        Dictionary<ProjectWbsTableRowRequest, ProjectWbsNode> entities = [];
        DateTime now = DateTime.UtcNow;
        try
        {
        foreach (ProjectWbsTableRowRequest request in rows)
        {
            ProjectWbsNode node;
            if (request.Id > 0 && existingNodes.TryGetValue(request.Id, out ProjectWbsNode? existing))
            {
                node = existing;
            }
            else
            {
                node = new ProjectWbsNode();
                context.ProjectWbsNodes.Add(node);
            }

            // Rows are keyed by their object instance, so two rows with equal values still get
            // separate nodes.
            entities[request] = node;
        }

        for (int index = 0; index < rows.Count; index++)
        {
            ProjectWbsTableRowRequest request = rows[index];
            ProjectWbsNode node = entities[request];
            // Maps each positive row Id to the Id of the node chosen for that row; for loaded
            // nodes the two are equal. If two rows share an Id, the first row's node wins.
            Dictionary<int, int> idRemap = rows
                .Select(row => new { Row = row, Node = entities[row] })
                .Where(candidate => candidate.Row.Id > 0)
                .GroupBy(candidate => candidate.Row.Id)
                .ToDictionary(group => group.Key, group => group.First().Node.Id);

            // ParentId takes precedence over ParentRowIndex. Parent is cleared so that a stale
            // navigation does not override the key just set.
            if (request.ParentId.HasValue)
            {
                node.ParentId = idRemap.TryGetValue(request.ParentId.Value, out int mappedParentId)
                    ? mappedParentId
                    : request.ParentId.Value;
                node.Parent = null;
            }
            else if (request.ParentRowIndex is int parentRowIndex && parentRowIndex >= 0 && parentRowIndex < rows.Count)
            {
                node.ParentId = null;
                node.Parent = entities[rows[parentRowIndex]];
            }
            else
            {
                node.ParentId = null;
                node.Parent = null;
            }

            node.ProjectId = request.ProjectId;
            // The page sends every row's code, the automatic ones as it numbered them.
            node.Code = request.Code.Trim();
            node.Name = request.Name.Trim();
            node.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
            node.SortOrder = request.SortOrder;
            node.ManualCode = request.UseManualCode;
            // New nodes get only CreatedUtc; existing nodes get only UpdatedUtc.
            if (node.Id == 0) node.CreatedUtc = now; else node.UpdatedUtc = now;
            // Validation runs after the fields are assigned. A throw reaches the catch below,
            // which discards the nodes added and changed so far.
            if (node.ProjectId <= 0)
            {
                throw new InvalidOperationException("A WBS row is not assigned to a valid project.");
            }

            if (string.IsNullOrWhiteSpace(node.Code))
            {
                throw new InvalidOperationException("A WBS code is required.");
            }

            if (string.IsNullOrWhiteSpace(node.Name))
            {
                throw new InvalidOperationException("A WBS name is required.");
            }
        }


        await context.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // A refused or failed save must not leave its nodes tracked for the next save.
            context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// The blank checks run before trimming, so a whitespace-only code or name is rejected.
    /// Trimming happens last, so a rejected node is left unchanged.
    /// </summary>
    private async Task ValidateAndNormalizeAsync(ProjectWbsNode node, CancellationToken cancellationToken)
    {
        Project? project = await context.Projects.FirstOrDefaultAsync(candidate => candidate.Id == node.ProjectId, cancellationToken);
        if (project is null || project.IsArchived)
        {
            throw new InvalidOperationException("Select a valid project for the WBS item.");
        }

        if (string.IsNullOrWhiteSpace(node.Code))
        {
            throw new InvalidOperationException("WBS code is required.");
        }

        if (string.IsNullOrWhiteSpace(node.Name))
        {
            throw new InvalidOperationException("WBS name is required.");
        }

        if (node.ResponsibleEmployeeId is not null)
        {
            bool employeeExists = await context.Employees.AnyAsync(employee => employee.Id == node.ResponsibleEmployeeId && !employee.IsArchived, cancellationToken);
            if (!employeeExists)
            {
                throw new InvalidOperationException("The selected responsible employee is not available.");
            }
        }

        if (node.ParentId is not null)
        {
            // The parent must already exist in the database and belong to the same project. An
            // unsaved parent cannot be referenced here.
            ProjectWbsNode? parent = await context.ProjectWbsNodes.FirstOrDefaultAsync(candidate => candidate.Id == node.ParentId, cancellationToken);
            if (parent is null || parent.ProjectId != node.ProjectId)
            {
                throw new InvalidOperationException("Select a parent from the same project.");
            }

            if (node.Id != 0 && parent.Id == node.Id)
            {
                throw new InvalidOperationException("A WBS item cannot be its own parent.");
            }
        }

        node.Code = node.Code.Trim();
        node.Name = node.Name.Trim();
    }

    /// <summary>
    /// Null is treated as an empty string. The result is a quoted, escaped JSON string literal,
    /// ready to splice into ChangesJson.
    /// </summary>
    private static string JsonString(string value)
    {
        return System.Text.Json.JsonSerializer.Serialize(value ?? string.Empty);
    }
}

/// <summary>
/// Holds one row as posted from the WBS table. Id is 0 or an unknown value for new rows.
/// </summary>
public sealed class ProjectWbsTableRowRequest
{
    public int Id { get; set; }

    public int ProjectId { get; set; }

    public int? ParentId { get; set; }
    /// <summary>
    /// Gives the parent row's zero-based position in the same posted list. It is used only when
    /// ParentId is null, for parents that are not yet saved.
    /// </summary>
    public int? ParentRowIndex { get; set; }

    public string Code { get; set; } = string.Empty;

    public bool UseManualCode { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public int SortOrder { get; set; }
}
