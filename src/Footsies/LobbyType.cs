namespace Footsies
{
    /// <summary>
    /// Visibility of an online lobby. Exactly two values, 0 and 1: the lobby menu steps through
    /// them by wrapping. The name is shown in the menu and is also the value of the lobby type
    /// attribute that lobby searches filter on.
    /// </summary>
    public enum LobbyType
    {
        PUBLIC = 0,
        PRIVATE = 1,
    }
}
