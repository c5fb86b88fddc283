/*
 * Example host, not the game: builds the scene that the game and the BepInEx loader hand the
 * plug-in (item prefabs in ObjectDB, the inventory screen with its grids, key hints, the message
 * line and a local player kept in a character file), starts the plug-in as the loader does and
 * runs frames. The console program and the tests both drive the plug-in through it.
 */
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VikingCosmeticMod.Host;

internal sealed class World
{
    /// <summary>
    /// The item prefabs registered in ObjectDB: prefab name, shown name, type, stack size, weight
    /// and number of variants.
    /// </summary>
    internal static readonly (string Prefab, string Name, ItemType Type, int Stack, float Weight, int Variants)[] Catalog =
    [
        ("ElmoBronze", "Elmo de bronze", ItemType.Helmet, 1, 3f, 1),
        ("ElmoCouro", "Elmo de couro", ItemType.Helmet, 1, 1f, 1),
        ("PeitoralBronze", "Peitoral de bronze", ItemType.Chest, 1, 10f, 1),
        ("PeitoralCouro", "Peitoral de couro", ItemType.Chest, 1, 5f, 1),
        ("CalcasBronze", "Calças de bronze", ItemType.Legs, 1, 10f, 1),
        ("CalcasCouro", "Calças de couro", ItemType.Legs, 1, 5f, 1),
        ("CapaLobo", "Capa de lobo", ItemType.Shoulder, 1, 4f, 3),
        ("CapaCervo", "Capa de cervo", ItemType.Shoulder, 1, 2f, 1),
        ("Amuleto", "Amuleto", ItemType.Trinket, 1, 0.5f, 1),
        ("Cinto", "Cinto de força", ItemType.Utility, 1, 1f, 1),
        ("Espada", "Espada de bronze", ItemType.OneHandedWeapon, 1, 2f, 1),
        ("Madeira", "Madeira", ItemType.Material, 50, 2f, 1),
    ];

    /// <summary>
    /// What a new character starts with and wears: a bronze set, a wolf cape, a trinket and a
    /// utility item.
    /// </summary>
    private static readonly string[] DefaultItems = ["ElmoBronze", "PeitoralBronze", "CalcasBronze", "CapaLobo", "Amuleto", "Cinto"];

    /// <summary>
    /// Carried besides: a second set to wear as cosmetics and a weapon; a wolf cape of variant 2
    /// and quality 3 and some wood are added after them.
    /// </summary>
    private static readonly string[] SpareItems = ["ElmoCouro", "PeitoralCouro", "CalcasCouro", "Espada"];

    internal readonly string CharacterFile;
    internal readonly ObjectDB Db;
    internal GameObject PluginObject, PlayerObject, GuiObject, HintsObject;
    internal Player Player;
    internal InventoryGui Gui;
    internal KeyHints Hints;
    internal MessageHud Hud;

    /// <summary>
    /// Builds the scene under root (config, backups and the character file go there) and starts
    /// the plug-in with a local player.
    /// </summary>
    internal World(string root)
    {
        Directory.CreateDirectory(root);
        Paths.ConfigPath = Path.Combine(root, "config");
        CharacterFile = Path.Combine(root, "personagem.fch");
        ZoneSystem.instance = new ZoneSystem();
        new GameObject("Game").AddComponent<Game>();
        Hud = new GameObject("MessageHud").AddComponent<MessageHud>();
        Db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (var entry in Catalog)
        {
            var prefab = new GameObject(entry.Prefab);
            prefab.SetActive(false);
            var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = entry.Name; shared.m_itemType = entry.Type; shared.m_maxStackSize = entry.Stack; shared.m_weight = entry.Weight;
            shared.m_maxQuality = entry.Stack > 1 ? 1 : 4;
            shared.m_equipDuration = entry.Type >= ItemType.Helmet ? 0.5f : 0f;
            shared.m_icons = new Sprite[entry.Variants];
            for (int v = 0; v < entry.Variants; v++) shared.m_icons[v] = MakeSprite(entry.Prefab + "_" + v);
            Db.m_items.Add(prefab);
        }
        Start();
    }

    /// <summary>
    /// A new game session: the inventory screen and key hints, the plug-in as the loader adds it,
    /// then the local player, loaded from the character file when there is one.
    /// </summary>
    internal void Start()
    {
        BuildGui();
        BuildHints();
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();
        SpawnPlayer();
        Frames(10);
    }

