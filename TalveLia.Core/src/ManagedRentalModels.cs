namespace TalveLia.Core;

/// <summary>Commercial plan selected by the renter. This is not where a payment method lives.</summary>
public enum ManagedRentalPlanMode
{
    Demo,
    Permanent,
}

