namespace Footsies
{
    /// <summary>
    /// What kind of battle GameManager loads. LocalVsPlayer is first so it is the mode before any
    /// Load call. In online modes OnlineVsHost is player 1 (lobby slot 1) and OnlineVsJoin is
    /// player 2; neither means the lobby owner.
    /// </summary>
    public enum BattleMode
    {
        LocalVsPlayer,
        LocalVsCPU,
        LocalVsHitConfirm,
        LocalVsWhiffPunish,
        LocalVsParry,
        LocalVsFreeTraining,
        LocalVsTutorial,
        LocalVsArcadeCPU,
        Arcade,
        Survival,
        ArcadeSurvival,
        OnlineVsHost,
        OnlineVsJoin,
        OnlineVsSpectator,
    }
}
