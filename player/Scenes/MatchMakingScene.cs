using Footsies;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        // Build index 6 (MatchMakingUDP): the direct-IP screen, its fields and buttons wired by name
        // (click startHostButton, click opponentIPInputField then type ...), each button with its caption.
        static void MatchMaking()
        {
            MatchMakingController controller = Scene.Add<MatchMakingController>("MatchMaking");
            foreach ((string field, string caption) in new[] { ("startHostButton", "HOST"), ("joinHostButton", "JOIN"), ("cancelButton", "CANCEL") })
            {
                Scene.Obj("Label", Scene.Child<Button>(controller, field).transform).AddComponent<Text>().text = caption;
            }
        }
    }
}
