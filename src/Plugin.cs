/*
 * Runs a plugin that makes peers agree on a version and fishing settings, and that swaps the
 * crafting recipes for bait and fishing rods. Awake applies the Harmony patches and a first
 * refresh. Update then runs every frame: it follows the current network, polls the config and
 * baits.yaml files, runs any queued refresh, and on timers broadcasts settings and services
 * connections. Handshake state for each peer sits in the connections map, and GatePeerInfo holds
 * back the game's peer-info step until that state passes. RecipeRegistry clones or creates
 * recipes, and Materials parses their ingredient strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FishermansFixes
{
    [BepInPlugin(Guid, ModName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanvara.fishermansfixes";
        public const string ModName = "FishermansFixes";
        public const string PluginVersion = "1.0.0";
        public const string ModVersion = "1.0.0";

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class NetworkAwake
        {
            /// <summary>
            /// Runs after each ZNet.Awake so the new network instance is adopted; the
            /// null-conditional skips this when the plugin has not woken yet.
            /// </summary>
            private static void Postfix(ZNet __instance) { Instance?.BeginNetwork(__instance); }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class NetworkShutdown
        {
            private static void Postfix(ZNet __instance)
            {
                // Resets only when the instance shutting down is the one being tracked, so a late
                // shutdown of an old instance cannot wipe the state of a newer one.
                if (Plugin.Instance != null && Plugin.Instance.network == __instance)
                    Plugin.Instance.BeginNetwork(null);
            }
        }

        internal static Plugin Instance;
        private LiveConfig settings;
        private Harmony core;
        private SectionPatches sections;
        private RecipeRegistry recipes;
        /// <summary>
        /// Handshake state for each peer, keyed by its RPC. Entries are added in
        /// RegisterConnection, removed in PumpConnections, and cleared whenever the network
        /// instance changes or the plugin is destroyed.
        /// </summary>
        private readonly Dictionary<ZRpc, Connection> connections = new Dictionary<ZRpc, Connection>();
        private ZNet network;
        private bool dirty;
        /// <summary>
        /// Flag set to 1 or 0 only through Interlocked.Exchange, so a queued refresh is set and
        /// consumed atomically between the settings events and Update.
        /// </summary>
        private int refresh;
        /// <summary>
        /// Times in seconds of Time.realtimeSinceStartup, compared against the value Update reads
        /// each frame.
        /// </summary>
        private float nextPublish, nextPeerCheck, nextYamlPoll, yamlReloadAt;
        private long yamlLength;
        private FileInfo yamlInfo;
        private DateTime yamlWrite;
        private bool yamlObserved, yamlPending;
        private string yamlError;
        /// <summary>
        /// Cached serialized form of encodedSettings, reused for every send while the current
        /// settings still match it by SamePacket.
        /// </summary>
        private byte[] settingsPacket;
        private Settings encodedSettings;
        private const string HelloRpc = "lanvara.fishermansfixes.Hello";
        private const string SettingsRpc = "lanvara.fishermansfixes.Settings";
        private const string RejectedRpc = "lanvara.fishermansfixes.Rejected";
        private const int Protocol = 1;
        private static string connectionError;
        private readonly List<ZRpc> removedConnections = new List<ZRpc>();
        /// <summary>
        /// Anything that is not a client (a server, a host or single player) owns the settings and
        /// baits.yaml.
        /// </summary>
        private bool authority { get { return !settings.Client; } }
        private bool settingsReady { get { return settings.Ready; } }

        private void Awake()
        {
            Plugin.Instance = this;
            settings = new LiveConfig(Config);
            recipes = new RecipeRegistry();
            settings.Refresh += QueueRefresh;
            settings.AuthorityChanged += Changed;
            core = new Harmony(Plugin.Guid);
            // The local-preference patch classes are listed by hand and patched before the nested
            // network patches, which are found by reflection.
            foreach (Type type in new[] { typeof(SaveLocalPreferences), typeof(ReloadLocalPreferences) })
                core.CreateClassProcessor(type).Patch();
            // Picks up the private nested classes of Plugin that carry HarmonyPatch (NetworkAwake,
            // NetworkShutdown, NewConnection, PeerInfo, ShowError).
            foreach (Type patch in typeof(Plugin).GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
                if (Attribute.IsDefined(patch, typeof(HarmonyPatch)))
                    core.CreateClassProcessor(patch).Patch();
            sections = new SectionPatches();
            // A ZNet that already exists when the plugin loads is adopted here, because the Awake
            // postfix only sees instances created later.
            BeginNetwork(ZNet.instance);
            QueueRefresh();
            Refresh();
            Logger.LogInfo(Plugin.ModName + " " + PluginVersion + " loaded.");
        }

        internal static void Warn(string message)
        {
            if (Plugin.Instance != null) Plugin.Instance.Logger.LogWarning(message);
        }

        private void Changed() { dirty = true; QueueRefresh(); }
        private void QueueRefresh() { Interlocked.Exchange(ref refresh, 1); }

        /// <summary>
        /// Entry point for a loaded ObjectDB: it is remembered for later reapplies and gets the
        /// current recipe changes at once.
        /// </summary>
        internal void Database(ObjectDB db)
        {
            recipes.Register(db);
            recipes.Apply(settings.Current, settingsReady);
        }

        private static void Unregister(ZRpc rpc)
        {
            rpc.Unregister(HelloRpc);
            rpc.Unregister(SettingsRpc);
            rpc.Unregister(RejectedRpc);
        }

        /// <summary>
        /// Update calls this every frame, so the reference check makes it free while the network is
        /// unchanged. On a change, the handlers on old RPCs are dropped, the handshake, packet
        /// cache and YAML tracking are reset, and a refresh is queued.
        /// </summary>
        private void BeginNetwork(ZNet value)
        {
            if (ReferenceEquals(network, value)) return;
            foreach (ZRpc old in connections.Keys) Unregister(old);
            connections.Clear(); network = value; connectionError = null;
            dirty = false; settingsPacket = null; encodedSettings = null;
            nextPublish = nextPeerCheck = 0f;
            settings.SetClient(false);
            // The role is set to non-client first and then to the real role, so every change of
            // network passes through the non-client state.
            settings.SetClient(value != null && !value.IsServer());
            yamlInfo = null; yamlObserved = false; QueueRefresh();
            // Bait rules and recipes are put back to their native state with ready false until the
            // queued Refresh applies them again.
            BaitRules.Configure(settings.Current, false);
            recipes.Apply(settings.Current, false);
        }

        /// <summary>
        /// Only an authority with Bait enabled tracks baits.yaml, creating it with defaults when it
        /// is absent. A client drops the tracking and relies on what the server sends. The current
        /// settings are then pushed into bait rules, section patches and recipes, and the queued
        /// flag is cleared.
        /// </summary>
        private void Refresh()
        {
            if (authority && settings.Current.Bait)
            {
                if (yamlInfo == null)
                {
                    string directory = Path.Combine(Paths.ConfigPath, ModName);
                    Directory.CreateDirectory(directory);
                    string beside = Path.Combine(directory, "baits.yaml");
                    // The default text is written only when no file exists, so edits already in
                    // the file are never overwritten.
                    if (!File.Exists(beside))
                        File.WriteAllText(beside, "# FishermansFixes\n# Server/host controls this file in multiplayer; reloads automatically while Bait is enabled.\n# Top-level keys and fish lists use case-sensitive console prefab names.\n# Section headings: 2 spaces. Dashed rows: 4 spaces, matching Food Knowledge style.\n# levelUnlock: Fishing skill 0-100; 0 is unrestricted. Temporary bonuses count.\n# recipe: \"\" keeps native recipes. Otherwise use Item1[amount],Item2[amount].\n# Existing recipes retain their station, station level and output amount.\n# A bait without a native recipe gets 20 bait per craft at a level 1 Workbench.\n# Lower Tier Progression order: Meadows, BlackForest, Swamp, Ocean, Mountain,\n# Plains, Mistlands, Ashlands, DeepNorth. Lists are inherited from lower biomes.\n# Custom bait must already exist in the game; specify biome to include it in progression.\n# An omitted bait or omitted fish section uses native fish rules. fish: [] disallows direct catches (lower tiers still apply).\n\nFishingBait:\n  basics:\n    - biome: Meadows\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish1\n    - Fish2\n\nFishingBaitForest:\n  basics:\n    - biome: BlackForest\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish5\n\nFishingBaitSwamp:\n  basics:\n    - biome: Swamp\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish6\n\nFishingBaitOcean:\n  basics:\n    - biome: Ocean\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish3\n    - Fish8\n\nFishingBaitCave:\n  basics:\n    - biome: Mountain\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish4\n    - Fish4_cave\n\nFishingBaitPlains:\n  basics:\n    - biome: Plains\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish7\n\nFishingBaitMistlands:\n  basics:\n    - biome: Mistlands\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish9\n    - Fish12\n\nFishingBaitAshlands:\n  basics:\n    - biome: Ashlands\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish11\n\nFishingBaitDeepNorth:\n  basics:\n    - biome: DeepNorth\n    - levelUnlock: 0\n    - recipe: \"\"\n  fish:\n    - Fish10\n\n");
                    // yamlInfo must be set before LoadYaml, which reads through it.
                    yamlInfo = new FileInfo(beside); LoadYaml();
                }
            }
            else { yamlInfo = null; yamlObserved = yamlPending = false; }
            Settings current = settings.Current;
            BaitRules.Configure(current, settingsReady);
            sections.Refresh(current, settingsReady);
            // Register ignores a null or already known ObjectDB, so this is harmless on every
            // refresh.
            recipes.Register(ObjectDB.instance);
            recipes.Apply(current, settingsReady);
            Interlocked.Exchange(ref refresh, 0);
        }

        /// <summary>
        /// Reads baits.yaml into settings and records its write time and length as the baseline
        /// that PollYaml compares against. On failure the baseline is still recorded, so a broken
        /// file is not retried until it changes again. Each distinct error message is warned only
        /// once.
        /// </summary>
        private void LoadYaml()
        {
            try
            {
                yamlInfo.Refresh();
                if (!yamlInfo.Exists) return;
                if (yamlInfo.Length > BaitCatalog.MaxBytes) throw new FormatException("baits.yaml exceeds 128 KiB.");
                string text = File.ReadAllText(yamlInfo.FullName);
                settings.SetYaml(text);
                yamlWrite = yamlInfo.LastWriteTimeUtc; yamlLength = yamlInfo.Length; yamlObserved = true;
                yamlPending = false; yamlError = null;
            }
            catch (Exception e)
            {
                if (yamlError != e.Message)
                    Warn("baits.yaml was not applied; keeping the last valid definitions: " + e.Message);
                yamlError = e.Message; yamlObserved = true; yamlPending = false;
                // A length of -1 marks a file that vanished, so any file that reappears differs
                // from the baseline.
                yamlInfo.Refresh(); yamlWrite = yamlInfo.LastWriteTimeUtc; yamlLength = yamlInfo.Exists ? yamlInfo.Length : -1;
            }
        }

        /// <summary>
        /// Checks once per second and debounces. For example, a change seen at t=10 sets pending
        /// with reload at 10.25. The poll at t=11 finds the same stamp and loads the file. Had the
        /// file changed again by t=11, the pending reload would have been pushed back instead.
        /// </summary>
        private void PollYaml(float now)
        {
            if (yamlInfo == null || now < nextYamlPoll) return;
            nextYamlPoll = now + 1f;
            try
            {
                yamlInfo.Refresh();
                if (!yamlInfo.Exists) return; // A transient atomic replace should not discard the last good config.
                if (!yamlObserved || yamlWrite != yamlInfo.LastWriteTimeUtc || yamlLength != yamlInfo.Length)
                {
                    yamlWrite = yamlInfo.LastWriteTimeUtc; yamlLength = yamlInfo.Length; yamlObserved = true;
                    yamlPending = true; yamlReloadAt = now + 0.25f;
                }
                else if (yamlPending && now >= yamlReloadAt) LoadYaml();
            }
            catch (Exception e)
            {
                if (yamlError != e.Message) Warn("Could not reload baits.yaml: " + e.Message);
                yamlError = e.Message;
            }
        }

        private void Update()
        {
            // Network first so the role is correct before the polls and the refresh use it.
            // Publishing is throttled to every 0.25 s and connection checks to every 1 s.
            float now = Time.realtimeSinceStartup;
            BeginNetwork(ZNet.instance); settings.PollFile(now); PollYaml(now);
            if (Interlocked.Exchange(ref refresh, 0) != 0) Refresh();
            if (!network) return;
            if (dirty && authority && now >= nextPublish)
            {
                dirty = false; nextPublish = now + 0.25f; BroadcastSettings();
            }
            if (now >= nextPeerCheck)
            {
                nextPeerCheck = now + 1f; PumpConnections(now);
            }
        }

        /// <summary>
        /// The event handlers are detached before settings are disposed, then recipes are restored
        /// and every patch from this Harmony id is removed.
        /// </summary>
        private void OnDestroy()
        {
            if (settings != null)
            {
                settings.Refresh -= QueueRefresh;
                settings.AuthorityChanged -= Changed;
                foreach (ZRpc rpc in connections.Keys) Unregister(rpc);
                connections.Clear(); settings.Dispose();
            }
            if (sections != null) sections.Dispose();
            if (recipes != null) recipes.Dispose();
            if (core != null) core.UnpatchSelf();
            if (Plugin.Instance == this) Plugin.Instance = null;
        }

        /// <summary>
        /// Version stays null until the peer's Hello arrives, and is "" for a null or oversized
        /// one. Rejected with CloseAt schedules the disconnect that PumpConnections carries out.
        /// </summary>
        private sealed class Connection
        {
            internal ZNetPeer Peer;
            internal string Version;
            internal float StartedAt;
            internal bool Rejected;
            internal float CloseAt;
        }

        private static readonly System.Reflection.FieldInfo ConnectionStatus = AccessTools.Field(typeof(ZNet), "m_connectionStatus");
        private static readonly System.Reflection.FieldInfo ErrorText = AccessTools.Field(typeof(FejdStartup), "m_connectionFailedError");
        /// <summary>
        /// Exact ordinal equality: any other version string, including "", fails.
        /// </summary>
        internal static bool VersionMatches(string received) { return string.Equals(received, PluginVersion, StringComparison.Ordinal); }

        /// <summary>
        /// Prefix of ZNet.OnNewConnection. A client connecting to a server clears any earlier error
        /// and puts settings into the waiting state. Handlers are registered before our Hello is
        /// sent, so the peer's reply is always caught.
        /// </summary>
        private void RegisterConnection(ZNet net, ZNetPeer peer)
        {
            if (net == null || peer == null || peer.m_rpc == null) return;
            BeginNetwork(net);
            // A second call for the same RPC is ignored, which keeps one Hello per connection.
            if (connections.ContainsKey(peer.m_rpc)) return;
            if (!net.IsServer() && peer.m_server)
            {
                connectionError = null; settings.WaitForServer();
            }
            connections[peer.m_rpc] = new Connection { Peer = peer, StartedAt = Time.realtimeSinceStartup };
            peer.m_rpc.Register<string>(HelloRpc, ReceiveHello);
            peer.m_rpc.Register<ZPackage>(SettingsRpc, ReceiveSettings);
            peer.m_rpc.Register<string>(RejectedRpc, ReceiveRejection);
            peer.m_rpc.Invoke(HelloRpc, PluginVersion);
        }

        private bool IsServerConnection(ZRpc rpc)
        {
            Connection connection;
            return network && !network.IsServer() && connections.TryGetValue(rpc, out connection) && connection.Peer.m_server;
        }

        /// <summary>
        /// Only the first Hello counts. A mismatch makes a server reject the peer, while a client
        /// fails only when the mismatch comes from its server. On a match, the authority side
        /// answers with its settings.
        /// </summary>
        private void ReceiveHello(ZRpc rpc, string version)
        {
            Connection connection;
            if (!network || !connections.TryGetValue(rpc, out connection) || connection.Rejected) return;
            if (connection.Version != null) return;
            connection.Version = version != null && version.Length <= 32 ? version : "";
            if (!VersionMatches(connection.Version))
            {
                if (network.IsServer()) Reject(rpc, connection, Requirement(version));
                else if (IsServerConnection(rpc))
                    FailClient("This server requires " + Plugin.ModName + " " + SafeVersion(version) + ". You have " + PluginVersion + ". Install the matching version to join.");
                return;
            }
            if (authority) SendSettings(rpc);
        }

        /// <summary>
        /// Lets only letters, digits and . - _ + through for display. "1.0.0-beta" passes, while
        /// "&lt;b&gt;" or a 40-character string becomes "(unknown version)".
        /// </summary>
        private static string SafeVersion(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 32) return "(unknown version)";
            foreach (char c in value) if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_' && c != '+') return "(unknown version)";
            return value;
        }

        private static string Requirement(string found)
        {
            return "This server requires " + Plugin.ModName + " " + PluginVersion + ". " +
                (string.IsNullOrEmpty(found) ? "The mod is missing. " : "Your version is " + SafeVersion(found) + ". ") +
                "Install the matching version to join.";
        }

        /// <summary>
        /// Runs once per connection. The disconnect is left to PumpConnections at least 2 s later.
        /// A peer that sent a Hello gets the text and a version error; one that never did gets only
        /// a plain connect failure.
        /// </summary>
        private void Reject(ZRpc rpc, Connection connection, string message)
        {
            if (connection.Rejected) return;
            connection.Rejected = true; connection.CloseAt = Time.realtimeSinceStartup + 2f;
            Logger.LogWarning(message);
            bool cooperative = connection.Version != null;
            if (cooperative) rpc.Invoke(RejectedRpc, message);
            rpc.Invoke("Error", (int)(cooperative ? ZNet.ConnectionStatus.ErrorVersion : ZNet.ConnectionStatus.ErrorConnectFailed));
        }

        private void ReceiveRejection(ZRpc rpc, string message)
        {
            if (!IsServerConnection(rpc) || connections[rpc].Rejected) return;
            // Oversized or empty text falls back to the generic message, and angle brackets are
            // stripped so the text cannot carry TextMeshPro rich-text tags into the error label.
            if (string.IsNullOrEmpty(message) || message.Length > 512) message = Requirement(null);
            message = message.Replace("<", "").Replace(">", "");
            FailClient(message);
        }

        /// <summary>
        /// The message is kept for ShowError, every connection is set to close on the next pump,
        /// and the static connection status is set to ErrorVersion so ShowError's check matches.
        /// </summary>
        private void FailClient(string message)
        {
            connectionError = message; settings.WaitForServer();
            foreach (Connection connection in connections.Values)
            {
                connection.Rejected = true; connection.CloseAt = Time.realtimeSinceStartup;
            }
            ConnectionStatus.SetValue(null, ZNet.ConnectionStatus.ErrorVersion);
            Logger.LogError(message);
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class NewConnection
        {
            /// <summary>
            /// Priority.First so the connection is registered before other mods' prefixes touch it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZNet __instance, ZNetPeer peer) { Plugin.Instance?.RegisterConnection(__instance, peer); }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class PeerInfo
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZRpc rpc)
            {
                // Returning false skips the game's RPC_PeerInfo, which holds the join back.
                return Plugin.Instance == null || Plugin.Instance.GatePeerInfo(rpc);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        private static class ShowError
        {
            private static void Postfix(FejdStartup __instance)
            {
                // The game's label is replaced only for a failure that this plugin raised as a
                // version error.
                if (Plugin.connectionError == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion) return;
                TMP_Text label = Plugin.ErrorText.GetValue(__instance) as TMP_Text;
                if (label != null) label.text = Plugin.connectionError;
            }
        }

        /// <summary>
        /// An unknown RPC is refused: a server sends a connect error, and a client fails. A known
        /// one passes only when the versions match and, on a client, the server's settings have
        /// also arrived. Otherwise a server rejects it, and a client fails once, when no error is
        /// stored yet.
        /// </summary>
        private bool GatePeerInfo(ZRpc rpc)
        {
            Connection connection;
            if (!connections.TryGetValue(rpc, out connection))
            {
                if (network && network.IsServer())
                {
                    Logger.LogWarning(Requirement(null) + " Connection registration was not verified.");
                    rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorConnectFailed);
                }
                else FailClient("The connection could not verify " + Plugin.ModName + " " + PluginVersion + ".");
                return false;
            }
            if (connection.Rejected) return false;
            if (VersionMatches(connection.Version) && (network.IsServer() || settingsReady)) return true;
            if (network.IsServer()) Reject(rpc, connection, Requirement(connection.Version));
            else if (connectionError == null)
                FailClient("The server must also run " + Plugin.ModName + " " + PluginVersion + " and send its settings before you can join.");
            return false;
        }

        private void SendSettings(ZRpc rpc)
        {
            // Makes sure baits.yaml is loaded before the first send if no Refresh has created its
            // tracking yet.
            if (authority && settings.Current.Bait && yamlInfo == null) Refresh();
            Settings current = settings.Current;
            if (settingsPacket == null || !current.SamePacket(encodedSettings))
            {
                // Packet layout: the Protocol int followed by the settings, which is what
                // ReceiveSettings checks.
                ZPackage package = new ZPackage();
                package.Write(Protocol); current.Write(package);
                settingsPacket = package.GetArray(); encodedSettings = current;
                if (settingsPacket.Length > Settings.MaxPacket) throw new FormatException("Settings packet is too large.");
            }
            rpc.Invoke(SettingsRpc, new ZPackage(settingsPacket));
        }

        private void BroadcastSettings()
        {
            // Server only. Nothing is sent when the settings still encode as the last packet or no
            // peers are connected.
            if (!network || !network.IsServer() || connections.Count == 0 || settings.Current.SamePacket(encodedSettings)) return;
            foreach (KeyValuePair<ZRpc, Connection> entry in connections)
                if (VersionMatches(entry.Value.Version) && !entry.Value.Rejected && entry.Key.IsConnected()) SendSettings(entry.Key);
        }

        /// <summary>
        /// Accepts data only from the server connection after a matching Hello. Size and protocol
        /// are checked and the data must be read to its last byte. Any failure disconnects the
        /// client with the error text.
        /// </summary>
        private void ReceiveSettings(ZRpc rpc, ZPackage data)
        {
            if (!IsServerConnection(rpc)) return;
            Connection connection = connections[rpc];
            if (!VersionMatches(connection.Version) || connection.Rejected) return;
            try
            {
                if (data == null || data.Size() < 7 || data.Size() > Settings.MaxPacket || data.ReadInt() != Protocol)
                    throw new FormatException("Invalid settings packet or protocol.");
                Settings next = Settings.Read(data);
                if (data.GetPos() != data.Size()) throw new FormatException("Unexpected data in settings packet.");
                settings.Receive(next);
            }
            catch (Exception e)
            {
                FailClient(Plugin.ModName + " " + PluginVersion + ": " + e.Message);
            }
        }

        /// <summary>
        /// Removals are gathered in a list first because the dictionary cannot change while it is
        /// enumerated. A peer without a Hello, or a server whose settings have not arrived, gets 30
        /// s before the handshake fails.
        /// </summary>
        private void PumpConnections(float now)
        {
            if (connections.Count == 0) return;
            removedConnections.Clear();
            bool server = network.IsServer();
            foreach (KeyValuePair<ZRpc, Connection> entry in connections)
            {
                Connection connection = entry.Value;
                if (!entry.Key.IsConnected()) { removedConnections.Add(entry.Key); continue; }
                if (server && !connection.Rejected && connection.Version == null && now - connection.StartedAt > 30f)
                    Reject(entry.Key, connection, Requirement(null));
                else if (!server && connection.Peer.m_server && !settingsReady && connectionError == null && now - connection.StartedAt > 30f)
                    FailClient("The server did not complete the " + Plugin.ModName + " " + PluginVersion + " handshake.");
                // Rejected peers are disconnected once their CloseAt time has passed, and their
                // handlers are removed below.
                if (connection.Rejected && now >= connection.CloseAt) { network.Disconnect(connection.Peer); removedConnections.Add(entry.Key); }
            }
            foreach (ZRpc rpc in removedConnections) { Unregister(rpc); connections.Remove(rpc); }
            removedConnections.Clear();
        }
    }

    /// <summary>
    /// Tracks every known ObjectDB, the recipes it has added and the original enabled flags of the
    /// recipes it disabled, so Restore can undo all of them.
    /// </summary>
    internal sealed class RecipeRegistry : IDisposable
    {
        private readonly List<ObjectDB> databases = new List<ObjectDB>();
        private readonly List<Recipe> created = new List<Recipe>();
        private readonly Dictionary<Recipe, bool> previous = new Dictionary<Recipe, bool>();
        private string lastError;
        private sealed class Plan
        {
            internal ObjectDB DB;
            internal Recipe Source;
            internal ItemDrop Item;
            internal Piece.Requirement[] Costs;
            internal CraftingStation Station;
            internal bool Rod;
        }

        internal void Register(ObjectDB db) { if (db && !databases.Contains(db)) databases.Add(db); }

        private static ItemDrop Item(ObjectDB db, string name)
        {
            // Exact, case-sensitive match on the prefab name.
            GameObject prefab = db.m_items.Find(p => p && p.name == name);
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Takes the workbench from an existing recipe first, and falls back to the ZNetScene
        /// prefab when no recipe uses one.
        /// </summary>
        private static CraftingStation Workbench(ObjectDB db)
        {
            foreach (Recipe recipe in db.m_recipes)
                if (recipe && recipe.m_craftingStation && recipe.m_craftingStation.gameObject.name == "piece_workbench")
                    return recipe.m_craftingStation;
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene ? scene.GetPrefab("piece_workbench") : null;
            return prefab ? prefab.GetComponent<CraftingStation>() : null;
        }

        private static Piece.Requirement[] Costs(ObjectDB db, string recipe)
        {
            List<MaterialCost> parsed = Materials.Parse(recipe);
            Piece.Requirement[] costs = new Piece.Requirement[parsed.Count];
            for (int i = 0; i < costs.Length; i++)
            {
                ItemDrop item = Item(db, parsed[i].Item);
                if (!item) throw new FormatException("Unknown material prefab '" + parsed[i].Item + "'.");
                // Flat cost: m_amountPerLevel is 0, so upgrades cost nothing extra.
                costs[i] = new Piece.Requirement { m_resItem = item, m_amount = parsed[i].Amount, m_amountPerLevel = 0, m_recover = true };
            }
            return costs;
        }

        /// <summary>
        /// Makes one plan for each existing recipe of the item, skipping this registry's own
        /// clones, or one new plan when none exist. Rods are always moved to the workbench.
        /// Existing bait recipes keep their station.
        /// </summary>
        private void AddPlans(List<Plan> plans, ObjectDB db, string itemName, string recipe, bool rod)
        {
            ItemDrop item = Item(db, itemName);
            if (!item) throw new FormatException("Unknown item prefab '" + itemName + "'.");
            Piece.Requirement[] costs = Costs(db, recipe);
            bool any = false;
            foreach (Recipe source in db.m_recipes)
            {
                if (!source || created.Contains(source) || !source.m_item || source.m_item.name != itemName) continue;
                plans.Add(new Plan { DB = db, Source = source, Item = item, Costs = costs, Rod = rod, Station = rod ? Workbench(db) : source.m_craftingStation });
                any = true;
            }
            if (!any) plans.Add(new Plan { DB = db, Item = item, Costs = costs, Rod = rod, Station = Workbench(db) });
            // Throws when a workbench is needed and cannot be found, which sends Apply into its
            // fallback.
            if (rod || !any) { if (!Workbench(db)) throw new FormatException("Workbench prefab is not ready."); }
        }

        /// <summary>
        /// Always starts from the native recipes by calling Restore. Nothing is changed unless bait
        /// or crafted rods are enabled and settings are ready.
        /// </summary>
        internal void Apply(Settings s, bool ready)
        {
            bool bait = ready && s.Bait, rod = ready && s.Rods && s.Craft;
            if (!bait && !rod) { Restore(); return; }
            Restore();
            try
            {
                List<Plan> plans = new List<Plan>();
                databases.RemoveAll(db => !db);
                // Keyed by list reference, so two ObjectDB objects that share one recipe list are
                // handled only once.
                HashSet<List<Recipe>> visited = new HashSet<List<Recipe>>();
                foreach (ObjectDB db in databases)
                {
                    // Skips databases that are not yet filled, judged by FishingRod being absent.
                    if (db.m_items == null || db.m_recipes == null || !Item(db, "FishingRod") || !visited.Add(db.m_recipes)) continue;
                    if (bait) foreach (BaitDefinition definition in s.Catalog.Baits.Values) if (!string.IsNullOrWhiteSpace(definition.Recipe)) AddPlans(plans, db, definition.Name, definition.Recipe, false);
                    if (rod) AddPlans(plans, db, "FishingRod", s.RodRecipe, true);
                }
                foreach (Plan plan in plans)
                {
                    // A clone keeps the source's station, station level and output amount. A new
                    // recipe starts empty and gets its defaults below.
                    Recipe copy = plan.Source ? Object.Instantiate(plan.Source) : ScriptableObject.CreateInstance<Recipe>();
                    copy.name = "dbff_Recipe_" + plan.Item.name + "_" + created.Count;
                    copy.m_item = plan.Item; copy.m_resources = plan.Costs; copy.m_requireOnlyOneIngredient = false;
                    bool replacementEnabled = !plan.Source || plan.Source.m_enabled;
                    if (plan.Source)
                    {
                        bool original;
                        // When the same source shows up twice in one pass it is already disabled,
                        // so the flag recorded the first time stands in for its true enabled
                        // state.
                        if (previous.TryGetValue(plan.Source, out original)) replacementEnabled = original;
                        else previous.Add(plan.Source, replacementEnabled);
                        plan.Source.m_enabled = false;
                    }
                    // Rods are forced to 1 per craft at a level 2 workbench.
                    if (plan.Rod) { copy.m_amount = 1; copy.m_minStationLevel = 2; copy.m_craftingStation = copy.m_repairStation = plan.Station; copy.m_requireOnlyOneIngredient = false; }
                    else if (!plan.Source) { copy.m_amount = 20; copy.m_minStationLevel = 1; copy.m_craftingStation = copy.m_repairStation = plan.Station; }
                    copy.m_enabled = plan.Rod || replacementEnabled;
                    created.Add(copy); plan.DB.m_recipes.Add(copy);
                }
                lastError = null;
            }
            catch (Exception e)
            {
                // Any failure rolls back every partial change, and each distinct message is warned
                // only once.
                Restore();
                string message = "Recipes were not updated; using original recipes until valid ingredients are available: " + e.Message;
                if (message != lastError) Plugin.Warn(message);
                lastError = message;
            }
        }

        /// <summary>
        /// Removes the clones from every database, puts the original enabled flags back and
        /// destroys the clones.
        /// </summary>
        private void Restore()
        {
            foreach (ObjectDB db in databases) if (db && db.m_recipes != null) db.m_recipes.RemoveAll(r => created.Contains(r));
            foreach (KeyValuePair<Recipe, bool> old in previous) if (old.Key) old.Key.m_enabled = old.Value;
            foreach (Recipe recipe in created) if (recipe) Object.Destroy(recipe);
            created.Clear(); previous.Clear();
        }

        public void Dispose() { Restore(); databases.Clear(); }
    }

    internal sealed class MaterialCost
    {
        internal string Item;
        internal int Amount;
    }

    internal static class Materials
    {
        internal static List<MaterialCost> Parse(string text)
        {
            // Parses "Item[amount]" entries split on commas. For "Wood[20]", open is 4 and the
            // substring (5, 2) is "20". NumberStyles.None rejects signs and spaces, so "Wood[+5]"
            // or "Wood[ 5]" throws.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 16000)
                throw new FormatException("Use Item1[amount],Item2[amount] with positive whole amounts.");
            List<MaterialCost> results = new List<MaterialCost>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string chunk in text.Split(','))
            {
                string part = chunk.Trim();
                int open = part.IndexOf('[');
                int amount;
                // open <= 0 also rejects a missing bracket ("Wood]") and a missing name ("[5]").
                if (open <= 0 || !part.EndsWith("]", StringComparison.Ordinal) || !int.TryParse(part.Substring(open + 1, part.Length - open - 2), NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 1)
                    throw new FormatException("Invalid material '" + chunk + "'. Use Wood[20].");
                string item = part.Substring(0, open).Trim();
                BaitCatalog.ValidateName(item);
                if (!seen.Add(item)) throw new FormatException("Duplicate material '" + item + "'.");
                // Checked before adding, so the 33rd entry throws.
                if (results.Count == 32) throw new FormatException("At most 32 ingredients are allowed.");
                results.Add(new MaterialCost { Item = item, Amount = amount });
            }
            return results;
        }
    }
}
