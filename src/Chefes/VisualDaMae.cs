/*
 * Restyles a creature object in place: it tints the materials of every non-particle renderer,
 * copies glowing vein settings from a source material, finds the longest bone chain off the hip as
 * the tail, hangs mesh-only eggs along it and puts a violet light at the head. Aplica runs every
 * step and uses MaisLonga for the tail search. The static tuning fields are read on each call, so
 * changing them before Aplica changes its result. Relato holds a text summary of the last call,
 * which is also logged.
 */
using CysaNia.Criaturas;
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Chefes
{
    /// <summary>
    /// O visual da Mãe: cor do corpo, veias brilhantes, ovos presos na cauda
    /// e uma luz na cabeça.
    /// </summary>
    internal static class VisualDaMae
    {
        /// <summary>
        /// Hue, saturation and value are written as they stand, and only to materials that expose
        /// _Hue.
        /// </summary>
        internal static float Matiz = 0f;
        internal static float Saturacao = 0.2f;
        internal static float Valor = -0.2f;
        internal static float Clareia = 0.95f;
        internal static float BrilhoDoCorpo = 0.035f;
        internal static float ForcaDasVeias = 14f;
        internal static float TamanhoDasVeias = 2f;
        internal static readonly Color CorDasVeias = new Color(0.55f, 0.25f, 0.95f);
        internal static readonly float[] OndeVaoOsOvos = new float[] { 0.3f, 0.55f, 0.8f };
        internal static float TamanhoDoOvo = 2.2f;
        internal static float AlturaDoOvo = 1.1f;

        /// <summary>O resumo do último visual aplicado.</summary>
        internal static string Relato = "";

        /// <summary>
        /// Edits the materials from sharedMaterials directly, so any other renderer sharing one of
        /// those materials shows the same changes.
        /// </summary>
        internal static void Aplica(GameObject mae, ZNetScene cena)
        {
            List<string> relato = new List<string>();
            Material veias = Criaturas.Visual.FonteDasVeias(out string nomeDasVeias);

            foreach (Renderer r in mae.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so that effects keep their own colors.
                if (r is ParticleSystemRenderer) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;

                    if (m.HasProperty("_Color"))
                    {
                        // Multiplies each channel by Clareia and caps it at 1 while alpha stays
                        // the same; with 0.95, a red of 0.8 becomes 0.76, so values below 1
                        // darken.
                        m.color = new Color(Mathf.Min(1f, m.color.r * Clareia), Mathf.Min(1f, m.color.g * Clareia),
                            Mathf.Min(1f, m.color.b * Clareia), m.color.a);
                    }

                    if (m.HasProperty("_Hue"))
                    {
                        m.SetFloat("_Hue", Matiz);
                        m.SetFloat("_Saturation", Saturacao);
                        m.SetFloat("_Value", Valor);
                    }

                    // The _EMISSION keyword has to be switched on for the emission color to show
                    // in Unity's standard shaders.
                    if (BrilhoDoCorpo > 0f && m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", MaeDaNinhada.Violeta * BrilhoDoCorpo);
                    }

                    // The texture, edge and NOISE keywords come from the source material, while
                    // the size and the HDR color come from the fields here; CorDasVeias times 14
                    // pushes the color far above 1 so it glows.
                    if (veias != null && m.HasProperty("_NoiseGlowTex"))
                    {
                        m.SetTexture("_NoiseGlowTex", veias.GetTexture("_NoiseGlowTex"));
                        m.SetFloat("_NoiseGlowEnabled", 1f);
                        m.SetFloat("_NoiseGlowSize", TamanhoDasVeias);
                        if (veias.HasProperty("_NoiseGlowEdge")) m.SetFloat("_NoiseGlowEdge", veias.GetFloat("_NoiseGlowEdge"));
                        m.SetColor("_NoiseGlowColor", CorDasVeias * ForcaDasVeias);
                        foreach (string palavra in veias.shaderKeywords)
                        {
                            if (palavra.Contains("NOISE")) m.EnableKeyword(palavra);
                        }
                    }
                }
            }

            // The summary reads the source's own size, edge (-1 when it has none) and color, not
            // the values written above.
            relato.Add(veias != null
                ? string.Format("veias de '{0}' (kw {1}, tam {2:0.##}, borda {3:0.##}, cor {4})",
                    nomeDasVeias, string.Join(",", veias.shaderKeywords), veias.GetFloat("_NoiseGlowSize"),
                    veias.HasProperty("_NoiseGlowEdge") ? veias.GetFloat("_NoiseGlowEdge") : -1f,
                    veias.GetColor("_NoiseGlowColor"))
                : "sem textura de veias no jogo");

            // A cauda: o ramo mais longo que sai do quadril sem ser a coluna até a cabeça.
            Transform cabeca = null;
            Transform quadril = null;
            foreach (Transform t in mae.GetComponentsInChildren<Transform>(true))
            {
                // Only the first bone named "head" and the first named "Hip" are kept; names are
                // case-sensitive.
                if (t.name == "head" && cabeca == null) cabeca = t;
                if (t.name == "Hip" && quadril == null) quadril = t;
            }

            HashSet<Transform> coluna = new HashSet<Transform>();
            // Walks up the parents from the head and stops before the hip, marking the spine so
            // the tail search cannot climb it; with no hip it marks every ancestor, and with no
            // head the set stays empty.
            for (Transform t = cabeca; t != null && t != quadril; t = t.parent) coluna.Add(t);

            List<Transform> cauda = new List<Transform>();
            // Without a hip there is no tail, so no eggs are made further down.
            if (quadril != null)
            {
                foreach (Transform filho in quadril)
                {
                    if (coluna.Contains(filho)) continue;
                    List<Transform> ramo = MaisLonga(filho, coluna);
                    // The strict comparison keeps the first branch found when two are equally
                    // long.
                    if (ramo.Count > cauda.Count) cauda = ramo;
                }
            }
            relato.Add("cauda: " + string.Join(">", cauda.ConvertAll(osso => osso.name)));

            GameObject ovo = cena.GetPrefab("SeekerEgg");
            MeshFilter malha = ovo != null ? ovo.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer pintura = malha != null ? malha.GetComponent<MeshRenderer>() : null;
            int ovos = 0;
            // Eggs need the egg mesh, its renderer and a tail of at least three bones.
            if (malha != null && pintura != null && cauda.Count > 2)
            {
                // Copies the egg material so darkening it and adding violet emission leaves the
                // source prefab unchanged.
                Material casca = new Material(pintura.sharedMaterial) { name = "helheim_ovo_da_mae" };
                if (casca.HasProperty("_Color")) casca.color *= new Color(0.55f, 0.45f, 0.65f, 1f);
                casca.EnableKeyword("_EMISSION");
                if (casca.HasProperty("_EmissionColor")) casca.SetColor("_EmissionColor", MaeDaNinhada.Violeta * 2.5f);

                for (int i = 0; i < OndeVaoOsOvos.Length; i++)
                {
                    // Spreads the eggs over the tail by fraction; with 9 bones, 0.3, 0.55 and 0.8
                    // times 8 round to bones 2, 4 and 6.
                    Transform osso = cauda[Mathf.Clamp(Mathf.RoundToInt(OndeVaoOsOvos[i] * (cauda.Count - 1)), 0, cauda.Count - 1)];
                    GameObject g = new GameObject($"Helheim_OvoNasCostas_{i}");
                    // The world position is set after parenting, so the egg keeps its offset as
                    // the bone moves; its sideways offset alternates between +0.5 and -0.5.
                    g.transform.SetParent(osso, false);
                    g.transform.position = osso.position + Vector3.up * AlturaDoOvo + Vector3.right * (i % 2 == 0 ? 0.5f : -0.5f);
                    g.transform.rotation = Quaternion.Euler(Random.Range(-25f, 25f), Random.Range(0f, 360f), Random.Range(-25f, 25f));
                    // Dividing by the bone's world scale keeps the size the same on any rig; with
                    // a bone scale of 0.5, 2.2 / 1.16 / 0.5 gives about 3.79.
                    float escala = TamanhoDoOvo / 1.16f / Mathf.Max(0.0001f, osso.lossyScale.x);
                    g.transform.localScale = Vector3.one * escala;
                    g.AddComponent<MeshFilter>().sharedMesh = malha.sharedMesh;
                    g.AddComponent<MeshRenderer>().sharedMaterial = casca;
                    ovos++;
                }
            }
            relato.Add($"{ovos} ovo(s) na cauda ({cauda.Count} ossos)");

            // The light is parented to the head, so it follows the head while the creature
            // animates.
            if (cabeca != null)
            {
                GameObject olhar = new GameObject("Helheim_OlharDaMae");
                olhar.transform.SetParent(cabeca, false);
                olhar.transform.position = cabeca.position + Vector3.up * 0.5f;
                Light luz = olhar.AddComponent<Light>();
                luz.type = LightType.Point;
                luz.color = MaeDaNinhada.Violeta;
                luz.range = 9f;
                luz.intensity = 1.6f;
                relato.Add("luz na cabeca");
            }

            // Replaces the previous summary instead of appending to it.
            Relato = string.Join("; ", relato);
            Plugin.Log.LogInfo("[Mae] visual: " + Relato + ".");
        }

        /// <summary>O caminho mais longo de ossos a partir de t, sem passar pelos de fora.</summary>
        private static List<Transform> MaisLonga(Transform t, HashSet<Transform> fora)
        {
            // Depth-first: each child that is not in fora returns its own longest path, and the
            // longest one is kept, so a leaf bone returns a list that holds only itself.
            List<Transform> melhor = new List<Transform>();
            foreach (Transform filho in t)
            {
                if (fora.Contains(filho)) continue;
                List<Transform> ramo = MaisLonga(filho, fora);
                if (ramo.Count > melhor.Count) melhor = ramo;
            }
            melhor.Insert(0, t);
            return melhor;
        }

        /// <summary>O primeiro material carregado com veias de brilho ativas.</summary>
        private static Material FonteDasVeias(out string nome)
        {
            // nome stays empty when no material qualifies, and null is returned.
            nome = "";
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                if (!m.HasProperty("_NoiseGlowTex") || !m.HasProperty("_NoiseGlowEnabled")) continue;
                // Materials whose glow is switched off, or whose glow texture is missing, are
                // skipped.
                if (m.GetFloat("_NoiseGlowEnabled") < 0.5f) continue;
                if (m.GetTexture("_NoiseGlowTex") == null) continue;
                nome = m.name;
                return m;
            }
            return null;
        }
    }
}
