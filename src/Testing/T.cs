using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Testing
{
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
        public static IEnumerator EsperaAte(Func<bool> c, float lim, string oq)
            => (IEnumerator)Chama("EsperaAte", new[] { typeof(Func<bool>), typeof(float), typeof(string) }, c, lim, oq);

        /// <summary>
        /// Leva o personagem até <paramref name="destino"/> e espera de fato chegar,
        /// tentando de novo até seis vezes.
        /// </summary>
        public static IEnumerator Vai(Vector3 destino)
        {
            // The loop runs at most six times and stops early once Chegou holds. A character that
            // never arrives still falls through to the final EsperaAte, which reports the failure.
            for (int tentativa = 0; tentativa < 6 && !Chegou(); tentativa++)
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
            yield return EsperaAte(Chegou, 5f, "chegar ao destino do teleporte");
            yield return Espera(2f);
            // Arrival is measured in XZ only, within 40 m, because the landing height follows the
            // ground and does not match destino.y.
            bool Chegou() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting()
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
}
