// Stand-in for Unity's UnityEngine.UI selectables: Selectable, ColorBlock, Button, Toggle, ToggleGroup, Slider and InputField hold their state and fire their events as Unity does.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public ColorBlock colors { get; set; }
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }

        protected override void Awake()
        {
            base.Awake();
            if (targetGraphic == null)
                targetGraphic = GetComponent<Graphic>();
        }

        public virtual bool IsInteractable()
        {
            if (!interactable)
                return false;
            // Every enabled CanvasGroup up the parent chain counts, because ignoreParentGroups is
            // never looked at; in Unity a group with ignoreParentGroups set ends the search there.
            foreach (CanvasGroup group in GetComponentsInParent<CanvasGroup>())
                if (group.enabled && !group.interactable)
                    return false;
            return true;
        }

        /// <summary>
        /// Both handlers are empty, so a press changes no selection or color state, unlike Unity,
        /// where pressing selects the object and shows its pressed transition.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// The pointer event is ignored, so a click with any button fires onClick, while Unity's
        /// Button answers only the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool m_IsOn;
        public ToggleGroup group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                if (value && group != null && group.IsActive() && IsActive())
                    group.NotifyToggleOn(this);
                onValueChanged.Invoke(value);
            }
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (Toggle other in FindObjectsOfType<Toggle>())
                if (other.group == this && other != toggle)
                    other.isOn = false;
        }

        public void SetAllTogglesOff()
        {
            foreach (Toggle toggle in FindObjectsOfType<Toggle>())
                if (toggle.group == this)
                    toggle.isOn = false;
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        private float m_MinValue;
        private float m_MaxValue = 1f;
        private float m_Value;
        public RectTransform fillRect;
        public SliderEvent onValueChanged = new SliderEvent();

        public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value); } }
        public float value { get { return m_Value; } set { Set(value); } }

        public float normalizedValue
        {
            get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value); }
            set { Set(Mathf.Lerp(m_MinValue, m_MaxValue, value)); }
        }

        private void Set(float input)
        {
            float newValue = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            onValueChanged.Invoke(newValue);
        }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = string.Empty;
        public bool wasCanceled { get; }
    }
}
