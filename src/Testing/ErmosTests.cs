/*
 * Registers six in-game test coroutines under one group and implements them. Most of them move the
 * local player into the Ermos ring or a later tier, fix the time of day, sample nearby ZNetViews
 * or Characters every few seconds, and compare counts with thresholds before taking screenshots.
 * Each move goes through Vai, which starts Rota.Leva and yields until teleporting ends. Tests that
 * turn on god mode or the debug time of day switch them off on their last lines. Escala and
 * Acampamento only inspect prefabs and spawn rules and never move the player.
 */
using System.Collections;
using System.Collections.Generic;
using CysaNia.Criaturas;
using CysaNia.Mundo;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>Registra os testes do Ermos e dos tiers seguintes: vegetação, povoamento, vida e dano das
    /// criaturas e loot.</summary>
    internal static class ErmosTests
    {
        internal static void Registrar()
        {
            const string G = "helheim";
            T.Registrar(G, "ermos: criaturas com vida e dano da config", Escala);
            T.Registrar(G, "ermos: vegetacao, sem grama e criaturas nascendo", Vivo);
            T.Registrar(G, "ermos: nada nasce no acampamento", Acampamento);
            T.Registrar(G, "ermos: carnical deixa osso corrompido", Loot);
            T.Registrar(G, "ermos: populacao e fauna (2 min parado no meio do Ermos)", Populacao);
            T.Registrar(G, "tiers: Mata, Minas e Coracao povoados (criaturas e vegetacao)", OutrosTiers);
        }

        /// <summary>
        /// This is read again on every access, so a coroutine sees null if the local player
        /// disappears mid-test. The early guards check it only once, at the start.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        /// <summary>Tiers 10-12: vegetação montada, lista de nascimento e criaturas do tier nascendo perto do
        /// meio do setor dentro de 75 s.</summary>
        private static IEnumerator OutrosTiers()
        {
            // Fails and stops at once without a local player, since every later step moves or
            // reads it.
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            // God mode keeps the player alive through each 75 s window. The day cycle is pinned to
            // a fixed time, so every tier is sampled under the same lighting and time rules.
            Eu.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            foreach (var tier in new[] { 10, 11, 12 })
            {
                // The tier needs at least 5 vegetation entries. veg is 0 when the key is missing,
                // so a missing tier fails too.
                T.Ok(Ermos.VegetacaoPorTier.TryGetValue(tier, out var veg) && veg >= 5, $"tier {tier}: vegetacao montada ({veg})");
                // The tier's spawn list needs at least 4 entries. The null-conditional in the
                // message avoids a throw when m_spawn is null, because the condition has already
                // short-circuited.
                T.Ok(Setores.Alt(tier).m_spawn != null && Setores.Alt(tier).m_spawn.Count >= 4,
                    $"tier {tier}: lista de nascimento ({Setores.Alt(tier).m_spawn?.Count})");
                // ponto no meio do setor, com um pouco de variação
                var meio = (Anel.InicioDoTier(tier) + Anel.FimDoTier(tier)) * 0.5f;
                // Example: if the tier spans 1000 to 1200, meio is 1100 and the value given to
                // PontoNoMeio falls between 1085 and 1115. The result is lifted 2 m.
                var p = Anel.PontoNoMeio(meio + Random.Range(-15f, 15f)) + Vector3.up * 2f;
                yield return Vai(p);
                yield return T.Espera(4f);
                int perto = 0;
                // Counts networked objects within 120 m that have no Character, which is a rough
                // measure of placed vegetation and props. The count only goes into a note, not an
                // assertion.
                foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (v != null && v.GetComponent<Character>() == null &&
                        Vector3.Distance(v.transform.position, Eu.transform.position) < 120f)
                        perto++;
                T.Nota($"tier {tier} ({Setores.Nome(tier)}): {perto} objetos a ate 120 m");
                // maior população simultânea durante a janela, sem tela: poll leve entre as capturas.
                var pico = new Dictionary<string, int>();
                // Takes fifteen samples 5 s apart (t = 0, 5, …, 70). pico keeps the highest
                // simultaneous count seen for each prefab, so a creature that despawns later still
                // counts.
                for (float t = 0; t < 75f; t += 5f)
                {
                    var cont = new Dictionary<string, int>();
                    foreach (var c in Character.GetAllCharacters())
                    {
                        // Players and anything beyond 200 m are left out of the per-sample count.
                        if (c == null || c.IsPlayer() || Vector3.Distance(c.transform.position, Eu.transform.position) > 200f) continue;
                        var n = Utils.GetPrefabName(c.gameObject);
                        cont[n] = cont.TryGetValue(n, out var q) ? q + 1 : 1;
                    }
                    foreach (var kv in cont) pico[kv.Key] = Mathf.Max(pico.TryGetValue(kv.Key, out var m) ? m : 0, kv.Value);
                    // Health is refilled on every sample as well as under god mode.
                    Eu.SetHealth(Eu.GetMaxHealth());
                    yield return T.Espera(5f);
                }
                var sumario = new List<string>();
                int doTier = 0;
                foreach (var kv in pico)
                {
                    sumario.Add($"{kv.Key} x{kv.Value}");
                    var def = Criaturas.Criaturas.Def(kv.Key);
                    // Only the peaks of prefabs whose definition names this tier add to doTier.
                    // Other tiers and unknown prefabs appear only in the summary.
                    if (def != null && def.Tier == tier) doTier += kv.Value;
                }
                T.Nota($"tier {tier}: pico em 75 s: {string.Join(", ", sumario)}");
                T.Ok(doTier > 0, $"tier {tier}: criaturas do tier nascem ({doTier})");
                // vira para a criatura do tier mais próxima antes da captura
                Character alvo = null; float melhor = 999f;
                foreach (var cc in Character.GetAllCharacters())
                {
                    if (cc == null || cc.IsPlayer()) continue;
                    var def = Criaturas.Criaturas.Def(cc);
                    if (def == null || def.Tier != tier) continue;
                    float d = Vector3.Distance(cc.transform.position, Eu.transform.position);
                    if (d < melhor) { melhor = d; alvo = cc; }
                }
                if (alvo != null) Eu.SetLookDir((alvo.transform.position - Eu.transform.position).normalized);
                yield return T.Espera(1f);
                yield return TelaTests.Print($"tier{tier}-populacao");
                // Clears the area before the next tier: Recolhe runs over 250 m, then every
                // character of this tier within 250 m has its ownership claimed and is destroyed
                // through ZNetScene.
                Abertura.Raid.Recolhe(Eu.transform.position, 250f);
                foreach (var c in Character.GetAllCharacters())
                {
                    var def = c != null ? Criaturas.Criaturas.Def(c) : null;
                    if (def == null || def.Tier != tier || Vector3.Distance(c.transform.position, Eu.transform.position) > 250f) continue;
                    c.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            // Restores the normal god mode and day cycle after all three tiers.
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        /// <summary>
        /// Starts the move, waits up to 90 s for the player to exist and stop teleporting, then
        /// waits 2 s more.
        /// </summary>
        private static IEnumerator Vai(Vector3 p)
        {
            Rota.Leva(Eu, p);
            yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f, "fim do teleporte");
            yield return T.Espera(2f);
        }

        private static IEnumerator Escala()
        {
            // Each definition's prefab must exist with a Character, and its m_health must equal
            // the configured Vida.
            foreach (var d in Criaturas.Criaturas.Defs)
            {
                var ch = ZNetScene.instance.GetPrefab(d.Prefab)?.GetComponent<Character>();
                T.Ok(ch != null, d.Prefab);
                if (ch == null) continue;
                T.Igual(d.Vida, ch.m_health, $"{d.Prefab}: vida da config");
                // A non-positive DanoPorGolpe marks a passive animal. For it only the absence of
                // Tameable is checked, and the damage check is skipped.
                if (d.DanoPorGolpe <= 0f)
                {
                    T.Ok(ch.GetComponent<Tameable>() == null, $"{d.Prefab}: animal passivo, sem domar");
                    continue;
                }
                // criaturas de ataque: sem Tameable e sem Procreation.
                float baseGolpe = Criaturas.Criaturas.GolpeBase(ch.gameObject);
                T.Ok(ch.GetComponent<Tameable>() == null && ch.GetComponent<Procreation>() == null, $"{d.Prefab}: nao se doma nem procria");
                // The scaled hit must be within 1 of the target. Example: base 40 times 1.5 gives
                // 60, which passes only for targets strictly between 59 and 61.
                T.Ok(baseGolpe > 0f && Mathf.Abs(baseGolpe * d.Dano - d.DanoPorGolpe) < 1f,
                    $"{d.Prefab}: golpe {baseGolpe:0} x {d.Dano:0.00} = {baseGolpe * d.Dano:0} (alvo {d.DanoPorGolpe:0})");
            }
            // Nothing in this method waits. The yield break is what makes it an iterator, so it
            // can be registered like the others.
            yield break;
        }

        /// <summary>
        /// Counts every ZNetView strictly inside raio of p whose prefab name passes filtro. Each
        /// call scans all scene objects, so the polling lambdas repeat a full scan on every
        /// evaluation.
        /// </summary>
        private static int ContaPerto(Vector3 p, float raio, System.Func<string, bool> filtro)
        {
            int n = 0;
            foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (v != null && Vector3.Distance(v.transform.position, p) < raio &&
                    filtro(Utils.GetPrefabName(v.gameObject)))
                    n++;
            return n;
        }

        private static IEnumerator Vivo()
        {
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            // fora do acampamento, 220 m além da borda interna, ao meio-dia.
            float ang = Random.Range(15f, 95f) * Mathf.Deg2Rad;
            float r = Anel.Rin + 220f;
            var alvo = new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r);
            alvo.y = Anel.AlturaEmMetros(alvo.x, alvo.z) + 2f;
            yield return Vai(alvo);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            // Gives nearby objects 8 s to appear before counting.
            yield return T.Espera(8f);
            int arvore = ContaPerto(Eu.transform.position, 120f, n => n.StartsWith("AshlandsTree") || n.StartsWith("AshlandsBranch"));
            int osso = ContaPerto(Eu.transform.position, 120f, n => n.StartsWith("LargeBone") || n.StartsWith("giant_") || n.StartsWith("Skull") || n.Contains("Charredskull"));
            T.Nota($"vegetacao do Ermos a ate 120 m: {arvore} arvore(s)/galho(s) carbonizado(s), {osso} osso(s)/cranio(s)");
            T.Ok(arvore > 0, "arvores carbonizadas no Ermos");
            T.Ok(osso > 0, "ossadas no Ermos");
            // At least 15 vegetation entries must have been created overall, not just near the
            // player.
            T.Ok(Ermos.VegetacaoCriada >= 15, $"entradas de vegetacao criadas ({Ermos.VegetacaoCriada})");
            // Waits up to 90 s for any networked object within 160 m whose name starts with
            // Helheim_, items included, not only creatures.
            yield return T.EsperaAte(
                () => ContaPerto(Eu.transform.position, 160f, n => n.StartsWith("Helheim_")) > 0,
                90f, "criaturas do Helheim nascem no Ermos");
            var cont = new Dictionary<string, int>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || Vector3.Distance(c.transform.position, Eu.transform.position) > 160f)
                    continue;
                var n = Utils.GetPrefabName(c.gameObject);
                cont[n] = cont.TryGetValue(n, out var q) ? q + 1 : 1;
            }
            var lista = new List<string>();
            foreach (var kv in cont)
                lista.Add($"{kv.Key} x{kv.Value}");
            T.Nota("criaturas a ate 160 m: " + string.Join(", ", lista));
            // The status effect is looked up by the stable hash of its name.
            var abrigo = "Shelter".GetStableHashCode();
            // Makes up to eight hops of 18 m, at 45° steps around the current position, while the
            // effect stays on. The loop stops as soon as the effect is gone.
            for (int s = 0; s < 8 && Eu.GetSEMan().HaveStatusEffect(abrigo); s++)
            {
                var p = Eu.transform.position + Quaternion.Euler(0f, s * 45f, 0f) * Vector3.forward * 18f;
                // Each hop lands 0.3 m above the ground at the new spot. The body, its velocity
                // and the transform are all set together, with a 2 s wait after each hop.
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.3f;
                Eu.m_body.position = p;
                Eu.m_body.velocity = Vector3.zero;
                Eu.transform.position = p;
                yield return T.Espera(2f);
            }
            // Both turns are relative to transform.forward at that moment, so the second
            // screenshot looks 180° from the first.
            Eu.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * Eu.transform.forward);
            yield return T.Espera(1f);
            yield return TelaTests.Print("ermos-1-dia");
            Eu.SetLookDir(Quaternion.Euler(0f, 180f, 0f) * Eu.transform.forward);
            yield return T.Espera(1f);
            yield return TelaTests.Print("ermos-2-dia");
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        /// <summary>Fauna do Ermos (lobo, abutre, lebre e corvo): a espécie conta se apareceu em algum momento
        /// da janela de amostragem.</summary>
        private static readonly string[] Fauna = { "Helheim_Lobo", "Helheim_Abutre", "Helheim_Lebre", "Crow" };

        private static IEnumerator Populacao()
        {
            // um spot fixo no meio do Ermos, amostrado por 2 minutos
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            // Example: with Rin 1000 and Rout 1400, raio is 1200 and the point lies 1200 m from
            // the origin at an angle between 20° and 90°.
            float ang = Random.Range(20f, 90f) * Mathf.Deg2Rad;
            float raio = (Anel.Rin + Anel.Rout) * 0.5f;
            var ponto = new Vector3(Mathf.Sin(ang) * raio, 0f, Mathf.Cos(ang) * raio);
            ponto.y = Anel.AlturaEmMetros(ponto.x, ponto.z) + 2f;
            yield return Vai(ponto);
            // Recolhe runs over 200 m before sampling starts and again over 250 m after the
            // screenshot.
            Abertura.Raid.Recolhe(Eu.transform.position, 200f);
            Eu.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            var pico = new Dictionary<string, int>();
            // Takes twenty-four samples, 5 s apart, which covers the 2 minutes.
            for (float t = 0f; t < 120f; t += 5f)
            {
                var cont = new Dictionary<string, int>();
                foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    // Skips views that are null, invalid or more than 200 m away.
                    if (v == null || !v.IsValid() || Vector3.Distance(v.transform.position, Eu.transform.position) > 200f)
                        continue;
                    var n = Utils.GetPrefabName(v.gameObject);
                    // Helheim_ prefabs count only if they carry a Character, while Crow counts
                    // even without one. Helheim_ items and props are therefore skipped.
                    if (!n.StartsWith("Helheim_") && n != "Crow")
                        continue;
                    if (v.GetComponent<Character>() == null && n != "Crow")
                        continue;
                    cont[n] = cont.TryGetValue(n, out var q) ? q + 1 : 1;
                }
                foreach (var kv in cont)
                    pico[kv.Key] = Mathf.Max(pico.TryGetValue(kv.Key, out var m) ? m : 0, kv.Value);
                // mantém o personagem com a vida cheia durante a amostragem
                Eu.SetHealth(Eu.GetMaxHealth());
                yield return T.Espera(5f);
            }
            var sumario = new List<string>();
            int total = 0, fauna = 0;
            foreach (var kv in pico)
            {
                sumario.Add($"{kv.Key} x{kv.Value}");
                total += kv.Value;
                // Counts a species once if its peak is at least 1, not once per individual.
                if (System.Array.IndexOf(Fauna, kv.Key) >= 0)
                    fauna++;
            }
            T.Nota($"pico em 2 min a ate 200 m: {string.Join(", ", sumario)} (total {total})");
            // Passes with two or more distinct prefabs at their peak.
            T.Ok(pico.Count >= 2, $"mais de uma especie ({pico.Count})");
            T.Ok(fauna >= 1, $"fauna nasce no Ermos ({fauna} especie(s))");
            // Unlike OutrosTiers, the nearest non-player of any tier becomes the screenshot
            // target.
            Character alvo = null; float melhor = 999f;
            foreach (var cc in Character.GetAllCharacters())
            {
                if (cc == null || cc.IsPlayer()) continue;
                float d = Vector3.Distance(cc.transform.position, Eu.transform.position);
                if (d < melhor) { melhor = d; alvo = cc; }
            }
            if (alvo != null) Eu.SetLookDir((alvo.transform.position - Eu.transform.position).normalized);
            yield return T.Espera(1f);
            yield return TelaTests.Print("ermos-3-populacao");
            Abertura.Raid.Recolhe(Eu.transform.position, 250f);
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        private static IEnumerator Acampamento()
        {
            // Uses the first SpawnSystem returned and the first entry of tier 9's spawn list.
            var sistemas = UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None);
            T.Ok(sistemas.Length > 0, "algum SpawnSystem carregado");
            if (sistemas.Length == 0) yield break;
            var sistema = sistemas[0];
            var sd = Setores.Alt(9).m_spawn.Count > 0 ? Setores.Alt(9).m_spawn[0] : null;
            T.Ok(sd != null, "lista de nascimento do tier 9");
            if (sd == null) yield break;
            var dentro = Anel.Acampamento() + new Vector3(10f, 0f, 0f);
            // A point 10 m along +X from the camp must be rejected. The point is passed by ref, so
            // the call may change it.
            T.Ok(!sistema.IsSpawnPointGood(sd, ref dentro), "ponto no acampamento recusado para nascer");
        }

        private static IEnumerator Loot()
        {
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            // Teleports to the middle of tier 9, then Recolhe runs over 60 m.
            yield return Vai(Anel.PontoNoMeio((Anel.InicioDoTier(9) + Anel.FimDoTier(9)) * 0.5f) + Vector3.up * 2f);
            Abertura.Raid.Recolhe(Eu.transform.position, 60f);
            var pos = Eu.transform.position + Eu.transform.forward * 4f;
            // Spawns a Carnical 4 m in front of the player with its BaseAI disabled, so it stays
            // in place during the 1 s wait.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Helheim_Carnical"), pos, Quaternion.identity);
            go.GetComponent<BaseAI>().enabled = false;
            yield return T.Espera(1f);
            var ch = go.GetComponent<Character>();
            var hit = new HitData();
            // A single hit of 10,000,000 damage, with the player set as attacker, is meant to kill
            // it outright.
            hit.m_damage.m_damage = 10000000f;
            hit.m_point = ch.GetCenterPoint();
            hit.SetAttacker(Eu);
            ch.Damage(hit);
            // Waits up to 10 s for a Helheim_OssoCorrompido object within 15 m.
            yield return T.EsperaAte(
                () => ContaPerto(Eu.transform.position, 15f, n => n == "Helheim_OssoCorrompido") > 0,
                10f, "Osso Corrompido no chao");
            // Notes the name and stack of every Helheim_ item within 15 m, whether or not it came
            // from this kill.
            foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (it != null && Utils.GetPrefabName(it.gameObject).StartsWith("Helheim_") &&
                    Vector3.Distance(it.transform.position, Eu.transform.position) < 15f)
                    T.Nota($"no chao: {it.m_itemData.m_shared.m_name} x{it.m_itemData.m_stack}");
        }
    }
}
