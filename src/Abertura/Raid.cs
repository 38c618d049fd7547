using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Abertura;

/// Invasão de portal: evento próprio que traz os corrompidos em ondas em volta
/// do portal do templo.
internal static class Raid
{
    internal const string Nome = "helheim_invasao";
    private const string RpcNasce = "Helheim_RaidNasce";
    private const string RpcPremio = "Helheim_RaidPremio";

    private sealed class Onda
    {
        public string Prefab;
        /// Fração do evento (0..1) em que a onda começa a entrar.
        public float Inicio;
        /// Vivos-alvo. Escala com (1 + 0,5 x outros jogadores).
        public int Teto;
        /// Quantos nascem por vez.
        public int Grupo;
        public int NivelMax;
        /// true: entra no máximo UMA vez no evento e não repõe (Árauto).
        public bool UmaVez;
    }

    /// Três momentos por fração do tempo total do evento.
    private static readonly Onda[] Ondas = {
        new Onda { Prefab = "Helheim_Carnical", Inicio = 0f,    Teto = 4, Grupo = 2, NivelMax = 2 },
        new Onda { Prefab = "Helheim_Arqueiro", Inicio = 0.33f, Teto = 2, Grupo = 1, NivelMax = 2 },
        new Onda { Prefab = "Helheim_Guardiao", Inicio = 0.33f, Teto = 1, Grupo = 1, NivelMax = 1 },
        new Onda { Prefab = "Helheim_Arauto",   Inicio = 0.66f, Teto = 1, Grupo = 1, NivelMax = 1, UmaVez = true },
    };

    /// <summary>
    /// Event length in seconds, never under one minute even if the configured minutes are zero or
    /// negative; e.g. 15 minutes gives 900 s.
    /// </summary>
    internal static float Duracao => Mathf.Max(60f, Cfg.RaidMinutos.Value * 60f);

    // ---- evento -------------------------------------------------------------

    internal static RandomEvent Evento()
    {
        var sys = RandEventSystem.instance;
        if (sys == null) return null;
        foreach (var ev in sys.m_events)
            if (ev != null && ev.m_name == Nome) return ev;
        return null;
    }

    /// O evento só conta se ELE é o que está rodando agora.
    internal static RandomEvent Rodando()
    {
        var cur = RandEventSystem.instance != null
            ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        return cur != null && cur.m_name == Nome ? cur : null;
    }

    /// Chamado no Start do RandEventSystem: cria o evento clonando um "army_" do
    /// jogo e corrigindo o que importa.
    internal static void Cria(RandEventSystem sys)
    {
        // Runs on every RandEventSystem.Start, so the existing-event check keeps the list from
        // getting a second entry with the same name.
        if (sys == null || Evento() != null) return;

        RandomEvent modelo = null;
        foreach (var candidato in sys.m_events)
            if (candidato != null && candidato.m_name.StartsWith("army_")) { modelo = candidato; break; }

        // Cloning an "army_" event keeps whatever fields are not overwritten below; without one, a
        // blank RandomEvent is used instead.
        var ev = modelo != null ? modelo.Clone() : new RandomEvent();
        ev.m_name = Nome;
        ev.m_enabled = true;
        /// m_random = false: nunca sorteado, quem dispara é o templo.
        ev.m_random = false;
        ev.m_duration = Duracao;
        ev.m_nearBaseOnly = false;
        ev.m_forceEnvironment = CysaNia.Mundo.Ambiente.NomeDoAmbiente(9);
        ev.m_endMessage = "A invasão recuou.";
        ev.m_startMessage = "Os corrompidos atravessam o portal!";
        ev.m_pauseIfNoPlayerInArea = true;
        ev.m_eventRange = 70f;
        // All bits set, so the event is allowed in every biome.
        ev.m_biome = (Heightmap.Biome)(-1);
        ev.m_requiredGlobalKeys = new List<string>();
        ev.m_notRequiredGlobalKeys = new List<string>();
        /// Contador de spawn vanilla desligado: os monstros saem das nossas ondas.
        ev.m_spawnerDelay = 0f;
        ev.m_spawn = new List<SpawnSystem.SpawnData>();

        sys.m_events.Add(ev);
        Plugin.Log.LogInfo($"[Raid] evento '{Nome}' criado ({Duracao / 60f:0} min).");
    }

    // ---- run ----------------------------------------------------------------

    /// Centro = o local de início do mundo.
    internal static void Comeca(Vector3 centro)
    {
        var ev = Evento();
        if (ev == null) { Plugin.Log.LogWarning("[Raid] evento nao existe."); return; }
        // Duration is read again from config each run, so a changed setting applies without
        // recreating the event.
        ev.m_duration = Duracao;
        // Resets the one-time wave so a restarted raid can bring the herald again.
        _arautoVeio = false;
        RandEventSystem.instance.SetRandomEventByName(Nome, centro);
    }

