// Stand-in for the game's phone Deliveries app (Il2CppScheduleOne.UI.*): shop cards and panels with
// their listing entries, ordering, the status board, and the shop interfaces whose vans deliver.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using PropertyList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Property.Property>;

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new Il2CppSystem.Collections.Generic.List<ShopInterface>();

        public string ShopName;
        public DeliveryVehicle DeliveryVehicle;

        protected internal override void Awake() => AllShops.Add(this);
        protected internal override void OnDestroy() => AllShops.Remove(this);
    }

    public class ShopListing
    {
        public string name;
        public StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool LimitedStock;
        public int DefaultStock;
        public int CurrentStock;
        public bool CanBeDelivered;
        public string StockVariableName;
        public string PurchasedQuantityVariableName;
        public string ConditionalVisibilityVariableName;

        public float Price => OverridePrice ? OverriddenPrice : Item.BasePurchasePrice;
    }
}

namespace Il2CppScheduleOne.UI.Items
{
    public class ItemEntryUI : MonoBehaviour
    {
        public Text NameLabel;
        public Image Icon;

        public void Set(string name, int quantity, Sprite icon)
        {
            NameLabel.text = quantity + "x " + name;
            Icon.sprite = icon;
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    using Il2CppScheduleOne.UI.Items;
    using Il2CppScheduleOne.UI.Shop;

    public class DeliveryApp : PlayerSingleton<DeliveryApp>
    {
        public class DeliveryShopElement
        {
            public DeliveryShop Shop;
            public Button Button;
        }

        public Sprite AppIcon;
        public UIPanel _listingPanel;
        public UIScreen _deliveryScreen;
        public Il2CppSystem.Collections.Generic.List<DeliveryShopElement> _shopElements = new Il2CppSystem.Collections.Generic.List<DeliveryShopElement>();
        public Il2CppSystem.Collections.Generic.List<DeliveryShop> deliveryShops = new Il2CppSystem.Collections.Generic.List<DeliveryShop>();
        public Il2CppSystem.Collections.Generic.List<DeliveryStatusDisplay> statusDisplays = new Il2CppSystem.Collections.Generic.List<DeliveryStatusDisplay>();
        public DeliveryStatusDisplay StatusDisplayPrefab;
        public RectTransform StatusDisplayContainer;

        // One panel is open at a time; opening shows the game's own fee.
        public void OpenShop(DeliveryShop shop)
        {
            foreach (var other in deliveryShops) if (other != shop && other.IsOpen) CloseShop(other);
            shop.IsOpen = true;
            shop.gameObject.SetActive(true);
            if (shop.DeliveryFeeLabel != null) shop.DeliveryFeeLabel.text = MoneyManager.FormatAmount(shop.DeliveryFee, false, false);
            shop.RefreshCart();
            shop.RefreshOrderButton();
        }

        public void CloseShop(DeliveryShop shop)
        {
            shop.IsOpen = false;
            shop.gameObject.SetActive(false);
        }

        public void CreateStatusDisplay(DeliveryInstance delivery)
        {
            var go = UnityEngine.Object.Instantiate(StatusDisplayPrefab.gameObject, StatusDisplayContainer);
            go.SetActive(true);
            var display = go.GetComponent<DeliveryStatusDisplay>();
            display.AssignDelivery(delivery);
            statusDisplays.Add(display);
        }
    }

    public class DeliveryShop : MonoBehaviour
    {
        public ShopInterface MatchingShop;
        public string MatchingShopInterfaceName;
        public bool AvailableByDefault = true;
        public Color ShopColor;
        public float DeliveryFee = 150f;
        public bool IsOpen;
        public Button BackButton;
        public Button OrderButton;
        public Text OrderButtonNote;
        public Text DeliveryFeeLabel;
        public Text ItemTotalLabel;
        public Dropdown DestinationDropdown;
        public Dropdown LoadingDockDropdown;
        public Il2CppSystem.Collections.Generic.List<UIPanel> Panels = new Il2CppSystem.Collections.Generic.List<UIPanel>();
        public UIPanel _entriesPanel;
        public RectTransform ListingContainer;
        public ListingEntry ListingEntryPrefab;
        public Il2CppSystem.Collections.Generic.List<ListingEntry> listingEntries = new Il2CppSystem.Collections.Generic.List<ListingEntry>();

        private Il2CppScheduleOne.Property.Property destination;
        private int loadingDock = -1;

        // Picks one of the owned properties; its loading dock is then picked anew.
        public void DestinationDropdownSelected(int index)
        {
            PropertyList owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
            destination = index >= 0 && index < owned.Count ? owned[index] : null;
            loadingDock = -1;
            RefreshOrderButton();
        }

        public void LoadingDockDropdownSelected(int index)
        {
            loadingDock = index;
            RefreshOrderButton();
        }

        private float CartCost()
        {
            float cost = 0f;
            foreach (var entry in listingEntries)
                if (entry != null && entry.MatchingListing != null) cost += entry.SelectedQuantity * entry.MatchingListing.Price;
            return cost;
        }

        public void RefreshCart()
        {
            if (ItemTotalLabel != null) ItemTotalLabel.text = MoneyManager.FormatAmount(CartCost(), false, false);
        }

        // A cart that costs nothing is refused without a reason.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanOrder(out string reason)
        {
            reason = destination == null ? "Select a destination" : loadingDock < 0 ? "Select a loading dock" : "";
            return reason.Length == 0 && CartCost() > 0f;
        }

        public void RefreshOrderButton()
        {
            OrderButton.interactable = CanOrder(out var reason);
            if (OrderButtonNote != null) OrderButtonNote.text = reason;
        }

        // Charges the cart and the fee from the bank, then sends the delivery and empties the cart.
        public void SubmitOrder(string note)
        {
            if (!CanOrder(out _)) return;
            var money = UnityEngine.Object.FindObjectOfType<MoneyManager>();
            money.CreateOnlineTransaction("Delivery from " + MatchingShop.ShopName, -(CartCost() + DeliveryFee), 1, note);
            var items = new System.Collections.Generic.List<StringIntPair>();
            foreach (var entry in listingEntries)
                if (entry != null && entry.SelectedQuantity > 0) items.Add(new StringIntPair { String = entry.MatchingListing.Item.ID, Int = entry.SelectedQuantity });
            var delivery = new DeliveryInstance
            {
                DeliveryID = Guid.NewGuid().ToString("N"), StoreName = MatchingShop.ShopName, DestinationCode = destination.PropertyCode,
                Items = new Il2CppReferenceArray<StringIntPair>(items.ToArray())
            };
            UnityEngine.Object.FindObjectOfType<DeliveryManager>().SendDelivery(delivery);
            foreach (var entry in listingEntries) if (entry != null) entry.SetQuantity(0, false);
            RefreshCart();
            RefreshOrderButton();
        }
    }

    public class ListingEntry : MonoBehaviour
    {
        public Text ItemNameLabel;
        public Text ItemPriceLabel;
        public Image Icon;
        public UnityEvent onQuantityChanged = new UnityEvent();
        public ShopListing MatchingListing;

        public int SelectedQuantity { get; private set; }

        public void Initialize(ShopListing listing)
        {
            MatchingListing = listing;
            if (ItemNameLabel != null) ItemNameLabel.text = listing.Item.Name;
            if (ItemPriceLabel != null) ItemPriceLabel.text = MoneyManager.FormatAmount(listing.Price, false, false);
            if (Icon != null) Icon.sprite = listing.Item.Icon;
            SetQuantity(0, false);
        }

        public void SetQuantity(int quantity, bool notify = true)
        {
            SelectedQuantity = Math.Clamp(quantity, 0, 999);
            if (notify) onQuantityChanged.Invoke();
        }
    }

    public class DeliveryStatusDisplay : MonoBehaviour
    {
        public Text ShopLabel;
        public Text _shopDescriptionLabel;
        public RectTransform ItemEntryContainer;
        public ItemEntryUI ItemEntryPrefab;
        public int _maxItemsShown = 3;
        public DeliveryInstance DeliveryInstance;

        // Lists up to _maxItemsShown rows, the last one "+N more" when there are more items.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignDelivery(DeliveryInstance instance)
        {
            DeliveryInstance = instance;
            ShopLabel.text = instance.StoreName;
            _shopDescriptionLabel.text = "Delivery to " + instance.DestinationCode;
            for (int i = ItemEntryContainer.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(ItemEntryContainer.GetChild(i).gameObject);
            int total = instance.Items.Length;
            bool capped = _maxItemsShown > 0 && total > _maxItemsShown;
            int rows = capped ? _maxItemsShown - 1 : total;
            for (int i = 0; i < rows; i++)
            {
                var definition = Registry.GetItem(instance.Items[i].String);
                NewEntry().Set(definition != null ? definition.Name : instance.Items[i].String, instance.Items[i].Int, definition != null ? definition.Icon : null);
            }
            if (capped) NewEntry().NameLabel.text = "+" + (total - rows) + " more";
        }

        private ItemEntryUI NewEntry()
        {
            var go = UnityEngine.Object.Instantiate(ItemEntryPrefab.gameObject, ItemEntryContainer);
            go.SetActive(true);
            return go.GetComponent<ItemEntryUI>();
        }
    }
}
