/*
 * Builds a set of hostile creature prefabs, each cloned from a base game prefab and altered
 * according to a table of definitions. Registra first applies config overrides to the table, then
 * calls Cria for each definition. Cria clones the base prefab under a hidden persistent root, sets
 * its stats, removes its breeding, taming, growth, food-eating and base drops, recolors its
 * materials and effects, and attaches the boss fight components. Registra then puts each built
 * clone into the scene's prefab lists. The definitions are shared mutable state: LeConfig
 * overwrites Vida and DanoPorGolpe, and Cria writes Dano. Def and Prefab look creatures up by
 * prefab name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CysaNia.Chefes;
using UnityEngine;
using static CysaNia.Plugin;

namespace CysaNia.Criaturas
{
    /// <summary>
    /// Criaturas de Helheim: cada uma é uma cópia do monstro base do Valheim
    /// (mesmo modelo e animações), com o visual corrompido.
    /// </summary>
    internal static class Criaturas
    {
        /// <summary>
        /// The definition table, in registration order. Each Prefab must be unique, because the
        /// static constructor keys _porNome by it and a repeated name would leave only the last
        /// entry reachable. Base must name a prefab known to ZNetScene, or Cria logs a warning and
        /// skips that entry. Fields left unset keep DefCriatura's defaults. Several entries share a
        /// Base, such as four on Draugr_Elite and two on Wraith, and each still gets its own clone.
        /// </summary>
        internal static readonly DefCriatura[] Defs =
        {
            new DefCriatura
            {
                // Velocidade 1.25 multiplies m_speed, m_runSpeed and m_walkSpeed in Cria, so a
                // base run speed of 8 becomes 10.
                Prefab = "Helheim_Carnical", Base = "Draugr", Nome = "Carniçal Pálido",
                Vida = 2400, DanoPorGolpe = 250, Velocidade = 1.25f,
                Loot = new[] {("Helheim_OssoCorrompido", 1, 2, 1f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Arqueiro", Base = "Draugr_Ranged", Nome = "Arqueiro de Ossos",
                Vida = 1900, DanoPorGolpe = 225,
                Loot = new[] {("Helheim_OssoCorrompido", 1, 2, 1f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Espectro", Base = "Wraith", Nome = "Espectro",
                Vida = 2900, DanoPorGolpe = 250, Fantasma = true,
                Loot = new[] {("Helheim_OlhoVazio", 1, 1, 0.5f), ("Helheim_EssenciaSombria", 1, 1, 0.25f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Guardiao", Base = "Draugr_Elite", Nome = "Guardião Ossudo",
                Vida = 6000, DanoPorGolpe = 300, Escala = 1.4f,
                Loot = new[] {("Helheim_OssoCorrompido", 2, 4, 1f), ("Helheim_EssenciaSombria", 1, 1, 0.3f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Colosso", Base = "Troll", Nome = "Colosso de Ossos",
                Vida = 15000, DanoPorGolpe = 370, Escala = 1.2f,
                Loot = new[] {("Helheim_OssoCorrompido", 5, 8, 1f), ("Helheim_EssenciaSombria", 2, 3, 1f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Arauto", Base = "Draugr_Elite", Nome = "Arauto da Invasão",
                Vida = 30000, DanoPorGolpe = 335, Escala = 2.2f, Chefe = true,
                Loot = new[] {("Helheim_EssenciaSombria", 3, 5, 1f), ("Helheim_OssoCorrompido", 5, 10, 1f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Lobo", Base = "Wolf", Nome = "Lobo Carniçal",
                Vida = 1800, DanoPorGolpe = 230, Escala = 1.15f, Velocidade = 1.1f,
                Loot = new[] {("Helheim_OssoCorrompido", 1, 2, 1f), ("Helheim_EssenciaSombria", 1, 1, 0.1f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Abutre", Base = "Volture", Nome = "Abutre de Ossos",
                Vida = 1200, DanoPorGolpe = 190, Escala = 1.2f,
                Loot = new[] {("Helheim_OssoCorrompido", 1, 1, 1f), ("Feathers", 1, 3, 0.6f)},
            },
            new DefCriatura
            {
                Prefab = "Helheim_Lebre", Base = "Hare", Nome = "Lebre Pálida",
                Vida = 250, DanoPorGolpe = 0, Brilho = 0.2f,
                Loot = new[] {("HareMeat", 1, 1, 1f), ("Helheim_OssoCorrompido", 1, 1, 0.5f)},
            },
            new DefCriatura
            {
                Tier = 10,
                Prefab = "Helheim_Tecelao", Base = "Seeker", Nome = "Tecelão da Ninhada",
                Vida = 3100, DanoPorGolpe = 280, Veias = new Color(0.6f, 0.4f, 0.85f),
                Loot = new[]
                {
                    ("Helheim_OssoCorrompido", 1, 3, 1f), ("Helheim_EssenciaSombria", 1, 1, 0.3f),
                    ("Helheim_GeleiaDaNinhada", 1, 1, 0.1f), ("Helheim_QuitinaNegra", 1, 2, 0.8f),
                },
            },
            new DefCriatura
            {
                Tier = 10,
                Prefab = "Helheim_Carrapato", Base = "Tick", Nome = "Carrapato Sombrio",
                Vida = 1300, DanoPorGolpe = 180, Escala = 1.3f, Veias = new Color(0.6f, 0.4f, 0.85f),
                Loot = new[] {("Helheim_OssoCorrompido", 1, 1, 0.6f), ("Helheim_QuitinaNegra", 1, 1, 0.5f)},
            },
            new DefCriatura
            {
                Tier = 10,
                Prefab = "Helheim_Soldado", Base = "SeekerBrute", Nome = "Soldado da Ninhada",
                Vida = 7800, DanoPorGolpe = 335, Escala = 1.1f, Veias = new Color(0.6f, 0.4f, 0.85f),
                Loot = new[]
                {
                    ("Helheim_OssoCorrompido", 3, 5, 1f), ("Helheim_EssenciaSombria", 1, 2, 0.6f),
                    ("Helheim_GeleiaDaNinhada", 1, 1, 0.5f), ("Helheim_QuitinaNegra", 2, 4, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 10,
                Prefab = "Helheim_Gjall", Base = "Gjall", Nome = "Gjall Pútrido",
                Vida = 19500, DanoPorGolpe = 400, Veias = new Color(0.6f, 0.4f, 0.85f),
                Loot = new[]
                {
                    ("Helheim_EssenciaSombria", 3, 5, 1f), ("Helheim_OssoCorrompido", 5, 8, 1f),
                    ("Helheim_GeleiaDaNinhada", 1, 2, 1f), ("Helheim_QuitinaNegra", 3, 5, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 11,
                Prefab = "Helheim_Mineiro", Base = "Charred_Melee", Nome = "Mineiro Caído",
                Vida = 4050, DanoPorGolpe = 315, Veias = new Color(1f, 0.55f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_OssoCorrompido", 2, 3, 1f), ("Helheim_MinerioSepulcral", 1, 2, 0.4f),
                    ("Helheim_OssoCalcinado", 1, 2, 0.8f),
                },
            },
            new DefCriatura
            {
                Tier = 11,
                Prefab = "Helheim_Besteiro", Base = "Charred_Archer", Nome = "Besteiro Caído",
                Vida = 3200, DanoPorGolpe = 280, Veias = new Color(1f, 0.55f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_OssoCorrompido", 1, 3, 1f), ("Helheim_MinerioSepulcral", 1, 1, 0.3f),
                    ("Helheim_OssoCalcinado", 1, 2, 0.8f),
                },
            },
            new DefCriatura
            {
                Tier = 11,
                Prefab = "Helheim_Fundidor", Base = "Charred_Mage", Nome = "Fundidor Caído",
                Vida = 3200, DanoPorGolpe = 300, Veias = new Color(1f, 0.55f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_EssenciaSombria", 1, 2, 0.6f), ("Helheim_FerroSepulcral", 1, 1, 0.25f),
                    ("Helheim_NucleoFundido", 1, 1, 0.4f), ("Helheim_OssoCalcinado", 1, 2, 0.8f),
                },
            },
            new DefCriatura
            {
                Tier = 11,
                Prefab = "Helheim_Morgen", Base = "Morgen", Nome = "Morgen das Minas",
                Vida = 25000, DanoPorGolpe = 460, Veias = new Color(1f, 0.55f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_EssenciaSombria", 4, 6, 1f), ("Helheim_FerroSepulcral", 2, 4, 1f),
                    ("Helheim_NucleoFundido", 1, 2, 1f), ("Helheim_OssoCalcinado", 3, 5, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 11,
                Prefab = "Helheim_Asksvin", Base = "Asksvin", Nome = "Asksvin Cinzento",
                Vida = 2500, DanoPorGolpe = 250, Veias = new Color(1f, 0.55f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_OssoCorrompido", 1, 2, 1f), ("AsksvinMeat", 1, 2, 0.8f),
                    ("Helheim_OssoCalcinado", 1, 1, 0.4f),
                },
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Condenado", Base = "Draugr_Elite", Nome = "Condenado de Hel",
                Vida = 5300, DanoPorGolpe = 350, Escala = 1.2f, Veias = new Color(1f, 0.25f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_OssoCorrompido", 2, 4, 1f), ("Helheim_EssenciaSombria", 1, 2, 0.5f),
                    ("Helheim_SeloDeHel", 1, 1, 0.25f), ("Helheim_SangueNegro", 1, 2, 0.8f),
                },
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Contorcido", Base = "Charred_Twitcher", Nome = "Contorcido",
                Vida = 2400, DanoPorGolpe = 260, Veias = new Color(1f, 0.25f, 0.2f),
                Loot = new[] {("Helheim_OssoCorrompido", 1, 2, 0.8f), ("Helheim_SangueNegro", 1, 1, 0.6f)},
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Lodo", Base = "BlobElite", Nome = "Lodo de Hel",
                Vida = 3500, DanoPorGolpe = 300, Veias = new Color(1f, 0.25f, 0.2f),
                Loot = new[] {("Helheim_EssenciaSombria", 1, 2, 0.7f), ("Helheim_SangueNegro", 1, 2, 1f)},
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Valquiria", Base = "FallenValkyrie", Nome = "Valquíria Caída",
                Vida = 33000, DanoPorGolpe = 520, Veias = new Color(1f, 0.25f, 0.2f),
                Loot = new[]
                {
                    ("Helheim_EssenciaSombria", 5, 8, 1f), ("Helheim_OlhoVazio", 1, 1, 0.5f),
                    ("Helheim_SeloDeHel", 1, 2, 1f), ("Helheim_SangueNegro", 3, 5, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Alma", Base = "Wraith", Nome = "Alma Penada",
                Vida = 4500, DanoPorGolpe = 330, Fantasma = true,
                Loot = new[]
                {
                    ("Helheim_EssenciaSombria", 1, 2, 0.6f), ("Helheim_OlhoVazio", 1, 1, 0.2f),
                    ("Helheim_SeloDeHel", 1, 1, 0.2f), ("Helheim_SangueNegro", 1, 1, 0.4f),
                },
            },
            new DefCriatura
            {
                Prefab = "Helheim_Eco", Base = "Ghost", Nome = "Eco",
                Vida = 1500, DanoPorGolpe = 200, Escala = 1.1f, Fantasma = true,
                Veias = new Color(0.35f, 0.1f, 0.45f),
            },
            new DefCriatura
            {
                Prefab = "Helheim_ReiSemOlhos", Base = "Draugr_Elite", Nome = "O Rei Sem Olhos",
                Vida = 90000, DanoPorGolpe = 420, Escala = 3.2f, Chefe = true,
                Veias = new Color(0.95f, 0.85f, 0.55f),
                Loot = new[]
                {
                    ("Helheim_TrofeuRei", 1, 1, 1f), ("Helheim_CoroaPartida", 1, 2, 1f),
                    ("Helheim_EssenciaSombria", 5, 8, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 10,
                Prefab = "Helheim_MaeDaNinhada", Base = "SeekerQueen", Nome = "A Mãe da Ninhada",
                Vida = 117000, DanoPorGolpe = 300, Chefe = true,
                Veias = new Color(0.6f, 0.4f, 0.85f),
                Loot = new[]
                {
                    ("Helheim_TrofeuMae", 1, 1, 1f), ("Helheim_CoracaoDaNinhada", 1, 2, 1f),
                    ("Helheim_EssenciaSombria", 6, 10, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 11,
                Prefab = "Helheim_Forjador", Base = "Charred_Melee_Dyrnwyn", Nome = "O Forjador",
                Vida = 152000, DanoPorGolpe = 530, Escala = 3, Chefe = true,
                Veias = new Color(1f, 0.5f, 0.15f),
                Loot = new[]
                {
                    ("Helheim_TrofeuForjador", 1, 1, 1f), ("Helheim_CoracaoDaForja", 1, 2, 1f),
                    ("Helheim_EssenciaSombria", 8, 12, 1f), ("Helheim_FerroSepulcral", 4, 8, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Hel", Base = "FrozenKing_p3", Nome = "Hel",
                Vida = 130000, DanoPorGolpe = 590, Escala = 1.1f, Chefe = true,
                Veias = new Color(1f, 0.1f, 0.08f),
                Loot = new[]
                {
                    ("Helheim_TrofeuHel", 1, 1, 1f), ("Helheim_LagrimaDeHel", 1, 2, 1f),
                    ("Helheim_EssenciaSombria", 10, 15, 1f),
                },
            },
            new DefCriatura
            {
                Tier = 12,
                Prefab = "Helheim_Nidhogg", Base = "Fader", Nome = "Níðhöggr",
                Vida = 110000, DanoPorGolpe = 850, Chefe = true,
                Veias = new Color(1f, 0.1f, 0.08f),
                Loot = new[]
                {
                    ("Helheim_TrofeuNidhogg", 1, 1, 1f),
                    ("Helheim_LagrimaDeHel", 1, 1, 1f), ("Helheim_EssenciaSombria", 10, 15, 1f),
                },
            },
        };

        /// <summary>
        /// Maps each Prefab name to its definition; it is filled once, in the static constructor.
        /// </summary>
        private static readonly Dictionary<string, DefCriatura> _porNome = new Dictionary<string, DefCriatura>();
        /// <summary>
        /// Holds the clones that Cria has built, so a later Registra call reuses them instead of
        /// cloning the base again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Backing field for Raiz; it is created lazily and kept across scene loads.
        /// </summary>
        private static Transform _raiz;

        /// <summary>
        /// Runs before any member of the class is first used, so Def and LeConfig can look names up
        /// as soon as they are called.
        /// </summary>
        static Criaturas()
        {
            foreach (DefCriatura d in Defs)
                _porNome[d.Prefab] = d;
        }

        /// <summary>Lê a config: vida e golpe de cada criatura.</summary>
        private static void LeConfig()
        {
            // The config value is a list of entries split by ';', each in the form
            // Prefab=vida:golpe, for example "Helheim_Lobo=2000:250". A null value is treated as
            // empty.
            foreach (string entrada in (Cfg.CriaturasStats.Value ?? "").Split(';'))
            {
                // Empty or malformed segments, such as the empty piece after a trailing ';', have
                // no '=' and are skipped without a warning.
                string[] nome_val = entrada.Split('=');
                if (nome_val.Length != 2)
                    continue;
                // The name is trimmed before lookup, so "Helheim_Lobo = 2000:250" still matches.
                DefCriatura def = Def(nome_val[0].Trim());
                string[] vida_dano = nome_val[1].Split(':');
                // A warning is logged only when the name is unknown or the value part is not
                // exactly two numbers separated by ':'.
                if (def == null || vida_dano.Length != 2)
                {
                    // Processing continues after a bad entry, so one typo does not stop the other
                    // overrides.
                    Log.LogWarning($"[Criaturas] entrada invalida na config: '{entrada}'.");
                    continue;
                }
                // Numbers are parsed with the invariant culture, so decimals use '.' whatever the
                // machine locale. If either number fails to parse, that field keeps its table
                // value, and the other field can still be applied.
                if (float.TryParse(vida_dano[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float vida))
                    def.Vida = vida;
                if (float.TryParse(vida_dano[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float golpe))
                    def.DanoPorGolpe = golpe;
            }
        }

        /// <summary>Golpe base do monstro: a media do dano de suas armas.</summary>
        internal static float GolpeBase(GameObject criatura)
        {
            // Returns 0 when the object has no Humanoid; Cria then keeps the damage multiplier at
            // 1.
            Humanoid h = criatura.GetComponent<Humanoid>();
            if (h == null)
                return 0;
            // Gathers every weapon the monster may carry: its default items, its random weapons
            // and every item of every random set. An item that appears in more than one list is
            // counted once for each appearance.
            List<GameObject> itens = new List<GameObject>();
            if (h.m_defaultItems != null)
                itens.AddRange(h.m_defaultItems);
            if (h.m_randomWeapon != null)
                itens.AddRange(h.m_randomWeapon);
            if (h.m_randomSets != null)
                foreach (Humanoid.ItemSet conjunto in h.m_randomSets)
                    if (conjunto?.m_items != null)
                        itens.AddRange(conjunto.m_items);
            float soma = 0;
            int n = 0;
            foreach (GameObject item in itens)
            {
                // Null entries and objects without an ItemDrop are ignored.
                ItemDrop.ItemData dados = item != null ? item.GetComponent<ItemDrop>()?.m_itemData : null;
                if (dados == null)
                    continue;
                float dano = dados.GetDamage().GetTotalDamage();
                // Items that deal no damage, such as shields or armor, are left out so they do not
                // pull the average down.
                if (dano <= 0)
                    continue;
                soma += dano;
                n++;
            }
            // Returns the plain mean of the damaging items. For example, weapons with totals 40
            // and 60 give 50. When no item deals damage, it returns 0.
            return n > 0 ? soma / n : 0;
        }

        /// <summary>
        /// Returns null for a null name or for a name that is not in the table, so callers can test
        /// any prefab name.
        /// </summary>
        internal static DefCriatura Def(string prefab) =>
            prefab != null && _porNome.TryGetValue(prefab, out DefCriatura def) ? def : null;

        /// <summary>
        /// Looks up the definition by the prefab name of the character's object, not by its display
        /// name.
        /// </summary>
        internal static DefCriatura Def(Character c) =>
            c != null ? Def(global::Utils.GetPrefabName(c.gameObject)) : null;

        /// <summary>
        /// Returns only clones that Cria has already built. Unlike Def, nome must not be null,
        /// because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        internal static GameObject Prefab(string nome) => _prefabs.TryGetValue(nome, out GameObject p) ? p : null;

        internal static Transform Raiz
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed object, so the root
                // is rebuilt if it is ever destroyed.
                if (_raiz == null)
                {
                    GameObject go = new GameObject("HelheimPrefabs");
                    // The root is inactive, so every clone parented to it is inactive in the
                    // hierarchy. Their scripts do not start while they serve as templates.
                    go.SetActive(false);
                    // DontDestroyOnLoad keeps the clones across scene changes; Registra relies on
                    // this when it is called again.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _raiz = go.transform;
                }
                return _raiz;
            }
        }

        /// <summary>Cria (uma vez) o prefab corrompido a partir do base.</summary>
        private static GameObject Cria(ZNetScene cena, DefCriatura d)
        {
            // On a repeat call, the cached clone is returned unchanged. Later config changes to
            // Vida or DanoPorGolpe then update the definition but not this clone's m_health or
            // Dano.
            if (_prefabs.TryGetValue(d.Prefab, out GameObject existente) && existente != null)
                return existente;
            // The base must already be registered in the scene, so this has to run after the scene
            // has loaded the base prefabs.
            GameObject baseObj = cena.GetPrefab(d.Base);
            if (baseObj == null)
            {
                Log.LogWarning($"[Criaturas] base '{d.Base}' nao existe; {d.Prefab} nao criada.");
                return null;
            }

            // Instantiate copies the base, so the changes below do not affect the original
            // monster.
            GameObject go = UnityEngine.Object.Instantiate(baseObj, Raiz);
            go.name = d.Prefab;
            // Scale is relative to the base. A base scale of 1 with Escala 1.4 gives 1.4.
            go.transform.localScale = baseObj.transform.localScale * d.Escala;

            Character ch = go.GetComponent<Character>();
            if (ch != null)
            {
                ch.m_name = d.Nome;
                ch.m_health = d.Vida;
                ch.m_boss = d.Chefe;
                ch.m_speed *= d.Velocidade;
                ch.m_runSpeed *= d.Velocidade;
                ch.m_walkSpeed *= d.Velocidade;
            }
            // The king gets a global key that is set when he is defeated, plus his fight
            // component. The Forjador and the Mãe get the same treatment further down.
            if (d.Prefab == "Helheim_ReiSemOlhos")
            {
                if (ch != null)
                    ch.m_defeatSetGlobalKey = "helheim_rei_derrotado";
                go.AddComponent<LutaDoRei>();
            }

            // O golpe de cada criatura sai do seu prefab: o multiplicador leva o golpe base ao golpe desejado.
            float golpe = GolpeBase(go);
            // Dano scales the base hit to the desired one. With DanoPorGolpe 250 and a base mean
            // of 50, Dano is 5.00. The Lebre's DanoPorGolpe of 0 gives 0 when its base has a
            // weapon. When GolpeBase returns 0, Dano stays at 1 and the base damage is used.
            d.Dano = golpe > 0 ? d.DanoPorGolpe / golpe : 1;
            Log.LogInfo($"[Criaturas] {d.Prefab}: vida {d.Vida:0}, golpe {d.DanoPorGolpe:0} (base {golpe:0} x {d.Dano:0.00}).");

            // sem procriacao, taming nem envelhecimento: inimigo do jogador
            foreach (Procreation p in go.GetComponentsInChildren<Procreation>(true))
                UnityEngine.Object.DestroyImmediate(p);
            // The true argument is needed because the whole clone is inactive under Raiz; without
            // it, these lookups would find nothing. DestroyImmediate removes the components at
            // once, before Registra adds the clone to the scene in the same call.
            foreach (Tameable t in go.GetComponentsInChildren<Tameable>(true))
                UnityEngine.Object.DestroyImmediate(t);
            foreach (Growup g in go.GetComponentsInChildren<Growup>(true))
                UnityEngine.Object.DestroyImmediate(g);

            // inimigos nao comem oferendas; o loot do base sai
            MonsterAI ai = go.GetComponent<MonsterAI>();
            // The food list is replaced with an empty one, so the creature has nothing to eat and
            // cannot be lured with food.
            if (ai != null && ai.m_consumeItems != null)
                ai.m_consumeItems = new List<ItemDrop>();
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            // The base monster's drops are emptied, so only what the rest of the program assigns
            // from Loot drops.
            if (drop != null)
                drop.m_drops = new List<CharacterDrop.Drop>();

            // Ghost types glow on every material (soOndeTemMapa false). Their model effects are
            // painted with the vein color from tier 10 up, and with a pale white below that.
            if (d.Fantasma)
            {
                Corrompe(go, d.Veias, d.Brilho, 1, false, false);
                CysaNia.Itens.Equipamento.PintaEfeitosDoModelo(go,
                    d.Tier >= 10 ? d.Veias : new Color(0.92f, 0.92f, 0.96f));
            }
            else
            {
                // Solid types glow only on materials that already have an emission map, so veins
                // appear where the base texture marks them.
                Corrompe(go, d.Veias, d.Brilho, 1, true, false);
                AuraDeCalor.EscureceAsDoJogo(go);
            }

            // Visual.Aplica and the Hel setup run after the generic recoloring, so their changes
            // are applied on top of it.
            Visual.Aplica(go, d.Prefab, cena);
            if (Hel.EhDoCasal(d.Prefab))
                Hel.PreparaChefe(go);

            // tiers corrompidos: efeitos recoloridos no tom do tier
            if (d.Tier >= 10)
            {
                // Tier 10 maps to violet, tier 11 to Fundido, and any tier of 12 or more to
                // Sangue. The tier also names the recolored effect copies, for example
                // HelheimT11_.
                Color cor = d.Tier == 10 ? Visual.Violeta : d.Tier == 11 ? Visual.Fundido : Visual.Sangue;
                EfeitosDoChefe.Recolore(go, cor, $"HelheimT{d.Tier}_", cena);
                // Ghosts already had their model effects painted above, so only solid types are
                // painted here.
                if (!d.Fantasma)
                    CysaNia.Itens.Equipamento.PintaEfeitosDoModelo(go, cor);
            }

            if (d.Chefe && ch != null)
            {
                // All bosses share bossOrder 0.
                ch.m_bossOrder = 0;
                // sem os componentes de tecido fisico (Magica*)
                int magicas = 0;
                // Any MonoBehaviour whose type name starts with "Magica" is destroyed, including
                // those on inactive children. The count is logged only when at least one was
                // removed.
                foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m != null && m.GetType().Name.StartsWith("Magica"))
                    {
                        UnityEngine.Object.DestroyImmediate(m);
                        magicas++;
                    }
                }
                if (magicas > 0)
                    Log.LogInfo($"[Criaturas] {d.Prefab}: {magicas} tecido(s) fisico(s) tirado(s).");

                // O que exatamente o prefab do base executa na morte?
                {
                    // This only logs, for diagnostics, each death effect prefab together with the
                    // MonoBehaviour types on it. Null components are shown as "?".
                    List<string> mortes = new List<string>();
                    if (ch.m_deathEffects?.m_effectPrefabs != null)
                        foreach (EffectList.EffectData fx in ch.m_deathEffects.m_effectPrefabs)
                            if (fx?.m_prefab != null)
                                mortes.Add(fx.m_prefab.name + "[" + string.Join(",",
                                    Array.ConvertAll(fx.m_prefab.GetComponents<MonoBehaviour>(),
                                        m => m != null ? m.GetType().Name : "?")) + "]");
                    Log.LogInfo($"[Criaturas] {d.Prefab}: morte faz " + string.Join("; ", mortes));
                }
            }

            // Chefes de batalha persistente
            if (d.Prefab == "Helheim_Forjador")
            {
                if (ch != null)
                    ch.m_defeatSetGlobalKey = "helheim_forjador_derrotado";
                go.AddComponent<LutaDoForjador>();
            }
            if (d.Prefab == "Helheim_MaeDaNinhada")
            {
                if (ch != null)
                    ch.m_defeatSetGlobalKey = "helheim_mae_derrotada";
                go.AddComponent<LutaDaMae>();
                VisualDaMae.Aplica(go, cena);
            }

            // The clone is cached only when building succeeds; a missing base leaves no entry, so
            // the next Registra tries again.
            _prefabs[d.Prefab] = go;
            return go;
        }

        /// <summary>Corrompe um modelo: tinge toda mesh do modelo e reveste com veias.</summary>
        internal static void Corrompe(GameObject go, Color veias, float brilho = 0.55f, float cor = 1f,
            bool soOndeTemMapa = false, bool mapaCinza = false)
        {
            // Works on every renderer in the hierarchy, including inactive ones. Particle
            // renderers are skipped so particle effects keep their colors.
            foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
            {
                // particulas nao sao modelo
                if (rend is ParticleSystemRenderer)
                    continue;
                // Reads and writes sharedMaterials on this renderer only, so each material slot
                // gets its own copy. The source materials, which the base prefab may also use,
                // stay untouched.
                Material[] mats = rend.sharedMaterials;
                // Null slots are kept as they are.
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                        continue;
                    Material m = new Material(mats[i]) { name = mats[i].name + "_helheim" };
                    if (m.HasProperty("_Color"))
                        m.color = m.color * new Color(0.62f * cor, 0.56f * cor, 0.58f * cor, 1);
                    bool temMapaEmissao = m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null;
                    // A brilho of 0 or less skips emission altogether. Materials without
                    // _EmissionColor also keep their emission unchanged.
                    if (brilho > 0 && m.HasProperty("_EmissionColor"))
                    {
                        if (temMapaEmissao || !soOndeTemMapa)
                        {
                            m.EnableKeyword("_EMISSION");
                            // The emission is the vein color times brilho. For example, (0.6, 0.4,
                            // 0.85) with brilho 0.5 gives (0.3, 0.2, 0.425). Unity's Color times
                            // float also scales alpha.
                            m.SetColor("_EmissionColor", veias * brilho);
                            // The emission map is replaced with a gray version only when mapaCinza
                            // is set and a map exists, so the vein color alone decides the hue.
                            if (mapaCinza && temMapaEmissao)
                                m.SetTexture("_EmissionMap", CysaNia.Itens.Icone.Cinza(m.GetTexture("_EmissionMap")));
                        }
                    }
                    mats[i] = m;
                }
                rend.sharedMaterials = mats;
            }
        }

        internal static void Registra(ZNetScene cena)
        {
            // AuraDeCalor.Cena is set before any clone is built, so it is already available while
            // Cria runs.
            AuraDeCalor.Cena = cena;
            // Config is read before building, so overridden Vida and DanoPorGolpe reach m_health
            // and Dano on the first build.
            LeConfig();
            int n = 0;
            foreach (DefCriatura d in Defs)
            {
                GameObject prefab = Cria(cena, d);
                // Definitions whose base is missing are skipped, and n counts only the clones
                // actually registered.
                if (prefab == null)
                    continue;
                // o prefab sobrevive à troca de cena: não o adiciona 2x na reentrada
                if (!cena.m_prefabs.Contains(prefab))
                    cena.m_prefabs.Add(prefab);
                // The name-hash table is written every time. An existing key is overwritten with
                // the same clone, so a second call does no harm here.
                cena.m_namedPrefabs[d.Prefab.GetStableHashCode()] = prefab;
                n++;
            }
            Log.LogInfo($"[Criaturas] {n} criatura(s) corrompida(s) registrada(s).");
        }
    }
}
