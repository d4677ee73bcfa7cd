// Stand-in for the game's own classes (Valheim, global namespace): the player (Humanoid, Player), MessageHud and the screens whose IsVisible() the mod asks. Messages are printed, nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    // Host: the hover text the HUD showed in the last frame (null when nothing with one is hovered).
    public string LastHoverText;

    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private GameObject m_hovering;
    private long m_playerID = 12345678L;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public long GetPlayerID()
    {
        return m_playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    public PieceTable GetBuildPieces()
    {
        return m_buildPieces;
    }

    // Learns the item (its name is the material name), then refreshes the build menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return;
        }
        m_knownMaterial.Add(item.m_shared.m_name);
        UpdateAvailablePiecesList();
    }

    public bool IsMaterialKnown(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false);
        }
        SetupPlacementGhost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedPiece(Vector2Int p)
    {
        if (m_buildPieces && m_buildPieces.GetSelectedIndex() != p)
        {
            m_buildPieces.SetSelected(p);
            SetupPlacementGhost();
        }
    }

    // The ghost is a copy of the selected piece whose ZNetView gets no ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece piece = m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
        if (!piece)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = piece.gameObject.name;
    }

    public GameObject GetPlacementGhost()
    {
        return m_placementGhost;
    }

    // Host: places the selected piece as the game does on a new placement (its ZDO is owned here,
    // then the creator is set). No resources are taken. Null when nothing is selected.
    public GameObject PlaceSelectedPiece(Vector3 position, Quaternion rotation)
    {
        Piece selected = m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
        if (!selected)
        {
            return null;
        }
        GameObject placed = Instantiate(selected.gameObject, position, rotation);
        Piece piece = placed.GetComponent<Piece>();
        if (piece)
        {
            piece.SetCreator(GetPlayerID());
        }
        return placed;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    // Host: what the player looks at (null for nothing).
    public void SetHoverObject(GameObject hovering)
    {
        m_hovering = hovering;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        System.Console.WriteLine("[" + type + "] " + msg);
    }

    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        // As the HUD does each frame: ask the hovered container for its hover text.
        Container container = m_hovering ? m_hovering.GetComponentInParent<Container>() : null;
        LastHoverText = container ? container.GetHoverText() : null;
    }

    internal void LearnMaterial(string name)
    {
        m_knownMaterial.Add(name);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

// The inventory screen is shown while a container is open (Container.Interact/Close); the others
// are never shown here.
public class InventoryGui
{
    public static bool Visible;

    public static bool IsVisible()
    {
        return Visible;
    }
}

public class Menu
{
    public static bool IsVisible()
    {
        return false;
    }
}

public class TextInput
{
    public static bool IsVisible()
    {
        return false;
    }
}

public class Console
{
    public static bool IsVisible()
    {
        return false;
    }
}
