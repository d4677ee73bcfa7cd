/*
 * Builds and runs the appearance editor panel for one selected meat rack, using Jotunn's
 * GUIManager and the UiFactory helpers. Build creates every widget once and stacks a rack page, an
 * admin page, a per-meat tuning page and a no-selection page in the same spot. RefreshRack then
 * activates one of them, based on the adminVisible and meatVisible flags and on whether
 * selectedRack yields a rack. Handlers write through ChangeState, ChangeMeatTuning or the plugin's
 * server-setting calls, report through Notify, and call RefreshRack or RefreshAdmin to pull the
 * saved values back into the controls. The shared loading flag blocks change callbacks while
 * controls are filled from code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Holds every widget of the editor together with the page and preview state. It owns no game
    /// data and reads the current rack through the selectedRack delegate on each action, so a
    /// change of selection is picked up at the next refresh.
    /// </summary>
    internal sealed class MeatRackEditorWindow
    {
        /// <summary>
        /// Callback the close button invokes with false; the owner decides how the window actually
        /// closes.
        /// </summary>
        private readonly Action<bool> requestOpen;
        /// <summary>
        /// Queried afresh in every handler instead of being cached. It may return null or a
        /// destroyed rack, which the handlers test with Unity's boolean conversion.
        /// </summary>
        private readonly Func<MeatRackAppearance> selectedRack;
        private readonly DynamicStorageMeatRackPlugin plugin;
        /// <summary>
        /// Each button array is indexed to match something: behaviour buttons by MeatRackBehaviour
        /// value, fullness buttons by LooksFullAtMode value, and capacity buttons by the capacities
        /// array. RefreshRack and RefreshAdmin rely on these indices to highlight the current
        /// choice.
        /// </summary>
        private readonly Button[] behaviorButtons = new Button[3];
        private readonly Button[] fullnessButtons = new Button[10];
        private readonly Button[] capacityButtons = new Button[4];
        /// <summary>
        /// Holds every object created by RebuildMeatList; they are destroyed and the list cleared
        /// at the start of the next rebuild. The fixed controls built in BuildRackPage are never
        /// added here.
        /// </summary>
        private readonly List<GameObject> meatListObjects = new List<GameObject>();
        /// <summary>
        /// Sized for fourteen tuning fields. BuildMeatPage fills one slot per
        /// MeatTuningEditorFields label, so that label list must not be longer than these arrays.
        /// </summary>
        private readonly Slider[] meatSliders = new Slider[14];
        private readonly Button[] meatResets = new Button[14];
        private readonly Text[] meatValues = new Text[14];
        private GameObject panel;
        private GameObject rackPage;
        private GameObject adminPage;
        private GameObject meatPage;
        private GameObject noSelectionPage;
        private Button rackTab;
        private Button adminTab;
        private Slider scaleSlider;
        private Slider heightSlider;
        private Slider rotationSlider;
        private Text scaleValue;
        private Text heightValue;
        private Text rotationValue;
        private Toggle scaleMeatToggle;
        private Toggle showAllToggle;
        private RectTransform rackContent;
        private RectTransform rackControls;
        private RectTransform fullnessRoot;
        private RectTransform rackSlidersRoot;
        private RectTransform rackListRoot;
        private ScrollRect rackScroll;
        /// <summary>
        /// Key describing the last drawn appearance list; null forces the next RebuildMeatList to
        /// redraw.
        /// </summary>
        private string meatListSignature;
        private bool showAllTypes;
        private Text meatPageTitle;
        private Text meatPageHelp;
        private Button previewButton;
        /// <summary>
        /// Visual that currently shows a full-rack preview, kept so the preview can be switched off
        /// later even after the selection has moved elsewhere.
        /// </summary>
        private MeatRackVisual previewVisual;
        private bool previewFullRack;
        private InputField rawInput;
        private InputField cookedInput;
        private Text status;
        /// <summary>
        /// Set while code pushes values into sliders and toggles. Change handlers return early
        /// while it is true, so a refresh does not save the values it is only displaying.
        /// </summary>
        private bool loading;
        /// <summary>
        /// ShowPage clears meatVisible and ShowMeatPage clears adminVisible, so at most one of
        /// these flags is true; both false means the rack page.
        /// </summary>
        private bool adminVisible;
        private bool meatVisible;
        private string selectedMeatPrefab;
        /// <summary>
        /// Shared by all window instances, so the embedded icon is decoded at most once after a
        /// successful load.
        /// </summary>
        private static Sprite headerIconSprite;

        internal MeatRackEditorWindow(Action<bool> requestOpen,
            Func<MeatRackAppearance> selectedRack, DynamicStorageMeatRackPlugin plugin)
        {
            this.requestOpen = requestOpen;
            this.selectedRack = selectedRack;
            this.plugin = plugin;
        }

        /// <summary>
        /// Creates the whole panel once under parent. The four pages must exist before
        /// BuildRackPage, BuildAdminPage and BuildMeatPage add widgets to them, and the status
        /// label must exist before ShowPage, whose refreshes may call Notify. The window ends
        /// hidden.
        /// </summary>
        internal void Build(Transform parent)
        {
            panel = GUIManager.Instance.CreateWoodpanel(parent,
                new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                Vector2.zero, 1000, 710, true);
            panel.name = "ButchersHallAppearanceEditor";
            // Layer 5 is Unity's built-in UI layer; the call applies it recursively so every child
            // of the panel sits on it as well.
            UiFactory.SetLayerRecursive(panel, 5);
            GameObject iconFrame = UiFactory.OutlineBox("ButchersHallIconFrame",
                panel.transform, new Vector2(-430, 269), 92, 92,
                new Color(.72f, .52f, .24f, .96f), 2f);
            Sprite headerIcon = LoadHeaderIcon();
            // The icon is optional; when it cannot be loaded, only the outline frame is drawn.
            if (headerIcon)
            {
                GameObject iconObject = UiFactory.Block("ButchersHallIcon", iconFrame.transform,
                    Vector2.zero, 88, 88, Color.white);
                Image icon = iconObject.GetComponent<Image>();
                icon.sprite = headerIcon;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                // Moved to first sibling so it is drawn before, and therefore beneath, the frame's
                // other children.
                iconObject.transform.SetAsFirstSibling();
            }
            UiFactory.Label("DYNAMICSTORAGE BUTCHER'S HALL", panel.transform,
                new Vector2(-95, 301), 540, 32, 20, TextAnchor.MiddleLeft,
                GUIManager.Instance.ValheimOrange, true);
            UiFactory.Label("Appearance Editor", panel.transform,
                new Vector2(-155, 267), 440, 46, 32, TextAnchor.MiddleLeft, Color.white, true);
            UiFactory.Label("Changes preview and save on the selected rack.", panel.transform,
                new Vector2(-120, 237), 510, 28, 16, TextAnchor.MiddleLeft,
                new Color(.82f, .83f, .84f, 1), false);
            UiFactory.Button("×", panel.transform, new Vector2(455, 302), 46, 42,
                () => requestOpen(false));
            GameObject tabChrome = UiFactory.Empty("ButchersHallTabChrome", panel.transform,
                new Vector2(0, 372), 430, 44);
            // The tabs only switch between the rack and admin pages. The meat page has no tab and
            // is reached from the appearance buttons on the rack page.
            rackTab = UiFactory.CleanTab("THIS RACK", tabChrome.transform, new Vector2(-102, 0), 190, 42,
                () => ShowPage(false));
            adminTab = UiFactory.CleanTab("ADMIN SETTINGS", tabChrome.transform, new Vector2(102, 0), 190, 42,
                () => ShowPage(true));

            // All four pages share the same position and size; RefreshRack activates only the one
            // that fits the current selection and flags.
            rackPage = UiFactory.Block("ThisRackPage", panel.transform, new Vector2(0, -43),
                920, 500, new Color(.045f, .05f, .06f, .65f));
            adminPage = UiFactory.Block("AdminPage", panel.transform, new Vector2(0, -43),
                920, 500, new Color(.045f, .05f, .06f, .65f));
            meatPage = UiFactory.Block("MeatAppearancePage", panel.transform,
                new Vector2(0, -43), 920, 500, new Color(.045f, .05f, .06f, .65f));
            noSelectionPage = UiFactory.Block("NoRackSelected", panel.transform, new Vector2(0, -43),
                920, 500, new Color(.045f, .05f, .06f, .65f));
            UiFactory.Label("No Dynamic Meat Rack selected", noSelectionPage.transform,
                new Vector2(0, 60), 800, 55, 30, TextAnchor.MiddleCenter, Color.white, true);
            UiFactory.Label("Look at a placed Dynamic Meat Rack and press P.",
                noSelectionPage.transform, new Vector2(0, 0), 800, 40, 18, TextAnchor.MiddleCenter,
                new Color(.8f, .82f, .84f, 1));
            BuildRackPage();
            BuildAdminPage();
            BuildMeatPage();
            status = UiFactory.Label("", panel.transform, new Vector2(0, -319),
                900, 38, 15, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige);
            // Sets the initial page state, then hides the panel until SetVisible(true) is called.
            ShowPage(false);
            SetVisible(false);
        }

        /// <summary>
        /// Decodes the embedded PNG into a sprite and caches it in headerIconSprite. It returns
        /// null when the resource is missing, the decoder cannot be found, decoding fails, or any
        /// exception is thrown. Failures are not cached, so a later call tries again.
        /// </summary>
        private static Sprite LoadHeaderIcon()
        {
            if (headerIconSprite) return headerIconSprite;
            try
            {
                using (Stream stream = typeof(MeatRackEditorWindow).Assembly
                    .GetManifestResourceStream(
                    "DynamicStorageMeatRack.Assets.ButchersHallIcon.png"))
                {
                    if (stream == null) return null;
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // The 2x2 size is a placeholder; LoadImage replaces both the size and the
                        // pixels with those of the decoded image.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // ImageConversion is looked up by reflection, so a missing module yields a
                        // null method and a null icon instead of a load error.
                        Type conversion = Type.GetType(
                            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                        System.Reflection.MethodInfo loadImage = conversion?.GetMethod(
                            "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                        // The final true argument is LoadImage's markNonReadable flag, which drops
                        // the CPU-side pixel copy after upload. A failed decode destroys the
                        // texture so it is not left behind.
                        if (loadImage == null || !(bool)loadImage.Invoke(null,
                            new object[] { texture, memory.ToArray(), true }))
                        {
                            UnityEngine.Object.Destroy(texture);
                            return null;
                        }
                        texture.filterMode = FilterMode.Bilinear;
                        texture.wrapMode = TextureWrapMode.Clamp;
                        // Uses a rect covering the full texture with a centred pivot.
                        headerIconSprite = Sprite.Create(texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(.5f, .5f));
                        return headerIconSprite;
                    }
                }
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning(
                    "Butcher's Hall editor icon unavailable: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Lays out the rack page inside a scroll view. A controls block holds the behaviour tiles,
        /// fullness buttons and sliders; below it sits a list root that RebuildMeatList fills. Both
        /// blocks are repositioned later from the computed content height.
        /// </summary>
        private void BuildRackPage()
        {
            GameObject scroll = UiFactory.CleanScrollView(rackPage.transform, Vector2.zero,
                908, 484, 640);
            rackScroll = scroll.GetComponent<ScrollRect>();
            rackContent = scroll.transform.Find("Viewport/Content") as RectTransform;
            rackControls = UiFactory.Empty("RackControls", rackContent,
                new Vector2(0, 85), 850, 470).GetComponent<RectTransform>();
            rackListRoot = UiFactory.Empty("MeatTypeList", rackContent,
                new Vector2(0, -160), 850, 90).GetComponent<RectTransform>();
            AddRackSectionHeading("Storage behaviour", rackControls, 207, 300);
            string[] titles = { "Auto", "Single Meat", "Mixed Meat" };
            string[] details =
            {
                "One type grows; multiple raw or cooked types use five hooks.",
                "Locks to one exact item until empty.",
                "Allows multiple items within the current raw/cooked class."
            };
            // chosen copies the loop index because the lambdas run later. Capturing i directly
            // would give every button the final value 3.
            for (int i = 0; i < 3; i++)
            {
                int chosen = i;
                // The tile index doubles as the MeatRackBehaviour value, so the titles must stay
                // in enum order, both for the cast and for the highlight in RefreshRack.
                behaviorButtons[i] = UiFactory.CleanChoiceTile(titles[i], details[i], rackControls,
                    new Vector2(-290 + i * 290, 120), 275, 88,
                    () => ChangeState(s => { s.Behaviour = (MeatRackBehaviour)chosen; return s; }), 14);
            }
            // Kept in its own root so RefreshRack can hide the whole fullness block on mixed
            // racks.
            fullnessRoot = UiFactory.Empty("FullnessChoices", rackControls, Vector2.zero,
                850, 470).GetComponent<RectTransform>();
            AddRackSectionHeading("Looks full at (single item display)", fullnessRoot,
                48, 530);
            string[] looks = { "25% slots", "50% slots", "75% slots", "100% slots",
                "10 items", "20 items", "40 items", "60 items", "100 items", "Always" };
            // Two rows of five: the column comes from i % 5 and the row from i / 5. For i = 7, x =
            // -342 + 2 * 171 = 0 and y = -12 - 43 = -55. The index is also cast to
            // LooksFullAtMode, so the labels must stay in enum order.
            for (int i = 0; i < looks.Length; i++)
            {
                int chosen = i;
                float x = -342 + (i % 5) * 171;
                float y = -12 - (i / 5) * 43;
                fullnessButtons[i] = UiFactory.CleanButton(looks[i], fullnessRoot,
                    new Vector2(x, y), 158, 35,
                    () => ChangeState(s => { s.LooksFullAt = (LooksFullAtMode)chosen; return s; }));
            }
            // Kept in a separate root so RefreshRack can lift the sliders by 132 when the fullness
            // block is hidden.
            rackSlidersRoot = UiFactory.Empty("RackSliders", rackControls, Vector2.zero,
                850, 470).GetComponent<RectTransform>();
            UiFactory.Label("Rack scale", rackSlidersRoot, new Vector2(-305, -102),
                200, 30, 17, TextAnchor.MiddleLeft, Color.white, true);
            // Scale range is 0.5 to 2. Its reset button takes the plugin template's scale, while
            // the rotation reset below uses a fixed 0.
            scaleSlider = UiFactory.CleanSlider(rackSlidersRoot, new Vector2(-18, -102), 400, .5f, 2f, 1f, false,
                v => ChangeState(s => { s.RackScale = v; return s; }));
            AddSliderReset(rackSlidersRoot, 200, -102,
                () => ChangeState(s =>
                { s.RackScale = plugin.GetAppearanceTemplate().RackScale; return s; }));
            scaleValue = UiFactory.Label("100%", rackSlidersRoot, new Vector2(253, -102),
                62, 30, 16, TextAnchor.MiddleCenter, Color.white);
            scaleMeatToggle = UiFactory.CleanToggle("Scale meat", rackSlidersRoot,
                new Vector2(350, -102), 130,
                true, v => ChangeState(s => { s.ScaleMeatWithRack = v; return s; }));
            UiFactory.Label("Visual height", rackSlidersRoot, new Vector2(-305, -147),
                200, 30, 17, TextAnchor.MiddleLeft, Color.white, true);
            heightSlider = UiFactory.CleanSlider(rackSlidersRoot, new Vector2(-18, -147), 400, -2f, 2f, 0f, false,
                v => ChangeState(s => { s.HeightOffset = v; return s; }));
            AddSliderReset(rackSlidersRoot, 200, -147,
                () => ChangeState(s =>
                { s.HeightOffset = plugin.GetAppearanceTemplate().HeightOffset; return s; }));
            heightValue = UiFactory.Label("0.00", rackSlidersRoot, new Vector2(253, -147),
                62, 30, 16, TextAnchor.MiddleCenter, Color.white);
            UiFactory.Label("Rack rotation", rackSlidersRoot, new Vector2(-305, -192),
                200, 30, 17, TextAnchor.MiddleLeft, Color.white, true);
            rotationSlider = UiFactory.CleanSlider(rackSlidersRoot, new Vector2(-18, -192), 400, -180f, 180f, 0f, false,
                v => ChangeState(s => { s.RackRotation = v; return s; }));
            AddSliderReset(rackSlidersRoot, 200, -192,
                () => ChangeState(s => { s.RackRotation = 0f; return s; }));
            rotationValue = UiFactory.Label("0°", rackSlidersRoot, new Vector2(253, -192),
                62, 30, 16, TextAnchor.MiddleCenter, Color.white);
            AddRackSectionHeading("Appearance choices", rackListRoot, 0, 250);
            // Flipping this toggle re-reads the list. The cached signature is cleared so the next
            // rebuild always redraws.
            showAllToggle = UiFactory.CleanToggle("Show all types", rackListRoot,
                new Vector2(302, 0), 190, false, value =>
            {
                if (loading) return;
                showAllTypes = value;
                meatListSignature = null;
                RefreshRack();
            });
        }

        /// <summary>
        /// Places a left-aligned title whose left edge stays at x = -410 whatever its width (its
        /// centre is -410 + width / 2). A thin divider that does not catch clicks is drawn 23 units
        /// below it.
        /// </summary>
        private static void AddRackSectionHeading(string title, Transform parent,
            float y, float width)
        {
            UiFactory.Label(title, parent, new Vector2(-410 + width * .5f, y),
                width, 32, 21, TextAnchor.MiddleLeft, Color.white, true);
            GameObject divider = UiFactory.Block("SectionDivider", parent,
                new Vector2(0, y - 23), 820, 2, new Color(.59f, .43f, .23f, .72f));
            divider.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// Admin controls act on the plugin, not on the rack. Each handler reports its outcome
        /// through Notify and then re-reads the plugin values.
        /// </summary>
        private void BuildAdminPage()
        {
            UiFactory.Label("Server capacity", adminPage.transform,
                new Vector2(-250, 205), 350, 34, 22, TextAnchor.MiddleLeft, Color.white, true);
            UiFactory.Label("Changes apply to all racks. Unsafe reductions wait until every stack fits.",
                adminPage.transform, new Vector2(0, 171), 850, 28, 15, TextAnchor.MiddleLeft,
                new Color(.8f, .82f, .84f, 1));
            // These values must stay in the same order as the copy in RefreshAdmin, which
            // highlights by index.
            int[] capacities = { 10, 20, 40, 60 };
            for (int i = 0; i < capacities.Length; i++)
            {
                int slots = capacities[i];
                capacityButtons[i] = UiFactory.CleanButton(slots.ToString(), adminPage.transform,
                    new Vector2(-315 + i * 210, 120), 190, 42,
                    () => {
                        // There are three outcomes: rejected; accepted while this peer is a
                        // client, so the change is sent to the server; or accepted on the server
                        // itself, which shows no message.
                        if (!plugin.TrySetServerCapacity(slots)) Notify(
                            "Only the server or an authorized admin can change capacity.");
                        else if (ZNet.instance != null && !ZNet.instance.IsServer())
                            Notify("Capacity change sent to the server.");
                        RefreshAdmin();
                    });
            }
            UiFactory.Label("Advanced prefab support", adminPage.transform, new Vector2(-240, 55),
                370, 34, 22, TextAnchor.MiddleLeft, Color.white, true);
            UiFactory.Label("Enter exact, case-sensitive ItemDrop prefab IDs separated by commas. Keep IDs listed while items are stored.",
                adminPage.transform, new Vector2(0, 20), 850, 28, 14, TextAnchor.MiddleLeft,
                new Color(.8f, .82f, .84f, 1));
            UiFactory.Label("Additional raw meat", adminPage.transform, new Vector2(-315, -38),
                210, 30, 17, TextAnchor.MiddleLeft, Color.white, true);
            rawInput = UiFactory.InputField(adminPage.transform, new Vector2(72, -38),
                500, "PrefabA, PrefabB", InputField.ContentType.Standard);
            UiFactory.CleanButton("Apply", adminPage.transform, new Vector2(375, -38), 90, 36,
                () => ApplyPrefabs(false), true);
            UiFactory.Label("Additional cooked meat", adminPage.transform, new Vector2(-315, -105),
                210, 30, 17, TextAnchor.MiddleLeft, Color.white, true);
            cookedInput = UiFactory.InputField(adminPage.transform, new Vector2(72, -105),
                500, "PrefabC, PrefabD", InputField.ContentType.Standard);
            UiFactory.CleanButton("Apply", adminPage.transform, new Vector2(375, -105), 90, 36,
                () => ApplyPrefabs(true), true);
            UiFactory.Label("Only valid item prefabs load. Unknown IDs and duplicate class assignments are ignored.",
                adminPage.transform, new Vector2(0, -171), 850, 46, 14, TextAnchor.MiddleLeft,
                GUIManager.Instance.ValheimBeige);
        }

        /// <summary>
        /// Builds one row per tuning field inside a scroll view. Slider ranges come from
        /// MeatTuningEditorFields, and each slider starts at 0 until RefreshMeatPage loads the real
        /// values.
        /// </summary>
        private void BuildMeatPage()
        {
            meatPageTitle = UiFactory.Label("Meat appearance", meatPage.transform,
                new Vector2(-195, 207), 450, 34, 22, TextAnchor.MiddleLeft, Color.white, true);
            meatPageHelp = UiFactory.Label("Live preview. Rewind restores one preset value.",
                meatPage.transform, new Vector2(-160, 172), 500, 28, 15, TextAnchor.MiddleLeft,
                new Color(.8f, .82f, .84f));
            UiFactory.CleanButton("← This rack", meatPage.transform,
                new Vector2(350, 208), 145, 36, () => ShowPage(false), true);
            // Toggles previewFullRack, applies or removes the preview through SetPreview, then
            // updates the button label and colours.
            previewButton = UiFactory.CleanTab("Full rack preview: Off", meatPage.transform,
                new Vector2(300, 172), 260, 36, () =>
                {
                    previewFullRack = !previewFullRack;
                    SetPreview();
                    RefreshPreviewButton();
                });
            RefreshPreviewButton();
            GameObject scrollObject = UiFactory.CleanScrollView(meatPage.transform,
                new Vector2(0, -45), 900, 382, 780);
            Transform content = scrollObject.transform.Find("Viewport/Content");
            for (int i = 0; i < MeatTuningEditorFields.Labels.Length; i++)
            {
                int field = i;
                // Rows are 52 units apart, starting at y = 375; with fourteen fields the last row
                // sits at 375 - 13 * 52 = -301.
                float y = 375 - (i * 52);
                UiFactory.Label(MeatTuningEditorFields.Labels[i], content,
                    new Vector2(-325, y), 180, 30, 16, TextAnchor.MiddleLeft, Color.white, true);
                meatSliders[i] = UiFactory.CleanSlider(content, new Vector2(15, y), 480,
                    MeatTuningEditorFields.Minimum[i], MeatTuningEditorFields.Maximum[i],
                    0f, false, value => ChangeMeatTuning(field, value));
                meatResets[i] = AddSliderReset(content, 280, y,
                    () => ResetMeatTuning(field));
                meatValues[i] = UiFactory.Label("0.00", content, new Vector2(350, y),
                    80, 30, 15, TextAnchor.MiddleCenter, Color.white);
            }
        }

        /// <summary>
        /// Small orange rewind button placed beside every slider. It is returned so the meat page
        /// can disable its resets while global tuning is active.
        /// </summary>
        private static Button AddSliderReset(Transform parent, float x, float y,
            UnityEngine.Events.UnityAction reset)
        {
            Button button = UiFactory.CleanButton("↶", parent, new Vector2(x, y), 30, 30,
                reset, true);
            button.gameObject.name = "ResetSliderToDefault";
            Text label = button.GetComponentInChildren<Text>();
            if (label)
            {
                label.fontSize = 19;
                label.color = GUIManager.Instance.ValheimOrange;
            }
            return button;
        }

        /// <summary>
        /// Opens the tuning page for one prefab. Unsupported items and FishAnglerRaw are refused
        /// with a message, and the list is redrawn instead. Any running preview is cleared first.
        /// The rack tab stays selected because this page belongs to the current rack.
        /// </summary>
        private void ShowMeatPage(string prefab)
        {
            MeatRackAppearance rack = selectedRack();
            if (!rack || prefab == "FishAnglerRaw" ||
                !MeatCatalog.IsSupported(prefab))
            {
                Notify("This item is not available in the server catalogue.");
                RefreshRack();
                return;
            }
            ClearPreview();
            selectedMeatPrefab = prefab;
            adminVisible = false;
            meatVisible = true;
            SetTabState(rackTab, true);
            SetTabState(adminTab, false);
            RefreshRack();
        }

        /// <summary>
        /// Writes one tuning field to the rack. When a global override applies, the edit is refused
        /// and the page is reloaded, which snaps the slider back. On failure, RefreshRack restores
        /// the saved values. On success only the value text changes, since the slider already shows
        /// the new value.
        /// </summary>
        private void ChangeMeatTuning(int field, float value)
        {
            if (loading) return;
            if (plugin.GlobalMeatVisualOverrideApplies(selectedMeatPrefab))
            {
                Notify("Turn off global meat visual tuning to edit this rack.");
                RefreshMeatPage();
                return;
            }
            MeatRackAppearance rack = selectedRack();
            // Default message for the null-rack case; TryApplyEditorMeatTuning overwrites it
            // through out whenever it is called.
            string message = "No Dynamic Meat Rack selected.";
            if (!rack || !rack.TryApplyEditorMeatTuning(selectedMeatPrefab, field,
                    value, out message))
            {
                Notify(message);
                RefreshRack();
                return;
            }
            if (meatValues[field])
                meatValues[field].text = MeatTuningEditorFields.Format(field, value);
            Notify("Saved on this Dynamic Meat Rack.");
        }

        /// <summary>
        /// Reads the field's preset from the plugin and saves it like a slider move. It then
        /// reloads the page, because ChangeMeatTuning does not move the slider itself.
        /// </summary>
        private void ResetMeatTuning(int field)
        {
            if (string.IsNullOrEmpty(selectedMeatPrefab)) return;
            float value = MeatTuningEditorFields.Get(
                plugin.GetDefaultMeatVisualTuning(selectedMeatPrefab), field);
            ChangeMeatTuning(field, value);
            RefreshMeatPage();
        }

        /// <summary>
        /// Loads the selected prefab's tuning into the fourteen slider slots, skipping empty slots.
        /// Sliders and resets are disabled while global tuning is active. Values are set without
        /// notify and under loading, so nothing is written back.
        /// </summary>
        private void RefreshMeatPage()
        {
            MeatRackAppearance rack = selectedRack();
            if (!rack || string.IsNullOrEmpty(selectedMeatPrefab)) return;
            loading = true;
            if (meatPageTitle)
                meatPageTitle.text = "Meat appearance: " +
                    MeatCatalog.DisplayName(selectedMeatPrefab);
            if (meatPageHelp)
                meatPageHelp.text =
                    plugin.GlobalMeatVisualOverrideApplies(selectedMeatPrefab) ?
                    "Global config tuning is active. Turn it off to edit this rack." :
                    "Live preview. Rewind restores one preset value.";
            RefreshPreviewButton();
            MeatVisualTuning tuning = rack.GetMeatVisualTuning(selectedMeatPrefab);
            for (int i = 0; i < meatSliders.Length; i++)
            {
                float value = MeatTuningEditorFields.Get(tuning, i);
                if (meatSliders[i]) meatSliders[i].SetValueWithoutNotify(value);
                if (meatSliders[i])
                    meatSliders[i].interactable =
                        !plugin.GlobalMeatVisualOverrideApplies(selectedMeatPrefab);
                if (meatResets[i])
                    meatResets[i].interactable =
                        !plugin.GlobalMeatVisualOverrideApplies(selectedMeatPrefab);
                if (meatValues[i])
                    meatValues[i].text = MeatTuningEditorFields.Format(i, value);
            }
            loading = false;
        }

        /// <summary>
        /// Always removes the previous preview first. A new preview starts only when full-rack
        /// preview is on, the meat page is open, a prefab is chosen, and the rack has a
        /// MeatRackVisual.
        /// </summary>
        private void SetPreview()
        {
            if (previewVisual) previewVisual.SetEditorPreview(null);
            previewVisual = null;
            if (!previewFullRack || !meatVisible ||
                string.IsNullOrEmpty(selectedMeatPrefab)) return;
            MeatRackAppearance rack = selectedRack();
            previewVisual = rack ? rack.GetComponent<MeatRackVisual>() : null;
            if (previewVisual) previewVisual.SetEditorPreview(selectedMeatPrefab);
        }

        private void RefreshPreviewButton()
        {
            if (!previewButton) return;
            Text label = previewButton.transform.Find("Title")?.GetComponent<Text>();
            if (label)
                label.text = previewFullRack ?
                    "Full rack preview: On" : "Full rack preview: Off";
            SetTabState(previewButton, previewFullRack);
        }

        /// <summary>
        /// Unlike SetPreview, this also turns the preview toggle off, so the next meat page opens
        /// with preview off.
        /// </summary>
        private void ClearPreview()
        {
            if (previewVisual) previewVisual.SetEditorPreview(null);
            previewVisual = null;
            previewFullRack = false;
        }

        /// <summary>
        /// Redraws the appearance buttons for the rack: the types stored on it plus, with Show all
        /// types, every available catalogue type. Types are split into meat, fish and additional
        /// groups, each with raw and cooked columns, and the scroll content is resized to fit. A
        /// signature check skips the redraw when nothing shown would change, so repeated refreshes
        /// do not recreate buttons.
        /// </summary>
        private void RebuildMeatList(MeatRackAppearance rack)
        {
            if (!rack || !rackListRoot || !rackContent) return;
            MeatRackStorage storage = rack.GetComponent<MeatRackStorage>();
            if (storage) storage.ForceRefresh();
            List<string> regularTypes = new List<string>();
            List<string> customTypes = new List<string>();
            // Ordinal set shared with AddTunableType, so a type that is both stored and in the
            // catalogue appears only once.
            HashSet<string> knownTypes =
                new HashSet<string>(StringComparer.Ordinal);
            if (storage)
            {
                foreach (MeatCountEntry entry in storage.MeatCounts)
                    AddTunableType(entry.PrefabName, knownTypes, regularTypes, customTypes);
            }
            if (showAllTypes)
            {
                foreach (MeatDefinition definition in MeatCatalog.AvailableDefinitions)
                    AddTunableType(definition.PrefabName, knownTypes, regularTypes, customTypes);
            }
            // Regular types sort by display name and additional prefabs by prefab ID, both
            // ignoring case.
            regularTypes.Sort((a, b) => string.Compare(MeatCatalog.DisplayName(a),
                MeatCatalog.DisplayName(b), StringComparison.OrdinalIgnoreCase));
            customTypes.Sort(StringComparer.OrdinalIgnoreCase);

            List<string> meatRaw = new List<string>();
            List<string> meatCooked = new List<string>();
            List<string> fishRaw = new List<string>();
            List<string> fishCooked = new List<string>();
            List<string> extraRaw = new List<string>();
            List<string> extraCooked = new List<string>();
            foreach (string prefab in regularTypes)
            {
                // Fish means an ID starting with Fish, or exactly SmokedFish. Raw versus cooked
                // comes from the catalogue's storage class.
                bool fish = prefab.StartsWith("Fish", StringComparison.Ordinal) ||
                            prefab == "SmokedFish";
                bool cooked = MeatCatalog.StorageClassOf(prefab) == MeatStorageClass.Cooked;
                (fish ? (cooked ? fishCooked : fishRaw) : (cooked ? meatCooked : meatRaw))
                    .Add(prefab);
            }
            foreach (string prefab in customTypes)
                (MeatCatalog.StorageClassOf(prefab) == MeatStorageClass.Cooked ?
                    extraCooked : extraRaw).Add(prefab);
            // Mixed racks hide the fullness block, so the layout also depends on behaviour; that
            // is why it is part of the signature.
            bool mixedRack = rack.ReadEditorState().Behaviour ==
                MeatRackBehaviour.MixedMeat;
            // Bools format as True or False. For example, a rack with instance ID 1234, Show all
            // off, not mixed, and types A and B gives 1234|False|False|A;B|.
            string signature = rack.GetInstanceID() + "|" + showAllTypes +
                "|" + mixedRack + "|" +
                string.Join(";", regularTypes.ToArray()) + "|" +
                string.Join(";", customTypes.ToArray());
            if (signature == meatListSignature) return;
            meatListSignature = signature;
            foreach (GameObject child in meatListObjects)
                if (child) UnityEngine.Object.Destroy(child);
            meatListObjects.Clear();

            // Each group takes as many rows as its longer column. Example: meat raw 3 and cooked
            // 2, fish raw 1, and no extras give rows 3, 1 and 0 with two visible groups. On a
            // non-mixed rack the height is then 700 + 2 * 110 + 4 * 55 = 1140.
            int maxMeatRows = Math.Max(meatRaw.Count, meatCooked.Count);
            int maxFishRows = Math.Max(fishRaw.Count, fishCooked.Count);
            int maxExtraRows = Math.Max(extraRaw.Count, extraCooked.Count);
            int visibleGroups = (maxMeatRows > 0 ? 1 : 0) +
                (maxFishRows > 0 ? 1 : 0) + (maxExtraRows > 0 ? 1 : 0);
            // On a mixed rack the hidden fullness block frees 145 units: the content shrinks by
            // that much and the list root moves up by the same amount.
            float fullnessCollapse = mixedRack ? 145f : 0f;
            float contentHeight = 700f +
                visibleGroups * 110f +
                (maxMeatRows + maxFishRows + maxExtraRows) * 55f -
                fullnessCollapse;
            rackContent.sizeDelta = new Vector2(0, contentHeight);
            // Keeps both blocks pinned to the top of the content. For a height of 1140, the
            // controls sit at 570 - 235 = 335 and the list at 570 - 495 = 75.
            rackControls.anchoredPosition = new Vector2(0, contentHeight * .5f - 235f);
            rackListRoot.anchoredPosition = new Vector2(0, contentHeight * .5f - 495f +
                fullnessCollapse);
            // With no types, the placeholder is drawn; no groups follow because all row counts are
            // zero.
            if (regularTypes.Count + customTypes.Count == 0)
            {
                Text emptyLabel = UiFactory.Label("Add an item to this rack, or enable Show all types.",
                    rackListRoot, new Vector2(0, -76), 780, 30, 16,
                    TextAnchor.MiddleCenter, Color.white);
                meatListObjects.Add(emptyLabel.gameObject);
            }

            // Groups stack downward from -60. Each call returns the y of the next group, and only
            // groups after the first get a divider.
            float nextY = -60f;
            bool firstVisibleGroup = true;
            if (maxMeatRows > 0)
            {
                nextY = AddAppearanceGroup("Meat appearance", meatRaw, meatCooked,
                    nextY, !firstVisibleGroup);
                firstVisibleGroup = false;
            }
            if (maxFishRows > 0)
            {
                nextY = AddAppearanceGroup("Fish appearance", fishRaw, fishCooked,
                    nextY, !firstVisibleGroup);
                firstVisibleGroup = false;
            }
            if (maxExtraRows > 0)
                AddAppearanceGroup("Additional prefabs", extraRaw, extraCooked,
                    nextY, !firstVisibleGroup);
            // Scrolls back to the top after a redraw.
            if (rackScroll) rackScroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Draws a group title, Raw and Cooked column labels, and one button per prefab, all
        /// tracked in meatListObjects. Rows start 78 units below the title and are 55 apart. The
        /// returned y leaves 110 units plus the rows of the longer column; for example, y = -60
        /// with 3 rows returns -60 - 110 - 165 = -335.
        /// </summary>
        private float AddAppearanceGroup(string title, List<string> raw,
            List<string> cooked, float y, bool addDivider)
        {
            if (addDivider)
            {
                GameObject divider = UiFactory.Block("AppearanceSectionDivider",
                    rackListRoot, new Vector2(0, y + 35), 820, 2,
                    new Color(.59f, .43f, .23f, .72f));
                divider.GetComponent<Image>().raycastTarget = false;
                meatListObjects.Add(divider);
            }
            Text groupLabel = UiFactory.Label(title, rackListRoot, new Vector2(-285, y),
                240, 32, 21, TextAnchor.MiddleLeft, Color.white, true);
            meatListObjects.Add(groupLabel.gameObject);
            Text rawLabel = UiFactory.Label("Raw", rackListRoot, new Vector2(-210, y - 38),
                370, 24, 17, TextAnchor.MiddleCenter, Color.white, true);
            Text cookedLabel = UiFactory.Label("Cooked", rackListRoot, new Vector2(210, y - 38),
                370, 24, 17, TextAnchor.MiddleCenter, Color.white, true);
            meatListObjects.Add(rawLabel.gameObject);
            meatListObjects.Add(cookedLabel.gameObject);
            for (int i = 0; i < raw.Count; i++)
                AddMeatButton(raw[i], y - 78 - (i * 55), 0);
            for (int i = 0; i < cooked.Count; i++)
                AddMeatButton(cooked[i], y - 78 - (i * 55), 1);
            return y - 110 - (Math.Max(raw.Count, cooked.Count) * 55f);
        }

        /// <summary>
        /// Skips FishAnglerRaw, unsupported IDs and repeats. Configured extra prefabs go to custom;
        /// all others go to regular.
        /// </summary>
        private static void AddTunableType(string prefab, HashSet<string> seen,
            List<string> regular, List<string> custom)
        {
            if (prefab == "FishAnglerRaw" ||
                !MeatCatalog.IsSupported(prefab) || !seen.Add(prefab))
                return;
            if (MeatCatalog.IsConfigured(prefab)) custom.Add(prefab);
            else regular.Add(prefab);
        }

        /// <summary>
        /// Column 0 is raw at x = -210 and column 1 is cooked at x = 210. The click handler
        /// captures the prefab string.
        /// </summary>
        private void AddMeatButton(string prefab, float y, int column)
        {
            Button item = UiFactory.CleanButton(MeatCatalog.DisplayName(prefab), rackListRoot,
                new Vector2(column == 0 ? -210 : 210, y), 370, 36,
                () => ShowMeatPage(prefab));
            UiFactory.OutlineBox("AppearanceChoiceBorder", item.transform, Vector2.zero,
                370, 36, new Color(.55f, .4f, .22f, .65f), 1f);
            meatListObjects.Add(item.gameObject);
        }

        /// <summary>
        /// Applies one edit to the rack's editor state: read it, change it through edit, and write
        /// it back with TryApplyEditorState. On failure the status shows the rack's message.
        /// RefreshRack then resyncs every control, which also reverts a rejected change.
        /// </summary>
        private void ChangeState(Func<MeatRackEditorState, MeatRackEditorState> edit)
        {
            if (loading) return;
            MeatRackAppearance rack = selectedRack();
            if (!rack)
            {
                Notify("No Dynamic Meat Rack selected.");
                return;
            }
            string message;
            // edit returns the state it received after changing it, so its result is what gets
            // saved.
            if (!rack.TryApplyEditorState(edit(rack.ReadEditorState()), out message))
                Notify(message);
            else Notify("Saved on this Dynamic Meat Rack.");
            RefreshRack();
        }

        /// <summary>
        /// Sends the typed comma-separated list for the raw or cooked class to the plugin.
        /// </summary>
        private void ApplyPrefabs(bool cooked)
        {
            InputField field = cooked ? cookedInput : rawInput;
            if (field == null || !plugin.TrySetAdditionalPrefabs(cooked, field.text))
                Notify("Only the server or an authorized admin can change prefab support.");
            else if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // On a client the method returns here without calling RefreshAdmin, so the fields
                // keep the typed text.
                Notify("Prefab list change sent to the server.");
                return;
            }
            else Notify("Prefab IDs saved. Valid items are available immediately.");
            RefreshAdmin();
        }

        /// <summary>
        /// Central sync point called after most actions. It closes the meat page if the rack is
        /// gone or its prefab is no longer supported, then activates the right page. When a rack
        /// exists, it loads the rack's state into the controls under loading. The list is rebuilt
        /// only on the rack page, and the meat page reloads when open.
        /// </summary>
        internal void RefreshRack()
        {
            MeatRackAppearance rack = selectedRack();
            // Unity's == treats a destroyed rack as null, so a removed rack shows the no-selection
            // page.
            bool hasRack = rack != null;
            MeatRackEditorState state = hasRack ? rack.ReadEditorState() :
                new MeatRackEditorState();
            if (meatVisible && (!hasRack ||
                    selectedMeatPrefab == "FishAnglerRaw" ||
                    !MeatCatalog.IsSupported(selectedMeatPrefab)))
            {
                ClearPreview();
                meatVisible = false;
            }
            if (rackPage) rackPage.SetActive(hasRack && !adminVisible && !meatVisible);
            if (adminPage) adminPage.SetActive(hasRack && adminVisible);
            if (meatPage) meatPage.SetActive(hasRack && meatVisible);
            if (noSelectionPage) noSelectionPage.SetActive(!hasRack);
            if (!hasRack) return;

            // Setting Slider.value fires onValueChanged, so loading must be set first; otherwise
            // each assignment would call ChangeState and save.
            loading = true;
            bool mixedRack = state.Behaviour == MeatRackBehaviour.MixedMeat;
            if (fullnessRoot)
                fullnessRoot.gameObject.SetActive(!mixedRack);
            if (rackSlidersRoot)
                rackSlidersRoot.anchoredPosition = new Vector2(0, mixedRack ? 132f : 0f);
            if (scaleSlider) scaleSlider.value = state.RackScale;
            if (heightSlider) heightSlider.value = state.HeightOffset;
            if (rotationSlider) rotationSlider.value = state.RackRotation;
            if (scaleValue) scaleValue.text = Mathf.RoundToInt(state.RackScale * 100) + "%";
            // Shows signed values with two decimals: 0.5 shows +0.50, -0.25 shows -0.25, and zero
            // shows 0.00. Likewise, scale 1.25 shows 125% and rotation -89.6 shows -90°.
            if (heightValue) heightValue.text = state.HeightOffset.ToString("+0.00;-0.00;0.00");
            if (rotationValue) rotationValue.text = Mathf.RoundToInt(state.RackRotation) + "°";
            if (scaleMeatToggle) scaleMeatToggle.SetIsOnWithoutNotify(state.ScaleMeatWithRack);
            if (showAllToggle) showAllToggle.SetIsOnWithoutNotify(showAllTypes);
            // Highlights by index, relying on the enum values matching the button order.
            for (int i = 0; i < behaviorButtons.Length; i++)
                Highlight(behaviorButtons[i], (int)state.Behaviour == i);
            for (int i = 0; i < fullnessButtons.Length; i++)
                Highlight(fullnessButtons[i], (int)state.LooksFullAt == i);
            loading = false;
            // Runs after loading is cleared, because the list rebuild and the meat page each
            // handle their own refresh.
            if (!meatVisible && !adminVisible) RebuildMeatList(rack);
            if (meatVisible) RefreshMeatPage();
        }

        /// <summary>
        /// Highlights the capacity equal to plugin.StorageCapacity, and locks the buttons and
        /// inputs when this peer cannot edit server settings. The inputs are overwritten with the
        /// plugin's current lists, discarding any unsaved text.
        /// </summary>
        private void RefreshAdmin()
        {
            int[] capacities = { 10, 20, 40, 60 };
            for (int i = 0; i < capacities.Length; i++)
            {
                Highlight(capacityButtons[i], plugin.StorageCapacity == capacities[i]);
                if (capacityButtons[i])
                    capacityButtons[i].interactable = plugin.CanEditServerSettings;
            }
            if (rawInput)
            {
                rawInput.interactable = plugin.CanEditServerSettings;
                rawInput.text = plugin.AdditionalRawPrefabs;
            }
            if (cookedInput)
            {
                cookedInput.interactable = plugin.CanEditServerSettings;
                cookedInput.text = plugin.AdditionalCookedPrefabs;
            }
        }

        /// <summary>
        /// Switches between the rack and admin pages; it always leaves the meat page and clears any
        /// preview.
        /// </summary>
        private void ShowPage(bool admin)
        {
            ClearPreview();
            adminVisible = admin;
            meatVisible = false;
            SetTabState(rackTab, !admin);
            SetTabState(adminTab, admin);
            RefreshRack();
            if (admin) RefreshAdmin();
        }

        /// <summary>
        /// Styles a tab-like button as selected or not by colouring its background, four named
        /// border children, the Accent child and the Title text. Missing children are skipped, and
        /// without a Title the first child Text is used.
        /// </summary>
        private static void SetTabState(Button button, bool selected)
        {
            if (!button) return;
            Image background = button.targetGraphic as Image;
            if (background) background.color = selected ?
                new Color(.055f, .06f, .07f, 1) : new Color(.028f, .032f, .04f, .98f);
            Color border = selected ? new Color(.96f, .67f, .25f, 1) : new Color(.54f, .43f, .28f, 1);
            foreach (string name in new[] { "BorderTop", "BorderBottom", "BorderLeft", "BorderRight" })
            {
                Transform line = button.transform.Find(name);
                if (line)
                {
                    Image image = line.GetComponent<Image>();
                    if (image) image.color = border;
                }
            }
            Transform accent = button.transform.Find("Accent");
            if (accent) accent.gameObject.SetActive(selected);
            Transform label = button.transform.Find("Title");
            Text text = label ? label.GetComponent<Text>() : button.GetComponentInChildren<Text>();
            if (text) text.color = selected ?
                GUIManager.Instance.ValheimOrange : new Color(.86f, .87f, .89f, 1);
        }

        /// <summary>
        /// Marks choice buttons by tinting their own Image only: brown when selected, dark
        /// otherwise.
        /// </summary>
        private static void Highlight(Button button, bool selected)
        {
            if (!button) return;
            Image image = button.GetComponent<Image>();
            if (image) image.color = selected ? new Color(.35f, .23f, .1f, .98f) : new Color(.075f, .08f, .09f, .98f);
        }

        /// <summary>
        /// A null message clears the status line.
        /// </summary>
        internal void Notify(string message)
        {
            if (status) status.text = message ?? string.Empty;
        }

        /// <summary>
        /// Showing the window resets Show all types and the list signature, returns to the rack
        /// page and reloads the admin values. Hiding it only removes any full-rack preview.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            if (panel) panel.SetActive(visible);
            if (visible)
            {
                showAllTypes = false;
                meatListSignature = null;
                ShowPage(false);
                RefreshAdmin();
            }
            else ClearPreview();
        }
    }
}
