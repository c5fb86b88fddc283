/*
 * Start class loaded by BepInEx. Awake binds the key-hint settings and applies every Harmony patch
 * of this assembly; IsOperational is set only when that succeeds. Update follows the local player:
 * when it changes, the cosmetic state, pending actions and armour session are reset and the new
 * player's cosmetic store is loaded. It then reconciles reserved armour and runs a requested visual
 * refresh. Logging helpers prefix each line with its category.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace VikingCosmeticMod
{
    [BepInPlugin(Guid, "VikingCosmeticMod", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.obvatec.vikingcosmeticmod";
        private static ManualLogSource _log;
        private static bool _refreshRequested;
        private Harmony _harmony;

        internal static bool IsOperational { get; private set; }
        internal static Player StateOwner { get; private set; }
        internal static readonly CosmeticState Cosmetics = new CosmeticState();
        /// <summary>
        /// The state belongs to the current local player and its store loaded cleanly.
        /// </summary>
        internal static bool CosmeticsReady => IsOperational && StateOwner != null &&
            ReferenceEquals(StateOwner, Player.m_localPlayer) && Cosmetics.Inventory.Ready;

        private void Awake()
        {
            _log = Logger;
            try
            {
                CosmeticKeyHints.Initialize(Config);
                _harmony = new Harmony(Guid);
                _harmony.PatchAll(typeof(Plugin).Assembly);
                IsOperational = true;
                LogInfo("START", "VikingCosmeticMod ativo.");
            }
            catch (Exception ex)
            {
                Error("START", "Falha ao iniciar; alterações desfeitas.", ex);
                _harmony?.UnpatchAll(Guid);
            }
        }

        private void Update()
        {
            if (!IsOperational) return;
            Player player = Player.m_localPlayer;
            if (!ReferenceEquals(player, StateOwner))
            {
                CosmeticEquipAction.Cancel();
                Cosmetics.Clear();
                ArmorInventory.ResetSession();
                StateOwner = player;
                if (player != null && Cosmetics.Inventory.Load(player)) Cosmetics.SyncHashes();
                RequestRefresh();
            }
            if (player == null) return;
            ArmorInventory.Tick(player);
            if (!_refreshRequested) return;
            try { if (VisualRefresh.Refresh()) _refreshRequested = false; }
            catch (Exception ex) { _refreshRequested = false; Report("Visual refresh: " + ex); }
        }

        private void OnDestroy()
        {
            IsOperational = false;
            CosmeticEquipAction.Cancel();
            CosmeticPanel.Destroy();
            CosmeticKeyHints.Destroy();
            Cosmetics.Clear();
            StateOwner = null;
            _harmony?.UnpatchAll(Guid);
        }

        /// <summary>
        /// Asks the next Update to reapply the local player's equipment look.
        /// </summary>
        internal static void RequestRefresh() { _refreshRequested = true; }

        internal static void Report(string message) => _log?.LogError(message);
        internal static void Warning(string category, string message) => _log?.LogWarning("[" + category + "] " + message);
        internal static void LogInfo(string category, string message) => _log?.LogInfo("[" + category + "] " + message);
        internal static void Error(string category, string message, Exception ex) => _log?.LogError("[" + category + "] " + message + " " + ex);
    }
}
