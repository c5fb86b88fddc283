/*
 * Drives the cosmetic slots through the example host's world. Items go in by Ctrl plus right-click
 * or by dragging, and come out by right-click or by dragging away. Each case is checked against
 * the slot contents, the bag, the on-screen message, the drawn equipment and the saved custom
 * data. Transfers are queued and finish in later frames, so every action is followed by
 * World.Frames before asserting, and Restart reloads the player from what was saved.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VikingCosmeticMod.Tests;

public sealed class CosmeticTests : WorldTest
{
    private const string StoreKey = "com.obvatec.vikingcosmeticmod.inventory.v1";

    /// <summary>
    /// Opens the inventory and moves the leather helmet into slot 0; the ten frames let the queued
    /// transfer finish.
    /// </summary>
    private ItemDrop.ItemData EquipHelmet()
    {
        Open();
        var helmet = Item("ElmoCouro");
        CtrlRightClick(helmet);
        World.Frames(10);
        return helmet;
    }

    [Fact]
    public void StoreIsSavedAsCountAndBase64AndLoadedOnTheNextStart()
    {
        EquipHelmet();
        World.Restart();
        string saved = World.Player.m_customData[StoreKey];
        Assert.StartsWith("1:", saved);
        Assert.Equal("ElmoCouro", Plugin.Cosmetics.GetItem(0).m_dropPrefab.name);
    }

    [Theory]
    [InlineData("lixo")]
    [InlineData("2:AAAA")]
    public void MalformedStoreBlocksKeepsTheTextAndReports(string raw)
    {
        // Unreadable text is written under the store key, so loading must fail, leave the raw text
        // untouched across a restart and log that it was kept.
        World.WriteCustomData(StoreKey, raw);
        Assert.False(Plugin.CosmeticsReady);
        World.Restart();
        Assert.Equal(raw, World.Player.m_customData[StoreKey]);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("Original saved data retained"));
    }

    [Fact]
    public void CtrlRightClickQueuesTintsAndThenFillsTheSlot()
    {
        Open();
        var helmet = Item("ElmoCouro");
        CtrlRightClick(helmet);
        // After one frame the transfer is only queued and the grid cell's marker is tinted; ten
        // frames later the helmet is in slot 0 and gone from the bag.
        World.Frames(1);
        Assert.NotEqual(Color.white, Grid(helmet).m_queued.color);
        World.Frames(10);
        Assert.Same(helmet, Plugin.Cosmetics.GetItem(0));
        Assert.False(Bag.ContainsItem(helmet));
    }

    [Fact]
    public void DragOntoItsSlotEquipsTheCape()
    {
        Open();
        var cape = Bag.GetAllItems().First(i => i.m_dropPrefab.name == "CapaLobo" && i.m_variant == 2);
        // A left click picks up the variant-2 cape, and calling the cape slot's release callback
        // drops it there.
        Grid(cape).GetComponent<UIInputHandler>().FireLeftClick();
        var slot = Cell("VCM_Slot_Capa").GetComponent<UIDragHandler>();
        slot.m_onReleasedOn(slot);
        World.Frames(10);
        Assert.Same(cape, Plugin.Cosmetics.GetItem(3));
    }

    [Fact]
    public void AccessoriesAndWornItemsAreRefused()
    {
        var trinket = World.Give("Amuleto");
        Open();
        // An accessory has no cosmetic slot, so it is refused with a message and stays in the bag.
        CtrlRightClick(trinket);
        World.Frames(10);
        Assert.Equal("Este acessório possui apenas slot funcional.", Message);
        Assert.True(Bag.ContainsItem(trinket));
        var worn = Item("ElmoCouro");
        // A worn item is refused too: Ctrl is held around a direct call to the grid's right-click
        // callback, and slot 0 stays empty.
        World.Player.EquipItem(worn);
        ZInput.SetKey(KeyCode.LeftControl, true);
        World.Gui.m_playerGrid.m_onRightClick(World.Gui.m_playerGrid, worn, worn.m_gridPos);
        ZInput.SetKey(KeyCode.LeftControl, false);
        World.Frames(10);
        Assert.Null(Plugin.Cosmetics.GetItem(0));
        Assert.True(World.Player.IsItemEquiped(worn));
    }

    [Fact]
    public void RightClickOnTheSlotReturnsTheItemToTheBottomRow()
    {
        var helmet = EquipHelmet();
        Cell("VCM_Slot_Cabeça").GetComponent<UIInputHandler>().FireRightClick();
        World.Frames(10);
        Assert.True(Bag.ContainsItem(helmet));
        Assert.Equal(new Vector2i(0, 3), helmet.m_gridPos);
    }

    [Fact]
    public void DragOutOfTheSlotReturnsTheItem()
    {
        var helmet = EquipHelmet();
        var slot = Cell("VCM_Slot_Cabeça");
        var drag = slot.GetComponent<UIDragHandler>();
        // Press, begin drag, move the pointer over the bag cell at column 7, row 3, then end drag:
        // this takes the helmet out of its slot.
        slot.GetComponent<UIInputHandler>().m_onLeftDown(slot.GetComponent<UIInputHandler>());
        drag.m_onBeginDrag(drag);
        ZInput.pointerPosition = World.Gui.m_playerGrid.GetElement(7, 3).transform.position;
        drag.m_onEndDrag(drag);
        World.Frames(10);
        Assert.True(Bag.ContainsItem(helmet));
    }

    [Fact]
    public void FullInventoryKeepsTheCosmeticAndSays()
    {
        var helmet = EquipHelmet();
        // Give returns null once nothing fits, so the loop fills every free bag cell.
        while (World.Give("Madeira", 0, 50) != null) { }
        Cell("VCM_Slot_Cabeça").GetComponent<UIInputHandler>().FireRightClick();
        World.Frames(10);
        Assert.Same(helmet, Plugin.Cosmetics.GetItem(0));
        Assert.Equal("Inventário cheio. O cosmético foi mantido.", Message);
    }

    [Fact]
    public void WornLookShowsTheCosmeticAndTheCapeVariantAndQuality()
    {
        var vis = World.Player.GetComponent<VisEquipment>();
        // Before any cosmetic, the drawn helmet is the worn bronze one. Afterwards the cosmetic
        // helmet replaces it while the chest still shows the worn piece. The cape's variant and
        // quality reach both the visual equipment and the network object.
        Assert.Equal("ElmoBronze".GetStableHashCode(), vis.m_helmetItem);
        EquipHelmet();
        var cape = Bag.GetAllItems().First(i => i.m_dropPrefab.name == "CapaLobo" && i.m_variant == 2);
        CtrlRightClick(cape);
        World.Frames(10);
        var zdo = World.Player.GetComponent<ZNetView>().GetZDO();
        Assert.Equal("ElmoCouro".GetStableHashCode(), vis.m_helmetItem);
        Assert.Equal("PeitoralBronze".GetStableHashCode(), vis.m_chestItem);
        Assert.Equal(2, vis.m_shoulderItemVariant);
        Assert.Equal(3, zdo.GetInt(ZDOVars.s_shoulderItemQuality));
    }

    [Fact]
    public void EyeButtonHidesTheSlotAndTheMaskSurvivesReload()
    {
        EquipHelmet();
        World.Find("VCM_Visibility_0").GetComponent<Button>().Press();
        World.Frames(2);
        // Hiding slot 0 saves the mask as "1" and stops the helmet being drawn, and both survive a
        // restart.
        Assert.Equal("1", World.Player.m_customData["VCM_Visibility_v1"]);
        Assert.Equal(0, World.Player.GetComponent<VisEquipment>().m_helmetItem);
        World.Restart();
        Assert.True(Plugin.Cosmetics.IsHidden(0));
        Assert.Equal(0, World.Player.GetComponent<VisEquipment>().m_helmetItem);
    }

    [Fact]
    public void TransfersAndSavesWriteSnapshots()
    {
        EquipHelmet();
        string folder = Path.Combine(Paths.ConfigPath, "VCM_Backups", "4242");
        // The transfer writes one snapshot into the backup folder, and a save adds a second.
        Assert.Single(Directory.GetFiles(folder, "main-*.snapshot"));
        World.Save();
        Assert.Equal(2, Directory.GetFiles(folder, "main-*.snapshot").Length);
    }

    [Fact]
    public void InvalidStateBlocksTheTransferAndNothingMoves()
    {
        Open();
        // Two items sharing one grid cell make the state invalid, so the transfer is refused with
        // a message and neither the slot nor the bag changes.
        Item("Madeira").m_gridPos = Item("Espada").m_gridPos;
        var helmet = Item("ElmoCouro");
        CtrlRightClick(helmet);
        World.Frames(10);
        Assert.Equal("Operação bloqueada: integridade ou backup indisponível.", Message);
        Assert.Null(Plugin.Cosmetics.GetItem(0));
        Assert.True(Bag.ContainsItem(helmet));
    }
}
