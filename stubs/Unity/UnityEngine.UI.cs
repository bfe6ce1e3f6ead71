// Stand-in for Unity's UI controls (host engine): only the members that the launcher's scripts call.
// The host clicks a button with onClick.Invoke().
using System;

namespace UnityEngine.UI
{
    public class Button : Object
    {
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            event Action listeners;
            public void AddListener(Action call) => listeners += call;
            public void Invoke() => listeners?.Invoke();
        }
    }

    public class Slider : Object
    {
        public float value { get; set; }
    }
}
