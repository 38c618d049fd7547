/*
 * Defines travel points into the Helheim ring and back to the base-game start temple, and a single
 * "helheim" console command whose first argument picks the action. The command is created from a
 * Harmony postfix on Terminal.InitTerminal, and a flag keeps it to one registration. Inside the
 * handler, the test subcommand runs with no player present; info needs only a local player; the
 * travel, inspection and reset actions also need Helheim to be active and this instance to be the
 * server. Teleports go through the game's own TeleportTo, so the game can refuse them.
 */
using BepInEx;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia.Viagem
{
    // Os pontos de viagem e o teleporte.
    internal static class Rota
    {
        // Um ponto dentro do tier: perto do inicio da fatia.
        internal static Vector3 PontoDoTier(int tier)
        {
            // O 9 leva para o lado de dentro do acampamento, ao lado do portal. Os outros
            // caem no inicio da fatia.
            if (tier == 9)
            {
                // Tier 9 resolves from the camp: the exit of the camp's portal under the camp's
                // rotation, raised by 1 m.
                Quaternion giro = Objetos.GiroDoAcampamento();
                return Objetos.Saida(Objetos.PortalDoAcampamento(), giro) + Vector3.up;
            }

            float inicio = Anel.InicioDoTier(tier);
            float fim = Anel.FimDoTier(tier);
            // The offset into the slice is 10% of its width, capped at 6. A tier running from 100
            // to 200 is entered at 106; one running from 0 to 40 is entered at 4. The point is
            // then lifted 2 m.
            Vector3 p = Anel.PontoNoMeio(inicio + Mathf.Min(6f, (fim - inicio) * 0.1f));
            p.y += 2f;
            return p;
        }

        // O templo do jogo base (onde o jogador nasce).
        internal static Vector3 Templo()
        {
            // Uses the icon position of the game's start location when the zone system is up and
            // has that icon.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 porta))
            {
                return porta + Vector3.up * 2f;
            }
            // Fallback when the start location is not found: the world centre, 40 m up.
            return new Vector3(0f, 40f, 0f);
        }

        // O teleporte pelo jogo (que pode recusar).
        internal static bool Leva(Player p, Vector3 destino)
        {
            if (p == null)
            {
                return false;
            }
            // Keeps the player's current facing; the result is whatever the game's teleport
            // returns.
            return p.TeleportTo(destino, p.transform.rotation, true);
        }
    }

    // Comandos do console, registrados quando o Terminal inicia.
    internal static class Comandos
    {
        /// <summary>
        /// Set on the first registration; later InitTerminal postfixes return at once instead of
        /// creating the command again.
        /// </summary>
        private static bool _feito;

        internal static void Registrar()
        {
            if (_feito)
            {
                return;
            }
            _feito = true;

            new Terminal.ConsoleCommand("helheim", "Helheim. Uso: helheim [info | estado | ir [9-12] | voltar | invasao | abrir | resetar | teste [filtro]]", delegate (Terminal.ConsoleEventArgs args)
            {
                Terminal t = args.Context;
                // With no argument the subcommand defaults to info, and it is lowered so that "IR"
                // and "ir" match.
                string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "info";

                if (sub == "teste")
                {
                    if (!Testing.T.Disponivel)
                    {
                        t.AddString("A suite de teste precisa do Fenvelor instalado.");
                        return;
                    }
                    // The optional third argument is the test filter, which defaults to "helheim".
                    Testing.T.Iniciar(args.Length >= 3 ? args[2] : "helheim");
                    t.AddString("Suite iniciada; resultado no log com o prefixo [MMOTEST].");
                    return;
                }

                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    t.AddString("Entre em um mundo primeiro.");
                    return;
                }

                // Works even while Helheim is dormant, since the Estado.Ativo check comes after
                // it.
                if (sub == "info")
                {
                    Vector3 w = p.transform.position;
                    float r = Anel.Raio(w.x, w.z);
                    t.AddString($"Helheim {(Estado.Ativo ? "LIGADO" : "dormente")} · anel de {Anel.Rin:0} a {Anel.Rout:0} m · voce a {r:0} m do centro.");
                    if (Anel.NoAnel(w))
                    {
                        t.AddString($"Voce esta no tier {Anel.Tier(w)}: {Setores.Nome(Anel.Tier(w))} (ambiente {EnvMan.instance?.GetCurrentEnvironment()?.m_name}).");
                    }
                    if (Minimap.instance != null)
                    {
                        // Map radius is texture size × pixel size / 2; for example, 2048 px at 12
                        // m gives 12288 m.
                        t.AddString($"Mapa: {Minimap.instance.m_textureSize} px x {Minimap.instance.m_pixelSize} m = raio {(Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize / 2f):0} m.");
                    }
                    return;
                }

                if (!Estado.Ativo)
                {
                    t.AddString("Helheim dormente neste mundo (servidor sem o mod).");
                    return;
                }
                // From here on every subcommand needs this instance to be the server, which
                // includes a local world.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    t.AddString("Na prova de conceito, a viagem por comando e so no mundo local.");
                    return;
                }

                if (sub == "ir")
                {
                    // Without a third argument the tier stays 9; with a non-numeric one the usage
                    // text is shown and nothing moves.
                    int tier = 9;
                    if (args.Length >= 3 && !int.TryParse(args[2], out tier))
                    {
                        t.AddString("Uso: helheim ir [9-12]");
                        return;
                    }
                    Vector3 ponto = Rota.PontoDoTier(tier);
                    t.AddString(Rota.Leva(p, ponto)
                        ? $"Indo para {Setores.Nome(tier)} ({ponto:F0})."
                        : "O jogo recusou o teleporte agora.");
                    return;
                }
                if (sub == "voltar")
                {
                    t.AddString(Rota.Leva(p, Rota.Templo()) ? "Voltando ao templo." : "O jogo recusou o teleporte agora.");
                    return;
                }
                // "helheim estado": o diagnostico da abertura (pedras do templo achadas/acesas, raid, chaves).
                if (sub == "estado")
                {
                    // Returns how many stones are lit and, through the out parameter, how many
                    // were found.
                    int acesas = Templo.PedrasAcesas(out int achadas);
                    RandomEvent raid = RandEventSystem.instance?.GetCurrentRandomEvent();
                    t.AddString($"Pedras do templo: {acesas} de {Templo.Pedras.Length} acesas ({achadas} encontradas).");
                    t.AddString($"Invasao: {(Chaves.EmInvasao ? "SIM" : "nao")} · Portal aberto: {(Chaves.EstaAberto ? "SIM" : "nao")}"
                        + (raid != null && raid.m_name == Raid.Nome ? $" · raid {raid.m_time / 60f:0.0} de {raid.m_duration / 60f:0} min" : ""));
                    return;
                }
                if (sub == "invasao")
                {
                    Templo.ComecaInvasao();
                    t.AddString("Invasao iniciada (teste).");
                    return;
                }
                if (sub == "abrir")
                {
                    Templo.Abre();
                    t.AddString("Portal de Helheim aberto (teste, sem raid).");
                    return;
                }
                if (sub == "resetar")
                {
                    // Desfaz a abertura inteira: para a raid, recolhe os spawns, remove o que foi construido e
                    // apaga as chaves (a raid passa a poder comecar de novo).
                    RandomEvent raid = RandEventSystem.instance?.GetCurrentRandomEvent();
                    // Resets the random event only when it is this mod's raid, so any other
                    // running event is left alone.
                    if (raid != null && raid.m_name == Raid.Nome)
                    {
                        RandEventSystem.instance.ResetRandomEvent();
                    }
                    if (Templo.Centro(out Vector3 centro))
                    {
                        // Spawns are collected within 250 m of the temple centre, and only when
                        // that centre is found; objects and keys are removed either way.
                        Raid.Recolhe(centro, 250f);
                    }
                    int removido = Objetos.RemoveTudo();
                    Chaves.ApagaTudo();
                    t.AddString($"Abertura desfeita (teste): {removido} objeto(s) removido(s), chaves apagadas.");
                    return;
                }
                // Any unknown subcommand falls through to the usage text.
                t.AddString("Uso: helheim [info | estado | ir [9-12] | voltar | invasao | abrir | resetar | teste [filtro]]");
            });
        }
    }

    // Registra os comandos quando o Terminal inicia.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_HelheimPatch
    {
        /// <summary>
        /// Runs after each Terminal.InitTerminal; registration itself is guarded inside Comandos.
        /// </summary>
        private static void Postfix()
        {
            Comandos.Registrar();
        }
    }
}
