// Stand-in for Adagas Cruzadas (com.mayhem.adagascruzadas), the soft dependency: a small working replacement written from
// the mod's callers. Its plugin adds its dual daggers (a pair of the game's knives, one item) to the game, and its registry
// answers for them.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdagasCruzadas
{
    [BepInPlugin(Id, "AdagasCruzadas", "1.0.0")]
    public class AdagasPlugin : BaseUnityPlugin
    {
        public const string Id = "com.mayhem.adagascruzadas";
        private Harmony _harmony;
        private void Awake()
        {
            _harmony = new Harmony(Id);
            _harmony.CreateClassProcessor(typeof(SceneAwakePatch)).Patch();
            _harmony.CreateClassProcessor(typeof(DbAwakePatch)).Patch();
        }
        private void OnDestroy() => _harmony?.UnpatchSelf();

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class SceneAwakePatch { private static void Postfix(ZNetScene __instance) => Combat.DualDaggerRegistry.Build(__instance, ObjectDB.instance); }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class DbAwakePatch { private static void Postfix(ObjectDB __instance) => Combat.DualDaggerRegistry.Build(ZNetScene.instance, __instance); }
    }
}

namespace AdagasCruzadas.Combat
{
    public static class DualDaggerRegistry
    {
        /// <summary>The game's knives that become a pair.</summary>
        private static readonly string[] Knives = { "KnifeGold", "KnifeChitin", "KnifeBlackMetal", "KnifeSilver" };
        private static readonly Dictionary<string, GameObject> _daggers = new Dictionary<string, GameObject>();
        private static readonly HashSet<int> _hashes = new HashSet<int>();
        private static GameObject _root;

        public static bool IsDualDagger(ItemDrop.ItemData weapon) => weapon?.m_dropPrefab != null && IsDualDaggerHash(weapon.m_dropPrefab.name.GetStableHashCode());
        public static bool IsDualDaggerHash(int prefabHash) => _hashes.Contains(prefabHash);

        /// <summary>Each knife of the game gets its pair: a two-handed item with both blades' damage; registered in the scene and the database.</summary>
        internal static void Build(ZNetScene scene, ObjectDB db)
        {
            if (_root == null) { _root = new GameObject("AdagasCruzadas_Prefabs"); _root.SetActive(false); Object.DontDestroyOnLoad(_root); }
            foreach (var knife in Knives)
            {
                string name = "AdagasCruzadas_" + knife + "_Dual";
                if (!_daggers.TryGetValue(name, out var dual) || dual == null)
                {
                    var source = db?.GetItemPrefab(knife) ?? scene?.GetPrefab(knife);
                    if (source == null) continue;
                    dual = Object.Instantiate(source, _root.transform);
                    dual.name = name;
                    var shared = dual.GetComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_name = "$item_" + knife.ToLowerInvariant() + "_dual";
                    shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                    shared.m_animationState = ItemDrop.ItemData.AnimationState.DualKnives;
                    shared.m_damages.Modify(2f);
                    dual.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = dual;
                    _daggers[name] = dual;
                    _hashes.Add(name.GetStableHashCode());
                }
                if (scene != null && !scene.m_prefabs.Contains(dual)) { scene.m_prefabs.Add(dual); scene.m_namedPrefabs[name.GetStableHashCode()] = dual; }
                if (db != null && !db.m_items.Contains(dual)) { db.m_items.Add(dual); db.m_itemByHash[name.GetStableHashCode()] = dual; }
            }
        }
    }
}