    /// <summary>
    /// The local player, loaded from the character file when there is one; a new character gets
    /// its default items.
    /// </summary>
    private void SpawnPlayer()
    {
        PlayerObject = new GameObject("Player");
        PlayerObject.SetActive(false);
        PlayerObject.AddComponent<ZNetView>();
        PlayerObject.AddComponent<VisEquipment>();
        Player = PlayerObject.AddComponent<Player>();
        PlayerObject.SetActive(true);
        Player.SetLocalPlayer();
        if (File.Exists(CharacterFile)) Player.Load(new ZPackage(File.ReadAllBytes(CharacterFile)));
        else
        {
            Player.m_playerID = 4242; Player.m_playerName = "Astrid";
            Player.m_defaultItems = [.. DefaultItems.Select(Db.GetItemPrefab)];
            Player.GiveDefaultItems();
            foreach (string prefab in SpareItems) Give(prefab);
            Give("CapaLobo", 2).m_quality = 3;
            Give("Madeira", 0, 20);
        }
    }

    /// <summary>
    /// Death as the game runs it: the tombstone takes the inventory, the character is saved and
    /// respawns from its file.
    /// </summary>
    internal void Die()
    {
        Player.m_health = 0f;
        Player.CreateTombStone();
        Frames(1);
        Save();
        UnityEngine.Object.Destroy(PlayerObject);
        SpawnPlayer();
        Frames(10);
    }

    /// <summary>
    /// The newest tombstone still standing.
    /// </summary>
    internal TombStone Grave => MonoBehaviour.LiveBehaviours.OfType<TombStone>().LastOrDefault(t => t != null);

