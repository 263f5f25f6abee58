/*
 * Reads the mod's settings from a MelonLoader preferences category and exposes them as static
 * properties that are clamped, trimmed and defaulted. Until Init has created the entries, each
 * property falls back to the same built-in default that Init registers, so callers can read
 * settings at any time. CustomShopName turns the free-text pick-up point setting into a
 * case-insensitive lookup table. It caches that table and re-parses it only when the raw setting
 * string changes.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace SupplyRunLogic
{
    internal static class Config
    {
        private static MelonPreferences_Category cat;
        private static MelonPreferences_Entry<int> unlockPrice;
        private static MelonPreferences_Entry<int> deliveryFee;
        private static MelonPreferences_Entry<string> rackName;
        private static MelonPreferences_Entry<bool> requireRack;
        private static MelonPreferences_Entry<bool> requireUnlock;
        private static MelonPreferences_Entry<string> serviceName;
        private static MelonPreferences_Entry<string> shopNames;
        private static MelonPreferences_Entry<string> accentColor;

        /// <summary>
        /// A null entry means Init has not run yet. A negative configured value is clamped to zero,
        /// so -50 becomes 0.
        /// </summary>
        internal static int UnlockPrice => unlockPrice == null ? 5000 : Math.Max(0, unlockPrice.Value);
        internal static int DeliveryFee => deliveryFee == null ? 200 : Math.Max(0, deliveryFee.Value);
        /// <summary>
        /// A blank or whitespace-only value falls back to "Courier". Otherwise the value is
        /// trimmed, so "  Courier  " becomes "Courier".
        /// </summary>
        internal static string RackName => rackName == null || string.IsNullOrWhiteSpace(rackName.Value) ? "Courier" : rackName.Value.Trim();
        /// <summary>
        /// A missing entry counts as true, so the stricter rule applies before Init has run.
        /// </summary>
        internal static bool RequireRack => requireRack == null || requireRack.Value;
        internal static bool RequireUnlock => requireUnlock == null || requireUnlock.Value;
        internal static string ServiceName => serviceName == null || string.IsNullOrWhiteSpace(serviceName.Value) ? "Courier" : serviceName.Value.Trim();

        internal static Color Accent
        {
            get
            {
                Color c;
                // If the entry is missing, or the text is not a colour ColorUtility can parse, the
                // fixed colour below is used.
                if (accentColor != null && ColorUtility.TryParseHtmlString(accentColor.Value, out c)) return c;
                // This matches the AccentColor default #8052C7, since 0x80/255 ≈ 0.5, 0x52/255 ≈
                // 0.32 and 0xC7/255 ≈ 0.78.
                return new Color(0.5f, 0.32f, 0.78f, 1f);
            }
        }

        internal static void Init()
        {
            // An existing category is reused, so calling Init more than once does not register a
            // second category.
            cat = MelonPreferences.GetCategory("SupplyRun") ?? MelonPreferences.CreateCategory("SupplyRun");
            // These defaults match the fallbacks the properties above return when an entry is
            // null.
            unlockPrice = Entry("UnlockPrice", 5000, "One-time cash price the Fixer charges to set up the courier service.");
            deliveryFee = Entry("DeliveryFee", 200, "Flat fee per courier run, paid from the bank balance. The cargo itself is free, you already own it.");
            rackName = Entry("CourierRackName", "Courier", "Storage whose name contains this text is a courier pick-up point. Rename a rack with the management clipboard.");
            requireRack = Entry("RequireCourierRack", true, "If true, only storage named after CourierRackName can be shipped from. If false, every storage unit in the property is offered.");
            requireUnlock = Entry("RequireFixerUnlock", true, "If true, the courier must first be bought from the Fixer. If false, it is always available.");
            serviceName = Entry("ServiceName", "Courier", "What the service is called in the Deliveries app.");
            shopNames = Entry("ShopNames", "", "Custom pick-up point names, as propertycode=Name pairs separated by semicolons. Example: bungalow=Stash House;barn=The Farm");
            accentColor = Entry("AccentColor", "#8052C7", "Colour used for courier entries in the Deliveries app (HTML colour).");
        }

        private static MelonPreferences_Entry<T> Entry<T>(string id, T def, string desc)
        {
            // An entry that is already registered is returned with its stored value. Only an
            // unknown id is created with the default and description.
            return cat.GetEntry<T>(id) ?? cat.CreateEntry(id, def, null, desc);
        }

        // "bungalow=Stash House;warehouse=The Shop" - matched first on the property code, then on its name.
        internal static string CustomShopName(string propertyCode, string propertyName)
        {
            // A null setting value is treated as empty, which parses to an empty table and makes
            // every lookup return null.
            string raw = shopNames == null ? "" : (shopNames.Value ?? "");
            // parsedNamesSource starts as null, so the first call always parses, even when the raw
            // string is empty.
            if (raw != parsedNamesSource)
            {
                parsedNamesSource = raw;
                parsedNames = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Both semicolons and newlines separate pairs, and empty segments are dropped.
                foreach (string pair in raw.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    // A pair with no '=' or with nothing before it, such as "=Name", is skipped.
                    if (eq <= 0) continue;
                    string k = pair.Substring(0, eq).Trim();
                    // Only the first '=' splits the pair, so "a=b=c" maps "a" to "b=c".
                    string v = pair.Substring(eq + 1).Trim();
                    // Keys compare case-insensitively and later pairs overwrite earlier ones, so
                    // in "Barn=A;barn=B" the key barn maps to "B".
                    if (k.Length > 0 && v.Length > 0) parsedNames[k] = v;
                }
            }
            string name;
            // The property code is tried before the name. A null return means no custom name is
            // configured for either.
            if (propertyCode != null && parsedNames.TryGetValue(propertyCode, out name)) return name;
            if (propertyName != null && parsedNames.TryGetValue(propertyName, out name)) return name;
            return null;
        }

        /// <summary>
        /// This holds the raw string the cached table was built from and is compared by value on
        /// each call.
        /// </summary>
        private static string parsedNamesSource;
        private static System.Collections.Generic.Dictionary<string, string> parsedNames = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
