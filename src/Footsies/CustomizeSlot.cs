namespace Footsies
{
    /// <summary>
    /// Emblem slot a player has selected. Slot0 is the fixed default emblem; Slot1 to Slot3 hold
    /// the player's own codes. The values index GameManager's slot arrays and are saved as ints, so
    /// they stay 0 to 3.
    /// </summary>
    public enum CustomizeSlot
    {
        Slot0 = 0,
        Slot1 = 1,
        Slot2 = 2,
        Slot3 = 3,
    }
}
