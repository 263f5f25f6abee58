/*
 * Finds the game's manager objects on first use and caches them, and drives the mod's lifecycle
 * from MelonLoader callbacks. Core.Init loads the config and applies the Harmony patches, and
 * Shutdown undoes them. Tick runs at most every half second and keeps the save hook attached. Only
 * while a save is loaded outside the Menu scene does Tick sync State, then advance FixerUnlock,
 * then Courier. Returning to the Menu scene clears the per-game state of those three.
 */
using System;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Phone.Delivery;
using UnityEngine;

namespace SupplyRunLogic
{
    internal static class Game
    {
        private static LoadManager load;
        private static DeliveryManager deliveries;
        private static MoneyManager money;
        private static SaveManager save;

        internal static LoadManager Load
        {
            // FindObjectOfType searches the scene, so its result is cached. A null result is
            // searched for again on the next access.
            get { if (load == null) load = UnityEngine.Object.FindObjectOfType<LoadManager>(); return load; }
        }

        internal static DeliveryManager Deliveries
        {
            get { if (deliveries == null) deliveries = UnityEngine.Object.FindObjectOfType<DeliveryManager>(); return deliveries; }
        }

        internal static MoneyManager Money
        {
            get { if (money == null) money = UnityEngine.Object.FindObjectOfType<MoneyManager>(); return money; }
        }

        internal static SaveManager Save
        {
            get { if (save == null) save = UnityEngine.Object.FindObjectOfType<SaveManager>(); return save; }
        }

        internal static DeliveryApp App
        {
            // InstanceExists is checked before Instance is read. Any exception is reported as no
            // app.
            get { try { return PlayerSingleton<DeliveryApp>.InstanceExists ? PlayerSingleton<DeliveryApp>.Instance : null; } catch { return null; } }
        }

        /// <summary>
        /// Any exception while querying the network state counts as not being the host.
        /// </summary>
        internal static bool IsHost { get { try { return InstanceFinder.IsServer; } catch { return false; } } }

        internal static bool InGame
        {
            // A game counts as running only when the LoadManager reports it loaded and the current
            // scene is not "Menu". Any exception yields false.
            get { try { LoadManager m = Load; return m != null && m.IsGameLoaded && Core.Scene != "Menu"; } catch { return false; } }
        }
    }

    internal static class Core
    {
        internal static MelonLoader.MelonLogger.Instance Log;
        internal static string Scene = "";

        private static HarmonyLib.Harmony harmony;
        private static float nextTick;

        internal static void Init(MelonLoader.MelonLogger.Instance log, string scene)
        {
            Log = log;
            Scene = scene ?? "";
            Config.Init();
            // A fresh GUID suffix gives every Init its own Harmony id, so UnpatchSelf in Shutdown
            // removes only the patches made here.
            harmony = new HarmonyLib.Harmony("obbetia.supplyrun." + Guid.NewGuid().ToString("N"));
            Patches.Apply(harmony);
            Log.Msg("Supply Run courier ready.");
        }

        internal static void Shutdown()
        {
            // Each teardown step has its own try, so one failure is logged and the remaining steps
            // still run.
            try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception ex) { if (Log != null) Log.Warning("unpatch: " + ex.Message); }
            State.DetachSaveHook();
            try { FixerUnlock.Teardown(); } catch (Exception ex) { if (Log != null) Log.Warning("fixer teardown: " + ex.Message); }
            try { Courier.Teardown(); } catch (Exception ex) { if (Log != null) Log.Warning("courier teardown: " + ex.Message); }
        }

        internal static void OnScene(string scene)
        {
            Scene = scene ?? "";
            if (Scene == "Menu")
            {
                // Per-game state is dropped on reaching the menu. State.Reset also clears the
                // loaded path, so the next save that is opened gets loaded fresh by Sync.
                Courier.Forget();
                FixerUnlock.Forget();
                State.Reset();
            }
        }

        internal static void Tick()
        {
            // unscaledTime ignores the time scale, so ticking continues while the game is paused.
            // nextTick starts at 0, so the first call runs; a run at 10.2 s then blocks calls
            // until 10.7 s.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            // The hook is re-checked every tick before the in-game test, so it is attached as soon
            // as a SaveManager exists.
            State.AttachSaveHook();
            if (!Game.InGame) return;

            // Sync runs first so that FixerUnlock and Courier act on the state of the save that is
            // currently loaded.
            State.Sync();
            FixerUnlock.Tick();
            Courier.Tick();
        }
    }
}