    static float _timer;
    private static bool _arautoVeio;

    internal static void Tique(float dt)
    {
        _timer += dt;
        // Waves are checked at most every 3 s, no matter how often this is called.
        if (_timer < 3f) return;
        _timer = 0f;

        var ev = Rodando();
        if (ev == null) return;
        // Without the temple portal there is no spawn point, so the tick does nothing.
        if (!Chaves.PortalDoTemplo(out var portal, out _)) return;

        // pega o jogador mais perto (referência das ondas). Com mais de um
        // jogador o grupo dentro do raio aumenta o teto das ondas.
        long quem = 0;
        float melhor = float.MaxValue;
        int jogadores = 0;
        foreach (var jogador in Jogadores())
        {
            long id = jogador.id;
            float d = Vector3.Distance(jogador.posicao, portal);
            // Only players inside the event range count, both for picking the target client and
            // for scaling.
            if (d > ev.m_eventRange) continue;
            jogadores++;
            if (d < melhor) { melhor = d; quem = id; }
        }
        // With nobody in range nothing spawns, which matches the event pausing with no player in
        // the area.
        if (jogadores == 0) return;

        // Progress fraction; the max keeps a zero duration from dividing by zero. E.g. 300 s of
        // 900 s gives 0.33, which lets the second-tier waves in.
        float p = ev.m_time / Mathf.Max(1f, ev.m_duration);
        // Each extra player adds half the base cap; 3 players give 2.0, so the first wave cap
        // becomes 8.
        float escala = 1f + 0.5f * (jogadores - 1);
        /// RPC roteado: os monstros nascem no cliente do jogador mais perto.
        foreach (var onda in Ondas)
        {
            if (p < onda.Inicio) continue;
            if (onda.UmaVez && _arautoVeio) continue;
            // The one-time wave always has cap 1, whatever the player count.
            int teto = onda.UmaVez ? 1 : Mathf.CeilToInt(onda.Teto * escala);
            // Live count uses a 90 m radius, wider than the 70 m event range, so monsters that
            // wandered off still count toward the cap.
            int vivos = Vivos(onda.Prefab, portal, 90f);
            // At most one group per tick, and never more than the cap still allows.
            int falta = Mathf.Min(teto - vivos, onda.Grupo);
            if (falta <= 0) continue;

            ZRoutedRpc.instance.InvokeRoutedRPC(quem, RpcNasce, onda.Prefab, falta, portal, onda.NivelMax);
            Plugin.Log.LogInfo($"[Raid] {p:P0} da raid ({ev.m_time:0}/{ev.m_duration:0} s): " +
                $"{falta}x {onda.Prefab} (vivos {vivos}, teto {teto}, {jogadores} jogador(es)).");
            // Set once the RPC is sent, not when the monster actually exists, so if the spawn
            // fails on the client the herald is not sent again.
            if (onda.UmaVez) _arautoVeio = true;
        }
    }

    /// Sem drops ao sumir: os corrompidos que sobraram perto do portal são apagados.
    internal static int Recolhe(Vector3 perto, float raio = 150f)
    {
        // Returns 0 and removes nothing if the network scene is not up.
        if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
        var chaves = new HashSet<int>();
        foreach (var onda in Ondas) chaves.Add(onda.Prefab.GetStableHashCode());

        var lista = new List<ZDO>();
        // Searches the portal's zone plus three rings around it, wider than the count in Vivos, so
        // it reaches the default 150 m radius from anywhere in the zone (at least 192 m out).
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(perto),
            new SimulationDistance(3, 0, true), lista, null);

        int recolhidos = 0;
        foreach (var zdo in lista)
        {
            if (zdo == null || !chaves.Contains(zdo.GetPrefab())) continue;
            if (Vector3.Distance(zdo.GetPosition(), perto) > raio) continue;

            var nview = ZNetScene.instance.FindInstance(zdo);
            if (nview != null)
            {
                // Ownership is taken first so the local destroy applies to an object another
                // client may own.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(nview.gameObject);
            }
            else
            {
                // With no loaded instance, the ZDO is taken over by this session and destroyed
                // directly.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            recolhidos++;
        }
        if (recolhidos > 0)
            Plugin.Log.LogInfo($"[Raid] {recolhidos} corrompido(s) recolhido(s) com o fim da raid.");
        return recolhidos;
    }

