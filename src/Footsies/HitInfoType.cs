namespace Footsies
{
    /// <summary>
    /// Banner shown for a hit. None has no banner sprite, so HitInfoController hides the banner
    /// for it.
    /// </summary>
    public enum HitInfoType
    {
        None,
        Counter,
        Punish,
        Raw,
        Footsies,
        Fail,
        GuardBreak,
        HitConfirm,
    }
}
