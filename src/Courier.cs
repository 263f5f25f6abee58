/*
 * Turns items stored on named racks at owned properties into orders in the phone's Deliveries app,
 * running only for the host. Tick follows the live DeliveryApp instance. On timers it runs
 * SyncShops, which adds or retires one cloned shop panel and card per qualifying property, and
 * PruneRuns; each tick it also keeps open panels on a free van and restores run labels. Clicking a
 * card calls OpenShop, which rebuilds a zero-price catalog whose stock is capped at what the racks
 * hold. The order button runs PlaceOrder, which re-scans the racks, clamps quantities, picks a
 * free van and calls the game's SubmitOrder while pendingRun and Submitting are set. During that
 * call OnDeliveryCreated files the run under the new delivery id, and only after that does
 * PlaceOrder take the items off the racks. When the delivery is loaded, LoadVan rebuilds each line
 * into the van storage and puts whatever does not fit back on the racks.
 */
using System;
using System.Collections.Generic;
using DeliveryApp = Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp;
using DeliveryShop = Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop;
using DeliveryStatusDisplay = Il2CppScheduleOne.UI.Phone.Delivery.DeliveryStatusDisplay;
using ListingEntry = Il2CppScheduleOne.UI.Phone.Delivery.ListingEntry;
using ShopInterface = Il2CppScheduleOne.UI.Shop.ShopInterface;
using UISelectable = Il2CppScheduleOne.UISelectable;
using Property = Il2CppScheduleOne.Property.Property;
using PlaceableStorageEntity = Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity;
using StorageEntity = Il2CppScheduleOne.Storage.StorageEntity;
using ItemInstance = Il2CppScheduleOne.ItemFramework.ItemInstance;
using ItemSlot = Il2CppScheduleOne.ItemFramework.ItemSlot;
using StorableItemDefinition = Il2CppScheduleOne.ItemFramework.StorableItemDefinition;
using CashInstance = Il2CppScheduleOne.ItemFramework.CashInstance;
using QualityItemInstance = Il2CppScheduleOne.ItemFramework.QualityItemInstance;
using ShopListing = Il2CppScheduleOne.UI.Shop.ShopListing;
using Registry = Il2CppScheduleOne.Registry;
using ItemDeserializer = Il2CppScheduleOne.Persistence.ItemDeserializer;
using DeliveryInstance = Il2CppScheduleOne.Delivery.DeliveryInstance;
using DeliveryVehicle = Il2CppScheduleOne.Delivery.DeliveryVehicle;
using MoneyManager = Il2CppScheduleOne.Money.MoneyManager;
using UnityEngine;
using UnityEngine.UI;

namespace SupplyRunLogic
{
    // Pick-up points: every owned property with a rack whose name contains the
    // configured rack name ships from that rack. SyncShops() keeps one hidden
    // clone of the game's delivery shop per point, together with its visible card.
    // Ordering builds a ShopListing catalog from the stored items and lets
    // DeliveryShop.SubmitOrder book the delivery. The van is then loaded from the
    // runs recorded under the resulting delivery id (LoadVan).
    internal static class Courier
    {
        /// <summary>
        /// Keyed by the lower-cased property code, the same form ByCode and SyncShops use, so every
        /// key must stay lower-case.
        /// </summary>
        private static readonly Dictionary<string, Shop> shops =
            new Dictionary<string, Shop>();
        /// <summary>
        /// Keyed by the native pointer of each cloned DeliveryShop, so a game callback that only
        /// has the panel can find the matching pick-up point; entries are added and removed
        /// together with those in shops.
        /// </summary>
        private static readonly Dictionary<nint, Shop> byPanel =
            new Dictionary<nint, Shop>();
        /// <summary>
        /// The DeliveryApp currently in use. Tick replaces it each frame and calls Forget when the
        /// instance changes; most UI methods return early while it is null.
        /// </summary>
        private static DeliveryApp app;
        /// <summary>
        /// A single card that explains how to name a rack, shown only while the service is usable
        /// and no property qualifies.
        /// </summary>
        private static GameObject hintCard;
        /// <summary>
        /// Cleared in a finally block in PlaceOrder, so it is never left set after a failed submit.
        /// </summary>
        internal static Shop Submitting; // set while our synthetic SubmitOrder runs
        /// <summary>
        /// The run being booked; it is non-null only for the duration of the SubmitOrder call in
        /// PlaceOrder, which is how OnDeliveryCreated tells this delivery apart from others.
        /// </summary>
        private static CourierRun pendingRun;
        /// <summary>
        /// Reset to null before each submit and set by OnDeliveryCreated; PlaceOrder treats null
        /// afterwards as meaning no delivery was created.
        /// </summary>
        private static string capturedId;
        /// <summary>
        /// The van PickVanCached last chose and the unscaled time it stays valid until; setting
        /// cachedVanUntil to 0 forces the next call to pick again.
        /// </summary>
        private static ShopInterface cachedVan;
        private static float cachedVanUntil;
        /// <summary>
        /// Unscaled-time deadlines for Tick's throttles; both start at 0, so the first tick syncs
        /// and prunes at once.
        /// </summary>
        private static float nextPrune;
        private static float nextSync;

        // A pick-up point stocked from a courier rack.
        internal class Shop
        {
            /// <summary>
            /// The lower-cased PropertyCode, used as this shop's key in shops.
            /// </summary>
            public string Code;
            public Property Source;
            public string Title;
            /// <summary>
            /// The inactive clone of the template DeliveryShop; PanelPtr keeps its pointer so
            /// DestroyShop removes the byPanel entry with the same key CreateShop added.
            /// </summary>
            public DeliveryShop Panel;
            public nint PanelPtr;
            /// <summary>
            /// The card and the four Text fields are found by path inside the clones; any of them
            /// may be null when a path is missing.
            /// </summary>
            public GameObject Card;
            public Text CardTitle;
            public Text CardDescription;
            public Text PanelTitle;
            public Text PanelDescription;
            /// <summary>
            /// The last description written to the card, so RefreshTexts only touches the Text when
            /// the value changes.
            /// </summary>
            public string CardDescriptionText;
            /// <summary>
            /// The unscaled time before which EnsureVan does nothing; BuildCatalog sets it to 0 so
            /// the next tick checks at once.
            /// </summary>
            public float NextVanCheck;
            /// <summary>
            /// One Row per catalog entry, added in the same order as the panel's listingEntries.
            /// </summary>
            public List<Row> Rows = new List<Row>();
            /// <summary>
            /// The racks last read by BuildCatalog or PlaceOrder; BlockReason checks these for a
            /// player using them.
            /// </summary>
            public List<StorageEntity> Storages = new List<StorageEntity>();
            /// <summary>
            /// Definition copies this shop instantiated for locked items; it owns them and destroys
            /// them in ClearRows and DestroyShop.
            /// </summary>
            public List<StorableItemDefinition> TempDefinitions =
                new List<StorableItemDefinition>();
            /// <summary>
            /// The Time.time at which the shop was first found unwanted while its panel was active;
            /// -1 means it is not stale.
            /// </summary>
            public float StaleSince = -1f;
        }

