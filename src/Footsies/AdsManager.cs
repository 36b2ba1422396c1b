/*
 * Singleton component type that adds no members of its own.
 */
namespace Footsies {
    public class AdsManager : Singleton<AdsManager> {
    }
}
