namespace GpoLedger.Core.Updates;

/// <summary>
/// WHY a version notice exists, which decides how it is treated.
/// </summary>
public enum UpdateNoticeKind
{
    /// <summary>
    /// Adding a member needs its own treatment, since the kind decides handling.
    /// </summary>
    NewVersion,
    Ratchet,
}
