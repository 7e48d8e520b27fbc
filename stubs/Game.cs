// Stand-in for the game's own classes (Assembly-CSharp, seen through the Il2Cpp interop as
// namespace Il2Cpp): its music manager and the main menu's settings plate.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public class MusicManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMusic(bool isMainMenu)
        {
            Console.WriteLine($"[Game] stock music starts (isMainMenu={isMainMenu})");
        }
    }

    public class MenuUIManager : MonoBehaviour
    {
        public GameObject settingsTab;
        public Il2CppReferenceArray<GameObject> settingsTabs;
        public Il2CppReferenceArray<Button> settingsTabButtons;
        public Slider musicVolumeSlider;
        public Color activeColor = new Color(1f, 0.6f, 0.1f);

        // Shows stock panel tabIndex, hides the others and tints its tab.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeActiveTab(int tabIndex)
        {
            for (int i = 0; i < settingsTabs.Length; i++)
            {
                settingsTabs[i].SetActive(i == tabIndex);
                settingsTabButtons[i].GetComponent<Image>().color = i == tabIndex ? activeColor : Color.white;
            }
        }
    }
}
