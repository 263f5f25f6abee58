using System;
using HarmonyLib;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace SupplyRunLogic
{
    // The game methods the courier hooks into. Each patch is applied in its own try, so one that
    // fails is logged and the rest still go on.
    internal static class Patches
    {
        private const int Wanted = 5;
        private static int applied;

        /// <summary>
        /// True only when every patch is in place, so a half-patched game never books a courier run.
        /// </summary>
        internal static bool Healthy => applied == Wanted;

        internal static void Apply(Harmony harmony)
        {
            applied = 0;
            Patch(harmony, typeof(DeliveryShop), nameof(DeliveryShop.CanOrder), null, nameof(CanOrderPostfix));
            Patch(harmony, typeof(MoneyManager), nameof(MoneyManager.CreateOnlineTransaction), nameof(TransactionPrefix), null);
            Patch(harmony, typeof(DeliveryManager), nameof(DeliveryManager.SendDelivery), nameof(SendDeliveryPrefix), null);
            Patch(harmony, typeof(DeliveryInstance), nameof(DeliveryInstance.AddItemsToDeliveryVehicle), nameof(LoadVanPrefix), null);
            Patch(harmony, typeof(DeliveryStatusDisplay), nameof(DeliveryStatusDisplay.AssignDelivery), null, nameof(AssignDeliveryPostfix));
        }

        private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null) throw new MissingMethodException(type.Name, method);
                harmony.Patch(original,
                    prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                applied++;
            }
            catch (Exception ex) { Core.Log.Warning("Courier: could not patch " + type.Name + "." + method + ": " + ex.Message); }
        }

        // On a courier panel the courier's own reason wins. Otherwise a cart with items may order
        // although it costs nothing: the game refuses a cart whose cost is 0 with an empty reason,
        // and its other reasons (destination, loading dock) stand.
        private static void CanOrderPostfix(DeliveryShop __instance, ref bool __result, ref string reason)
        {
            try
            {
                var s = Courier.ByPanel(__instance);
                if (s == null) return;
                var block = Courier.BlockReason(s);
                if (block != null) { __result = false; reason = block; }
                else if (!__result && string.IsNullOrEmpty(reason) && Courier.CartHasItems(s)) __result = true;
            }
            catch (Exception ex) { Core.Log.Warning("Courier: order check failed: " + ex.Message); }
        }

        // While a courier order is submitted, the bank is charged the flat fee once; the cargo is free.
        private static void TransactionPrefix(ref string __0, ref float __1, ref int __2)
        {
            var s = Courier.Submitting;
            if (s == null) return;
            __0 = Config.ServiceName + " run from " + s.Title;
            __1 = -Config.DeliveryFee;
            __2 = 1;
        }

        // Runs before the game lists the delivery and gives it a status display.
        private static void SendDeliveryPrefix(DeliveryInstance __0)
        {
            try { Courier.OnDeliveryCreated(__0); }
            catch (Exception ex) { Core.Log.Warning("Courier: delivery not recorded: " + ex.Message); }
        }

        // A courier run loads its own items, once; returning false skips the game's loading.
        private static bool LoadVanPrefix(DeliveryInstance __instance)
        {
            try
            {
                CourierRun run;
                if (!Courier.TryGetRun(__instance.DeliveryID, out run)) return true;
                if (run.Loaded) return false;
                return !Courier.LoadVan(__instance, run);
            }
            catch (Exception ex) { Core.Log.Warning("Courier: van loading failed: " + ex.Message); return true; }
        }

        private static void AssignDeliveryPostfix(DeliveryStatusDisplay __instance, DeliveryInstance __0)
        {
            try
            {
                CourierRun run;
                if (__0 != null && Courier.TryGetRun(__0.DeliveryID, out run)) Courier.ApplyRunLabel(__instance, run, true);
            }
            catch (Exception ex) { Core.Log.Warning("Courier: status label failed: " + ex.Message); }
        }
    }
}
