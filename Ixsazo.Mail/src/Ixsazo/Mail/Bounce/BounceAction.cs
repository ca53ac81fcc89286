namespace Ixsazo.Mail.Bounce;

/// <summary>
/// Action to take based on bounce analysis.
/// </summary>
public enum BounceAction
{
    /// <summary>No action (informational bounce).</summary>
    None,
    /// <summary>Hard bounce - remove from list.</summary>
    HardBounce,
    /// <summary>Soft bounce - retry later.</summary>
    SoftBounce
}
