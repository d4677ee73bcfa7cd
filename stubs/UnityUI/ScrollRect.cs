// Stand-in for Unity UI (UnityEngine.UI ScrollRect, RectMask2D): plain replacement so the mod's code runs here; nothing is drawn.
namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        public RectTransform viewport
        {
            get { return m_Viewport; }
            set { m_Viewport = value; }
        }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        // 1 shows the top of the content, 0 its bottom, measured from the rects' anchors and sizes.
        public float verticalNormalizedPosition
        {
            get
            {
                if (m_Content == null) return 0f;
                float hidden = Height(m_Content) - Height(View);
                float bottom = ContentBottom();
                if (hidden <= 0f) return bottom < 0f ? 1f : 0f;
                return (0f - bottom) / hidden;
            }
            set
            {
                if (m_Content == null) return;
                float hidden = Height(m_Content) - Height(View);
                float shift = -value * hidden - ContentBottom();
                Vector2 position = m_Content.anchoredPosition;
                m_Content.anchoredPosition = new Vector2(position.x, position.y + shift);
            }
        }

        private RectTransform View => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // The content's bottom edge above its parent's bottom edge; the parent is the viewport, as in Unity.
        private float ContentBottom()
        {
            float parentHeight = Height(m_Content.parent as RectTransform);
            return m_Content.anchorMin.y * parentHeight
                + (m_Content.anchorMax.y - m_Content.anchorMin.y) * parentHeight * m_Content.pivot.y
                + m_Content.anchoredPosition.y - m_Content.pivot.y * Height(m_Content);
        }

        private static float Height(RectTransform rect)
        {
            if (rect == null) return 0f;
            return rect.sizeDelta.y + (rect.anchorMax.y - rect.anchorMin.y) * Height(rect.parent as RectTransform);
        }
    }

    // Clips its children to its rect in Unity; nothing is drawn here, so it only marks the viewport.
    public class RectMask2D : MonoBehaviour
    {
    }
}
