namespace Footsies
{
    /// <summary>
    /// Arcade characters. The value is the arcade stage the character is fought at (PLAYER is the
    /// player's own character) and the name is shown as the character's label.
    /// </summary>
    public enum ArcadePlayer
    {
        PLAYER = 0,
        SPAMMER = 1,
        BLOCKER = 2,
        ORDINARYGUY = 3,
        WHIFFPUNISHER = 4,
        ONEHITMAN = 5,
        ROLLBACKER = 6,
        PARRYGOD = 7,
    }
}
