// Stand-in for ValheimMMO (com.meldara.valheimmmo), the hard dependency: a small working replacement written from the
// mod's callers. Its plugin binds its config and hooks the game (quest NPCs, kills, the death penalty); the classes below
// keep its config, cities, merchant tables, hunts, progression and daily quests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Merchant;
using ValheimMMO.Progression;
using ValheimMMO.Quests;

namespace ValheimMMO
{
    [BepInPlugin(Id, "ValheimMMO", "1.0.0")]
    public class MmoPlugin : BaseUnityPlugin
    {
        public const string Id = "com.meldara.valheimmmo";
        private Harmony _harmony;
        private void Awake()
        {
            ModConfig.Bind(Config);
            _harmony = new Harmony(Id);
            foreach (var t in new[] { typeof(TraderInteractPatch), typeof(CharacterDeathPatch), typeof(PlayerDeathPatch) })
                _harmony.CreateClassProcessor(t).Patch();
            Logger.LogInfo("ValheimMMO stand-in loaded.");
        }
        private void OnDestroy() => _harmony?.UnpatchSelf();

        /// <summary>A quest NPC of a city opens the quest window instead of the store.</summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        private static class TraderInteractPatch
        {
            private static bool Prefix(Trader __instance, bool hold, ref bool __result)
            {
                if (hold || !CitySystem.IsQuestNpc(__instance)) return true;
                QuestNpcUI.Open(CitySystem.TierOf(__instance));
                __result = true;
                return false;
            }
        }
        /// <summary>Each death of a creature counts for the kill quests that target it.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class CharacterDeathPatch
        {
            private static void Prefix(Character __instance)
            {
                if (!__instance.IsPlayer()) QuestSystem.OnKill(Utils.GetPrefabName(__instance.gameObject), __instance.GetLevel());
            }
        }
        /// <summary>A player's death costs XP.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class PlayerDeathPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) PlayerProgress.ApplyDeathPenalty(__instance);
            }
        }
    }
}

namespace ValheimMMO.Config
{
    public static class ModConfig
    {
        public static ConfigEntry<bool> MerchantEnabled;
        public static ConfigEntry<bool> QuestsEnabled;
        public static ConfigEntry<float> QuestRewardMultiplier;
        public static ConfigEntry<float> MerchantSellCap;
        public static ConfigEntry<float> HealthRegenMinSatiety;
        public static void Bind(ConfigFile cfg)
        {
            MerchantEnabled = cfg.Bind("Merchant", "Enabled", true, "City merchants sell the MMO's stock.");
            MerchantSellCap = cfg.Bind("Merchant", "SellCap", 0.2f, "A merchant pays at most this share of an item's buy price.");
            QuestsEnabled = cfg.Bind("Quests", "Enabled", true, "Quest NPCs offer daily quests.");
            QuestRewardMultiplier = cfg.Bind("Quests", "RewardMultiplier", 1f, "Multiplier on the gold and XP of quests.");
            HealthRegenMinSatiety = cfg.Bind("Survival", "HealthRegenMinSatiety", 0.25f, "Health regenerates only above this share of food.");
        }
        static ModConfig() => Bind(new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, MmoPlugin.Id + ".cfg"), true));
    }
}

namespace ValheimMMO.Cities
{
    public static class BiomeTiers
    {
        private static readonly string[] Names = { "", "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };
        public static string Name(int tier) => tier >= 1 && tier < Names.Length ? Names[tier] : "Tier " + tier;
    }

    /// <summary>City residents are marked in their ZDO: "mmo_city" holds the tier, "mmo_city_role" the role.</summary>
    public static class CitySystem
    {
        private static ZDO Zdo(Component c) => c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;
        public static int TierOf(Component c) => Zdo(c)?.GetInt("mmo_city", 0) ?? 0;
        public static string RoleOf(Component c) => Zdo(c)?.GetString("mmo_city_role", "") ?? "";
        public static bool IsCityMerchant(Trader t) => TierOf(t) > 0 && RoleOf(t) == "merchant";
        public static bool IsQuestNpc(Trader t) => TierOf(t) > 0 && RoleOf(t) == "quests";
    }
}

namespace ValheimMMO.Merchant
{
    /// <summary>The store's flag: true while the MMO builds a merchant's stock listing.</summary>
    public static class Trader_GetAvailableItems_Patch
    {
        public static bool InStore;
    }

