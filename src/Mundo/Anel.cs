using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Mundo
{
    /// <summary>
    /// Geometria do anel, relevo e fronteiras em volta do mapa.
    ///
    /// O relevo é em unidades brutas. Cada setor tem seu relevo, o penhasco
    /// desce até o fundo perto das bordas do anel, e cinco manchas suaves
    /// nivelam o chão onde ficam acampamento, arena, ninho, forja e trono.
    /// Manchas, não arestas: nenhuma subida reta aparece no mapa.
    /// </summary>
    internal static class Anel
    {
        /// <summary>Borda do mapa jogável.</summary>
        internal const float BordaDoJogo = 10500f;

        /// <summary>Teto do raio externo do anel.</summary>
        internal const float LimiteDoMapa = 12250f;

        /// <summary>
        /// Inner and outer radius of the ring, in world units from the origin. The outer radius is
        /// capped at LimiteDoMapa whatever the config says.
        /// </summary>
        internal static float Rin => Cfg.RaioInterno.Value;
        internal static float Rout => Mathf.Min(Cfg.RaioExterno.Value, LimiteDoMapa);

        /// <summary>Altura bruta do fundo, fora do anel.</summary>
        internal const float Abismo = -2f;

        /// <summary>Fator entre a altura bruta e metros.</summary>
        internal const float MetrosPorUnidade = 200f;

        /// <summary>Largura, em graus, da mistura de relevo entre fatias vizinhas.</summary>
        private const float MisturaGraus = 3f;

        /// <summary>
        /// Radius of the fully level camp plateau. PlatoBorda adds a 22 unit blend ring, so the
        /// ground is touched out to 50 units from the centre.
        /// </summary>
        internal const float PlatoRaio = 28f;
        internal const float PlatoBorda = 22f;

        /// <summary>
        /// Fixed angle of the main arena. It does not follow the sectors, so its tier is whatever
        /// slice happens to cover 60 degrees.
        /// </summary>
        internal const float GrausDaArena = 60f;
        internal const float ArenaRaio = 30f;
        /// <summary>
        /// Parsed slices, cached together with the exact config string they came from. Any change
        /// to Setores forces a new parse.
        /// </summary>
        private static List<Fatia> _fatias;
        private static string _fatiasDe;

        /// <summary>
        /// int.MinValue means no seed has been read yet, so the first call to Semente always sets
        /// the offsets.
        /// </summary>
        private static int _semente = int.MinValue;
        private static float _ox, _oz;

        internal static float Raio(float x, float z) => Mathf.Sqrt(x * x + z * z);
        internal static bool NoAnel(float x, float z)
        {
            float r = Raio(x, z);
            return r >= Rin && r <= Rout;
        }
        internal static bool NoAnel(Vector3 p) => NoAnel(p.x, p.z);

        internal static float Angulo(float x, float z)
        {
            // Atan2(x, z) measures from +Z towards +X. 0 degrees is north, 90 is +X, and the
            // result is folded into [0, 360).
            float a = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
            return a < 0 ? a + 360f : a;
        }

        private struct Fatia { public int Tier; public float Ini; public float Fim; }

        /// <summary>
        /// Parses entries like "9=0-60;10=60-150", split on ',' or ';'. Entries that don't parse,
        /// or where end &lt;= start, are logged and skipped. Overlaps and gaps are not checked.
        /// </summary>
        private static List<Fatia> Fatias()
        {
            string bruto = Cfg.Setores.Value ?? "";
            if (_fatias != null && _fatiasDe == bruto) return _fatias;
            var lista = new List<Fatia>();
            foreach (var pedaco in bruto.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var par = pedaco.Split('=');
                if (par.Length != 2) continue;
                var faixa = par[1].Split('-');
                if (faixa.Length != 2) continue;
                if (int.TryParse(par[0].Trim(), out int tier) &&
                    float.TryParse(faixa[0].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float ini) &&
                    float.TryParse(faixa[1].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float fim) && fim > ini)
                    lista.Add(new Fatia { Tier = tier, Ini = ini, Fim = fim });
                else
                    Plugin.Log.LogWarning($"[Anel] fatia invalida em Setores: '{pedaco}'.");
            }
            // With no valid slice the whole circle becomes tier 9, so the list is never empty and
            // IndiceDa is always safe to index.
            if (lista.Count == 0) lista.Add(new Fatia { Tier = 9, Ini = 0f, Fim = 360f });
            // Sorted by start so that neighbours in the list are angular neighbours when blending
            // at seams.
            lista.Sort((p, q) => p.Ini.CompareTo(q.Ini));
            _fatias = lista; _fatiasDe = bruto;
            return lista;
        }

        /// <summary>
        /// Ângulo do ponto com uma onda de Perlin fixa por semente por cima,
        /// até 4 graus para cada lado, para a emenda entre fatias não ser reta.
        /// </summary>
        private static float AnguloOndulado(float x, float z)
        {
            Semente();
            float raio = Raio(x, z);
            float a = Angulo(x, z);
            // Perlin returns [0,1]. Subtracting 0.5 and multiplying by 8 gives a shift of up to ±4
            // degrees. The noise uses _ox, so Semente must run first. The sample is blended with
            // the one a full turn back (360 × 0.080 = 28.8), so the wave meets itself at north.
            float u = raio * 0.0012f + _ox * 0.0001f, v = a * 0.080f + 0.37f;
            float onda = (Mathf.Lerp(Mathf.PerlinNoise(u, v), Mathf.PerlinNoise(u, v - 28.8f), a / 360f) - 0.5f) * 8f;
            a += onda;
            if (a < 0) a += 360f;
            if (a >= 360f) a -= 360f;
            return a;
        }

        /// <summary>
        /// An angle inside no slice, such as a gap or anything past the last end, falls to the last
        /// slice.
        /// </summary>
        private static int IndiceDa(List<Fatia> f, float a)
        {
            for (int i = 0; i < f.Count; i++)
                if (a >= f[i].Ini && a < f[i].Fim) return i;
            return f.Count - 1;
        }

        /// <summary>Tier da fatia onde o ponto cai.</summary>
        internal static int Tier(float x, float z)
        {
            var lista = Fatias();
            return lista[IndiceDa(lista, AnguloOndulado(x, z))].Tier;
        }
        internal static int Tier(Vector3 p) => Tier(p.x, p.z);

        /// <summary>Os tiers, na ordem das fatias.</summary>
        internal static IEnumerable<int> Tiers()
        {
            foreach (var f in Fatias()) yield return f.Tier;
        }

        /// <summary>Graus onde a fatia do tier começa. 0 quando o tier não tem fatia.</summary>
        internal static float InicioDoTier(int tier)
        {
            // The first slice with this tier wins if a tier is listed more than once.
            foreach (var f in Fatias())
                if (f.Tier == tier) return f.Ini;
            return 0f;
        }

        /// <summary>Graus onde a fatia do tier acaba. 360 quando o tier não tem fatia.</summary>
        internal static float FimDoTier(int tier)
        {
            foreach (var f in Fatias())
                if (f.Tier == tier) return f.Fim;
            return 360f;
        }

        /// <summary>Ponto do meio do anel num ângulo, já na altura do chão.</summary>
        internal static Vector3 PontoNoMeio(float graus)
        {
            float rm = (Rin + Rout) * 0.5f;
            float g = graus * Mathf.Deg2Rad;
            float x = Mathf.Sin(g) * rm, z = Mathf.Cos(g) * rm;
            return new Vector3(x, Altura(x, z) * MetrosPorUnidade, z);
        }

        private static void Semente()
        {
            // With no world loaded the seed is taken as 0. Noise offsets are derived again only
            // when the seed changes.
            int s = WorldGenerator.instance?.m_world != null
                ? WorldGenerator.instance.m_world.m_seed : 0;
            if (s == _semente) return;
            _semente = s;
            var r = new System.Random(s ^ 0x48454C);
            _ox = r.Next(-50000, 50000);
            _oz = r.Next(-50000, 50000);
        }

        /// <summary>
        /// desloc is added on x and subtracted on z, so each layer samples a different part of the
        /// noise field.
        /// </summary>
        private static float Ruido(float x, float z, float escala, float desloc = 0f) =>
            Mathf.PerlinNoise((x + _ox + desloc) * escala, (z + _oz - desloc) * escala);

        /// <summary>
        /// Cada tier gera montanha do jeito da sua fatia, em altura bruta.
        /// </summary>
        private static float RelevoDoTier(int tier, float x, float z)
        {
            float lento = Ruido(x, z, 0.0015f);
            float medio = Ruido(x, z, 0.006f, 1000f);
            float miudo = Ruido(x, z, 0.030f, 2000f);
            switch (tier)
            {
                case 10:
                    return 0.32f + lento * 0.12f + medio * 0.08f + miudo * 0.015f;

                case 11:
                    // A crista dobrada põe rachadura por cima.
                    float fenda = 1f - Mathf.Abs(Ruido(x, z, 0.004f, 3000f) * 2f - 1f);
                    return 0.33f + lento * 0.14f + fenda * fenda * 0.35f + miudo * 0.02f;

                case 12:
                    // Relevo nodoso: sobe longe do meio do ruído médio.
                    return 0.30f + lento * 0.10f + Mathf.Abs(medio - 0.5f) * 0.30f + miudo * 0.03f;

                default:
                    // Relevo baixo, com veios cavados.
                    float h = 0.30f + lento * 0.10f + medio * 0.04f + miudo * 0.01f;
                    float veio = Mathf.Abs(Ruido(x, z, 0.0025f, 4000f) * 2f - 1f);
                    // Inside a thin band where veio < 0.04 the ground sinks by up to 0.12, the
                    // full 0.12 at veio = 0. That is 24 m at 200 m per unit.
                    if (veio < 0.04f) h -= (0.04f - veio) / 0.04f * 0.12f;
                    return h;
            }
        }

        /// <summary>Centro do acampamento, no meio do anel: 6 graus depois do
        /// começo da fatia do tier 9, ou um décimo da fatia se ela for menor.</summary>
        internal static Vector2 CentroDoAcampamento()
        {
            float ini = InicioDoTier(9), fim = FimDoTier(9);
            // For a 100 degree slice this is ini + 6. For a 30 degree slice it is ini + 3.
            float graus = ini + Mathf.Min(6f, (fim - ini) * 0.10f);
            float rm = (Rin + Rout) * 0.5f;
            float g = graus * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(g) * rm, Mathf.Cos(g) * rm);
        }

        private static float AlturaDoPlato()
        {
            var c = CentroDoAcampamento();
            // The camp height is the raw sector relief at the centre, without seam blend or cliff.
            // This is the same value Plato flattens to, so the spawn point matches the ground.
            return RelevoDoTier(Tier(c.x, c.y), c.x, c.y);
        }

        /// <summary>Ponto do acampamento, já na altura do chão.</summary>
        internal static Vector3 Acampamento()
        {
            var c = CentroDoAcampamento();
            return new Vector3(c.x, AlturaDoPlato() * MetrosPorUnidade, c.y);
        }

        /// <summary>Meio da arena, a GrausDaArena graus no meio do anel.</summary>
        internal static Vector2 CentroDaArena()
        {
            float rm = (Rin + Rout) * 0.5f;
            float gr = GrausDaArena * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(gr) * rm, Mathf.Cos(gr) * rm);
        }

        /// <summary>Ponto da arena, já na altura do chão.</summary>
        internal static Vector3 Arena()
        {
            var c = CentroDaArena();
            return new Vector3(c.x, RelevoDoTier(Tier(c.x, c.y), c.x, c.y) * MetrosPorUnidade, c.y);
        }

        /// <summary>Centro da arena do ninho: meio da fatia do tier 10.</summary>
        internal static Vector2 CentroDoNinho()
        {
            float grausCentro = (InicioDoTier(10) + FimDoTier(10)) * 0.5f;
            float rm = (Rin + Rout) * 0.5f;
            float g = grausCentro * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(g) * rm, Mathf.Cos(g) * rm);
        }

        internal static Vector3 Ninho()
        {
            var c = CentroDoNinho();
            return new Vector3(c.x, RelevoDoTier(Tier(c.x, c.y), c.x, c.y) * MetrosPorUnidade, c.y);
        }

        /// <summary>Centro da arena da forja: meio da fatia do tier 11.</summary>
        internal static Vector2 CentroDaForja()
        {
            float grausCentro = (InicioDoTier(11) + FimDoTier(11)) * 0.5f;
            float rm = (Rin + Rout) * 0.5f;
            float g = grausCentro * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(g) * rm, Mathf.Cos(g) * rm);
        }

        internal static Vector3 Forja()
        {
            var c = CentroDaForja();
            return new Vector3(c.x, RelevoDoTier(Tier(c.x, c.y), c.x, c.y) * MetrosPorUnidade, c.y);
        }

        /// <summary>Centro da arena do trono: meio da fatia do tier 12.</summary>
        internal static Vector2 CentroDoTrono()
        {
            float grausCentro = (InicioDoTier(12) + FimDoTier(12)) * 0.5f;
            float rm = (Rin + Rout) * 0.5f;
            float g = grausCentro * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(g) * rm, Mathf.Cos(g) * rm);
        }

        internal static Vector3 Trono()
        {
            var c = CentroDoTrono();
            return new Vector3(c.x, RelevoDoTier(Tier(c.x, c.y), c.x, c.y) * MetrosPorUnidade, c.y);
        }

        /// <summary>
        /// folga widens every test. The throne area uses a radius of 40 to match its plateau in
        /// Altura.
        /// </summary>
        internal static bool NumaArena(Vector3 p, float folga = 6f)
        {
            var c = new Vector2(p.x, p.z);
            return Vector2.Distance(c, CentroDaArena()) < ArenaRaio + folga ||
                   Vector2.Distance(c, CentroDoNinho()) < ArenaRaio + folga ||
                   Vector2.Distance(c, CentroDaForja()) < ArenaRaio + folga ||
                   Vector2.Distance(c, CentroDoTrono()) < 40f + folga;
        }

        /// <summary>Altura final do ponto: o relevo do setor, com cada platô
        /// nivelado na altura do seu centro.</summary>
        internal static float Altura(float x, float z)
        {
            // Plateaus are applied in a fixed order. Where two overlap, the later centre's height
            // wins near its core.
            float h = AlturaSemPlato(x, z);
            // Abaixo de zero não há platô.
            if (h <= 0f) return h;

            h = Plato(x, z, h, CentroDoAcampamento(), PlatoRaio);
            h = Plato(x, z, h, CentroDaArena(),       ArenaRaio);
            h = Plato(x, z, h, CentroDoNinho(),       ArenaRaio);
            h = Plato(x, z, h, CentroDaForja(),       ArenaRaio);
            h = Plato(x, z, h, CentroDoTrono(),       40);
            return h;
        }

        private static float Plato(float x, float z, float h, Vector2 centro, float raio)
        {
                float r = Vector2.Distance(new Vector2(x, z), centro);
            // From raio to raio+PlatoBorda the height eases from the centre height to the relief.
            // Example: at r = raio+11 and PlatoBorda = 22, t = 0.5, so the blend is half and half.
            if (r >= raio + PlatoBorda) return h;

            // The target is RelevoDoTier at the centre, not Altura. So a plateau near a seam or
            // the cliff levels to the unblended relief.
            return Mathf.Lerp(RelevoDoTier(Tier(centro.x, centro.y), centro.x, centro.y), h, Mathf.SmoothStep(0f, 1f, (r - raio) / PlatoBorda));
        }

        private static float AlturaSemPlato(float x, float z)
        {
            Semente();
            float r = Raio(x, z);
            // dist is the distance to the nearer ring edge. It is negative outside the ring.
            float dist = Mathf.Min(r - Rin, Rout - r);
            // Fora do anel a altura fica constante no fundo.
            if (dist <= 0f) return Abismo;

            var f = Fatias();
            float ang = AnguloOndulado(x, z);
            int i = IndiceDa(f, ang);
            float h = RelevoDoTier(f[i].Tier, x, z);

            // Perto de uma emenda, mistura com o relevo da fatia vizinha.
            float dentro = ang - f[i].Ini, antes = f[i].Fim - ang;
            if (f.Count > 1 && (dentro < MisturaGraus || antes < MisturaGraus))
            {
                // The neighbour is chosen by the nearer edge and wraps around the list, so the
                // first and last slices blend across the 0/360 seam.
                int outro = dentro < antes ? (i - 1 + f.Count) % f.Count : (i + 1) % f.Count;
                // t runs from 0.5 at the seam to 1 at MisturaGraus inside. Both sides give an
                // equal mix at the seam, so the relief stays continuous.
                float t = 0.5f + 0.5f * Mathf.Min(dentro, antes) / MisturaGraus;
                h = Mathf.Lerp(RelevoDoTier(f[outro].Tier, x, z), h, Mathf.SmoothStep(0f, 1f, t));
            }

            // Descida até o fundo: da borda do anel até Penhasco unidades para
            // dentro o chão sobe do Abismo até o relevo.
            float t0 = Mathf.Clamp01(dist / Mathf.Max(1f, Cfg.Penhasco.Value));
            // The exponent 0.35 makes the rise steep near the edge and flatter inland. At a
            // quarter of Penhasco, t0^0.35 ≈ 0.62.
            return Mathf.Lerp(Abismo, h, Mathf.Pow(t0, 0.35f));
        }

        internal static float AlturaEmMetros(float x, float z) => Altura(x, z) * MetrosPorUnidade;
    }

}
