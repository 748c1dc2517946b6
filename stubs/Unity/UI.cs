// Stand-in for Unity's UnityEvents (with the editor's persistent listeners, as the inspector wires them),
// uGUI (Image, RawImage, Button, Toggle, Slider), TextMeshPro and the EventSystem.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates Unity's events, uGUI controls, TextMeshPro and the EventSystem by keeping set
    /// values and calling listeners directly: persistent calls with a live target run before
    /// runtime listeners, on a snapshot of each list.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // Calls wired in the inspector: copied by Instantiate with their targets pointed at the copies.
        internal readonly List<(Object target, MethodInfo method, object[] arguments)> persistentCalls = new List<(Object, MethodInfo, object[])>();
        private readonly List<Delegate> calls = new List<Delegate>();

        internal void Add(Delegate call) => calls.Add(call);
        internal void Remove(Delegate call) => calls.Remove(call);

        internal void AddPersistent(Delegate call, object[] arguments) =>
            persistentCalls.Add(((Object)call.Target, call.Method, arguments));

        internal void CopyPersistentCalls(UnityEventBase from, Dictionary<Object, Object> map)
        {
            foreach (var (target, method, arguments) in from.persistentCalls)
                persistentCalls.Add((map.TryGetValue(target, out var copy) ? copy : target, method, arguments));
        }

        protected void InvokeAll(params object[] eventArguments)
        {
            try
            {
                foreach (var (target, method, arguments) in persistentCalls.ToList())
                    if (target != null) method.Invoke(target, arguments ?? eventArguments);
                foreach (var call in calls.ToList()) call.DynamicInvoke(eventArguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => InvokeAll();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }
}

namespace UnityEditor.Events
{
    // What the inspector does when an event is wired to a method of a scene object.
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => unityEvent.AddPersistent(call, new object[0]);
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => unityEvent.AddPersistent(call, null);
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => unityEvent.AddPersistent(call, new object[0]);
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => unityEvent.AddPersistent(call, new object[] { argument });
        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => unityEvent.AddPersistent(call, new object[] { argument });
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
    }

    public class Image : Graphic
    {
        public Sprite sprite;

        internal override string Describe() =>
            $"color=#{ColorUtility.ToHtmlStringRGB(color)}" + (sprite != null ? $" sprite={sprite.name}" : "") + (enabled ? "" : " (disabled)");
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;

        // The inspector fills targetGraphic with the Image beside it.
        public Image image { get => targetGraphic as Image ?? GetComponent<Image>(); set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public class ButtonClickedEvent : UnityEvent { }
    }

    public class Toggle : Selectable
    {
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            // Unlike Unity's Toggle, which also fades its graphic in or out, this stub only stores
            // the value and notifies listeners on a change.
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
        internal override string Describe() => $"isOn={m_IsOn}";

        public class ToggleEvent : UnityEvent<bool> { }
    }

    public class Slider : Selectable
    {
        public float minValue = 0f;
        public float maxValue = 1f;
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_Value;

        public float value
        {
            get => m_Value;
            set
            {
                value = Mathf.Clamp(value, minValue, maxValue);
                if (m_Value == value) return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp(input, minValue, maxValue);
        internal override string Describe() => $"value={m_Value}";

        public class SliderEvent : UnityEvent<float> { }
    }
}

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = "";
        public string text { get => m_text; set => m_text = value; }
        internal override string Describe() => $"text=\"{m_text.Replace("\n", "\\n")}\"";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [SerializeField] private string m_Text = "";
        public string text { get => m_Text; set => m_Text = value; }
        public SubmitEvent onEndEdit = new SubmitEvent();
        internal override string Describe() => $"text=\"{m_Text}\"";

        public class SubmitEvent : UnityEvent<string> { }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        internal static bool pointerOverUI;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() => current = this;
        /// <summary>
        /// This stub returns a static flag that something else sets, unlike Unity, which asks the
        /// current input module whether the pointer is over a UI object.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOverUI;
        /// <summary>
        /// This stub only records the object, unlike Unity, which also sends deselect and select
        /// events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
}
