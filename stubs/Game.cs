// Stand-in for the game's own assemblies (the Il2CppScheduleOne namespaces): items and their saved
// form, storage racks, properties, money, loading and saving, deliveries and their vans, and the
// Fixer's dialogue. Plain versions of the game's rules, enough that the mod's code runs on them.
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne
{
    public class UISelectable : MonoBehaviour
    {
    }

    // A piece of navigation: the selectables a controller moves between.
    public class UIPanel : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<UISelectable> Selectables = new Il2CppSystem.Collections.Generic.List<UISelectable>();

        public void AddSelectable(UISelectable selectable) => Selectables.Add(selectable);
        public void RemoveSelectable(UISelectable selectable, bool destroy) => Selectables.Remove(selectable);
    }

    public class UIScreen : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<UIPanel> Panels = new Il2CppSystem.Collections.Generic.List<UIPanel>();

        public void AddPanel(UIPanel panel) => Panels.Add(panel);
        public void RemovePanel(UIPanel panel) => Panels.Remove(panel);
    }

    public static class Registry
    {
        private static readonly System.Collections.Generic.Dictionary<string, ItemDefinition> items =
            new System.Collections.Generic.Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        public static void Register(ItemDefinition definition) => items[definition.ID] = definition;

        public static ItemDefinition GetItem(string id)
            => id != null && items.TryGetValue(id, out var definition) && definition != null ? definition : null;
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class BaseItemInstance : Il2CppObjectBase
    {
        public ItemDefinition Definition;
        public int Quantity;

        public string ID => Definition.ID;
        public string Name => Definition.Name;
        public Sprite Icon => Definition.Icon;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    using Il2CppScheduleOne.Persistence.Datas;

    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public Sprite Icon;
        public int StackLimit = 10;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;

        // Locked while the player's level is short of it; the stand-in player has no level.
        public bool IsUnlocked => !RequiresLevelToPurchase;
    }

    public enum EQuality
    {
        Poor,
        Standard,
        Premium
    }

    public class ItemInstance : Core.Items.Framework.BaseItemInstance
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)MemberwiseClone();
            copy.NewPointer();
            if (overrideQuantity != -1) copy.Quantity = overrideQuantity;
            return copy;
        }

        public ItemData GetItemData() => new ItemData { DataType = GetType().Name, ID = ID, Quantity = Quantity, Quality = QualityText };

        protected virtual string QualityText => null;
    }

    public class QualityItemInstance : ItemInstance
    {
        public EQuality Quality;

        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity) { Quality = quality; }

        protected override string QualityText => Quality.ToString();
    }

    public class CashInstance : ItemInstance
    {
        public CashInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance;

        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        public void SetStoredItem(ItemInstance instance, bool _internal) => ItemInstance = instance;

        public void ChangeQuantity(int change, bool _internal)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }

        // The room left in the stack for this item; none for another item.
        public int GetCapacityForItem(ItemInstance item, bool checkPlayerFilters)
        {
            if (ItemInstance == null) return item.Definition.StackLimit;
            return ItemInstance.ID == item.ID ? Math.Max(0, item.Definition.StackLimit - Quantity) : 0;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class SaveData
    {
        public string GetJson(bool prettyPrint = true)
            => JsonSerializer.Serialize(this, GetType(), new JsonSerializerOptions { WriteIndented = prettyPrint });
    }

    public class ItemData : SaveData
    {
        public string DataType { get; set; }
        public string ID { get; set; }
        public int Quantity { get; set; }
        public string Quality { get; set; }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    using Il2CppScheduleOne.Persistence.Datas;

    public static class ItemDeserializer
    {
        // Rebuilds an item from its saved form, through the Registry.
        public static ItemInstance LoadItem(string itemString)
        {
            var data = JsonSerializer.Deserialize<ItemData>(itemString);
            var definition = data == null ? null : Registry.GetItem(data.ID);
            if (definition == null) return null;
            if (data.DataType == nameof(QualityItemInstance)) return new QualityItemInstance(definition, data.Quantity, Enum.Parse<EQuality>(data.Quality));
            if (data.DataType == nameof(CashInstance)) return new CashInstance(definition, data.Quantity);
            return definition.GetDefaultInstance(data.Quantity);
        }
    }

    public class SaveInfo
    {
        public string OrganisationName;
        public Il2CppSystem.DateTime DateCreated;
    }

    public class LoadManager : MonoBehaviour
    {
        public bool IsGameLoaded;
        public string LoadedGameFolderPath;
        public SaveInfo ActiveSaveInfo;
        public float GameLoadedAt;

        public float TimeSinceGameLoaded => Time.time - GameLoadedAt;
    }

    public class SaveManager : MonoBehaviour
    {
        public UnityEvent onSaveComplete = new UnityEvent();
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;

        protected internal override void Awake() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        public UnityEngine.Object CurrentPlayerAccessor;
        public bool IsOpened;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        public string Name;
        // Given with the management clipboard.
        public string ManagementName;

        public string GetManagementName() => ManagementName;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class PlaceableStorageEntity : EntityFramework.BuildableItem
    {
        public StorageEntity StorageEntity;
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();

        public string PropertyCode;
        public string PropertyName;
        public Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem> BuildableItems =
            new Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem>();

        protected internal override void OnDestroy() => OwnedProperties.Remove(this);
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : MonoBehaviour
    {
        public float cashBalance;
        public float onlineBalance;

        // A negative amount is a charge.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateOnlineTransaction(string transactionName, float unitAmount, int quantity, string transactionNote)
            => onlineBalance += unitAmount * quantity;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance += change;

        public static string FormatAmount(float amount, bool showDecimals = false, bool includeColor = false)
            => (amount < 0f ? "-$" : "$") + Math.Abs(amount).ToString(showDecimals ? "N2" : "N0", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public StorageEntity Storage;
    }
}

namespace Il2CppScheduleOne.Delivery
{
    using Il2CppScheduleOne.DevUtilities;
    using Il2CppScheduleOne.UI.Phone.Delivery;
    using Il2CppScheduleOne.UI.Shop;

    public class StringIntPair
    {
        public string String;
        public int Int;
    }

    public class DeliveryInstance : Il2CppObjectBase
    {
        public string DeliveryID;
        public string StoreName;
        public string DestinationCode;
        public Il2CppReferenceArray<StringIntPair> Items;

        // The game's own loading: a default instance of each item into the van of the store.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItemsToDeliveryVehicle()
        {
            StorageEntity storage = null;
            foreach (var shop in ShopInterface.AllShops)
                if (shop != null && shop.ShopName == StoreName && shop.DeliveryVehicle != null) storage = shop.DeliveryVehicle.Vehicle.Storage;
            if (storage == null) return;
            for (int i = 0; i < Items.Length; i++)
            {
                var definition = Registry.GetItem(Items[i].String);
                int left = definition == null ? 0 : Items[i].Int;
                foreach (var slot in storage.ItemSlots)
                {
                    if (left <= 0) break;
                    if (slot.ItemInstance != null) continue;
                    int put = Math.Min(left, definition.StackLimit);
                    slot.SetStoredItem(definition.GetDefaultInstance(put), false);
                    left -= put;
                }
            }
        }
    }

    public class DeliveryManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryInstance> Deliveries = new Il2CppSystem.Collections.Generic.List<DeliveryInstance>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendDelivery(DeliveryInstance delivery)
        {
            Deliveries.Add(delivery);
            if (PlayerSingleton<DeliveryApp>.InstanceExists) PlayerSingleton<DeliveryApp>.Instance.CreateStatusDisplay(delivery);
        }
    }

    public class DeliveryVehicle : MonoBehaviour
    {
        public Vehicles.LandVehicle Vehicle;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class Fixer : MonoBehaviour
    {
        public Dialogue.DialogueController DialogueController;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueController : MonoBehaviour
    {
        public class DialogueChoice
        {
            public string ChoiceText = "";
            public bool Enabled = true;
            public UnityEvent onChoosen = new UnityEvent();
            internal int Priority;
        }

        public Il2CppSystem.Collections.Generic.List<DialogueChoice> Choices = new Il2CppSystem.Collections.Generic.List<DialogueChoice>();

        // Higher priority is listed first.
        public void AddDialogueChoice(DialogueChoice choice, int priority = 0)
        {
            choice.Priority = priority;
            int at = Choices.FindIndex(c => c.Priority < priority);
            Choices.Insert(at < 0 ? Choices.Count : at, choice);
        }
    }
}
