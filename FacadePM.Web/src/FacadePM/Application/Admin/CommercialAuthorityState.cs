namespace FacadePM.Application.Admin;

/// <summary>
/// The vendor's commercial entitlement authority. Only NotConfigured exists in this build: the
/// local trial or licence then decides the features.
/// </summary>
public enum CommercialAuthorityState
{
    NotConfigured
}
