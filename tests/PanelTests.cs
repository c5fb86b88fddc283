/*
 * Checks the panels added to the inventory screen in the example host's world. These are the
 * cosmetic panel with its eye buttons, the armour panel whose cells hold worn pieces in the
 * reserved fifth row, the grave columns and the key hint row. Worn armour must stay in its
 * reserved cell through saving, crafting upgrades and death, and the hint must follow the language
 * and the config file.
 */
using BepInEx;
using TMPro;
using UnityEngine;
using Xunit;

namespace VikingCosmeticMod.Tests;

public sealed class PanelTests : WorldTest
{
    /// <summary>
    /// Find can return nothing, so a missing object counts as not shown.
    /// </summary>
    private bool Shown(string name) => World.Find(name) is { } t && t.gameObject.activeInHierarchy;

    [Fact]
    public void CosmeticPanelFollowsTheInventoryAndIsRebuiltForANewGui()
    {
        Open();
        Assert.True(Shown("VCM_CosmeticPanel"));
        Assert.All(new[] { "VCM_Visibility_0", "VCM_Visibility_3", "VCM_Slot_Cabeça", "VCM_Slot_Capa" }, n => Assert.True(Shown(n)));
        World.Gui.Hide();
        World.Frames(2);
        Assert.False(Shown("VCM_CosmeticPanel"));
        // Restart builds a new inventory screen, and the panel must be built again on it.
        World.Restart();
        Open();
        Assert.True(Shown("VCM_CosmeticPanel"));
    }

    [Fact]
    public void WornArmourSitsInTheReservedRowAndThePanelShowsItsWeight()
    {
        Open();
        Assert.All(World.Player.GetInventory().GetAllItems().Where(World.Player.IsItemEquiped), i => Assert.Equal(4, i.m_gridPos.y));
        // Free slots are counted only over the 32 cells of rows 0 to 3, so the reserved row never
        // adds to them.
        Assert.Equal(32 - Bag.GetAllItems().Count(i => i.m_gridPos.y < 4), Bag.GetEmptySlots());
        Assert.Equal("28.5", World.Find("VCM_ArmorPanel").Find("Weight").GetComponent<TMP_Text>().text);
        Assert.Equal("ElmoBronze_0", Cell("VCM_Armor_Cabeça").m_icon.sprite.name);
        // Worn pieces in the reserved row are not dropped as invalid, so all 12 items remain.
        World.Player.DropInvalidItems();
        Assert.Equal(12, Bag.NrOfItems());
    }

    [Fact]
    public void RightClickUnequipsAndDroppingOnACellEquips()
    {
        Open();
        var bronze = Item("ElmoBronze");
        Cell("VCM_Armor_Cabeça").GetComponent<UIInputHandler>().FireRightClick();
        World.Frames(10);
        Assert.False(World.Player.IsItemEquiped(bronze));
        Assert.True(bronze.m_gridPos.y < 4);
        var leather = Item("ElmoCouro");
        Grid(leather).GetComponent<UIInputHandler>().FireLeftClick();
        var cell = Cell("VCM_Armor_Cabeça").GetComponent<UIDragHandler>();
        cell.m_onReleasedOn(cell);
        World.Frames(10);
        Assert.True(World.Player.IsItemEquiped(leather));
        Assert.Equal(new Vector2i(0, 4), leather.m_gridPos);
    }

    [Fact]
    public void SaveWritesWornArmourInItsReservedCell()
    {
        // The helmet is moved into a free bag cell before saving, yet it is still written to its
        // reserved cell.
        Item("ElmoBronze").m_gridPos = Bag.FindEmptySlot();
        World.Save();
        var saved = new ZPackage(File.ReadAllBytes(World.CharacterFile));
        // Skips the header fields (an int, a long, a string, then a counted list of string pairs)
        // so that the next read is the inventory.
        saved.ReadInt(); saved.ReadLong(); saved.ReadString();
        for (int n = saved.ReadInt(); n > 0; n--) { saved.ReadString(); saved.ReadString(); }
        // Five rows are needed so that items saved in row 4 can be loaded.
        var items = new Inventory("", null, 8, 5);
        items.Load(saved);
        Assert.Equal(new Vector2i(0, 4), items.GetAllItems().First(i => i.m_dropPrefab.name == "ElmoBronze").m_gridPos);
    }

    [Fact]
    public void CraftingUpgradeOfAReservedItemKeepsItWornInItsCell()
    {
        Open();
        World.Gui.m_craftUpgradeItem = Item("PeitoralBronze");
        World.Gui.OnCraftPressed();
        World.Frames(10);
        var chest = Item("PeitoralBronze");
        Assert.Equal(2, chest.m_quality);
        Assert.True(World.Player.IsItemEquiped(chest));
        // The upgraded chest stays worn in column 1 of the reserved row.
        Assert.Equal(new Vector2i(1, 4), chest.m_gridPos);
    }

    [Fact]
    public void GraveKeepsCosmeticsAndArmourInColumnsAndGivesThemBack()
    {
        Open();
        CtrlRightClick(Item("ElmoCouro"));
        World.Frames(10);
        // Death takes the cosmetic out of slot 0 and into the grave.
        World.Die();
        var grave = World.Grave;
        Assert.Null(Plugin.Cosmetics.GetItem(0));
        Open();
        grave.Interact(World.Player);
        World.Frames(2);
        Assert.True(Shown("VCM_GraveCosmetics"));
        Assert.True(Shown("VCM_GraveArmor"));
        var graveItems = grave.GetComponent<Container>().GetInventory();
        var helmet = graveItems.GetAllItems().First(i => i.m_dropPrefab.name == "ElmoCouro");
        // Right-clicking the cosmetic in the grave's grid sends it straight back to slot 0. Take
        // All then empties the grave, puts the armour back on and leaves no grave marker on any
        // item.
        World.Gui.ContainerGrid.GetElement(helmet.m_gridPos.x, helmet.m_gridPos.y).GetComponent<UIInputHandler>().FireRightClick();
        World.Frames(2);
        Assert.Same(helmet, Plugin.Cosmetics.GetItem(0));
        World.Gui.OnTakeAll();
        World.Frames(10);
        Assert.Equal(0, graveItems.NrOfItems());
        Assert.True(World.Player.IsItemEquiped(Item("ElmoBronze")));
        Assert.DoesNotContain(Bag.GetAllItems(), i => i.m_customData.ContainsKey(GraveStorage.Marker));
    }

    [Fact]
    public void KeyHintFollowsLanguageAndConfig()
    {
        string cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        // The world is stopped before the edit and started again afterwards, so the changed file
        // is read on start.
        void Reconfigure(string from, string to)
        {
            World.Stop();
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace(from, to));
            World.Start();
            Open();
        }
        Open();
        Assert.Equal(["Equip cosmetic", "Ctrl", "+", "Mouse-2"], World.HintRow());
        // The new language shows after one frame.
        Localization.instance.SetLanguage("Portuguese_Brazilian");
        World.Frames(1);
        Assert.Equal("Equipar cosmético", World.HintRow()[0]);
        Reconfigure("KeyHintOverride = ", "KeyHintOverride = Vestir");
        Assert.Equal("Vestir", World.HintRow()[0]);
        Localization.instance.SetLanguage("English");
        // Turning hints off removes the whole row, not just its label.
        Reconfigure("ShowKeyHints = True", "ShowKeyHints = False");
        Assert.Empty(World.HintRow());
    }
}
