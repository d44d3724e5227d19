// Stand-in for Sodalite's UI widgets (Sodalite.UiWidgets): text, buttons and grids built under a panel's canvas.
using System;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.UI;

namespace Sodalite.UiWidgets
{
    public abstract class UiWidget : MonoBehaviour
    {
        public RectTransform RectTransform { get { return GetComponent<RectTransform>(); } }

        // Makes the widget's own parts; runs before the caller's configure action sees the widget.
        protected abstract void Build();

        public static void CreateAndConfigureWidget<T>(GameObject parent, Action<T> configure) where T : UiWidget
        {
            GameObject go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            T widget = go.AddComponent<T>();
            widget.Build();
            configure(widget);
        }
    }

    public class TextWidget : UiWidget
    {
        public Text Text { get; private set; }

        protected override void Build()
        {
            Text = gameObject.AddComponent<Text>();
        }
    }

    public class ButtonWidget : UiWidget
    {
        private ButtonClickEvent _listeners;

        public Image ButtonImage { get; private set; }
        public Text ButtonText { get; private set; }
        public FVRPointableButton Pointable { get; private set; }

        protected override void Build()
        {
            // The background and the pointer target sit on the button; the label is a child so it can be outlined alone.
            ButtonImage = gameObject.AddComponent<Image>();
            Pointable = gameObject.AddComponent<FVRPointableButton>();
            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(transform, false);
            ButtonText = label.AddComponent<Text>();
        }

        public void AddButtonListener(ButtonClickEvent callback)
        {
            _listeners += callback;
        }

        // Stand-in only: what a player's pointer click does. A hidden button cannot be clicked, so it reports false.
        public bool Press()
        {
            if (!gameObject.activeInHierarchy) return false;
            if (_listeners != null) _listeners(this, new ButtonClickEventArgs(null));
            return true;
        }
    }

    public class GridLayoutWidget : UiWidget
    {
        public GridLayoutGroup LayoutGroup { get; private set; }

        protected override void Build()
        {
            LayoutGroup = gameObject.AddComponent<GridLayoutGroup>();
        }

        // Splits the widget's rectangle into columns x rows equal cells, filled row by row.
        public void SetGrid(int columns, int rows)
        {
            Vector2 size = RectTransform.sizeDelta;
            LayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            LayoutGroup.constraintCount = columns;
            LayoutGroup.cellSize = new Vector2(size.x / columns, size.y / rows);
        }

        public void AddChild<T>(Action<T> configure) where T : UiWidget
        {
            CreateAndConfigureWidget(gameObject, configure);
        }
    }
}
