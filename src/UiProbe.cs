using Il2Cpp;

namespace CustomMusic
{
    internal static class UiProbe
    {
        // The game's live main menu; null until it exists.
        public static MenuUIManager FindMenu()
        {
            return UnityEngine.Object.FindObjectOfType<MenuUIManager>();
        }
    }
}
