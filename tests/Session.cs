using System;
using System.IO;
using System.Reflection;
using Il2CppFishNet;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

// The mod's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupplyRunLogic.Tests
{
    // A game loaded on the stand-in scene with the mod started as MelonLoader starts it. Everything
    // is done as a player does it: frames, clicks, quantities, dropdowns and the Fixer's dialogue.
    internal sealed class Session : IDisposable
    {
        internal static readonly StorableItemDefinition Flour = StandInScene.DefineItem("flour", "Flour", 10);
        internal static readonly StorableItemDefinition Tea = StandInScene.DefineItem("tea", "Tea", 4);
        private static readonly DateTime Created = new DateTime(2026, 3, 4, 5, 6, 7);

        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        internal readonly string Folder;
        internal readonly MelonMod Mod;
        internal StandInScene Scene;

        internal Session()
        {
            Console.SetOut(log);
            Folder = Path.Combine(Directory.GetCurrentDirectory(), "Saves", Guid.NewGuid().ToString("N"), "SaveGame_1");
            Directory.CreateDirectory(Folder);
            Scene = StandInScene.Open(Folder, "Org", Created);
            var info = Assembly.Load("SupplyRun").GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.OnInitializeMelon();
            Mod.OnSceneWasLoaded(1, "Main");
            Frames(1);
        }

        // Back to the menu, then the same save folder loaded again.
        internal void Reload(string organisation)
        {
            Mod.OnSceneWasLoaded(0, "Menu");
            Scene.Unload();
            Scene = StandInScene.Open(Folder, organisation, Created);
            Mod.OnSceneWasLoaded(1, "Main");
            Frames(1);
        }

        // A session whose courier was bought from the Fixer.
        internal static Session Bought()
        {
            var g = new Session();
            g.Scene.Money.cashBalance = Config.UnlockPrice;
            g.ChooseFixer();
            return g;
        }

        internal string Log => log.ToString();

        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += 1f;
                Time.unscaledTime += 1f;
                Mod.OnUpdate();
            }
        }

        internal void ChooseFixer()
        {
            var choice = Scene.Fixer.DialogueController.Choices.Find(c => c.Enabled);
            Assert.NotNull(choice);
            choice.onChoosen.Invoke();
        }

        // Barn has a rack named "Courier" with 7 Flour and 4 Premium Tea; Shed is a destination.
        internal PlaceableStorageEntity AddBarn(string rackName = "Courier")
        {
            var rack = StandInScene.AddRack(Scene.AddProperty("barn", "Barn"), rackName, 4);
            rack.StorageEntity.ItemSlots[0].SetStoredItem(new ItemInstance(Flour, 7), false);
            rack.StorageEntity.ItemSlots[1].SetStoredItem(new QualityItemInstance(Tea, 4, EQuality.Premium), false);
            Scene.AddProperty("shed", "Shed");
            Frames(1);
            return rack;
        }

        internal Transform Card(string code) => Scene.App._listingPanel.transform.Find("SupplyRun " + code + " Button");

        internal DeliveryShop Open(string code)
        {
            Card(code).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            return Scene.App.deliveryShops.Find(s => s.IsOpen);
        }

        internal static ListingEntry Entry(DeliveryShop panel, string item) => panel.listingEntries.Find(e => e.ItemNameLabel.text == item);

        // Picks Shed's first loading dock as the destination.
        internal static void ToShed(DeliveryShop panel)
        {
            panel.DestinationDropdown.onValueChanged.Invoke(1);
            panel.LoadingDockDropdown.onValueChanged.Invoke(0);
        }

        // Ships quantity of item from Barn to Shed.
        internal void Order(string item, int quantity)
        {
            var panel = Open("barn");
            ToShed(panel);
            Entry(panel, item).SetQuantity(quantity, true);
            panel.OrderButton.onClick.Invoke();
        }

        public void Dispose()
        {
            Mod.OnDeinitializeMelon();
            Mod.OnSceneWasLoaded(0, "Menu");
            Scene.Unload();
            InstanceFinder.IsServer = true;
            Console.SetOut(console);
        }
    }
}