    /// <summary>
    /// Writes one custom data entry straight into the character file (the player's save layout),
    /// with the session stopped, and starts again from it.
    /// </summary>
    internal void WriteCustomData(string key, string value)
    {
        Stop();
        var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(CharacterFile)));
        int version = reader.ReadInt32();
        long id = reader.ReadInt64();
        string name = reader.ReadString();
        var data = new Dictionary<string, string>();
        for (int n = reader.ReadInt32(); n > 0; n--) data[reader.ReadString()] = reader.ReadString();
        data[key] = value;
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        writer.Write(version); writer.Write(id); writer.Write(name); writer.Write(data.Count);
        foreach (var pair in data) { writer.Write(pair.Key); writer.Write(pair.Value); }
        reader.BaseStream.CopyTo(output);
        writer.Flush();
        File.WriteAllBytes(CharacterFile, output.ToArray());
        Start();
    }

    /// <summary>
    /// Saves the character and tears the session down as quitting the game does.
    /// </summary>
    internal void Stop()
    {
        Save();
        foreach (var go in new[] { PlayerObject, PluginObject, HintsObject, GuiObject }) UnityEngine.Object.Destroy(go);
    }

    internal void Restart() { Stop(); Start(); }

    /// <summary>
    /// Stops the session, then removes the game's own singletons.
    /// </summary>
    internal void Close()
    {
        if (PluginObject != null) Stop();
        foreach (var go in new[] { Game.instance?.gameObject, Hud.gameObject, Db.gameObject }) if (go != null) UnityEngine.Object.Destroy(go);
    }

    internal void Save()
    {
        var pkg = new ZPackage();
        Player.Save(pkg);
        File.WriteAllBytes(CharacterFile, pkg.GetArray());
    }

    internal void Open() { Gui.Show(null); Frames(2); }

    /// <summary>
    /// Ctrl + right-click on a cell, as the mouse does it.
    /// </summary>
    internal static void CtrlRightClick(UIInputHandler input)
    {
        ZInput.SetKey(KeyCode.LeftControl, true);
        input.FireRightClick();
        ZInput.SetKey(KeyCode.LeftControl, false);
    }

    internal void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++) PlayerLoop.RunFrame(deltaTime);
    }

    /// <summary>
    /// Creates an item from its prefab and adds it to the player's inventory.
    /// </summary>
    internal ItemDrop.ItemData Give(string prefab, int variant = 0, int stack = 1)
    {
        var source = Db.GetItemPrefab(prefab);
        var item = source.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = source; item.m_variant = variant; item.m_stack = stack;
        return Player.GetInventory().AddItem(item) ? item : null;
    }

    /// <summary>
    /// The plug-in's own GUI pieces are found by the names it gives them.
    /// </summary>
    internal Transform Find(string name) => Find(GuiObject.transform, name);

    private static Transform Find(Transform root, string name)
    {
        if (root.gameObject.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
            if (Find(root.GetChild(i), name) is { } found) return found;
        return null;
    }

    /// <summary>
    /// The texts of the plug-in's key hint row in view, left to right: caption, Ctrl key box, plus
    /// sign and Mouse-2 key box; empty while no row shows.
    /// </summary>
    internal string[] HintRow()
    {
        var caption = HintsObject.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == "Caption");
        if (caption == null) return [];
        var content = caption.transform.parent;
        return [caption.text, content.Find("CtrlKey").Find("Key").GetComponent<TMP_Text>().text,
            content.Find("Plus").GetComponent<TMP_Text>().text, content.Find("MouseKey").Find("Key").GetComponent<TMP_Text>().text];
    }

    private static Sprite MakeSprite(string name) => Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));

    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position; rect.sizeDelta = size;
        return rect;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var label = Rect(name, parent, Vector2.zero, new Vector2(200f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text; label.font = new TMP_FontAsset(); label.fontSize = 18f;
        return label;
    }

    private static T Part<T>(string name, Transform parent) where T : Component => Rect(name, parent, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<T>();

    /// <summary>
    /// The grid cell prefab, with the icon, markers, texts, button, handlers and tooltip the game's
    /// own cell has.
    /// </summary>
    private static GameObject ElementPrefab(Transform parent)
    {
        var rect = Rect("InventoryElement", parent, Vector2.zero, new Vector2(64f, 64f));
        var go = rect.gameObject;
        go.SetActive(false);
        go.AddComponent<Image>().sprite = MakeSprite("celula");
        var element = go.AddComponent<InventoryElement>();
        element.m_icon = Part<Image>("icon", rect);
        element.m_equiped = Part<Image>("equiped", rect);
        element.m_queued = Part<Image>("queued", rect);
        element.m_dropFocus = Part<Image>("dropFocus", rect);
        element.m_selected = Rect("selected", rect, Vector2.zero, new Vector2(64f, 64f)).gameObject;
        element.m_amount = Text("amount", rect, "");
        element.m_quality = Text("quality", rect, "");
        element.m_durability = Part<GuiBar>("durability", rect);
        Text("binding", rect, "1");
        element.m_button = go.AddComponent<Button>();
        element.m_tooltip = go.AddComponent<UITooltip>();
        go.AddComponent<UIInputHandler>();
        go.AddComponent<UIDragHandler>();
        return go;
    }

    private void BuildGui()
    {
        GuiObject = new GameObject("InventoryGui", typeof(RectTransform));
        GuiObject.SetActive(false);
        GuiObject.AddComponent<Animator>();
        var root = Rect("root", GuiObject.transform, Vector2.zero, new Vector2(1920f, 1080f));
        var wood = MakeSprite("madeira");
        var player = Rect("Player", root, new Vector2(0f, 200f), new Vector2(590f, 310f));
        player.gameObject.AddComponent<Image>().sprite = wood;
        Rect("Bkg", player, Vector2.zero, new Vector2(590f, 310f)).gameObject.AddComponent<Image>().sprite = wood;
        var container = Rect("Container", root, new Vector2(0f, -200f), new Vector2(590f, 310f));
        container.gameObject.AddComponent<Image>().sprite = wood;
        var prefabs = Rect("Prefabs", GuiObject.transform, Vector2.zero, Vector2.zero);
        prefabs.gameObject.SetActive(false);
        var playerGrid = Rect("PlayerGrid", player, Vector2.zero, new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
        var containerGrid = Rect("ContainerGrid", container, Vector2.zero, new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
        playerGrid.m_elementPrefab = containerGrid.m_elementPrefab = ElementPrefab(prefabs);
        playerGrid.m_tooltipAnchor = containerGrid.m_tooltipAnchor = Rect("TooltipAnchor", root, Vector2.zero, Vector2.zero);
        var drag = Rect("DragItem", prefabs, Vector2.zero, new Vector2(64f, 64f)).gameObject;
        Part<Image>("icon", drag.transform);
        Text("amount", drag.transform, "");
        Text("name", drag.transform, "");
        Gui = GuiObject.AddComponent<InventoryGui>();
        Gui.m_player = player; Gui.m_container = container;
        Gui.m_playerGrid = playerGrid; Gui.m_containerGrid = containerGrid;
        Gui.m_containerName = Text("ContainerName", container, "");
        Gui.m_armor = Text("Armor", player, "0");
        Gui.m_weight = Text("Weight", player, "0");
        Rect("WeightIcon", player, new Vector2(0f, 30f), new Vector2(24f, 24f)).gameObject.AddComponent<Image>().sprite = MakeSprite("peso");
        Gui.m_dragItemPrefab = drag;
        GuiObject.SetActive(true);
    }

    /// <summary>
    /// The native hint groups shown with the inventory, each with a Mouse-2 key on its key
    /// background.
    /// </summary>
    private void BuildHints()
    {
        HintsObject = new GameObject("KeyHints", typeof(RectTransform));
        HintsObject.SetActive(false);
        Hints = HintsObject.AddComponent<KeyHints>();
        GameObject Group(string name)
        {
            var group = Rect(name, HintsObject.transform, new Vector2(0f, -500f), new Vector2(600f, 40f));
            Text("Label", group, "Usar");
            var key = Rect("key_bkg", group, new Vector2(60f, 0f), new Vector2(80f, 30f));
            key.gameObject.AddComponent<Image>().sprite = MakeSprite("tecla");
            Text("Key", key, "Mouse-2");
            group.gameObject.SetActive(false);
            return group.gameObject;
        }
        Hints.m_inventoryHints = Group("InventoryHints");
        Hints.m_inventoryWithContainerHints = Group("ContainerHints");
        HintsObject.SetActive(true);
    }
}
