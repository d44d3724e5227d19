// Stand-in for Sodalite's API (Sodalite, Sodalite.Api): the wrist-menu buttons and the lockable panels the plug-in opens.
using System;
using System.Collections.Generic;
using FistVR;
using Sodalite.Api;
using UnityEngine;

namespace Sodalite
{
    // The click callback of wrist-menu and panel buttons: the button, then who pressed it.
    public delegate void ButtonClickEvent(object sender, ButtonClickEventArgs args);
}

namespace Sodalite.ModMenu
{
    // The plug-in only imports this namespace, and another assembly can import a namespace only when it holds a type.
    public static class ModMenuApi
    {
    }
}

namespace Sodalite.Api
{
    public class ButtonClickEventArgs : EventArgs
    {
        public ButtonClickEventArgs(FVRViveHand hand)
        {
            Hand = hand;
        }

        public FVRViveHand Hand { get; private set; }
    }

    public static class WristMenuAPI
    {
        // The wrist menu shows one button per entry, in the order they were added.
        public static readonly ICollection<WristMenuButton> Buttons = new List<WristMenuButton>();
    }

    public class WristMenuButton
    {
        private readonly ButtonClickEvent _callback;

        public WristMenuButton(string text, ButtonClickEvent callback)
        {
            Text = text;
            _callback = callback;
        }

        public string Text { get; private set; }

        // Stand-in only: what the wrist menu does when the given hand presses this button.
        public void Press(FVRViveHand hand)
        {
            _callback(this, new ButtonClickEventArgs(hand));
        }
    }

    public class LockablePanel
    {
        private GameObject _panel;

        // Run once on each newly made panel, so the caller can fill its canvas.
        public event Action<GameObject> Configure;

        public GameObject GetOrCreatePanel()
        {
            // The same panel comes back until it is destroyed; then a fresh one is made and configured.
            if (_panel != null) return _panel;
            _panel = new GameObject("LockablePanel");
            GameObject main = new GameObject("OptionsCanvas_0_Main");
            main.transform.SetParent(_panel.transform, false);
            GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.transform.SetParent(main.transform, false);
            if (Configure != null) Configure(_panel);
            return _panel;
        }
    }
}
