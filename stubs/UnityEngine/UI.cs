// Stand-in for UnityEngine.Events (UnityEvent with runtime listeners and persistent calls that name a
// method on a target), UnityEngine.UI (Graphic, Image, Selectable, Button, Toggle, ScrollRect, RectMask2D),
// UnityEngine.EventSystems (pointer handlers) and TMPro (TextMeshProUGUI, TMP_InputField). No drawing:
// the host reads the texts and sends the clicks.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        /// <summary>Calls saved with the object (a prefab's wiring): target and method name.</summary>
        readonly List<(Object target, string method)> _persistent = new List<(Object, string)>();

        public int GetPersistentEventCount() => _persistent.Count;
        public string GetPersistentMethodName(int index) => _persistent[index].method;
        public void AddPersistentListener(Object target, string method) => _persistent.Add((target, method));
        public abstract void RemoveAllListeners();

        protected void InvokePersistent()
        {
            // In this stub only a method with no parameters is looked up, and a name that finds
            // none is skipped silently, unlike Unity, whose persistent calls can also carry a
            // fixed argument.
            foreach (var (target, method) in _persistent)
                if (target != null)
                    target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                        ?.Invoke(target, null);
        }

        /// <summary>What Instantiate keeps: a new event with the persistent calls pointed at the copies.</summary>
        internal UnityEventBase CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach (var (t, m) in _persistent) copy._persistent.Add((t != null && map.TryGetValue(t, out var n) ? n : t, m));
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { InvokePersistent(); foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg) { InvokePersistent(); foreach (var c in _calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position;
    }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// In this stub any click fires onClick, because PointerEventData carries no button, unlike
        /// Unity, whose Button answers only the left pointer button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (interactable && enabled) onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool _isOn;
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        public void OnPointerClick(PointerEventData eventData) { if (interactable && enabled) isOn = !isOn; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport, content;
        public bool horizontal, vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        /// <summary>
        /// In this stub these fields are only stored and nothing scrolls, unlike Unity, where this
        /// position places the content inside the viewport.
        /// </summary>
        public float verticalNormalizedPosition = 1f;
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public enum LineType { SingleLine, MultiLineSubmit }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public Graphic placeholder;
        public TextMeshProUGUI textComponent;
        string _text = "";

        public string text
        {
            get => _text;
            set
            {
                value = value ?? "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (_text == value) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            if (textComponent != null) textComponent.text = _text;
        }
    }
}
