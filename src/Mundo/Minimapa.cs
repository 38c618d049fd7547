/*
 * Fits the minimap to the ring. It widens the metres-per-pixel scale so the ring fits, stores that
 * scale with saved map data, resamples explored areas saved at another scale, paints ring tiers
 * onto the map texture, and rejects a cached map texture drawn with other ring settings. The
 * TryLoadMinimapTextureData prefix sets the scale before anything loads. GetMapData appends the
 * scale; SetMapData reads it back before the game consumes the data and resamples afterwards. A
 * marker file next to the cached map records the ring settings, and GenerateWorldMap rewrites it.
 */
using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Mundo
{
    internal static class Minimapa
    {
        /// <summary>
        /// Tag written before the scale, so EscalaGravada can tell data that carries a scale from
        /// data that does not.
        /// </summary>
        private const string MarcaEscala = "HELHEIM_ESCALA";

        /// <summary>
        /// The game's pixel size, captured once by the first EscalaDesejada call; it stays -1 until
        /// then.
        /// </summary>
        private static float _escalaOriginal = -1f;

        /// <summary>
        /// Reset on each PintaAnel call, so it reports only the last painting.
        /// </summary>
        internal static int Pintados { get; private set; }

        // Escala do mapa que cobre o anel inteiro.
        internal static float EscalaDesejada(Minimap m)
        {
            if (_escalaOriginal < 0f) _escalaOriginal = m.m_pixelSize;
            if (!Estado.Ativo) return _escalaOriginal;
            float raio = Anel.Rout + 150f;
            // Example: with an original of 12, Rout of 11850 and BordaDoJogo of 10000, the radius
            // is 12000 and the scale is 12 × 1.2 = 14.4; it never drops below the original.
            return Mathf.Max(_escalaOriginal, _escalaOriginal * raio / Anel.BordaDoJogo);
        }

        /// <summary>
        /// World radius shown at the current scale, using 12 when the original has not been
        /// captured yet.
        /// </summary>
        internal static float RaioVisivel(Minimap m)
            => Anel.BordaDoJogo * m.m_pixelSize / (_escalaOriginal > 0f ? _escalaOriginal : 12f);

        internal static void AjustaEscala(Minimap m)
        {
            float escala = EscalaDesejada(m);
            // Skips the change and the log when the scale is already set.
            if (Mathf.Approximately(escala, m.m_pixelSize)) return;
            Plugin.Log.LogInfo(string.Format("[Mapa] escala {0:0.##} -> {1:0.##} m por pixel (o mapa passa a mostrar ate {2:0} m).",
                m.m_pixelSize, escala, Anel.BordaDoJogo * escala / _escalaOriginal));
            m.m_pixelSize = escala;
        }

        internal static byte[] AnexaEscala(byte[] dado, float escala)
        {
            ZPackage pkg = new ZPackage(dado);
            // Moving to the end appends the marker and scale after the game's bytes instead of
            // overwriting them.
            pkg.SetPos(dado.Length);
            pkg.Write(MarcaEscala);
            pkg.Write(escala);
            return pkg.GetArray();
        }

        internal static float EscalaGravada(byte[] dado)
        {
            try
            {
                ZPackage pkg = new ZPackage(dado);
                // Reads the leading version and skips the game's compressed block. Versions below
                // 7, or data ending right after the block, carry no scale, and any read error also
                // returns the original.
                if (pkg.ReadInt() < 7) return _escalaOriginal;
                pkg.ReadCompressedPackage();
                if (pkg.GetPos() >= dado.Length) return _escalaOriginal;
                if (pkg.ReadString() != MarcaEscala) return _escalaOriginal;
                return pkg.ReadSingle();
            }
            catch
            {
                return _escalaOriginal;
            }
        }

        // Converte a area explorada gravada noutra escala para a escala atual.
        internal static void Reamostra(Minimap m, float antiga)
        {
            float atual = m.m_pixelSize;
            // Nothing to do when no scale was recorded, including the -1 returned before the
            // original was captured, or when the two scales match.
            if (antiga <= 0f || Mathf.Approximately(antiga, atual)) return;
            int tam = m.m_textureSize;
            int meio = tam / 2;
            BitArray explorado = m.m_explored;
            BitArray outros = m.m_exploredOthers;
            BitArray novo = new BitArray(explorado.Length);
            BitArray novoOutros = new BitArray(outros.Length);
            int convertidos = 0;
            for (int y = 0; y < tam; y++)
            {
                // Each new pixel takes its bit from the old pixel at the same world spot. Example:
                // with size 2048, an old scale of 12 and a new one of 14.4, x = 1124 gives 100 ×
                // 1.2 + 1024 = 1144. Pixels whose source falls outside the texture stay
                // unexplored.
                int yAntigo = Mathf.RoundToInt((y - meio) * atual / antiga) + meio;
                if (yAntigo < 0 || yAntigo >= tam) continue;
                for (int x = 0; x < tam; x++)
                {
                    int xAntigo = Mathf.RoundToInt((x - meio) * atual / antiga) + meio;
                    if (xAntigo < 0 || xAntigo >= tam) continue;
                    int destino = y * tam + x;
                    int origem = yAntigo * tam + xAntigo;
                    if (explorado[origem]) { novo[destino] = true; convertidos++; }
                    if (outros[origem]) novoOutros[destino] = true;
                }
            }
            // Replaces both bit sets in one call: the player's own explored area and the one from
            // others.
            m.ResetAndExplore(novo, novoOutros);
            Plugin.Log.LogInfo(string.Format("[Mapa] area explorada convertida de {0:0.##} para {1:0.##} m por pixel ({2} pixels).",
                antiga, atual, convertidos));
        }

        private static string CaminhoDaMarca(Minimap m)
        {
            // Without a cached map path there is no marker, and CacheServe then accepts the cache.
            if (!string.IsNullOrEmpty(m.m_cachedMinimapMetaPath)) return m.m_cachedMinimapMetaPath + "_helheim";
            return null;
        }

        internal static string MarcaAtual()
        {
            if (!Estado.Ativo) return null;
            // Changing the radii, the cliff setting, the sector setting or the plugin version
            // changes the marker and so invalidates the cached map.
            return string.Format("helheim2|{0:0}|{1:0}|{2:0}|{3}|{4}",
                Anel.Rin, Anel.Rout, Cfg.Penhasco.Value, Cfg.Setores.Value, Plugin.PluginVersion);
        }

        // O cache do mapa so serve se foi gravado com o mesmo anel.
        internal static bool CacheServe(Minimap m)
        {
            string caminho = CaminhoDaMarca(m);
            if (caminho == null) return true;
            string gravada = null;
            try
            {
                if (File.Exists(caminho)) gravada = File.ReadAllText(caminho);
            }
            catch { }
            // A missing or unreadable file reads as null, which still matches when the ring is
            // off, so a plain cache stays usable; a leftover marker with the ring off does not
            // match.
            return gravada == MarcaAtual();
        }

        internal static void GravaMarca(Minimap m)
        {
            string caminho = CaminhoDaMarca(m);
            if (caminho == null) return;
            try
            {
                string marca = MarcaAtual();
                if (marca == null)
                {
                    // Deleting the marker when the ring is off lets the redrawn cache match a null
                    // marker later.
                    if (File.Exists(caminho)) File.Delete(caminho);
                }
                else
                {
                    File.WriteAllText(caminho, marca);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Mapa] marca do cache: " + e.Message);
            }
        }

        internal static Color32 Cor(int tier)
        {
            switch (tier)
            {
                case 10: return new Color32(77, 51, 97, 255);
                case 11: return new Color32(115, 72, 38, 255);
                case 12: return new Color32(102, 20, 20, 255);
                default: return new Color32(107, 97, 89, 255);
            }
        }

        internal static void PintaAnel(Minimap m)
        {
            Pintados = 0;
            if (!Estado.Ativo || m.m_mapTexture == null) return;
            int tam = m.m_textureSize;
            float escala = m.m_pixelSize;
            float meioPixel = escala / 2f;
            int meio = tam / 2;
            Color32[] pixels = m.m_mapTexture.GetPixels32();
            float rin = Anel.Rin;
            float rout = Anel.Rout;
            for (int y = 0; y < tam; y++)
            {
                // World coordinate of the pixel centre, half a pixel in from its edge.
                float wy = (y - meio) * escala + meioPixel;
                // Whole rows beyond Rout cannot hold ring pixels, so they are skipped.
                if (Mathf.Abs(wy) > rout) continue;
                for (int x = 0; x < tam; x++)
                {
                    float wx = (x - meio) * escala + meioPixel;
                    float r = Mathf.Sqrt(wx * wx + wy * wy);
                    // Pixels outside the radii, or where Anel.Altura is not above 0, keep the
                    // game's colour.
                    if (r < rin || r > rout || Anel.Altura(wx, wy) <= 0f) continue;
                    pixels[y * tam + x] = Cor(Anel.Tier(wx, wy));
                    Pintados++;
                }
            }
            m.m_mapTexture.SetPixels32(pixels);
            m.m_mapTexture.Apply();
            Plugin.Log.LogInfo(string.Format("[Mapa] anel pintado: {0} pixels (mapa {1} x {2} m = raio {3:0} m).",
                Pintados, tam, escala, tam * escala / 2f));
        }
    }

    // O cache do mapa so e aproveitado se foi feito com o mesmo anel; senao o jogo redesenha.
    [HarmonyPatch(typeof(Minimap), "TryLoadMinimapTextureData")]
    internal static class Minimap_TryLoadMinimapTextureData_HelheimPatch
    {
        private static bool Prefix(Minimap __instance, ref bool __result)
        {
            Minimapa.AjustaEscala(__instance);
            // AjustaEscala runs first, so both a loaded map and a redrawn one use the ring scale.
            if (Minimapa.CacheServe(__instance)) return true;
            Plugin.Log.LogInfo("[Mapa] cache do mapa feito com outro anel (ou sem ele): o jogo vai redesenhar.");
            __result = false;        // sem arquivo, o jogo desenha a partir do explorado
            return false;
        }

        private static void Postfix(Minimap __instance, bool __result)
        {
            // Only a successfully loaded cache is painted here; a redraw is painted by the
            // GenerateWorldMap patch.
            if (__result) Minimapa.PintaAnel(__instance);
        }
    }

    // O mapa gravado leva a escala junto.
    [HarmonyPatch(typeof(Minimap), "GetMapData")]
    internal static class Minimap_GetMapData_HelheimPatch
    {
        private static void Postfix(Minimap __instance, ref byte[] __result)
        {
            if (__result != null) __result = Minimapa.AnexaEscala(__result, __instance.m_pixelSize);
        }
    }

    // Ao carregar o mapa, a area explorada e convertida da escala gravada para a atual.
    [HarmonyPatch(typeof(Minimap), "SetMapData")]
    internal static class Minimap_SetMapData_HelheimPatch
    {
        /// <summary>
        /// The scale is read before the game reads the data, carried through __state, and used
        /// after the explored bits are loaded.
        /// </summary>
        private static void Prefix(byte[] data, out float __state) => __state = Minimapa.EscalaGravada(data);
        private static void Postfix(Minimap __instance, float __state) => Minimapa.Reamostra(__instance, __state);
    }

    // O mapa gerado do zero pelo proprio jogo traz o anel.
    [HarmonyPatch(typeof(Minimap), "GenerateWorldMap")]
    internal static class Minimap_GenerateWorldMap_HelheimPatch
    {
        private static void Postfix(Minimap __instance)
        {
            // The marker is written together with the fresh map, so the next load accepts this
            // cache.
            Minimapa.GravaMarca(__instance);
            Minimapa.PintaAnel(__instance);
        }
    }
}
