/*
 * Records whole-record snapshots and uses them to apply and undo one levelling scenario row. Each
 * entity is reduced to a small record with decimals normalised by N and serialised to JSON, and
 * the strings are compared directly, so a row applies only when its target still serialises
 * exactly to the row's BeforeValues. ApplyAsync then reads ProposedValues, edits or adds the
 * target and fills the apply audit row. ReverseAsync reads that audit row's target id and
 * BeforeValues, snapshots the current state into the reversal row, and restores or removes the
 * target. Additions are saved at once; edits and removals are not saved here.
 */
using System.Text.Json;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>
/// Properties serialise in declaration order, so adding, removing or reordering fields here changes
/// every snapshot string and makes rows previewed earlier compare as moved.
/// </summary>
internal sealed record AllocationState(int Id, int FacadeActivityId, int ResourceId, int? ActivityResourceRequirementId, ResourceAssignmentStatus AssignmentStatus,
    decimal PlannedQuantity, decimal ActualQuantity, decimal UnitsPerDay, DateOnly PlannedStartDate, DateOnly PlannedFinishDate);
internal sealed record RequirementState(int Id, int ResourceId, decimal RequiredQuantity, DateOnly PlannedStartDate, DateOnly PlannedFinishDate, bool IsActive);
/// <summary>
/// Guards the capacity actions: the resource itself is not edited, but any change to these fields
/// makes the row skip.
/// </summary>
internal sealed record ResourceState(int Id, bool IsActive, bool IsArchived, bool IsCapacityTracked, decimal? StandardCapacityPerDay);
internal sealed record BookingState(int Id, int ResourceId, ResourceBookingStatus BookingStatus, DateOnly BookingStartDate, DateOnly BookingFinishDate);
internal sealed record ExceptionState(int Id, int ResourceId, ResourceAvailabilityExceptionType ExceptionType, DateOnly StartDate, DateOnly FinishDate, decimal? CapacityPerDay);

/// <summary>
/// The record snapshots (JSON) that levelling rows keep as BeforeValues/ProposedValues, and the
/// apply and reversal of one row. A target whose snapshot no longer matches BeforeValues has moved
/// and is skipped.
/// </summary>
internal static class ResourceLevellingActions
{
    /// <summary>
    /// Shared result for any target whose current snapshot differs from BeforeValues.
    /// </summary>
    private const string Moved = "Skipped: the target record changed since the preview.";

    /// <summary>Drops trailing zeros so 50 and 50.0 snapshot alike.</summary>
    public static decimal N(decimal value) => value / 1.000000000000000000000000000000000m;

