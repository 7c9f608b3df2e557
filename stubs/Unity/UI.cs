// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems, CanvasGroup) and
// TextMeshPro's text components: widgets hold their state (texts, colours, toggles, values) and raise their
// events; EventSystem.RaycastAll finds the raycast-target widgets whose screen rectangle holds a point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// A call a scene or prefab file holds on an event: a method of one of its objects, which Instantiate points at
    /// the copy's object.
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public void AddListener(UnityAction call) => (listeners ??= new List<UnityAction>()).Add(call);
        public void RemoveAllListeners() => listeners?.Clear();
        /// What the editor's UnityEventTools.AddPersistentListener writes into the file: a call on an object's method.
        public void AddPersistentListener(UnityAction call) =>
            m_PersistentCalls.Add(new PersistentCall { target = (Object)call.Target, methodName = call.Method.Name });
        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public void Invoke()
        {
            foreach (PersistentCall c in m_PersistentCalls.ToArray())
                if (c.target) c.target.GetType().GetMethod(c.methodName, Type.EmptyTypes).Invoke(c.target, null);
            foreach (UnityAction a in listeners?.ToArray() ?? new UnityAction[0]) a();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] private List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => (listeners ??= new List<UnityAction<T0>>()).Add(call);
        public void Invoke(T0 arg)
        {
            foreach (UnityAction<T0> a in listeners?.ToArray() ?? new UnityAction<T0>[0]) a(arg);
        }
    }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored here; Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public interface IEventSystemHandler { }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public Vector2 screenPosition { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => FindCached<EventSystem>(all => all.FirstOrDefault());

        /// The raycast-target widgets under the point, topmost (last drawn) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            GameObject control = Input.TouchedControl;
            if (control != null && eventData.position == (Vector2)Input.mousePosition)
                raycastResults.Add(new RaycastResult { gameObject = control, screenPosition = eventData.position });
            foreach (UI.Graphic g in FindObjectsOfType<UI.Graphic>().Reverse())
                if (g.raycastTarget && g.isActiveAndEnabled && g.transform is RectTransform rt && rt.ScreenRect.Contains(eventData.position)
                    && g.GetComponentsInParent<CanvasGroup>().All(c => c.blocksRaycasts))
                    raycastResults.Add(new RaycastResult { gameObject = g.gameObject, screenPosition = eventData.position });
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool IsInteractable() => m_Interactable && GetComponentsInParent<CanvasGroup>().All(c => c.interactable);
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                // A group that does not allow switching off keeps its one toggle on, as in the engine.
                if (m_Group != null && (value || !m_Group.allowSwitchOff && !m_Group.AnyTogglesOn()))
                {
                    // The group rule is applied here whenever a group is set; Unity applies it
                    // only while the group and the toggle are active.
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this);
                }
                onValueChanged.Invoke(m_IsOn);
            }
        }

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                m_Group?.UnregisterToggle(this);
                m_Group = value;
                m_Group?.RegisterToggle(this);
                if (m_IsOn && m_Group != null) m_Group.NotifyToggleOn(this);
            }
        }

        private void Awake() => m_Group?.RegisterToggle(this);
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;
        [NonSerialized] private readonly List<Toggle> toggles = new List<Toggle>();

        public bool allowSwitchOff => m_AllowSwitchOff;
        internal void RegisterToggle(Toggle t) { if (!toggles.Contains(t)) toggles.Add(t); }
        internal void UnregisterToggle(Toggle t) => toggles.Remove(t);
        internal bool AnyTogglesOn() => toggles.Any(t => t.isOn);
        /// <summary>
        /// A toggle that is not registered in this group is accepted here; Unity's ToggleGroup
        /// throws an ArgumentException for it.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle)
        {
            foreach (Toggle t in toggles.ToArray())
                if (t != toggle) t.isOn = false;
        }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] private float m_Value;
        /// <summary>
        /// Setting value only clamps it to 0..1 here; Unity's Scrollbar also raises its
        /// onValueChanged event when the value changes.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Mathf.Clamp01(value); }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        public enum ContentType { Password = 7, EmailAddress = 6 }

        [SerializeField] private string m_Text = "";
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public ContentType contentType { get; set; }
        public string text
        {
            get => m_Text;
            set
            {
                if (m_Text == (value ?? "")) return;
                m_Text = value ?? "";
                onValueChanged.Invoke(m_Text);
            }
        }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here; in Unity this queues the layout under the rect to be rebuilt at the
        /// next canvas update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [UnityEngine.SerializeField] private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
