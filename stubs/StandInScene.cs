// Stand-in for a loaded game's scene: the managers, the phone's Deliveries app with two of the game's
// own delivery shops (one card shown, one hidden), each with its shop interface and van, and the
// Fixer. Properties, racks and items are input: whoever uses the scene adds them. Unload destroys it all.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Property = Il2CppScheduleOne.Property.Property;

namespace StandIn
{
    public sealed class StandInScene
    {
        private readonly List<GameObject> roots = new List<GameObject>();

        public LoadManager Load;
        public SaveManager Save;
        public DeliveryManager Deliveries;
        public MoneyManager Money;
        public DeliveryApp App;
        public Fixer Fixer;

        // A game loaded from saveFolder, whose save was created by the organisation at that time.
        public static StandInScene Open(string saveFolder, string organisation, DateTime created)
        {
            var scene = new StandInScene();
            scene.Load = scene.Root("LoadManager").AddComponent<LoadManager>();
            scene.Load.IsGameLoaded = true;
            scene.Load.LoadedGameFolderPath = saveFolder;
            scene.Load.GameLoadedAt = Time.time;
            scene.Load.ActiveSaveInfo = new SaveInfo { OrganisationName = organisation, DateCreated = new Il2CppSystem.DateTime(created) };
            scene.Save = scene.Root("SaveManager").AddComponent<SaveManager>();
            scene.Deliveries = scene.Root("DeliveryManager").AddComponent<DeliveryManager>();
            scene.Money = scene.Root("MoneyManager").AddComponent<MoneyManager>();
            var fixer = scene.Root("Fixer");
            scene.Fixer = fixer.AddComponent<Fixer>();
            scene.Fixer.DialogueController = fixer.AddComponent<DialogueController>();
            scene.BuildApp();
            return scene;
        }

        public void Unload()
        {
            foreach (var root in roots) UnityEngine.Object.Destroy(root);
            roots.Clear();
        }

        public Property AddProperty(string code, string name)
        {
            var property = Root(name).AddComponent<Property>();
            property.PropertyCode = code;
            property.PropertyName = name;
            Property.OwnedProperties.Add(property);
            return property;
        }

        // A storage rack placed at the property, named with the management clipboard.
        public static PlaceableStorageEntity AddRack(Property property, string managementName, int slots)
        {
            var go = Child(property.transform, "Rack " + property.BuildableItems.Count);
            var rack = go.AddComponent<PlaceableStorageEntity>();
            rack.Name = "Storage Rack";
            rack.ManagementName = managementName;
            rack.StorageEntity = Storage(go, slots);
            property.BuildableItems.Add(rack);
            return rack;
        }

        public static StorableItemDefinition DefineItem(string id, string name, int stackLimit)
        {
            var definition = ScriptableObject.CreateInstance<StorableItemDefinition>();
            definition.ID = id;
            definition.name = definition.Name = name;
            definition.StackLimit = stackLimit;
            definition.Icon = new Sprite();
            Registry.Register(definition);
            return definition;
        }

        private GameObject Root(string name)
        {
            var go = new GameObject(name);
            roots.Add(go);
            return go;
        }

        private static GameObject Child(Transform parent, string path)
        {
            foreach (var part in path.Split('/'))
            {
                var next = parent.Find(part);
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(parent);
                }
                parent = next;
            }
            return parent.gameObject;
        }

        private static Text Label(Transform parent, string path) => Child(parent, path).AddComponent<Text>();

        private static StorageEntity Storage(GameObject go, int slots)
        {
            var storage = go.AddComponent<StorageEntity>();
            for (int i = 0; i < slots; i++) storage.ItemSlots.Add(new ItemSlot());
            return storage;
        }

        private static UnityAction Call(Action action) => action;

