// Stand-in for Unity's UI, TextMeshPro and pointer-event types, as the game's Il2Cpp interop
// assemblies expose them to the mod.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }

        public Transition transition { get; set; } = Transition.ColorTint;
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent
        {
            internal readonly List<Action> Listeners = new List<Action>();

            public void AddListener(Action call) => Listeners.Add(call);

            public void Invoke()
            {
                foreach (Action call in Listeners.ToArray()) call();
            }
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // The pointer's click fires onClick only on an active, interactable button.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnPointerClick(EventSystems.PointerEventData eventData)
        {
            // The stub ignores eventData, whereas Unity's Button also does nothing unless the left
            // pointer button made the click.
            if (gameObject.activeInHierarchy && interactable) onClick.Invoke();
        }

        // A cloned button keeps the listeners set on the original, as the editor's would be.
        internal override Component CloneFor()
        {
            var b = (Button)base.CloneFor();
            b.onClick = new ButtonClickedEvent();
            // Every listener is copied, even those added through AddListener, whereas an
            // instantiated Unity button keeps only persistent listeners set in the editor.
            b.onClick.Listeners.AddRange(onClick.Listeners);
            return b;
        }
    }

    public class Slider : Selectable
    {
        public float normalizedValue { get; set; } = 1f;
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public Vector4 margin { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}