        // One distinct item found on a rack.
        internal class Row
        {
            public string Key;                     // serialized form, identity inside the run
            public string ItemId;
            public string Name;                    // includes quality, used in logs
            public string Label;                   // just the item, used on cards
            public string Detail;                  // the quality, if any
            public Sprite Icon;
            /// <summary>
            /// The total across every slot with this Key, summed in ScanRows and overwritten with a
            /// fresh count in PlaceOrder.
            /// </summary>
            public int Available;
            /// <summary>
            /// The item's own definition; BuildCatalog may put an unlocked copy into the listing,
            /// but this field keeps the original.
            /// </summary>
            public StorableItemDefinition Definition;
            /// <summary>
            /// The catalog entry built for this row; OnQuantityChanged reads its selection and
            /// PlaceOrder matches entries to rows by its pointer.
            /// </summary>
            public ListingEntry Entry;
        }

        /// <summary>
        /// All three must hold. When false, SyncShops wants no shops, so existing ones are retired
        /// once SafeToRemove allows, and OpenShop and PlaceOrder return without acting.
        /// </summary>
        internal static bool Usable => Game.IsHost && State.Unlocked && Patches.Healthy;

        internal static IEnumerable<Shop> Shops => shops.Values;

        /// <summary>
        /// Returns null for the game's own shop panels, whose pointers are never registered; the
        /// Count check skips the lookup when there are no pick-up points.
        /// </summary>
        internal static Shop ByPanel(DeliveryShop panel)
        {
            if (panel == null || byPanel.Count == 0) return null;
            byPanel.TryGetValue(panel.Pointer, out var shop);
            return shop;
        }

        /// <summary>
        /// Lower-cases the code before the lookup, so matching is case-insensitive.
        /// </summary>
        internal static Shop ByCode(string code)
        {
            if (code == null) return null;
            shops.TryGetValue(code.ToLowerInvariant(), out var shop);
            return shop;
        }

        /// <summary>
        /// A configured custom name wins when it is non-null; otherwise the property's own name is
        /// used.
        /// </summary>
        internal static string ShopTitle(Property p)
            => Config.CustomShopName(p.PropertyCode, p.PropertyName) ?? p.PropertyName;

        /// <summary>
        /// Uses the property's current title while the source is still owned, otherwise the name
        /// saved on the run, giving "&lt;ServiceName&gt;: &lt;title&gt;".
        /// </summary>
        internal static string RunLabel(CourierRun run)
        {
            var where = run.SourceName;
            var p = FindProperty(run.SourceCode);
            if (p != null) where = ShopTitle(p);
            return Config.ServiceName + ": " + where;
        }

