/*
 * Diagnostic coroutines that inspect game prefabs, items, creatures and saved world objects and
 * report what they find, or spawn creatures and measure frame rate around them. Registrar hands
 * every coroutine to T.Registrar under one group. The inspection coroutines read ZNetScene,
 * ObjectDB and ZDOMan data, build text lines and pass them to T.Nota; most end with yield break,
 * so each finishes within a single frame. The stutter tests turn on god mode, spawn creatures,
 * wait in real seconds and compute fps from frame counts, while PulsoDaNavmesh runs alongside and
 * samples the navmesh every 2 s. The static flags below carry settings into the local spawn
 * helpers, and every test that spawns creatures removes them the same way: it claims ownership and
 * then calls ZNetScene.Destroy.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CysaNia.Chefes;
using CysaNia.Viagem;
using CysaNia.Mundo;

namespace CysaNia.Testing;

/// <summary>
/// Testes que medem e anotam: prefabs, itens e criaturas do jogo, o que esta
/// salvo perto do trono, e o travamento com criaturas e chefes em campo e no trono.
/// </summary>
internal static class DiagnosticoTests
{
    /// <summary>
    /// In this class it is raised at the start of TravamentoNoTrono and lowered after that test's
    /// last round; nothing here reads it.
    /// </summary>
    internal static bool LogaNascimentos;
    /// <summary>
    /// Read by the Rodada helper in TravamentoNoTrono each time it spawns: true makes the
    /// Condenados despawn by day, false makes them hunt the player.
    /// </summary>
    static bool _someDeDia;
    /// <summary>
    /// Read by the Cria helper in TravamentoPorPartes: while true, spawned non-boss MonsterAI
    /// creatures hunt the player; bosses, and all creatures while it is false, get their AI
    /// disabled.
    /// </summary>
    static bool _comIa;

    /// <summary>
    /// Passes 18 diagnostics to T.Registrar, each with the same group string "medidahel", a
    /// Portuguese description and the coroutine to run.
    /// </summary>
    internal static void Registrar()
    {
        T.Registrar("medidahel", "pedras do templo: objetos, ZDOs e chaves", PedrasDoTemplo);
        T.Registrar("medidahel", "prefabs usados pela abertura existem", Prefabs);
        T.Registrar("medidahel", "nomes para o tier 9 (vegetacao, ossadas, itens)", Nomes);
        T.Registrar("medidahel", "bases da forja e das armas", BasesDaForja);
        T.Registrar("medidahel", "bases dos itens de luz", BasesDaLuz);
        T.Registrar("medidahel", "chefe do tier 10: a Rainha e o ninho", BasesDaMae);
        T.Registrar("medidahel", "chefe do tier 10: ossos da Rainha e pecas do ninho", OssosDaMae);
        T.Registrar("medidahel", "visual do Ermos: corpos, ossos e equipamento das bases", BasesDoErmos);
        // The lambda binds the list of twelve base prefabs to Bases, so a method that takes
        // arguments fits the same no-argument form as the method groups around it.
        T.Registrar("medidahel", "visual dos tiers 10 a 12: corpos, ossos e equipamento das bases", () => Bases(new[] {"Seeker", "Tick", "SeekerBrute", "Gjall",
            "Charred_Melee", "Charred_Archer", "Charred_Mage", "Morgen", "Asksvin", "Charred_Twitcher", "BlobElite", "FallenValkyrie"}));
        T.Registrar("medidahel", "chefe do tier 11: bases do Forjador e pecas da forja", BasesDoForjador);
        T.Registrar("medidahel", "chefe do tier 12: o rei do Deep North e o Fader", BasesDeHel);
        T.Registrar("medidahel", "modelos do jogo: armas, escudos e armaduras por tipo", ModelosDoJogo);
        // As on the other lambda line, the argument is bound here: Materiais inspects only the
        // item prefab named "Helheim_CajadoDaNinhada".
        T.Registrar("medidahel", "materiais do cajado da ninhada", () => Materiais("Helheim_CajadoDaNinhada"));
        T.Registrar("medidahel", "montarias do jogo: criaturas com sela, velocidades e itens de sela", Montarias);
        T.Registrar("medidahel", "o que esta salvo perto do trono de Hel (ZDOs por prefab)", PertoDoTrono);
        T.Registrar("medidahel", "travamento: chefe vivo e criaturas nascendo, por partes", TravamentoPorPartes);
        T.Registrar("medidahel", "navmeshtrono: pathfinding e colisores no trono", TravamentoNoTrono);
        T.Registrar("medidahel", "nivelcriatura: criaturas do tier 12 com estrelas, em campo", NivelEmCampo);
    }

    /// <summary>
    /// Runs 3 prefabs × 3 levels = 9 rounds, each 5 s of measuring plus 2 s after cleanup, so about
    /// 63 s after the tier 12 preparation. That is well inside the 200 s navmesh pulse started
    /// alongside it.
    /// </summary>
    static IEnumerator NivelEmCampo()
    {
        // Tres criaturas de cada tipo do tier 12 por nivel, de 1 a 3, em campo; as
        // do nivel 2 somem de dia
        //
        yield return T.PersonagemPronto();
        Player.m_localPlayer.SetGodMode(true);
        // Started as its own coroutine and not awaited, so the navmesh samples interleave with the
        // rounds below and outlive them.
        Plugin.Instance.StartCoroutine(PulsoDaNavmesh(200f));
        yield return RetratoTests.PreparaNoTier(12);
        var t = Player.m_localPlayer.transform;
        var cena = ZNetScene.instance;
        foreach (string prefab in new[] { "Helheim_Condenado", "Helheim_Contorcido", "Helheim_Lodo" })
        {
            for (int nivel = 1; nivel <= 3; nivel++)
            {
                var criados = new System.Collections.Generic.List<GameObject>();
                for (int i = 0; i < 3; i++)
                {
                    // The three creatures stand 12 m in front of the player and 6, 9 and 12 m to
                    // the right. Each one is placed 0.5 m above the ground height at its spot, so
                    // it does not start inside the terrain.
                    var onde = t.position + t.right * (6f + 3f * i) + t.forward * 12f;
                    onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 0.5f;
                    var go = Object.Instantiate(cena.GetPrefab(prefab), onde, Quaternion.identity);
                    // Level 1 to 3 is zero to two stars in Valheim's level scheme; SetLevel is
                    // only called when the prefab has a Character.
                    go.GetComponent<Character>()?.SetLevel(nivel);
                    // Only the level 2 round gets despawn-in-day, which lets those fps numbers be
                    // compared with the other levels under the same conditions.
                    go.GetComponent<MonsterAI>()?.SetDespawnInDay(nivel == 2);
                    criados.Add(go);
                }
                // The frame count and real time are sampled here. After the 5 s wait, fps = frames
                // / seconds; for example, 300 frames over 5.0 s logs 60.0. The Mathf.Max floor of
                // 0.01 s prevents a division by zero.
                int q0 = Time.frameCount; float t0 = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo($"[Trava] {prefab} nivel {nivel}{(nivel == 2 ? " (some de dia)" : "")}: comeca (dia {(global::EnvMan.IsDay())})");
                yield return new WaitForSecondsRealtime(5f);
                Plugin.Log.LogInfo($"[Trava] {prefab} nivel {nivel}: {(Time.frameCount - q0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - t0):0.0} fps");
                // Creatures already destroyed compare equal to null in Unity and are skipped, as
                // are those without a valid ZNetView. For the rest, ownership is claimed before
                // ZNetScene.Destroy.
                foreach (GameObject go in criados)
                {
                    if (go != null)
                    {
                        ZNetView v = go.GetComponent<ZNetView>();
                        if (v != null && v.IsValid()) { v.ClaimOwnership(); cena.Destroy(go); }
                    }
                }
                // The 2 s pause after cleanup keeps the removal cost out of the next round's
                // measurement.
                yield return new WaitForSecondsRealtime(2f);
            }
        }
        // Null-conditional because the local player may be gone after roughly a minute of waiting.
        Player.m_localPlayer?.SetGodMode(false);
    }

    /// <summary>
    /// Logs one line every 2 real seconds until the given duration has passed. The end time is
    /// checked before each wait, so with 200 s the last line can arrive up to 2 s after the
    /// deadline, about 100 lines in all.
    /// </summary>
    static IEnumerator PulsoDaNavmesh(float segundos)
    {
        // A cada 2 s: fps, blocos e filas da navmesh, criaturas, memoria e posicao
        //
        float fim = Time.realtimeSinceStartup + segundos;
        int q0 = Time.frameCount; float t0 = Time.realtimeSinceStartup;
        // Nothing stops this loop early; it keeps logging even after the test that started it has
        // finished.
        while (Time.realtimeSinceStartup < fim)
        {
            yield return new WaitForSecondsRealtime(2f);
            var pf = Pathfinding.instance;
            int ligacoes = 0;
            if (pf != null)
            {
                // Adds up both link lists of every loaded navmesh tile. If Pathfinding.instance is
                // null, the total stays 0 and the queue fields print empty.
                foreach (Pathfinding.NavMeshTile tile in pf.m_tiles.Values)
                {
                    ligacoes += tile.m_links1.Count + tile.m_links2.Count;
                }
            }
            // Because q0 and t0 are reset right after this line, each fps value covers only the
            // last window of about 2 s, not the time since the start.
            float fps = (Time.frameCount - q0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - t0);
            q0 = Time.frameCount; t0 = Time.realtimeSinceStartup;
            var jogador = Player.m_localPlayer;
            // GetTotalMemory(false) reads the managed heap without forcing a collection, and the
            // integer division by 1048576 turns bytes into whole MB (524288000 → 500).
            Plugin.Log.LogInfo(string.Format("[Navmesh] fps {0:0.0} | blocos {1} | fila {2} | bordas {3} | ligacoes {4} | remover {5}/{6} | criaturas {7} | mem {8} MB | jogador {9}",
                fps, pf?.m_tiles.Count, pf?.m_queuedAreas.Count, pf?.m_edgeBuildQueue.Count, ligacoes,
                pf?.m_linkRemoveQueue.Count, pf?.m_tileRemoveQueue.Count,
                Character.GetAllCharacters().Count,
                System.GC.GetTotalMemory(false) / 1048576,
                jogador != null ? jogador.transform.position.ToString("F0") : "-"));
        }
    }

    /// <summary>
    /// Summarises a prefab's colliders, including those on inactive children: how many, how many
    /// are MeshColliders with a mesh and their vertex total, the number of child Transforms (the
    /// root included), and the size of the combined bounds. A null prefab yields "-".
    /// </summary>
    static string Colisores(GameObject go)
    {
        if (go == null) { return "-"; }
        int n = 0; int mesh = 0; int verts = 0;
        // Starts as a zero-size box at the root's position. It is replaced by the first collider's
        // bounds instead of being grown from there, so the root point does not stretch the box.
        // With no colliders, the size prints as zero.
        Bounds b = new Bounds(go.transform.position, Vector3.zero);
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            n++;
            if (n == 1) { b = c.bounds; } else { b.Encapsulate(c.bounds); }
            // Only MeshColliders with a sharedMesh add to the mesh and vertex counts; boxes,
            // capsules and spheres only add to n.
            if (c is MeshCollider mc && mc.sharedMesh != null) { mesh++; verts += mc.sharedMesh.vertexCount; }
        }
        int filhos = go.GetComponentsInChildren<Transform>(true).Length;
        return $"{n} colisores ({mesh} de malha, {verts} vertices), {filhos} filhos, tamanho {b.size}";
    }

    /// <summary>
    /// Logs the collider summaries of the throne and bone prefabs, teleports near the throne and
    /// counts the colliders within 64 m. It then removes the Fader ragdolls and runs three 10 s
    /// rounds with three Condenados each. Natural spawning is off for the first two rounds and on
    /// for the third, while PulsoDaNavmesh samples for 240 s alongside.
    /// </summary>
    static IEnumerator TravamentoNoTrono()
    {
        // Quantos colisores tem o trono e a ossada, o que ha a 64 m do trono, e o
        // travamento com Condenados ali, com o gerador natural desligado e depois ligado
        //
        yield return T.PersonagemPronto();
        // LogaNascimentos stays set for all three rounds; natural spawning stays off until the
        // last round.
        LogaNascimentos = true;
        // This static flag on SpawnSystem blocks natural spawns, so the first two rounds measure
        // only the Condenados placed here.
        SpawnSystem.m_nospawn = true;
        var cena = ZNetScene.instance;
        var trono = cena.GetPrefab("Helheim_TronoDeHel");
        Plugin.Log.LogInfo("[Trava] prefab do trono: " + Colisores(trono));
        Plugin.Log.LogInfo("[Trava] prefab da ossada: " + Colisores(cena.GetPrefab("Helheim_OssadaDeHel")));
        Player.m_localPlayer.SetGodMode(true);
        // 240 s covers the 5 s of waits before the rounds plus the three 10 s rounds, leaving
        // margin for the teleport.
        Plugin.Instance.StartCoroutine(PulsoDaNavmesh(240f));
        // The destination is raised 2 m above the point Hel.NoTrono(10f, 32f) returns; T.Vai is
        // awaited before the player transform is read.
        yield return T.Vai(Hel.NoTrono(10f, 32f) + Vector3.up * 2f);
        var t = Player.m_localPlayer.transform;
        // Layer mask ~0 selects every layer, and trigger colliders are left out, so only solid
        // colliders are counted.
        var colisoresPerto = Physics.OverlapSphere(t.position, 64f, ~0, QueryTriggerInteraction.Ignore);
        var conta = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var c in colisoresPerto)
        {
            // The key combines collider type, layer name and the prefab name of the collider's
            // root object, so colliders on children of one building or prop are counted together
            // under their root.
            string k = c.GetType().Name + "/" + LayerMask.LayerToName(c.gameObject.layer) + "/" + Utils.GetPrefabName(c.transform.root.gameObject);
            conta.TryGetValue(k, out int n);
            conta[k] = n + 1;
        }
        var ordem = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(conta);
        // Sorted by count, highest first; List.Sort is not stable, so keys with equal counts can
        // come out in any order.
        ordem.Sort((a, b) => b.Value.CompareTo(a.Value));
        // At most the 15 largest groups are logged; with fewer keys, Mathf.Min keeps GetRange
        // inside the list.
        Plugin.Log.LogInfo($"[Trava] {colisoresPerto.Length} colisores a 64 m: " + string.Join("; ",
            ordem.GetRange(0, Mathf.Min(15, ordem.Count)).ConvertAll(k => $"{k.Key} {k.Value}")));
        yield return new WaitForSecondsRealtime(3f);
        var criados = new System.Collections.Generic.List<GameObject>();
        // The count HelTests.LimpaZdos returns for "fx_Fader_Ragdoll" within 250 of Anel.Trono()
        // is logged as the number of Fader bodies removed.
        int tirados = HelTests.LimpaZdos(Anel.Trono(), 250f, new[] { "fx_Fader_Ragdoll" });
        Plugin.Log.LogInfo($"[Trava] corpos do Fader tirados: {tirados}");
        yield return new WaitForSecondsRealtime(2f);
        // The three rounds differ only in these switches. In round one the Condenados hunt. In
        // round two they despawn by day. Round three keeps _someDeDia true but turns natural
        // spawning back on, so its Condenados also despawn by day.
        _someDeDia = false;
        yield return Rodada("trono SEM o corpo do Fader, 3 Condenados cacando");
        _someDeDia = true;
        yield return Rodada("trono, 3 Condenados que somem de dia");
        // From here SpawnSystem spawns again, and the setting is not switched back off at the end
        // of this method.
        SpawnSystem.m_nospawn = false;
        yield return Rodada("trono, gerador natural ligado");
        LogaNascimentos = false;
        Player.m_localPlayer?.SetGodMode(false);

        // A local iterator that shares t, cena and criados with the enclosing method and reads
        // _someDeDia when it spawns. It places three Condenados 10 m ahead at 6, 9 and 12 m to the
        // right, measures fps over 8 s, and removes them.
        System.Collections.IEnumerator Rodada(string nome)
        {
            for (int i = 0; i < 3; i++)
            {
                var onde = t.position + t.right * (6f + 3f * i) + t.forward * 10f;
                onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 0.5f;
                var go = Object.Instantiate(cena.GetPrefab("Helheim_Condenado"), onde, Quaternion.identity);
                // A Condenado gets either despawn-in-day or hunt-player, never both; without a
                // MonsterAI it gets neither.
                if (_someDeDia) { go.GetComponent<MonsterAI>()?.SetDespawnInDay(true); }
                else { go.GetComponent<MonsterAI>()?.SetHuntPlayer(true); }
                criados.Add(go);
            }
            int q0 = Time.frameCount; float t0 = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"[Trava] {nome}: comeca");
            yield return new WaitForSecondsRealtime(8f);
            Plugin.Log.LogInfo($"[Trava] {nome}: {(Time.frameCount - q0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - t0):0.0} fps");
            foreach (GameObject go in criados)
            {
                if (go != null)
                {
                    ZNetView v = go.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); cena.Destroy(go); }
                }
            }
            // Clearing the list means the next round counts and removes only its own three
            // creatures.
            criados.Clear();
            yield return new WaitForSecondsRealtime(2f);
        }
    }

    /// <summary>
    /// Two parts, first the open field and then the throne. Each part runs four cases: no boss,
    /// Nidhogg alone, Hel alone, and both. Every case adds three hunting Condenados, then cleans up
    /// and measures again. One part takes 11 + 15 + 15 + 15 = 56 s of measuring, so about 112 s in
    /// total plus the teleport.
    /// </summary>
    static IEnumerator TravamentoPorPartes()
    {
        // Mede o travamento parte por parte, no campo e no trono: sem chefe, com cada
        // chefe sozinho e com os dois, e depois com tres Condenados com IA
        //
        yield return T.PersonagemPronto();
        Player.m_localPlayer.SetGodMode(true);
        yield return RetratoTests.PreparaNoTier(12);
        var t = Player.m_localPlayer.transform;
        var cena = ZNetScene.instance;
        var criados = new System.Collections.Generic.List<GameObject>();
        _comIa = true;
        // Part 0 measures where RetratoTests.PreparaNoTier(12) left the player; part 1 teleports
        // to the throne first.
        for (int parte = 0; parte < 2; parte++)
        {
            if (parte == 1)
            {
                // The player transform is read again after the teleport, so Condenado placement
                // follows the new position.
                yield return T.Vai(Hel.NoTrono(10f, 32f) + Vector3.up * 2f);
                t = Player.m_localPlayer.transform;
            }
            string lugar = parte == 0 ? "campo" : "trono";
            // In the field, bosses appear 30 m ahead of the player. At the throne they appear at
            // Hel.OndeNasceHel(), not near the player.
            Vector3 onde = parte == 0 ? t.position + t.forward * 30f : Hel.OndeNasceHel();
            // An empty boss string means no boss; "casal" is a marker handled separately, not a
            // prefab name.
            var casos = new (string nome, string chefe)[]
            {
                ("sem chefe", ""), ("so Nidhogg", "Helheim_Nidhogg"), ("so Hel", "Helheim_Hel"), ("o casal", "casal")
            };
            foreach (var (nome, chefe) in casos)
            {
                string passo = lugar + ", " + nome;
                // For the pair, Hel spawns at the boss spot and Nidhogg 25 m to the player's right
                // of it, and both are measured for 4 s before the Condenados arrive.
                if (chefe == "casal")
                {
                    Cria("Helheim_Hel", onde);
                    Cria("Helheim_Nidhogg", onde + t.right * 25f);
                    yield return Mede(passo + ": chefes sozinhos", 4f);
                }
                else if (chefe != "")
                {
                    Cria(chefe, onde);
                    yield return Mede(passo + ": chefe sozinho", 4f);
                }
                // The Condenados spawn next to the player, 10 m ahead at 6, 9 and 12 m to the
                // right, while the bosses spawned earlier in this case are still present.
                for (int i = 0; i < 3; i++)
                {
                    Cria("Helheim_Condenado", t.position + t.right * (6f + 3f * i) + t.forward * 10f);
                }
                yield return Mede(passo + ": + 3 Condenados com IA", 8f);
                // Cleanup removes the bosses and Condenados together; the 3 s "limpo" measurement
                // that follows shows whether fps recovers.
                Limpa();
                yield return Mede(passo + ": limpo", 3f);
            }
        }
        _comIa = false;
        if (Player.m_localPlayer != null) { Player.m_localPlayer.SetGodMode(false); }

        // Com IA, as criaturas que nao sao chefe cacam o jogador; as outras ficam paradas
        GameObject Cria(string prefab, Vector3 ponto)
        {
            // The Y coordinate of the requested point is ignored and replaced by the ground height
            // plus 0.5 m.
            ponto.y = ZoneSystem.instance.GetGroundHeight(ponto) + 0.5f;
            GameObject go = Object.Instantiate(cena.GetPrefab(prefab), ponto, Quaternion.identity);
            if (go.GetComponent<BaseAI>() is BaseAI ai)
            {
                // Only MonsterAI can hunt, so a non-boss creature with another BaseAI subclass
                // keeps its AI running unchanged. Bosses, and every creature while _comIa is
                // false, get the AI component disabled and stand still.
                if (_comIa && !(go.GetComponent<Character>()?.IsBoss() ?? false)) { (ai as MonsterAI)?.SetHuntPlayer(true); }
                else { ai.enabled = false; }
            }
            criados.Add(go);
            return go;
        }

        // Same removal as in the other tests: null and invalid views are skipped, ownership is
        // claimed before destroying, and the list is cleared for the next case.
        void Limpa()
        {
            foreach (GameObject go in criados)
            {
                if (go != null)
                {
                    ZNetView v = go.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); cena.Destroy(go); }
                }
            }
            criados.Clear();
        }

        // Static, so it captures nothing and receives everything as arguments. It logs the start,
        // waits the given real seconds, then logs fps, the creature count and the managed memory,
        // and passes only the fps line to T.Nota.
        static System.Collections.IEnumerator Mede(string passo, float segundos)
        {
            int q0 = Time.frameCount; float t0 = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"[Trava] {passo}: comeca");
            yield return new WaitForSecondsRealtime(segundos);
            float fps = (Time.frameCount - q0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - t0);
            Plugin.Log.LogInfo($"[Trava] {passo}: {fps:0.0} fps, {Character.GetAllCharacters().Count} criaturas, mem {System.GC.GetTotalMemory(false) / 1048576} MB");
            T.Nota($"{passo}: {fps:0.0} fps");
        }
    }

    /// <summary>
    /// Makes three passes over every ZDO loaded in ZDOMan. The first counts prefabs within 200 m of
    /// the throne and notes the 25 most common. The second looks for rocks near the throne that
    /// share a rounded spot. The third notes the 12 most common prefabs in the whole world. It
    /// never yields mid-way, so everything runs in one frame.
    /// </summary>
    static IEnumerator PertoDoTrono()
    {
        // Conta o que esta salvo perto do trono, por prefab, e o total do mundo
        //
        var trono = Anel.Trono();
        var cena = ZNetScene.instance;

        var porPrefab = new System.Collections.Generic.Dictionary<int, int>();
        // The radius is compared in the XZ plane only (see the Vector2 distances), so height
        // differences do not exclude anything.
        const float raio = 200f;
        int perto = 0;
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo == null) { continue; }
            Vector3 p = zdo.GetPosition();
            if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(trono.x, trono.z)) > raio) { continue; }
            porPrefab.TryGetValue(zdo.GetPrefab(), out int n);
            porPrefab[zdo.GetPrefab()] = n + 1;
            perto++;
        }
        // Keys are prefab hashes. When writing them out, a hash with no matching scene prefab is
        // printed as the number itself.
        var ordem = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>(porPrefab);
        ordem.Sort((a, b) => b.Value.CompareTo(a.Value));
        T.Nota($"{perto} ZDOs a {raio} m do trono (antes de ir la), {porPrefab.Count} prefabs:");
        foreach (var par in ordem.GetRange(0, Mathf.Min(25, ordem.Count)))
        {
            T.Nota($"  {cena.GetPrefab(par.Key)?.name ?? par.Key.ToString()}: {par.Value}");
        }
        T.Nota($"ZDOs no mundo inteiro: {ZDOMan.instance.m_objectsByID.Count}");

        // Quantas pedras perto do trono estao no mesmo ponto, por prefab e posicao
        //
        var sitios = new System.Collections.Generic.Dictionary<string, int>();
        int pedras = 0;
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo == null) { continue; }
            // A hash with no scene prefab gives an empty name, which fails both prefix checks and
            // is skipped. The prefixes are case-sensitive: "Rock_" or "rock".
            string nome = cena.GetPrefab(zdo.GetPrefab())?.name ?? "";
            if (!nome.StartsWith("Rock_") && !nome.StartsWith("rock")) { continue; }
            Vector3 p = zdo.GetPosition();
            if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(trono.x, trono.z)) > raio) { continue; }
            pedras++;
            // The spot key is name@x,z with both coordinates rounded to whole metres, so two rocks
            // of the same prefab less than about a metre apart usually share a key.
            string sitio = $"{nome}@{Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.z)}";
            sitios.TryGetValue(sitio, out int n);
            sitios[sitio] = n + 1;
        }
        int repetidas = 0; int maior = 0;
        // Each spot with n > 1 adds n − 1 extra copies. For example, spots holding 3, 1 and 2
        // rocks give repetidas = 2 + 0 + 1 = 3 and maior = 3.
        foreach (int n in sitios.Values) { if (n > 1) { repetidas += n - 1; } maior = Mathf.Max(maior, n); }
        T.Nota($"pedras perto do trono: {pedras} em {sitios.Count} lugares distintos; {repetidas} repetidas (ate {maior} no mesmo ponto)");

        // As prefabs mais salvas no mundo inteiro
        //
        var contaMundo = new System.Collections.Generic.Dictionary<int, int>();
        // This pass counts every ZDO regardless of position, unlike the first pass.
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo == null) { continue; }
            contaMundo.TryGetValue(zdo.GetPrefab(), out int n);
            contaMundo[zdo.GetPrefab()] = n + 1;
        }
        var maisMundo = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>(contaMundo);
        maisMundo.Sort((a, b) => b.Value.CompareTo(a.Value));
        foreach (var par in maisMundo.GetRange(0, Mathf.Min(12, maisMundo.Count)))
        {
            T.Nota($"  mundo: {cena.GetPrefab(par.Key)?.name ?? par.Key.ToString()}: {par.Value}");
        }
        yield break;
    }

    /// <summary>
    /// Two scans. The first covers scene prefabs that carry a Sadle somewhere in their hierarchy
    /// (inactive children included) and notes the creature's speeds, the saddle's stamina values
    /// and the taming settings. The second covers ObjectDB items that are Utility or Trinket, or
    /// whose name contains "saddle", and notes their type, weight, effect, icon and direct
    /// children.
    /// </summary>
    static IEnumerator Montarias()
    {
        // As montarias do jogo: criaturas com sela, suas velocidades e o que a sela
        // pede, e os itens de sela, de utilidade e berloques
        //
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) { continue; }
            // Prefabs without a Sadle are skipped before anything else is read, so only rideable
            // creatures produce a line.
            Sadle sela = prefab.GetComponentInChildren<Sadle>(true);
            if (sela == null) { continue; }
            Character c = prefab.GetComponent<Character>();
            Tameable t = prefab.GetComponent<Tameable>();
            MonsterAI mai = prefab.GetComponent<MonsterAI>();
            // Each component is read with ?., so a saddled prefab missing Character, Tameable,
            // MonsterAI or ZNetView still produces a line, with those fields left empty.
            T.Nota($"{prefab.name}: vida {c?.m_health} andar {c?.m_walkSpeed} vel {c?.m_speed} correr {c?.m_runSpeed} nadar {c?.m_swimSpeed} giro {c?.m_turnSpeed}/{c?.m_runTurnSpeed} pulo {c?.m_jumpForce} | " +
                $"sela '{sela.name}' ativa {sela.gameObject.activeSelf} stamina {sela.m_maxStamina} gasto {sela.m_runStaminaDrain} regen {sela.m_staminaRegen} alcance {sela.m_maxUseRange} anim '{sela.m_attachAnimation}' ponto {sela.m_attachPoint?.name} | " +
                $"domar: item {t?.m_saddleItem?.name} sela {t?.m_saddle?.name} comandavel {t?.m_commandable} tempo {t?.m_tamingTime} | ai visao {mai?.m_viewRange} ouvir {mai?.m_hearRange} | persistente {prefab.GetComponent<ZNetView>()?.m_persistent}");
        }
        foreach (var item in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData.SharedData sh = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (sh == null) { continue; }
            bool nomeDeSela = item.name.ToLower().Contains("saddle");
            // The name check is lowercased, so "Saddle" and "saddle" both pass, even for items
            // whose type is neither Utility nor Trinket.
            if (sh.m_itemType != ItemDrop.ItemData.ItemType.Utility && sh.m_itemType != ItemDrop.ItemData.ItemType.Trinket && !nomeDeSela) { continue; }
            var filhos = new System.Collections.Generic.List<string>();
            // Enumerating a Transform gives only its direct children, not deeper ones.
            foreach (Transform f in item.transform) { filhos.Add(f.name); }
            T.Nota($"item {item.name}: {sh.m_itemType} peso {sh.m_weight} efeito {sh.m_equipStatusEffect?.name} icone {(sh.m_icons != null && sh.m_icons.Length > 0 ? sh.m_icons[0].name : "-")} filhos [{string.Join(",", filhos)}]");
        }
        yield break;
    }

    /// <summary>
    /// Notes every material slot of every renderer on the item prefab, inactive children included,
    /// with the material's shader, keywords, three colour properties and two texture properties. A
    /// missing item is reported through T.Ok(false, item) and ends the coroutine.
    /// </summary>
    static IEnumerator Materiais(string item)
    {
        // Os materiais de cada renderer do item: shader, palavras-chave, cores e mapas
        //
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (prefab == null) { T.Ok(false, item); yield break; }
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials is read instead of materials, so inspecting a prefab does not create
            // per-renderer material copies; null slots are skipped.
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) { continue; }
                T.Nota($"{r.GetType().Name} {r.name} (ativo {r.gameObject.activeInHierarchy}): {m.name} [{m.shader.name}] kw {string.Join(",", m.shaderKeywords)} {Cor(m,"_Color")} {Cor(m,"_EmissionColor")} {Cor(m,"_TintColor")} {Mapa(m,"_MainTex")} {Mapa(m,"_EmissionMap")}");
            }
        }
        yield break;

        // Returns an empty string when the shader lacks the property, so the line simply omits
        // that colour instead of failing.
        static string Cor(Material m, string p)
        {
            if (!m.HasProperty(p)) { return ""; }
            return $"{p}={m.GetColor(p)}";
        }

        // Empty when the property is missing or no texture is assigned; otherwise it gives the
        // texture's name.
        static string Mapa(Material m, string p)
        {
            if (!m.HasProperty(p) || m.GetTexture(p) == null) { return ""; }
            return $"{p}={m.GetTexture(p).name}";
        }
    }

    /// <summary>
    /// Groups base-game weapons, shields and armour into a SortedDictionary, so the notes come out
    /// in key order. Weapon keys are type/skill/animation state; armour keys are just the type.
    /// Each entry carries damage, or armour and movement values, plus an asterisk when an
    /// "_FrostFire" counterpart exists.
    /// </summary>
    static IEnumerator ModelosDoJogo()
    {
        // Itens do jogo por tipo: armas e escudos por pericia e animacao, com o dano,
        // e armaduras com armadura e movimento; o asterisco marca os que tem _FrostFire
        //
        var grupos = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<string>>();
        foreach (var item in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData d = item != null ? item.GetComponent<ItemDrop>()?.m_itemData : null;
            // Names starting with "Helheim_" and the "_FrostFire" variants are left out, so only
            // the base items are listed and the variants show up only as the asterisk.
            if (d == null || item.name.StartsWith("Helheim_") || item.name.EndsWith("_FrostFire")) { continue; }
            var s = d.m_shared;
            bool arma = s.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield;
            bool armadura = s.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
                or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder;
            if (!arma && !armadura) { continue; }
            // Weapons that share type, skill and animation state fall into one group, so items
            // with the same moveset are listed side by side.
            string chave = arma ? $"{s.m_itemType}/{s.m_skillType}/{s.m_animationState}" : s.m_itemType.ToString();
            if (!grupos.TryGetValue(chave, out var lista)) { grupos[chave] = lista = new System.Collections.Generic.List<string>(); }
            bool temInfundida = ObjectDB.instance.GetItemPrefab(item.name + "_FrostFire") != null;
            // Armour shows its armour value and movement modifier, plus " eitr" when the eitr
            // regen modifier is above zero. Weapons show total damage instead. Both get " varN"
            // when there is more than one variant.
            string atr = armadura
                ? $" arm {s.m_armor:0} mov {s.m_movementModifier:0.##}" + (s.m_eitrRegenModifier > 0 ? " eitr" : "")
                : $" dano {d.GetDamage().GetTotalDamage():0}";
            lista.Add($"{item.name}{(temInfundida ? "*" : "")}{atr}{(s.m_variants > 1 ? $" var{s.m_variants}" : "")}");
        }
        foreach (var g in grupos) { T.Nota($"{g.Key}: {string.Join(", ", g.Value)}"); }
        yield break;
    }

    /// <summary>
    /// Finds creature prefabs whose names contain FrozenKing, Frozen_King or Jotun, or are exactly
    /// "Fader". For each one it notes health, boss flag, flight, defeat key, faction, capsule,
    /// distinct component types, weapon attacks, renderer materials and selected bones. It then
    /// lists matching items and non-creature prefabs.
    /// </summary>
    static IEnumerator BasesDeHel()
    {
        var cena = ZNetScene.instance;
        var criaturas = new System.Collections.Generic.List<string>();
        foreach (var prefab in cena.m_prefabs)
        {
            if (prefab == null) { continue; }
            // Only prefabs with a Character count as creatures here; the last scan of this method
            // picks up the non-creature prefabs with similar names.
            if ((prefab.name.Contains("FrozenKing") || prefab.name.Contains("Frozen_King") || prefab.name.Contains("Jotun") || prefab.name == "Fader") && prefab.GetComponent<Character>() != null) { criaturas.Add(prefab.name); }
        }
        T.Nota("criaturas: " + string.Join(", ", criaturas));
        foreach (string prefabNome in criaturas)
        {
            GameObject prefab = cena.GetPrefab(prefabNome);
            Character c = prefab.GetComponent<Character>();
            Humanoid h = prefab.GetComponent<Humanoid>();
            var ataques = new System.Collections.Generic.List<string>();
            if (h != null)
            {
                // The attacks come from the default items followed by the random weapons. Null
                // entries and prefabs without an ItemDrop are skipped.
                var pool = new System.Collections.Generic.List<GameObject>();
                if (h.m_defaultItems != null) { pool.AddRange(h.m_defaultItems); }
                if (h.m_randomWeapon != null) { pool.AddRange(h.m_randomWeapon); }
                foreach (var it in pool)
                {
                    ItemDrop.ItemData d = it != null ? it.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (d == null) { continue; }
                    Attack a = d.m_shared.m_attack;
                    ataques.Add($"{it.name}(dano {d.GetDamage().GetTotalDamage():0}, anim {a?.m_attackAnimation}, proj {a?.m_attackProjectile?.name}, int {d.m_shared.m_aiAttackInterval}, alc {d.m_shared.m_aiAttackRange})");
                }
            }
            var comps = new System.Collections.Generic.List<string>();
            // Each component type name appears once, however many instances the hierarchy holds.
            foreach (var m in prefab.GetComponentsInChildren<MonoBehaviour>(true)) { if (m != null && !comps.Contains(m.GetType().Name)) { comps.Add(m.GetType().Name); } }
            var rend = new System.Collections.Generic.List<string>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { continue; }
                var m = r.sharedMaterial;
                // The mapa flag is true only when an emission texture is assigned. ruido shows
                // _NoiseGlowEnabled rounded to a whole number, or −1 when the material lacks that
                // property.
                rend.Add($"{r.name}[{m?.name}|{m?.shader?.name}|mapa {m != null && m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null}|ruido {(m != null && m.HasProperty("_NoiseGlowEnabled") ? m.GetFloat("_NoiseGlowEnabled") : -1f):0}]");
            }
            var ossos = new System.Collections.Generic.List<string>();
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // Bones are matched by lowercase substrings. The number after each name is the x
                // of its lossyScale, so a 0.5 means the bone is drawn at half size in world space.
                if (n.Contains("head") || n.Contains("spine") || n.Contains("neck") || n.Contains("back") || n.Contains("helmet") || n.Contains("hand") || n.Contains("saddle") || n.Contains("mount")) { ossos.Add($"{t.name}({t.lossyScale.x:0.##})"); }
            }
            CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
            T.Nota($"{prefabNome}: vida {c?.m_health}, chefe {c?.m_boss}, voa {c?.m_flying}, chave '{c?.m_defeatSetGlobalKey}', faccao {c?.m_faction}, capsula {cap?.height:0.#}x{cap?.radius:0.#}, comps [{string.Join(",", comps)}], armas [{string.Join("; ", ataques)}], renderers [{string.Join("; ", rend)}], ossos [{string.Join(" ", ossos)}]");
        }
        var itens = new System.Collections.Generic.List<string>();
        foreach (var item in ObjectDB.instance.m_items)
        {
            if (item == null) { continue; }
            if (item.name.Contains("FrozenKing") || item.name.Contains("TrophyFader") || item.name.Contains("Jotun")) { itens.Add(item.name); }
        }
        T.Nota("itens: " + string.Join(", ", itens));
        var prefs = new System.Collections.Generic.List<string>();
        foreach (var prefab in cena.m_prefabs)
        {
            if (prefab == null) { continue; }
            // The inverse of the first filter: prefabs named FrozenKing or Fader that have no
            // Character, such as props or effects.
            if ((prefab.name.Contains("FrozenKing") || prefab.name.Contains("Fader")) && prefab.GetComponent<Character>() == null) { prefs.Add(prefab.name); }
        }
        T.Nota("prefabs: " + string.Join(", ", prefs));
        yield break;
    }

    /// <summary>
    /// Notes stats and attacks for a fixed list of creature prefabs, writing "NAO" for any that are
    /// missing. It then lists scene prefabs whose names contain forge, lava, ash or charred related
    /// substrings, and whether a fixed set of item names exists in ObjectDB.
    /// </summary>
    static IEnumerator BasesDoForjador()
    {
        var cena = ZNetScene.instance;
        foreach (string nome in new[] { "Charred_Melee_Dyrnwyn", "Charred_Melee_Fader", "Charred_Melee", "Fader", "GoblinKing", "Dragon", "Troll_Summoned", "Charred_Mage" })
        {
            GameObject prefab = cena.GetPrefab(nome);
            if (prefab == null) { T.Nota(nome + ": NAO"); continue; }
            Character c = prefab.GetComponent<Character>();
            Humanoid h = prefab.GetComponent<Humanoid>();
            var ataques = new System.Collections.Generic.List<string>();
            if (h != null)
            {
                var pool = new System.Collections.Generic.List<GameObject>();
                if (h.m_defaultItems != null) { pool.AddRange(h.m_defaultItems); }
                if (h.m_randomWeapon != null) { pool.AddRange(h.m_randomWeapon); }
                foreach (var it in pool)
                {
                    ItemDrop.ItemData d = it != null ? it.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (d == null) { continue; }
                    Attack a = d.m_shared.m_attack;
                    ataques.Add($"{it.name}(dano {d.GetDamage().GetTotalDamage():0}, anim {a?.m_attackAnimation}, tipo {a?.m_attackType}, proj {a?.m_attackProjectile?.name}, intervalo {d.m_shared.m_aiAttackInterval}, alcance {d.m_shared.m_aiAttackRange})");
                }
            }
            CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
            T.Nota($"{nome}: vida {c?.m_health}, chefe {c?.m_boss}, voa {c?.m_flying}, escala {prefab.transform.localScale.x:0.##}, capsula {cap?.height:0.#}x{cap?.radius:0.#}, faccao {c?.m_faction}, armas [{string.Join("; ", ataques)}]");
        }

        // The matching is case-sensitive, so most words appear in both capitalisations.
        var partes = new[] { "anvil", "Anvil", "forge", "Forge", "smelter", "furnace", "Furnace", "Charred", "charred", "lava", "Lava", "Grausten", "grausten", "Fader", "fader", "Dyrn", "MineRock_", "Morkhalla", "ashland", "Ashland", "volcan", "Volcan", "Meteor", "molten", "Molten", "Surtling", "Flametal" };
        var prefs = new System.Collections.Generic.List<string>();
        foreach (var prefab in cena.m_prefabs)
        {
            if (prefab == null || prefab.name.StartsWith("sfx_") || prefab.name.StartsWith("vfx_")) { continue; }
            // The break stops at the first matching substring, so a prefab whose name contains
            // several of them is listed once.
            foreach (var p in partes) { if (prefab.name.Contains(p)) { prefs.Add(prefab.name); break; } }
        }
        T.Nota("prefabs: " + string.Join(", ", prefs));

        var itens = new System.Collections.Generic.List<string>();
        // Each name gets "ok" when ObjectDB has an item prefab by that exact name, and "NAO"
        // otherwise.
        foreach (var nome in new[] { "SurtlingCore", "MoltenCore", "FlametalOreNew", "FlametalNew", "CharredBone", "TrophyCharredMelee", "TrophyFader", "CelestialFeather", "GemstoneRed", "SledgeDemolisher", "SledgeIron", "HelmetFlametal", "ArmorFlametalChest" })
        {
            itens.Add(nome + "=" + (ObjectDB.instance.GetItemPrefab(nome) != null ? "ok" : "NAO"));
        }
        T.Nota("itens: " + string.Join(", ", itens));
        yield break;
    }

    /// <summary>
    /// Not an iterator itself: it returns the enumerator from Bases for seven base creatures with
    /// the item section turned on.
    /// </summary>
    static IEnumerator BasesDoErmos()
    {
        return Bases(new[] { "Draugr", "Draugr_Ranged", "Draugr_Elite", "Troll", "Wolf", "Volture", "Hare" }, itens: true);
    }

    /// <summary>
    /// For each named creature prefab it notes the renderers with their material flags, bones
    /// matched by name, equipment grouped by source, and the light count. When itens is true it
    /// also checks a fixed list of items for attach points and renderer sizes.
    /// </summary>
    static IEnumerator Bases(string[] bases, bool itens = false)
    {
        var cena = ZNetScene.instance;
        foreach (string nome in bases)
        {
            GameObject prefab = cena.GetPrefab(nome);
            if (prefab == null) { T.Nota(nome + ": NAO"); continue; }
            var rend = new System.Collections.Generic.List<string>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { continue; }
                Material m = r.sharedMaterial;
                // "(off)" reflects only the renderer's own GameObject (activeSelf), not its
                // parents. hsv and veias say whether the material has _Hue or _NoiseGlowTex. emis
                // and cor print with two decimals, or "-" when the property is missing.
                rend.Add($"{r.name}{(r.gameObject.activeSelf ? "" : "(off)")}[{m?.name}|{m?.shader?.name}|hsv {(m != null && m.HasProperty("_Hue"))}|veias {(m != null && m.HasProperty("_NoiseGlowTex"))}|emis {(m != null && m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString("F2") : "-")}|mapa {(m != null && m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)}|cor {(m != null && m.HasProperty("_Color") ? m.color.ToString("F2") : "-")}]");
            }
            var ossos = new System.Collections.Generic.List<string>();
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // This bone filter differs from the one in BasesDeHel: it adds chest, eye and jaw
                // and drops hand, helmet, saddle and mount.
                if (n.Contains("head") || n.Contains("spine") || n.Contains("neck") || n.Contains("chest") || n.Contains("back") || n.Contains("eye") || n.Contains("jaw")) { ossos.Add($"{t.name}({t.lossyScale.x:0.##})"); }
            }
            var humanoid = prefab.GetComponent<Humanoid>();
            var equip = new System.Collections.Generic.List<string>();
            if (humanoid != null)
            {
                // The prefixes def:, arma:, armadura: and escudo: show which Humanoid list an item
                // came from; null entries are skipped.
                if (humanoid.m_defaultItems != null) { foreach (var it in humanoid.m_defaultItems) { if (it != null) { equip.Add("def:" + it.name); } } }
                if (humanoid.m_randomWeapon != null) { foreach (var it in humanoid.m_randomWeapon) { if (it != null) { equip.Add("arma:" + it.name); } } }
                if (humanoid.m_randomArmor != null) { foreach (var it in humanoid.m_randomArmor) { if (it != null) { equip.Add("armadura:" + it.name); } } }
                if (humanoid.m_randomShield != null) { foreach (var it in humanoid.m_randomShield) { if (it != null) { equip.Add("escudo:" + it.name); } } }
                // Each random set becomes one entry with its items joined by "+"; a null item
                // inside a set shows as "?".
                if (humanoid.m_randomSets != null) { foreach (var s in humanoid.m_randomSets) { if (s?.m_items != null) { equip.Add("set:" + string.Join("+", System.Array.ConvertAll(s.m_items, x => x != null ? x.name : "?"))); } } }
            }
            var luzes = prefab.GetComponentsInChildren<Light>(true);
            // Only the first light's colour and name are printed; the count covers every light,
            // inactive children included.
            T.Nota($"{nome}: renderers [{string.Join("; ", rend)}]; ossos [{string.Join(" ", ossos)}]; itens [{string.Join(", ", equip)}]; luzes {luzes.Length}{(luzes.Length>0? " "+ luzes[0].color.ToString("F2") + " em " + luzes[0].name : "")}");
        }
        if (itens)
        {
            foreach (var nome in new[] { "HelmetCrownofValheim", "HelmetDrake", "HelmetDNHeavy", "TrophySkeleton", "TrophyDraugr", "BoneFragments", "TrophyGoblinKing", "HelmetRoot", "HelmetBerserkerUndead", "HelmetFenring", "HelmetCrown" })
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(nome);
                if (item == null) { T.Nota("item " + nome + ": NAO"); continue; }
                // Transform.Find looks along a path from this transform, so "attach" and
                // "attach_skin" are found only as direct children of the item root.
                Transform a = item.transform.Find("attach");
                var rend = new System.Collections.Generic.List<string>();
                foreach (var r in item.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) { continue; }
                    rend.Add(r.name + "[" + r.sharedMaterial?.name + "|" + r.bounds.size.ToString("F2") + "]");
                }
                T.Nota($"item {nome}: attach {(a != null ? "sim" : "nao")}, skin {item.transform.Find("attach_skin") != null}, renderers [{string.Join("; ", rend)}]");
            }
        }
        yield break;
    }

    /// <summary>
    /// Walks the whole SeekerQueen hierarchy and notes her bones, skinned mesh, every shader
    /// property of its material, and her capsule. It then notes components, renderers, health,
    /// spawn areas, lights and particles for a list of nest prefabs, and components and Aoe damage
    /// for a list of effect prefabs.
    /// </summary>
    static IEnumerator OssosDaMae()
    {
        var cena = ZNetScene.instance;
        // A Rainha: esqueleto, malha, material e capsula
        GameObject rainha = cena.GetPrefab("SeekerQueen");
        if (rainha != null)
        {
            var ossos = new System.Collections.Generic.List<string>();
            // Recursive and depth-first. A transform is noted when its lowercase name matches one
            // of the listed body words, or when it is at most 3 levels below the root; the walk
            // continues into every child either way.
            void Anda(Transform t, int nivel)
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("spine") || n.Contains("head") || n.Contains("neck") || n.Contains("back") || n.Contains("tail") || n.Contains("abdomen") || n.Contains("hip") || n.Contains("pelvis") || n.Contains("eye") || n.Contains("jaw") || nivel <= 3)
                {
                    // Depth is shown as leading dashes: the root has none, and a bone two levels
                    // down prints as "--name(scale)".
                    ossos.Add($"{new string('-', nivel)}{t.name}({t.lossyScale.x:0.##})");
                }
                foreach (Transform f in t) { Anda(f, nivel + 1); }
            }
            Anda(rainha.transform, 0);
            T.Nota("ossos da Rainha: " + string.Join(" ", ossos));
            var malha = rainha.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (malha != null)
            {
                T.Nota($"malha da Rainha: {malha.name}, bounds {malha.bounds.size}, raiz {malha.rootBone?.name}");
                Material mat = malha.sharedMaterial;
                Shader sh = mat.shader;
                var props = new System.Collections.Generic.List<string>();
                // Loops over every property the shader declares. Textures print their name or "-",
                // colours print their value, and any other type is printed with GetFloat.
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    string nome = sh.GetPropertyName(i);
                    var tipo = sh.GetPropertyType(i);
                    props.Add(nome + "=" + (tipo == UnityEngine.Rendering.ShaderPropertyType.Texture ? (mat.GetTexture(nome)?.name ?? "-") : tipo == UnityEngine.Rendering.ShaderPropertyType.Color ? mat.GetColor(nome).ToString() : $"{mat.GetFloat(nome):0.###}"));
                }
                T.Nota($"material da Rainha ({sh.name}): kw [{string.Join(",", mat.shaderKeywords)}] {string.Join("; ", props)}");
            }
            var c = rainha.GetComponent<CapsuleCollider>();
            T.Nota($"capsula da Rainha: centro {c?.center}, altura {c?.height}, raio {c?.radius}");
        }
        // Any missing name gets "NAO" and is skipped, so one absent prefab does not stop the rest.
        var prefs = new[] { "SeekerEgg", "SeekerEgg_alwayshatch", "CreepProp_egg_hanging01", "CreepProp_egg_hanging02", "Hive", "TheHive", "giant_ribs", "giant_skull", "YggaShoot_small1" };
        foreach (string nome in prefs)
        {
            GameObject prefab = cena.GetPrefab(nome);
            if (prefab == null) { T.Nota(nome + ": NAO"); continue; }
            var comps = new System.Collections.Generic.List<string>();
            foreach (var m in prefab.GetComponentsInChildren<MonoBehaviour>(true)) { if (m != null && !comps.Contains(m.GetType().Name)) { comps.Add(m.GetType().Name); } }
            var rend = new System.Collections.Generic.List<string>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { continue; }
                Material mat = r.sharedMaterial;
                rend.Add($"{r.name}[{mat?.name}|{mat?.shader?.name}|mapa {mat != null && mat.HasProperty("_EmissionMap") && mat.GetTexture("_EmissionMap") != null}|{r.bounds.size}]");
            }
            Destructible d = prefab.GetComponent<Destructible>();
            SpawnArea sa = prefab.GetComponentInChildren<SpawnArea>(true);
            // spawnarea joins the names of the area's spawn prefabs with "/" and then shows its
            // m_levelupChance value; it prints "-" when there is no SpawnArea.
            T.Nota($"{nome}: comps [{string.Join(",", comps)}], renderers [{string.Join("; ", rend)}], vida {d?.m_health}, spawnarea {(sa != null ? string.Join("/", sa.m_prefabs.ConvertAll(x => x.m_prefab?.name)) + $" a cada {sa.m_levelupChance}" : "-")}, luzes {prefab.GetComponentsInChildren<Light>(true).Length}, particulas {prefab.GetComponentsInChildren<ParticleSystem>(true).Length}");
        }
        var fxs = new[] { "SeekerQueen_projectile_spit", "SeekerQueen_spithit", "fx_QueenPierceGround", "fx_seeker_spawn", "fx_Queen_Death" };
        foreach (string nome in fxs)
        {
            GameObject prefab = cena.GetPrefab(nome);
            var comps = new System.Collections.Generic.List<string>();
            if (prefab != null) { foreach (var m in prefab.GetComponentsInChildren<MonoBehaviour>(true)) { if (m != null && !comps.Contains(m.GetType().Name)) { comps.Add(m.GetType().Name); } } }
            Aoe aoe = prefab != null ? prefab.GetComponentInChildren<Aoe>(true) : null;
            // A missing effect prefab prints "NAO" in place of the component list. The Aoe part is
            // added only when an Aoe is found in the hierarchy.
            T.Nota($"{nome}: {(prefab == null ? "NAO" : "[" + string.Join(",", comps) + "]")}{(aoe != null ? $" aoe raio {aoe.m_radius}, dano {aoe.m_damage.GetTotalDamage()}, veneno {aoe.m_damage.m_poison}, ttl {aoe.m_ttl}" : "")}");
        }
        yield break;
    }

    /// <summary>
    /// Notes stats, components, attacks, renderers, particles and MonsterAI ranges for SeekerQueen
    /// and five other Mistlands creatures. It then lists prefabs matching Mistlands related
    /// substrings, checks a fixed list of item names, and reports the guardian power on the Queen's
    /// boss stone.
    /// </summary>
    static IEnumerator BasesDaMae()
    {
        var cena = ZNetScene.instance;
        foreach (string nome in new[] { "SeekerQueen", "Seeker", "SeekerBrute", "SeekerBrood", "Gjall", "Tick" })
        {
            GameObject prefab = cena.GetPrefab(nome);
            if (prefab == null) { T.Nota(nome + ": NAO"); continue; }
            Character c = prefab.GetComponent<Character>();
            Humanoid h = prefab.GetComponent<Humanoid>();
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            var comps = new System.Collections.Generic.List<string>();
            foreach (var m in prefab.GetComponentsInChildren<MonoBehaviour>(true)) { if (m != null && !comps.Contains(m.GetType().Name)) { comps.Add(m.GetType().Name); } }
            var ataques = new System.Collections.Generic.List<string>();
            if (h != null)
            {
                var pool = new System.Collections.Generic.List<GameObject>();
                if (h.m_defaultItems != null) { pool.AddRange(h.m_defaultItems); }
                if (h.m_randomWeapon != null) { pool.AddRange(h.m_randomWeapon); }
                foreach (var it in pool)
                {
                    ItemDrop.ItemData d = it != null ? it.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (d == null) { continue; }
                    Attack a = d.m_shared.m_attack;
                    // Unlike the other attack summaries, this one also includes the attack's
                    // m_spawnOnTrigger prefab.
                    ataques.Add($"{it.name}(dano {d.GetDamage().GetTotalDamage():0}, anim {a?.m_attackAnimation}, tipo {a?.m_attackType}, proj {a?.m_attackProjectile?.name}, spawn {a?.m_spawnOnTrigger?.name}, intervalo {d.m_shared.m_aiAttackInterval}, alcance {d.m_shared.m_aiAttackRange})");
                }
            }
            var rend = new System.Collections.Generic.List<string>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { continue; }
                Material m = r.sharedMaterial;
                rend.Add($"{r.name}[{m?.name}|{m?.shader?.name}|emis {(m != null && m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString() : "-")}|mapa {(m != null && m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)}]");
            }
            int particulas = prefab.GetComponentsInChildren<ParticleSystem>(true).Length;
            T.Nota($"{nome}: vida {c?.m_health}, escala {prefab.transform.localScale.x:0.##}, chefe {c?.m_boss}, chave '{c?.m_defeatSetGlobalKey}', faccao {c?.m_faction}, voa {c?.m_flying}, comps [{string.Join(",", comps)}], armas [{string.Join("; ", ataques)}], renderers [{string.Join("; ", rend)}], particulas {particulas}, ai: alerta {ai?.m_alertRange}, ve {ai?.m_viewRange}");
        }
        // "ocoon" is written without its first letter, so it matches both "Cocoon" and "cocoon"
        // with a case-sensitive Contains.
        var partes = new[] { "Seeker", "seeker", "Queen", "queen", "Egg", "egg", "Hive", "hive", "ocoon", "Nest", "nest", "Ygg", "ygg", "Jelly", "Spawner_", "Mistlands_", "mistlands_", "giant_" };
        var prefs = new System.Collections.Generic.List<string>();
        foreach (var prefab in cena.m_prefabs)
        {
            if (prefab == null) { continue; }
            foreach (var p in partes) { if (prefab.name.Contains(p)) { prefs.Add(prefab.name); break; } }
        }
        T.Nota("prefabs: " + string.Join(", ", prefs));
        var itens = new System.Collections.Generic.List<string>();
        foreach (var nome in new[] { "TrophySeekerQueen", "QueenDrop", "RoyalJelly", "Carapace", "Mandible", "Bilebag", "GiantBloodSack", "Softtissue", "BlackCore", "Sap", "Eitr", "DvergrKeyFragment", "DvergrKey", "TrophySeeker", "TrophySeekerBrute" })
        {
            itens.Add(nome + "=" + (ObjectDB.instance.GetItemPrefab(nome) != null ? "ok" : "NAO"));
        }
        T.Nota("itens: " + string.Join(", ", itens));
        GameObject pedra = cena.GetPrefab("BossStone_SeekerQueen");
        // The power is read from the first ItemStand in the stone's hierarchy, inactive ones
        // included; when the stone prefab is missing, the line says "NAO".
        T.Nota("BossStone_SeekerQueen: " + (pedra != null ? "ok, poder " + pedra.GetComponentInChildren<ItemStand>(true)?.m_guardianPower?.name : "NAO"));
        yield break;
    }

    /// <summary>
    /// Looks up each name both as an ObjectDB item and as a scene prefab. Item data adds the type,
    /// the consume effect and the build piece count. A Fireplace adds fuel and capacity, and a
    /// Character adds health.
    /// </summary>
    static IEnumerator BasesDaLuz()
    {
        var itens = new System.Collections.Generic.List<string>();
        foreach (var nome in new[] { "Lantern", "Torch", "MeadFrostResist", "MeadPoisonResist", "MeadStaminaMedium", "MeadBzerker", "Ghost", "Wraith", "piece_brazierfloor01", "piece_brazierfloor02", "piece_groundtorch", "Hammer" })
        {
            ItemDrop.ItemData d = ObjectDB.instance.GetItemPrefab(nome)?.GetComponent<ItemDrop>()?.m_itemData;
            GameObject prefab = ZNetScene.instance.GetPrefab(nome);
            // The build piece count is filled only for items that carry a piece table, such as
            // tools; for other items it prints empty.
            string info = d != null ? $"item {d.m_shared.m_itemType}, SE {d.m_shared.m_consumeStatusEffect?.name}, pecas {d.m_shared.m_buildPieces?.m_pieces?.Count}" : "";
            if (prefab != null)
            {
                Fireplace fp = prefab.GetComponent<Fireplace>();
                if (fp != null) { info += $" fogo (combustivel {fp.m_fuelItem?.name}, max {fp.m_maxFuel})"; }
                Character c = prefab.GetComponent<Character>();
                if (c != null) { info += $" criatura vida {c.m_health}"; }
            }
            // "NAO" appears only when the name is neither an item nor a scene prefab; otherwise
            // the line holds whatever parts were found.
            itens.Add(nome + "=" + (prefab == null && d == null ? "NAO" : info));
        }
        T.Nota("luz: " + string.Join("; ", itens));
        yield break;
    }

    /// <summary>
    /// Three notes: reference weapons and armour with damage, armour, block, max quality and
    /// crafting station; crafting stations and smelters with their station name, conversions and
    /// fuel; and large bone props with their mining or destruction type and drop table.
    /// </summary>
    static IEnumerator BasesDaForja()
    {
        var db = ObjectDB.instance;
        // Armas e armaduras de referencia: tipo, dano, armadura, bloqueio, qualidade
        // maxima e estacao da receita
        //
        var armas = new System.Collections.Generic.List<string>();
        foreach (string nome in new[] {
            "SwordGold", "THSwordGold", "AxeGold", "BattleaxeGold", "MaceGold",
            "SledgeGold", "AtgeirGold", "SpearGold",
            "KnifeGold", "FistGold",
            "BowGold", "BowAshlands", "CrossbowGold", "CrossbowRipper",
            "StaffThunderBlood", "StaffFireball", "StaffIceShards", "StaffLightning", "StaffGreenRoots",
            "ShieldGold", "ShieldFlametal",
            "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeDeepNorth", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" })
        {
            GameObject prefab = db.GetItemPrefab(nome);
            ItemDrop.ItemData d = prefab?.GetComponent<ItemDrop>()?.m_itemData;
            if (d == null) { armas.Add(nome + "=NAO"); continue; }
            // The recipe is looked up from the item data; items without a recipe, or whose recipe
            // has no station, show "-".
            Recipe r = db.GetRecipe(d);
            string estacao = r?.m_craftingStation != null ? r.m_craftingStation.m_name : "-";
            armas.Add($"{nome}[{d.m_shared.m_itemType}, dano {d.GetDamage().GetTotalDamage():0}, arm {d.m_shared.m_armor:0}, bloq {d.m_shared.m_blockPower:0}, qual max {d.m_shared.m_maxQuality}, estacao {estacao}]");
        }
        T.Nota("armas/armaduras: " + string.Join("; ", armas));

        // As estacoes e fornalhas: nome da estacao, conversoes e combustivel
        //
        var prefs = new System.Collections.Generic.List<string>();
        foreach (var nome in new[] { "forge", "blackforge", "piece_magetable", "piece_artisanstation", "blastfurnace", "smelter", "eitrrefinery" })
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(nome);
            CraftingStation cs = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            Smelter s = prefab != null ? prefab.GetComponent<Smelter>() : null;
            // A prefab with neither a CraftingStation nor a Smelter ends up as "name=" with
            // nothing after it.
            prefs.Add(nome + "=" + (prefab == null ? "NAO" : (cs != null ? $"estacao '{cs.m_name}'" : "") + (s != null ? $" fornalha ({s.m_conversion.Count} conversoes, combustivel {s.m_fuelItem?.name})" : "")));
        }
        T.Nota("estacoes: " + string.Join("; ", prefs));

        // Ossadas: de que tipo sao e o que soltam
        var oss = new System.Collections.Generic.List<string>();
        foreach (var nome in new[] { "giant_ribs", "giant_skull", "giant_helmet1", "giant_helmet2", "giant_sword1", "giant_sword2", "LargeBone" })
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(nome);
            if (prefab == null) { oss.Add(nome + "=NAO"); continue; }
            MineRock5 m5 = prefab.GetComponent<MineRock5>();
            MineRock mr = prefab.GetComponent<MineRock>();
            Destructible des = prefab.GetComponent<Destructible>();
            DropOnDestroyed dod = prefab.GetComponent<DropOnDestroyed>();
            // The drop table is taken from MineRock5 first, then MineRock, then DropOnDestroyed.
            // The type label follows the same order but falls back to Destructible, so a
            // Destructible with DropOnDestroyed shows as Destructible with those drops.
            DropTable dt = m5 != null ? m5.m_dropItems : (mr != null ? mr.m_dropItems : (dod != null ? dod.m_dropWhenDestroyed : null));
            string drops = dt != null ? string.Join("/", dt.m_drops.ConvertAll(x => $"{x.m_item?.name}({x.m_stackMin}-{x.m_stackMax})")) : "-";
            // Each drop prints as item(min-max) from its stack range, and the drops are joined by
            // "/".
            oss.Add($"{nome}[{(m5 != null ? "MineRock5" : (mr != null ? "MineRock" : (des != null ? "Destructible" : "?")))} drops {drops}]");
        }
        T.Nota("ossadas: " + string.Join("; ", oss));
        yield break;
    }

    /// <summary>
    /// Uses one case-sensitive substring list to pick vegetation entries from ZoneSystem and prefab
    /// names from ZNetScene, then checks whether a fixed list of item names exists.
    /// </summary>
    static IEnumerator Nomes()
    {
        string[] proc = { "giant", "Giant", "skull", "Skull", "bone", "Bone", "ribs", "Ashlands", "ashlands", "dead", "Dead", "charred", "Charred", "burnt", "Burnt" };
        var veg = new System.Collections.Generic.List<string>();
        foreach (var v in ZoneSystem.instance.m_vegetation)
        {
            string p = v.m_prefab != null ? v.m_prefab.name : "-";
            foreach (var k in proc)
            {
                // An entry matches on either its prefab name or its own m_name, and the break
                // lists each entry once even when several substrings match.
                if (p.Contains(k) || (v.m_name ?? "").Contains(k))
                {
                    veg.Add($"{v.m_name}[{p}|{v.m_biome}|{v.m_min:0.#}-{v.m_max:0.#}|esc {v.m_scaleMin:0.#}-{v.m_scaleMax:0.#}]");
                    break;
                }
            }
        }
        T.Nota("vegetacao: " + string.Join("; ", veg));
        var prefs = new System.Collections.Generic.List<string>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) { continue; }
            // The same substring list applied to every scene prefab; null prefabs are skipped.
            foreach (var k in proc) { if (prefab.name.Contains(k)) { prefs.Add(prefab.name); break; } }
        }
        T.Nota("prefabs: " + string.Join(", ", prefs));
        var itens = new System.Collections.Generic.List<string>();
        foreach (var nome in new[] { "BoneFragments", "Ectoplasm", "Eitr", "BlackCore", "Ruby", "Crystal", "IronOre", "Iron", "BlackMetalScrap", "FlametalOreNew", "FlametalNew", "CharredBone", "MorgenSinew", "Bilebag", "WitheredBone", "TrophyWraith", "TrophyDraugrElite", "TrophySkeleton", "TrophyCharredMelee" })
        {
            itens.Add(nome + "=" + (ObjectDB.instance.GetItemPrefab(nome) != null ? "ok" : "NAO"));
        }
        T.Nota("itens: " + string.Join(", ", itens));
        yield break;
    }

    /// <summary>
    /// Needs a local player. It sends the player to Rota.Templo(), waits for the teleport to
    /// finish, then waits 5 s more, and notes every loaded BossStone: its distance from the temple,
    /// the ZDO prefabs of the stone and its item stand, activation, trophy, world key and accepted
    /// items.
    /// </summary>
    static IEnumerator PedrasDoTemplo()
    {
        var jogador = Player.m_localPlayer;
        // Without a player it fails through T.Ok and stops before any teleport.
        if (jogador == null) { T.Ok(false, "personagem"); yield break; }
        Rota.Leva(jogador, Rota.Templo());
        // The condition is checked through Player.m_localPlayer again and not through the jogador
        // captured earlier; the wait gives up after 60 s.
        yield return T.EsperaAte(() => !Player.m_localPlayer.IsTeleporting(), 60f, "fim do teleporte");
        yield return T.Espera(5f);
        Vector3 templo = Rota.Templo();
        T.Nota($"templo em {templo:F1}");

        // FindObjectsByType returns only objects loaded in the scene, so stones outside the loaded
        // area around the player do not appear.
        foreach (var bs in Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None))
        {
            // Para cada pedra: o prefab do ZDO dela e do suporte, o trofeu, a chave e
            // os itens que o suporte aceita
            //
            ItemStand suporte = bs.m_itemStand;
            ZNetView vSuporte = suporte != null ? suporte.GetComponent<ZNetView>() : null;
            ZNetView vPedra = bs.GetComponent<ZNetView>();
            // The ZDO stores a prefab hash, which ZNetScene resolves back to a name. A missing
            // view or ZDO prints "-", and an unknown hash prints empty.
            string zdoSuporte = vSuporte != null && vSuporte.GetZDO() != null ? ZNetScene.instance.GetPrefab(vSuporte.GetZDO().GetPrefab())?.name : "-";
            string zdoPedra = vPedra != null && vPedra.GetZDO() != null ? ZNetScene.instance.GetPrefab(vPedra.GetZDO().GetPrefab())?.name : "-";
            T.Nota($"BossStone '{bs.name}' em {bs.transform.position:F1} ({Vector3.Distance(bs.transform.position, templo):0} m do templo): " +
                $"ZDO proprio={zdoPedra}, suporte '{suporte?.name}' ZDO={zdoSuporte}, ativa={bs.IsActivated()}, " +
                $"trofeu={(suporte != null && suporte.HaveAttachment() ? suporte.GetAttachedItem() : "-")}, chave='{bs.m_setsWorldKey}', " +
                $"aceita=" + (suporte != null ? string.Join("/", suporte.m_supportedItems.ConvertAll(i => i != null ? i.name : "?")) : "-"));
        }
    }

    /// <summary>
    /// Checks that each listed portal, fire, chest and creature prefab exists in ZNetScene. Portals
    /// also note whether they allow all items, and creatures note their health.
    /// </summary>
    static IEnumerator Prefabs()
    {
        foreach (var nome in new[] { "portal_stone", "portal_wood", "fire_pit_iron", "piece_chest_blackmetal", "Draugr", "Draugr_Elite", "Draugr_Ranged", "Skeleton", "Wraith", "Troll" })
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(nome);
            string extra = "";
            if (prefab != null)
            {
                TeleportWorld tw = prefab.GetComponent<TeleportWorld>();
                if (tw != null) { extra = $" portal, todos os itens={tw.m_allowAllItems}"; }
                Character ch = prefab.GetComponent<Character>();
                // If a prefab had both a TeleportWorld and a Character, the health text would
                // replace the portal text, because extra is assigned here and not appended.
                if (ch != null) { extra = $" vida={ch.m_health}"; }
            }
            T.Nota(nome + ": " + (prefab != null ? "existe" : "NAO EXISTE") + extra);
        }
        yield break;
    }
}
