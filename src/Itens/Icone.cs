/*
 * Makes altered copies of item art. Cinza returns a grayscale texture cached per source, and Tinge
 * returns a new sprite recolored toward a given colour. Both copy the source into a temporary
 * RenderTexture with Graphics.Blit and read it back with ReadPixels, which works even when the
 * source texture is not CPU-readable, then edit the pixels on the CPU. Both hand back their input
 * unchanged when it is null, when there is no graphics device, or when any step throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Sprite corrompido: a textura original, copiada na GPU (Blit) e passada para cinza
    /// pixel a pixel, cacheada por textura.
    /// </summary>
    internal static class Icone
    {
        /// <summary>
        /// Keyed by source texture, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> _cinzas = new Dictionary<Texture, Texture2D>();

        internal static Texture Cinza(Texture origem)
        {
            if (origem == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return origem;
            // A cached texture that Unity has destroyed compares equal to null, so it is rebuilt
            // instead of returned.
            if (_cinzas.TryGetValue(origem, out Texture2D pronto) && pronto != null) return pronto;

            try
            {
                RenderTexture temp = RenderTexture.GetTemporary(origem.width, origem.height, 0,
                                                                RenderTextureFormat.ARGB32);
                // ReadPixels reads from the active RenderTexture, so the previous one is saved
                // here and restored once the read is done.
                RenderTexture anterior = RenderTexture.active;
                Graphics.Blit(origem, temp);

                RenderTexture.active = temp;
                Texture2D cinza = new Texture2D(origem.width, origem.height, TextureFormat.RGBA32, true)
                {
                    name = origem.name + "_cinza"
                };
                cinza.ReadPixels(new Rect(0, 0, origem.width, origem.height), 0, 0);

                RenderTexture.active = anterior;
                RenderTexture.ReleaseTemporary(temp);

                // Cinza pelo canal mais forte: profundidade e corrupção, não lavagem de cor.
                Color[] pixels = cinza.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The brightest channel becomes the grey, e.g. (0.8, 0.2, 0.1) turns into 0.8
                    // everywhere, which is brighter than a luminance average would give.
                    float v = Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b));
                    pixels[i] = new Color(v, v, v, pixels[i].a);
                }
                cinza.SetPixels(pixels);
                // Rebuilds mipmaps and drops the CPU copy, so the cached texture cannot be read
                // with GetPixels again.
                cinza.Apply(updateMipmaps: true, makeNoLongerReadable: true);

                _cinzas[origem] = cinza;
                return cinza;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Icone] nao consegui passar '{origem.name}' para cinza: {ex.Message}");
                return origem;
            }
        }

        /// <summary>
        /// Sprite pintado da cor dada, preservando o alfa original, sem desenho novo.
        /// </summary>
        internal static Sprite Tinge(Sprite origem, Color cor, float escurece = 0.55f)
        {
            if (origem == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return origem;
            try
            {
                Texture2D tex = origem.texture;
                // The sprite's rectangle in pixel coordinates of its texture. For an atlas, this
                // is a region of a larger image.
                Rect r = origem.textureRect;

                RenderTexture temp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                RenderTexture anterior = RenderTexture.active;
                // The whole texture is blitted, and only the sprite's region is read back below.
                Graphics.Blit(tex, temp);
                RenderTexture.active = temp;

                // A caixa do sprite dentro da textura (atlas ou não).
                Texture2D novo = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, mipChain: false);
                novo.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);

                RenderTexture.active = anterior;
                RenderTexture.ReleaseTemporary(temp);

                Color[] pixels = novo.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color px = pixels[i];
                    // Nearly transparent pixels keep their original values untouched.
                    if (px.a <= 0.01f) continue;
                    float lum = px.r * 0.3f + px.g * 0.59f + px.b * 0.11f;
                    // Tom sujo: escurecido, não brilhante.
                    Color tingida = Color.Lerp(new Color(lum, lum, lum) * escurece, cor * Mathf.Clamp01(lum * 1.4f),
                                               Mathf.Clamp01(lum * 0.9f));
                    pixels[i] = new Color(tingida.r, tingida.g, tingida.b, px.a);
                }
                novo.SetPixels(pixels);
                novo.Apply();

                // Each call makes a new, uncached texture and sprite. The pivot is centred
                // whatever the original's was, and pixelsPerUnit is kept.
                return Sprite.Create(novo, new Rect(0, 0, novo.width, novo.height), new Vector2(0.5f, 0.5f),
                                     origem.pixelsPerUnit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Icone] nao consegui tingir '{origem.name}': {ex.Message}");
                return origem;
            }
        }
    }
}
