namespace TalveLia.Core;

/// <summary>Commercial plan selected by the renter. This is not where a payment method lives.</summary>
public enum ManagedRentalPlanMode
{
    Demo,
    Permanent,
}

/// <summary>Managed-rental account/provider state.</summary>
public enum ManagedRentalStatus
{
    /// <summary>
    /// Idle comes first, so a default-initialized status reads as Idle.
    /// </summary>
    Idle,
    Unavailable,
    LoginRequired,
    QuoteReady,
    ApprovalRequired,
    Provisioning,
    Installing,
    Ready,
    Expiring,
    Expired,
    Deleting,
    Deleted,
    Error,
}
