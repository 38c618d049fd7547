/*
 * Staged visual checks for Helheim content: each routine moves the local player to a fixed spot,
 * turns on god mode and a fixed debug time of day, equips items or spawns creatures, and sets
 * CamPos and CamAlvo before passing a shot name to TelaTests.Print. Prepara (camp spot at tier 9)
 * or PreparaNoTier (flattest nearby spot) must run first, because they set _lugar and _frente,
 * which Firme, Retrato, Veste and the cleanup helpers read. Each capture helper resets CamPos to
 * null after its shot. At the end, routines unequip, despawn what they spawned and switch god mode
 * and debug time back off.
 */
namespace CysaNia.Testing;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;
using CysaNia.Viagem;

/// <summary>
/// Routines registered under one group; none return results, they report through T.Nota and T.Ok
/// and by the captures they request.
/// </summary>
internal static class RetratoTests
{
    /// <summary>
    /// Group key shared by every registration below.
    /// </summary>
    private const string G = "helheim";
    /// <summary>
    /// Camera position for the current shot, readable outside this class; every helper here sets it
    /// just before a capture and puts it back to null right after.
    /// </summary>
    internal static Vector3? CamPos;
    /// <summary>
    /// Point the camera looks at; unlike CamPos it is never cleared, so it keeps the last target
    /// between shots.
    /// </summary>
    internal static Vector3 CamAlvo;
    /// <summary>
    /// Standing spot and flattened facing chosen by Prepara, PreparaNoTier or Retratos. _lugar is
    /// the centre for the cleanup radii and the origin Retrato measures drift from; _frente is the
    /// facing Firme restores.
    /// </summary>
    private static Vector3 _lugar, _frente;

    /// <summary>
    /// Registers each routine with a label; the lambdas fix the tier number and creature list
    /// passed to MobsDe when the routine runs.
    /// </summary>
    internal static void Registrar()
    {
        T.Registrar(G, "retrato: pecas sepulcrais x fogogelo, de frente", Retratos);
        T.Registrar(G, "retrato: reliquias das Miticas com as chamas na cor do elemento e do bioma",
            Reliquias);
        T.Registrar(G, "retrato: mob com o calor e queimando na chama negra", MobQueimando);
        T.Registrar(G, "retrato: chefes do Helheim de frente, de lado e de costas",
            Chefes);
        T.Registrar(G, "retrato: as quatro linhas de equipamento vestidas", Linhas);
        T.Registrar(G, "retrato: ataques de Hel e do Nidhogg na cor do sangue",
            AtaquesDosChefes);
        // Tier 9 goes through Prepara (the camp spot); tiers 10 to 12 use PreparaNoTier, as MobsDe
        // branches on the number.
        T.Registrar(G, "retrato: mobs do Ermos de frente", () => MobsDe(9, DoErmos));
        T.Registrar(G, "retrato: mobs da Mata de frente",
            () => MobsDe(10, new[] { "Helheim_Tecelao", "Helheim_Carrapato", "Helheim_Soldado",
                "Helheim_Gjall", "Helheim_MaeDaNinhada" }));
        T.Registrar(G, "retrato: mobs das Minas de frente",
            () => MobsDe(11, new[] { "Helheim_Mineiro", "Helheim_Besteiro", "Helheim_Fundidor",
                "Helheim_Morgen", "Helheim_Asksvin", "Helheim_Forjador" }));
        T.Registrar(G, "retrato: mobs do Coracao de frente",
            () => MobsDe(12, new[] { "Helheim_Condenado", "Helheim_Contorcido", "Helheim_Lodo",
                "Helheim_Valquiria", "Helheim_Alma", "Helheim_Eco", "Helheim_Hel",
                "Helheim_Nidhogg" }));
    }

    /// <summary>
    /// Creature prefab names shown by the tier 9 run, in capture order.
    /// </summary>
    internal static readonly string[] DoErmos =
        ["Helheim_Carnical", "Helheim_Arqueiro", "Helheim_Guardiao", "Helheim_Colosso",
            "Helheim_Arauto", "Helheim_Lobo", "Helheim_Abutre", "Helheim_Lebre",
            "Helheim_Espectro", "Helheim_ReiSemOlhos"];