    /// <summary>The MMO's buy prices of the game's items, gold per unit.</summary>
    public static class MerchantTable
    {
        public static readonly Dictionary<string, int> Prices = new Dictionary<string, int>
        {
            { "Wood", 2 }, { "Stone", 2 }, { "Resin", 3 }, { "Flint", 4 }, { "LeatherScraps", 4 }, { "DeerHide", 6 },
            { "Bronze", 40 }, { "Iron", 60 }, { "Silver", 90 }, { "BlackMetal", 120 }, { "Eitr", 150 }, { "FlametalNew", 220 },
            { "SwordIron", 900 }, { "SwordSilver", 2000 }, { "SwordBlackmetal", 4000 }, { "SwordMistwalker", 6000 },
            { "Coins", 1 }
        };
        public static int OuroDe(string prefab) => prefab != null && Prices.TryGetValue(prefab, out var g) ? g : 0;
    }

    public static class MerchantItems
    {
        /// <summary>The lot a merchant sells at once: one for gear, up to 20 for stackable things.</summary>
        public static int StackFor(ItemDrop.ItemData.SharedData shared) => shared.m_maxStackSize > 1 ? Math.Min(shared.m_maxStackSize, 20) : 1;
    }

    public static class MerchantSellUI
    {
        /// <summary>What a merchant pays for one unit of an item: its table price times the sell cap.</summary>
        public static int PrecoDeVenda(string prefab)
        {
            int price = MerchantTable.Prices.TryGetValue(prefab ?? "", out var g) ? g : 0;
            return price > 0 ? Math.Max(1, Mathf.FloorToInt(price * Mathf.Clamp01(ModConfig.MerchantSellCap.Value))) : 0;
        }
        public static int UnitBuyPrice(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? PrecoDeVenda(item.m_dropPrefab.name) : 0;
        public static bool CanSell(ItemDrop.ItemData item) => UnitBuyPrice(item) > 0;
    }

    public static class MerchantSpawner
    {
        public static bool IsMerchant(Trader t) => CitySystem.IsCityMerchant(t);
        public static int TierOf(Trader t) => CitySystem.TierOf(t);
    }
}

namespace ValheimMMO.Hunts
{
    public static class HuntSystem
    {
        public class Target { public string Prefab; public int Count; public int Gold; }
        private static readonly string[] Prefabs = { "", "Boar", "Troll", "Abomination", "StoneGolem", "Lox", "Seeker", "Morgen", "Fenring" };
        /// <summary>The tier's hunt: a strong creature of the tier's biome.</summary>
        public static Target For(int tier)
        {
            var prefab = tier >= 1 && tier < Prefabs.Length ? Prefabs[tier] : (tier >= 9 ? "Fenring" : null);
            return prefab == null ? null : new Target { Prefab = prefab, Count = 1 + tier / 3, Gold = 150 * tier };
        }
    }
}

namespace ValheimMMO.Progression
{
    /// <summary>A player's level and XP, kept in the player's custom data.</summary>
    public class PlayerProgress
    {
        private const string Key = "mmo_progress";
        public int Level = 1;
        public long Xp;
        public int[] Spent = new int[4];
        public int TotalPoints => Level * 3;
        private Player _owner;

        public static PlayerProgress Get(Player p)
        {
            if (p == null) return null;
            var pp = new PlayerProgress { _owner = p };
            if (p.m_customData.TryGetValue(Key, out var raw))
            {
                var parts = raw.Split(';');
                int.TryParse(parts[0], out pp.Level);
                if (parts.Length > 1) long.TryParse(parts[1], out pp.Xp);
                for (int i = 0; i < 4 && i + 2 < parts.Length; i++) int.TryParse(parts[i + 2], out pp.Spent[i]);
            }
            return pp;
        }
        public void Save() => _owner.m_customData[Key] = Level + ";" + Xp + ";" + string.Join(";", Spent);
        public static long XpToNext(int level) => 100L * level * level;
        public void AddXp(long xp)
        {
            Xp += xp;
            while (Xp >= XpToNext(Level)) { Xp -= XpToNext(Level); Level++; }
            Save();
        }
        /// <summary>The death penalty: a tenth of the XP towards the next level is lost (never a level). Returns what was lost.</summary>
        public static int ApplyDeathPenalty(Player owner)
        {
            var pp = Get(owner);
            if (pp == null) return 0;
            int loss = (int)Math.Min(pp.Xp, XpToNext(pp.Level) / 10);
            pp.Xp -= loss;
            pp.Save();
            return loss;
        }
    }
}

namespace ValheimMMO.Quests
{
    public enum QuestKind { Kill, Delivery }

