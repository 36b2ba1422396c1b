namespace Footsies
{
    /// <summary>
    /// Outcome of one attack connecting, as the battle simulation resolves it (parry first, then
    /// guard, then guard break, then damage). Passed with BattleCore.damageHandler.
    /// </summary>
    public enum DamageResult
    {
        None = 0,
        Damage,
        Guard,
        GuardBreak,
        Parry,
    }
}
