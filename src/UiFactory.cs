/*
 * Creates the appearance editor's controls from plain GameObjects. Each one is built from nested
 * blocks, edges and labels over one shared palette. Layout is in anchored units relative to the
 * parent's centre, so a child's offsets are worked from its parent's half width and half height.
 * The public builders add the Unity UI component last, after its graphics exist, then set its
 * starting value and only then attach the caller's listener. Decorative images and labels have
 * raycastTarget switched off so clicks reach the control underneath.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Jotunn.Managers;

namespace DynamicStorageMeatRack
{
    // Builds the editor window's UI objects. Every element is a RectTransform centred on its parent
    // (anchors and pivot 0.5) at the given anchored position and size, on its parent's layer.
    internal static class UiFactory
    {
        // Colours shared with MeatRackEditorWindow's Highlight and SetTabState.
        private static readonly Color ControlColor = new Color(.075f, .08f, .09f, .98f);
        /// <summary>
        /// Tab backgrounds and the slider track use this colour, darker than ControlColor.
        /// </summary>
        private static readonly Color TabColor = new Color(.028f, .032f, .04f, .98f);
        /// <summary>
        /// Every outlined element draws its Frame edges in this colour.
        /// </summary>
        private static readonly Color BorderColor = new Color(.54f, .43f, .28f, 1);
        /// <summary>
        /// Used for the tab underline, the slider fill and the toggle checkmark.
        /// </summary>
        private static readonly Color AccentColor = new Color(.96f, .67f, .25f, 1);
        /// <summary>
        /// Used for clean button captions, tab titles, toggle labels and the slider handle.
        /// </summary>
        private static readonly Color CaptionColor = new Color(.86f, .87f, .89f, 1);
        private static readonly Color DetailColor = new Color(.8f, .82f, .84f, 1);
        /// <summary>
        /// DetailColor at 45% alpha.
        /// </summary>
        private static readonly Color PlaceholderColor = new Color(.8f, .82f, .84f, .45f);

        /// <summary>
        /// Depth-first over the whole subtree; a null object returns at once.
        /// </summary>
        internal static void SetLayerRecursive(GameObject gameObject, int layer)
        {
            if (!gameObject) return;
            gameObject.layer = layer;
            Transform transform = gameObject.transform;
            for (int i = 0; i < transform.childCount; i++)
                SetLayerRecursive(transform.GetChild(i).gameObject, layer);
        }

        internal static GameObject Empty(string name, Transform parent, Vector2 position,
            float width, float height)
        {
            // The layer is copied from the parent. With a null parent, the object keeps the
            // default layer and becomes a root.
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            if (parent) gameObject.layer = parent.gameObject.layer;
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            // worldPositionStays is false, so the anchored position and size below are in the
            // parent's space.
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(.5f, .5f);
            rect.anchorMax = new Vector2(.5f, .5f);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return gameObject;
        }

        internal static GameObject Block(string name, Transform parent, Vector2 position,
            float width, float height, Color color)
        {
            GameObject gameObject = Empty(name, parent, position, width, height);
            gameObject.AddComponent<Image>().color = color;
            return gameObject;
        }

        /// <summary>
        /// Only the four edges are drawn; the inside stays empty and takes no clicks.
        /// </summary>
        internal static GameObject OutlineBox(string name, Transform parent, Vector2 position,
            float width, float height, Color color, float thickness)
        {
            GameObject box = Empty(name, parent, position, width, height);
            Frame(box.transform, width, height, color, thickness);
            return box;
        }

        internal static Text Label(string text, Transform parent, Vector2 position, float width,
            float height, int fontSize, TextAnchor alignment, Color color, bool bold = false)
        {
            return NamedLabel("Label", text, parent, position, width, height, fontSize,
                alignment, color, bold);
        }

        internal static Button Button(string text, Transform parent, Vector2 position,
            float width, float height, UnityAction onClick)
        {
            // The caption font is 60% of the height, rounded, so a height of 40 gives size 24.
            Button button = TextButton("Button", text, parent, position, width, height, onClick,
                ControlColor, GUIManager.Instance.ValheimOrange, Mathf.RoundToInt(height * .6f));
            Frame(button.transform, width, height, BorderColor, 1f);
            return button;
        }

        // An outlined button stands alone (Apply, back, reset); a plain one is a choice that the
        // window highlights, or gets its own border from the caller.
        internal static Button CleanButton(string text, Transform parent, Vector2 position,
            float width, float height, UnityAction onClick, bool outlined = false)
        {
            // The caption size is fixed at 16, whatever the height.
            Button button = TextButton("CleanButton", text, parent, position, width, height,
                onClick, ControlColor, CaptionColor, 16);
            if (outlined) Frame(button.transform, width, height, BorderColor, 1f);
            return button;
        }

        // Built unselected; SetTabState recolours the background, borders and title and shows the
        // accent for the selected tab.
        internal static Button CleanTab(string title, Transform parent, Vector2 position,
            float width, float height, UnityAction onClick)
        {
            Button tab = Clickable("CleanTab", parent, position, width, height, onClick, TabColor);
            Frame(tab.transform, width, height, BorderColor, 2f);
            // The bar is 3 high and its centre sits at 3.5 - height / 2. For height 40 it spans
            // -18 to -15, just above the 2-thick bottom border at -20 to -18. Width - 4 keeps it
            // inside the side borders.
            GameObject accent = Block("Accent", tab.transform, new Vector2(0, 3.5f - height * .5f),
                width - 4, 3, AccentColor);
            // Clicks on the accent fall through to the tab.
            accent.GetComponent<Image>().raycastTarget = false;
            accent.SetActive(false);
            NamedLabel("Title", title, tab.transform, Vector2.zero, width - 12, height, 16,
                TextAnchor.MiddleCenter, CaptionColor, true);
            return tab;
        }

        internal static Button CleanChoiceTile(string title, string detail, Transform parent,
            Vector2 position, float width, float height, UnityAction onClick, int detailFontSize)
        {
            Button tile = Clickable("CleanChoiceTile", parent, position, width, height, onClick,
                ControlColor);
            // For height 120, the title is centred at 38 and spans 24 to 52, 8 below the tile's
            // top. The detail, centred at -14 and 76 high, spans -52 to 24, meeting the title and
            // ending 8 above the bottom.
            NamedLabel("Title", title, tile.transform, new Vector2(0, height * .5f - 22),
                width - 20, 28, 18, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange, true);
            NamedLabel("Detail", detail, tile.transform, new Vector2(0, -14), width - 20,
                height - 44, detailFontSize, TextAnchor.MiddleCenter, DetailColor, false);
            return tile;
        }

        // A left-to-right slider: a track, a fill that ends at the value and a handle there.
        internal static Slider CleanSlider(Transform parent, Vector2 position, float width,
            float min, float max, float value, bool wholeNumbers, UnityAction<float> onChanged)
        {
            // The root is 24 high, and the 6-high track runs across its centre.
            GameObject root = Empty("CleanSlider", parent, position, width, 24);
            Block("Background", root.transform, Vector2.zero, width, 6, TabColor);
            // The slider stretches its fill and handle over its 24 height: -18 and -2 leave 6 and 22.
            RectTransform fill = Block("Fill", root.transform, Vector2.zero, 0, -18, AccentColor)
                .GetComponent<RectTransform>();
            fill.GetComponent<Image>().raycastTarget = false;
            GameObject handle = Block("Handle", root.transform, Vector2.zero, 14, -2, CaptionColor);
            // The component is added after its parts exist so its references can point at them.
            Slider slider = root.AddComponent<Slider>();
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.fillRect = fill;
            slider.handleRect = handle.GetComponent<RectTransform>();
            slider.minValue = min;
            slider.maxValue = max;
            // wholeNumbers and the range are set before the value, so the value is clamped and
            // rounded to them.
            slider.wholeNumbers = wholeNumbers;
            slider.value = value;
            // The listener comes after the starting value, so building never calls it.
            if (onChanged != null) slider.onValueChanged.AddListener(onChanged);
            return slider;
        }

        internal static Toggle CleanToggle(string label, Transform parent, Vector2 position,
            float width, bool isOn, UnityAction<bool> onChanged)
        {
            GameObject root = Empty("CleanToggle", parent, position, width, 30);
            // The 24-wide box is centred at 12 - width / 2, flush with the root's left edge. For
            // width 200 it spans -100 to -76.
            GameObject box = Block("Background", root.transform,
                new Vector2(12 - width * .5f, 0), 24, 24, ControlColor);
            Frame(box.transform, 24, 24, BorderColor, 1f);
            GameObject checkmark = Block("Checkmark", box.transform, Vector2.zero, 14, 14,
                AccentColor);
            checkmark.GetComponent<Image>().raycastTarget = false;
            // For width 200 the label spans -68 to 100, starting 8 right of the box.
            NamedLabel("Label", label, root.transform, new Vector2(16, 0), width - 32, 30, 15,
                TextAnchor.MiddleLeft, CaptionColor, false);
            Toggle toggle = root.AddComponent<Toggle>();
            toggle.targetGraphic = box.GetComponent<Image>();
            toggle.graphic = checkmark.GetComponent<Image>();
            // The starting state is set before the listener, so building does not call it.
            toggle.isOn = isOn;
            if (onChanged != null) toggle.onValueChanged.AddListener(onChanged);
            return toggle;
        }

        // The content hangs from the viewport's top edge across its full width, so the window can
        // set its height with sizeDelta = (0, height) and scroll it vertically.
        internal static GameObject CleanScrollView(Transform parent, Vector2 position, float width,
            float height, float contentHeight)
        {
            // The Image is fully transparent but still a raycast target, so the whole area catches
            // the pointer for scrolling.
            GameObject root = Block("CleanScrollView", parent, position, width, height,
                new Color(0, 0, 0, 0));
            GameObject viewport = Empty("Viewport", root.transform, Vector2.zero, width, height);
            // RectMask2D clips the content to the viewport.
            viewport.AddComponent<RectMask2D>();
            // With anchors spanning 0 to 1 in x, a width delta of 0 makes the content exactly as
            // wide as the viewport.
            RectTransform content = Empty("Content", viewport.transform, Vector2.zero, 0,
                contentHeight).GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(.5f, 1);
            content.anchoredPosition = Vector2.zero;
            ScrollRect scroll = root.AddComponent<ScrollRect>();
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Each scroll-wheel step moves the content by this many units times the wheel delta.
            scroll.scrollSensitivity = 30f;
            return root;
        }

        internal static InputField InputField(Transform parent, Vector2 position, float width,
            string placeholder, InputField.ContentType contentType)
        {
            GameObject root = Block("InputField", parent, position, width, 36, ControlColor);
            Frame(root.transform, width, 36, BorderColor, 1f);
            Text text = NamedLabel("Text", "", root.transform, Vector2.zero, width - 20, 36, 15,
                TextAnchor.MiddleLeft, Color.white, false);
            // InputField shows the placeholder only while its text is empty.
            Text hint = NamedLabel("Placeholder", placeholder, root.transform, Vector2.zero,
                width - 20, 36, 15, TextAnchor.MiddleLeft, PlaceholderColor, false);
            hint.fontStyle = FontStyle.Italic;
            InputField field = root.AddComponent<InputField>();
            field.targetGraphic = root.GetComponent<Image>();
            field.textComponent = text;
            field.placeholder = hint;
            field.contentType = contentType;
            // Starts empty so the placeholder is visible.
            field.text = "";
            return field;
        }

        private static Text NamedLabel(string name, string text, Transform parent,
            Vector2 position, float width, float height, int fontSize, TextAnchor alignment,
            Color color, bool bold)
        {
            Text label = Empty(name, parent, position, width, height).AddComponent<Text>();
            // Bold takes both the bold font and the bold style.
            label.font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
            label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = color;
            label.text = text;
            // Labels never take clicks, so they do not block the control beneath them.
            label.raycastTarget = false;
            return label;
        }

        // A button whose own Image is its target graphic.
        private static Button Clickable(string name, Transform parent, Vector2 position,
            float width, float height, UnityAction onClick, Color background)
        {
            GameObject root = Block(name, parent, position, width, height, background);
            Button button = root.AddComponent<Button>();
            button.targetGraphic = root.GetComponent<Image>();
            // A null onClick leaves the button with no listener.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        private static Button TextButton(string name, string text, Transform parent,
            Vector2 position, float width, float height, UnityAction onClick, Color background,
            Color captionColor, int fontSize)
        {
            Button button = Clickable(name, parent, position, width, height, onClick, background);
            // The caption is 8 narrower than the button, leaving 4 on each side.
            NamedLabel("Text", text, button.transform, Vector2.zero, width - 8, height, fontSize,
                TextAnchor.MiddleCenter, captionColor, true);
            return button;
        }

        // Four thin edges inside the given size, named as SetTabState looks them up.
        private static void Frame(Transform parent, float width, float height, Color color,
            float thickness)
        {
            // For a 100 × 40 box with thickness 2, the top edge is centred at 19 and spans 18 to
            // 20. Each edge sits inside the given size, and the edges overlap at the corners.
            Edge("BorderTop", parent, new Vector2(0, (height - thickness) * .5f), width, thickness, color);
            Edge("BorderBottom", parent, new Vector2(0, (thickness - height) * .5f), width, thickness, color);
            Edge("BorderLeft", parent, new Vector2((thickness - width) * .5f, 0), thickness, height, color);
            Edge("BorderRight", parent, new Vector2((width - thickness) * .5f, 0), thickness, height, color);
        }

        private static void Edge(string name, Transform parent, Vector2 position, float width,
            float height, Color color)
        {
            // Edges never take clicks, so they do not block the control they outline.
            Block(name, parent, position, width, height, color).GetComponent<Image>()
                .raycastTarget = false;
        }
    }
}