    /// O jogador local, se houver, e todos os peers conectados e prontos.
    internal static IEnumerable<(long id, Vector3 posicao)> Jogadores()
    {
        if (Player.m_localPlayer != null)
            yield return (ZDOMan.GetSessionID(), Player.m_localPlayer.transform.position);

        // Peers that are not ready are skipped; their reference position is used as their
        // location.
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer != null && peer.IsReady())
                yield return (peer.m_uid, peer.m_refPos);
    }

    private static int Vivos(string prefab, Vector3 perto, float raio)
    {
        var lista = new List<ZDO>();
        // One ring of zones around the portal; monsters beyond it are not counted even if within
        // the radius.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(perto),
            new SimulationDistance(1, 0, true), lista, null);
        int chave = prefab.GetStableHashCode(), n = 0;
        foreach (var z in lista)
            if (z != null && z.GetPrefab() == chave && Vector3.Distance(z.GetPosition(), perto) < raio)
                n++;
        return n;
    }

    /// Roda no cliente escolhido: nasce os monstros em volta do portal.
    private static void AoPedirNascimento(long remetente, string prefab, int quantos, Vector3 portal, int nivelMax)
    {
        // Ignores requests not sent by the server, so clients cannot spawn waves.
        if (!VemDoServidor(remetente)) return;
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (go == null) return;

        for (int i = 0; i < quantos; i++)
        {
            /// 3-7 m do portal.
            var desvio = Random.insideUnitCircle.normalized * Random.Range(3f, 7f);
            var local = portal + new Vector3(desvio.x, 0f, desvio.y);
            // The monster is placed half a metre above the ground so it does not spawn inside the
            // terrain.
            local.y = ZoneSystem.instance.GetGroundHeight(local) + 0.5f;

            var monstro = Object.Instantiate(go, local, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var ai = monstro.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetEventCreature(true);
                ai.SetHuntPlayer(true);
            }

            int nivel = 1;
            while (nivel < nivelMax && Random.value < 0.30f) nivel++;
            if (nivel > 1) monstro.GetComponent<Character>()?.SetLevel(nivel);
        }
    }

    /// Só o servidor decide as ondas e o prêmio.
    private static bool VemDoServidor(long remetente)
    {
        return ZRoutedRpc.instance != null && remetente == ZRoutedRpc.instance.GetServerPeerID();
    }

    internal static void Registra()
    {
        ZRoutedRpc.instance?.Register<string, int, Vector3, int>(RpcNasce, AoPedirNascimento);
        ZRoutedRpc.instance?.Register(RpcPremio, AoReceberPremio);
    }

    /// Prêmio da raid VENCIDA: vai para quem está a menos de 80 m do portal.
    internal static int Premia(Vector3 portal)
    {
        int premiados = 0;
        foreach (var jogador in Jogadores())
        {
            long id = jogador.id;
            if (Vector3.Distance(jogador.posicao, portal) >= 80f) continue;
            ZRoutedRpc.instance.InvokeRoutedRPC(id, RpcPremio);
            premiados++;
        }
        return premiados;
    }

    /// Roda no cliente premiado: o que não couber no inventário cai no chão.
    private static void AoReceberPremio(long remetente)
    {
        if (!VemDoServidor(remetente)) return;
        var jogador = Player.m_localPlayer;
        if (jogador == null) return;
        var inv = jogador.GetInventory();
        // Items that fail to be added are dropped whole at the player; items whose prefab is
        // missing are skipped.
        foreach (var (item, qtd) in new[] { ("Helheim_HidromelPurificacao", 3), ("Helheim_OssoCorrompido", 10), ("Helheim_EssenciaSombria", 2) })
        {
            var prefab = ZNetScene.instance.GetPrefab(item);
            if (prefab == null) continue;
            // Dropped items fall one metre above the player.
            if (inv.AddItem(item, qtd, 1, 0, 0L, "", false, false) == null)
                ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, qtd,
                    jogador.transform.position + Vector3.up, Quaternion.identity);
        }
        // The message text is fixed, so it stays the same even if an item was skipped.
        jogador.Message(MessageHud.MessageType.Center, "Premio da invasao: 3 Hidromeis de Purificacao, 10 Ossos Corrompidos e 2 Essencias Sombrias.");
    }
}

/// Cria o evento quando o RandEventSystem sobe.
[HarmonyPatch(typeof(RandEventSystem), "Start")]
internal static class RandEventSystem_Start_HelheimPatch
{
    /// <summary>
    /// Runs after the vanilla Start, once the base event list exists to clone from.
    /// </summary>
    private static void Postfix(RandEventSystem __instance)
    {
        Raid.Cria(__instance);
    }
}

/// Registra os RPCs da raid no Game.Start: nascer os monstros no cliente do
/// jogador e entregar o prêmio no inventário dele.
[HarmonyPatch(typeof(Game), "Start")]
internal static class Game_Start_HelheimRaidPatch
{
    /// <summary>
    /// Registered on each Game.Start so both server and clients can answer the raid RPCs.
    /// </summary>
    private static void Postfix()
    {
        Raid.Registra();
    }
}