    /// <summary>
    /// Uses default serializer options; snapshot equality depends on both sides being written by
    /// this same call.
    /// </summary>
    public static string Json<T>(T state) => JsonSerializer.Serialize(state);
    /// <summary>
    /// Used for ProposedValues when applying and for BeforeValues when reversing.
    /// </summary>
    public static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json)!;

    /// <summary>
    /// Quantities pass through N, so a value stored as 50.00 and one computed as 50 give the same
    /// string.
    /// </summary>
    public static AllocationState State(ResourceAllocation item) => new(item.Id, item.FacadeActivityId, item.ResourceId, item.ActivityResourceRequirementId, item.AssignmentStatus,
        N(item.PlannedQuantity), N(item.ActualQuantity), N(item.UnitsPerDay), item.PlannedStartDate, item.PlannedFinishDate);
    public static BookingState State(ResourceOperationalBooking item) => new(item.Id, item.ResourceId, item.BookingStatus, item.BookingStartDate, item.BookingFinishDate);

    public static string Snap(ResourceAllocation item) => Json(State(item));
    public static string Snap(ResourceOperationalBooking item) => Json(State(item));
    public static string Snap(ActivityResourceRequirement item) => Json(new RequirementState(item.Id, item.ResourceId, N(item.RequiredQuantity), item.PlannedStartDate, item.PlannedFinishDate, item.IsActive));
    /// <summary>
    /// Optional capacity is normalised only when present; null stays null in the JSON.
    /// </summary>
    public static string Snap(Resource item) => Json(new ResourceState(item.Id, item.IsActive, item.IsArchived, item.IsCapacityTracked, item.StandardCapacityPerDay is { } value ? N(value) : null));
    public static string Snap(ResourceAvailabilityException item) => Json(new ExceptionState(item.Id, item.ResourceId, item.ExceptionType, item.StartDate, item.FinishDate, item.CapacityPerDay is { } value ? N(value) : null));

    /// <summary>
    /// Applies one row: reassign or split an allocation, add an allocation for a demand, add
    /// capacity as an AdditionalCapacity exception, or move a booking to another resource. Sets the
    /// audit row's target id, AfterValues and Applied; returns the result message.
    /// </summary>
    public static async Task<string> ApplyAsync(FacadePmDbContext db, ResourceLevellingScenarioRow row, ResourceLevellingApplyAuditRow audit, string scenarioName)
    {
        // Each case loads its target tracked, so property edits are written by the context's next
        // save.
        switch (row.ProposedActionType)
        {
            case ResourceLevellingActionType.ReassignNamedResource or ResourceLevellingActionType.SplitRequirementOrAssignment:
            {
                var allocation = await db.ResourceAllocations.FirstOrDefaultAsync(item => item.Id == row.ResourceAllocationId);
                if (allocation is null) return "Skipped: the allocation no longer exists.";
                // String comparison of the current snapshot with the preview's: a difference in
                // any field, including status or dates, skips the row.
                if (Snap(allocation) != row.BeforeValues) return Moved;
                var proposed = Read<AllocationState>(row.ProposedValues);
                // Both ResourceId and PlannedQuantity are copied for either action; the other
                // proposed fields are not used.
                allocation.ResourceId = proposed.ResourceId;
                allocation.PlannedQuantity = proposed.PlannedQuantity;
                // Runs after the quantity is set, so the recalculation sees the proposed value.
                allocation.RecalculateRemainingQuantity();
                audit.ResourceAllocationId = allocation.Id;
                // Taken after the edit but before any save; the allocation already has its id.
                audit.AfterValues = Snap(allocation);
                audit.Applied = true;
                return row.ProposedActionType == ResourceLevellingActionType.ReassignNamedResource
                    ? "Allocation reassigned to the proposed resource."
                    : $"Allocation planned quantity set to {ResourcePlanningMath.Quantity(proposed.PlannedQuantity)}.";
            }
            case ResourceLevellingActionType.FulfilRoleWithResource:
            {
                var requirement = await db.ActivityResourceRequirements.FirstOrDefaultAsync(item => item.Id == row.ActivityResourceRequirementId);
                if (requirement is null) return "Skipped: the resource demand no longer exists.";
                // The guard compares the demand's snapshot, while the proposed values describe the
                // new allocation.
                if (Snap(requirement) != row.BeforeValues) return Moved;
                var proposed = Read<AllocationState>(row.ProposedValues);
                // Activity, resource, quantity, units per day and dates come from the proposal;
                // status is forced to Planned and the new allocation is linked to the demand.
                var allocation = new ResourceAllocation
                {
                    FacadeActivityId = proposed.FacadeActivityId, ResourceId = proposed.ResourceId, ActivityResourceRequirementId = requirement.Id,
                    AssignmentStatus = ResourceAssignmentStatus.Planned, PlannedQuantity = proposed.PlannedQuantity, UnitsPerDay = proposed.UnitsPerDay,
                    PlannedStartDate = proposed.PlannedStartDate, PlannedFinishDate = proposed.PlannedFinishDate,
                    Notes = ResourceLevellingService.Clip($"Added by resource levelling scenario '{scenarioName}'.", 2000)
                };
                allocation.RecalculateRemainingQuantity();
                db.ResourceAllocations.Add(allocation);
                // Saved here so the new allocation's Id is set before the audit row records it;
                // this also saves any other pending changes in the context.
                await db.SaveChangesAsync();
                audit.ResourceAllocationId = allocation.Id;
                audit.AfterValues = Snap(allocation);
                audit.Applied = true;
                return "Allocation added to fill the demand.";
            }
            case ResourceLevellingActionType.AddTemporaryCapacityOrOvertime or ResourceLevellingActionType.AddAdditionalShift:
            {
                var resource = await db.Resources.FirstOrDefaultAsync(item => item.Id == row.ResourceId);
                if (resource is null) return "Skipped: the resource no longer exists.";
                if (Snap(resource) != row.BeforeValues) return Moved;
                // Only the dates and capacity per day come from the proposal; the type is always
                // AdditionalCapacity and the reason is clipped to 200 characters.
                var proposed = Read<ExceptionState>(row.ProposedValues);
                var exception = new ResourceAvailabilityException
                {
                    ResourceId = resource.Id, ExceptionType = ResourceAvailabilityExceptionType.AdditionalCapacity, StartDate = proposed.StartDate, FinishDate = proposed.FinishDate,
                    CapacityPerDay = proposed.CapacityPerDay, Reason = ResourceLevellingService.Clip($"Levelling: {scenarioName}", 200)
                };
                db.ResourceAvailabilityExceptions.Add(exception);
                // Saved immediately for the same reason as the added allocation: the audit row
                // needs the exception's Id.
                await db.SaveChangesAsync();
                audit.ResourceAvailabilityExceptionId = exception.Id;
                audit.AfterValues = Snap(exception);
                audit.Applied = true;
                return "Additional capacity added.";
            }
            case ResourceLevellingActionType.ReviseOperationalBooking:
            {
                var booking = await db.ResourceOperationalBookings.FirstOrDefaultAsync(item => item.Id == row.ResourceOperationalBookingId);
                if (booking is null) return "Skipped: the booking no longer exists.";
                if (Snap(booking) != row.BeforeValues) return Moved;
                // Only the resource changes; the booking's dates and status stay as previewed.
                booking.ResourceId = Read<BookingState>(row.ProposedValues).ResourceId;
                booking.UpdatedAtUtc = DateTime.UtcNow;
                audit.ResourceOperationalBookingId = booking.Id;
                audit.AfterValues = Snap(booking);
                audit.Applied = true;
                return "Booking moved to the proposed resource.";
            }
            // These rows never change data, so their audit row stays unapplied.
            case ResourceLevellingActionType.MoveWorkWithinFloat or ResourceLevellingActionType.DelayActivity:
                return "Skipped: advisory only; levelling does not move activity dates.";
            default:
                return "Skipped: left unresolved; nothing to apply.";
        }
    }

    /// <summary>
    /// Undoes one applied row: the changed field is restored from the apply row's BeforeValues, a
    /// created allocation or exception is removed. Records the state found first.
    /// </summary>
    public static async Task<string> ReverseAsync(FacadePmDbContext db, ResourceLevellingApplyAuditRow applied, ResourceLevellingReversalAuditRow reversal)
    {
        // Reversal has no snapshot guard: whatever state is found is recorded and then overwritten
        // or removed.
        switch (applied.ActionType)
        {
            case ResourceLevellingActionType.ReassignNamedResource or ResourceLevellingActionType.SplitRequirementOrAssignment or ResourceLevellingActionType.FulfilRoleWithResource:
            {
                var allocation = await db.ResourceAllocations.FirstOrDefaultAsync(item => item.Id == applied.ResourceAllocationId);
                if (allocation is null) return "Skipped: the allocation no longer exists.";
                // Recorded before any change, so the reversal audit shows what was undone.
                reversal.BeforeReversalValues = Snap(allocation);
                reversal.Reversed = true;
                // An allocation added by FulfilRoleWithResource is removed rather than restored.
                if (applied.ActionType == ResourceLevellingActionType.FulfilRoleWithResource)
                {
                    db.ResourceAllocations.Remove(allocation);
                    return "Added allocation removed.";
                }
                // Restores only the field the action is named for: ResourceId for a reassignment,
                // PlannedQuantity for a split.
                var before = Read<AllocationState>(applied.BeforeValues);
                if (applied.ActionType == ResourceLevellingActionType.ReassignNamedResource) allocation.ResourceId = before.ResourceId;
                else allocation.PlannedQuantity = before.PlannedQuantity;
                allocation.RecalculateRemainingQuantity();
                return "Allocation restored.";
            }
            case ResourceLevellingActionType.AddTemporaryCapacityOrOvertime or ResourceLevellingActionType.AddAdditionalShift:
            {
                var exception = await db.ResourceAvailabilityExceptions.FirstOrDefaultAsync(item => item.Id == applied.ResourceAvailabilityExceptionId);
                if (exception is null) return "Skipped: the added capacity no longer exists.";
                reversal.BeforeReversalValues = Snap(exception);
                reversal.Reversed = true;
                // The removal is only staged in the context; it is not saved in this method.
                db.ResourceAvailabilityExceptions.Remove(exception);
                return "Added capacity removed.";
            }
            case ResourceLevellingActionType.ReviseOperationalBooking:
            {
                var booking = await db.ResourceOperationalBookings.FirstOrDefaultAsync(item => item.Id == applied.ResourceOperationalBookingId);
                if (booking is null) return "Skipped: the booking no longer exists.";
                reversal.BeforeReversalValues = Snap(booking);
                reversal.Reversed = true;
                // The resource id comes from the apply row's BeforeValues, which is the booking's
                // state at preview time.
                booking.ResourceId = Read<BookingState>(applied.BeforeValues).ResourceId;
                booking.UpdatedAtUtc = DateTime.UtcNow;
                return "Booking restored.";
            }
            // Covers advisory and unresolved actions, which applied nothing.
            default:
                return "Skipped: nothing was applied.";
        }
    }
}