        private void BuildApp()
        {
            var go = Root("DeliveryApp");
            App = go.AddComponent<DeliveryApp>();
            App.AppIcon = new Sprite();
            App._listingPanel = Child(go.transform, "Listing").AddComponent<UIPanel>();
            App._deliveryScreen = go.AddComponent<UIScreen>();
            // In Unity a GameObject made with new has a plain Transform, not a RectTransform, so
            // this cast throws there unless a RectTransform has been added. The same holds for the
            // other RectTransform casts below.
            App.StatusDisplayContainer = (RectTransform)Child(go.transform, "Status").transform;

            var entry = Root("ListingEntry");
            entry.SetActive(false);
            var listing = entry.AddComponent<ListingEntry>();
            entry.AddComponent<UISelectable>();
            listing.ItemNameLabel = Label(entry.transform, "Name");
            listing.ItemPriceLabel = Label(entry.transform, "Price");
            listing.Icon = Child(entry.transform, "Icon").AddComponent<Image>();

            var item = Root("ItemEntry");
            item.SetActive(false);
            var itemEntry = item.AddComponent<ItemEntryUI>();
            itemEntry.NameLabel = Label(item.transform, "Name");
            itemEntry.Icon = Child(item.transform, "Icon").AddComponent<Image>();

            var status = Root("StatusDisplay");
            status.SetActive(false);
            App.StatusDisplayPrefab = status.AddComponent<DeliveryStatusDisplay>();
            App.StatusDisplayPrefab.ShopLabel = Label(status.transform, "Shop");
            App.StatusDisplayPrefab._shopDescriptionLabel = Label(status.transform, "Description");
            App.StatusDisplayPrefab.ItemEntryContainer = (RectTransform)Child(status.transform, "Items").transform;
            App.StatusDisplayPrefab.ItemEntryPrefab = itemEntry;

            AddShop("Supplies", true, listing);
            AddShop("Wholesale", false, listing);
        }

        private void AddShop(string shopName, bool shown, ListingEntry entryPrefab)
        {
            var app = App;
            var matching = Root(shopName + " Shop");
            var ifc = matching.AddComponent<ShopInterface>();
            ifc.ShopName = shopName;
            ifc.DeliveryVehicle = matching.AddComponent<DeliveryVehicle>();
            ifc.DeliveryVehicle.Vehicle = matching.AddComponent<LandVehicle>();
            ifc.DeliveryVehicle.Vehicle.Storage = Storage(matching, 8);

            var go = Child(app.transform, "Shops/" + shopName);
            go.SetActive(false);
            var shop = go.AddComponent<DeliveryShop>();
            shop.MatchingShop = ifc;
            shop.MatchingShopInterfaceName = shopName;
            shop.AvailableByDefault = shown;
            Child(go.transform, "Container/Header").AddComponent<Image>();
            Label(go.transform, "Container/Header/Container/Labels/Container/Title").text = shopName;
            Label(go.transform, "Container/Header/Container/Labels/Container/Description").text = "Deliveries from " + shopName;
            Child(go.transform, "Container/Header/Container/Icon").AddComponent<Image>();
            Child(go.transform, "Container/Header/Container/Icon/Image").AddComponent<Image>();
            var listings = Child(go.transform, "Container/Listings");
            shop.ListingContainer = (RectTransform)listings.transform;
            shop._entriesPanel = listings.AddComponent<UIPanel>();
            shop.Panels.Add(shop._entriesPanel);
            shop.ListingEntryPrefab = entryPrefab;
            shop.BackButton = Child(go.transform, "Back").AddComponent<Button>();
            shop.OrderButton = Child(go.transform, "Order").AddComponent<Button>();
            shop.OrderButtonNote = Label(go.transform, "Order/Note");
            shop.DeliveryFeeLabel = Label(go.transform, "Fee");
            shop.ItemTotalLabel = Label(go.transform, "Total");
            shop.DestinationDropdown = Child(go.transform, "Destination").AddComponent<Dropdown>();
            shop.LoadingDockDropdown = Child(go.transform, "LoadingDock").AddComponent<Dropdown>();
            shop.BackButton.onClick.AddListener(Call(() => app.CloseShop(shop)));
            shop.OrderButton.onClick.AddListener(Call(() => shop.SubmitOrder("")));
            shop.DestinationDropdown.onValueChanged.AddListener((UnityAction<int>)new Action<int>(shop.DestinationDropdownSelected));
            shop.LoadingDockDropdown.onValueChanged.AddListener((UnityAction<int>)new Action<int>(shop.LoadingDockDropdownSelected));

            var card = Child(app._listingPanel.transform, shopName + " Button");
            card.SetActive(shown);
            var button = card.AddComponent<Button>();
            card.AddComponent<Image>();
            app._listingPanel.AddSelectable(card.AddComponent<UISelectable>());
            Label(card.transform, "Title").text = shopName;
            Label(card.transform, "Description").text = "Deliveries from " + shopName;
            Child(card.transform, "Icon").AddComponent<Image>();
            Child(card.transform, "Icon/Image").AddComponent<Image>();
            button.onClick.AddListener(Call(() => app.OpenShop(shop)));

            app._shopElements.Add(new DeliveryApp.DeliveryShopElement { Shop = shop, Button = button });
            app.deliveryShops.Add(shop);
            app._deliveryScreen.AddPanel(shop._entriesPanel);
        }
    }
}
