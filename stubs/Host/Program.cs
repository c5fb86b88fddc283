/*
 * Example host, not the game: starts the plug-in in the scene World builds and reads one command a
 * line, calling the same GUI and game entry points the game would, then prints what the screen
 * shows. Cells are named i:x,y (inventory), t:x,y (open container or grave), c:n (cosmetic slot
 * 0-3) and a:n (armour cell 0-5).
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingCosmeticMod;
using VikingCosmeticMod.Host;
using Out = System.Console;

string[] cosmeticNames = ["Cabeça", "Peitoral", "Pernas", "Capa"];
string[] armourNames = ["Cabeça", "Peitoral", "Pernas", "Capa", "Trinket", "Utility"];
const string Help = """
    abrir | fechar                 abre ou fecha o inventário
    ver                            mostra grade, painéis, dicas, mensagem e visual
    ctrl CÉLULA                    Ctrl + botão direito (equipar cosmético)
    direito CÉLULA                 botão direito (usar, remover cosmético, desequipar, recuperar)
    arrastar ORIGEM DESTINO        arrasta um item de uma célula para outra
    olho N                         botão de olho do slot cosmético N
    usar x y                       Player.UseItem no item do inventário (equipar/desequipar)
    aprimorar CÉLULA               aprimora o item na bancada
    morrer | tumulo | pegar-tudo   morre, abre o túmulo, pega tudo do túmulo aberto
    esperar N | esperar Ns         passa N quadros ou N segundos
    salvar | reiniciar             grava o personagem; reinicia o jogo e o plug-in
    dados CHAVE VALOR              grava um dado do personagem sem tratamento
    idioma NOME                    muda o idioma (English, Portuguese_Brazilian)
    sair
  Células: i:x,y inventário, t:x,y baú/túmulo, c:N cosmético 0-3, a:N armadura 0-5.
""";

var world = new World(Path.Combine(Directory.GetCurrentDirectory(), "host-data"));
Out.WriteLine("VikingCosmeticMod no host de exemplo. Digite 'ajuda'.");
string message = "";
for (string line; (line = Out.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        if (!Run(words)) break;
    }
    catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        Out.WriteLine("Comando inválido: " + ex.Message);
    }
    world.Frames(1);
    string shown = MessageHud.instance != null ? MessageHud.instance.m_lastMessage : "";
    if (shown != message) Out.WriteLine("Mensagem: " + (message = shown));
}
world.Close();

bool Run(string[] w)
{
    switch (w[0])
    {
        case "ajuda": Out.Write(Help); break;
        case "abrir": world.Open(); break;
        case "fechar": world.Gui.Hide(); break;
        case "ver": world.Frames(1); Show(); break;
        case "ctrl": World.CtrlRightClick(Input(w[1])); break;
        case "direito": Input(w[1]).FireRightClick(); break;
        case "arrastar": Drag(w[1], w[2]); break;
        case "olho": world.Find("VCM_Visibility_" + int.Parse(w[1])).GetComponent<Button>().Press(); break;
        case "usar":
            world.Player.UseItem(world.Player.GetInventory(), world.Player.GetInventory().GetItemAt(int.Parse(w[1]), int.Parse(w[2])), true);
            break;
        case "aprimorar":
            world.Gui.m_craftUpgradeItem = ItemAt(w[1]);
            world.Gui.OnCraftPressed();
            break;
        case "morrer": world.Die(); Out.WriteLine("Você morreu. Túmulo: " + (world.Grave != null ? world.Grave.GetComponent<Container>().m_name : "nenhum")); break;
        case "tumulo":
            if (world.Grave == null) Out.WriteLine("Nenhum túmulo.");
            else Out.WriteLine(world.Grave.Interact(world.Player) ? "Túmulo usado." : "Túmulo em uso.");
            world.Frames(2);
            break;
        case "pegar-tudo": world.Gui.OnTakeAll(); break;
        case "esperar":
            // Unlike the running game, where each frame lasts as long as it takes, this host
            // treats every frame as a fixed 0.1 s, so a wait in seconds becomes the frame count
            // rounded up: "esperar 0.25s" gives 0.25 / 0.1 = 2.5, so 3 frames.
            if (w[1].EndsWith('s')) world.Frames((int)Math.Ceiling(float.Parse(w[1].TrimEnd('s'), CultureInfo.InvariantCulture) / 0.1f));
            else world.Frames(int.Parse(w[1]));
            break;
        case "salvar": world.Save(); Out.WriteLine("Personagem gravado em " + world.CharacterFile); break;
        case "reiniciar": world.Restart(); Out.WriteLine("Jogo reiniciado."); break;
        case "dados": world.WriteCustomData(w[1], string.Join(' ', w.Skip(2))); Out.WriteLine("Dado gravado; jogo reiniciado."); break;
        case "idioma": Localization.instance.SetLanguage(w[1]); break;
        case "sair": return false;
        default: Out.WriteLine("Comando desconhecido; digite 'ajuda'."); break;
    }
    return true;
}

InventoryElement Cell(string name)
{
    string[] parts = name.Split(':', ',');
    InventoryElement found = parts[0] switch
    {
        "i" => world.Gui.m_playerGrid.GetElement(int.Parse(parts[1]), int.Parse(parts[2])),
        "t" => world.Gui.ContainerGrid.GetElement(int.Parse(parts[1]), int.Parse(parts[2])),
        "c" => world.Find("VCM_Slot_" + cosmeticNames[int.Parse(parts[1])])?.GetComponent<InventoryElement>(),
        "a" => world.Find("VCM_Armor_" + armourNames[int.Parse(parts[1])])?.GetComponent<InventoryElement>(),
        _ => null,
    };
    return found ?? throw new ArgumentException("célula " + name + " não está na tela");
}

UIInputHandler Input(string cell) => Cell(cell).GetComponent<UIInputHandler>();

/// <summary>
/// The item a cell stands for: the grid item, or the worn armour of an armour cell.
/// </summary>
ItemDrop.ItemData ItemAt(string cell)
{
    string[] parts = cell.Split(':', ',');
    var inventory = world.Player.GetInventory();
    return parts[0] == "a"
        ? inventory.GetAllItems().FirstOrDefault(i => i.m_gridPos == new Vector2i(int.Parse(parts[1]), 4))
        : inventory.GetItemAt(int.Parse(parts[1]), int.Parse(parts[2]));
}

/// <summary>
/// From a cosmetic slot the drag is the panel's own: press, begin, move the pointer over the
/// target and end. From a grid cell it is the game's: a click picks the item up and the release
/// lands on the target, a click on a grid cell or a drop on a panel cell.
/// </summary>
void Drag(string from, string to)
{
    var source = Cell(from);
    var target = Cell(to);
    var press = source.GetComponent<UIInputHandler>();
    press.m_onLeftDown?.Invoke(press);
    if (from.StartsWith("c:"))
    {
        var handler = source.GetComponent<UIDragHandler>();
        handler.m_onBeginDrag?.Invoke(handler);
        ZInput.pointerPosition = target.transform.position;
        handler.m_onDrag?.Invoke(handler);
        handler.m_onEndDrag?.Invoke(handler);
        return;
    }
    ZInput.pointerPosition = target.transform.position;
    if (to.StartsWith("i:") || to.StartsWith("t:")) target.GetComponent<UIInputHandler>().m_onLeftDown?.Invoke(target.GetComponent<UIInputHandler>());
    else target.GetComponent<UIDragHandler>().m_onReleasedOn?.Invoke(target.GetComponent<UIDragHandler>());
}

string Look(InventoryElement e)
{
    var text = new StringBuilder(e.m_icon.enabled && e.m_icon.sprite != null ? e.m_icon.sprite.name : "vazio");
    if (e.m_equiped.enabled) text.Append(" [equipado]");
    if (e.m_queued != null && e.m_queued.color != Color.white) text.Append(" [na fila]");
    return text.ToString();
}

bool Active(string name) => world.Find(name) is { } t && t.gameObject.activeInHierarchy;

string Prefab(int hash) => hash == 0 ? "nada" : world.Db.GetItemPrefab(hash)?.name ?? hash.ToString();

void Show()
{
    var player = world.Player;
    Out.WriteLine("Inventário " + (InventoryGui.IsVisible() ? "aberto" : "fechado") + ", peso " + world.Gui.m_weight.text);
    foreach (var item in player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
    {
        var element = world.Gui.m_playerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y);
        Out.WriteLine("  " + item.m_gridPos + " " + item.m_shared.m_name + " q" + item.m_quality +
            (player.IsItemEquiped(item) ? " [equipado]" : "") + (element != null && InventoryGui.IsVisible() ? " tela: " + Look(element) : ""));
    }
    var openEye = (Sprite)typeof(CosmeticPanel).GetField("_eyeOpen", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    if (Active("VCM_CosmeticPanel"))
        for (int i = 0; i < 4; i++)
        {
            bool open = world.Find("VCM_Visibility_" + i).Find("Eye").GetComponent<Image>().sprite == openEye;
            Out.WriteLine("  Cosmético " + cosmeticNames[i] + ": " + Look(Cell("c:" + i)) + ", olho " + (open ? "aberto" : "fechado"));
        }
    if (Active("VCM_ArmorPanel"))
    {
        for (int i = 0; i < 6; i++) Out.WriteLine("  Equipamento " + armourNames[i] + ": " + Look(Cell("a:" + i)));
        Out.WriteLine("  Peso dos equipamentos: " + world.Find("VCM_ArmorPanel").Find("Weight").GetComponent<TMP_Text>().text);
    }
    if (world.Gui.IsContainerOpen())
    {
        Out.WriteLine("Aberto: " + world.Gui.m_containerName.text);
        foreach (var item in world.Gui.ContainerGrid.GetInventory().GetAllItems()) Out.WriteLine("  " + item.m_gridPos + " " + item.m_shared.m_name);
    }
    foreach (string column in new[] { "VCM_GraveCosmetics", "VCM_GraveArmor" })
        if (Active(column))
            Out.WriteLine("  Túmulo, " + world.Find(column).Find("Title").GetComponent<TMP_Text>().text + ": " +
                string.Join(", ", world.Find(column).GetComponentsInChildren<InventoryElement>().Select(Look)));
    string[] hint = world.HintRow();
    Out.WriteLine("Dica: " + (hint.Length > 0 ? string.Join(" ", hint) : "oculta"));
    var vis = player.GetComponent<VisEquipment>();
    var zdo = player.GetComponent<ZNetView>().GetZDO();
    Out.WriteLine("Visual: elmo " + Prefab(vis.m_helmetItem) + ", peitoral " + Prefab(vis.m_chestItem) + ", pernas " + Prefab(vis.m_legItem) +
        ", capa " + Prefab(vis.m_shoulderItem) + " variante " + vis.m_shoulderItemVariant +
        " qualidade " + zdo.GetInt(ZDOVars.s_shoulderItemQuality) + " (ZDO capa " + Prefab(zdo.GetInt(ZDOVars.s_shoulderItem)) + ")");
}