    public class Quest
    {
        public int Tier, Day, Index;
        public QuestKind Kind;
        public string Target = "", TargetName = "";
        public int Required;
        public int GoldReward;
        public long XpReward;
        public int Progress;
        public bool Accepted, Claimed;
        public string Id => Tier + ":" + Day + ":" + Index;
        public bool FromToday => Day == QuestSystem.CurrentDay();
        public bool Complete => Progress >= Required;
        public string Title => (Kind == QuestKind.Kill ? "Abater " : "Entregar ") + Required + " x " + TargetName;
        public override string ToString() => Id + ";" + (int)Kind + ";" + Target + ";" + TargetName + ";" + Required + ";" + GoldReward + ";" + XpReward + ";" + Progress;
        public static Quest Parse(string s)
        {
            var p = s.Split(';');
            var id = p[0].Split(':');
            return new Quest
            {
                Tier = int.Parse(id[0]), Day = int.Parse(id[1]), Index = int.Parse(id[2]), Kind = (QuestKind)int.Parse(p[1]),
                Target = p[2], TargetName = p[3], Required = int.Parse(p[4]), GoldReward = int.Parse(p[5]), XpReward = long.Parse(p[6]),
                Progress = int.Parse(p[7]), Accepted = true
            };
        }
    }

    /// <summary>The daily quests: generated per world, day and tier; accepted, progressed, claimed or abandoned per player.</summary>
    public static class QuestSystem
    {
        private const string ActiveKey = "mmo_quests_active", DoneKey = "mmo_quests_done";
        public static List<Quest> _active = new List<Quest>();
        public static List<string> _done = new List<string>();
        private static Player _loaded;
        private static readonly string[][] Targets =
        {
            new string[0], new[] { "Boar", "Deer", "Neck" }, new[] { "Greydwarf", "Skeleton", "Troll" }, new[] { "Draugr", "Blob", "Leech" },
            new[] { "Wolf", "Fenring", "Drake" }, new[] { "Goblin", "Deathsquito", "Lox" }, new[] { "Seeker", "Tick", "Gjall" },
            new[] { "Charred_Melee", "Asksvin", "Morgen" }, new[] { "Fenring", "Ulv", "Drake" }
        };
        private static readonly string[] Materials = { "", "Wood", "Resin", "Bronze", "Iron", "Silver", "BlackMetal", "Eitr", "FlametalNew" };

        public static int CurrentDay()
        {
            double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            float len = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            return (int)(t / len);
        }

        public static void EnsureLoaded(Player player)
        {
            if (player == null || _loaded == player) return;
            _loaded = player;
            _active = player.m_customData.TryGetValue(ActiveKey, out var a) && a.Length > 0 ? a.Split('|').Select(Quest.Parse).ToList() : new List<Quest>();
            _done = player.m_customData.TryGetValue(DoneKey, out var d) && d.Length > 0 ? d.Split('|').ToList() : new List<string>();
        }
        private static void Save(Player player)
        {
            player.m_customData[ActiveKey] = string.Join("|", _active.Select(q => q.ToString()));
            player.m_customData[DoneKey] = string.Join("|", _done);
        }

        /// <summary>Today's three quests of a tier: two kills and a delivery, the same for the same world and day.</summary>
        public static List<Quest> TodayFor(Player player, int tier)
        {
            EnsureLoaded(player);
            int day = CurrentDay();
            var list = new List<Quest>();
            if (tier < 1 || tier >= Targets.Length) return list;
            var rng = new System.Random((int)((ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L) ^ (day * 7919L) ^ (tier * 104729L)));
            float mult = ModConfig.QuestRewardMultiplier.Value;
            var targets = Targets[tier];
            string kill = targets[rng.Next(targets.Length)];
            list.Add(New(tier, day, 0, QuestKind.Kill, kill, 5 + rng.Next(6), (int)(60 * tier * mult)));
            list.Add(New(tier, day, 1, QuestKind.Delivery, Materials[tier], 10 + rng.Next(11), (int)(40 * tier * mult)));
            list.Add(New(tier, day, 2, QuestKind.Kill, targets[targets.Length - 1], 1 + rng.Next(2), (int)(200 * tier * mult)));
            for (int i = 0; i < list.Count; i++)
            {
                var active = _active.Find(a => a.Id == list[i].Id);
                if (active != null) list[i] = active;
                else list[i].Claimed = _done.Contains(list[i].Id);
            }
            return list;
        }
        private static Quest New(int tier, int day, int index, QuestKind kind, string target, int required, int gold)
            => new Quest { Tier = tier, Day = day, Index = index, Kind = kind, Target = target, TargetName = target, Required = required, GoldReward = gold, XpReward = gold * 3L };

