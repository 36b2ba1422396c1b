namespace Footsies
{
    /// <summary>
    /// Outcome passed with BattleCore.damageHandler. No value is read or raised anywhere yet; the
    /// battle simulation adds the outcomes it reports.
    /// </summary>
    public enum DamageResult
    {
    }
}
