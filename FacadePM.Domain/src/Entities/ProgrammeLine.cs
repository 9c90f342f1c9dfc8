namespace FacadePM.Domain.Entities;

/// <summary>
/// A programme line booked against a WBS node; while any exists, the node's branch cannot be removed.
/// </summary>
public class ProgrammeLine
{
    public int Id { get; set; }

    public int WbsNodeId { get; set; }

    public ProjectWbsNode? WbsNode { get; set; }
}
