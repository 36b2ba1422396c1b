namespace Footsies
{
    /// <summary>
    /// Steam achievements. SteamManager matches an achievement by comparing its Identifier with
    /// the name here, so each name is the Steam identifier.
    /// </summary>
    public enum AchievementType
    {
        ACH_ARCADE_CLEAR,
        ACH_ARCADE_PERFECT,
        ACH_ONLINE_WARRIOR,
        ACH_TUTORIAL,
    }
}
