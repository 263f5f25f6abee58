/*
 * Runs the mod end to end, one test per job, through the Session harness. Each test builds a fresh
 * Session with using, so it is torn down even when an assert fails. It then changes the scene
 * through g.Scene, racks, preferences or deliveries, and advances g.Frames wherever the mod only
 * reacts on a later frame. Finally it asserts on UI text, balances, rack slots, State and the log.
 * MelonPreferences, State, Patches and InstanceFinder are static and shared by every test, so any
 * test that changes them puts them back before it ends.
 */
using System.IO;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SupplyRunLogic.Tests
{
    // One test a job, each from the start (the MelonMod) through the game's surface.
    public class JobTests
    {
        [Fact]
        public void StartMenuResetAndQuit()
        {
            using var g = new Session();
            Assert.Contains("[Supply Run] Supply Run courier ready.", g.Log);
            // Startup logs the loaded state for the current save key. The key must end in
            // "_SaveGame_1", and a fresh start reads "from none", not locked, with no runs.
            Assert.Matches(@"Courier: state for '\w+_SaveGame_1' \(from none\): unlocked=False, runs in progress=0\.", g.Log);
            Assert.True(Patches.Healthy);

            // Loading the menu scene clears the current key, so nothing is kept or saved against
            // the slot that was just left.
            g.Mod.OnSceneWasLoaded(0, "Menu");
            Assert.Null(State.CurrentKey);

            // After deinitialising, no postfix may remain on DeliveryShop.CanOrder. GetPatchInfo
            // gives null for a method that was never patched, so both a null result and an empty
            // postfix list count as unpatched.
            g.Mod.OnDeinitializeMelon();
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(DeliveryShop), nameof(DeliveryShop.CanOrder)));
            Assert.True(patches == null || patches.Postfixes.Count == 0);
        }

        [Fact]
        public void SettingsShowInTheDeliveriesApp()
        {
            using var g = new Session();
            var settings = MelonPreferences.GetCategory("SupplyRun");
            try
            {
                // With the Fixer unlock turned off, a plain Session, which has not bought the
                // courier, still shows cards. The rack has to carry the custom CourierRackName for
                // it to count.
                settings.GetEntry<bool>("RequireFixerUnlock").Value = false;
                settings.GetEntry<string>("CourierRackName").Value = "Outbox";
                settings.GetEntry<string>("ServiceName").Value = "Runner";
                settings.GetEntry<string>("ShopNames").Value = "barn=The Farm";
                settings.GetEntry<int>("DeliveryFee").Value = 300;
                var rack = g.AddBarn("Outbox");
                // The "barn=The Farm" entry in ShopNames replaces the card title.
                Assert.Equal("The Farm", g.Card("barn").Find("Title").GetComponent<Text>().text);
                // "11 items ready" is the rack's total stock: the default barn rack holds 7 Flour
                // and 4 Tea, and 7 + 4 = 11.
                Assert.Equal("Runner pick-up, 11 items ready", g.Card("barn").Find("Description").GetComponent<Text>().text);
                var panel = g.Open("barn");
                Assert.Equal("$300", panel.DeliveryFeeLabel.text);
                panel.BackButton.onClick.Invoke();

                // Renaming the rack so it no longer matches CourierRackName removes the card on
                // the next frame. Turning RequireCourierRack off brings the card back, so the card
                // list is re-checked every frame.
                rack.ManagementName = "Shelf";
                g.Frames(1);
                Assert.Null(g.Card("barn"));
                settings.GetEntry<bool>("RequireCourierRack").Value = false;
                g.Frames(1);
                Assert.NotNull(g.Card("barn"));
            }
            finally
            {
                // Restores every preference this test changed to the value the other tests expect.
                // This runs in finally so that a failed assert cannot leak settings into later
                // tests.
                settings.GetEntry<bool>("RequireFixerUnlock").Value = true;
                settings.GetEntry<bool>("RequireCourierRack").Value = true;
                settings.GetEntry<string>("CourierRackName").Value = "Courier";
                settings.GetEntry<string>("ServiceName").Value = "Courier";
                settings.GetEntry<string>("ShopNames").Value = "";
                settings.GetEntry<int>("DeliveryFee").Value = 200;
            }
        }

        [Fact]
        public void TheFixerSellsTheCourierForCash()
        {
            using var g = new Session();
            g.AddBarn();
            // 4999 is one below the 5000 unlock price, so choosing the Fixer must take no cash and
            // unlock nothing.
            g.Scene.Money.cashBalance = 4999;
            g.Frames(1);
            g.ChooseFixer();
            g.Frames(1);
            Assert.Equal(4999, g.Scene.Money.cashBalance);
            Assert.Null(g.Card("barn"));

            // Exactly 5000 is enough. It is all taken, leaving 0, the card appears, and afterwards
            // every Fixer choice is disabled so the courier cannot be bought twice.
            g.Scene.Money.cashBalance = 5000;
            g.ChooseFixer();
            g.Frames(1);
            Assert.Equal(0, g.Scene.Money.cashBalance);
            Assert.NotNull(g.Card("barn"));
            Assert.DoesNotContain(g.Scene.Fixer.DialogueController.Choices, c => c.Enabled);
        }

        [Fact]
        public void CardsFollowTheCourierRacks()
        {
            using var g = Session.Bought();
            g.Frames(1);
            // With the courier bought but no courier rack present, a "Hint" card stands in for
            // shop cards.
            Assert.NotNull(g.Card("Hint"));

            var rack = g.AddBarn();
            // A new rack shows its card straight away, without a frame. Only the barn has a rack,
            // so no shed card appears, and the hint goes.
            Assert.NotNull(g.Card("barn"));
            Assert.Null(g.Card("shed"));
            Assert.Null(g.Card("Hint"));

            // Destruction is only noticed on the next frame, which is why g.Frames(1) comes before
            // the check.
            Object.Destroy(rack.gameObject);
            g.Frames(1);
            Assert.Null(g.Card("barn"));
        }

        [Fact]
        public void OpeningListsTheRack()
        {
            using var g = Session.Bought();
            g.AddBarn();
            var panel = g.Open("barn");
            // Two rows, one for Flour and one for Premium Tea. Quality appears in the label only
            // for items that have it.
            Assert.Equal(2, panel.listingEntries.Count);
            Assert.Equal("7 ready", Session.Entry(panel, "Flour").ItemPriceLabel.text);
            var tea = Session.Entry(panel, "Tea");
            Assert.Equal("Premium, 4 ready", tea.ItemPriceLabel.text);
            // Asking for 9 Tea is clamped to the 4 in stock.
            tea.SetQuantity(9, true);
            Assert.Equal(4, tea.SelectedQuantity);
        }

        [Fact]
        public void TheOrderButtonSaysWhyNot()
        {
            using var g = Session.Bought();
            var rack = g.AddBarn();
            var panel = g.Open("barn");
            var flour = Session.Entry(panel, "Flour");
            // Changing the quantity re-evaluates the order button note, so each reason below is
            // re-triggered with SetQuantity. Every blocking condition is undone before the next
            // one is set, so each note is checked alone.
            flour.SetQuantity(1, true);
            Assert.Equal("Select a destination", panel.OrderButtonNote.text);
            Session.ToShed(panel);
            Assert.True(panel.OrderButton.interactable);

            rack.StorageEntity.IsOpened = true;
            flour.SetQuantity(1, true);
            Assert.Equal("Someone is using the rack", panel.OrderButtonNote.text);
            Assert.False(panel.OrderButton.interactable);
            rack.StorageEntity.IsOpened = false;

            InstanceFinder.IsServer = false;
            flour.SetQuantity(1, true);
            Assert.Equal("Only the host can book the courier", panel.OrderButtonNote.text);
            InstanceFinder.IsServer = true;

            // Two deliveries already in progress occupy the vans. A frame passes so the mod sees
            // them before the note is refreshed.
            g.Scene.Deliveries.Deliveries.Add(new Il2CppScheduleOne.Delivery.DeliveryInstance { DeliveryID = "a", StoreName = "Supplies" });
            g.Scene.Deliveries.Deliveries.Add(new Il2CppScheduleOne.Delivery.DeliveryInstance { DeliveryID = "b", StoreName = "Wholesale" });
            g.Frames(1);
            flour.SetQuantity(1, true);
            Assert.Equal("All delivery vans are out", panel.OrderButtonNote.text);

            // After the rack is emptied, the panel is closed and reopened, so it reads the rack as
            // it now is.
            foreach (var slot in rack.StorageEntity.ItemSlots) slot.SetStoredItem(null, false);
            panel.BackButton.onClick.Invoke();
            panel = g.Open("barn");
            Assert.Equal("The \"Courier\" rack here is empty", panel.OrderButtonNote.text);
        }

        [Fact]
        public void AnOrderCostsTheFeeAndLeavesTheRack()
        {
            using var g = Session.Bought();
            var rack = g.AddBarn();
            g.Scene.Money.onlineBalance = 1000;
            g.Order("Flour", 3);
            // The 200 delivery fee comes off the online balance: 1000 - 200 = 800. The rack's
            // Flour drops from 7 to 4, since 7 - 3 = 4.
            Assert.Equal(800, g.Scene.Money.onlineBalance);
            Assert.Equal(4, rack.StorageEntity.ItemSlots[0].Quantity);
            var run = Assert.Single(State.Data.Runs).Value;
            Assert.Equal(3, Assert.Single(run.Lines).Quantity);
            Assert.Single(g.Scene.Deliveries.Deliveries);
        }

        [Fact]
        public void TheVanArrivesWithTheSameItems()
        {
            using var g = Session.Bought();
            var rack = g.AddBarn();
            g.Order("Tea", 3);
            var delivery = Assert.Single(g.Scene.Deliveries.Deliveries);
            var van = Il2CppScheduleOne.UI.Shop.ShopInterface.AllShops.Find(s => s.ShopName == delivery.StoreName).DeliveryVehicle.Vehicle.Storage;
            // Room for two more Premium Tea on the stack already there, and none elsewhere.
            van.ItemSlots[0].SetStoredItem(new QualityItemInstance(Session.Tea, 2, EQuality.Premium), false);
            for (int i = 1; i < van.ItemSlots.Count; i++) van.ItemSlots[i].SetStoredItem(new ItemInstance(Session.Flour, 10), false);

            // Loading the van stores what fits and puts the rest back. Of 3 Tea, 2 top up the
            // Premium stack to 4. The remaining 1 goes back to the rack, which ends at 4 - 3 + 1 =
            // 2 Tea, while Flour stays at 7. The overflow is also logged.
            delivery.AddItemsToDeliveryVehicle();
            Assert.Equal(4, van.ItemSlots[0].Quantity);
            Assert.Equal(EQuality.Premium, ((QualityItemInstance)van.ItemSlots[0].ItemInstance).Quality);
            Assert.Equal(new[] { 7, 2 }, new[] { rack.StorageEntity.ItemSlots[0].Quantity, rack.StorageEntity.ItemSlots[1].Quantity });
            Assert.Contains("1x Tea [Premium] did not fit in the van", g.Log);
        }

        [Fact]
        public void TheStatusBoardNamesThePickUpPoint()
        {
            using var g = Session.Bought();
            g.AddBarn();
            g.Order("Flour", 1);
            var display = Assert.Single(g.Scene.App.statusDisplays);
            Assert.Equal("Courier: Barn", display.ShopLabel.text);
            // The game writing its own shop name is undone on the next frame, so the label keeps
            // naming the courier's pick-up point.
            display.ShopLabel.text = "Wholesale";
            g.Frames(1);
            Assert.Equal("Courier: Barn", display.ShopLabel.text);
        }

        [Fact]
        public void CourierStateIsSavedAndLoaded()
        {
            using var g = Session.Bought();
            // Completing a save writes the state into the save folder and also into
            // UserData/SupplyRun under the slot key. The key is the save folder's parent name
            // followed by "_SaveGame_1".
            g.Scene.Save.onSaveComplete.Invoke();
            string key = Path.GetFileName(Path.GetDirectoryName(g.Folder)) + "_SaveGame_1";
            Assert.True(File.Exists(Path.Combine(g.Folder, "SupplyRun.json")));
            Assert.True(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "UserData", "SupplyRun", key + ".json")));

            g.Reload("Org");
            Assert.Contains("state for '" + key + "' (from save folder): unlocked=True", g.Log);

            // Without the copy in the save folder, loading falls back to the UserData copy.
            File.Delete(Path.Combine(g.Folder, "SupplyRun.json"));
            g.Reload("Org");
            Assert.Contains("(from UserData): unlocked=True", g.Log);

            // Reloading as "Another" is reported as a different game in the same slot, and its
            // unlock is not carried over.
            g.Reload("Another");
            Assert.Contains("a different game now uses save slot '" + key + "'", g.Log);
            Assert.False(State.Data.Unlocked);
        }

        [Fact]
        public void FinishedRunsAreDropped()
        {
            using var g = Session.Bought();
            g.AddBarn();
            g.Order("Flour", 1);
            Assert.Single(State.Data.Runs);
            // Once its delivery is gone, the run is dropped on a later frame; twelve frames are
            // enough here.
            g.Scene.Deliveries.Deliveries.Clear();
            g.Frames(12);
            Assert.Empty(State.Data.Runs);
        }
    }
}
