using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Abertura;

/// 8 pedras do templo: as 7 bosspedras (7 chefes) + o StartPlatform.
/// Todas acesas começam a invasão que abre o Helheim.
internal static class Templo
{
    /// As 7 bosspedras do mundo base (Eikthyr, Elder, Bonemass, Moder, Yagluth,
    /// Queen, Fader) + a StartPlatform.
    internal static readonly string[] Pedras =
    {
        "BossStone_Eikthyr",
        "BossStone_TheElder",
        "BossStone_Bonemass",
        "BossStone_DragonQueen",
        "BossStone_Yagluth",
        "BossStone_TheQueen",
        "BossStone_Fader",
        "StartPlatform",
    };

    /// <summary>
    /// Built lazily from Pedras on first use and never rebuilt afterwards.
    /// </summary>
    private static HashSet<int> _hashes;

    private static HashSet<int> Hashes()
    {
        if (_hashes == null)
        {
            _hashes = new HashSet<int>();
            foreach (var p in Pedras) _hashes.Add(p.GetStableHashCode());
        }
        return _hashes;
    }

    // ---- campo: pedras encontradas perto do templo ---------------------------

    /// Centro do templo: o StartLocation mais perto de (0,0); sem ele, o ícone
    /// do local.
    internal static bool Centro(out Vector3 pos)
    {
        pos = Vector3.zero;
        var zs = ZoneSystem.instance;
        if (zs == null || Game.instance == null) return false;
        // The closest instance to the world origin is taken as the temple.
        if (zs.FindClosestLocation(Game.instance.m_StartLocation, Vector3.zero, out var loc))
        {
            pos = loc.m_position;
            return true;
        }
        return zs.GetLocationIcon(Game.instance.m_StartLocation, out pos);
    }

    internal static List<ZDO> ZdosDasPedras()
    {
        var achados = new List<ZDO>();
        // Returns an empty list if the temple cannot be found.
        if (!Centro(out var centro) || ZDOMan.instance == null) return achados;

        var lista = new List<ZDO>();
        // Only the center zone and one ring around it are searched, and only stones within 30 m
        // count.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centro),
            new SimulationDistance(1, 0, true), lista, null);

        var hashes = Hashes();
        foreach (var zdo in lista)
        {
            if (zdo == null || !hashes.Contains(zdo.GetPrefab())) continue;
            if (Vector3.Distance(zdo.GetPosition(), centro) >= 30f) continue;
            achados.Add(zdo);
        }
        return achados;
    }

    internal static int PedrasAcesas(out int encontradas)
    {
        var zdos = ZdosDasPedras();
        encontradas = zdos.Count;
        int acesas = 0;
        foreach (var zdo in zdos)
            if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_item, ""))) acesas++;
        return acesas;
    }

    // ---- o templo decide o que está vivo -------------------------------------

    static float _timer;

    internal static void Tique(float dt)
    {
        // Only the server runs the temple logic.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (!Mundo.Estado.Ativo || ZoneSystem.instance == null) return;

        // The raid runs on every frame, outside the 2 s gate below, because Raid.Tique keeps its
        // own 3 s timer.
        if (Chaves.EmInvasao)
            Raid.Tique(dt);

        _timer += dt;
        if (_timer < 2f) return;
        _timer = 0f;

        // Once open, the world only makes sure the objects exist; no raid can start again.
        if (Chaves.EstaAberto)
        {
            Objetos.GaranteTudo();
            return;
        }

        if (Chaves.EmInvasao)
        {
            /// Garante o portal do templo enquanto a raid corre.
            Objetos.GarantePortalDoTemplo();
            AcompanhaRaid();
            return;
        }

        // Needs all 8 lit, and only lit stones found within 30 m count, so a missing stone blocks
        // the invasion.
        if (PedrasAcesas(out _) >= Pedras.Length)
            ComecaInvasao();
    }

    internal static void ComecaInvasao()
    {
        if (!Centro(out var centro)) { Plugin.Log.LogWarning("[Abertura] templo nao encontrado."); return; }

        // The flag is set before the event starts, so later ticks go to the raid branch rather
        // than starting it twice.
        Chaves.Liga(Chaves.Invasao);
        Objetos.EscolhePosicaoDoPortal(centro);
        Objetos.GarantePortalDoTemplo();

        // Cleared so a stale time from an earlier run cannot count as a win.
        _ultimoTempoDaRaid = -1f;
        Raid.Comeca(centro);

        MessageHud.instance?.MessageAll(MessageHud.MessageType.Center,
            "As oito pedras despertam. Algo atravessa a borda do mundo...");
        Plugin.Log.LogInfo("[Abertura] 8 pedras acesas: invasao comecou.");
    }

    /// Se a raid cumpriu a duração o portal se abre.
    private static void AcompanhaRaid()
    {
        var ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;

        if (ev != null && ev.m_name == Raid.Nome)
        {
            // Last seen time is kept because it is lost when the event ends.
            _ultimoTempoDaRaid = ev.m_time;
            return;
        }

        /// Duração acabou e o evento já se foi: conta como raid vencida.
        if (_ultimoTempoDaRaid >= Raid.Duracao - 10f)
        {
            Abre();
            return;
        }

        /// O RandEventSystem não sobrevive a reinício do servidor: evento sumiu
        /// sem ter cumprido duração -> recomeça.
        if (ev == null && Centro(out var ponto))
        {
            Plugin.Log.LogInfo("[Abertura] a raid de invasao nao esta rodando (servidor reiniciado?): recomeca.");
            Raid.Comeca(ponto);
        }
    }

    internal static void Abre()
    {
        Chaves.Liga(Chaves.Aberto);
        Chaves.Desliga(Chaves.Invasao);
        // Reset so a later check cannot open the portal a second time.
        _ultimoTempoDaRaid = -1f;
        if (Chaves.PortalDoTemplo(out var portal, out _))
        {
            // Leftovers are cleared before rewards go out.
            Raid.Recolhe(portal);
            Raid.Premia(portal);
        }
        Objetos.GaranteTudo();

        MessageHud.instance?.MessageAll(MessageHud.MessageType.Center,
            "O portal de Helheim se abriu.");
        Plugin.Log.LogInfo("[Abertura] invasao terminou: portal de Helheim aberto.");
    }

    static float _ultimoTempoDaRaid = -1f;
}

[HarmonyPatch(typeof(ZNet), "Update")]
internal static class ZNet_Update_HelheimPatch
{
    private static void Postfix()
    {
        // Runs every frame on the server; the time step is passed down to the timers.
        Templo.Tique(Time.deltaTime);
    }
}
