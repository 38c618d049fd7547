/*
 * Runs a boss fight from start to finish. The static class holds the prefab names and tuning
 * values, and places points in the Ninho from Anel. Harmony postfixes add its guardian power to
 * ObjectDB, add its cloned prefabs to ZNetScene and register its RPC once a game starts. LutaDaMae
 * sits on the boss, and only the owning peer runs it. It keeps the phase in the ZDO, lays eggs
 * when phase 2 begins and drops sap pools on a timer in phase 3. Each pool is sent as a routed
 * RPC, and every client that gets it decides whether its own player was hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Corrupcao;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia.Chefes;

/// <summary>
/// A Mãe da Ninhada — chefe de Helheim, no centro do Ninho: Ovo Primordial,
/// fase de postura e seiva da ninhada.
/// </summary>
internal static class MaeDaNinhada
{
    /// <summary>
    /// Derrotada checks ChaveDerrotada through Chaves.Tem, and the other prefab names here are also
    /// the lookup keys for ZNetScene.GetPrefab.
    /// </summary>
    internal const string Prefab = "Helheim_MaeDaNinhada";
    internal const string PrefabOvoPrimordial = "Helheim_OvoPrimordial";
    internal const string PrefabOvo = "Helheim_OvoDaNinhada";
    internal const string PrefabCostela = "Helheim_CostelaDoNinho";
    internal const string PrefabPedra = "Helheim_PedraDaMae";
    internal const string PrefabSaco = "CreepProp_egg_hanging02";
    internal const string ChaveDerrotada = "helheim_mae_derrotada";
    internal const string NomePoder = "GP_Helheim_InstintoDaNinhada";

    /// <summary>
    /// OvoPrimordial reads this value both for its hover text and for the number of items it
    /// removes.
    /// </summary>
    internal const int GeleiasParaChamar = 3;
    internal const int OvosNaPostura = 4;
    internal const float VidaDoOvo = 3000f;
    internal const float CorrupcaoDaSeiva = 12f;
    internal const float RaioDaSeiva = 3.5f;
    internal const float AvisoDaSeiva = 2f;
    internal const float IntervaloDaSeiva = 9f;
    internal const float AlcanceDaSeiva = 50f;
    /// <summary>
    /// Damage is a fraction of the victim's own maximum health, so a player with 200 max health
    /// loses 40 to each pool that hits.
    /// </summary>
    internal const float GolpeDaSeiva = 0.2f;            // 20% da vida máxima

    /// <summary>
    /// These cached clones are null-checked in RegistraPrefabs, so a later ZNetScene.Awake reuses
    /// them and does not clone again.
    /// </summary>
    private static GameObject _primordial;
    private static GameObject _ovo;
    private static GameObject _costela;
    private static GameObject _pedra;
    /// <summary>
    /// This is created once and added to every ObjectDB that RegistraPoder receives.
    /// </summary>
    private static SE_Stats _poder;

    internal static readonly Color Violeta = new(0.60f, 0.40f, 0.85f);

    internal static void EscalaDoFenvelor(Character c)
    {
        ReiSemOlhos.EscalaDoFenvelor(c);
    }

    // --- O ninho: um anel à volta de um centro no meio dele ----------------------------

    /// <summary>Direção do Ninho: para o lado oposto ao centro do Ninho no Anel.</summary>
    internal static Quaternion GiroDoNinho()
    {
        // The x and y of CentroDoNinho are used as world x and z, and both are negated, so the
        // rotation faces directly away from the centre.
        var ca = Anel.CentroDoNinho();
        return Quaternion.LookRotation(new Vector3(-ca.x, 0f, -ca.y).normalized);
    }

    /// <summary>Ponto dentro do Ninho, coordenadas locais.</summary>
    internal static Vector3 NoNinho(float x, float z)
    {
        // Local x runs sideways and local z runs forward along GiroDoNinho, offset from
        // Anel.Ninho(). For example, NoNinho(0, 14) is 14 units ahead of the Ninho point.
        return Anel.Ninho() + GiroDoNinho() * new Vector3(x, 0f, z);
    }

    internal static Vector3 OndeNasce() => NoNinho(0f, 14f) + Vector3.up;
    internal static Vector3 Saco(int i)
    {
        // For i = 0 to 3, the angles are 45, 135, 225 and 315 degrees, which puts the points on
        // the diagonals of a circle with a radius of 6.
        var a = (45 + i * 90) * Mathf.Deg2Rad;
        return NoNinho(Mathf.Sin(a) * 6f, Mathf.Cos(a) * 6f);
    }
    /// <summary>
    /// An i of 0 gives the left rib at -25, any other value gives the right rib at +25, and both
    /// ribs sit 4 units back.
    /// </summary>
    internal static Vector3 Costela(int i) => NoNinho(i == 0 ? -25f : 25f, -4f);

    /// <summary>Os ovos nascem num losango fixo em volta da Mãe dentro do Ninho — 4 ovos a 90°.</summary>
    internal static Vector3 OndePoeOvo(int i)
    {
        // For i = 1, sin is 1 and cos is 0, so the point is 16 units to the side; i = 0 puts it 16
        // units ahead.
        var a = i * 90f * Mathf.Deg2Rad;            // 0, 90, 180, 270
        return NoNinho(Mathf.Sin(a) * 16f, Mathf.Cos(a) * 16f);
    }

    internal static Vector3 PortalDoPosto() => NoNinho(0f, 26f);

    /// <summary>Mesmo portal, no Acampamento.</summary>
    internal static Vector3 PortalDoPostoNoAcampamento() =>
        Anel.Acampamento() + Objetos.GiroDoAcampamento() * new Vector3(-12f, 0f, -6f);

    /// <summary>A Pedra da Mãe, no Acampamento.</summary>
    internal static Vector3 PedraDaMae() =>
        Anel.Acampamento() + Objetos.GiroDoAcampamento() * new Vector3(11f, 0f, -13f);

    internal static bool Derrotada => Chaves.Tem(ChaveDerrotada);
    internal static SE_Stats Poder => _poder;

    // --- Registro ---------------------------------------------------------------------

    internal static void RegistraPoder(ObjectDB db)
    {
        if (db == null) return;
        // The settings are written only on the first call, and later calls reuse the same
        // instance.
        if (_poder == null)
        {
            _poder = ScriptableObject.CreateInstance<SE_Stats>();
            _poder.name = NomePoder;
            _poder.m_name = "Instinto da Ninhada";
            _poder.m_tooltip = "Você corre como a ninhada: +15% de velocidade e -30% de stamina para correr e pular.";
            _poder.m_ttl = 300f;
            // The power lasts 300 s, which is 5 min.
            _poder.m_cooldown = 1200f;   // 20 min
            _poder.m_speedModifier = 0.15f;
            _poder.m_runStaminaDrainModifier = -0.30f;
            _poder.m_jumpStaminaUseModifier = -0.30f;
        }
        // O ícone do troféu da Seeker Queen.
        if (_poder.m_icon == null)
        {
            // If any link in the chain is missing, the icon stays null, and the next call tries
            // again.
            var icone = db.GetItemPrefab("TrophySeekerQueen")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            if (icone != null) _poder.m_icon = icone;
        }
        // The Contains check keeps the power from being added twice when both Awake and
        // CopyOtherDB call this on the same database.
        if (!db.m_StatusEffects.Contains(_poder)) db.m_StatusEffects.Add(_poder);
    }

    /// <summary>
    /// This clones a prefab under Criaturas.Raiz and removes every MonoBehaviour whose type name is
    /// in sem, including those on inactive children. DestroyImmediate removes them at once, so
    /// later GetComponent and AddComponent calls only see what is left.
    /// </summary>
    private static GameObject Copia(GameObject fonte, string nome, params string[] sem)
    {
        var go = UnityEngine.Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
        go.name = nome;
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null && Array.IndexOf(sem, mb.GetType().Name) >= 0)
                UnityEngine.Object.DestroyImmediate(mb);
        return go;
    }

    /// <summary>
    /// Every light is recoloured, and its range is raised to at least alcance but never lowered.
    /// </summary>
    private static void Tinge(GameObject go, Color cor, float alcance)
    {
        foreach (var l in go.GetComponentsInChildren<Light>(true))
        {
            l.color = cor;
            l.range = Mathf.Max(l.range, alcance);
        }
    }

    internal static void RegistraPrefabs(ZNetScene cena)
    {
        // Both eggs are built from SeekerEgg, so if that prefab is missing, neither egg is
        // created.
        var ovoFonte = cena.GetPrefab("SeekerEgg");

        // O Ovo Primordial — corrompido, grande, aberto como a oferta da ninhada.
        if (_primordial == null && ovoFonte != null)
        {
            _primordial = Copia(ovoFonte, PrefabOvoPrimordial, new[] { "EggHatch", "Destructible", "DropOnDestroyed" });
            // The egg is scaled to five times the source size. Its Destructible was stripped, and
            // its only interaction is the added OvoPrimordial.
            _primordial.transform.localScale = ovoFonte.transform.localScale * 5.0f;
            Criaturas.Criaturas.Corrompe(_primordial, Violeta, 0.9f, 0.8f, soOndeTemMapa: false);
            Tinge(_primordial, Violeta, 12f);
            _primordial.AddComponent<OvoPrimordial>();
        }

        // Ovo da postura — destrutível, e choca a ninhada enquanto a Mãe vive.
        if (_ovo == null && ovoFonte != null)
        {
            // Destructible is kept here, unlike in the primordial egg, so the egg can be broken.
            _ovo = Copia(ovoFonte, PrefabOvo, new[] { "EggHatch", "DropOnDestroyed" });
            _ovo.transform.localScale = ovoFonte.transform.localScale * 2.2f;
            // The health and tool tier are set only if the clone has a Destructible.
            if (_ovo.GetComponent<Destructible>() is { } d)
            {
                d.m_health = VidaDoOvo;
                d.m_minToolTier = 0;
                d.m_damages = default;                      // sem resistências
            }
            Criaturas.Criaturas.Corrompe(_ovo, Violeta, 1.2f, 0.7f, soOndeTemMapa: false);
            Tinge(_ovo, Violeta, 6f);
            _ovo.AddComponent<OvoDaNinhada>();
        }

        // A costela — puro ornamento, tingida de roxo.
        if (_costela == null && cena.GetPrefab("giant_ribs") is { } costelaFonte)
        {
            _costela = Copia(costelaFonte, PrefabCostela, new[] { "Destructible", "HoverText" });
            Criaturas.Criaturas.Corrompe(_costela, Violeta, 0f, 0.55f, soOndeTemMapa: true);
        }

        // A Pedra, com o troféu da Mãe no espeto, como a do Eikthyr.
        var trofMae = Itens.Materiais.Prefab("Helheim_TrofeuMae");
        // The stone is built only when both the trophy prefab and BossStone_Eikthyr exist.
        if (_pedra == null && trofMae != null && cena.GetPrefab("BossStone_Eikthyr") is { } pedra)
        {
            _pedra = UnityEngine.Object.Instantiate(pedra, Criaturas.Criaturas.Raiz);
            _pedra.name = PrefabPedra;
            if (_pedra.GetComponent<BossStone>() is { } b)
            {
                b.m_setsWorldKey = "";
                b.m_completedMessage = "A Pedra da Mãe desperta.";
            }
            if (_pedra.GetComponentInChildren<ItemStand>(true) is { } espeto)
            {
                espeto.m_supportedItems = new() { trofMae.GetComponent<ItemDrop>() };
                // This takes whatever _poder holds at this moment, so the stand gets the power
                // only if RegistraPoder has already run.
                espeto.m_guardianPower = _poder;
                espeto.m_name = "Pedra da Mãe";
            }
            Criaturas.Criaturas.Corrompe(_pedra, Violeta, 0f, 0.7f, soOndeTemMapa: true);
        }

        // Each clone that is not null goes into m_prefabs and into m_namedPrefabs under the stable
        // hash of its name. That is how GetPrefab(PrefabOvo) in LutaDaMae finds it. Repeated calls
        // overwrite the same key.
        foreach (var go in new[] { _primordial, _ovo, _costela, _pedra })
        {
            if (go == null) continue;
            if (!cena.m_prefabs.Contains(go)) cena.m_prefabs.Add(go);
            cena.m_namedPrefabs[go.name.GetStableHashCode()] = go;
        }
    }

    // --- Seiva da ninhada (fase 3) --------------------------------------------------------

    private const string RpcSeiva = "Helheim_SeivaDaMae";

    internal static void RegistraRpc()
    {
        // This is called from the Game.Start postfix, and the null-conditional skips the call when
        // no RPC instance exists.
        ZRoutedRpc.instance?.Register<Vector3>(RpcSeiva, AoSeiva);
    }

    internal static void Seiva(Vector3 onde)
    {
        // A target of 0 sends the RPC to every peer, so each client runs AoSeiva for its own
        // player.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcSeiva, onde);
    }

    /// <summary>Quem está perto do ponto leva o golpe e a Corrupção, no cliente certo.</summary>
    private static void AoSeiva(long remetente, Vector3 onde)
    {
        var eu = Player.m_localPlayer;
        // Each client checks only its local player, so one RPC can hurt several players on
        // different machines.
        if (eu == null || eu.IsDead()) return;
        var d = eu.transform.position - onde;
        // The hit zone is a cylinder. A player 3 units away on the ground and 2 units higher is
        // hit, while one 4 units away is not.
        if (Mathf.Abs(d.y) > 4f || new Vector2(d.x, d.z).magnitude > RaioDaSeiva) return;
        var golpe = new HitData();
        golpe.m_damage.m_damage = eu.GetMaxHealth() * GolpeDaSeiva;
        golpe.m_point = eu.GetCenterPoint();
        golpe.m_hitType = HitData.HitType.EnemyHit;
        eu.Damage(golpe);
        Corrupcao.Corrupcao.Soma(eu, CorrupcaoDaSeiva);
        eu.Message(MessageHud.MessageType.Center, "A seiva da Mãe te corrompe! Saia das poças.", 0, null);
    }
}

/// <summary>
/// This component sits on the boss and changes phase based on its share of health.
/// </summary>
internal sealed class LutaDaMae : MonoBehaviour
{
    private Character _c;
    private float _t;
    private float _seiva;
    /// <summary>
    /// The phase is stored in the ZDO and defaults to 1, so it survives a change of owner.
    /// </summary>
    private const string ChaveFase = "helheim_fase";

    private void Awake()
    {
        _c = GetComponent<Character>();
        if (_c != null) MaeDaNinhada.EscalaDoFenvelor(_c);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        // The work is done at most every half second, and dt holds the time gathered since the
        // last run.
        if (_t < 0.5f) return;
        var dt = _t;
        _t = 0f;

        if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid()) return;
        // Only the owner moves the phases forward, so eggs and pools are triggered once and not
        // once per peer.
        if (!_c.m_nview.IsOwner() || _c.IsDead()) return;

        var zdo = _c.m_nview.GetZDO();
        var fase = zdo.GetInt(ChaveFase, 1);
        // Math.Max keeps the division from hitting zero. For example, 6500 of 10000 gives 0.65,
        // which is phase 2.
        var pct = _c.GetHealth() / Mathf.Max(1f, _c.GetMaxHealth());

        // Postura runs once, because the ZDO then reads 2. If a tick in phase 1 finds the health
        // already at 0.30, both branches run, so the eggs are laid and the phase becomes 3.
        if (fase < 2 && pct <= 0.66f) { zdo.Set(ChaveFase, 2); Postura(); }
        // Starting at 7 with a 9 s interval makes the first pool warning appear about 2 s after
        // phase 3 begins, not a full interval later; the pools fall AvisoDaSeiva after it.
        if (fase < 3 && pct <= 0.33f) { zdo.Set(ChaveFase, 3); _seiva = 7f; }

        // The phase is read again from the ZDO, so a change to phase 3 in this same tick already
        // counts.
        if (zdo.GetInt(ChaveFase, 1) >= 3)
        {
            _seiva += dt;
            if (_seiva >= MaeDaNinhada.IntervaloDaSeiva)
            {
                _seiva = 0f;
                StartCoroutine(Seiva());
            }
        }
    }

    // --- Postura (fase 2) -----------------------------------------------------------------

    internal void Postura()
    {
        var ovo = ZNetScene.instance.GetPrefab(MaeDaNinhada.PrefabOvo);
        // The boss counts as in the Ninho when it is within 50 units of Anel.Ninho().
        var aoNinho = Vector3.Distance(transform.position, Anel.Ninho()) < 50f;
        // If the egg prefab is missing, no eggs are laid, but the message is still sent.
        for (var i = 0; ovo != null && i < MaeDaNinhada.OvosNaPostura; i++)
        {
            Vector3 p;
            if (aoNinho)
            {
                // Dentro do Ninho: losango fixo em volta da Mãe.
                p = MaeDaNinhada.OndePoeOvo(i);
            }
            else
            {
                // Fora do Ninho: perto de onde ela está.
                var a = (i * 90f + 45f) * Mathf.Deg2Rad;
                // Away from the Ninho, the eggs go on the diagonals at 14 units around the boss's
                // current position.
                p = transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 14f;
            }
            // The height is snapped to the ground, so only x and z come from the layout.
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            UnityEngine.Object.Instantiate(ovo, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (ZNetScene.instance.GetPrefab("fx_seeker_spawn") is { } fx)
                UnityEngine.Object.Instantiate(fx, p, Quaternion.identity);
        }
        Player.MessageAllInRange(transform.position, 70f, MessageHud.MessageType.Center,
            "A Mãe põe seus ovos! Quebre-os antes que a ninhada tome o Ninho.", null);
        Plugin.Log.LogInfo($"[Mae] postura: {MaeDaNinhada.OvosNaPostura} ovo(s) {(aoNinho ? "no Ninho" : "em volta dela")}.");
    }

    // --- Seiva da ninhada (fase 3) --------------------------------------------------------

    private IEnumerator Seiva()
    {
        // Solta a poça onde cada jogador perto está.
        var alvos = new List<Vector3>();
        // Positions are recorded when the attack starts, so a pool lands where a player stood
        // AvisoDaSeiva earlier, and moving away avoids it.
        foreach (var p in Player.GetAllPlayers())
            if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < MaeDaNinhada.AlcanceDaSeiva)
                alvos.Add(p.transform.position);
        if (alvos.Count == 0) yield break;

        var aviso = ZNetScene.instance.GetPrefab("fx_seeker_spawn");
        foreach (var a in alvos)
        {
            if (aviso != null) UnityEngine.Object.Instantiate(aviso, a, Quaternion.identity);
        }

        yield return new WaitForSeconds(MaeDaNinhada.AvisoDaSeiva);
        var fx = ZNetScene.instance.GetPrefab("fx_QueenPierceGround");
        foreach (var a in alvos)
        {
            if (fx != null) UnityEngine.Object.Instantiate(fx, a, Quaternion.identity);
            // Each target sends its own RPC, so a player standing within the radius of two targets
            // takes both hits.
            MaeDaNinhada.Seiva(a);
        }
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class ZNetScene_Awake_MaePatch
{
    /// <summary>
    /// The lowest priority makes this postfix run after the higher-priority postfixes on
    /// ZNetScene.Awake.
    /// </summary>
    [HarmonyPriority(Priority.VeryLow)]
    private static void Postfix(ZNetScene __instance) => MaeDaNinhada.RegistraPrefabs(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class ObjectDB_Awake_MaePatch
{
    private static void Postfix(ObjectDB __instance) => MaeDaNinhada.RegistraPoder(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDB_CopyOtherDB_MaePatch
{
    /// <summary>
    /// This also fills the database that CopyOtherDB fills, and the Contains check in RegistraPoder
    /// prevents duplicates.
    /// </summary>
    private static void Postfix(ObjectDB __instance) => MaeDaNinhada.RegistraPoder(__instance);
}

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class Game_Start_MaePatch
{
    private static void Postfix() => MaeDaNinhada.RegistraRpc();
}
