// Stand-in for the game Risk of Rain 2's UI (RoR2.UI: the per-player event system and its cursor, the HUD, cursor
// openers, the item inventory display, the difficulty bar, the pause screen) and for RoR2Application's load event,
// which can't be had here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.UI
{
    /// <summary>A local user's UI input: the cursor shows while a cursor opener (a menu) is open; each LateUpdate
    /// applies that to the system cursor.</summary>
    public partial class MPEventSystem : MonoBehaviour
    {
        static readonly List<MPEventSystem> list = new List<MPEventSystem>();
        public LocalUser localUser { get; set; }
        public bool isCombinedEventSystem { get; set; }
        public int cursorOpenerCount { get; internal set; }
        static readonly System.Reflection.MethodInfo cursorVisible = typeof(MPEventSystem).GetProperty(nameof(isCursorVisible)).GetGetMethod();
        public bool isCursorVisible => MonoMod.RuntimeDetour.Hook.Invoke<System.Func<MPEventSystem, bool>>(cursorVisible, self => self.cursorOpenerCount > 0)(this);
        public static MPEventSystem FindByPlayer(Rewired.Player player) => list.FirstOrDefault(e => e.localUser != null && e.localUser.inputPlayer == player);
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
        void LateUpdate() => On.RoR2.UI.MPEventSystem.lateUpdate.Run(self => { Cursor.visible = self.isCursorVisible; Cursor.lockState = self.isCursorVisible ? CursorLockMode.None : CursorLockMode.Locked; })(this);
    }

    /// <summary>A camera rig's HUD: its main container holds the panels; it shows the viewer's items.</summary>
    public partial class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        public CameraRigController cameraRigController { get; internal set; }
        public LocalUser localUserViewer => cameraRigController ? cameraRigController.localUserViewer : null;
        ItemInventoryDisplay items;
        void Awake()
        {
            mainContainer = new GameObject("MainContainer"); mainContainer.transform.SetParent(transform, false);
            var display = new GameObject("ItemInventoryDisplay"); display.transform.SetParent(mainContainer.transform, false);
            items = display.AddComponent<ItemInventoryDisplay>();
        }
        void Update() { var body = localUserViewer?.cachedBody; items.SetSubscribedInventory(body ? body.inventory : null); }
    }

    /// <summary>A menu that opens the cursor of its HUD's user while it is enabled.</summary>
    public partial class CursorOpener : MonoBehaviour
    {
        bool _opening;
        MPEventSystem opened;
        void OnEnable()
        {
            opened = GetComponentInParent<HUD>()?.localUserViewer?.eventSystem;
            if (opened) opened.cursorOpenerCount++;
            _opening = true;
        }
        void OnDisable() { if (opened) opened.cursorOpenerCount--; opened = null; _opening = false; }
    }

    /// <summary>Shows an inventory's items in acquisition order with their effective counts (nothing is drawn).</summary>
    public partial class ItemInventoryDisplay : MonoBehaviour
    {
        Inventory inventory;
        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (inventory == newInventory) return;
            if (inventory) inventory.onInventoryChanged -= OnInventoryChanged;
            inventory = newInventory;
            if (inventory) inventory.onInventoryChanged += OnInventoryChanged;
            OnInventoryChanged();
        }
        void OnInventoryChanged() => On.RoR2.UI.ItemInventoryDisplay.onInventoryChanged.Run(self =>
        {
            var shown = self.inventory ? self.inventory : null;
            self.SetItems(shown ? shown.itemAcquisitionOrder : new List<ItemIndex>(), ItemCatalog.allItems.Select(i => shown ? shown.GetItemCountEffective(i) : 0).ToArray());
        })(this);
        public void SetItems(List<ItemIndex> newItemOrder, int[] newItemStacks) { }
        void OnDestroy() { if (inventory) inventory.onInventoryChanged -= OnInventoryChanged; }
    }

    /// <summary>The run's difficulty bar: one segment per levelsPerSegment ambient levels.</summary>
    public partial class DifficultyBarController : MonoBehaviour { public float levelsPerSegment = 3f; }

    /// <summary>The pause screen: while one exists, the local user is paused.</summary>
    public partial class PauseScreenController : MonoBehaviour { }
}

namespace RoR2
{
    public static partial class RoR2Application
    {
        public static event System.Action onLoad;
        /// <summary>The game has loaded (content and catalogs): raises onLoad.</summary>
        public static void RaiseLoad() => onLoad?.Invoke();
    }
}
