// Stand-in for Jotunn (PrefabManager, PieceManager, GUIManager): plain replacement so the mod's code runs here; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>
    /// Stands in for Jotunn's prefab, piece and GUI managers. PrefabManager keeps its own clones
    /// under an inactive container and falls back to ZNetScene for names it lacks. PieceManager
    /// queues added pieces until ZNetScene exists; then RaisePrefabsRegistered or a later AddPiece
    /// writes each config onto its Piece and puts the prefab into its piece table and into
    /// ZNetScene. GUIManager's events fire only when the host calls the Raise methods.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager instance;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnPrefabsRegistered;

        // Stand-in only: the moment the game's prefabs are registered. Pieces added before the game existed are put in place first.
        public static void RaisePrefabsRegistered()
        {
            PieceManager.Instance.RegisterPending();
            OnPrefabsRegistered?.Invoke();
        }

        // Clones live under an inactive container, so they stay prefabs and never Awake.
        internal Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("JotunnPrefabContainer");
                    container.SetActive(false);
                }

                return container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (prefabs.TryGetValue(name, out GameObject own) && own)
            {
                return own;
            }

            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab || string.IsNullOrEmpty(name))
            {
                Logger.LogError("Could not clone prefab '" + name + "': no source prefab.");
                return null;
            }

            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        private static PieceManager instance;
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();
        private readonly List<CustomPiece> pending = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> customCategories = new Dictionary<string, Piece.PieceCategory>();

        public static PieceManager Instance => instance ??= new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece)
            {
                Logger.LogError("Custom piece is not valid: it needs a prefab with a Piece.");
                return false;
            }

            if (pieces.Any(p => p.PiecePrefab && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("Custom piece " + customPiece.PiecePrefab.name + " was already added.");
                return false;
            }

            pieces.Add(customPiece);
            pending.Add(customPiece);
            if (ZNetScene.instance)
            {
                RegisterPending();
            }

            return true;
        }

        private Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.GetNames(typeof(Piece.PieceCategory)).Contains(name))
            {
                return Enum.Parse<Piece.PieceCategory>(name);
            }

            if (!customCategories.TryGetValue(name, out Piece.PieceCategory category))
            {
                int next = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Where(v => v < (int)Piece.PieceCategory.All).Max() + 1;
                category = (Piece.PieceCategory)(next + customCategories.Count);
                customCategories.Add(name, category);
            }

            return category;
        }

        internal void RegisterPending()
        {
            if (!ZNetScene.instance)
            {
                return;
            }

            foreach (CustomPiece customPiece in pending.ToList())
            {
                pending.Remove(customPiece);
                Register(customPiece);
            }
        }

        // What Jotunn does when the game's tables exist: the config goes onto the Piece, the prefab into its table and the game's scene.
        private void Register(CustomPiece customPiece)
        {
            PieceConfig config = customPiece.Config;
            Piece piece = customPiece.Piece;
            GameObject tablePrefab = PrefabManager.Instance.GetPrefab(customPiece.PieceTable);
            PieceTable table = tablePrefab ? tablePrefab.GetComponent<PieceTable>() : null;
            if (!table)
            {
                Logger.LogError("Could not register piece " + customPiece.PiecePrefab.name + ": piece table '" + customPiece.PieceTable + "' not found.");
                return;
            }

            if (!string.IsNullOrEmpty(customPiece.Category))
            {
                piece.m_category = AddPieceCategory(customPiece.Category);
            }

            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                GameObject stationPrefab = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                CraftingStation station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                if (station)
                {
                    piece.m_craftingStation = station;
                }
                else
                {
                    Logger.LogWarning("Crafting station " + config.CraftingStation + " for piece " + customPiece.PiecePrefab.name + " not found.");
                }
            }

            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in config.Requirements)
            {
                GameObject itemPrefab = PrefabManager.Instance.GetPrefab(requirement.Item);
                ItemDrop item = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (!item)
                {
                    Logger.LogWarning("Requirement " + requirement.Item + " for piece " + customPiece.PiecePrefab.name + " is not an item; left out.");
                    continue;
                }

                // Only the item and amount are set here, whereas Jotunn also applies the per-level
                // amount and the recover flag.
                resources.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = requirement.Amount
                });
            }

            piece.m_resources = resources.ToArray();
            if (!table.m_pieces.Contains(customPiece.PiecePrefab))
            {
                table.m_pieces.Add(customPiece.PiecePrefab);
            }

            if (ZNetScene.instance.GetPrefab(customPiece.PiecePrefab.name) != customPiece.PiecePrefab)
            {
                ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            }
        }
    }

    public class GUIManager
    {
        private static GUIManager instance;

        public static GUIManager Instance => instance ??= new GUIManager();

        public static event Action OnCustomGUIAvailable;

        public static GameObject CustomGUIFront { get; private set; }

        // Stand-in only: the host sets this to play a dedicated server without a GUI.
        public static bool Headless { get; set; }

        // Stand-in only: whether a mod currently asks for the game's input to be blocked.
        public static bool InputBlocked { get; private set; }

        public Color ValheimOrange = new Color(1f, 0.63f, 0.24f, 1f);
        public Color ValheimBeige = new Color(0.99f, 0.84f, 0.6f, 1f);
        public Font AveriaSerif = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold = new Font("AveriaSerifLibre-Bold");

        /// <summary>
        /// Returns a flag the host sets, unlike Jotunn, which decides this from the graphics
        /// device.
        /// </summary>
        public static bool IsHeadless() => Headless;

        public static void BlockInput(bool block)
        {
            InputBlocked = block;
        }

        // Stand-in only: the moment the game's GUI exists; the front canvas is made first.
        public static void RaiseCustomGUIAvailable()
        {
            if (Headless)
            {
                return;
            }

            if (!CustomGUIFront)
            {
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                RectTransform rect = (RectTransform)CustomGUIFront.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = Vector2.zero;
            }

            OnCustomGUIAvailable?.Invoke();
        }

        /// <summary>
        /// draggable is ignored and the panel is a plain white Image, unlike Jotunn, whose panel
        /// shows the game's wood sprite and can be dragged.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)panel.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            panel.AddComponent<Image>().color = Color.white;
            return panel;
        }
    }
}
