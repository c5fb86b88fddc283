/*
 * Validates the local player's main grid and cosmetic storage, then writes snapshot files of the
 * raw cosmetic data and of serialized inventories into a folder per player ID under the config
 * path. Each file name carries the SHA-256 of its content, so identical content maps to one file
 * and is written only once. Before runs validation and then all backups, and returns false with a
 * message if any step throws. After backs up the cosmetic data again and only logs on failure. A
 * Harmony prefix on Player.Save takes the same backups without ever blocking the save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingCosmeticMod
{
    internal static class DataProtection
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Returns 64 lowercase hex characters: BitConverter yields pairs such as "AB-CD-…", and
        /// the dashes are stripped.
        /// </summary>
        private static string Digest(byte[] data)
        {
            using SHA256 sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Target is
        /// &lt;config&gt;/VCM_Backups/&lt;playerID&gt;/&lt;kind&gt;-&lt;digest&gt;.snapshot, so
        /// repeating a call with the same bytes does nothing once the existing file is verified.
        /// </summary>
        private static void Write(Player p, string kind, byte[] bytes)
        {
            // The folder is keyed by player ID, so ID 0 is refused rather than mixing snapshots of
            // different characters.
            if (p == null || p.GetPlayerID() == 0L) throw new InvalidOperationException("Personagem sem identificador válido.");
            string dir = Path.Combine(Paths.ConfigPath, "VCM_Backups", p.GetPlayerID().ToString());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, kind + "-" + Digest(bytes) + ".snapshot");
            if (File.Exists(path))
            {
                // The existing file is rehashed, so a snapshot whose content no longer matches its
                // name throws instead of being silently accepted.
                if (Digest(File.ReadAllBytes(path)) != Digest(bytes)) throw new IOException("Snapshot existente corrompido: " + path);
                return;
            }
            // A unique temp name plus FileMode.CreateNew keeps two writers from sharing one
            // partial file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the rename, so the final name
                    // never points at partial data.
                    stream.Flush(true);
                }
                // If the destination appeared meanwhile, File.Move throws; the exception
                // propagates and finally still removes the temp file.
                File.Move(temp, path);
                Plugin.LogInfo("PROTECTION", "Snapshot criado: " + path);
            }
            finally
            {
                // On failure remove only this private temp file.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        internal static void BackupRaw(Player p)
        {
            // No stored cosmetic data means no snapshot, not an error.
            if (p.m_customData.TryGetValue(CosmeticInventory.Key, out string raw)) Write(p, "cosmetics-v1", Utf8.GetBytes(raw));
        }

        internal static void BackupInventory(Player p, Inventory inv, string kind)
        {
            // The snapshot is exactly the bytes the inventory's own Save writes into the package.
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            Write(p, kind, pkg.GetArray());
        }

        /// <summary>
        /// Throws on the first broken rule and returns normally otherwise; callers treat any
        /// exception as a failed check.
        /// </summary>
        internal static void Validate(Player p)
        {
            Inventory main = p.GetInventory();
            CosmeticInventory cos = Plugin.Cosmetics.Inventory;
            // Only an 8×4 main grid and a Ready cosmetic storage are accepted.
            if (main == null || main.GetWidth() != 8 || main.GetHeight() != 4 || !cos.Ready) throw new InvalidOperationException("Grade ou armazenamento indisponível.");
            // One set spans both loops, so the same item object found in the main grid and in
            // cosmetic storage counts as a duplicate.
            HashSet<ItemDrop.ItemData> items = new HashSet<ItemDrop.ItemData>();
            HashSet<string> positions = new HashSet<string>();
            foreach (ItemDrop.ItemData item in main.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_stack <= 0 || !items.Add(item)) throw new InvalidOperationException("Item principal inválido ou repetido.");
                Vector2i pos = item.m_gridPos;
                bool visible = pos.x >= 0 && pos.x < main.GetWidth() && pos.y >= 0 && pos.y < main.GetHeight();
                // Items outside the 8×4 grid pass only when ArmorInventory reports a reserved
                // position.
                if (!visible && !ArmorInventory.IsReservedPosition(item)) throw new InvalidOperationException("Coordenada principal inválida.");
                // Keys look like "3:1", so two items at (3,1) collide, including two at the same
                // reserved off-grid position.
                if (!positions.Add(pos.x + ":" + pos.y)) throw new InvalidOperationException("Coordenada principal duplicada.");
            }
            HashSet<int> rows = new HashSet<int>();
            foreach (ItemDrop.ItemData item in cos.Storage.GetAllItems())
            {
                // Cosmetic storage is one column: x must be 0, each row y is used once, the item
                // must pass ValidItem for that row, and it must not be equipped.
                if (item == null || !items.Add(item) || item.m_gridPos.x != 0 || !rows.Add(item.m_gridPos.y) || !CosmeticInventory.ValidItem(item, item.m_gridPos.y) || item.m_equipped || p.IsItemEquiped(item)) throw new InvalidOperationException("Cosmético inválido ou compartilhado com equipamento funcional.");
            }
        }

        /// <summary>
        /// Validation runs first so nothing is backed up from an inconsistent state, then cosmetic
        /// data, main and grave; callers go on only when true is returned.
        /// </summary>
        internal static bool Before(Player p, Inventory grave, string operation, out string error)
        {
            error = "";
            try
            {
                Validate(p);
                BackupRaw(p);
                BackupInventory(p, p.GetInventory(), "main");
                if (grave != null) BackupInventory(p, grave, "grave");
                return true;
            }
            catch (Exception e)
            {
                error = "Operação bloqueada: integridade ou backup indisponível.";
                Plugin.Error("PROTECTION", operation, e);
                return false;
            }
        }

        /// <summary>
        /// Runs after a transfer has already happened, so a failure here is logged instead of being
        /// reported back.
        /// </summary>
        internal static void After(Player p, string operation)
        {
            try { BackupRaw(p); Plugin.LogInfo("PROTECTION", operation + " concluída."); }
            catch (Exception e) { Plugin.Error("PROTECTION", operation + ": backup posterior falhou; não repetir a transferência automaticamente.", e); }
        }

        [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
        private static class SaveAudit
        {
            // Runs only for the player that is both the tracked state owner and the local player.
            private static void Prefix(Player __instance)
            {
                if (__instance != Plugin.StateOwner || __instance != Player.m_localPlayer) return;
                try
                {
                    BackupRaw(__instance);
                    Inventory main = __instance.GetInventory();
                    if (main != null) foreach (ItemDrop.ItemData item in main.GetAllItems())
                        {
                            // The main inventory is saved only when some item sits in a reserved
                            // position, and break keeps it to one snapshot per save.
                            if (ArmorInventory.IsReservedPosition(item)) { BackupInventory(__instance, main, "main"); break; }
                        }
                }
                catch (Exception e) { Plugin.Error("PROTECTION", "Backup durante save falhou; save nativo não bloqueado.", e); }
            }
        }
    }
}
