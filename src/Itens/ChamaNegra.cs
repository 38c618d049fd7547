/*
 * Gives a Helheim item a dark version of the flames and blade glow of its frost-fire counterpart.
 * Copia derives the counterpart's prefab name and copies each child named Chamas or Brilho onto
 * the item at the same relative path. It repaints the flame copy through PintaChamas, adds a
 * second flame copy as an ember painted by PintaBrasa, and shrinks and thins the glow copy. All
 * flame copies share one cached material, and the detailed logs fire only for the first particle
 * system handled. CorDaBrasa holds an ember colour only while Copia runs.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// As chamas do Fogogelo (SwordGold_FrostFire) copiadas e enegrecidas para os itens do Helheim.
    /// </summary>
    internal static class ChamaNegra
    {
        internal const string Sufixo   = "_FrostFire";
        /// <summary>
        /// Child name that Tem searches for and Copia matches. The flame clone keeps this name, so
        /// Tem also spots items that already received flames.
        /// </summary>
        internal const string Chamas   = "Burny vfx";
        /// <summary>Contorno da lâmina.</summary>
        internal const string Brilho   = "UpgraderGlow";
        /// <summary>
        /// The glow clone is renamed to this, so this code never leaves a child named Brilho on the
        /// item.
        /// </summary>
        internal const string BrilhoNegro = "Helheim_BrilhoNegro";
        internal const string Brasa    = "Helheim_BrasaVioleta";
        /// <summary>
        /// Built once from the first original material received, then returned on every later call
        /// whatever original is passed.
        /// </summary>
        private static Material _chama;
        private static bool _logou;
        private static bool _logouCd;

        /// <summary>Cor da brasa durante uma cópia; sem ela vale VioletaCd.</summary>
        internal static Color? CorDaBrasa;

        /// <summary>
        /// Includes inactive children. Copia relies on it to avoid adding a second set of flames to
        /// the same item.
        /// </summary>
        internal static bool Tem(GameObject peca)
        {
            foreach (var t in peca.GetComponentsInChildren<Transform>(true))
                if (t.name == Chamas) return true;
            return false;
        }

        /// <summary>
        /// Returns null when the object database is not ready, the sword prefab is missing, or the
        /// child path does not exist.
        /// </summary>
        internal static GameObject ChamasDoFogogelo()
        {
            var espada = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SwordGold_FrostFire") : null;
            if (espada == null) return null;
            return espada.transform.Find("attach/default/Burny vfx")?.gameObject;
        }

        internal static Material MaterialDaChamaNegra(Material original)
        {
            // Once the material is cached, the original passed in is ignored.
            if (_chama != null || original == null) return _chama;
            var chama = new Material(original) { name = "helheim_chama_negra" };
            // Transparência com mistura alfa.
            if (chama.HasProperty("_SrcBlend"))
                chama.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (chama.HasProperty("_DstBlend"))
                chama.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Each property is set only when the shader declares it, like the blend factors above,
            // so shaders without it keep their copied values.
            if (chama.HasProperty("_GradientAsAlpha")) chama.SetFloat("_GradientAsAlpha", 1f);
            Plugin.Log.LogInfo($"[Chamas] chama negra: {original.name} ({original.shader.name}) com mistura por transparencia.");
            _chama = chama;
            return _chama;
        }

        internal static void PintaChamas(GameObject go)
        {
            // Formats a gradient's colour and alpha keys for the log line; a null gradient prints
            // as a dash.
            string Gr(Gradient gr)
            {
                if (gr == null) return "-";
                return string.Join(" ", System.Array.ConvertAll(gr.colorKeys, k => k.color.ToString()))
                    + " | a " + string.Join(" ", System.Array.ConvertAll(gr.alphaKeys, k => k.alpha.ToString("0.##")));
            }

            // Luzes e scripts da espada original não fazem parte da chama negra.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(l);
            foreach (var a in go.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(a);

            foreach (var pcs in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var psr = pcs.GetComponent<ParticleSystemRenderer>();
                if (psr == null) continue;
                // Only systems whose material uses a shader with Gradient in its name are kept,
                // and they move to the shared dark material. The rest are switched off. Systems
                // without a renderer are skipped but stay active.
                if (psr.sharedMaterial != null && psr.sharedMaterial.shader.name.Contains("Gradient"))
                    psr.sharedMaterial = MaterialDaChamaNegra(psr.sharedMaterial);
                else { pcs.gameObject.SetActive(false); continue; }

                var main = pcs.main;
                // Dumps the colour setup of the first kept system, once per process, before any of
                // it is overwritten.
                if (!_logou)
                {
                    _logou = true;
                    var vida = pcs.colorOverLifetime.color;
                    var mat = psr.sharedMaterial;
                    var tex = mat.mainTexture as Texture2D;
                    float src = mat.GetFloat("_SrcBlend");
                    float dst = mat.GetFloat("_DstBlend");
                    Plugin.Log.LogInfo(
                        $"[Chamas] {pcs.name}: inicio {main.startColor.mode} {main.startColor.color} / {Gr(main.startColor.gradient)}; " +
                        $"vida {pcs.colorOverLifetime.enabled} {vida.mode} {Gr(vida.gradient)} / {Gr(vida.gradientMax)}; " +
                        $"blend {src}/{dst}; tex {tex?.name} {tex?.format}; fluxos {pcs.customData.enabled}");
                }

                var cd = pcs.customData;
                // Colour-mode custom streams get NegroCd with the stream's own alpha, except that
                // an alpha of 0 becomes 1. For example, an alpha of 0.4 is kept, while 0 turns
                // fully opaque.
                if (cd.enabled)
                {
                    foreach (var st in new[] {ParticleSystemCustomData.Custom1,
                                              ParticleSystemCustomData.Custom2})
                    {
                        if (cd.GetMode(st) == ParticleSystemCustomDataMode.Color)
                        {
                            var c = cd.GetColor(st);
                            if (!_logouCd)
                                Plugin.Log.LogInfo($"[Chamas] {pcs.name} {st}: {c.mode} {c.color} {c.colorMin}-{c.colorMax}");
                            cd.SetColor(st, new ParticleSystem.MinMaxGradient(
                                new Color(NegroCd.r, NegroCd.g, NegroCd.b,
                                          c.color.a > 0 ? c.color.a : 1f)));
                        }
                        else if (!_logouCd)
                            Plugin.Log.LogInfo($"[Chamas] {pcs.name} {st}: modo {cd.GetMode(st)}");
                    }
                }
                // Set after the first system, so the custom data per system is logged only for the
                // first particle system handled.
                _logouCd = true;

                // A white start colour and white gradient keys leave the tint to the material and
                // custom data, so the lifetime gradient below only shapes alpha.
                main.startColor = new ParticleSystem.MinMaxGradient(Color.white);
                // Scales whatever the source had. With TamanhoChama at 1.0 the size is unchanged,
                // and DensidadeChama at 1.6 turns 10 particles per second into 16.
                main.startSizeMultiplier *= TamanhoChama;
                var em = pcs.emission;
                em.rateOverTimeMultiplier *= DensidadeChama;

                var col = pcs.colorOverLifetime;
                var g = new Gradient();
                // Alpha rises from 0 to full over the first 15 percent of life, eases to 0.85 by
                // 60 percent and falls to 0 at the end.
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.15f),
                            new GradientAlphaKey(0.85f, 0.6f),
                            new GradientAlphaKey(0f, 1f) });
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(g);
            }
        }

        internal static readonly Color Negro = new Color(0.02f, 0.01f, 0.02f, 1f);
        /// <summary>
        /// These tuning values are mutable statics read at copy time, so changing one affects only
        /// copies made afterwards.
        /// </summary>
        internal static Color NegroCd = new Color(0.03f, 0.00f, 0.05f, 1f);
        internal static float TamanhoChama = 1.0f;
        internal static float DensidadeChama = 1.6f;
        /// <summary>
        /// Ember colour used when Copia was given no colour.
        /// </summary>
        internal static Color VioletaCd = new Color(0.15f, 0.02f, 0.30f, 1f);
        internal static float DensidadeBrasa = 0.5f;
        internal static float TamanhoBrasa = 0.8f;

        /// <summary>
        /// Paints the ember copy. Like PintaChamas it strips lights and scripts, but it keeps the
        /// original material and disables each system lacking a renderer, a material or a Gradient
        /// shader. It then only recolours custom data and scales size and rate.
        /// </summary>
        internal static void PintaBrasa(GameObject go)
        {
            foreach (var l in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(l);
            foreach (var a in go.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(a);
            foreach (var pcs in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var psr = pcs.GetComponent<ParticleSystemRenderer>();
                if (psr == null || psr.sharedMaterial == null
                    || !psr.sharedMaterial.shader.name.Contains("Gradient"))
                { pcs.gameObject.SetActive(false); continue; }

                var cd = pcs.customData;
                // Colour-mode streams take CorDaBrasa when Copia set one, otherwise VioletaCd. The
                // stream gets that colour's own alpha, not the stream's previous alpha.
                if (cd.enabled)
                    foreach (var st in new[] {ParticleSystemCustomData.Custom1,
                                              ParticleSystemCustomData.Custom2})
                        if (cd.GetMode(st) == ParticleSystemCustomDataMode.Color)
                            cd.SetColor(st, new ParticleSystem.MinMaxGradient(CorDaBrasa ?? VioletaCd));
                var main = pcs.main;
                // TamanhoBrasa at 0.8 and DensidadeBrasa at 0.5 make embers smaller and half as
                // frequent, so 10 per second becomes 5.
                main.startSizeMultiplier *= TamanhoBrasa;
                var em = pcs.emission;
                em.rateOverTimeMultiplier *= DensidadeBrasa;
            }
        }

        /// <summary>
        /// Joins names from t upwards with slashes and stops before raiz. With
        /// raiz/attach/default/x and t at default, the result is attach/default. If raiz is not an
        /// ancestor, it climbs to the top of the hierarchy.
        /// </summary>
        private static string Caminho(Transform t, Transform raiz)
        {
            string s = t.name;
            while (t.parent != null && t.parent != raiz)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }

        /// <summary>
        /// Copia as chamas e o brilho do Fogogelo para o item, nos mesmos caminhos, em versão negra,
        /// e acrescenta a brasa na cor dada. Devolve quantos componentes foram copiados.
        /// </summary>
        internal static int Copia(ObjectDB db, GameObject item, string baseItem, Color? brasa = null)
        {
            // Set before copying and cleared in finally, so even a failing copy leaves no colour
            // for later PintaBrasa calls to pick up.
            CorDaBrasa = brasa;
            try
            {
                return CopiaComCor(db, item, baseItem);
            }
            finally
            {
                CorDaBrasa = null;
            }
        }

        private static int CopiaComCor(ObjectDB db, GameObject item, string baseItem)
        {
            // Dual names swap their last five characters for the frost-fire dual suffix, so
            // AdagasCruzadas_KnifeGold_Dual becomes AdagasCruzadas_KnifeGold_FrostFire_Dual. Other
            // names just get Sufixo appended.
            string nomeFogogelo = baseItem.EndsWith("_Dual")
                ? baseItem.Substring(0, baseItem.Length - 5) + "_FrostFire_Dual"
                : baseItem + Sufixo;
            GameObject fogogelo = db.GetItemPrefab(nomeFogogelo);
            // Returns 0 when the counterpart does not exist or the item already has flames, so
            // repeat calls add nothing.
            if (fogogelo == null || Tem(item)) return 0;

            int n = 0;
            // Every matching child in the source is copied, inactive ones included, so a source
            // with two flame children yields two clones.
            foreach (var t in fogogelo.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != Chamas && t.name != Brilho) continue;
                // Caminho relativo à raiz do item.
                string caminho = t.parent != null && t.parent != fogogelo.transform
                    ? Caminho(t.parent, fogogelo.transform) : "";
                // Direct children of the source root go under the item root. Deeper ones need the
                // same relative path on the item; otherwise a warning is logged and that child is
                // skipped without being counted.
                Transform pai = caminho.Length > 0 ? item.transform.Find(caminho) : item.transform;
                if (pai == null)
                {
                    Plugin.Log.LogWarning($"[Chamas] {item.name}: sem '{caminho}' para receber '{t.name}'.");
                    continue;
                }
                var clone = Object.Instantiate(t.gameObject, pai);
                clone.name = t.name == Brilho ? BrilhoNegro : t.name;
                // Local position, rotation and scale are copied so the clone sits under its new
                // parent as the source sat under its own.
                clone.transform.localPosition = t.localPosition;
                clone.transform.localRotation = t.localRotation;
                clone.transform.localScale = t.localScale;
                // The ember is a second copy of the unpainted source child. It is placed beside
                // the flames and is not counted in the return value.
                if (t.name == Chamas)
                {
                    PintaChamas(clone);
                    var brasa = Object.Instantiate(t.gameObject, pai);
                    brasa.name = Brasa;
                    brasa.transform.localPosition = t.localPosition;
                    brasa.transform.localRotation = t.localRotation;
                    brasa.transform.localScale = t.localScale;
                    PintaBrasa(brasa);
                }
                else
                {
                    // Glow copies lose their scripts and are passed to AuraDeCalor.PintaNegro.
                    // Their particles are then cut to a fifth of the size and half the emission
                    // rate.
                    foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                        Object.DestroyImmediate(mb);
                    Criaturas.AuraDeCalor.PintaNegro(clone);
                    foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        main.startSizeMultiplier *= 0.2f;
                        var em = ps.emission;
                        em.rateOverTimeMultiplier *= 0.5f;
                    }
                }
                // Counts flame and glow clones only.
                n++;
            }
            return n;
        }
    }
}
