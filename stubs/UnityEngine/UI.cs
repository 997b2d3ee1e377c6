// Stand-in for the Unity engine: UnityEvents, the UI controls (UnityEngine.UI) and TextMesh Pro's (TMPro).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg) { foreach (var l in listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
    }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }
    public class Image : Graphic { }
    public class Text : Graphic
    {
        public string text = "";
    }
    /// <summary>
    /// This RectTransform derives from Component, while Unity's derives from Transform and lives in
    /// the UnityEngine namespace.
    /// </summary>
    public class RectTransform : Component { }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        /// <summary>
        /// colors starts as a default struct, so normalColor is default(Color), while Unity's
        /// Selectable starts from ColorBlock.defaultColorBlock, whose normalColor is white.
        /// </summary>
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        /// <summary>
        /// minValue and maxValue are plain fields, so changing them does not re-clamp value or
        /// raise onValueChanged here, unlike Unity's Slider, whose setters re-clamp the current
        /// value.
        /// </summary>
        public float minValue;
        public float maxValue = 1f;
        public RectTransform fillRect;
        float current;
        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool on;
        public bool isOn
        {
            get => on;
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string current = "";
        public string text
        {
            get => current;
            set { string v = value ?? ""; if (v == current) return; current = v; onValueChanged.Invoke(v); }
        }
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        int current;
        public int value
        {
            get => current;
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
        public void ClearOptions() { options.Clear(); current = 0; }
        public void AddOptions(List<string> texts) { foreach (var t in texts) options.Add(new OptionData(t)); }
        public void AddOptions(List<OptionData> data) => options.AddRange(data);
    }
}
