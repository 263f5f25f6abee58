/*
 * Holds the courier data for the loaded save: the unlock flag and the in-flight runs keyed by
 * string. It persists this data as JSON in two places. Sync notices when the game's loaded folder
 * changes. LoadFor then prefers the file inside that save folder and falls back to the UserData
 * mirror unless the mirror's stored identity shows it belongs to a different game. Commit writes
 * both copies and runs from the game's save-complete event, which AttachSaveHook wires up; the
 * handler itself runs only on the host. Reset wipes everything when the menu is reached.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppScheduleOne.Persistence;
namespace SupplyRunLogic
{
    internal class ManifestLine
    {
        public string ItemJson { get; set; }
        public string ItemId { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
    }

    internal class CourierRun
    {
        public List<ManifestLine> Lines { get; set; } = new List<ManifestLine>();
        public string SourceCode { get; set; }
        public string SourceName { get; set; }
        public string VanShop { get; set; }
        /// <summary>
        /// JsonIgnore keeps this flag out of the file, so every run read back from disk starts with
        /// Loaded false.
        /// </summary>
        [JsonIgnore] public bool Loaded { get; set; }
    }

    internal class SaveData
    {
        /// <summary>
        /// This is the organisation name plus creation time written by Commit, used to tell whether
        /// a mirror belongs to the game now in the slot.
        /// </summary>
        public string Identity { get; set; }
        public bool Unlocked { get; set; }
        public Dictionary<string, CourierRun> Runs { get; set; } = new Dictionary<string, CourierRun>();
    }

    // The unlock and in-flight runs live with the save, in a file inside the save folder, and are rewritten
    // immediately after every successful save, so that "Continue" on the title screen restores them by itself.
    // UserData keeps a mirror because the game can load the folder the player browses to (e.g. "Copy of Save 1")
    // while the originals sit untouched under the real save id: the mirror lets an edited save come back as-is.
    internal static class State
    {
        internal static SaveData Data = new SaveData();
        internal static string CurrentKey => currentKey;

        /// <summary>
        /// When RequireUnlock is off, the service counts as unlocked whatever the saved flag says.
        /// </summary>
        internal static bool Unlocked => !Config.RequireUnlock || Data.Unlocked;

        private const string InSaveFile = "SupplyRun.json";

        private static string loadedPath;
        private static string currentKey;

        private static string Dir => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "SupplyRun");

        private static string FileFor(string key)
        {
            // Each character that is invalid in a file name is replaced with '_', so the key
            // always maps to a usable file name.
            foreach (char c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
            return Path.Combine(Dir, key + ".json");
        }

        // "UserData/Save_1/Save_42" -> "Save_1_Save_42"
        private static string KeyOf(string saveFolder)
        {
            string[] parts = saveFolder.Replace('\\', '/').TrimEnd('/').Split('/');
            // Separators are normalised and a trailing slash is trimmed before joining the last
            // two segments, so "C:\Saves\Save_1\" gives "Saves_Save_1". A single segment such as
            // "Save_1" is used unchanged.
            return parts.Length >= 2 ? parts[parts.Length - 2] + "_" + parts[parts.Length - 1] : parts[parts.Length - 1];
        }

        private static string CurrentIdentity(out string legacy)
        {
            legacy = null;
            try
            {
                SaveInfo info = Game.Load != null ? Game.Load.ActiveSaveInfo : null;
                if (info == null) return null;
                Il2CppSystem.DateTime d = info.DateCreated;
                // This second form uses the date's default ToString and is accepted by LoadFor as
                // an alternative match. Any failure while building it leaves it null.
                try { legacy = info.OrganisationName + "|" + d.ToString(); } catch { }
                // Zero-padded fixed-width fields give a yyyyMMddHHmmss string whose format does
                // not depend on the date's ToString.
                return info.OrganisationName + "|" + d.Year.ToString("D4") + d.Month.ToString("D2") + d.Day.ToString("D2")
                    + d.Hour.ToString("D2") + d.Minute.ToString("D2") + d.Second.ToString("D2");
            }
            catch { return null; }
        }

        /// <summary>
        /// Clearing loadedPath makes the next Sync treat any loaded folder as new and reload it.
        /// </summary>
        internal static void Reset() { loadedPath = null; currentKey = null; Data = new SaveData(); }

        internal static void Sync()
        {
            LoadManager load = Game.Load;
            if (load == null) return;

            string path;
            try { path = load.LoadedGameFolderPath; }
            catch { return; }
            // An empty or unreadable path means no save has been loaded yet.
            if (string.IsNullOrEmpty(path)) return;

            // The state is reloaded only when the folder changes, so the per-tick Sync leaves
            // in-memory edits alone.
            if (path == loadedPath) return;
            loadedPath = path;
            LoadFor(path);
        }

        private static SaveData Read(string file)
        {
            try
            {
                if (!File.Exists(file)) return null;
                SaveData d = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(file));
                if (d == null) return null;
                // A file missing Runs or Lines gets empty collections, so callers can iterate
                // without null checks.
                if (d.Runs == null) d.Runs = new Dictionary<string, CourierRun>();
                foreach (CourierRun r in d.Runs.Values) if (r.Lines == null) r.Lines = new List<ManifestLine>();
                return d;
            }
            catch (Exception ex)
            {
                // A read or parse failure is logged and treated like a missing file, so a bad
                // in-save file falls through to the mirror.
                Core.Log.Warning("Courier: could not read " + file + ": " + ex.Message);
                return null;
            }
        }

        private static void LoadFor(string saveFolder)
        {
            currentKey = KeyOf(saveFolder);
            // Data is reset first so nothing carries over from the previous save when neither file
            // can be read.
            Data = new SaveData();
            string source = "none";

            SaveData inSave = Read(Path.Combine(saveFolder, InSaveFile));
            if (inSave != null)
            {
                Data = inSave;
                source = "save folder";
            }
            else
            {
                SaveData fallback = Read(FileFor(currentKey));
                if (fallback != null)
                {
                    string legacy;
                    string identity = CurrentIdentity(out legacy);
                    // The mirror is rejected only when both identities are known and the stored
                    // one matches neither current form. A mirror with no Identity, or a game whose
                    // identity cannot be read, is accepted.
                    if (fallback.Identity != null && identity != null && fallback.Identity != identity && fallback.Identity != legacy)
                    {
                        Core.Log.Msg("Courier: a different game now uses save slot '" + currentKey + "', starting with a clean courier state.");
                    }
                    else
                    {
                        Data = fallback;
                        source = "UserData";
                    }
                }
            }
            Core.Log.Msg("Courier: state for '" + currentKey + "' (from " + source + "): unlocked=" + Data.Unlocked + ", runs in progress=" + Data.Runs.Count + ".");
        }

        internal static void Commit()
        {
            // Nothing is written until Sync has loaded a save, so menu-time state is never stored
            // under an empty key.
            if (string.IsNullOrEmpty(currentKey) || string.IsNullOrEmpty(loadedPath)) return;
            string json;
            try
            {
                string legacy;
                string identity = CurrentIdentity(out legacy);
                // The identity is re-stamped on every commit. If it cannot be read, the previous
                // value is kept.
                if (identity != null) Data.Identity = identity;
                json = JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                Core.Log.Warning("Courier: could not serialise state: " + ex.Message);
                return;
            }

            // The mirror is written first. A failure there is only logged, and the save-folder
            // copy is still attempted.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(FileFor(currentKey), json); }
            catch (Exception ex) { Core.Log.Warning("Courier: could not write state to UserData: " + ex.Message); }

            try
            {
                // The save folder is written only if it still exists; it is never created here.
                if (Directory.Exists(loadedPath)) File.WriteAllText(Path.Combine(loadedPath, InSaveFile), json);
            }
            catch (Exception ex) { Core.Log.Warning("Courier: could not write state to the save folder: " + ex.Message); }
        }

        private static SaveManager hookedManager;
        private static UnityEngine.Events.UnityAction saveListener;

        // onSaveComplete is a persistent UnityEvent, so the listener is dropped whenever the menu destroys the
        // SaveManager. It is therefore re-attached from the tick once a game is loaded, and re-pointed if the
        // game spawns a fresh SaveManager after a load.
        internal static void AttachSaveHook()
        {
            SaveManager sm = Game.Save;
            if (sm == null) return;
            // Native pointers are compared so the same manager does not get another listener every
            // tick, while a newly spawned manager does get hooked.
            if (hookedManager != null && hookedManager.Pointer == sm.Pointer) return;
            // The delegate is created once and reused, so RemoveListener in DetachSaveHook is
            // given the same instance that was added.
            if (saveListener == null) saveListener = (UnityEngine.Events.UnityAction)(System.Action)OnGameSaved;
            sm.onSaveComplete.AddListener(saveListener);
            hookedManager = sm;
        }

        internal static void DetachSaveHook()
        {
            try { if (hookedManager != null && saveListener != null) hookedManager.onSaveComplete.RemoveListener(saveListener); }
            catch { }
            // The reference is cleared even when removal throws, so the next AttachSaveHook hooks
            // again.
            hookedManager = null;
        }

        private static void OnGameSaved()
        {
            try
            {
                if (!Game.IsHost) return;
                // Sync runs before Commit, so the write targets the folder loaded now even if the
                // loaded folder changed since the last tick.
                Sync();
                Commit();
            }
            catch (Exception ex) { Core.Log.Warning("Courier: save hook failed: " + ex.Message); }
        }
    }
}
