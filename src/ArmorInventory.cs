/*
 * Keeps the local player's equipped armour, trinket and utility items in row y = 4, just below the
 * 8x4 main grid, and draws a six-cell panel for them beneath the cosmetic panel. Harmony patches
 * make the free-space and capacity checks ignore that row. They also suspend reservation while the
 * player loads or receives default items, stop the native cleanup from dropping reserved items,
 * and reconcile positions before saving. The grave move and crafting upgrades get reserved items
 * back into reach first. Reconcile moves items into and out of the row, and Tick limits how often
 * it runs. Sync builds the panel and refreshes it from Scan, which fills the shared Items array
 * and Weight that the cell callbacks also read.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCosmeticMod
{
    internal static class ArmorInventory
    {
        /// <summary>
        /// Slot index equals the x coordinate of the item's cell in row 4, so slots 0 to 5 map to
        /// cells (0,4) to (5,4); slots 4 and 5 are trinket and utility in SlotFor.
        /// </summary>
        internal const int SlotCount = 6;
        /// <summary>
        /// Height of the panel's RectTransform in Build; Sync places the panel relative to the
        /// cosmetic panel's height instead.
        /// </summary>
        internal const float PanelHeight = 110f;
        private const float HeaderY = -18f;
        /// <summary>
        /// The only inventory shape treated as the main grid; the reserved row is y == MainHeight,
        /// one row past the last real row.
        /// </summary>
        private const int MainWidth = 8;
        private const int MainHeight = 4;
        /// <summary>
        /// Nesting counter raised for the length of Player.Load and GiveDefaultItems; while it is
        /// above zero, ReadyForReservation refuses, so no item is moved during those calls.
        /// </summary>
        private static int _initializing;
        /// <summary>
        /// Re-entrance guard: a Reconcile reached while another one is running, for example via
        /// Notify or an equip callback, returns at once.
        /// </summary>
        private static bool _reconciling;
        /// <summary>
        /// The panel belongs to _gui; Sync rebuilds it when the InventoryGui instance changes.
        /// </summary>
        private static RectTransform _panel;
        private static InventoryGui _gui;
        /// <summary>
        /// Both arrays are indexed by slot; Cells is filled once by Build, Items is refilled by
        /// every Scan.
        /// </summary>
        private static readonly InventoryElement[] Cells = new InventoryElement[SlotCount];
        private static readonly ItemDrop.ItemData[] Items = new ItemDrop.ItemData[SlotCount];
        private static readonly string[] Labels = { "Cabeça", "Peitoral", "Pernas", "Capa", "Trinket", "Utility" };
        /// <summary>
        /// Reflection handles resolve to null if the member is absent, and each user checks for
        /// null before use.
        /// </summary>
        private static readonly FieldInfo NativeDrag = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo MenuInstanceField = AccessTools.Field(typeof(FejdStartup), "instance");
        private static readonly PropertyInfo MenuInstanceProperty = AccessTools.Property(typeof(FejdStartup), "instance");
        private static readonly FieldInfo DragSource = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        /// <summary>
        /// Label that shows Weight, formatted by Sync.
        /// </summary>
        private static TMP_Text _weight;
        internal static float Weight { get; private set; }

        [HarmonyPatch(typeof(Player), nameof(Player.Load), new Type[] { typeof(ZPackage) })]
        private static class NativeLoadGuard
        {
            // __state is always true, so every increment made here is matched by the Finalizer's
            // decrement.
            private static void Prefix(out bool __state)
            {
                __state = true;
                _initializing++;
            }

            // Runs even when Load throws, so the counter cannot stay raised; returning __exception
            // passes the original exception on unchanged.
            private static Exception Finalizer(bool __state, Exception __exception)
            {
                if (__state) _initializing--;
                return __exception;
            }
        }

        // Keeps the guard active across the whole native GiveDefaultItems call.
        [HarmonyPatch]
        private static class DefaultItemsGuard
        {
            /// <summary>
            /// Looked up by name with no parameters; Prepare uses the same lookup and skips the
            /// whole patch when the method does not exist.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Humanoid), "GiveDefaultItems",
                    Type.EmptyTypes);
            }

            private static bool Prepare() => TargetMethod() != null;

            /// <summary>
            /// Only players raise the counter; __state tells the Finalizer whether this call owes a
            /// decrement.
            /// </summary>
            private static void Prefix(Humanoid __instance, out bool __state)
            {
                __state = __instance is Player;
                if (__state) _initializing++;
            }

            private static Exception Finalizer(bool __state, Exception __exception)
            {
                if (__state) _initializing--;
                return __exception;
            }
        }

        // Equipment-only native diagnostics.
        [HarmonyPatch]
        private static class DefaultItemDiagnostic
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Humanoid), "GiveDefaultItem",
                    new[] { typeof(GameObject) });
            }

            private static bool Prepare() => TargetMethod() != null;

            /// <summary>
            /// Takes a snapshot of the inventory before the grant so the Postfix can find the newly
            /// added item; a null __state makes the Postfix do nothing.
            /// </summary>
            private static void Prefix(Humanoid __instance, GameObject __0,
                out HashSet<ItemDrop.ItemData> __state)
            {
                __state = null;
                if (!Plugin.IsOperational || !(__instance is Player) || __0 == null ||
                    __instance.GetInventory() == null) return;
                __state = new HashSet<ItemDrop.ItemData>(
                    __instance.GetInventory().GetAllItems());
            }

            /// <summary>
            /// Logs the first new item whose drop prefab name equals the granted prefab, with its
            /// grid position and equip state. If none is found and the prefab's item would map to a
            /// panel slot, it reports the inventory size and shape.
            /// </summary>
            private static void Postfix(Humanoid __instance, GameObject __0,
                HashSet<ItemDrop.ItemData> __state)
            {
                if (__state == null || __0 == null) return;
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Items in the snapshot existed before the grant, so only objects added by
                    // this call are considered.
                    if (__state.Contains(item) || item.m_dropPrefab == null ||
                        item.m_dropPrefab.name != __0.name) continue;
                    Plugin.LogInfo("EQUIPMENT", "Item inicial nativo: " +
                        __0.name + "; posição=" + item.m_gridPos +
                        "; equipado=" + __instance.IsItemEquiped(item));
                    return;
                }
                ItemDrop drop = __0.GetComponent<ItemDrop>();
                if (drop != null && SlotFor(drop.m_itemData) >= 0)
                    Plugin.Report("Item inicial de armadura não localizado após concessão nativa: " +
                        __0.name + "; itens=" + inventory.NrOfItems() +
                        "; grade=" + inventory.GetWidth() + "x" + inventory.GetHeight());
            }
        }

        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
        private static class ReservedCleanupPatch
        {
            /// <summary>
            /// Holds the humanoid whose DropInvalidItems is running, so the static Add wrapper
            /// knows whose inventory it judges; the previous value is kept in __state and restored
            /// by the Finalizer, which handles nested calls.
            /// </summary>
            [ThreadStatic] private static Humanoid _current;

            private static void Prefix(Humanoid __instance, out Humanoid __state)
            {
                __state = _current;
                _current = __instance;
                // Diagnostic log for the local player only; it does not change what is dropped.
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer)
                {
                    Inventory inventory = player.GetInventory();
                    if (inventory != null)
                        Plugin.LogInfo("EQUIPMENT", "HF01b: cleanup local; grid=" +
                            inventory.GetWidth() + "x" + inventory.GetHeight() +
                            "; items=" + inventory.NrOfItems());
                }
            }

            private static Exception Finalizer(Humanoid __state, Exception __exception)
            {
                _current = __state;
                return __exception;
            }

            /// <summary>
            /// Redirects the single List&lt;ItemData&gt;.Add call in DropInvalidItems to
            /// AddInvalidCandidate. The static wrapper takes (list, item), the same stack shape as
            /// the instance call, so only the opcode and operand change. It throws when there are
            /// zero or several Add calls, the wrapper is missing, or the call carries
            /// exception-block markers, so patching fails instead of rewriting unexpected IL.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                MethodInfo listAdd = AccessTools.Method(typeof(List<ItemDrop.ItemData>), "Add",
                    new[] { typeof(ItemDrop.ItemData) });
                MethodInfo wrapper = AccessTools.Method(typeof(ReservedCleanupPatch), nameof(AddInvalidCandidate));
                int target = -1;
                for (int i = 0; i < code.Count; i++)
                {
                    if ((code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt) ||
                        !object.Equals(code[i].operand, listAdd)) continue;
                    if (target != -1)
                        throw new InvalidOperationException("VCM HF01b: multiple candidate Add calls.");
                    target = i;
                }
                if (target < 0 || wrapper == null || code[target].blocks.Count != 0)
                    throw new InvalidOperationException("VCM HF01b: unexpected DropInvalidItems IL.");
                // Call rather than Callvirt, because the wrapper is static.
                code[target].opcode = OpCodes.Call;
                code[target].operand = wrapper;
                return code;
            }

            /// <summary>
            /// For the local player on an 8x4 grid, a candidate is left off the drop list when it
            /// is eligible, sits at its reserved cell, is really in the inventory and is the only
            /// item at that coordinate. Anything else is logged and added as the native code would;
            /// other humanoids go straight to Add.
            /// </summary>
            private static void AddInvalidCandidate(List<ItemDrop.ItemData> candidates,
                ItemDrop.ItemData item)
            {
                Player player = _current as Player;
                if (player != null && player == Player.m_localPlayer)
                {
                    Inventory inventory = player.GetInventory();
                    if (inventory != null && item != null)
                    {
                        // Counts inventory items at the candidate's coordinates; for example two
                        // items both at (3,4) give same = 2, so the candidate is dropped natively.
                        int same = 0;
                        bool present = false;
                        foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
                        {
                            if (candidate == null || candidate.m_gridPos.x != item.m_gridPos.x ||
                                candidate.m_gridPos.y != item.m_gridPos.y) continue;
                            ++same;
                            if (candidate == item) present = true;
                        }
                        bool reserved = IsReservedPosition(item);
                        bool eligible = Eligible(item);
                        if (inventory.GetWidth() == MainWidth && inventory.GetHeight() == MainHeight &&
                            reserved && eligible && present && same == 1)
                        {
                            Plugin.LogInfo("EQUIPMENT",
                                "HF01b: preserved reserved item at " + item.m_gridPos);
                            return;
                        }
                        Plugin.Warning("EQUIPMENT",
                            "HF01b: native discard candidate at " + item.m_gridPos +
                            "; grid=" + inventory.GetWidth() + "x" + inventory.GetHeight() +
                            "; reserved=" + reserved + "; eligible=" + eligible +
                            "; same=" + present + "; matches=" + same);
                    }
                }
                candidates.Add(item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
            new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class NativeEquipCompleted
        {
            // After a successful native equip of an item by the local player, reconciles at once
            // rather than waiting for Tick, so the item can move to its reserved cell; Reconcile
            // still applies its own readiness checks.
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
            {
                if (!__result) return;
                Player player = __instance as Player;
                if (player != null && Local(player) && __0 != null && player.IsItemEquiped(__0))
                    Reconcile(player);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        private static class EmptySlotsPatch
        {
            /// <summary>
            /// Adds one empty slot per reserved item; for example a native result of 3 with 2
            /// reserved items becomes 5. Math.Max keeps the result from going below zero.
            /// </summary>
            private static void Postfix(Inventory __instance, ref int __result)
            {
                if (Main(__instance) && ReservedCount(__instance) > 0)
                    __result = Math.Max(0, __result + ReservedCount(__instance));
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        private static class HaveEmptyPatch
        {
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                // Recomputed from the patched GetEmptySlots so the two answers agree.
                if (Main(__instance) && ReservedCount(__instance) > 0)
                    __result = __instance.GetEmptySlots() > 0;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class CapacityPatch
        {
            // A non-positive count means the item's whole stack. The item fits if free room in
            // existing stacks plus empty slots times max stack covers the amount; for example
            // amount 50, free stack room 10, 2 empty slots of 20 gives 10 + 40 = 50, which is
            // true.
            private static void Postfix(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
            {
                if (!Main(__instance) || __0 == null || ReservedCount(__instance) == 0) return;
                int amount = __1 <= 0 ? __0.m_stack : __1;
                int freeSpace = __instance.FindFreeStackSpace(__0.m_shared.m_name, __0.m_worldLevel);
                __result = freeSpace + __instance.GetEmptySlots() * __0.m_shared.m_maxStackSize >= amount;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.SlotsUsedPercentage))]
        private static class CapacityPercentPatch
        {
            private static void Postfix(Inventory __instance, ref float __result)
            {
                // Uses the patched empty count over the 32 main cells; for example 8 empty gives
                // 100 * (32 - 8) / 32 = 75.
                if (Main(__instance) && ReservedCount(__instance) > 0)
                    __result = 100f * (MainWidth * MainHeight - __instance.GetEmptySlots()) / (MainWidth * MainHeight);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Save), new Type[] { typeof(ZPackage) })]
        private static class SaveNativeCoordinates
        {
            // Settles equipped and unequipped items into their proper rows before the positions
            // are written.
            private static void Prefix(Player __instance)
            {
                Reconcile(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave", new Type[] { typeof(Inventory) })]
        private static class GraveHeightPatch
        {
            // Temporarily grows the grid to 5 rows so row 4 lies inside it during the move;
            // __state keeps the old height, and -1 means nothing was changed.
            private static void Prefix(Inventory __0, out int __state)
            {
                __state = -1;
                if (!Main(__0) || ReservedCount(__0) == 0) return;
                __state = __0.GetHeight();
                __0.SetHeight(MainHeight + 1);
            }

            // Restores the height even if the move throws.
            private static Exception Finalizer(Inventory __0, int __state, Exception __exception)
            {
                if (__state >= 0) __0.SetHeight(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) })]
        private static class UpgradePatch
        {
            private static readonly FieldInfo UpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

            // When the item being upgraded sits in a reserved cell, it is first moved to a free
            // main-grid cell; if there is none, crafting is cancelled with a message, because
            // returning false skips DoCrafting.
            private static bool Prefix(InventoryGui __instance, Player __0)
            {
                if (!Local(__0)) return true;
                ItemDrop.ItemData target = UpgradeItem == null ? null : UpgradeItem.GetValue(__instance) as ItemDrop.ItemData;
                if (!IsReservedPosition(target)) return true;
                Inventory inv = __0.GetInventory();
                if (!Main(inv) || !inv.ContainsItem(target) || !Free(inv, out Vector2i pos))
                {
                    __0.Message(MessageHud.MessageType.Center, "Libere um espaço no inventário para aprimorar a armadura.");
                    return false;
                }
                target.m_gridPos = pos;
                return true;
            }
        }

        /// <summary>
        /// CosmeticInventory decides first; failing that, Utility maps to 5, Trinket to 4, and
        /// everything else to -1, meaning no panel slot.
        /// </summary>
        internal static int SlotFor(ItemDrop.ItemData item)
        {
            int slot = CosmeticInventory.SlotFor(item);
            if (slot >= 0) return slot;
            if (item == null || item.m_shared == null) return -1;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) return 5;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket) return 4;
            return -1;
        }

        /// <summary>
        /// True only for an unequipped, eligible item whose slot equals the given one and whose
        /// drop prefab ObjectDB can resolve through the stable hash of the prefab's name.
        /// </summary>
        internal static bool ValidRecoveryItem(ItemDrop.ItemData item, int slot)
        {
            return slot >= 0 && slot < SlotCount && Eligible(item) && SlotFor(item) == slot &&
                !item.m_equipped && item.m_dropPrefab != null && ObjectDB.instance != null &&
                ObjectDB.instance.GetItemPrefab(item.m_dropPrefab.name.GetStableHashCode()) != null;
        }

        /// <summary>
        /// The player must be both the plugin's state owner and the local player, and the plugin
        /// must be operational.
        /// </summary>
        private static bool Local(Player p)
        {
            return Plugin.IsOperational && p != null && p == Plugin.StateOwner && p == Player.m_localPlayer;
        }

        /// <summary>
        /// Reads FejdStartup's static instance through a field, or else a static property. For a
        /// Unity object, Unity's overloaded != makes a destroyed instance count as absent; the cast
        /// to object first checks for a plain reference.
        /// </summary>
        private static bool InStartupMenu()
        {
            object current = null;
            if (MenuInstanceField != null && MenuInstanceField.IsStatic) current = MenuInstanceField.GetValue(null);
            else if (MenuInstanceProperty?.GetGetMethod(true)?.IsStatic == true)
                current = MenuInstanceProperty.GetValue(null, null);
            UnityEngine.Object unityObject = current as UnityEngine.Object;
            return (object)unityObject != null ? unityObject != null : current != null;
        }

        private static float _nextTick;
        private static Player _readyOwner;
        private static float _readyAfter;

        /// <summary>
        /// Besides the state checks, a player seen for the first time starts a 0.5 s real-time
        /// delay and gets false; for example, first seen at t = 10.0, calls return false until t =
        /// 10.5. ResetSession clears the remembered player.
        /// </summary>
        private static bool ReadyForReservation(Player p)
        {
            if (!Local(p) || Game.instance == null || InStartupMenu() || _initializing > 0 ||
                p.InIntro() || p.InCutscene() || p.IsTeleporting() || p.IsDead()) return false;
            if (_readyOwner != p)
            {
                _readyOwner = p;
                _readyAfter = Time.realtimeSinceStartup + 0.5f;
                return false;
            }
            return Time.realtimeSinceStartup >= _readyAfter;
        }

        /// <summary>
        /// True only for the local player's inventory while it has exactly the 8x4 shape.
        /// </summary>
        private static bool Main(Inventory inv)
        {
            return inv != null && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory() &&
                inv.GetWidth() == MainWidth && inv.GetHeight() == MainHeight;
        }

        /// <summary>
        /// An item counts as reserved only in its own slot's cell; for example a utility item at
        /// (5,4) is reserved, while the same item at (4,4) is not.
        /// </summary>
        private static bool Reserved(ItemDrop.ItemData item)
        {
            return item != null && item.m_gridPos.y == MainHeight && item.m_gridPos.x >= 0 &&
                item.m_gridPos.x < SlotCount && SlotFor(item) == item.m_gridPos.x;
        }

        internal static bool IsReservedPosition(ItemDrop.ItemData item)
        {
            return Reserved(item);
        }

        /// <summary>
        /// Inside the 8x4 main grid.
        /// </summary>
        private static bool Conventional(ItemDrop.ItemData item)
        {
            return item != null && item.m_gridPos.x >= 0 && item.m_gridPos.x < MainWidth &&
                item.m_gridPos.y >= 0 && item.m_gridPos.y < MainHeight;
        }

        /// <summary>
        /// Only single, non-stackable, non-quest items with a panel slot may occupy a reserved
        /// cell.
        /// </summary>
        private static bool Eligible(ItemDrop.ItemData item)
        {
            return SlotFor(item) >= 0 && item.m_stack == 1 && item.m_shared.m_maxStackSize == 1 && !item.m_shared.m_questItem;
        }

        private static int ReservedCount(Inventory inv)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) if (Reserved(item)) count++;
            return count;
        }

        /// <summary>
        /// Scans from the bottom row (y = 3) upward and left to right, returning the first empty
        /// cell; on a full grid pos is (-1,-1) and the result is false.
        /// </summary>
        private static bool Free(Inventory inv, out Vector2i pos)
        {
            for (int y = MainHeight - 1; y >= 0; y--)
                for (int x = 0; x < MainWidth; x++)
                    if (inv.GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
            pos = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// Runs Reconcile at most once every 0.2 s of real time.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (Time.realtimeSinceStartup < _nextTick) return;
            _nextTick = Time.realtimeSinceStartup + 0.2f;
            Reconcile(p);
        }

        /// <summary>
        /// Clears the throttle and readiness delay so the next player starts fresh.
        /// </summary>
        internal static void ResetSession()
        {
            _nextTick = 0f;
            _readyOwner = null;
            _readyAfter = 0f;
        }

        /// <summary>
        /// Moves each equipped eligible item into its reserved cell and each reserved item that is
        /// no longer equipped back to a free main cell, then notifies CosmeticInventory if anything
        /// moved.
        /// </summary>
        internal static void Reconcile(Player p)
        {
            if (_reconciling || !ReadyForReservation(p)) return;
            Inventory inv = p.GetInventory();
            if (!Main(inv)) return;
            // Sanity pass: the whole reconcile is abandoned if any item is outside the grid
            // without being a valid reserved item, or if two items share a cell. The key is y * 8
            // + x, so (5,4) gives 37.
            HashSet<int> occupied = new HashSet<int>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!Conventional(item) && (!Reserved(item) || !Eligible(item))) return;
                if (!occupied.Add(item.m_gridPos.y * MainWidth + item.m_gridPos.x)) return;
            }

            _reconciling = true;
            bool changed = false;
            try
            {
                // For each slot, current is the first equipped eligible item for that slot, and
                // reserved is whatever occupies the slot's reserved cell.
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    ItemDrop.ItemData reserved = inv.GetItemAt(slot, MainHeight);
                    ItemDrop.ItemData current = null;
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                        if (Eligible(item) && SlotFor(item) == slot && p.IsItemEquiped(item))
                        { current = item; break; }
                    if (current != null && Conventional(current))
                    {
                        // Swap: an unequipped occupant of the reserved cell takes the equipped
                        // item's old grid cell, so no free cell is needed. An already equipped
                        // occupant is left alone.
                        if (reserved == null || !p.IsItemEquiped(reserved))
                        {
                            Vector2i pos = current.m_gridPos;
                            if (reserved != null) reserved.m_gridPos = pos;
                            current.m_gridPos = new Vector2i(slot, MainHeight);
                            changed = true;
                        }
                    }
                    else if (reserved != null && !p.IsItemEquiped(reserved) &&
                        !p.IsEquipActionQueued(reserved) && Free(inv, out Vector2i pos))
                    { reserved.m_gridPos = pos; changed = true; }
                }
                if (changed) CosmeticInventory.Notify(inv);
            }
            finally { _reconciling = false; }
        }

        /// <summary>
        /// Handles a right click on a panel cell. It is ignored while something is being dragged,
        /// while touch input is active or while a gamepad is exclusively active.
        /// </summary>
        private static void UseSlot(InventoryGui gui, int slot)
        {
            Player p = Player.m_localPlayer;
            if (!Local(p) || p.IsDead() || p.IsTeleporting() || p.InCutscene() ||
                ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive() ||
                NativeDrag == null || NativeDrag.GetValue(gui) != null) return;
            // Refreshes Items so the slot reflects the current inventory and not the last frame.
            Scan(p);
            ItemDrop.ItemData item = Items[slot];
            if (item == null) return;
            Inventory inv = p.GetInventory();
            // Unequipping a reserved item would leave it with no main-grid cell, so it is refused
            // when the grid is full.
            if (Reserved(item) && p.IsItemEquiped(item) && !Free(inv, out _))
            { p.Message(MessageHud.MessageType.Center, "Inventário cheio. Libere um espaço para desequipar."); return; }
            // A reserved item that is no longer equipped is only moved back to the grid, not
            // toggled.
            if (Reserved(item) && !p.IsItemEquiped(item))
            {
                if (Free(inv, out Vector2i pos)) { item.m_gridPos = pos; CosmeticInventory.Notify(inv); }
                else p.Message(MessageHud.MessageType.Center, "Inventário cheio. Item preservado.");
                return;
            }
            // Otherwise the native use toggles equipping; the EquipItem postfix then reconciles.
            p.UseItem(inv, item, true);
        }

        /// <summary>
        /// Handles a drop or left press on a panel cell. A dragged item matching this armour slot
        /// that GraveStorage can recover takes the grave path. Otherwise only an unequipped,
        /// unqueued, eligible item dragged from the player's own main grid with a matching slot is
        /// equipped.
        /// </summary>
        private static void AcceptArmor(InventoryGui gui, int slot)
        {
            Player p = Player.m_localPlayer;
            if (!Local(p) || p.IsDead() || p.IsTeleporting() || p.InCutscene() ||
                ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive() ||
                NativeDrag == null || DragSource == null || ClearDrag == null) return;
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData item = NativeDrag.GetValue(gui) as ItemDrop.ItemData;
            Inventory source = DragSource.GetValue(gui) as Inventory;
            if (item != null && GraveStorage.ArmorSlot(item) == slot &&
                GraveStorage.CanRecoverArmor(gui, source, item))
            {
                // SetupDragItem(null, null, 1) ends the native drag before the item changes hands;
                // a failure message is shown only when one is returned.
                ClearDrag.Invoke(gui, new object[] { null, null, 1 });
                string failure;
                if (!GraveStorage.RecoverArmor(p, source, item, slot, out failure) && !string.IsNullOrEmpty(failure))
                    p.Message(MessageHud.MessageType.Center, failure);
                return;
            }
            if (!Main(inv) || DragSource.GetValue(gui) != inv || item == null ||
                !inv.ContainsItem(item) || !Conventional(item) || !Eligible(item) ||
                SlotFor(item) != slot || p.IsItemEquiped(item) || p.IsEquipActionQueued(item)) return;
            ClearDrag.Invoke(gui, new object[] { null, null, 1 });
            p.UseItem(inv, item, true);
        }

        /// <summary>
        /// Rebuilds Items and Weight from the inventory, counting items that have a slot and are
        /// either equipped or reserved.
        /// </summary>
        private static void Scan(Player p)
        {
            Array.Clear(Items, 0, Items.Length);
            Weight = 0f;
            if (!Local(p) || p.GetInventory() == null) return;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                int slot = SlotFor(item);
                if (slot < 0 || (!p.IsItemEquiped(item) && !Reserved(item))) continue;
                // An equipped item replaces a reserved one already in the same slot. Weight still
                // adds every counted item, including any not shown.
                if (Items[slot] == null || p.IsItemEquiped(item)) Items[slot] = item;
                Weight += item.GetWeight();
            }
        }

        /// <summary>
        /// Hides the panel when there is no local player. It rebuilds when the panel is missing,
        /// the GUI instance changed or the cosmetic panel moved to another parent, then updates
        /// every cell from a fresh Scan.
        /// </summary>
        internal static void Sync(InventoryGui gui, RectTransform cosmetic)
        {
            if (gui == null || cosmetic == null || !Local(Player.m_localPlayer))
            { Hide(); return; }
            if (_panel == null || _gui != gui || _panel.parent != cosmetic.parent)
            { Destroy(); if (!Build(gui, cosmetic)) return; }

            _panel.localScale = cosmetic.localScale;
            // Places the panel below the cosmetic panel, with 8 units of gap scaled like it; for
            // example height 110 at scale 1 moves it down 118.
            _panel.anchoredPosition = cosmetic.anchoredPosition - new Vector2(0f, (cosmetic.sizeDelta.y + 8f) * cosmetic.localScale.y);
            if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);
            Scan(Player.m_localPlayer);

            for (int i = 0; i < Cells.Length; i++)
            {
                InventoryElement element = Cells[i];
                ItemDrop.ItemData item = Items[i];
                if (element == null) continue;
                element.m_icon.sprite = item != null ? item.GetIcon() : null;
                element.m_icon.enabled = item != null && element.m_icon.sprite != null;
                element.m_equiped.enabled = item != null && Player.m_localPlayer.IsItemEquiped(item);
                if (element.m_queued != null)
                    element.m_queued.enabled = item != null && Player.m_localPlayer.IsEquipActionQueued(item);
                if (element.m_durability != null)
                {
                    // The bar shows only for durability items below maximum durability.
                    bool hasDurability = item != null && item.m_shared.m_useDurability &&
                        item.m_durability < item.GetMaxDurability();
                    element.m_durability.gameObject.SetActive(hasDurability);
                    if (hasDurability)
                    {
                        // A broken item shows a full bar that flips between red and transparent,
                        // since sin(time * 10) changes sign about every 0.31 s.
                        if (item.m_durability <= 0f)
                        {
                            element.m_durability.SetValue(1f);
                            element.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ?
                                Color.red : new Color(0f, 0f, 0f, 0f));
                        }
                        else
                        {
                            element.m_durability.SetValue(item.GetDurabilityPercentage());
                            element.m_durability.ResetColor();
                        }
                    }
                }
            }
            if (_weight != null) _weight.text = Weight.ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns false before creating anything if the cosmetic panel's Image or any needed
        /// native GUI piece is missing. The panel is built inactive and copies the cosmetic panel's
        /// background; ignoreLayout keeps a parent layout group from positioning it.
        /// </summary>
        private static bool Build(InventoryGui gui, RectTransform cosmetic)
        {
            Image source = cosmetic.GetComponent<Image>();
            GameObject slotPrefab = gui.m_playerGrid.m_elementPrefab;
            if (source == null || slotPrefab == null || gui.m_armor == null ||
                gui.m_containerName == null || gui.m_weight == null) return false;

            GameObject panel = new GameObject("VCM_ArmorPanel", typeof(RectTransform));
            panel.SetActive(false);
            _panel = panel.transform as RectTransform;
            _gui = gui;
            _panel.SetParent(cosmetic.parent, false);
            _panel.anchorMin = _panel.anchorMax = cosmetic.anchorMin;
            _panel.pivot = cosmetic.pivot;
            _panel.sizeDelta = new Vector2(CosmeticPanel.PanelWidth, PanelHeight);
            panel.AddComponent<LayoutElement>().ignoreLayout = true;
            Image background = panel.AddComponent<Image>();
            background.sprite = source.sprite;
            background.overrideSprite = source.overrideSprite;
            background.type = source.type;
            background.material = source.material;
            background.color = source.color;
            background.raycastTarget = true;
            CosmeticPanel.CreateLabel(_panel, "Title", "Equipamentos", gui.m_containerName, 21f,
                new Vector2(212f, HeaderY), new Vector2(220f, 28f));

            for (int i = 0; i < Cells.Length; i++)
            {
                // A per-iteration copy for the callbacks below; capturing i itself would leave
                // every callback seeing the loop's final value.
                int slot = i;
                GameObject clone = UnityEngine.Object.Instantiate(slotPrefab, _panel);
                clone.name = "VCM_Armor_" + Labels[i];
                RectTransform rt = clone.transform as RectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.localScale = Vector3.one;
                rt.sizeDelta = new Vector2(CosmeticPanel.SlotSize, CosmeticPanel.SlotSize);
                rt.anchoredPosition = CosmeticPanel.SlotPosition(i);
                InventoryElement element = clone.GetComponent<InventoryElement>();
                Cells[i] = element;
                element.Initialize(0, i);
                element.m_icon.enabled = false;
                element.m_equiped.enabled = false;
                element.m_selected.SetActive(false);
                element.m_dropFocus.color = Color.clear;
                if (element.m_amount != null) element.m_amount.enabled = false;
                if (element.m_quality != null) element.m_quality.enabled = false;
                if (element.m_queued != null) element.m_queued.enabled = false;
                if (element.m_food != null) element.m_food.enabled = false;
                if (element.m_noteleport != null) element.m_noteleport.enabled = false;
                if (element.m_durability != null) element.m_durability.gameObject.SetActive(false);
                Transform binding = clone.transform.Find("binding");
                if (binding != null) binding.gameObject.SetActive(false);
                // A fresh click event drops the native handlers from the cloned slot prefab, and
                // disabling navigation keeps gamepad focus off these cells.
                element.m_button.onClick = new Button.ButtonClickedEvent();
                Navigation navigation = element.m_button.navigation; navigation.mode = Navigation.Mode.None;
                element.m_button.navigation = navigation;
                Graphic[] visuals = clone.GetComponentsInChildren<Graphic>(true);
                // Only the cell's root graphic takes raycasts, so child images do not block or
                // split pointer events.
                for (int j = 0; j < visuals.Length; j++) visuals[j].raycastTarget = visuals[j].gameObject == clone;
                UIInputHandler input = clone.GetComponentInChildren<UIInputHandler>(true);
                UIDragHandler drag = clone.GetComponentInChildren<UIDragHandler>(true);
                // Clears the handlers copied from the prefab; the assignments below leave right
                // press to toggle, and left press or a drag released here to accept the dragged
                // item.
                input.m_onLeftClick = input.m_onLeftDown = input.m_onLeftUp = null;
                input.m_onRightClick = input.m_onRightUp = null;
                input.m_onMiddleClick = input.m_onMiddleDown = input.m_onMiddleUp = null;
                input.m_onRightDown = _ => UseSlot(gui, slot);
                // Reads Items[slot] at hover time, so the tooltip follows the last Scan; an empty
                // slot clears it.
                input.m_onPointerEnter = _ =>
                {
                    ItemDrop.ItemData item = Items[slot];
                    if (item != null) element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(),
                        gui.m_playerGrid.m_tooltipAnchor, Vector2.zero);
                    else { element.m_tooltip.m_topic = ""; element.m_tooltip.m_text = ""; }
                };
                input.m_onPointerExit = null;
                drag.m_onBeginDrag = drag.m_onDrag = drag.m_onEndDrag = null;
                drag.m_onReleasedOn = _ => AcceptArmor(gui, slot);
                input.m_onLeftDown = _ => AcceptArmor(gui, slot);
                element.m_tooltip.m_topic = ""; element.m_tooltip.m_text = ""; clone.SetActive(true);
            }

            _weight = CosmeticPanel.CreateLabel(_panel, "Weight", "0", gui.m_weight, 18f, new Vector2(386f, HeaderY), new Vector2(56f, 24f));
            _weight.alignment = TextAlignmentOptions.Right | TextAlignmentOptions.Bottom;

            // Looks for the native weight icon near the native weight text, in the overlay's
            // coordinates. Candidates must be enabled, non-sliced, non-tiled, not background-like,
            // named for weight or icon, 4 to 64 units in size, within a 1.8 aspect ratio and above
            // the text. The lowest score wins.
            Image nativeIcon = null;
            RectTransform totalRect = gui.m_weight.rectTransform;
            Transform overlay = totalRect.parent;
            float weightDistance = float.PositiveInfinity;
            if (overlay != null)
            {
                Vector3 total = overlay.InverseTransformPoint(totalRect.TransformPoint(totalRect.rect.center));
                Image[] siblings = overlay.GetComponentsInChildren<Image>(true);
                for (int childIndex = 0; childIndex < siblings.Length; childIndex++)
                {
                    Image image = siblings[childIndex];
                    if (image == null || !image.enabled || !image.gameObject.activeInHierarchy) continue;
                    Sprite sprite = image.overrideSprite != null ? image.overrideSprite : image.sprite;
                    if (sprite == null) continue;
                    if (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled) continue;
                    if (image.transform == overlay || totalRect.IsChildOf(image.transform)) continue;
                    string identity = (image.gameObject.name + " " + sprite.name).ToLowerInvariant();
                    if (identity.Contains("bkg") || identity.Contains("background") ||
                        identity.Contains("frame") || identity.Contains("border") || identity.Contains("slot")) continue;
                    bool namedWeight = identity.Contains("weight") || identity.Contains("encumber") || identity.Contains("peso");
                    bool namedIcon = identity.Contains("icon");
                    if (!namedWeight && !namedIcon) continue;

                    RectTransform rt = image.rectTransform;
                    Vector3 center = overlay.InverseTransformPoint(rt.TransformPoint(rt.rect.center));
                    // This point lies on the rect's xMax edge, so the distance to the center
                    // doubled gives the width.
                    Vector3 right = overlay.InverseTransformPoint(rt.TransformPoint(new Vector3(rt.rect.xMax, rt.rect.center.y, 0f)));
                    Vector3 top = overlay.InverseTransformPoint(rt.TransformPoint(new Vector3(rt.rect.center.x, rt.rect.yMax, 0f)));
                    float width = Mathf.Abs(right.x - center.x) * 2f, height = Mathf.Abs(top.y - center.y) * 2f;
                    if (width < 4f || height < 4f || width > 64f || height > 64f) continue;
                    float aspect = width / height;
                    if (aspect > 1.8f || aspect < 1f / 1.8f) continue;
                    if (center.y <= total.y) continue; // the native icon sits above the count
                    // Horizontal offset weighs three times as much, and weight-named images get
                    // 1000 off. For example an icon-named image 2 right and 20 up scores 26, while
                    // a weight-named one 30 right and 20 up scores 110 - 1000 = -890 and wins.
                    float distance = Mathf.Abs(center.x - total.x) * 3f + Mathf.Abs(center.y - total.y) - (namedWeight ? 1000f : 0f);
                    if (distance < weightDistance) { weightDistance = distance; nativeIcon = image; }
                }
            }
            if (nativeIcon != null)
            {
                GameObject iconObject = new GameObject("WeightIcon", typeof(RectTransform));
                RectTransform iconRect = iconObject.transform as RectTransform;
                iconRect.SetParent(_panel, false);
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 1f);
                iconRect.pivot = new Vector2(0.5f, 0.5f);
                iconRect.anchoredPosition = new Vector2(342f, HeaderY);
                iconRect.sizeDelta = new Vector2(24f, 24f);
                Image icon = iconObject.AddComponent<Image>();
                icon.sprite = nativeIcon.sprite;
                icon.overrideSprite = nativeIcon.overrideSprite;
                icon.material = nativeIcon.material;
                icon.color = nativeIcon.color;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
            else
            {
                // Without an icon, a text label stands in and every overlay image is reported, so
                // the search can be adjusted.
                CosmeticPanel.CreateLabel(_panel, "WeightFallback", "Peso", gui.m_armor, 13f, new Vector2(334f, HeaderY), new Vector2(44f, 24f));
                if (overlay != null) foreach (Image candidate in overlay.GetComponentsInChildren<Image>(true))
                    if (candidate != null) Plugin.Report("Peso: candidato nativo " + candidate.gameObject.name + " / sprite=" +
                        (candidate.sprite != null ? candidate.sprite.name : "null") + " / tipo=" + candidate.type);
            }

            panel.SetActive(true);
            return true;
        }

        /// <summary>
        /// Passes no camera, which Unity treats as a screen-space overlay canvas.
        /// </summary>
        internal static bool ContainsPointer()
        {
            return _panel != null && _panel.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(_panel, ZInput.pointerPosition, null);
        }
        internal static void Hide() { if (_panel != null) _panel.gameObject.SetActive(false); }
        /// <summary>
        /// Clears every static panel reference, cell and item, so the next Sync builds from
        /// scratch.
        /// </summary>
        internal static void Destroy()
        {
            Hide();
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            _panel = null; _gui = null; _weight = null;
            Array.Clear(Cells, 0, Cells.Length); Array.Clear(Items, 0, Items.Length); Weight = 0f;
        }
    }
}