        /// <summary>
        /// A linear, case-insensitive search of the owned properties; returns null for an empty
        /// code or when nothing matches.
        /// </summary>
        private static Property FindProperty(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            var owned = Property.OwnedProperties;
            if (owned == null) return null;
            for (int i = 0; i < owned.Count; i++)
            {
                var p = owned[i];
                if (p != null && string.Equals(p.PropertyCode, code, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        // ---- Racks ----

        private static string RackName(PlaceableStorageEntity rack)
        {
            // Tries the management name first, then Name, and returns an empty string if both
            // throw, so IsCourierRack never fails on a rack it cannot read.
            try
            {
                var n = rack.GetManagementName();
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch { }
            try { return rack.Name ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// With RequireRack off, every storage rack counts. Otherwise the match is a
        /// case-insensitive substring test: a rack named "North Shelf" matches a configured name
        /// "shelf".
        /// </summary>
        internal static bool IsCourierRack(PlaceableStorageEntity rack)
        {
            if (!Config.RequireRack) return true;
            return RackName(rack).IndexOf(Config.RackName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Every courier rack belonging to one property. The property itself holds
        // BuildableItems, one per placed furniture piece.
        internal static List<StorageEntity> SourceStorages(Property p)
        {
            var list = new List<StorageEntity>();
            if (p == null) return list;
            var items = p.BuildableItems;
            if (items == null) return list;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) continue;
                // TryCast returns null for buildables that are not storage racks, so those are
                // skipped.
                var rack = item.TryCast<PlaceableStorageEntity>();
                if (rack == null || !IsCourierRack(rack)) continue;
                var entity = rack.StorageEntity;
                if (entity != null) list.Add(entity);
            }
            return list;
        }

        /// <summary>
        /// A rack counts as in use while a player accessor is set or it is open. A rack that throws
        /// on either check is treated as not in use.
        /// </summary>
        private static bool AnyInUse(List<StorageEntity> storages)
        {
            for (int s = 0; s < storages.Count; s++)
            {
                var e = storages[s];
                try
                {
                    if (e != null && (e.CurrentPlayerAccessor != null || e.IsOpened)) return true;
                }
                catch { }
            }
            return false;
        }

        // ---- Inventory ----

        private static string KeyOf(ItemInstance inst)
            => inst.GetCopy(1).GetItemData().GetJson(false);

        // Only non-empty slots holding anything but cash. Cash stays home.
        private static bool Shippable(ItemSlot slot, out ItemInstance inst, out int quantity)
        {
            // The outs are cleared first so callers see null and 0 whenever this returns false.
            inst = null;
            quantity = 0;
            if (slot == null) return false;
            inst = slot.ItemInstance;
            if (inst == null) return false;
            quantity = slot.Quantity;
            if (quantity <= 0) return false;
            // Cash instances are refused here, so every caller that uses Shippable also leaves
            // cash out.
            if (inst.TryCast<CashInstance>() != null) return false;
            return true;
        }

        /// <summary>
        /// Falls back to the item's ID when reading Name throws.
        /// </summary>
        private static string ItemLabel(ItemInstance inst)
        {
            try { return inst.Name; }
            catch { return inst.ID; }
        }

        // The quality is read off the instance itself.
        private static string ItemDetail(ItemInstance inst)
        {
            // An empty string for items without quality, which is what the Detail.Length checks
            // elsewhere rely on.
            var q = inst.TryCast<QualityItemInstance>();
            return q == null ? "" : q.Quality.ToString();
        }

        /// <summary>
        /// With Detail "X" and Available 12 this gives "X, 12 ready"; with no detail, "12 ready".
        /// </summary>
        private static string ReadyText(Row row)
            => (row.Detail.Length > 0 ? row.Detail + ", " : "") + row.Available + " ready";

        // Everything shippable on the given racks, grouped so each distinct item
        // (and quality) appears once.
        internal static List<Row> ScanRows(List<StorageEntity> storages)
        {
            // rows keeps the order in which items are first seen, while byKey merges later stacks
            // of the same item into the existing row.
            var rows = new List<Row>();
            var byKey = new Dictionary<string, Row>();

            foreach (var storage in storages)
            {
                var slots = storage.ItemSlots;
                if (slots == null) continue;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemInstance inst;
                    int qty;
                    if (!Shippable(slots[i], out inst, out qty)) continue;

                    // Items without a storable definition cannot be listed, so they are skipped.
                    var def = inst.Definition != null ? inst.Definition.TryCast<StorableItemDefinition>() : null;
                    if (def == null) continue;

                    // The key is the JSON of a one-count copy, so stacks that differ only in size
                    // share it: stacks of 5 and 7 of the same item become one row with Available
                    // 12, and label, detail and icon come from the first stack found.
                    var key = KeyOf(inst);
                    if (!byKey.TryGetValue(key, out var row))
                    {
                        row = new Row
                        {
                            Key = key,
                            ItemId = inst.ID,
                            Definition = def,
                            Label = ItemLabel(inst),
                            Detail = ItemDetail(inst),
                            Icon = inst.Icon
                        };
                        row.Name = row.Detail.Length > 0 ? row.Label + " [" + row.Detail + "]" : row.Label;
                        byKey[key] = row;
                        rows.Add(row);
                    }
                    row.Available += qty;
                }
            }
            return rows;
        }

        /// <summary>
        /// Walks the racks and their slots in order, taking from stacks whose ID and Key match
        /// until the quantity is met, and returns how many actually left; this can be less than
        /// asked when the racks run short.
        /// </summary>
        private static int RemoveFromSource(List<StorageEntity> storages,
                                            Row row, int quantity)
        {
            int left = quantity;
            foreach (var storage in storages)
            {
                if (left <= 0) break;
                var slots = storage.ItemSlots;
                if (slots == null) continue;
                for (int i = 0; i < slots.Count && left > 0; i++)
                {
                    var slot = slots[i];
                    ItemInstance inst;
                    int qty;
                    if (!Shippable(slot, out inst, out qty)) continue;
                    // The cheap ID comparison runs first, so the JSON is serialized only for
                    // candidate stacks.
                    if (inst.ID != row.ItemId) continue;
                    if (KeyOf(inst) != row.Key) continue;

                    int take = Math.Min(left, qty);
                    slot.ChangeQuantity(-take, false);
                    // Count only what the slot really let go of.
                    int after;
                    try { after = slot.ItemInstance != null ? slot.Quantity : 0; } catch { after = 0; }
                    // With qty 10, take 4 and 6 left afterwards, removed is 4; if the slot did not
                    // change, removed is 0. An emptied slot reads as 0 left, which counts the full
                    // take.
                    int removed = Math.Max(0, Math.Min(take, qty - after));
                    left -= removed;
                }
            }
            return quantity - left;
        }

        // ---- Vans ----

        private static bool IsBusy(string storeName)
        {
            var dm = Game.Deliveries;
            if (dm == null) return true;
            var deliveries = dm.Deliveries;
            for (int i = 0; i < deliveries.Count; i++)
            {
                var d = deliveries[i];
                // A van counts as busy when any current delivery carries its shop name.
                if (d != null && d.StoreName == storeName) return true;
            }
            return false;
        }

        // A van whose shop card is hidden, or failing that the last free one the game
        // offers. Never one that is already carrying another delivery.
        internal static ShopInterface PickVan()
        {
            if (app == null) return null; // the app UI may be torn down; never touch it

            ShopInterface fallback = null;
            // The loop runs from the end of the list, so the fallback is the last free van in list
            // order.
            var elems = app._shopElements;
            if (elems == null) return null;

            for (int i = elems.Count - 1; i >= 0; i--)
            {
                var elem = elems[i];
                if (elem == null || elem.Shop == null) continue;
                var ifc = elem.Shop.MatchingShop;
                if (ifc == null || ifc.DeliveryVehicle == null) continue;
                if (IsBusy(ifc.ShopName)) continue;

                // A van whose game card is hidden is not otherwise offered to the player, so it is
                // taken at once.
                bool available = elem.Button != null && !elem.Button.gameObject.activeSelf;
                if (available) return ifc;
                if (fallback == null) fallback = ifc;
            }
            return fallback;
        }

        // Cached for half a second.
        private static ShopInterface PickVanCached()
        {
            // Refreshes at most every half second of unscaled time; between refreshes the same
            // van, or null, is returned without checking whether it has since become busy.
            if (Time.unscaledTime > cachedVanUntil)
            {
                cachedVan = PickVan();
                cachedVanUntil = Time.unscaledTime + 0.5f;
            }
            return cachedVan;
        }

        /// <summary>
        /// Returns the first element that has a MatchingShop, busy or not; AssignVan uses it only
        /// when it is given no van.
        /// </summary>
        private static ShopInterface AnyShopInterface()
        {
            var elems = app._shopElements;
            for (int i = 0; i < elems.Count; i++)
            {
                var e = elems[i];
                if (e != null && e.Shop != null && e.Shop.MatchingShop != null) return e.Shop.MatchingShop;
            }
            return null;
        }

        /// <summary>
        /// Points the panel at the van so the game's submit uses that van's shop name. A null van
        /// falls back to any interface, and the panel is left unchanged when there is none.
        /// </summary>
        private static void AssignVan(Shop s, ShopInterface van)
        {
            if (van == null) van = AnyShopInterface();
            if (van == null) return;
            s.Panel.MatchingShop = van;
            s.Panel.MatchingShopInterfaceName = van.ShopName;
        }

        /// <summary>
        /// Tick calls this for each open panel, so a panel left open moves to a free van once its
        /// own van is taken.
        /// </summary>
        internal static void EnsureVan(Shop s)
        {
            if (app == null || s.Panel == null) return;
            // Throttled to twice a second.
            if (Time.unscaledTime < s.NextVanCheck) return;
            s.NextVanCheck = Time.unscaledTime + 0.5f;

            // Only swap onto a free van, and only once the current one is busy.
            if (!IsBusy(s.Panel.MatchingShopInterfaceName)) return;
            // Calls PickVan directly so the choice is fresh rather than up to half a second old.
            var free = PickVan();
            if (free != null) AssignVan(s, free);
        }

        /// <summary>
        /// Searches every ShopInterface for the given shop name and returns its vehicle, or null
        /// when no shop with a vehicle matches.
        /// </summary>
        private static DeliveryVehicle VanFor(string storeName)
        {
            var all = ShopInterface.AllShops;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                var ifc = all[i];
                if (ifc == null) continue;
                if (ifc.ShopName == storeName && ifc.DeliveryVehicle != null) return ifc.DeliveryVehicle;
            }
            return null;
        }

        // ---- Pick-up point cards and their hidden shop panels ----

        private static Text FindText(Transform root, string path)
        {
            // Returns null when the path does not exist or has no Text component.
            var t = root.Find(path);
            return t != null ? t.GetComponent<Text>() : null;
        }

        /// <summary>
        /// Replaces the image at the path with the app's own icon; a missing path or icon leaves
        /// the image as it was, and errors are ignored.
        /// </summary>
        private static void SetIcon(Transform root, string path)
        {
            try
            {
                var t = root.Find(path);
                var img = t != null ? t.GetComponent<Image>() : null;
                if (img != null && app.AppIcon != null) img.sprite = app.AppIcon;
            }
            catch { }
        }

        /// <summary>
        /// Takes the first element that has a shop, button and matching shop, but returns early
        /// with one that is AvailableByDefault; returns null when no element is complete.
        /// </summary>
        private static DeliveryApp.DeliveryShopElement TemplateElement()
        {
            var elems = app._shopElements;
            if (elems == null || elems.Count == 0) return null;
            DeliveryApp.DeliveryShopElement chosen = null;
            for (int i = 0; i < elems.Count; i++)
            {
                var e = elems[i];
                if (e == null || e.Shop == null || e.Button == null || e.Shop.MatchingShop == null) continue;
                if (chosen == null) chosen = e;
                if (e.Shop.AvailableByDefault) return e;
            }
            return chosen;
        }

        private static GameObject CloneCard(DeliveryApp.DeliveryShopElement tpl, string name,
                                            string title, string description, out Text titleText,
                                            out Text descText)
        {
            // Created under the template button's parent, so the card appears in the same list as
            // the game's shops.
            var card = UnityEngine.Object.Instantiate(tpl.Button.gameObject,
                tpl.Button.transform.parent);
            card.name = name;
            card.SetActive(true);

            // These paths are relative to the card; a missing child leaves the out parameter null
            // and its text unset.
            titleText = FindText(card.transform, "Title");
            descText = FindText(card.transform, "Description");
            if (titleText != null) titleText.text = title;
            if (descText != null) descText.text = description;
            SetIcon(card.transform, "Icon/Image");

            try
            {
                var bg = card.GetComponent<Image>();
                if (bg != null) bg.color = Config.Accent;
                var iconBg = card.transform.Find("Icon");
                var ic = iconBg != null ? iconBg.GetComponent<Image>() : null;
                // The icon backdrop uses the accent colour shifted 35 percent toward black.
                if (ic != null) ic.color = Color.Lerp(Config.Accent, Color.black, 0.35f);
            }
            catch { }

            // Drops the listeners copied from the template, so a click does only what the caller
            // adds afterwards; the hint card gets none.
            card.GetComponent<Button>().onClick.RemoveAllListeners();

            // UI controller support: new buttons are not in the app's panel navigation
            // unless registered there, so the joystick cannot move onto our cards.
            try
            {
                var sel = card.GetComponent<UISelectable>();
                if (sel != null && app._listingPanel != null) app._listingPanel.AddSelectable(sel);
            }
            catch { }

            return card;
        }

        /// <summary>
        /// Takes the card out of the listing panel's navigation before destroying it; a null card
        /// is ignored.
        /// </summary>
        private static void DestroyCard(GameObject card)
        {
            if (card == null) return;
            try
            {
                var sel = card.GetComponent<UISelectable>();
                if (sel != null && app != null && app._listingPanel != null) app._listingPanel.RemoveSelectable(sel, true);
            }
            catch { }
            UnityEngine.Object.Destroy(card);
        }

        /// <summary>
        /// Returns null when there is no template. Otherwise it clones the template shop, wires it
        /// to this property and registers it in shops, byPanel and the app.
        /// </summary>
        private static Shop CreateShop(Property p)
        {
            var tpl = TemplateElement();
            if (tpl == null) return null;

            // The lower-cased code matches the keys ByCode and SyncShops use.
            var code = p.PropertyCode.ToLowerInvariant();
            var s = new Shop { Code = code, Source = p, Title = ShopTitle(p) };

            // The clone stays inactive until it is opened.
            var clone = UnityEngine.Object.Instantiate(tpl.Shop.gameObject,
                tpl.Shop.transform.parent);
            clone.name = "SupplyRun " + code;
            clone.SetActive(false);

            var panel = clone.GetComponent<DeliveryShop>();
            s.Panel = panel;
            s.PanelPtr = panel.Pointer;
            panel.AvailableByDefault = false;
            panel.ShopColor = Config.Accent;
            // Starts on the template's van; BuildCatalog assigns a free one each time the panel
            // opens.
            panel.MatchingShop = tpl.Shop.MatchingShop;
            panel.MatchingShopInterfaceName = tpl.Shop.MatchingShopInterfaceName;

            // The clone's rows are clones of the template's too, and our catalog is
            // rebuilt on every open anyway.
            ClearRows(s);

            s.PanelTitle = FindText(clone.transform, "Container/Header/Container/Labels/Container/Title");
            s.PanelDescription = FindText(clone.transform, "Container/Header/Container/Labels/Container/Description");
            SetIcon(clone.transform, "Container/Header/Container/Icon/Image");

            // Header colour to match the pick-up point is applied to the clone only,
            // never the shared template.
            try
            {
                var header = clone.transform.Find("Container/Header");
                var bar = header != null ? header.GetComponent<Image>() : null;
                if (bar != null) bar.color = Config.Accent;
                var iconBg = clone.transform.Find("Container/Header/Container/Icon");
                var ic = iconBg != null ? iconBg.GetComponent<Image>() : null;
                if (ic != null) ic.color = Color.Lerp(Config.Accent, Color.black, 0.35f);
            }
            catch { }

            // Rewire the clone's controls so they point at this pick-up point alone.
            var theApp = app;
            panel.BackButton.onClick.RemoveAllListeners();
            panel.BackButton.onClick.AddListener((UnityEngine.Events.UnityAction)new System.Action(() => theApp.CloseShop(panel)));

            panel.DestinationDropdown.onValueChanged.RemoveAllListeners();
            panel.DestinationDropdown.onValueChanged.AddListener(
                (UnityEngine.Events.UnityAction<int>)new System.Action<int>((i) => panel.DestinationDropdownSelected(i)));

            panel.LoadingDockDropdown.onValueChanged.RemoveAllListeners();
            panel.LoadingDockDropdown.onValueChanged.AddListener(
                (UnityEngine.Events.UnityAction<int>)new System.Action<int>((i) => panel.LoadingDockDropdownSelected(i)));

            panel.OrderButton.onClick.RemoveAllListeners();
            // The order button calls PlaceOrder instead of the game's own order handler.
            panel.OrderButton.onClick.AddListener((UnityEngine.Events.UnityAction)new System.Action(() => PlaceOrder(s)));

            s.Card = CloneCard(tpl, "SupplyRun " + code + " Button", s.Title, "",
                out s.CardTitle, out s.CardDescription);
            s.Card.GetComponent<Button>().onClick.AddListener((UnityEngine.Events.UnityAction)new System.Action(() => OpenShop(s)));

            // Controller support: register the clone and its panels with the app's
            // navigation directly.
            app.deliveryShops.Add(panel);
            try
            {
                var panels = panel.Panels;
                if (panels != null && app._deliveryScreen != null)
                    for (int i = 0; i < panels.Count; i++)
                        if (panels[i] != null) app._deliveryScreen.AddPanel(panels[i]);
            }
            catch (Exception ex) { Core.Log.Warning("Courier: controller navigation not registered: " + ex.Message); }

            // Registered only after wiring succeeds. The count of 0 shows "nothing on the rack"
            // until SyncShops passes the real count, which it does right after creating the shop.
            shops[code] = s;
            byPanel[s.PanelPtr] = s;
            RefreshTexts(s, 0);
            Core.Log.Msg("Courier: pick-up point '" + s.Title + "' added to the Deliveries app.");
            return s;
        }

        // Only remove a card once it has clearly stopped being needed, and never while
        // its panel is open (an open pick-up point is never destroyed by syncing).
        private static bool SafeToRemove(Shop s)
        {
            try
            {
                if (s.Panel == null) return true;
                if (s.Panel.IsOpen) { s.StaleSince = -1f; return false; }
                if (!s.Panel.gameObject.activeSelf) return true;
                if (s.StaleSince < 0f) s.StaleSince = Time.time;
                return Time.time - s.StaleSince > 1.5f;
            }
            catch { return true; }
        }

        /// <summary>
        /// Destroys every temporary definition copy this shop owns and empties the list.
        /// </summary>
        private static void DestroyTempDefinitions(Shop s)
        {
            foreach (var def in s.TempDefinitions)
            {
                try { if (def != null) UnityEngine.Object.Destroy(def); }
                catch { }
            }
            s.TempDefinitions.Clear();
        }

        /// <summary>
        /// Removes the dictionary entries first, so no lookup finds a half-destroyed shop. It then
        /// closes the panel if it is open, unregisters it and its panels from the app, and destroys
        /// the copies, the card and the panel object.
        /// </summary>
        private static void DestroyShop(Shop s)
        {
            shops.Remove(s.Code);
            byPanel.Remove(s.PanelPtr);
            try
            {
                if (app != null && s.Panel != null)
                {
                    if (s.Panel.IsOpen) app.CloseShop(s.Panel);
                    app.deliveryShops.Remove(s.Panel);
                    var panels = s.Panel.Panels;
                    if (panels != null && app._deliveryScreen != null)
                        for (int i = 0; i < panels.Count; i++)
                            if (panels[i] != null) app._deliveryScreen.RemovePanel(panels[i]);
                }
            }
            catch { }

            DestroyTempDefinitions(s);
            DestroyCard(s.Card);
            if (s.Panel != null) UnityEngine.Object.Destroy(s.Panel.gameObject);
        }

        // Subtitle shown on the card and in the panel header.
        private static void RefreshTexts(Shop s, int items)
        {
            s.Title = ShopTitle(s.Source);
            var desc = items > 0
                ? Config.ServiceName + " pick-up, " + items + " item" + (items == 1 ? "" : "s") + " ready"
                : Config.ServiceName + " pick-up, nothing on the rack";

            if (s.CardTitle != null && s.CardTitle.text != s.Title) s.CardTitle.text = s.Title;
            if (s.CardDescription != null && s.CardDescriptionText != desc)
            {
                s.CardDescription.text = desc;
                s.CardDescriptionText = desc;
            }
            if (s.PanelTitle != null && s.PanelTitle.text != s.Title) s.PanelTitle.text = s.Title;
            // The panel header names the property itself, not any custom title.
            var where = Config.ServiceName + " pick-up at " + s.Source.PropertyName;
            if (s.PanelDescription != null && s.PanelDescription.text != where) s.PanelDescription.text = where;
        }

        // Counts what the catalog lists: shippable stacks with a storable definition, so cash
        // stays out of the count.
        private static int CountItems(List<StorageEntity> storages)
        {
            int total = 0;
            foreach (var st in storages)
            {
                // A rack whose slots cannot be read adds nothing.
                try
                {
                    var slots = st.ItemSlots;
                    for (int i = 0; slots != null && i < slots.Count; i++)
                        if (Shippable(slots[i], out var inst, out var qty) && inst.Definition != null
                            && inst.Definition.TryCast<StorableItemDefinition>() != null) total += qty;
                }
                catch { }
            }
            return total;
        }

        // Keeps one pick-up point per property that owns a courier rack, creating and
        // retiring cards as racks appear, fill or are bulldozed.
        internal static void SyncShops()
        {
            if (app == null) return;

            // Maps each lower-cased property code to the property and its item count. It stays
            // empty when the service is not usable, which makes every existing shop obsolete.
            var want = new Dictionary<string, KeyValuePair<Property, int>>();
            if (Usable)
            {
                var owned = Property.OwnedProperties;
                if (owned != null)
                    for (int i = 0; i < owned.Count; i++)
                    {
                        var p = owned[i];
                        if (p == null || string.IsNullOrEmpty(p.PropertyCode)) continue;
                        var storages = SourceStorages(p);
                        if (storages.Count == 0) continue;
                        // Properties without a matching rack are never added, so they get no card.
                        want[p.PropertyCode.ToLowerInvariant()] = new KeyValuePair<Property, int>(p, CountItems(storages));
                    }
            }

            // Obsolete shops are collected first and destroyed afterwards, because DestroyShop
            // removes entries from shops.
            var obsolete = new List<Shop>();
            foreach (var shop in shops.Values)
            {
                // A wanted shop has its stale timer reset, so it is never removed partway through
                // a countdown.
                if (want.ContainsKey(shop.Code)) { shop.StaleSince = -1f; continue; }
                if (SafeToRemove(shop)) obsolete.Add(shop);
            }
            foreach (var shop in obsolete) DestroyShop(shop);

            foreach (var kv in want)
            {
                Shop s;
                // CreateShop returns null while there is no template, and the next sync tries
                // again.
                if (!shops.TryGetValue(kv.Key, out s)) s = CreateShop(kv.Value.Key);
                if (s != null) RefreshTexts(s, kv.Value.Value);
            }

            // The hint is shown only when the service is usable and no property has a rack; it is
            // destroyed as soon as either condition changes.
            bool wantHint = Usable && want.Count == 0;
            if (wantHint && hintCard == null)
            {
                var tpl = TemplateElement();
                if (tpl != null) { hintCard = CloneCard(tpl, "SupplyRun Hint Button", Config.ServiceName,
                    "Name a storage rack \"" + Config.RackName + "\" to ship from it", out _, out _); }
            }
            else if (!wantHint && hintCard != null) { DestroyCard(hintCard); hintCard = null; }
        }

        // ---- Catalog ----

        private static void ClearRows(Shop s)
        {
            // Walks the children backwards while destroying them. Only children that hold a
            // ListingEntry are removed, and each is hidden before the deferred Destroy so it
            // disappears from view at once.
            var panel = s.Panel;
            var list = panel.ListingContainer;
            if (list != null)
                for (int i = list.childCount - 1; i >= 0; i--)
                {
                    var child = list.GetChild(i);
                    if (child.GetComponent<ListingEntry>() == null) continue;
                    // Remove each one from the navigation properly or the panel is
                    // left with dead selectables.
                    try
                    {
                        var sel = child.GetComponent<UISelectable>();
                        if (sel != null && panel._entriesPanel != null) panel._entriesPanel.RemoveSelectable(sel, false);
                    }
                    catch { }
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            // The game's entry list, our rows and any temporary definitions are cleared together,
            // so they stay in step.
            if (panel.listingEntries != null) panel.listingEntries.Clear();
            s.Rows.Clear();
            DestroyTempDefinitions(s);
        }

        // Builds our own catalog entries. Each listing has stock capped at what the
        // rack holds, so nothing can ever be ordered that is not there.
        internal static void BuildCatalog(Shop s)
        {
            // Rebuilds everything on each open: the old rows go, the racks are read again and each
            // distinct item becomes a new entry.
            ClearRows(s);
            var panel = s.Panel;
            s.Storages = SourceStorages(s.Source);

            foreach (var row in ScanRows(s.Storages))
            {
                var def = row.Definition;

                // A locked definition is replaced by a temporary copy without the
                // level requirement, so the shared definition is never changed.
                try
                {
                    // Only a locked definition is copied; an unlocked one is listed as it is.
                    if (!def.IsUnlocked)
                    {
                        var copy = UnityEngine.Object.Instantiate(row.Definition);
                        copy.RequiresLevelToPurchase = false;
                        s.TempDefinitions.Add(copy);
                        def = copy;
                    }
                }
                catch (Exception e)
                {
                    // If the copy fails, the original definition is listed.
                    Core.Log.Warning("Courier: could not prepare '" + row.Name + "': " + e.Message);
                }

                var listing = new ShopListing();
                listing.name = row.Name;
                listing.Item = def;
                // A fixed price of zero.
                listing.OverridePrice = true;
                listing.OverriddenPrice = 0f;
                listing.LimitedStock = true;
                // Default and current stock are both set to the rack's count, so the game's stock
                // limit caps the quantity that can be selected.
                listing.DefaultStock = row.Available;
                listing.CurrentStock = row.Available;
                listing.CanBeDelivered = true;
                // The variable names are empty strings, not null.
                listing.StockVariableName = "";
                listing.PurchasedQuantityVariableName = "";
                listing.ConditionalVisibilityVariableName = "";

                // The price is overridden to zero; the price label shows how many
                // are ready instead.
                var go = UnityEngine.Object.Instantiate(panel.ListingEntryPrefab.gameObject, panel.ListingContainer);
                // The entry is activated and initialised from the listing, then its labels and
                // icon are overwritten with the row's own values.
                go.SetActive(true);
                var entry = go.GetComponent<ListingEntry>();
                entry.Initialize(listing);
                if (entry.ItemNameLabel != null) entry.ItemNameLabel.text = row.Label;
                if (entry.ItemPriceLabel != null) entry.ItemPriceLabel.text = ReadyText(row);
                if (entry.Icon != null && row.Icon != null) entry.Icon.sprite = row.Icon;
                row.Entry = entry;

                // The closure captures this shop and row, so each entry's quantity check uses its
                // own Available.
                entry.onQuantityChanged.AddListener((UnityEngine.Events.UnityAction)new System.Action(() => OnQuantityChanged(s, row)));

                // Row clones are not navigable controls of their own; without this
                // they would be skipped by the joystick and the Quantity stepper
                // could not be reached.
                try
                {
                    var sel = go.GetComponent<UISelectable>();
                    if (sel != null && panel._entriesPanel != null) panel._entriesPanel.AddSelectable(sel);
                }
                catch { }
                // Adding the entry to the game's listingEntries lets the game's cart and order
                // button see it; Rows is filled in the same order.
                panel.listingEntries.Add(entry);
                s.Rows.Add(row);
            }

            // Forces the layout to rebuild so the new entries are positioned at once.
            try { UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(panel.ListingContainer); } catch { }
            // Clearing both caches makes the van choice and the next EnsureVan check fresh.
            cachedVanUntil = 0f;
            s.NextVanCheck = 0f;
            AssignVan(s, PickVan());
            // The subtitle count comes from the same racks the catalog was built from.
            RefreshTexts(s, CountItems(s.Storages));
        }

        /// <summary>
        /// A selection above Available is set back to Available, so with 3 ready a step to 4
        /// returns to 3; otherwise the panel's cart and order button are refreshed.
        /// </summary>
        private static void OnQuantityChanged(Shop s, Row row)
        {
            try
            {
                if (row.Entry == null || s.Panel == null) return;

                // stock is the rack's actual contents, so stepping up is capped here
                if (row.Entry.SelectedQuantity > row.Available) { row.Entry.SetQuantity(row.Available, true); return; }
                s.Panel.RefreshCart();
                s.Panel.RefreshOrderButton();
            }
            catch (Exception e)
            {
                Core.Log.Warning("Courier: quantity change failed: " + e.Message);
            }
        }

        // ---- Opening and ordering ----

        internal static void OpenShop(Shop s)
        {
            // The catalog is built before app.OpenShop, so the panel opens with our entries. The
            // fee label and cart are refreshed after opening, and every failure is logged rather
            // than thrown.
            try
            {
                if (app == null || !Usable) return;

                BuildCatalog(s);
                app.OpenShop(s.Panel);

                if (s.Panel.DeliveryFeeLabel != null)
                    s.Panel.DeliveryFeeLabel.text = MoneyManager.FormatAmount(Config.DeliveryFee, false, false);

                s.Panel.RefreshCart();
                s.Panel.RefreshOrderButton();
            }
            catch (Exception e) { Core.Log.Warning("Courier: could not open pick-up point: " + e); }
        }

        /// <summary>
        /// True as soon as any row's entry has a quantity above zero.
        /// </summary>
        internal static bool CartHasItems(Shop s)
        {
            for (int i = 0; i < s.Rows.Count; i++)
            {
                var e = s.Rows[i].Entry;
                if (e != null && e.SelectedQuantity > 0) return true;
            }
            return false;
        }

        // Why an order cannot be placed right now, for the button's own notice.
        // Null when it can.
        internal static string BlockReason(Shop s)
        {
            // The checks run in a fixed order and the first failure wins: a non-host sees the host
            // message even when the rack is empty. The van check uses the half-second cache.
            if (!Game.IsHost) return "Only the host can book the courier";
            if (!State.Unlocked) return "Courier service is not set up";
            if (s.Rows.Count == 0)
            {
                return Config.RequireRack
                    ? "The \"" + Config.RackName + "\" rack here is empty"
                    : "Nothing in storage here";
            }
            if (AnyInUse(s.Storages)) return "Someone is using the rack";
            if (PickVanCached() == null) return "All delivery vans are out";
            return null;
        }

        /// <summary>
        /// Re-reads the racks at click time and stops if one is in use or any selection exceeds the
        /// current stock. It then assigns a free van, builds the run's lines and submits the order.
        /// Items leave the racks only once a delivery id has been captured.
        /// </summary>
        private static void PlaceOrder(Shop s)
        {
            try
            {
                if (!Usable || s.Panel == null) return;
                var panel = s.Panel;

                var storages = SourceStorages(s.Source);
                s.Storages = storages;
                if (AnyInUse(storages))
                {
                    Core.Log.Msg("Courier: the rack is being used by a player, order not placed.");
                    panel.RefreshOrderButton();
                    return;
                }

                // A fresh scan, compared against the rows the page was built from.
                var now = ScanRows(storages);

                // Never commit more than the rack really holds, even if stock was
                // out of date when the page was opened.
                bool clamped = false;
                foreach (var row in s.Rows)
                {
                    int actual = 0;
                    foreach (var fresh in now)
                        if (fresh.Key == row.Key) { actual = fresh.Available; break; }
                    if (actual != row.Available)
                    {
                        row.Available = actual;
                        if (row.Entry != null && row.Entry.ItemPriceLabel != null)
                            row.Entry.ItemPriceLabel.text = ReadyText(row);
                    }
                    if (row.Entry != null && row.Entry.SelectedQuantity > actual)
                    {
                        row.Entry.SetQuantity(actual, true);
                        clamped = true;
                    }
                }
                // When any quantity was lowered, it stops so the player sees the adjusted cart and
                // has to press the button again.
                if (clamped)
                {
                    Core.Log.Msg("Courier: the rack holds less than was selected, quantities were adjusted. Order not placed yet.");
                    panel.RefreshCart();
                    panel.RefreshOrderButton();
                    return;
                }

                // Only ever assign a free van.
                cachedVanUntil = 0f;
                var van = PickVan();
                if (van == null) { panel.RefreshOrderButton(); return; }
                AssignVan(s, van);

                // The run records the source code, the title and the chosen van; OnDeliveryCreated
                // later overwrites VanShop with the delivery's own store name.
                var run = new CourierRun();
                run.SourceCode = s.Code;
                run.SourceName = s.Title;
                run.VanShop = van.ShopName;

                // Build the lines from the selected entries, keeping each row so it
                // can be taken off the rack once the order is booked.
                var picked = new List<KeyValuePair<Row, ManifestLine>>();
                var entries = panel.listingEntries;
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    if (entry == null) continue;

                    int quantity = entry.SelectedQuantity;
                    if (quantity <= 0) continue;

                    Row row = null;
                    // Entries are matched to rows by native pointer; an entry with no matching row
                    // is skipped.
                    foreach (var r in s.Rows) if (r.Entry != null && r.Entry.Pointer == entry.Pointer) { row = r; break; }
                    if (row == null) continue;

                    // ItemJson is the row's one-count serialization, which Rebuild and
                    // ApplyRunLabel deserialize later.
                    var line = new ManifestLine { ItemId = row.ItemId, ItemJson = row.Key, Name = row.Name, Quantity = quantity };
                    run.Lines.Add(line);
                    picked.Add(new KeyValuePair<Row, ManifestLine>(row, line));
                }

                if (run.Lines.Count == 0) { panel.RefreshOrderButton(); return; }

                // Setting pendingRun and Submitting just before the submit, and clearing them in
                // finally, limits OnDeliveryCreated to deliveries created during this call.
                Exception error = null;
                pendingRun = run;
                capturedId = null;
                Submitting = s;
                try { panel.SubmitOrder(""); }
                catch (Exception e) { error = e; }
                finally { Submitting = null; pendingRun = null; }

                // No captured id means no delivery was booked, whether or not an exception
                // occurred, and nothing is taken off the racks.
                if (capturedId == null)
                {
                    if (error != null) Core.Log.Warning("Courier: the order could not be submitted: " + error);
                    else Core.Log.Msg("Courier: the order was not accepted (see the note under the order button).");
                    panel.RefreshOrderButton();
                    return;
                }

                // The order is booked: take its items off the rack, and never ship
                // more than actually left it.
                foreach (var pair in picked)
                {
                    int wanted = pair.Value.Quantity;
                    int taken = RemoveFromSource(storages, pair.Key, wanted);
                    if (taken != wanted)
                    {
                        Core.Log.Warning("Courier: expected to pick up " + wanted + "x " + pair.Key.Name +
                                         " but only " + taken + " left the rack.");
                        pair.Value.Quantity = taken;
                    }
                }
                // Lines whose quantity ended up at zero are dropped from the run.
                run.Lines.RemoveAll(l => l.Quantity <= 0);

                if (error != null)
                    Core.Log.Warning("Courier: the order went out but the game reported an error afterwards: " + error.Message);

                Core.Log.Msg("Courier: run " + capturedId + " booked from '" + s.Title + "' with " +
                             run.Lines.Count + " line(s), using the " + van.ShopName + " van.");
                // The chosen van is now busy, so the cache is cleared again.
                cachedVanUntil = 0f;
            }
            catch (Exception e) { Core.Log.Warning("Courier: order failed: " + e); }
        }

        // Called the moment the delivery for the pending run is created, so the id
        // is recorded before anything depends on it.
        internal static void OnDeliveryCreated(DeliveryInstance delivery)
        {
            // Deliveries created outside a pending submit are ignored.
            if (pendingRun == null || delivery == null) return;
            capturedId = delivery.DeliveryID;
            // The run takes the store name the game actually gave the delivery.
            pendingRun.VanShop = delivery.StoreName;
            State.Data.Runs[capturedId] = pendingRun;
        }

        /// <summary>
        /// Returns false for a null or empty id and otherwise looks the id up among the saved runs.
        /// </summary>
        internal static bool TryGetRun(string deliveryId, out CourierRun run)
        {
            run = null;
            if (string.IsNullOrEmpty(deliveryId)) return false;
            return State.Data.Runs.TryGetValue(deliveryId, out run);
        }

        // ---- Loading the van ----

        // A fresh live copy of what was stocked: the saved serialization first,
        // then the item's own definition. Never a shared reference.
        private static ItemInstance Rebuild(ManifestLine line)
        {
            // The saved JSON is tried first because it keeps the item's own data, such as quality.
            ItemInstance inst = null;
            try { inst = ItemDeserializer.LoadItem(line.ItemJson); }
            catch (Exception e) { Core.Log.Warning("Courier: could not rebuild '" + line.Name + "': " + e.Message); }
            if (inst != null) return inst;

            try
            {
                var def = Registry.GetItem(line.ItemId);
                // The fallback is a default instance of one, so any saved data is lost; this is
                // why a warning is logged.
                if (def != null) inst = def.GetDefaultInstance(1);
            }
            catch { }
            if (inst != null)
                Core.Log.Warning("Courier: '" + line.Name + "' is delivered as a plain '" + line.ItemId + "'.");
            else
                Core.Log.Error("Courier: '" + line.Name + "' could not be delivered at all.");
            // Null when both attempts fail; LoadVan then skips the line.
            return inst;
        }

        // Puts up to `quantity` copies of `item` into `storage`, topping up existing
        // matching slots first. Returns how many actually fit.
        internal static int Store(StorageEntity storage, ItemInstance item, int quantity)
        {
            // Returns 0 without touching anything when there are no slots, no item or a quantity
            // of zero or less.
            int left = quantity;
            var slots = storage != null ? storage.ItemSlots : null;
            if (slots == null || item == null || quantity <= 0) return 0;

            // Serialized lazily, only once a stack with the same ID is found.
            string wantedKey = null;

            // Two passes: merge with matching stacks first, then fill empty slots.
            for (int pass = 0; pass < 2 && left > 0; pass++)
            {
                for (int i = 0; i < slots.Count && left > 0; i++)
                {
                    var slot = slots[i];
                    if (slot == null) continue;

                    var existing = slot.ItemInstance;
                    int existingQty = existing != null ? slot.Quantity : 0;
                    bool isEmpty = existing == null || existingQty <= 0;
                    // Pass 0 visits only occupied slots and pass 1 only empty ones. Storing 8 when
                    // one matching stack has room for 5 puts 5 there, then 3 into the first empty
                    // slot.
                    if (isEmpty != (pass == 1)) continue;

                    if (!isEmpty)
                    {
                        if (existing.ID != item.ID) continue;
                        if (wantedKey == null) wantedKey = KeyOf(item);
                        if (KeyOf(existing) != wantedKey) continue;
                    }

                    int fit;
                    // A capacity read that throws counts as 0, and the slot is skipped.
                    try { fit = slot.GetCapacityForItem(item, true); } catch { fit = 0; }
                    if (fit <= 0) continue;

                    int put = Math.Min(fit, left);
                    // An empty slot gets a fresh copy of the item with the count put; an occupied
                    // one has its quantity raised.
                    if (isEmpty) slot.SetStoredItem(item.GetCopy(put), false);
                    else slot.ChangeQuantity(put, false);
                    // Count only what actually landed in the slot.
                    int after;
                    try { after = slot.ItemInstance != null ? slot.Quantity : 0; } catch { after = existingQty; }
                    // The stored amount is the rise in the slot's count: existing 5, put 3 and 8
                    // afterwards gives 3.
                    int stored = Math.Max(0, Math.Min(put, after - existingQty));
                    left -= stored;
                }
            }
            return quantity - left;
        }

        // Loads one run into its van. Returns true when the van storage was loaded.
        // A run with nothing stored is still counted as loaded.
        internal static bool LoadVan(DeliveryInstance delivery, CourierRun run)
        {
            // Returns false only when the van's storage cannot be found. Otherwise the run is
            // marked loaded before the lines are stored, and it returns true even when nothing
            // fitted.
            var van = VanFor(delivery.StoreName);
            var storage = van != null && van.Vehicle != null ? van.Vehicle.Storage : null;
            if (storage == null)
            {
                Core.Log.Warning("Courier: no van storage for '" + delivery.StoreName + "', falling back to default loading.");
                return false;
            }

            run.Loaded = true;
            int loaded = 0;
            foreach (var line in run.Lines)
            {
                // Each line is rebuilt into a fresh instance; a line that cannot be rebuilt is
                // skipped, and its count is neither loaded nor returned.
                var item = Rebuild(line);
                if (item == null) continue;

                int put = 0;
                try { put = Store(storage, item, line.Quantity); }
                catch (Exception e) { Core.Log.Warning("Courier: loading " + line.Name + " failed: " + e.Message); }
                loaded += put;

                // Nothing may be lost: what did not fit goes back to the source rack.
                int left = line.Quantity - put;
                if (left > 0)
                {
                    Core.Log.Warning("Courier: " + left + "x " + line.Name + " did not fit in the van and goes back to the rack.");
                    // Items that do not fit are returned through ReturnToSource; failures there
                    // are logged as errors.
                    try { ReturnToSource(run, item, left); }
                    catch (Exception e) { Core.Log.Error("Courier: " + left + "x " + line.Name + " could not be returned: " + e.Message); }
                }
            }
            Core.Log.Msg("Courier: van loaded with " + loaded + " item(s) for run " + delivery.DeliveryID + ".");
            return true;
        }

        private static void ReturnToSource(CourierRun run, ItemInstance item, int quantity)
        {
            // Fills the source property's racks in order; when the property is no longer owned, or
            // the racks are full, the remainder is only logged.
            var src = FindProperty(run.SourceCode);
            if (src != null)
            {
                foreach (var storage in SourceStorages(src))
                {
                    if (quantity <= 0) break;
                    quantity -= Store(storage, item, quantity);
                }
            }
            if (quantity > 0)
                Core.Log.Error("Courier: " + quantity + "x " + item.ID + " could not be returned to the rack (no room).");
        }

        // ---- Status board and cards ----

        internal static void ApplyRunLabel(DeliveryStatusDisplay display, CourierRun run, bool items)
        {
            // Sets the run's label and description on a status display; when items is true it also
            // fills the item entries with each line's name, quantity and icon.
            if (display == null) return;

            var label = RunLabel(run);
            if (display.ShopLabel != null)
            {
                display.ShopLabel.text = label;
                // The label colour is the accent shifted 35 percent toward white.
                display.ShopLabel.color = Color.Lerp(Config.Accent, Color.white, 0.35f);
            }
            if (display._shopDescriptionLabel != null)
                display._shopDescriptionLabel.text = "Your own stock, moved between properties";

            if (!items || display.ItemEntryContainer == null) return;
            var entries = display.ItemEntryContainer.GetComponentsInChildren<Il2CppScheduleOne.UI.Items.ItemEntryUI>(true);
            var manifest = display.DeliveryInstance != null ? display.DeliveryInstance.Items : null;
            // The count comes from the delivery's own item array when there is one, otherwise from
            // the run's lines.
            int total = manifest != null ? manifest.Length : run.Lines.Count;
            if (total != run.Lines.Count) return; // Refresh repopulated it; not ours to touch.

            // The game caps what it shows at _maxItemsShown, with the last slot acting
            // as an "and N more" line. Fill the shown entries from the end of the list
            // so that line is left untouched.
            int maxShown = display._maxItemsShown;
            // With maxShown 5 and 8 lines, 5 are shown and 4 are filled, leaving the fifth as the
            // "more" line. With 3 lines and 5 entries, the offset is 2 and entries 2 to 4 are
            // filled.
            bool cappedShown = maxShown > 0 && total > maxShown;
            int shown = cappedShown ? maxShown : total;
            int count = cappedShown ? maxShown - 1 : total;
            int offset = entries.Length - shown;
            if (offset < 0) return;

            for (int i = 0; i < count; i++)
            {
                var line = run.Lines[i];
                Sprite icon = null;
                // An icon that cannot be loaded leaves the entry as the game set it.
                try { var item = ItemDeserializer.LoadItem(line.ItemJson); if (item != null) icon = item.Icon; }
                catch { }
                if (icon != null) entries[offset + i].Set(line.Name, line.Quantity, icon);
            }
        }

        // Restores the run label on status displays whose text the game has replaced.
        private static void RelabelDisplays()
        {
            // Runs every tick, but calls ApplyRunLabel only on displays whose label no longer
            // matches the run's.
            if (app == null || State.Data.Runs.Count == 0) return;

            var list = app.statusDisplays;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var display = list[i];
                if (display == null || display.DeliveryInstance == null) continue;

                CourierRun run;
                if (!TryGetRun(display.DeliveryInstance.DeliveryID, out run)) continue;

                if (display.ShopLabel != null && display.ShopLabel.text != RunLabel(run))
                    ApplyRunLabel(display, run, true);
            }
        }

        // Drops runs whose delivery no longer exists.
        private static void PruneRuns()
        {
            // Waits until the game reports it is loaded and at least 10 seconds have passed, then
            // removes every run whose id is not among the current deliveries.
            if (State.Data.Runs.Count == 0) return;
            var load = Game.Load;
            var dm = Game.Deliveries;
            if (load == null || dm == null || !load.IsGameLoaded || load.TimeSinceGameLoaded < 10f) return;

            var alive = new HashSet<string>();
            var deliveries = dm.Deliveries;
            for (int i = 0; i < deliveries.Count; i++)
                if (deliveries[i] != null) alive.Add(deliveries[i].DeliveryID);

            // Dead ids are collected first and removed afterwards, so the dictionary is not
            // changed during enumeration.
            var dead = new List<string>();
            foreach (var id in State.Data.Runs.Keys)
                if (!alive.Contains(id)) dead.Add(id);
            foreach (var id in dead) State.Data.Runs.Remove(id);
        }

        // Called from Core.Tick while in a game. A rebuilt scene brings another app instance, and
        // the references into the old one go first.
        internal static void Tick()
        {
            try
            {
                var current = Game.App;
                // ReferenceEquals checks whether a reference is held at all, without any
                // overloaded equality. When one is held and the current app is gone or has a
                // different pointer, Forget drops the old state before the new app is adopted.
                if (!ReferenceEquals(app, null) && (current == null || app.Pointer != current.Pointer)) Forget();
                app = current;
                if (app == null) return;

                // Syncing reads every rack, so it runs once a second; pruning every five.
                if (Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 1f; SyncShops(); }
                if (Time.unscaledTime >= nextPrune) { nextPrune = Time.unscaledTime + 5f; PruneRuns(); }
                // EnsureVan runs only for panels that are open, and throttles itself.
                foreach (var s in shops.Values)
                    if (s.Panel != null && s.Panel.IsOpen) EnsureVan(s);
                RelabelDisplays();
            }
            catch (Exception e) { Core.Log.Warning("Courier: tick failed: " + e.Message); }
        }

        // Drops every reference, for when the app's UI is being torn down.
        internal static void Forget()
        {
            // Clears references only; no game objects are destroyed, and the sync and prune timers
            // are kept.
            shops.Clear();
            byPanel.Clear();
            hintCard = null;
            app = null;
            cachedVan = null;
            cachedVanUntil = 0f;
        }

        internal static void Teardown()
        {
            // Works over a copy of the values because DestroyShop removes entries from shops; the
            // hint is destroyed as well before Forget clears the rest.
            foreach (var shop in new List<Shop>(shops.Values)) DestroyShop(shop);
            if (hintCard != null) { DestroyCard(hintCard); hintCard = null; }
            Forget();
        }
    }
}
