using System;
using System.Collections;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaNia.Testing
{
    /// <summary>Mantém a câmera parada: move a câmera no LateUpdate, depois do jogo.</summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCamera_LateUpdate_RetratoPatch
    {
        /// <summary>
        /// The postfix runs after GameCamera's own LateUpdate, so this pose replaces the game's
        /// pose on the same frame and the camera never drifts toward the player.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            // When CamPos is null the game camera runs normally. Setting it back to null is what
            // releases the pin.
            if (RetratoTests.CamPos == null) return;
            __instance.transform.position = RetratoTests.CamPos.Value;
            __instance.transform.rotation =
                Quaternion.LookRotation(RetratoTests.CamAlvo - RetratoTests.CamPos.Value);
        }
    }

    /// <summary>Ponte para o MmoTest do nucleo. Procura o tipo por nome: sem o
    /// MmoTest, o caso nao e registrado.</summary>
    internal static class T
    {
        private static Type _tipo;
        private static bool _procurado;

        private static Type Tipo
        {
            get
            {
                // The lookup happens only once, and a null result is cached as well. If the type
                // is missing, every call below does nothing, and the casts in Espera and EsperaAte
                // yield a null IEnumerator.
                if (!_procurado) { _tipo = AccessTools.TypeByName("ValheimMMO.Testing.MmoTest"); _procurado = true; }
                return _tipo;
            }
        }

        public static bool Disponivel => Tipo != null;

        /// <summary>
        /// When the method is not found, the result is null and nothing runs. No exception is
        /// thrown.
        /// </summary>
        private static object Chama(string nome, Type[] tipos, params object[] args)
            => AccessTools.Method(Tipo, nome, tipos)?.Invoke(null, args);

        public static void Registrar(string grupo, string nome, Func<IEnumerator> caso)
        {
            if (Tipo == null) return;
            // The target method takes its own Caso delegate type, so Func<IEnumerator> has to be
            // rebuilt as that type before it will match the signature.
            Type d = AccessTools.Inner(Tipo, "Caso");
            Delegate del = Delegate.CreateDelegate(d, caso.Target, caso.Method);
            Chama("Registrar", new[] { typeof(string), typeof(string), d }, grupo, nome, del);
        }

        public static void Iniciar(string filtro)
            => Chama("Iniciar", new[] { typeof(string), typeof(bool) }, filtro, false);
        public static void Ok(bool c, string o) => Chama("Ok", new[] { typeof(bool), typeof(string) }, c, o);
        public static void Nota(string t) => Chama("Nota", new[] { typeof(string) }, t);
        public static void Igual(object e, object o, string oq)
            => Chama("Igual", new[] { typeof(object), typeof(object), typeof(string) }, e, o, oq);
        public static void Perto(float e, float o, float tol, string oq)
            => Chama("Perto", new[] { typeof(float), typeof(float), typeof(float), typeof(string) }, e, o, tol, oq);
        public static IEnumerator Espera(float s) => (IEnumerator)Chama("Espera", new[] { typeof(float) }, s);
        /// <summary>
        /// Both loops count Time.time, which stays frozen while the game is paused, so paused time
        /// does not use up the 4 s window.
        /// </summary>
        public static IEnumerator EsperaAte(Func<bool> c, float lim, string oq)
            => (IEnumerator)Chama("EsperaAte", new[] { typeof(Func<bool>), typeof(float), typeof(string) }, c, lim, oq);

        /// <summary>
        /// Leva o personagem até <paramref name="destino"/> e espera de fato chegar,
        /// tentando de novo até seis vezes.
        /// </summary>
        public static IEnumerator Vai(Vector3 destino)
        {
            // The loop runs at most six times and stops early once Aps holds. A character that
            // never arrives still falls through to the final EsperaAte, which reports the failure.
            for (int tentativa = 0; tentativa < 6 && !Aps(); tentativa++)
            {
                Player p = Player.m_localPlayer;
                if (p != null) Viagem.Rota.Leva(p, destino);
                float limite = Time.time + 4f;
                // This waits up to 4 s for the teleport to start. The next loop then waits with no
                // time limit for it to end.
                while (Time.time < limite && Player.m_localPlayer != null
                    && !Player.m_localPlayer.IsTeleporting()) yield return null;
                while (Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting()) yield return null;
            }
            yield return EsperaAte(Aps, 5f, "chegar ao destino do teleporte");
            yield return Espera(2f);
            // Arrival is measured in XZ only, within 40 m, because the landing height follows the
            // ground and does not match destino.y.
            bool Aps() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting()
                && Vector2.Distance(
                    new Vector2(Player.m_localPlayer.transform.position.x, Player.m_localPlayer.transform.position.z),
                    new Vector2(destino.x, destino.z)) < 40f;
        }

        /// <summary>
        /// Espera o personagem vivo, fora de teleporte e sem respawn pendente.
        /// </summary>
        public static IEnumerator PersonagemPronto()
            => EsperaAte(() => Player.m_localPlayer != null
                && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting()
                && Game.instance != null && !Game.instance.IsInvoking("_RequestRespawn"),
                60f, "personagem vivo");
    }

    /// <summary>
    /// Fotos de cada tier: o chão com o mapa explorado e o mapa inteiro.
    /// As fotos ficam na pasta do BepInEx.
    /// </summary>
    internal static class TelaTests
    {
        internal static void Registrar()
        {
            T.Registrar("telaanel", "chao, minimapa e mapa de cada tier", CadaTier);
        }

        private static string Pasta()
        {
            string dir = Path.Combine(Paths.BepInExRootPath, "helheim-prints");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Sem placa de vídeo, nada de tela.
        /// </summary>
        internal static bool TemTela => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        internal static IEnumerator Print(string nome)
        {
            if (!TemTela) yield break;
            string arq = Path.Combine(Pasta(), nome + ".png");
            // The old file is deleted first, so the File.Exists wait below succeeds only for this
            // capture and not for a stale one.
            if (File.Exists(arq)) File.Delete(arq);
            ScreenCapture.CaptureScreenshot(arq);
            // CaptureScreenshot writes the file at the end of the frame, or later, so the check
            // has to poll.
            yield return T.EsperaAte(() => File.Exists(arq), 10f, "print " + nome);
            T.Nota("print: " + arq);
        }

        private static IEnumerator CadaTier()
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                T.Nota("sem placa de video: nada a fotografar.");
                yield break;
            }
            Minimap m = Minimap.instance;
            if (m == null || Player.m_localPlayer == null) { T.Ok(false, "mapa e personagem"); yield break; }
            T.Nota($"escala do mapa: {m.m_pixelSize:0.##} m por pixel");

            foreach (int t in new[] { 9, 12 })
            {
                Viagem.Rota.Leva(Player.m_localPlayer, Viagem.Rota.PontoDoTier(t));
                // The character is read again on every poll. If it disappears during the wait,
                // this dereference throws.
                yield return T.EsperaAte(() => !Player.m_localPlayer.IsTeleporting(), 90f, "fim do teleporte");
                yield return T.Espera(6f);

                // Exploring the whole map makes both the ground shot and the large-map shot show
                // every explored area.
                m.ExploreAll();
                yield return Print($"t{t}-chao");

                m.SetMapMode(Minimap.MapMode.Large);
                yield return T.Espera(2f);
                yield return Print($"t{t}-mapa");
                // The HUD mode is restored here, so the next tier's ground shot is taken with the
                // small minimap.
                m.SetMapMode(Minimap.MapMode.Small); // volta ao HUD para a proxima entrada
            }
        }
    }

    /// <summary>
    /// Três traços do modo Helheim nas armas das linhas.
    ///
    /// Pacto       — Espada de Hel somando até +PactoMaximo com a Corrupção cheia,
    ///               contra o golpe seco com ela zerada.
    /// Sobrecarga  — Espada da Brasa Negra embolsando golpes: o HUD conta, e o
    ///               golpe seguinte descarrega, queimando os vizinhos e zerando a carga.
    /// Infestação  — Espada da Ninhada deixando larvas no alvo (Chama Negra junto)
    ///               que, na morte, pulam para o vizinho.
    ///
    /// Por isso: PersonagemPronto antes de começar.
    /// </summary>
    internal static class TracosTests
    {
        private const string G = "helheim";

        internal static void Registrar()
        {
            T.Registrar(G, "tracos: Pacto, Sobrecarga e Infestacao nas armas das linhas",
                Tudo);
        }

        private static Player Eu => Player.m_localPlayer;

        private static IEnumerator Empunha(string prefab)
        {
            // Unequipping first means only the sword named by prefab is in hand, and no trait from
            // the previous weapon remains.
            Eu.UnequipAllItems();
            Inventory inv = Eu.GetInventory();
            ItemDrop.ItemData it = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (it == null)
            {
                // The item is added only when it is missing, so repeated runs do not pile up
                // copies. If the prefab name is unknown, it stays null.
                inv.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
                it = inv.GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            }
            Eu.EquipItem(it, true);
            yield return T.Espera(0.6f);
        }

        /// <summary>Manequim parado — o Guardiao sem IA, para o golpe
        /// cair onde o teste aponta.</summary>
        private static Character Alvo(Vector3 onde)
        {
            // The dummy is placed 0.3 m above the ground so it does not spawn inside the terrain.
            onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Helheim_Guardiao"), onde, Quaternion.identity);
            go.GetComponent<BaseAI>().enabled = false;
            return go.GetComponent<Character>();
        }

        private static void Some(Character c)
        {
            if (c == null) return;
            ZNetView zn = c.GetComponent<ZNetView>();
            // Ownership is claimed first, because only the owner of a ZNetView can destroy it
            // across the network.
            if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
        }

        /// <summary>Um golpe de corte pelo caminho completo, como o da espada.</summary>
        private static float Golpe(Character alvo, float corte)
        {
            float antes = alvo.GetHealth();
            HitData h = new HitData();
            h.m_damage.m_slash = corte;
            h.m_point = alvo.GetCenterPoint();
            h.m_dir = (alvo.transform.position - Eu.transform.position).normalized;
            h.SetAttacker(Eu);
            alvo.Damage(h);
            // The result is the health actually lost after resistances and bonuses, not the raw
            // value of corte.
            return antes - alvo.GetHealth();
        }

        private static IEnumerator Tudo()
        {
            yield return T.PersonagemPronto();
            yield return RetratoTests.PreparaNoTier(9);
            // God mode keeps the character alive during discharges and the larvae spreading.
            Eu.SetGodMode(true);
            Abertura.Raid.Recolhe(Eu.transform.position, 60f);
            Transform eu = Eu.transform;
            Vector3 frente = eu.position + eu.forward * 4f;

            // ── Pacto ────────────────────────────────────────────────────
            yield return Empunha("Helheim_EspadaDeHel");
            Character a = Alvo(frente);
            yield return T.Espera(0.5f);

            // Both hits use the same 200 slash against a target at full health, and only the
            // Corrupção level changes. That makes com/sem the multiplier. For example, with
            // PactoMaximo 0.5 the ratio must fall between 1.35 and 1.65.
            Corrupcao.Corrupcao.Define(Eu, 0f);
            float sem = Golpe(a, 200f);
            // Each hit waits one frame so that health and effects settle before the next step.
            yield return null;
            a.SetHealth(a.GetMaxHealth());
            Corrupcao.Corrupcao.Define(Eu, 100f);
            float com = Golpe(a, 200f);
            yield return null;
            T.Nota($"Pacto: golpe com Corrupcao 0 tirou {sem:0.0}; com 100, {com:0.0} (x{com / Mathf.Max(0.01f, sem):0.00})");
            T.Ok(sem > 0f && com / sem > 1f + Cfg.PactoMaximo.Value * 0.7f
                && com / sem < 1f + Cfg.PactoMaximo.Value * 1.3f,
                $"Pacto: +{Cfg.PactoMaximo.Value:P0} de dano com a Corrupcao cheia");

            // Corrupção is reset so it does not raise the damage in the checks that follow.
            Corrupcao.Corrupcao.Define(Eu, 0f);
            Some(a);

            // ── Sobrecarga ───────────────────────────────────────────────
            yield return Empunha("Helheim_EspadaDeBrasaNegra");
            a = Alvo(frente);
            Character b = Alvo(frente + eu.right * 2.2f);
            Character c = Alvo(frente - eu.right * 2.2f);
            yield return T.Espera(0.8f);

            // The charge starts at zero so that exactly golpes hits fill it.
            Itens.Tracos.Carga = 0;
            // Mathf.Max(1, …) keeps a setting of zero or less from producing zero hits.
            int golpes = Mathf.Max(1, Cfg.SobrecargaGolpes.Value);
            // Health is restored after each hit so that a reaches the discharge alive.
            for (int i = 0; i < golpes; i++) { Golpe(a, 50f); a.SetHealth(a.GetMaxHealth()); yield return null; }
            yield return T.Espera(0.5f);

            StatusEffect se = Eu.GetSEMan().GetStatusEffect(Itens.SE_Sobrecarga.Hash);
            T.Ok(Itens.Tracos.Carga == golpes && se != null && se.GetIconText() == $"{golpes}/{golpes}",
                $"Sobrecarga: {golpes} golpes carregam a arma (HUD {se?.GetIconText()})");
            yield return TelaTests.Print("tracos-1-sobrecarga-carregada");

            float vb = b.GetHealth(), vc = c.GetHealth();
            // The discharge count is saved before the hit, so the check works even when earlier
            // discharges have already happened.
            int descargas = Itens.Tracos.Descargas;
            Golpe(a, 200f); // o que encher descarrega
            yield return T.Espera(0.3f);
            T.Nota($"Sobrecarga: vizinhos {vb:0} -> {b.GetHealth():0} e {vc:0} -> {c.GetHealth():0}");
            T.Ok(Itens.Tracos.Descargas == descargas + 1 && Itens.Tracos.Carga == 0,
                "Sobrecarga: o golpe seguinte descarrega e zera a carga");
            T.Ok(b.GetHealth() < vb && c.GetHealth() < vc,
                "Sobrecarga: a descarga queima os inimigos em volta");
            yield return TelaTests.Print("tracos-2-descarga");

            Some(a); Some(b); Some(c);
            Eu.UnequipAllItems();
            yield return T.Espera(0.5f);
            // The status effect must go away within 0.5 s of unequipping.
            T.Ok(!Eu.GetSEMan().HaveStatusEffect(Itens.SE_Sobrecarga.Hash),
                "Sobrecarga: o contador some sem a arma na mao");

            // ── Infestação ───────────────────────────────────────────────
            yield return Empunha("Helheim_EspadaDaNinhada");
            a = Alvo(frente);
            b = Alvo(frente + eu.right * 2.5f);
            yield return T.Espera(0.8f);

            Golpe(a, 300f);
            yield return T.Espera(0.4f);
            T.Ok(a.GetSEMan().HaveStatusEffect(Itens.SE_Larvas.Hash),
                "Infestacao: o golpe deixa larvas no alvo");
            T.Ok(a.GetSEMan().HaveStatusEffect(Itens.SE_ChamaNegra.Hash),
                "Infestacao: a Chama Negra continua junto");
            float va = a.GetHealth();
            // The 2.5 s wait lets the damage-over-time effects tick on their own, with no further
            // hits.
            yield return T.Espera(2.5f);
            T.Ok(a.GetHealth() < va, $"Infestacao: as larvas (e a chama) corroem o alvo ({va:0} -> {a.GetHealth():0})");
            yield return TelaTests.Print("tracos-3-larvas");

            // The pulos counter is saved before the killing blow, so only a jump caused by this
            // death counts.
            int pulos = Itens.Character_OnDeath_LarvasPatch.Pulos;
            Golpe(a, 1000000f); // o morto larga as larvas
            yield return T.EsperaAte(
                () => b != null && b.GetSEMan().HaveStatusEffect(Itens.SE_Larvas.Hash), 3f,
                "larvas pulam no vizinho");
            T.Ok(Itens.Character_OnDeath_LarvasPatch.Pulos > pulos
                && b != null && b.GetSEMan().HaveStatusEffect(Itens.SE_Larvas.Hash),
                "Infestacao: o alvo morre infestado e as larvas pulam no vizinho");

            Some(a); Some(b);
            Eu.UnequipAllItems();

            // God mode is turned off only at the end. If any step throws, the character is left in
            // god mode.
            Eu.SetGodMode(false);
        }
    }

    /// <summary>
    /// Detector de quadro parado. Roda numa thread à parte: a cada segundo confere a
    /// batida do jogo e, se ela não muda há 4 s, registra o rastro (até 12 vezes).
    /// Liga só com `-mmotest`.
    /// </summary>
    internal static class Vigia
    {
        private static System.Threading.Thread _principal, _fio;
        /// <summary>
        /// _batida is volatile so the watch thread always reads the latest value written by the
        /// game thread. Bate's ++ is not atomic, but only a change in the value matters here.
        /// </summary>
        private static volatile int _batida;
        private static int _vista;
        private static DateTime _mudou = DateTime.UtcNow;
        private static int _registros;

        internal static void Liga()
        {
            // A second Liga call does nothing while a thread already exists.
            if (_fio != null) return;
            if (System.Environment.CommandLine.IndexOf("-mmotest", System.StringComparison.OrdinalIgnoreCase) < 0)
                return;
            // The game thread is saved so that a trace of it can be taken later.
            _principal = System.Threading.Thread.CurrentThread;
            // IsBackground is set so this endless thread does not keep the process alive when the
            // game closes.
            _fio = new System.Threading.Thread(Roda) { IsBackground = true, Name = "HelheimVigia" };
            _fio.Start();
            Plugin.Log.LogInfo("[Vigia] ligado (modo de teste).");
        }

        /// <summary>Pulso do fio do jogo — quadro parado para de pulsar.</summary>
        internal static void Bate() => _batida++;

        private static void Roda()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(1000);
                int agora = _batida;
                // Any change in the beat means a frame ran, so the stall timer starts over.
                if (agora != _vista) { _vista = agora; _mudou = DateTime.UtcNow; continue; }
                if ((DateTime.UtcNow - _mudou).TotalSeconds < 4.0) continue;
                // After 12 reports the thread keeps running but stops logging.
                if (_registros >= 12) continue;
                _registros++;
                // Resetting _mudou means a frame that stays frozen produces one report every 4 s,
                // not one every second.
                _mudou = DateTime.UtcNow; // um relatório por janela, não um por segundo
                string trace = Rastro.Foto();
                Plugin.Log.LogWarning("[Vigia] quadro parado ha 4 s (amostra " + _registros + "):\n" + trace);
            }
        }
    }

}
