/*
 * Builds material items at runtime by cloning existing game items, then registers the clones with
 * both the item database and the network prefab scene. Each entry in Defs names a base item. Cria
 * clones that base under a shared root, rewrites its shared item data, recolours it and caches the
 * clone in _prefabs by prefab name. RegistraNoDb and RegistraNaCena both go through Cria, so
 * whichever runs first creates the clone and the other reuses it. Three Harmony postfixes drive
 * registration, and the database path also pushes into a scene that already exists.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Materiais da Expedição. Cada um é o dropPrefab de um item, corrompido da cor da
    /// casa e com prefab próprio — vira drop de verdade e entra na receita do craft.
    /// </summary>
    internal static class Materiais
    {
        /// <summary>
        /// Lookup into the cache only; returns null for a name not yet created by Cria or not in
        /// Defs at all.
        /// </summary>
        internal static GameObject Prefab(string nome)
        {
            GameObject pf;
            return _prefabs.TryGetValue(nome, out pf) ? pf : null;
        }

        /// <summary>
        /// Creates the clone for one definition at most once. Later calls return the cached object,
        /// so repeated registration passes from either the database or the scene keep the same
        /// GameObject and hash entries.
        /// </summary>
        private static GameObject Cria(ObjectDB db, DefMaterial d)
        {
            GameObject ja;
            // The extra null test uses Unity's overloaded comparison, so a cached clone that has
            // since been destroyed is rebuilt rather than returned.
            if (_prefabs.TryGetValue(d.Prefab, out ja) && ja != null) return ja;

            GameObject baseI = db.GetItemPrefab(d.Base);
            // A base name missing from this database skips the material with a warning. Both
            // registration loops treat the null result as skip and move on.
            if (baseI == null)
            {
                Plugin.Log.LogWarning("[Itens] base '" + d.Base + "' nao existe; " + d.Prefab + " nao criado.");
                return null;
            }

            // Parented under the shared creature root instead of the scene, so the clone lives
            // beside the other runtime-made prefabs.
            GameObject pf = Object.Instantiate(baseI, Criaturas.Criaturas.Raiz);
            // The clone is renamed to the prefab name, which both the cache key and the stable
            // hash registered below are derived from.
            pf.name = d.Prefab;

            ItemDrop idp = pf.GetComponent<ItemDrop>();
            // Display name, description, stack size and weight come from the definition.
            // Everything else (icon, item type, handling) stays as the base item had it.
            ItemDrop.ItemData.SharedData s = idp.m_itemData.m_shared;
            s.m_name = d.Nome;
            s.m_description = d.Descricao;
            s.m_maxStackSize = d.Pilha;
            s.m_weight = d.Peso;
            // Value is forced to 0 and teleporting is allowed regardless of what the base item
            // had.
            s.m_value = 0;
            s.m_teleportable = true;
            // Points the item back at this clone, so dropping or spawning it produces the new
            // prefab instead of the base item.
            idp.m_itemData.m_dropPrefab = pf;

            // Tints the clone with the definition's colour. The two trailing false flags and the
            // 0.55/1 values are passed unchanged for every material.
            Criaturas.Criaturas.Corrompe(pf, d.Cor, 0.55f, 1f, false, false);
            _prefabs[d.Prefab] = pf;
            return pf;
        }

        /// <summary>
        /// Adds every material to one item database. It can run more than once on the same database
        /// (Awake and CopyOtherDB), so each insertion is guarded.
        /// </summary>
        internal static void RegistraNoDb(ObjectDB db)
        {
            // An empty item list means the database has no bases to clone yet; the call returns
            // and a later invocation does the work.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            foreach (DefMaterial d in Defs)
            {
                GameObject pf = Cria(db, d);
                if (pf == null) continue;
                // The Contains check keeps repeated calls from listing the same clone twice.
                if (!db.m_items.Contains(pf)) db.m_items.Add(pf);
                // Indexes the clone under the stable hash of its prefab name so hash-based item
                // lookups find it.
                db.m_itemByHash[d.Prefab.GetStableHashCode()] = pf;
            }
            // Covers the order where the scene woke before the database: the scene patch found no
            // ObjectDB then, so the database pass registers the prefabs there instead.
            if (ZNetScene.instance != null) RegistraNaCena(ZNetScene.instance);
        }

        /// <summary>
        /// Needs ObjectDB.instance because Cria takes the base prefab from it. Without a database,
        /// nothing is registered here and RegistraNoDb later calls back in.
        /// </summary>
        internal static void RegistraNaCena(ZNetScene cena)
        {
            if (ObjectDB.instance == null) return;
            foreach (DefMaterial d in Defs)
            {
                GameObject pf = Cria(ObjectDB.instance, d);
                if (pf == null) continue;
                // Same idempotent add as the database path, keyed by the same stable name hash so
                // network spawns resolve the clone.
                if (!cena.m_prefabs.Contains(pf)) cena.m_prefabs.Add(pf);
                cena.m_namedPrefabs[d.Prefab.GetStableHashCode()] = pf;
            }
        }

        // Base: o mais parecido que o jogo já tem (herda ícone e ergonomia).
        internal static readonly DefMaterial[] Defs = new DefMaterial[]
        {
            new DefMaterial { Prefab = "Helheim_OssoCorrompido", Base = "BoneFragments",
              Nome = "Osso Corrompido", Descricao = "Osso enegrecido dos mortos do Ermos. Ainda pulsa, fraco.",
              Pilha = 100, Peso = 0.5f },
            new DefMaterial { Prefab = "Helheim_EssenciaSombria", Base = "Ectoplasm",
              Nome = "Essência Sombria", Descricao = "O que sobra quando a corrupção abandona um corpo forte. Fria ao toque.",
              Pilha = 50, Peso = 0.2f, Cor = new Color(0.55f, 0.35f, 0.75f) },
            new DefMaterial { Prefab = "Helheim_OlhoVazio", Base = "Ruby",
              Nome = "Olho Vazio", Descricao = "Arrancado de um Espectro. No fundo de uma cripta, um trono vazio espera três deles.",
              Pilha = 10, Peso = 0.3f, Cor = new Color(0.9f, 0.2f, 0.15f) },
            new DefMaterial { Prefab = "Helheim_MinerioSepulcral", Base = "IronOre",
              Nome = "Minério Sepulcral", Descricao = "Metal que cresceu dentro dos ossos de gigantes mortos. Derrete na Fornalha de Helheim.",
              Pilha = 30, Peso = 10f },
            new DefMaterial { Prefab = "Helheim_FerroSepulcral", Base = "Iron",
              Nome = "Ferro Sepulcral", Descricao = "Ferro frio e pálido. A Forja de Helheim é a única que o trabalha.",
              Pilha = 30, Peso = 1f },
            new DefMaterial { Prefab = "Helheim_TrofeuRei", Base = "TrophyDraugrElite",
              Nome = "Troféu do Rei Sem Olhos", Descricao = "A cabeça do primeiro senhor de Helheim. Pendure-a na Pedra do Rei, no acampamento.",
              Pilha = 20, Peso = 2f },
            // --- bioma 2: A Grande Floresta -----------------------------------------
            new DefMaterial { Prefab = "Helheim_CoroaPartida", Base = "GoblinTotem",
              Nome = "Coroa Partida", Descricao = "O que restou da coroa do Rei Sem Olhos. Ainda lembra de quem a usou.",
              Pilha = 10, Peso = 1f, Cor = new Color(0.95f, 0.85f, 0.55f) },
            new DefMaterial { Prefab = "Helheim_GeleiaDaNinhada", Base = "RoyalJelly",
              Nome = "Geleia da Ninhada", Descricao = "Alimento da ninhada, roubado dos Soldados e dos Gjall. No Ninho, o Ovo Primordial pede três.",
              Pilha = 10, Peso = 0.5f, Cor = new Color(0.6f, 0.4f, 0.85f) },
            new DefMaterial { Prefab = "Helheim_TrofeuMae", Base = "TrophySeekerQueen",
              Nome = "Troféu da Mãe da Ninhada", Descricao = "A cabeça da Mãe da Ninhada. Pendure-a na Pedra da Mãe, no acampamento.",
              Pilha = 20, Peso = 2f, Cor = new Color(0.6f, 0.4f, 0.85f) },
            new DefMaterial { Prefab = "Helheim_CoracaoDaNinhada", Base = "BlackCore",
              Nome = "Coração da Ninhada", Descricao = "Ainda bate. Dele saíam todos os ovos da Mata.",
              Pilha = 10, Peso = 1f, Cor = new Color(0.6f, 0.4f, 0.85f) },
            // --- bioma 3: As Minas ---------------------------------------------------
            new DefMaterial { Prefab = "Helheim_NucleoFundido", Base = "MoltenCore",
              Nome = "Núcleo Fundido", Descricao = "Metal vivo, tirado dos Fundidores e dos Morgen das Minas. Na Forja Caída, a Bigorna Primordial pede três.",
              Pilha = 10, Peso = 1f, Cor = new Color(1f, 0.5f, 0.15f) },
            new DefMaterial { Prefab = "Helheim_TrofeuForjador", Base = "TrophyCharredMelee",
              Nome = "Troféu do Forjador", Descricao = "O crânio do mestre das Minas, ainda quente. Pendure-o na Pedra do Forjador, no acampamento.",
              Pilha = 20, Peso = 2f, Cor = new Color(1f, 0.5f, 0.15f) },
            new DefMaterial { Prefab = "Helheim_CoracaoDaForja", Base = "SurtlingCore",
              Nome = "Coração da Forja", Descricao = "A brasa que o Forjador guardava no peito. Não esfria nunca.",
              Pilha = 10, Peso = 1f, Cor = new Color(1f, 0.5f, 0.15f) },
            // --- bioma 4: O Véu das Brumas (Selos de Hel) ---------------------------
            new DefMaterial { Prefab = "Helheim_SeloDeHel", Base = "FrozenKingDrop",
              Nome = "Selo de Hel", Descricao = "O selo que prende uma alma ao Coração. Os Condenados, as Almas Penadas e as Valquírias Caídas o carregam. O Trono de Hel pede três.",
              Pilha = 10, Peso = 1f, Cor = new Color(1f, 0.1f, 0.08f) },
            new DefMaterial { Prefab = "Helheim_TrofeuHel", Base = "TrophyJotunWitch",
              Nome = "Troféu de Hel", Descricao = "A cabeça da senhora dos mortos. Pendure-a na Pedra de Hel, no acampamento.",
              Pilha = 20, Peso = 2f, Cor = new Color(1f, 0.1f, 0.08f) },
            new DefMaterial { Prefab = "Helheim_TrofeuNidhogg", Base = "TrophyFader",
              Nome = "Troféu de Níðhöggr", Descricao = "A cabeça do dragão que roía os mortos nas raízes do mundo.",
              Pilha = 20, Peso = 3f, Cor = new Color(1f, 0.1f, 0.08f) },
            new DefMaterial { Prefab = "Helheim_LagrimaDeHel", Base = "GemstoneRed",
              Nome = "Lágrima de Hel", Descricao = "Hel chorou uma vez. Esta é a única lágrima que sobrou.",
              Pilha = 10, Peso = 0.5f, Cor = new Color(1f, 0.1f, 0.08f) },
            // --- Mata: insumo dos equipamentos de quitina ---
            new DefMaterial { Prefab = "Helheim_QuitinaNegra", Base = "Carapace",
              Nome = "Quitina Negra", Descricao = "Casca da ninhada da Mata, dura como ferro e leve como osso. A Forja de Helheim a trabalha.",
              Pilha = 100, Peso = 0.5f, Cor = new Color(0.6f, 0.4f, 0.85f) },
            // --- Minas ---
            new DefMaterial { Prefab = "Helheim_OssoCalcinado", Base = "CharredBone",
              Nome = "Osso Calcinado", Descricao = "O que o fundo das Minas deixou dos mineiros. Ainda está quente por dentro.",
              Pilha = 100, Peso = 0.5f, Cor = new Color(1f, 0.5f, 0.15f) },
            // --- Coração de Helheim ---
            new DefMaterial { Prefab = "Helheim_SangueNegro", Base = "Bloodbag",
              Nome = "Sangue Negro", Descricao = "O sangue que corre no Coração de Helheim. Não coagula.",
              Pilha = 100, Peso = 0.5f, Cor = new Color(1f, 0.1f, 0.08f) },
        };

        /// <summary>
        /// Cache shared by both registration paths. It is keyed by prefab name and lives for the
        /// process, so clones survive across database instances.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_HelheimItensPatch
    {
        /// <summary>
        /// Registers the materials whenever the item database wakes.
        /// </summary>
        private static void Postfix(ObjectDB __instance) { Materiais.RegistraNoDb(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_HelheimItensPatch
    {
        /// <summary>
        /// CopyOtherDB repopulates the database, so the materials are registered again; the
        /// Contains guards prevent duplicates.
        /// </summary>
        private static void Postfix(ObjectDB __instance) { Materiais.RegistraNoDb(__instance); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_HelheimItensPatch
    {
        /// <summary>
        /// Registers into the network scene. It does nothing if ObjectDB is not up yet.
        /// </summary>
        private static void Postfix(ZNetScene __instance) { Materiais.RegistraNaCena(__instance); }
    }
}
