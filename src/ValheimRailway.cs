/*
 * Keeps references between ZDOs valid by storing, next to each raw ZDOID reference, a GUID
 * identity string that the target carries under VR_PersistentId, so the reference can be followed
 * even when the stored ZDOID no longer names the target. A cache maps identities to their last
 * known ZDOID and is cleared whenever a different ZDOMan instance appears or a world load begins.
 * On the server, once a world has loaded, the first Initialize indexes all identities, applies an
 * optional migration table and normalizes every known reference key; the same normalization runs
 * before each save. Plugin sets up logging, Harmony patches, assets and a console command, and
 * undoes patches and assets on destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimRailway
{
    [HarmonyPatch]
    internal static class PersistentZdoReferences
    {
        /// <summary>
        /// String field on each referenced ZDO that holds its identity; also the hash
        /// IndexIdentities searches for.
        /// </summary>
        internal const string IdentityKey = "VR_PersistentId";
        /// <summary>
        /// Appended to a reference key to name the companion string field that stores the target's
        /// identity.
        /// </summary>
        private const string ReferenceSuffix = "_persistentId";
        /// <summary>
        /// Read from the directory of the plugin assembly by LoadMigration.
        /// </summary>
        private const string MigrationFile = "railway-reference-migration.tsv";
        /// <summary>
        /// A stored reference with this UserID and no identity or legacy mapping resolves to
        /// ZDOID.None in Get.
        /// </summary>
        private const long UnknownFormerUser = 1L;
        /// <summary>
        /// ZDOMan instance the caches belong to; when ZDOMan.instance differs, the caches are reset
        /// before use.
        /// </summary>
        private static ZDOMan _manager;
        private static bool _migrationLoaded;
        /// <summary>
        /// Guards against re-entry, because Initialize calls NormalizeReferences, which calls Get,
        /// which calls Initialize again.
        /// </summary>
        private static bool _initializing;
        private static bool _worldLoaded;
        /// <summary>
        /// Identity to last seen ZDOID; entries are checked against the ZDO before being trusted in
        /// Resolve.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> Identities = new Dictionary<string, ZDOID>(StringComparer.Ordinal);
        /// <summary>
        /// Legacy ZDOID string to identity, filled only from the migration file.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyIdentities = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the current target of a reference. Without a stored identity it backfills one:
        /// from the legacy table, or by giving the loaded target an identity; an unloaded target
        /// just returns the raw id. With an identity, the resolved ZDOID wins and is written back
        /// over a stale raw id when this peer may write.
        /// </summary>
        internal static ZDOID Get(ZDO source, string key)
        {
            Initialize();
            ZDOID direct = source.GetZDOID(key);
            string identity = source.GetString(key + ReferenceSuffix, "");
            if (identity.Length == 0)
            {
                if (direct.IsNone()) return ZDOID.None;
                if (!LegacyIdentities.TryGetValue(direct.ToString(), out identity))
                {
                    if (direct.UserID == UnknownFormerUser) return ZDOID.None;
                    ZDO target = ZDOMan.instance?.GetZDO(direct);
                    if (target == null) return direct;
                    identity = EnsureIdentity(target);
                }
                // Only an owner or the server writes, so readers on other peers do not change ZDOs
                // they hold copies of.
                if (identity.Length > 0 && CanWrite(source)) source.Set(key + ReferenceSuffix, identity);
            }
            if (identity.Length == 0) return direct;
            ZDOID resolved = Resolve(identity);
            if (!resolved.IsNone())
            {
                if (resolved != direct && CanWrite(source)) source.Set(key, resolved);
                return resolved;
            }
            // Identity unknown and raw target not loaded here: request it from ZDOMan and keep
            // returning the raw id meanwhile.
            if (!direct.IsNone() && ZDOMan.instance?.GetZDO(direct) == null)
            {
                ZDOMan.instance?.RequestZDO(direct);
                return direct;
            }
            // Reached when the raw id is empty or names a loaded ZDO whose identity does not
            // match, so the reference is treated as broken.
            return ZDOID.None;
        }

        /// <summary>
        /// Writes a reference; the source also gets its own identity so others can point at it. A
        /// None target removes both fields.
        /// </summary>
        internal static void Set(ZDO source, string key, ZDOID targetId)
        {
            Initialize();
            EnsureIdentity(source);
            if (targetId.IsNone())
            {
                Remove(source, key);
                return;
            }
            ZDO target = ZDOMan.instance?.GetZDO(targetId);
            string identity = target != null ? EnsureIdentity(target) : "";
            // When the target is not loaded, an existing companion identity is kept only if it
            // already belonged to this same target id.
            if (identity.Length == 0 && source.GetZDOID(key) == targetId)
                identity = source.GetString(key + ReferenceSuffix, "");
            source.Set(key, targetId);
            if (identity.Length > 0) source.Set(key + ReferenceSuffix, identity);
            else source.RemoveString(StringExtensionMethods.GetStableHashCode(key + ReferenceSuffix));
        }

        /// <summary>
        /// Removes the raw reference and its companion identity together.
        /// </summary>
        internal static void Remove(ZDO source, string key)
        {
            source.RemoveZDOID(key);
            source.RemoveString(StringExtensionMethods.GetStableHashCode(key + ReferenceSuffix));
        }

        /// <summary>
        /// Owner of the ZDO, or the server, may modify it.
        /// </summary>
        private static bool CanWrite(ZDO zdo)
        {
            return zdo.IsOwner() || (ZNet.instance != null && ZNet.instance.IsServer());
        }

        /// <summary>
        /// Server-only path that gives a ZDO an identity; returns empty unless the ZDO is the exact
        /// instance ZDOMan holds under its uid.
        /// </summary>
        internal static string EnsureAuthoritativeIdentity(ZDO zdo)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || zdo == null ||
                ZDOMan.instance.GetZDO(zdo.m_uid) != zdo)
                return string.Empty;
            if (_manager != ZDOMan.instance) Reset();
            _manager = ZDOMan.instance;
            return EnsureIdentity(zdo);
        }

        /// <summary>
        /// Creates a 32-hex-digit GUID identity only when this peer may write; a non-writable ZDO
        /// without one yields an empty string. Any identity found is recorded in the cache.
        /// </summary>
        private static string EnsureIdentity(ZDO zdo)
        {
            string identity = zdo.GetString(IdentityKey, "");
            if (identity.Length == 0 && CanWrite(zdo))
            {
                identity = Guid.NewGuid().ToString("N");
                zdo.Set(IdentityKey, identity);
            }
            if (identity.Length > 0) Identities[identity] = zdo.m_uid;
            return identity;
        }

        /// <summary>
        /// A cached entry counts only if that ZDO still carries the same identity; otherwise it is
        /// dropped and every identity is re-indexed before a second lookup, so a miss costs a full
        /// scan.
        /// </summary>
        private static ZDOID Resolve(string identity)
        {
            if (Identities.TryGetValue(identity, out ZDOID known))
            {
                ZDO candidate = ZDOMan.instance?.GetZDO(known);
                if (candidate != null && candidate.GetString(IdentityKey, "") == identity) return known;
                Identities.Remove(identity);
            }
            IndexIdentities();
            return Identities.TryGetValue(identity, out ZDOID resolved) ? resolved : ZDOID.None;
        }

        /// <summary>
        /// Uses ZDOExtraData to list every ZDO holding a string under IdentityKey's stable hash and
        /// records each through EnsureIdentity.
        /// </summary>
        private static void IndexIdentities()
        {
            if (ZDOMan.instance == null) return;
            int key = StringExtensionMethods.GetStableHashCode(IdentityKey);
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, key))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null) EnsureIdentity(zdo);
            }
        }

        /// <summary>
        /// Does nothing until a ZDOMan exists; the migration work runs at most once per world and
        /// only on the server after MarkWorldReady.
        /// </summary>
        private static void Initialize()
        {
            if (_initializing || ZDOMan.instance == null) return;
            if (_manager != ZDOMan.instance) Reset();
            _manager = ZDOMan.instance;
            if (!_worldLoaded || _migrationLoaded || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _initializing = true;
            try
            {
                // Set before the work so an exception inside does not cause it to run again on
                // every call.
                _migrationLoaded = true;
                IndexIdentities();
                LoadMigration();
                NormalizeReferences();
            }
            finally
            {
                _initializing = false;
            }
        }

        /// <summary>
        /// Expects the first line to contain "worldId=" plus this world's UID and a semicolon. Each
        /// other non-# line must have four tab-separated fields: world name, legacy ZDOID string,
        /// architect group, architect label. The legacy id is mapped to the identity of the one ZDO
        /// with that group and label.
        /// </summary>
        private static void LoadMigration()
        {
            string directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string path = Path.Combine(directory, MigrationFile);
            if (!File.Exists(path)) return;
            try
            {
                string[] lines = File.ReadAllLines(path);
                string worldMarker = "worldId=" + ZNet.instance.GetWorldUID() + ";";
                if (lines.Length == 0 || !lines[0].Contains(worldMarker)) return;
                Dictionary<string, ZDO> architects = new Dictionary<string, ZDO>(StringComparer.Ordinal);
                int labelHash = StringExtensionMethods.GetStableHashCode("architect_label");
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, labelHash))
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo == null) continue;
                    string key = zdo.GetString("architect_group", "") + "\t" + zdo.GetString("architect_label", "");
                    // A group and label shared by two ZDOs maps to null and is skipped, so no
                    // legacy id is attached to the wrong piece.
                    if (architects.ContainsKey(key)) architects[key] = null; // Ambiguous duplicate labels.
                    else architects.Add(key, zdo);
                }
                foreach (string raw in lines)
                {
                    if (raw.StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] fields = raw.Split('\t');
                    if (fields.Length != 4 || fields[0] != ZNet.instance.GetWorldName()) continue;
                    if (!architects.TryGetValue(fields[2] + "\t" + fields[3], out ZDO architect) || architect == null) continue;
                    LegacyIdentities[fields[1]] = EnsureIdentity(architect);
                }
                RailwayLog.Info($"Prepared {LegacyIdentities.Count} exact legacy railway identity migrations.");
            }
            catch (Exception ex)
            {
                RailwayLog.Error("Could not read railway reference migration: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix on ZDOMan.PrepareSave, so references are normalized on the server just before
        /// data is saved.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        [HarmonyPrefix]
        private static void BeforeSave()
        {
            MarkWorldReady();
            if (ZNet.instance != null && ZNet.instance.IsServer()) NormalizeReferences();
        }

        /// <summary>
        /// Postfix on ZNet.OnWorldSaveLoaded; this is what allows Initialize to run the one-time
        /// migration.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnWorldSaveLoaded")]
        [HarmonyPostfix]
        private static void AfterWorldLoaded()
        {
            MarkWorldReady();
        }

        private static void MarkWorldReady()
        {
            if (ZDOMan.instance == null) return;
            if (_manager != ZDOMan.instance) Reset();
            _manager = ZDOMan.instance;
            _worldLoaded = true;
            Initialize();
        }

        /// <summary>
        /// Finds every ZDO that has a Long entry under a reference key plus "_u", which marks a
        /// ZDOID stored under that key. Each such parent gets an identity, each key is passed
        /// through Get to backfill companions and rewrite stale ids, and the ZDO is force-sent so
        /// peers receive the changes.
        /// </summary>
        private static void NormalizeReferences()
        {
            HashSet<ZDOID> parents = new HashSet<ZDOID>();
            List<string> keys = new List<string> { "VR_ParentCar", "VR_RailSegment", "VR_Follower0" };
            // One key per mounted slot, VR_MountedChild0 up to TrainCar.MaximumMountedPieces minus
            // one.
            for (int i = 0; i < Trains.TrainCar.MaximumMountedPieces; i++) keys.Add("VR_MountedChild" + i);
            foreach (string key in keys)
            {
                int hash = StringExtensionMethods.GetStableHashCode(key + "_u");
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, hash)) parents.Add(id);
            }
            foreach (ZDOID parentId in parents)
            {
                ZDO parent = ZDOMan.instance.GetZDO(parentId);
                if (parent == null) continue;
                EnsureIdentity(parent);
                foreach (string key in keys) Get(parent, key);
                ZDOMan.instance.ForceSendZDO(parentId);
            }
        }

        /// <summary>
        /// Prefix on ZDOMan.ResetBeforeLoad, and also called directly whenever the ZDOMan instance
        /// changes.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "ResetBeforeLoad")]
        [HarmonyPrefix]
        private static void Reset()
        {
            Identities.Clear();
            LegacyIdentities.Clear();
            _manager = null;
            _migrationLoaded = false;
            _initializing = false;
            _worldLoaded = false;
        }
    }

    [BepInPlugin("com.valheimrailway.prototype", "Valheim Railway", "0.7.5")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony _harmony;
        private RailwayAssets _assets;

        /// <summary>
        /// The logger is initialized first because asset loading and patching may log. PatchAll
        /// applies every HarmonyPatch class in the assembly, including PersistentZdoReferences.
        /// </summary>
        private void Awake()
        {
            RailwayLog.Initialize(Logger);
            _harmony = new Harmony("com.valheimrailway.prototype");
            _harmony.PatchAll(typeof(Plugin).Assembly);
            _assets = new RailwayAssets();
            _assets.LoadAndRegister();
            CommandManager.Instance.AddConsoleCommand(new RailwayConsoleCommand());
            RailwayLog.Info("Loaded Valheim Railway 0.7.5");
        }

        private void OnDestroy()
        {
            // Unpatching by this instance's id removes only the patches this plugin applied.
            _harmony?.UnpatchAll(_harmony.Id);
            _harmony = null;
            _assets?.Dispose();
            _assets = null;
        }
    }

}
