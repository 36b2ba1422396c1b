/*
 * Declares an empty MonoBehaviour component with no fields or behavior.
 */
namespace Footsies
{
    public class OnlineButtonController : UnityEngine.MonoBehaviour
    {
    }
}
