/*
 * Runs in-game tests for the group G against a live world, covering three things: the corrupted
 * creature prefabs, the full temple-to-camp opening, and a check that an ordinary wood portal near
 * the temple cannot reach the destination. Each test is a coroutine handed to T, which supplies
 * the assertions (Ok, Igual), waits, notes and registration; TelaTests takes screenshots when a
 * screen exists. AberturaCompleta moves the player with Rota, lights the eight stone ZDOs and
 * drives the raid by rewriting the active random event's elapsed time. It then checks the camp
 * objects and a round-trip teleport. The world itself is the shared state, so Desfaz clears it
 * before and after, the stones' items are saved and restored, and PortalComum relies on
 * RemovePortaisDeTeste to delete the portals it tagged.
 */
using System.Collections;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing
{
    // A abertura inteira, do templo ao acampamento, por dentro.
    internal static class AberturaTests
    {
        /// <summary>
        /// Group key passed to each T.Registrar call below, so all three tests are listed together.
        /// </summary>
        private const string G = "helheim";

        /// <summary>
        /// Only hands the coroutine methods to T; nothing runs until T starts them.
        /// </summary>
        internal static void Registrar()
        {
            T.Registrar(G, "criaturas corrompidas registradas", CriaturasRegistradas);
            T.Registrar(G, "abertura: 8 pedras, raid, portal e acampamento", AberturaCompleta);
            T.Registrar(G, "portal comum nao atravessa o abismo", PortalComum);
        }

        /// <summary>
        /// Read fresh on every access, so each test's null check sees the current local player
        /// rather than a cached one.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        // ------------------------------------------------------------------
        // As criaturas corrompidas estao no ZNetScene, com a vida e o nome
        // das definicoes.
        // ------------------------------------------------------------------
        private static IEnumerator CriaturasRegistradas()
        {
            // A prefab missing from ZNetScene fails one assertion and is then skipped, so the
            // health and name comparisons never run on a null Character.
            foreach (var c in Criaturas.Criaturas.Defs)
            {
                var prefab = ZNetScene.instance.GetPrefab(c.Prefab);
                T.Ok(prefab != null, $"{c.Prefab} no ZNetScene");
                var ch = prefab != null ? prefab.GetComponent<Character>() : null;
                if (ch == null) continue;
                T.Igual(c.Vida, ch.m_health, $"{c.Prefab}: vida");
                T.Igual(c.Nome, ch.m_name, $"{c.Prefab}: nome");
            }
            // Has no waits, but yield break keeps it an IEnumerator so T can run it like the other
            // tests.
            yield break;
        }

        // ------------------------------------------------------------------
        // Leva o jogador ao destino e espera o teleporte acabar.
        // ------------------------------------------------------------------
        private static IEnumerator Chega(Vector3 destino, string onde)
        {
            Rota.Leva(Eu, destino);
            // Succeeds once the player exists and is no longer teleporting, with 90 s allowed; the
            // 3 s pause that follows runs before control returns to the caller.
            yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f,
                "fim do teleporte para " + onde);
            yield return T.Espera(3);
        }

        /// <summary>
        /// Returns the first match in the unsorted search results within raio of p, not necessarily
        /// the nearest one; returns null when nothing is in range.
        /// </summary>
        private static T Perto<T>(Vector3 p, float raio) where T : Component
        {
            foreach (var c in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                if (c == null) continue;
                if (Vector3.Distance(c.transform.position, p) < raio) return c;
            }
            return null;
        }

        /// <summary>
        /// Counts living characters whose prefab name, with the clone suffix stripped by
        /// Utils.GetPrefabName, equals prefab and that stand within raio of p; dead ones are
        /// skipped so corpses from a finished wave are not counted.
        /// </summary>
        private static int Contar(string prefab, Vector3 p, float raio)
        {
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != prefab) continue;
                if (Vector3.Distance(c.transform.position, p) < raio) n++;
            }
            return n;
        }

        /// <summary>
        /// Ends the random event only when it is this mod's invasion, recalls raid creatures within
        /// 250 m of the temple centre when that centre is known, then removes placed objects and
        /// erases the keys.
        /// </summary>
        private static void Desfaz()
        {
            // zerar as pedras é trabalho de cada teste que precise delas
            var re = RandEventSystem.instance?.GetCurrentRandomEvent();
            if (re != null && re.m_name == "helheim_invasao") RandEventSystem.instance.ResetRandomEvent();
            if (Templo.Centro(out var c)) Raid.Recolhe(c, 250f);
            Objetos.RemoveTudo();
            Chaves.ApagaTudo();
        }

        private static IEnumerator AberturaCompleta()
        {
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            // Clearing first means that a raid, portal or camp left over from an earlier run
            // cannot satisfy the checks below.
            Desfaz();

            yield return Chega(Rota.Templo(), "templo");

            // ---- as 8 pedras do templo, zeradas antes --------------------
            var pedras = Templo.ZdosDasPedras();
            T.Igual(8, pedras.Count, "pedras do templo encontradas");
            // Holds each stone's item from before the test, so the last step can put the world
            // back as it was.
            var antes = new System.Collections.Generic.Dictionary<ZDO, string>();
            foreach (var z in pedras)
            {
                antes[z] = z.GetString(ZDOVars.s_item);
                // Every stone starts empty, so a stone that was already lit in this world cannot
                // make the raid start before the eighth one.
                z.Set(ZDOVars.s_item, "");
            }
            // Lights indices 0 to Count-2, which with eight stones is seven of them; after 5 s
            // neither the invasion nor the open state may be set.
            for (int i = 0; i < pedras.Count - 1; i++) Acende(pedras[i]);
            yield return T.Espera(5);
            T.Ok(!Chaves.EmInvasao && !Chaves.EstaAberto,
                "com 7 pedras acesas, nada acontece");

            Acende(pedras[pedras.Count - 1]);
            // Lighting the final stone must start the invasion within 10 s, and the active event
            // must then be the mod's raid.
            yield return T.EsperaAte(() => Chaves.EmInvasao, 10f, "invasao comeca com a 8a pedra");
            var re = RandEventSystem.instance.GetCurrentRandomEvent();
            T.Ok(re != null && re.m_name == "helheim_invasao", "evento da raid ativo");

            // ---- o portal do templo, fora dele, fechado ------------------
            T.Ok(Chaves.PortalDoTemplo(out var portalPos, out _), "posicao do portal gravada");
            // Y is zeroed on both points, so only horizontal distance counts; it must exceed 14 m
            // for the portal to lie outside the stone circle.
            float dist = Vector3.Distance(
                new Vector3(portalPos.x, 0, portalPos.z),
                new Vector3(Rota.Templo().x, 0, Rota.Templo().z));
            T.Ok(dist > 14f, $"portal fora do circulo de pedras ({dist:0} m do centro)");
            // The portal object can appear some time after its position is recorded, so this polls
            // for up to 20 s within 6 m of that position.
            yield return T.EsperaAte(() => Perto<TeleportWorld>(portalPos, 6f) != null, 20f,
                "portal do templo aparece");
            yield return OlhaPara(portalPos, 9f, "abertura-0-portal-selado");
            var tw = Perto<TeleportWorld>(portalPos, 6f);
            if (tw != null)
            {
                T.Igual(TipoObjeto.PortalTemplo, Marca.De(tw.GetComponent<ZNetView>()),
                    "portal marcado como do templo");
                // A sealed portal must not move the player: 2 s after Teleport, the player must
                // not be teleporting and must be within 3 m of the start.
                var pos0 = Eu.transform.position;
                tw.Teleport(Eu);
                yield return T.Espera(2);
                T.Ok(!Eu.IsTeleporting() && Vector3.Distance(pos0, Eu.transform.position) < 3f,
                    "portal selado durante a raid");
            }

            // ---- a raid: carnical primeiro, Arauto no ultimo terco -------
            if (Raid.Rodando() == null) T.Ok(false, "raid rodando");
            // Carnical must spawn within 14 m of the portal within 60 s, while no Arauto may exist
            // within 200 m yet.
            yield return T.EsperaAte(() => Contar("Helheim_Carnical", portalPos, 14f) > 0,
                60f, "carnical nasce em volta do portal");
            T.Igual(0, Contar("Helheim_Arauto", portalPos, 200f),
                "Arauto ainda nao veio (primeira onda)");
            yield return TelaTests.Print("abertura-1-raid");

            re = RandEventSystem.instance.GetCurrentRandomEvent();
            // Jumps the raid forward by setting elapsed time to 70% of Duracao, which is past two
            // thirds; with a 300 s duration, for example, m_time becomes 210 s. An Arauto must
            // then appear within 30 m.
            if (re != null) re.m_time = Raid.Duracao * 0.7f;
            yield return T.EsperaAte(() => Contar("Helheim_Arauto", portalPos, 30f) > 0,
                60f, "Arauto nasce no ultimo terco");
            yield return TelaTests.Print("abertura-2-arauto");

            // ---- raid acaba por tempo: portal abre, o resto sai ----------
            re = RandEventSystem.instance.GetCurrentRandomEvent();
            // Setting elapsed time to 3 s short of Duracao lets the event end by time on its own,
            // after which the portal must be open and the invasion flag cleared within 30 s.
            if (re != null) re.m_time = Raid.Duracao - 3f;
            yield return T.EsperaAte(() => Chaves.EstaAberto && !Chaves.EmInvasao,
                30f, "raid acaba por tempo e o portal abre");
            yield return T.Espera(2);
            // Adds up the living creatures of every definition within 150 m of the portal; the
            // raid's end must leave none.
            int sobraram = 0;
            foreach (var c in Criaturas.Criaturas.Defs)
                sobraram += Contar(c.Prefab, portalPos, 150f);
            T.Igual(0, sobraram, "corrompidos da raid recolhidos quando ela acaba");

            // Each camp object is found by its expected position, its type mark and a 12 m radius.
            yield return T.EsperaAte(
                () => Objetos.Acha(Objetos.PortalDoAcampamento(), TipoObjeto.PortalAcampamento, 12f) != null,
                10f, "portal do acampamento criado");
            T.Ok(Objetos.Acha(Objetos.Fogueira(), TipoObjeto.Fogueira, 12f) != null,
                "fogueira do acampamento criada");
            T.Ok(Objetos.Acha(Objetos.Bau(), TipoObjeto.Bau, 12f) != null,
                "bau do acampamento criado");

            // ---- o portal resiste: nem dano nem desmontar -----------------
            tw = Perto<TeleportWorld>(portalPos, 6f);
            var wnt = tw != null ? tw.GetComponent<WearNTear>() : null;
            if (wnt != null)
            {
                // Applies one million each of blunt, chop and pickaxe damage, then asks for
                // removal; 2 s later the portal's ZNetView must still be valid.
                var hit = new HitData();
                hit.m_damage.m_blunt = 1e6f;
                hit.m_damage.m_chop = 1e6f;
                hit.m_damage.m_pickaxe = 1e6f;
                wnt.Damage(hit);
                wnt.Remove(false);
                yield return T.Espera(2);
                T.Ok(tw != null && tw.GetComponent<ZNetView>().IsValid(),
                    "portal do templo resiste a dano e a desmontar");
            }
            yield return TelaTests.Print("abertura-3-portal-aceso");

            // ---- portal aceso leva ao acampamento ------------------------
            tw = Perto<TeleportWorld>(portalPos, 6f);
            if (tw != null)
            {
                // Unlike the sealed case, the teleport must start within 5 s and end within 90 s,
                // and the player must land within 15 m of the camp portal.
                tw.Teleport(Eu);
                yield return T.EsperaAte(() => Eu.IsTeleporting(), 5f,
                    "teleporte comeca no portal aceso");
                yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "chega ao acampamento");
                yield return T.Espera(4);
                float d = Vector3.Distance(Eu.transform.position, Objetos.PortalDoAcampamento());
                T.Ok(d < 15f, $"no acampamento ({d:0} m do portal de la)");
                var fp = Perto<Fireplace>(Objetos.Fogueira(), 4f);
                // The fireplace within 4 m of the expected camp spot must have infinite fuel.
                T.Ok(fp != null && fp.m_infiniteFuel, "fogueira eterna no acampamento");
                yield return T.Espera(5);
                yield return TelaTests.Print("abertura-4-acampamento");
                yield return OlhaPara(Objetos.PortalDoAcampamento(), 10f,
                    "abertura-5-portal-do-acampamento");

                // O portal de volta do acampamento leva de novo ao templo.
                var voltar = Perto<TeleportWorld>(Objetos.PortalDoAcampamento(), 6f);
                T.Ok(voltar != null, "portal de volta no acampamento");
                if (voltar != null)
                {
                    // The return trip must land the player within 15 m of the temple portal
                    // recorded earlier.
                    voltar.Teleport(Eu);
                    yield return T.EsperaAte(() => Eu.IsTeleporting(), 5f,
                        "teleporte de volta comeca");
                    yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "chega ao templo");
                    yield return T.Espera(2);
                    float d2 = Vector3.Distance(Eu.transform.position, portalPos);
                    T.Ok(d2 < 15f, $"de volta ao templo ({d2:0} m do portal)");
                }
            }

            // ---- desfaz tudo e devolve as pedras -------------------
            Desfaz();
            // Runs after Desfaz and writes back each stone's saved item, including empty ones.
            foreach (var kv in antes) kv.Key.Set(ZDOVars.s_item, kv.Value);
        }

        // Anota o estado do spawn do evento ativo em volta do jogador: o
        // SpawnSystem mais perto, os pontos base e um ponto de exemplo.
        private static void DiagnosticoDoSpawn()
        {
            // Only writes notes and asserts nothing; null counts are shown as "null" instead of
            // failing.
            var rem = RandEventSystem.instance;
            T.Nota("evento ativo para o jogador: " + (rem.m_activeEvent?.m_name ?? "-")
                + "; spawners do evento: " + (rem.GetCurrentSpawners()?.Count.ToString() ?? "null"));

            SpawnSystem proximo = null;
            float d0 = float.MaxValue;
            // A linear scan keeps the loaded SpawnSystem closest to the player; if there is none,
            // the rest is skipped.
            foreach (var sp in Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(sp.transform.position, Eu.transform.position);
                if (d < d0) { d0 = d; proximo = sp; }
            }
            if (proximo == null) { T.Nota("nenhum SpawnSystem carregado"); return; }

            var zona = new System.Collections.Generic.List<Player>();
            proximo.GetPlayersInZone(zona);
            T.Nota($"SpawnSystem a {d0:0} m, dono={proximo.m_nview.IsOwner()}, jogadores na zona={zona.Count}");

            var lista = rem.GetCurrentSpawners();
            if (lista == null) return;
            foreach (var sd in lista)
            {
                // For each spawner of the current event, asks the nearest SpawnSystem for a base
                // point, considering only the local player.
                bool achouBase = proximo.FindBaseSpawnPoint(sd,
                    new System.Collections.Generic.List<Player> { Eu }, out var bp, out _);
                T.Nota($"  {sd.m_prefab?.name}: ponto base " + (achouBase ? $"achado em {bp:F0}" : "NAO achado"));
            }

            var exemplo = lista[0];
            // Takes a point 15 m ahead of the player; GetGroundData snaps it to the ground through
            // ref, and the note then compares its biome with the first spawner's biome and reports
            // the blocking, base, slope, lava and spawn-point checks.
            var p = Eu.transform.position + Eu.transform.forward * 15f;
            ZoneSystem.instance.GetGroundData(ref p, out var normal,
                out var bioma, out var area, out var hm);
            T.Nota($"  ponto de exemplo {p:F0}: bioma={bioma} (pede {exemplo.m_biome}), area={area}, "
                + $"bloqueado={ZoneSystem.instance.IsBlocked(p)}, "
                + $"base={EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 0f) != null}, "
                + $"inclinacao={normal.y:0.00}, lava={ZoneSystem.instance.IsLava(p)}, "
                + $"ponto bom={proximo.IsSpawnPointGood(exemplo, ref p)}");

        }

        // Olha o alvo de frente a uma distância dada, no terreno, e tira a
        // foto.
        private static IEnumerator OlhaPara(Vector3 alvo, float distancia, string print)
        {
            // With no screen it returns before moving the player, so a headless run never
            // teleports them to a viewpoint.
            if (!TelaTests.TemTela) yield break;
            // The flattened direction from target to player sets the side to stand on; inside 1 m
            // horizontally it falls back to Vector3.back. Example: target at origin, player at
            // (10,5,0), distance 9 gives a spot at x 9, 0.2 above the ground.
            var frente = Eu.transform.position - alvo;
            frente.y = 0f;
            if (frente.sqrMagnitude < 1f) frente = Vector3.back;
            var onde = alvo + frente.normalized * distancia;
            onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 0.2f;
            Eu.transform.position = onde;
            // Turns to face the target, then waits 2 s so the view settles before the screenshot.
            Eu.SetLookDir((alvo - onde).normalized, 0f);
            yield return T.Espera(2);
            yield return TelaTests.Print(print);
        }

        private static void Acende(ZDO z)
        {
            // A missing prefab yields an empty name, and any name not in ItemDaPedra falls back to
            // the Eikthyr trophy.
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "";
            if (!ItemDaPedra.TryGetValue(prefab, out var item)) item = "TrophyEikthyr";
            // The stone stores the item's prefab name, so that is what is written here.
            z.Set(ZDOVars.s_item, item);
        }

        /// <summary>
        /// Holds eight entries, keyed by exact stone prefab name, that Acende uses to choose the
        /// item it writes.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ItemDaPedra = new()
        {
            { "BossStone_Eikthyr",     "TrophyEikthyr" },
            { "BossStone_TheElder",    "TrophyTheElder" },
            { "BossStone_Bonemass",    "TrophyBonemass" },
            { "BossStone_DragonQueen", "TrophyDragonQueen" },
            { "BossStone_Yagluth",     "TrophyGoblinKing" },
            { "BossStone_TheQueen",    "TrophySeekerQueen" },
            { "BossStone_Fader",       "TrophyFader" },
            { "StartPlatform",         "FrozenKingDrop" },
        };

        // Dois portais básicos do jogo (portal_wood), ligados pelo nome, um
        // perto do templo e outro perto do acampamento: o do templo não pode
        // levar ao Helheim.
        private static IEnumerator PortalComum()
        {
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            yield return Chega(Rota.Templo(), "templo");

            var basico = ZNetScene.instance.GetPrefab("portal_wood");
            // One plain portal goes 30 m off the temple centre on x and z, the other 15 m off the
            // camp portal on x.
            var perto = Object.Instantiate(basico,
                Rota.Templo() + new Vector3(30f, 0f, 30f), Quaternion.identity);
            var fora = Object.Instantiate(basico,
                Objetos.PortalDoAcampamento() + new Vector3(15f, 0f, 0f), Quaternion.identity);
            var z1 = perto.GetComponent<ZNetView>().GetZDO();
            var z2 = fora.GetComponent<ZNetView>().GetZDO();
            // The shared tag is what pairs the two portals, and it is also what
            // RemovePortaisDeTeste later matches to find them.
            z1.Set(ZDOVars.s_tag, "hhteste");
            z2.Set(ZDOVars.s_tag, "hhteste");
            // Marks portals dirty so ZDOMan re-runs pairing; the test then waits up to 20 s for a
            // portal connection to appear.
            ZDOMan.instance.SetDirtyPortals();

            yield return T.EsperaAte(
                () => z1.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None,
                20f, "portais comuns ligados pelo nome");
            var antes = Eu.transform.position;
            // Although the portals are linked, the one at the temple must leave the player within
            // 3 m of where they stood.
            perto.GetComponent<TeleportWorld>().Teleport(Eu);
            yield return T.Espera(2);
            T.Ok(!Eu.IsTeleporting() && Vector3.Distance(antes, Eu.transform.position) < 3f,
                "portal comum do templo nao leva ao Helheim");
            RemovePortaisDeTeste();
        }

        // Remove os portais de teste em volta do acampamento e do templo e
        // devolve quantos removeu.
        internal static int RemovePortaisDeTeste()
        {
            int n = 0;
            // Searches around the camp portal, and around the temple centre only when
            // Templo.Centro finds one.
            var centros = new System.Collections.Generic.List<Vector3> {
                Objetos.PortalDoAcampamento() };
            if (Templo.Centro(out var c)) centros.Add(c);
            foreach (var centro in centros)
            {
                var nos = new System.Collections.Generic.List<ZDO>();
                // Collects the ZDOs in the sectors around each centre's zone; only those that are
                // valid and tagged for the test are destroyed.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centro),
                    new SimulationDistance(2, 0), nos, null);
                foreach (var z in nos)
                {
                    if (z == null || !z.IsValid() || z.GetString(ZDOVars.s_tag) != "hhteste") continue;
                    // Se quem está rodando é dono do ZDO, a instância no mundo
                    // continua viva e recria o ZDO no próximo sync: destruir o
                    // ZDO sem destruir a instância só esconde o portal por um
                    // instante. Destrói a instância; ela leva o ZDO junto.
                    var nv = ZNetScene.instance.FindInstance(z);
                    if (nv != null)
                    {
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(nv.gameObject);
                    }
                    else
                    {
                        // With no live instance, ownership passes to this session before
                        // DestroyZDO is called.
                        z.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(z);
                    }
                    // Counts each tagged ZDO handled, whichever branch removed it.
                    n++;
                }
            }
            return n;
        }
    }
}
