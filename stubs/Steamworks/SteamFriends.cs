// Stand-in for Facepunch.Steamworks friends (Steamworks.SteamFriends): there is no overlay headless.
namespace Steamworks
{
    public static class SteamFriends
    {
        /// <summary>
        /// Steam would show its invite overlay for the lobby; headless there is nothing to show.
        /// </summary>
        public static void OpenGameInviteOverlay(SteamId lobby)
        {
        }
    }
}
