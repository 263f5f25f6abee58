/*
 * Tests the rules the courier jobs rely on, directly where possible. The rules cover merging rack
 * rows, stacking into the van, re-checking stock at order time, the status label, parsing the
 * ShopNames setting and deriving the state key. Racks are built from plain StorageEntity slots via
 * Rack. Tests that need preferences or the mod running use a Session and restore any settings in
 * finally.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace SupplyRunLogic.Tests
{
    // The rules the jobs rest on, where a fault would hide.
    public class RuleTests
    {
        private static StorageEntity Rack(params ItemInstance[] items)
        {
            // Builds one slot per argument in order. A null argument leaves that slot empty.
            var storage = new GameObject("rack").AddComponent<StorageEntity>();
            foreach (var item in items)
            {
                var slot = new ItemSlot();
                slot.SetStoredItem(item, false);
                storage.ItemSlots.Add(slot);
            }
            return storage;
        }

        [Fact]
        public void RowsMergeByKeyAndStayApartByQualityWhileCashStaysHome()
        {
            var cash = StandIn.StandInScene.DefineItem("cash", "Cash", 1000);
            var rows = Courier.ScanRows(new List<StorageEntity> {
                Rack(new ItemInstance(Session.Flour, 3), new QualityItemInstance(Session.Tea, 1, EQuality.Premium)),
                Rack(new ItemInstance(Session.Flour, 4), new QualityItemInstance(Session.Tea, 2, EQuality.Poor), new CashInstance(cash, 50)) });
            // Flour merges across the two racks, 3 + 4 = 7. Tea stays split by quality. The cash
            // stack is never listed.
            Assert.Equal(new[] { "Flour:7", "Tea [Premium]:1", "Tea [Poor]:2" }, rows.ConvertAll(r => r.Name + ":" + r.Available));
        }

        [Fact]
        public void StoreTopsUpMatchingStacksBeforeStartingNewOnes()
        {
            var van = Rack(null, new QualityItemInstance(Session.Tea, 1, EQuality.Poor), new QualityItemInstance(Session.Tea, 1, EQuality.Premium));
            var tea = new QualityItemInstance(Session.Tea, 1, EQuality.Premium);
            // The first call stores both units in the matching Premium stack, which goes from 1 to
            // 3. The empty slot and the Poor stack are left untouched.
            Assert.Equal(2, Courier.Store(van, tea, 2));
            Assert.Null(van.ItemSlots[0].ItemInstance);
            Assert.Equal(new[] { 1, 3 }, new[] { van.ItemSlots[1].Quantity, van.ItemSlots[2].Quantity });
            // The second call stores 5 of 6: 1 tops up the Premium stack first, then 4 start a new
            // Premium stack in the empty slot.
            Assert.Equal(5, Courier.Store(van, tea, 6));
            Assert.Equal(4, van.ItemSlots[0].Quantity);
            Assert.Equal(EQuality.Premium, ((QualityItemInstance)van.ItemSlots[0].ItemInstance).Quality);
        }

        [Fact]
        public void AnOrderStopsWhenTheRackShrankAfterOpening()
        {
            using var g = Session.Bought();
            var rack = g.AddBarn();
            var panel = g.Open("barn");
            Session.ToShed(panel);
            var flour = Session.Entry(panel, "Flour");
            flour.SetQuantity(6, true);
            // The rack drops from 7 to 2 after 6 were chosen. Pressing Order re-reads the rack,
            // cuts the selection to 2 and updates the label, then stops without booking a delivery
            // or a run.
            rack.StorageEntity.ItemSlots[0].ChangeQuantity(-5, false);
            panel.OrderButton.onClick.Invoke();
            Assert.Equal(2, flour.SelectedQuantity);
            Assert.Equal("2 ready", flour.ItemPriceLabel.text);
            Assert.Empty(g.Scene.Deliveries.Deliveries);
            Assert.Empty(State.Data.Runs);
        }

        [Fact]
        public void TheRunLabelLeavesTheMoreLineToTheGame()
        {
            using var g = new Session();
            var json = new ItemInstance(Session.Flour, 1).GetItemData().GetJson(false);
            var run = new CourierRun { SourceName = "Barn" };
            var pairs = new StringIntPair[4];
            for (int i = 0; i < 4; i++)
            {
                run.Lines.Add(new ManifestLine { ItemJson = json, ItemId = "flour", Name = "Flour " + i, Quantity = i + 1 });
                pairs[i] = new StringIntPair { String = "flour", Int = i + 1 };
            }
            g.Scene.App.CreateStatusDisplay(new DeliveryInstance { DeliveryID = "d", StoreName = "Supplies", Items = new Il2CppReferenceArray<StringIntPair>(pairs) });
            var display = g.Scene.App.statusDisplays[0];
            // Of four lines, only two are named. The last row shows "+2 more", with the count
            // taken from the delivery's remaining items, and the shop label names the run's
            // source.
            Courier.ApplyRunLabel(display, run, true);
            var rows = display.GetComponentsInChildren<Il2CppScheduleOne.UI.Items.ItemEntryUI>(true);
            Assert.Equal(new[] { "1x Flour 0", "2x Flour 1", "+2 more" }, System.Array.ConvertAll(rows, r => r.NameLabel.text));
            Assert.Equal("Courier: Barn", display.ShopLabel.text);
        }

        [Fact]
        public void ShopNamesAndPricesAreReadAsDocumented()
        {
            using var g = new Session();
            var settings = MelonPreferences.GetCategory("SupplyRun");
            try
            {
                // Covers several parsing rules at once. A later key overrides an earlier one
                // regardless of case, so BARN beats barn. The second argument is also tried as a
                // key. An empty value gives no custom name. Entries with an empty key or no '=' do
                // not disturb the others.
                settings.GetEntry<string>("ShopNames").Value = "barn=The=Farm;=Nobody;shed=;BARN=Late Farm;Stash House=Hideout;nokey";
                Assert.Equal("Late Farm", Config.CustomShopName("barn", null));
                Assert.Equal("Hideout", Config.CustomShopName("bungalow", "stash house"));
                Assert.Null(Config.CustomShopName("shed", "Shed"));
                settings.GetEntry<string>("ShopNames").Value = "barn=The=Farm";
                // Only the first '=' splits, so the value keeps any later ones.
                Assert.Equal("The=Farm", Config.CustomShopName("Barn", null));

                settings.GetEntry<int>("DeliveryFee").Value = -5;
                settings.GetEntry<int>("UnlockPrice").Value = -1;
                // Negative fee and price settings are read as 0.
                Assert.Equal(0, Config.DeliveryFee);
                Assert.Equal(0, Config.UnlockPrice);
            }
            finally
            {
                settings.GetEntry<string>("ShopNames").Value = "";
                settings.GetEntry<int>("DeliveryFee").Value = 200;
                settings.GetEntry<int>("UnlockPrice").Value = 5000;
            }
        }

        [Theory]
        [InlineData(@"C:\Games\Saves\Slot_3\", "Saves_Slot_3")]
        [InlineData("Solo", "Solo")]
        public void TheStateKeyIsTheSaveFoldersLastTwoParts(string folder, string key)
        {
            using var g = new Session();
            // Loading the menu first clears the key, so the next load of the main scene derives it
            // afresh from LoadedGameFolderPath. That happens once a frame has passed.
            g.Mod.OnSceneWasLoaded(0, "Menu");
            g.Scene.Load.LoadedGameFolderPath = folder;
            g.Mod.OnSceneWasLoaded(1, "Main");
            g.Frames(1);
            Assert.Equal(key, State.CurrentKey);
        }
    }
}
