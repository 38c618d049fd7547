using System;

namespace CysaNia.Testing
{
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
