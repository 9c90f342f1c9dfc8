namespace FacadePM.Domain.Enums;

/// <summary>Lifecycle status for project resource reservations and bookings.</summary>
public enum ResourceBookingStatus
{
    /// <summary>
    /// Members follow the booking lifecycle; Cancelled can happen from any stage.
    /// </summary>
    Requested,
    Tentative,
    Confirmed,
    Mobilised,
    Completed,
    Cancelled
}