        public static bool Accept(Player player, Quest q, out string error)
        {
            EnsureLoaded(player);
            error = "";
            if (q.Claimed || _done.Contains(q.Id)) { error = "already done"; return false; }
            if (_active.Exists(a => a.Id == q.Id)) { error = "already accepted"; return false; }
            q.Accepted = true;
            q.Progress = 0;
            _active.Add(q);
            Save(player);
            return true;
        }
        public static bool Abandon(Player player, Quest q, out string error)
        {
            EnsureLoaded(player);
            error = "";
            if (_active.RemoveAll(a => a.Id == q.Id) == 0) { error = "not accepted"; return false; }
            q.Accepted = false;
            q.Progress = 0;
            Save(player);
            return true;
        }
        /// <summary>Counts a kill for each accepted kill quest on that target.</summary>
        public static void OnKill(string prefab, int level)
        {
            foreach (var q in _active.Where(a => a.Kind == QuestKind.Kill && a.Target == prefab && !a.Complete)) q.Progress++;
            if (_loaded != null) Save(_loaded);
        }
        /// <summary>Claims a finished quest: a delivery takes its items; the gold goes to the inventory and the XP to the player.</summary>
        public static bool Claim(Player player, Quest q, out string error)
        {
            EnsureLoaded(player);
            error = "";
            var active = _active.Find(a => a.Id == q.Id);
            if (active == null) { error = "not accepted"; return false; }
            var inv = player.GetInventory();
            if (active.Kind == QuestKind.Delivery)
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(active.Target);
                string name = prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? active.Target;
                active.Progress = inv.CountItems(name);
                if (!active.Complete) { error = "missing items"; return false; }
                inv.RemoveItem(name, active.Required);
            }
            else if (!active.Complete) { error = "not complete"; return false; }
            _active.Remove(active);
            _done.Add(active.Id);
            active.Claimed = q.Claimed = true;
            active.Accepted = q.Accepted = false;
            inv.AddItem("Coins", active.GoldReward);
            PlayerProgress.Get(player)?.AddXp(active.XpReward);
            Save(player);
            return true;
        }
    }

    /// <summary>The quest window: its title and the quests of a tier (nothing is drawn).</summary>
    public static class QuestNpcUI
    {
        public class Window { public UnityEngine.UI.Text Title; public List<Quest> Quests = new List<Quest>(); }
        public static Window _win;
        public static bool IsOpen => _win != null;
        public static void Open(int tier)
        {
            var go = new GameObject("MmoQuestTitle", typeof(UnityEngine.UI.Text));
            var title = go.GetComponent<UnityEngine.UI.Text>();
            title.text = "MISSÕES: " + BiomeTiers.Name(tier).ToUpperInvariant();
            _win = new Window { Title = title, Quests = Player.m_localPlayer != null && ModConfig.QuestsEnabled.Value ? QuestSystem.TodayFor(Player.m_localPlayer, tier) : new List<Quest>() };
        }
        public static void Close()
        {
            if (_win?.Title != null) UnityEngine.Object.Destroy(_win.Title.gameObject);
            _win = null;
        }
    }
}

namespace ValheimMMO.Dungeons
{
    /// <summary>Boss scaling: half again the health for each player nearby beyond the first, and 1% for each level of
    /// their average above the first; once per boss (kept in its ZDO).</summary>
    public static class BossScaling
    {
        public static void Attach(Character c)
        {
            var zdo = c != null ? c.m_nview?.GetZDO() : null;
            if (zdo == null || !c.IsBoss() || zdo.GetBool("mmo_scaled", false)) return;
            var near = Player.GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, c.transform.position) < 100f).ToList();
            int players = Math.Max(1, near.Count);
            float level = near.Count > 0 ? (float)near.Average(p => PlayerProgress.Get(p).Level) : 1f;
            float max = c.GetMaxHealth() * (1f + 0.5f * (players - 1)) * (1f + 0.01f * (level - 1f));
            c.SetMaxHealth(max);
            c.SetHealth(max);
            zdo.Set("mmo_scaled", true);
        }
    }
}

namespace ValheimMMO.Content
{
    /// <summary>The MMO's content registry: the prefabs it adds to the game.</summary>
    public static class MmoContent
    {
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
    }
}
