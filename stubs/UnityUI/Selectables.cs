// Stand-in for Unity UI (UnityEngine.UI controls): plain replacement so the mod's code runs here; nothing is drawn.
// The host works a control as a pointer would: only while it is interactable and active in hierarchy,
// e.g. button.onClick.Invoke(), slider.value = v, toggle.isOn = !toggle.isOn, inputField.text = s.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        // Listeners added at run time are not copied by Instantiate, as in Unity.
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        private SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect
        {
            get { return m_FillRect; }
            set { m_FillRect = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; UpdateVisuals(); }
        }

        // Changing the range or whole-number mode re-clamps the value and notifies, as Unity does.
        public float minValue
        {
            get { return m_MinValue; }
            set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); UpdateVisuals(); }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); UpdateVisuals(); }
        }

        public float value
        {
            get { return m_WholeNumbers ? MathF.Round(m_Value) : m_Value; }
            set { Set(value, true); }
        }

        public float normalizedValue
        {
            get { return m_MaxValue == m_MinValue ? 0f : Clamp01((value - m_MinValue) / (m_MaxValue - m_MinValue)); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback)
        {
            float clamped = input < m_MinValue ? m_MinValue : input > m_MaxValue ? m_MaxValue : input;
            if (m_WholeNumbers) clamped = MathF.Round(clamped);
            if (m_Value == clamped) return;
            m_Value = clamped;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(clamped);
        }

        // Left to right, as Unity does: the fill spans (0, 0) to (value, 1) and the handle
        // (value, 0) to (value, 1), so both take the slider's height plus their sizeDelta.y.
        private void UpdateVisuals()
        {
            float t = normalizedValue;
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = Vector2.zero;
                m_FillRect.anchorMax = new Vector2(t, 1f);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(t, 0f);
                m_HandleRect.anchorMax = new Vector2(t, 1f);
            }
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        // The checkmark. Unity fades it with isOn; nothing is drawn here, so it is only kept.
        public Graphic graphic;
        [SerializeField] private bool m_IsOn;
        private ToggleEvent m_OnValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return m_IsOn; }
            set { Set(value, true); }
        }

        public ToggleEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        [SerializeField] private Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType;
        [SerializeField] private string m_Text = string.Empty;

        // The label shows the text; the placeholder shows only while the text is empty.
        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; UpdateLabel(); }
        }

        public Text textComponent
        {
            get { return m_TextComponent; }
            set { m_TextComponent = value; UpdateLabel(); }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set { m_Placeholder = value; UpdateLabel(); }
        }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set { m_ContentType = value; UpdateLabel(); }
        }

        private void UpdateLabel()
        {
            bool hidden = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin;
            if (m_TextComponent != null)
                m_TextComponent.text = hidden ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null)
                m_Placeholder.enabled = m_Text.Length == 0;
        }
    }
}
