/*
 * Holds plugin settings as an immutable Settings snapshot, and LiveConfig keeps that snapshot in
 * step with the BepInEx config file, the baits text and, on a client, the server's values.
 * Settings validates when it is built and serializes only the fields each enabled feature needs,
 * so Write and Read must keep the same order. LiveConfig rebuilds a snapshot on each config
 * change, keeps the last valid one on error, and raises AuthorityChanged and Refresh when the
 * snapshot differs. While server values are shown, two Harmony prefixes redirect the config file's
 * save and reload to the player's own stored values.
 */
using System;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FishermansFixes
{
    internal sealed class Settings
    {
        internal const string DefaultRodRecipe = "Wood[20],Resin[5]";
        internal const int MaxPacket = 256 * 1024;
        internal readonly bool Bait, Lower, Lock, Rods, Craft, Treasure;
        internal readonly string RodRecipe, Yaml;
        internal readonly BaitCatalog Catalog;

        /// <summary>
        /// Throws FormatException on bad input. The rod recipe is parsed only when rods and craft
        /// are both on, and with bait off the YAML is dropped, so Yaml is empty and Catalog is
        /// empty.
        /// </summary>
        internal Settings(bool bait, bool lower, bool levelLock, bool rods, bool craft, string rodRecipe, bool treasure, string yaml = "")
        {
            if (rodRecipe == null || rodRecipe.Length > 16000) throw new FormatException("Fishingrod Recipe is too long or missing.");
            if (rods && craft) Materials.Parse(rodRecipe);
            Bait = bait; Lower = lower; Lock = levelLock; Rods = rods; Craft = craft;
            // Reads as bait ? (yaml ?? "") : "".
            RodRecipe = rodRecipe; Treasure = treasure; Yaml = bait ? yaml ?? "" : "";
            Catalog = bait && Yaml.Length != 0 ? BaitCatalog.Parse(Yaml) : BaitCatalog.Empty;
        }

        internal Settings WithYaml(string yaml) { return new Settings(Bait, Lower, Lock, Rods, Craft, RodRecipe, Treasure, yaml); }

        /// <summary>
        /// Full comparison, used by Apply to skip snapshots that change nothing.
        /// </summary>
        internal bool Same(Settings s)
        {
            return s != null && Bait == s.Bait && Lower == s.Lower && Lock == s.Lock && Rods == s.Rods && Craft == s.Craft && RodRecipe == s.RodRecipe && Treasure == s.Treasure && Yaml == s.Yaml;
        }

        /// <summary>
        /// Compares only what Write sends: two snapshots with Bait off but different Lower count as
        /// equal, just as a reader would see them.
        /// </summary>
        internal bool SamePacket(Settings s)
        {
            return s != null && Bait == s.Bait && (!Bait || (Lower == s.Lower && Lock == s.Lock && Yaml == s.Yaml)) && Rods == s.Rods && (!Rods || (Craft == s.Craft && (!Craft || RodRecipe == s.RodRecipe))) && Treasure == s.Treasure;
        }

        internal void Write(ZPackage p)
        {
            p.Write(Bait); if (Bait) { p.Write(Lower); p.Write(Lock); p.Write(Yaml); }
            p.Write(Rods); if (Rods) { p.Write(Craft); if (Craft) p.Write(RodRecipe); }
            p.Write(Treasure);
        }

        /// <summary>
        /// Fields that were not sent take defaults (lower on, lock off, craft on, default recipe),
        /// and the constructor validates the received text again.
        /// </summary>
        internal static Settings Read(ZPackage p)
        {
            bool bait = p.ReadBool(), lower = true, levelLock = false, rods, craft = true, treasure;
            string yaml = "", rodRecipe = DefaultRodRecipe;
            if (bait) { lower = p.ReadBool(); levelLock = p.ReadBool(); yaml = p.ReadString(); }
            rods = p.ReadBool();
            if (rods) { craft = p.ReadBool(); if (craft) rodRecipe = p.ReadString(); }
            treasure = p.ReadBool();
            return new Settings(bait, lower, levelLock, rods, craft, rodRecipe, treasure, yaml);
        }
    }

    internal sealed class LiveConfig : IDisposable
    {
        internal static LiveConfig Active;
        private readonly ConfigFile config;
        private readonly ConfigEntry<bool> bait, lower, levelLock, rods, craft, treasure;
        private readonly ConfigEntry<string> rodRecipe;
        private readonly ConfigEntryBase[] entries;
        /// <summary>
        /// The player's serialized values, captured at the first Receive; null while no server
        /// values are shown.
        /// </summary>
        private string[] own;
        private Settings local, remote;
        /// <summary>
        /// error holds the last warning text so the same failure is logged once.
        /// </summary>
        private string yaml = "", error;
        private bool client, received;
        private float nextPoll;
        private DateTime written;
        private long length;
        internal event Action Refresh, AuthorityChanged;

        internal LiveConfig(ConfigFile file)
        {
            config = file;
            bait = Bind("1 - Bait", "Bait", true, "Fish bite the baits that FishermansFixes/baits.yaml gives them.", 3);
            lower = Bind("1 - Bait", "Lower Tier Progression", true, "A bait also catches the fish of the baits of lower biomes.", 2);
            levelLock = Bind("1 - Bait", "Level Lock", true, "A bait needs the Fishing level of its levelUnlock.", 1);
            rods = Bind("2 - Fishingrods", "Fishingrods", true, "Change the FishingRod's recipes.", 3);
            craft = Bind("2 - Fishingrods", "Craftable Fishingrod", true, "Craft the FishingRod at a level 2 Workbench.", 2);
            rodRecipe = Bind("2 - Fishingrods", "Fishingrod Recipe", Settings.DefaultRodRecipe, "Item1[amount],Item2[amount]", 1);
            treasure = Bind("3 - Treasure", "Remove Treasure", true, "The game's own fish give no extra (treasure) drops.", 1);
            entries = new ConfigEntryBase[] { bait, lower, levelLock, rods, craft, rodRecipe, treasure };
            // Falls back to the default recipe when the configured one fails to validate.
            local = Build(rodRecipe.Value) ?? Build(Settings.DefaultRodRecipe);
            // Records the current file stamp so the first poll does not reload an unchanged file.
            Stamp();
            config.SettingChanged += Changed;
            Active = this;
        }

        internal Settings Current { get { return remote ?? local; } }
        internal bool Client { get { return client; } }
        internal bool Ready { get { return !client || received; } }

        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, int order)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order }));
        }

        /// <summary>
        /// Returns null on failure so Apply keeps the last valid snapshot.
        /// </summary>
        private Settings Build(string recipe)
        {
            try
            {
                Settings s = new Settings(bait.Value, lower.Value, levelLock.Value, rods.Value, craft.Value, recipe, treasure.Value, yaml);
                error = null; return s;
            }
            catch (FormatException e)
            {
                if (error != e.Message) Plugin.Warn("Settings were not applied; keeping the last valid ones: " + e.Message);
                error = e.Message; return null;
            }
        }

        private void Apply(Settings next)
        {
            if (next == null || next.Same(local)) return;
            local = next;
            AuthorityChanged?.Invoke(); Refresh?.Invoke();
        }

        /// <summary>
        /// Edits are ignored while client is set, because the entries then mirror the server.
        /// </summary>
        private void Changed(object sender, EventArgs e) { if (!client) Apply(Build(rodRecipe.Value)); }

        /// <summary>
        /// WithYaml throws before yaml is assigned, so a bad baits text reaches the caller and the
        /// previous text stays in use.
        /// </summary>
        internal void SetYaml(string text)
        {
            Settings next = local.WithYaml(text);
            yaml = text; Apply(next);
        }

        /// <summary>
        /// own is cleared before the entries are restored, so ReloadOwn no longer redirects and
        /// SetSerializedValue writes the real entries. Leaving client mode then rebuilds local from
        /// those restored values.
        /// </summary>
        internal void SetClient(bool value)
        {
            if (client == value) return;
            string[] values = own; own = null;
            if (values != null) for (int i = 0; i < entries.Length; i++) entries[i].SetSerializedValue(values[i]);
            client = value; received = false; remote = null;
            foreach (ConfigEntryBase entry in entries) ((ConfigurationManagerAttributes)entry.Description.Tags[0]).ReadOnly = value;
            if (!value) Apply(Build(rodRecipe.Value));
            Refresh?.Invoke();
        }

        /// <summary>
        /// Ready stays false until the next Receive.
        /// </summary>
        internal void WaitForServer() { received = false; Refresh?.Invoke(); }

        internal void Receive(Settings s)
        {
            // Captured only once, so later server updates never overwrite the player's values.
            if (own == null) own = Array.ConvertAll(entries, entry => entry.GetSerializedValue());
            remote = s; received = true;
            bait.Value = s.Bait; lower.Value = s.Lower; levelLock.Value = s.Lock; rods.Value = s.Rods;
            craft.Value = s.Craft; rodRecipe.Value = s.RodRecipe; treasure.Value = s.Treasure;
            Refresh?.Invoke();
        }

        // While the server's values are shown, the player's own values are what the .cfg saves and reloads.
        private int OwnIndex(ConfigEntryBase entry) { return own == null ? -1 : Array.IndexOf(entries, entry); }

        internal bool SaveOwn(ConfigEntryBase entry, ref string value)
        {
            int index = OwnIndex(entry);
            if (index >= 0) value = own[index];
            return index >= 0;
        }

        internal bool ReloadOwn(ConfigEntryBase entry, string value)
        {
            int index = OwnIndex(entry);
            if (index >= 0) own[index] = value;
            return index >= 0;
        }

        /// <summary>
        /// Compares UTC write time and length; a missing file reports no change.
        /// </summary>
        private bool Stamp()
        {
            System.IO.FileInfo info = new System.IO.FileInfo(config.ConfigFilePath);
            if (!info.Exists || (info.LastWriteTimeUtc == written && info.Length == length)) return false;
            written = info.LastWriteTimeUtc; length = info.Length;
            return true;
        }

        internal void PollFile(float now)
        {
            // Polls at most once per second of the clock that is passed in.
            if (now < nextPoll) return;
            nextPoll = now + 1f;
            if (Stamp()) config.Reload();
        }

        public void Dispose()
        {
            // Restores the player's values while the save and reload redirects still apply.
            SetClient(false);
            config.SettingChanged -= Changed;
            if (Active == this) Active = null;
        }
    }

    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
    internal static class SaveLocalPreferences
    {
        /// <summary>
        /// Returning false skips the original and returns the player's stored value.
        /// </summary>
        private static bool Prefix(ConfigEntryBase __instance, ref string __result)
        {
            return LiveConfig.Active == null || !LiveConfig.Active.SaveOwn(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue))]
    internal static class ReloadLocalPreferences
    {
        private static bool Prefix(ConfigEntryBase __instance, string value)
        {
            // Returning false stores the loaded value in own and leaves the shown server value in
            // place.
            return LiveConfig.Active == null || !LiveConfig.Active.ReloadOwn(__instance, value);
        }
    }
}