    /// <summary>
    /// Spawns each listed creature in turn in front of the player with its AI off, frames it from
    /// its own front using its capsule height, requests one capture per creature and despawns it
    /// before the next. A name with no prefab fails a check and is skipped, so the rest still run.
    /// </summary>
    private static IEnumerator MobsDe(int tier, string[] lista)
    {
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        // Only 9 selects the camp spot; any other value is passed straight to PreparaNoTier.
        if (tier == 9) yield return Prepara(); else yield return PreparaNoTier(tier);
        Transform t = Eu.transform;
        // The player model stays hidden for the whole loop and is shown again after the last
        // creature.
        Eu.m_visual.SetActive(false);
        foreach (string nome in lista)
        {
            // Called before every spawn with the stored spot and an 80 m radius, not the player's
            // current position.
            Raid.Recolhe(_lugar, 80f);
            GameObject prefab = ZNetScene.instance.GetPrefab(nome);
            if (prefab == null) { T.Ok(false, nome); continue; }
            DefCriatura? def = Criaturas.Def(nome);
            // Creatures without a definition count as scale 1.
            float escala = def != null ? def.Escala : 1f;
            // Distance grows with scale: scale 1 gives 6 + 3 = 9 m ahead, scale 2 gives 12 m, so
            // larger creatures still fit the frame.
            Vector3 onde = t.position + t.forward * (6f + 3f * escala);
            // Placed on the ground, except the vulture-like prefab, which is lifted 2 m.
            onde.y = ZoneSystem.instance.GetGroundHeight(onde)
                + (nome == "Helheim_Abutre" ? 2f : 0f);
            // Rotated to face back toward the player.
            GameObject go = Object.Instantiate(prefab, onde, Quaternion.LookRotation(-t.forward));
            BaseAI? ai = go.GetComponent<BaseAI>();
            // With the AI off the creature holds the pose and position it spawned in.
            if (ai != null) ai.enabled = false;
            yield return T.Espera(2.5f);
            // The object can be gone after the wait; Unity's null check catches a destroyed object
            // and the creature is skipped.
            if (go == null) continue;
            float altura = 1f;
            CapsuleCollider? cap = go.GetComponent<CapsuleCollider>();
            // World height is collider height times the object's world Y scale, e.g. 2 m at scale
            // 1.5 gives 3 m; without a capsule it stays 1 m.
            if (cap != null) altura = cap.height * go.transform.lossyScale.y;
            // The camera aims at 60% of the height and sits in front of the creature, at least 3 m
            // out. For altura 3 the target is 1.8 m up and the camera is 4.8 m forward, 1.2 m
            // right and 2.4 m up.
            Vector3 alvo = go.transform.position + Vector3.up * altura * 0.6f;
            Vector3 de = go.transform.position + go.transform.forward
                * Mathf.Max(3f, altura * 1.6f) + go.transform.right * altura * 0.4f
                + Vector3.up * altura * 0.8f;
            // Prints the stored description for the prefab, or "-" when it has none.
            string relato = Visual.Relatos.TryGetValue(nome, out string? r) ? r : "-";
            T.Nota(nome + ": " + relato);
            yield return Mira($"t{tier}-{nome}", alvo, de);
            ZNetView? znv = go != null ? go.GetComponent<ZNetView>() : null;
            // Ownership is claimed before ZNetScene.Destroy, the same pattern used for every
            // networked despawn in this file.
            if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            yield return T.Espera(0.5f);
        }
        Eu.m_visual.SetActive(true);
        // Undoes what the preparation turned on: god mode and the fixed debug time of day.
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// For four bosses, one at a time: spawns 22 m ahead with AI off, logs every non-particle
    /// material (emission, noise glow, keywords, and a full property dump for Flow shaders) and
    /// every particle system, then requests four shots around the boss and removes it.
    /// </summary>
    private static IEnumerator Chefes()
    {
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        yield return Prepara();
        // Uses a wider 120 m radius than the 80 m used elsewhere.
        Raid.Recolhe(_lugar, 120f);
        Transform t = Eu.transform;
        foreach (string nome in new[] { "Helheim_MaeDaNinhada", "Helheim_Forjador",
            "Helheim_Hel", "Helheim_Nidhogg" })
        {
            // Removes any copy of this boss already in the world so only the new one is inspected
            // and shot.
            LimpaChefe(nome);
            Vector3 onde = t.position + t.forward * 22f;
            onde.y = ZoneSystem.instance.GetGroundHeight(onde);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(nome), onde,
                Quaternion.LookRotation(-t.forward));
            go.GetComponent<BaseAI>().enabled = false;
            yield return T.Espera(3f);
            // Every boss is framed 4 m above its feet, whatever its size.
            Vector3 alvo = go.transform.position + Vector3.up * 4f;
            Vector3 frente = go.transform.forward, direita = go.transform.right;
            // The brood mother's description comes from VisualDaMae instead of the shared
            // Visual.Relatos table.
            string relato = nome == "Helheim_MaeDaNinhada"
                ? CysaNia.Chefes.VisualDaMae.Relato
                : Visual.Relatos.TryGetValue(nome, out string? r) ? r : "-";
            T.Nota(nome + ": " + relato);
            var mats = new System.Collections.Generic.List<string>();
            // The true argument includes renderers on inactive children.
            foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here; they appear in the particle list built
                // below.
                if (rend is ParticleSystemRenderer) continue;
                foreach (Material m in rend.sharedMaterials)
                {
                    if (m == null) continue;
                    // Emission colour with one decimal, or "-" when the shader has no such
                    // property.
                    string em = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString("F1") : "-";
                    string ruido = m.HasProperty("_NoiseGlowColor")
                        ? $"{m.GetFloat("_NoiseGlowEnabled"):0}/{m.GetColor("_NoiseGlowColor").ToString("F1")}" : "-";
                    mats.Add($"{rend.name}:{m.name}[{m.shader.name}|em {em}|" +
                        $"ruido {ruido}|kw {string.Join(",", m.shaderKeywords)}]");
                    // Only shaders whose name contains "Flow" get every property listed.
                    if (m.shader.name.Contains("Flow"))
                    {
                        var props = new System.Collections.Generic.List<string>();
                        for (int p = 0; p < m.shader.GetPropertyCount(); p++)
                        {
                            UnityEngine.Rendering.ShaderPropertyType tp = m.shader.GetPropertyType(p);
                            string pn = m.shader.GetPropertyName(p);
                            // Colours print with two decimals, textures by name or "-", and every
                            // other property type is read with GetFloat.
                            if (tp == UnityEngine.Rendering.ShaderPropertyType.Color)
                                props.Add($"{pn}={m.GetColor(pn).ToString("F2")}");
                            else if (tp == UnityEngine.Rendering.ShaderPropertyType.Texture)
                                props.Add($"{pn}={m.GetTexture(pn)?.name ?? "-"}");
                            else props.Add($"{pn}={m.GetFloat(pn):0.##}");
                        }
                        mats.Add("FLOW " + rend.name + ": " + string.Join(" ", props));
                    }
                }
            }
            T.Nota(nome + " materiais: " + string.Join("; ", mats));
            var parts = new System.Collections.Generic.List<string>();
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer? rendParticulas = ps.GetComponent<ParticleSystemRenderer>();
                ParticleSystem.MinMaxGradient sc = ps.main.startColor;
                // Each entry shows parent/name, material, the start colour mode with its single,
                // min and max values, and whether the object is active in the hierarchy.
                parts.Add($"{ps.transform.parent?.name}/{ps.name}[{rendParticulas?.sharedMaterial?.name}" +
                    $"|cor {sc.mode} {sc.color.ToString("F2")} {sc.colorMin.ToString("F2")}-{sc.colorMax.ToString("F2")}" +
                    $"|ativo {ps.gameObject.activeInHierarchy}]");
            }
            T.Nota(nome + " particulas: " + string.Join("; ", parts));
            // Front shot: 15 m ahead of the boss, 4 m to its right, 6 m up, looking at the point 4
            // m above its feet.
            yield return Mira("chefe-" + nome + "-frente", alvo,
                go.transform.position + frente * 15f + direita * 4f + Vector3.up * 6f);
            // Side shot from 16 m on the boss's right, 5 m up.
            yield return Mira("chefe-" + nome + "-lado", alvo,
                go.transform.position + direita * 16f + Vector3.up * 5f);
            // Back shot: 14 m behind, 3 m right and 9 m up, the highest of the four.
            yield return Mira("chefe-" + nome + "-costas", alvo,
                go.transform.position - frente * 14f + direita * 3f + Vector3.up * 9f);
            // Close shot from 7 m ahead, level with a target 5 m up.
            yield return Mira("chefe-" + nome + "-perto",
                go.transform.position + Vector3.up * 5f,
                go.transform.position + frente * 7f + Vector3.up * 5f);
            LimpaChefe(nome);
        }
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// Despawns every non-player character within 100 m of _lugar, the stored spot rather than
    /// where the player stands now. It loops over an array copy of the character list, not the live
    /// list.
    /// </summary>
    internal static void TiraMobsDePerto()
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsPlayer()) continue;
            if (Vector3.Distance(c.transform.position, _lugar) > 100f) continue;
            ZNetView znv = c.GetComponent<ZNetView>();
            // Characters without a valid network view are left alone.
            if (znv == null || !znv.IsValid()) continue;
            znv.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    /// <summary>
    /// For each equipment line, dresses the player in the heavy set with sword, the agile set with
    /// bow, the mage set with staff, and the dagger set when that mod is present. It requests body
    /// shots of each, then builds the weapon shelf for the line.
    /// </summary>
    private static IEnumerator Linhas()
    {
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        yield return Prepara();
        foreach (Linha l in Equipamento.Linhas)
        {
            yield return Veste(new[] { "Espada", "Elmo", "Peitoral", "Grevas", "Capa" }
                .Select(k => Equipamento.PrefabDe(k, l.Tier)).ToArray());
            yield return T.Espera(1f);
            // The heavy set gets two shots: the whole body, then a closer one aimed at the right
            // hand holding the sword.
            yield return RetratoDoCorpo($"linha-{l.Tier}-corpo", false, 3.2f, 0.6f, 1.5f);
            yield return RetratoDoCorpo($"linha-{l.Tier}-espada", true, 2.2f, 0.9f, 1.4f);

            yield return Veste(new[] { "Arco", "Capuz", "Gibao", "Calcas", "Manto" }
                .Select(k => Equipamento.PrefabDe(k, l.Tier)).ToArray());
            yield return RetratoDoCorpo($"linha-{l.Tier}-agil", false, 3.2f, 0.6f, 1.5f);

            yield return Veste(new[] { "Cajado", "Capelo", "Tunica", "Perneiras", "Mortalha" }
                .Select(k => Equipamento.PrefabDe(k, l.Tier)).ToArray());
            yield return RetratoDoCorpo($"linha-{l.Tier}-mago", false, 3.2f, 0.6f, 1.5f);

            // The dagger set is only tried when Adagas.ModPresente is true.
            if (Adagas.ModPresente)
            {
                yield return Veste(new[] { "Adagas", "Capuz", "Gibao", "Calcas", "Manto" }
                    .Select(k => Equipamento.PrefabDe(k, l.Tier)).ToArray());
                yield return T.Espera(1f);
                Transform? mao = Eu.m_visEquipment != null ? Eu.m_visEquipment.m_leftHand : null;
                // Passes only if the left hand has a child named "offhand", showing the second
                // dagger was mounted.
                T.Ok(mao != null && mao.Find("offhand") != null,
                    $"linha {l.Tier}: a segunda adaga na mao esquerda");
                yield return RetratoDoCorpo($"linha-{l.Tier}-adagas", false, 2.3f, 0.5f, 1.4f);
            }

            yield return Prateleira(l);
        }
        // Leaves the player empty-handed with an empty inventory.
        Eu.UnequipAllItems(); Eu.GetInventory().RemoveAll();
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// For the two tier 12 bosses: checks that their default items include ones whose names start
    /// "HelheimT12_", spawns each hunting the player, and requests five shots 2.5 s apart framing
    /// both. It then lists particle systems within 80 m whose colour reads as green.
    /// </summary>
    private static IEnumerator AtaquesDosChefes()
    {
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        // Waits for the character first, then moves to the tier 12 spot.
        yield return T.PersonagemPronto();
        yield return PreparaNoTier(12);
        foreach (string prefab in new[] { "Helheim_Nidhogg", "Helheim_Hel" })
        {
            // Both bosses are cleared before each run so the particle scan sees only the current
            // boss's effects.
            LimpaChefe("Helheim_Nidhogg"); LimpaChefe("Helheim_Hel");
            // Reads the prefab's Humanoid component, not a spawned copy.
            Humanoid humanoide = ZNetScene.instance.GetPrefab(prefab).GetComponent<Humanoid>();
            int itensNoSangue = 0;
            foreach (GameObject? d in humanoide.m_defaultItems)
                if (d != null && d.name.StartsWith("HelheimT12_")) itensNoSangue++;
            T.Ok(itensNoSangue > 0,
                $"{prefab}: ataques com efeitos na cor ({itensNoSangue} de {humanoide.m_defaultItems.Length})");
            Transform t = Eu.transform;
            Vector3 onde = t.position + t.forward * 22f;
            // Spawned 1 m above the ground, unlike the other spawns here.
            onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 1f;
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), onde,
                Quaternion.LookRotation(-t.forward));
            MonsterAI? ai = go.GetComponent<MonsterAI>();
            // The boss is set to hunt the player so it attacks during the shots; the player is in
            // god mode from PreparaNoTier.
            ai?.SetHuntPlayer(true);
            yield return T.Espera(4f);
            string curto = prefab == "Helheim_Hel" ? "hel" : "nidhogg";
            for (int i = 1; i <= 5; i++)
            {
                // If the boss object is gone, its spawn point stands in for its position.
                Vector3 ondeChefe = go != null ? go.transform.position : onde;
                // Recomputed every shot because the player and boss move: 6 m behind the player, 8
                // m right, 7 m up, aimed 3 m above the midpoint between them.
                CamPos = Eu.transform.position
                    - Eu.transform.forward * 6f + Eu.transform.right * 8f + Vector3.up * 7f;
                CamAlvo = (ondeChefe + Eu.transform.position) * 0.5f + Vector3.up * 3f;
                yield return T.Espera(2.5f);
                yield return TelaTests.Print($"ataque-{curto}-{i}");
            }
            CamPos = null;
            // So as particulas a ate 80 m do personagem.
            var parts = new System.Collections.Generic.Dictionary<string, int>();
            foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(
                UnityEngine.FindObjectsSortMode.None))
            {
                if (ps == null || Vector3.Distance(ps.transform.position, Eu.transform.position) > 80f)
                    continue;
                ParticleSystem.MinMaxGradient sc = ps.main.startColor;
                // One colour stands for the start colour: the single colour, the max colour of a
                // two-colour range, otherwise the gradient at 0.5, or white when there is no
                // gradient.
                Color cor = sc.mode == ParticleSystemGradientMode.Color ? sc.color
                    : sc.mode == ParticleSystemGradientMode.TwoColors ? sc.colorMax
                    : sc.gradient != null ? sc.gradient.Evaluate(0.5f) : Color.white;
                var cd = ps.customData;
                Color corCustom1 = Color.black;
                // The Custom1 channel is checked too, but only when custom data is on and that
                // channel is in colour mode.
                if (cd.enabled && cd.GetMode(UnityEngine.ParticleSystemCustomData.Custom1)
                    == ParticleSystemCustomDataMode.Color)
                {
                    ParticleSystem.MinMaxGradient g = cd.GetColor(UnityEngine.ParticleSystemCustomData.Custom1);
                    corCustom1 = g.mode == ParticleSystemGradientMode.Color ? g.color
                        : g.gradient != null ? g.gradient.Evaluate(0.5f) : Color.black;
                }
                // Counts as green when green exceeds red by 30% and also exceeds blue. (0.2, 0.5,
                // 0.3) passes since 0.5 > 0.26 and 0.5 > 0.3; (0.5, 0.6, 0.1) fails since 0.6 <
                // 0.65.
                if ((cor.g > cor.r * 1.3f && cor.g > cor.b) || (corCustom1.g > corCustom1.r * 1.3f && corCustom1.g > corCustom1.b))
                {
                    // Keyed by root object and system name; the counts are kept, but only the keys
                    // are printed.
                    string chave = $"{ps.transform.root.name}/{ps.name}";
                    parts.TryGetValue(chave, out int n);
                    parts[chave] = n + 1;
                }
            }
            T.Nota($"{curto}: particulas verdes a 80 m: " + (parts.Count == 0 ? "nenhuma"
                : string.Join("; ", new System.Collections.Generic.List<string>(parts.Keys))));
            LimpaChefe(prefab);
            yield return T.Espera(2f);
        }
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// Lays out the line's weapons in front of the player, each with its longest side upright, in
    /// rows of seven. It requests one shot, then removes them along with any Helheim items left on
    /// the ground within 20 m.
    /// </summary>
    private static IEnumerator Prateleira(Linha l)
    {
        Eu.UnequipAllItems();
        // The facing is restored before reading t.forward so the shelf is built along _frente.
        Firme(); LimpaItensDoChao();
        yield return null;
        Transform t = Eu.transform;
        string[] nomes = ["Espada", "Machado", "Maca", "Lanca", "Faca", "Adagas",
            "Atgeir", "Montante", "Marreta", "Arco", "Besta", "Cajado", "Escudo"];
        Vector3 centro = t.position + t.forward * 4f + Vector3.up * 1.5f;
        var objs = new List<GameObject>();
        for (int i = 0; i < nomes.Length; i++)
        {
            // Weapon kinds with no item prefab for this tier are skipped and the slot index is
            // simply unused.
            GameObject? prefab = ObjectDB.instance.GetItemPrefab(Equipamento.PrefabDe(nomes[i], l.Tier));
            if (prefab == null) continue;
            GameObject go = Object.Instantiate(prefab, centro, Quaternion.identity);
            // Kinematic and without gravity, so the items hang in place instead of falling.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>())
            { rb.isKinematic = true; rb.useGravity = false; }
            Bounds b = Limites(go);
            // O maior eixo aponta para o alto.
            Quaternion eixoMaiorParaCima = b.size.x >= b.size.y && b.size.x >= b.size.z
                ? Quaternion.FromToRotation(Vector3.right, Vector3.up)
                : b.size.z >= b.size.y ? Quaternion.FromToRotation(Vector3.forward, Vector3.up)
                : Quaternion.identity;
            // The upright turn is applied in the item's own frame first, then the whole item is
            // turned to face the player.
            go.transform.rotation = Quaternion.LookRotation(-t.forward) * eixoMaiorParaCima;
            // Seven slots per row, so up to 14 items fit in two rows; a fifteenth item would
            // start a third row but would share the second row's height, since any row after the
            // first is placed 0.65 m below the centre.
            int coluna = i % 7, fila = i / 7;
            // Columns are 0.7 m apart, centred on column 3: column 0 sits 2.1 m left, column 6
            // sits 2.1 m right. Row 0 is 0.55 m above centre.
            Vector3 onde = centro + t.right * ((coluna - 3f) * 0.7f)
                + Vector3.up * (fila == 0 ? 0.55f : -0.65f);
            // Bounds are measured again after rotating, and the item is shifted so its visual
            // centre lands on the slot, since the pivot is often off the mesh centre.
            go.transform.position += onde - Limites(go).center;
            objs.Add(go);
        }
        T.Nota($"linha {l.Tier}: {objs.Count} armas na prateleira");
        // Camera 0.4 m in front of the player at 1.5 m, looking at the shelf centre 4 m ahead.
        CamPos = t.position + t.forward * 0.4f + Vector3.up * 1.5f;
        CamAlvo = centro;
        yield return T.Espera(1.5f);
        yield return TelaTests.Print($"linha-{l.Tier}-armas");
        CamPos = null;
        foreach (GameObject go in objs)
        {
            // Networked items go through ZNetScene; anything without a valid view is destroyed
            // locally.
            ZNetView? znv = go != null ? go.GetComponent<ZNetView>() : null;
            if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else if (go != null) Object.Destroy(go);
        }
        yield return null;   // o ZNetScene.Destroy chega ao jogo no proximo tick
        // Runs again after the frame wait, clearing anything that fell from the shelf.
        LimpaItensDoChao();
    }

    /// <summary>
    /// Despawns items whose object name starts with "Helheim_" within 20 m of the player's current
    /// position and notes how many, printing nothing when none.
    /// </summary>
    private static void LimpaItensDoChao()
    {
        int sumidos = 0;
        foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>())
        {
            if (d == null || !d.name.StartsWith("Helheim_")) continue;
            if (Vector3.Distance(d.transform.position, Eu.transform.position) > 20f) continue;
            ZNetView? znv = d.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) continue;
            znv.ClaimOwnership();
            ZNetScene.instance.Destroy(d.gameObject);
            sumidos++;
        }
        if (sumidos > 0) T.Nota($"{sumidos} item(ns) do Helheim tirados do chao");
    }

    /// <summary>
    /// Combined world bounds of the enabled, non-particle renderers in active children. With none
    /// it returns a zero-size box at the object's position.
    /// </summary>
    private static Bounds Limites(GameObject go)
    {
        // ParticleSystemRenderer faz os bounds explodirem
        Bounds limites = new(go.transform.position, Vector3.zero);
        bool primeiro = false;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || !r.enabled) continue;
            // The first renderer replaces the starting box instead of being added to it, so the
            // pivot point is not forced inside the bounds.
            if (!primeiro) { limites = r.bounds; primeiro = true; } else limites.Encapsulate(r.bounds);
        }
        return limites;
    }

    /// <summary>
    /// Despawns every character whose prefab name matches, at any distance; Utils.GetPrefabName
    /// lets spawned copies match the prefab name.
    /// </summary>
    internal static void LimpaChefe(string prefab)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || Utils.GetPrefabName(c.gameObject) != prefab) continue;
            ZNetView znv = c.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) continue;
            znv.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    /// <summary>
    /// Spawns one creature 4 m ahead with AI off and requests six shots, far and near, peeling one
    /// effect away at a time: heat aura only, aura plus flames, flames only, then the flames
    /// without their "brasa" child.
    /// </summary>
    private static IEnumerator MobQueimando()
    {
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        yield return Prepara();
        // Inventory is emptied so held items do not show in the close shots.
        Raid.Recolhe(_lugar, 80f);
        Eu.UnequipAllItems();
        Eu.GetInventory().RemoveAll();
        Transform t = Eu.transform;
        Vector3 onde = t.position + t.forward * 4f;
        onde.y = ZoneSystem.instance.GetGroundHeight(onde);
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Helheim_Guardiao"), onde,
            Quaternion.LookRotation(-t.forward));
        go.GetComponent<BaseAI>().enabled = false;
        yield return T.Espera(2f);
        Vector3 centro = onde + Vector3.up * 1.4f;
        // The far camera stands 1.5 m right of the player; the near one is 2 m in front of the
        // creature on the player's side.
        Vector3 longe = t.position + t.right * 1.5f + Vector3.up * 1.6f;
        Vector3 perto = onde - t.forward * 2f + t.right * 0.6f + Vector3.up * 1.7f;
        Transform? calor = go.transform.Find("Helheim_AuraDeCalor");
        // Records whether the prefab carries the aura child, which the later steps hide.
        T.Nota("calor no mob: " + (calor != null ? "sim" : "nao"));
        yield return Mira("mob-1-so-calor-longe", centro, longe);
        yield return Mira("mob-2-so-calor-perto", centro, perto);
        // Como ele fica queimando na chama negra
        GameObject fogo = AuraDeCalor.ChamasNoCorpo(go, 1f);
        yield return T.Espera(1.5f);
        yield return Mira("mob-3-calor-e-chamas-longe", centro, longe);
        yield return Mira("mob-4-calor-e-chamas-perto", centro, perto);
        // Hiding the aura after the second pair of shots leaves only the flames for shot 5.
        if (calor != null) calor.gameObject.SetActive(false);
        yield return T.Espera(1f);
        yield return Mira("mob-5-so-chamas-perto", centro, perto);
        // Hiding the "brasa" child leaves only the dark flame for shot 6.
        if (fogo != null) fogo.transform.Find("brasa")?.gameObject.SetActive(false);
        yield return T.Espera(1f);
        yield return Mira("mob-6-so-chama-negra-perto", centro, perto);
        // Checked only after all shots, so the shots are taken even if no flames were returned.
        T.Ok(fogo != null, "chamas montadas no mob");
        ZNetView? znv = go != null ? go.GetComponent<ZNetView>() : null;
        if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// Places the camera at an absolute point, with no facing reset or drift correction, unlike
    /// Retrato.
    /// </summary>
    private static IEnumerator Mira(string nome, Vector3 alvo, Vector3 de)
    {
        CamPos = de; CamAlvo = alvo;
        yield return T.Espera(1.2f);
        yield return TelaTests.Print(nome);
        CamPos = null;
    }

    /// <summary>
    /// Re-equips the player with one item per slot tagged as a relic through custom data. The
    /// weapon carries the element index and damage "10"; armour pieces carry the biome index. Items
    /// the inventory refuses are skipped without a note.
    /// </summary>
    private static IEnumerator VesteReliquia(string? arma, int elemento, string[] armadura, int bioma)
    {
        Raid.Recolhe(_lugar, 80f);
        Eu.UnequipAllItems(); Eu.GetInventory().RemoveAll();
        if (arma != null)
        {
            ItemDrop.ItemData? i = Eu.GetInventory().AddItem(arma, 1, 1, 0, 0, "", false);
            if (i != null)
            {
                i.m_customData["myth_relic"] = "1";
                i.m_customData["myth_elem"] = elemento.ToString();
                i.m_customData["myth_elem_dano"] = "10";
                Eu.EquipItem(i);
            }
        }
        foreach (string nome in armadura)
        {
            ItemDrop.ItemData? i = Eu.GetInventory().AddItem(nome, 1, 1, 0, 0, "", false);
            if (i != null)
            {
                i.m_customData["myth_relic"] = "1";
                i.m_customData["myth_bioma"] = bioma.ToString();
                Eu.EquipItem(i);
            }
        }
        yield return T.Espera(2.5f);
    }

    /// <summary>
    /// Checks the relic mod is loaded by looking up one of its types by name, then equips a sword
    /// with each of eight element indexes and a heavy armour set with each of four biome indexes,
    /// with one body shot per combination.
    /// </summary>
    private static IEnumerator Reliquias()
    {
        // O Miticas precisa estar instalado, se nao estiver so fica a nota.
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        if (HarmonyLib.AccessTools.TypeByName("FenvelorMiticas.Reliquias.VisualReliquia") == null)
        {
            T.Nota("Miticas nao instalado.");
            yield break;
        }
        yield return Prepara();
        string[] elementos = ["fogo", "gelo", "raio", "espirito", "veneno", "vampirismo",
            "lentidao", "sangramento"];
        for (int i = 0; i < elementos.Length; i++)
        {
            // The loop index is the element value written to the item, so the order of the array
            // decides which name labels which index.
            yield return VesteReliquia("SwordGold", i, Array.Empty<string>(), 0);
            int brilhos = 0;
            // Counts transforms named MYTH_BrilhoReliquia under the player, inactive ones
            // included; at least one is needed to pass.
            foreach (Transform t in Eu.GetComponentsInChildren<Transform>(true))
                if (t.name == "MYTH_BrilhoReliquia") brilhos++;
            T.Ok(brilhos > 0, $"reliquia de {elementos[i]}: chamas na espada ({brilhos})");
            yield return RetratoDoCorpo($"reliquia-{i}-{elementos[i]}", true, 2.2f, 0.9f, 1.4f);
        }
        // A mesma armadura pesada vestida com cada um dos quatro biomas.
        string[] pesada = { "HelmetDNHeavy", "ArmorDeepNorthHeavyChest",
            "ArmorDeepNorthHeavylegs", "CapeDeepNorth" };
        string[] nomesBioma = { "montanha", "mistlands", "cinzas", "norte" };
        for (int i = 0; i < 4; i++)
        {
            yield return VesteReliquia(null, 0, pesada, i);
            // Side offset 0 puts the camera straight in front of the armour.
            yield return RetratoDoCorpo($"reliquia-armadura-{nomesBioma[i]}", false, 3.2f, 0f, 1.5f);
        }
        Eu.UnequipAllItems(); Eu.GetInventory().RemoveAll();
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// Sends the player to the tier's point and then to the flattest sampled spot around it. It
    /// stores that spot and facing, and sets god mode and debug time of day.
    /// </summary>
    internal static IEnumerator PreparaNoTier(int tier)
    {
        Eu.SetGodMode(true);
        Rota.Leva(Eu, Rota.PontoDoTier(tier));
        yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
        yield return T.Espera(3f);
        // O lugar mais plano em volta do ponto do tier.
        Vector3 melhor = Eu.transform.position;
        float menorDesnivel = float.MaxValue;
        Vector3 ancora = melhor;
        // Samples 24 points at 15° steps on three rings by turns: 15, 35 and 55 m from where the
        // player landed.
        for (int i = 0; i < 24; i++)
        {
            float ang = i * 15f * Mathf.Deg2Rad;
            float dist = 15f + (i % 3) * 20f;
            Vector3 p = ancora + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * dist;
            float h = ZoneSystem.instance.GetGroundHeight(p);
            float desnivel = 0f;
            // Flatness is the summed height difference to eight points 12 m around the sample; the
            // smallest sum wins. Any finite sum beats float.MaxValue, so melhor is replaced by the
            // first sample.
            for (int j = 0; j < 8; j++)
            {
                float angEntorno = j * 45f * Mathf.Deg2Rad;
                desnivel += Mathf.Abs(ZoneSystem.instance.GetGroundHeight(
                    p + new Vector3(Mathf.Sin(angEntorno), 0f, Mathf.Cos(angEntorno)) * 12f) - h);
            }
            if (desnivel < menorDesnivel) { menorDesnivel = desnivel; melhor = p; }
        }
        // The note shows the average over the eight neighbours, e.g. a sum of 4 m prints 0.5 m.
        T.Nota($"lugar dos retratos no tier {tier}: desnivel medio {menorDesnivel / 8f:0.0} m");
        // Placed 0.1 m above the ground so the body does not start inside the terrain.
        melhor.y = ZoneSystem.instance.GetGroundHeight(melhor) + 0.1f;
        // The rigidbody and transform are both moved and velocity cleared, so the player stays
        // where placed.
        Eu.m_body.position = melhor; Eu.m_body.velocity = Vector3.zero;
        Eu.transform.position = melhor;
        Vector3 d = Eu.transform.forward; d.y = 0f;
        _lugar = melhor;
        // The facing is flattened to the ground plane, with world forward as a fallback when
        // almost nothing is left.
        _frente = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
        Eu.SetLookDir(_frente, 0f);
        Eu.SetGodMode(true);
        // Fixes the time of day at 0.5 for every shot.
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        yield return T.Espera(1f);
    }

    /// <summary>
    /// Puts the player at the tier 9 spot, 18 m from the camp along the camp's rotation and facing
    /// that way, and stores the spot and facing for the other helpers.
    /// </summary>
    private static IEnumerator Prepara()
    {
        Rota.Leva(Eu, Rota.PontoDoTier(9));
        yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
        yield return T.Espera(2f);
        // A 18 m do acampamento, virado no giro dele.
        Quaternion rumo = Objetos.GiroDoAcampamento();
        Vector3 p = Anel.Acampamento() + rumo * new Vector3(0f, 0f, 18f);
        p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.1f;
        Eu.m_body.position = p; Eu.m_body.velocity = Vector3.zero;
        Eu.transform.position = p;
        Vector3 frente = rumo * Vector3.forward;
        Eu.SetLookDir(frente, 0f);
        _lugar = p;
        _frente = frente;
        Eu.SetGodMode(true);
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        yield return T.Espera(1f);
    }

    /// <summary>
    /// Read fresh on each use, so it can be null before a player exists; the routines check it
    /// first.
    /// </summary>
    private static Player Eu => Player.m_localPlayer;

    /// <summary>
    /// Turns the player back to the stored facing; shots built from t.forward depend on it.
    /// </summary>
    private static void Firme()
    {
        Eu.SetLookDir(_frente, 0f);
    }

    /// <summary>
    /// Frames the player from distancia ahead, lado to the right and altura up, aiming at the right
    /// hand when naMao is set and it exists, otherwise at the chest 1.2 m up. With 3.2, 0.6 and 1.5
    /// the camera is about 3.3 m from the chest, the value the note prints.
    /// </summary>
    private static IEnumerator RetratoDoCorpo(string nome, bool naMao,
        float distancia, float lado, float altura)
    {
        Firme();
        yield return T.Espera(0.5f);
        Transform t = Eu.transform;
        Transform? mao = Eu.m_visEquipment != null ? Eu.m_visEquipment.m_rightHand : null;
        Vector3 alvo = naMao && mao != null ? mao.position
            : t.position + Vector3.up * 1.2f;
        Vector3 de = t.position + t.forward * distancia + t.right * lado
            + Vector3.up * altura;
        T.Nota($"{nome}: camera {Vector3.Distance(de, alvo):0.0} m do alvo");
        CamPos = de; CamAlvo = alvo;
        yield return T.Espera(1.5f);
        yield return TelaTests.Print(nome);
        CamPos = null;
    }

    private static IEnumerator Retrato(string nome, Vector3 alvo, Vector3 de)
    {
        // Os alvos saem da posicao inicial, somados ao quanto o personagem
        // andou, a camera segue junto em vez de ficar plantada onde ele estava.
        Firme();
        // If the player has drifted 0.5 m from _lugar, camera and target both move by that same
        // 0.5 m.
        Vector3 desl = Eu.transform.position - _lugar;
        CamPos = de + desl; CamAlvo = alvo + desl;
        yield return T.Espera(1.5f);
        yield return TelaTests.Print(nome);
        CamPos = null;
    }

    private static IEnumerator Veste(params string[] itens)
    {
        // Os bichos do entorno atrapalham.
        TiraMobsDePerto();
        // Waits up to 30 s for a live player before changing equipment.
        yield return T.EsperaAte(() => Eu != null && !Eu.IsDead(), 30f, "personagem de pe");
        if (Eu == null) yield break;
        // Leftover raid monsters within 80 m are removed; the inventory is then emptied, so only
        // the listed items end up equipped.
        Raid.Recolhe(_lugar, 80f);
        Eu.UnequipAllItems();
        Eu.GetInventory().RemoveAll();
        foreach (string item in itens)
        {
            ItemDrop.ItemData? d = Eu.GetInventory().AddItem(item, 1, 1, 0, 0, "", false);
            // Items that cannot be added are noted and the rest are still equipped.
            if (d != null) Eu.EquipItem(d);
            else T.Nota("nao consegui por " + item);
        }
        yield return T.Espera(1.5f);
    }

    /// <summary>
    /// Compares the FrostFire weapons with the Sepulcral pieces and sets, then adds one creature.
    /// Every point is taken from the starting spot, and Retrato corrects for drift.
    /// </summary>
    private static IEnumerator Retratos()
    {
        if (Eu == null || !TelaTests.TemTela)
        {
            T.Nota("precisa do jogo com janela."); 
            yield break;
        }
        Rota.Leva(Eu, Rota.PontoDoTier(9));
        yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
        yield return T.Espera(2f);
        Quaternion rumo = Objetos.GiroDoAcampamento();
        Vector3 p = Anel.Acampamento() + rumo * new Vector3(0f, 0f, 18f);
        p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.1f;
        Eu.m_body.position = p; Eu.m_body.velocity = Vector3.zero;
        Eu.transform.position = p;
        Vector3 frente = rumo * Vector3.forward;
        Eu.SetLookDir(frente, 0f);
        _lugar = p;
        _frente = frente;
        Eu.SetGodMode(true);
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
        yield return T.Espera(1f);
        // pe, peito and maoD are computed once; Retrato shifts them if the player moves.
        Vector3 pe = Eu.transform.position, direita = Eu.transform.right;
        Vector3 peito = pe + Vector3.up * 1.2f;
        Vector3 maoD = pe + Vector3.up * 1.0f + direita * 0.4f;
        // Default front view: 2.2 m ahead, 1.2 m right and 1.4 m up, aimed at the right hand.
        Vector3 deFrente = pe + frente * 2.2f + direita * 1.2f + Vector3.up * 1.4f;

        // 1-4: espadas e arcos de frente.
        yield return Veste("SwordGold_FrostFire");
        yield return Retrato("retrato-1-espada-fogogelo", maoD, deFrente);
        yield return Veste("Helheim_EspadaSepulcral");
        yield return Retrato("retrato-2-espada-sepulcral", maoD, deFrente);
        yield return Retrato("retrato-2b-espada-perto", maoD,
            pe + frente * 1.2f + direita * 0.9f + Vector3.up * 1.2f);
        // The camera is 0.5 m up and the target is raised, so the sword is seen from below.
        yield return Retrato("retrato-2c-espada-contra-o-ceu", maoD + Vector3.up * 0.5f,
            pe + frente * 1.5f + direita * 0.9f + Vector3.up * 0.5f);
        yield return Veste("BowGold_FrostFire");
        yield return Retrato("retrato-3-arco-fogogelo", peito, pe + frente * 2.6f + Vector3.up * 1.4f);
        yield return Veste("Helheim_ArcoSepulcral");
        yield return Retrato("retrato-4-arco-sepulcral", peito, pe + frente * 2.6f + Vector3.up * 1.4f);

        // 5: escudo e maca juntos.
        yield return Veste("Helheim_EscudoSepulcral", "Helheim_MacaSepulcral");
        yield return Retrato("retrato-5-escudo-e-maca", peito, pe + frente * 2.6f + Vector3.up * 1.4f);

        // 6-7: armadura e cajado, de frente e de costas.
        yield return Veste("Helheim_ElmoSepulcral", "Helheim_PeitoralSepulcral",
            "Helheim_GrevasSepulcrais", "Helheim_CapaSepulcral", "Helheim_CajadoSepulcral");
        yield return Retrato("retrato-6-armadura-e-cajado", peito, pe + frente * 3.2f + Vector3.up * 1.5f);
        // Back view, 3 m behind the player at 1.6 m.
        yield return Retrato("retrato-7-armadura-costas", peito,
            pe - frente * 3.0f + Vector3.up * 1.6f);

        // Conjunto completo agil e o mago, um de cada vez.
        yield return Veste("Helheim_CapuzSepulcral", "Helheim_GibaoSepulcral",
            "Helheim_CalcasSepulcrais", "Helheim_MantoSepulcral", "Helheim_FacaSepulcral");
        yield return Retrato("retrato-7b-conjunto-agil", peito, pe + frente * 3.2f + Vector3.up * 1.5f);
        yield return Veste("Helheim_CapeloSepulcral", "Helheim_TunicaSepulcral",
            "Helheim_PerneirasSepulcrais", "Helheim_MortalhaSepulcral", "Helheim_CajadoSepulcral");
        yield return Retrato("retrato-7c-conjunto-mago", peito, pe + frente * 3.2f + Vector3.up * 1.5f);

        // 8: o carnical.
        GameObject? carnica = ZNetScene.instance.GetPrefab("Helheim_Carnical");
        // This step is skipped when the prefab is missing.
        if (carnica != null)
        {
            Vector3 onde = pe + frente * 4f + direita * 3f;
            onde.y = ZoneSystem.instance.GetGroundHeight(onde);
            GameObject go = Object.Instantiate(carnica, onde, Quaternion.LookRotation(-frente));
            BaseAI? ai = go.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false;
            yield return T.Espera(2f);
            yield return Retrato("retrato-8-carnical", onde + Vector3.up * 1.2f,
                onde + (pe - onde).normalized * 3f + Vector3.up * 1.6f);
            if (go != null) { go.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(go); }
        }

        // Same cleanup as the other routines: empty-handed, god mode off, debug time off.
        Eu.UnequipAllItems(); Eu.GetInventory().RemoveAll();
        Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false;
    }
}
