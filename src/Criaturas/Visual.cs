/*
 * Gives each listed creature prefab a Helheim look. PorCriatura maps prefab names to Estilo
 * values; its initializer fills part of the table and Mais, called from the static constructor,
 * fills the rest. Aplica takes one creature object and looks up its style with De. It recolours
 * the materials of the creature's renderers, borrows noise-glow veins from a material found by
 * FonteDasVeias, attaches ornament meshes through Prende and may add a point light, then stores a
 * summary in Relatos and logs it. Separately, two Harmony postfixes on VisEquipment pass each
 * equipment object it attaches to NoEquipamento, which tints per-renderer material copies for
 * non-player creatures that have a style.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Content;

namespace CysaNia.Criaturas
{
    /// <summary>
    /// Everything here is static, so the style table, the report table and the cached vein material
    /// are shared by every creature the code touches.
    /// </summary>
    internal static class Visual
    {
        /// <summary>
        /// Base colours for veins, eyes and equipment. Their components stay between 0 and 1 here;
        /// the strength fields multiply them past 1 later, when they are used as emission colours.
        /// </summary>
        internal static readonly Color Brasa = new Color(1f, 0.45f, 0.15f);
        internal static readonly Color OssoVelho = new Color(0.95f, 0.82f, 0.6f);
        internal static readonly Color Ferrugem = new Color(0.62f, 0.5f, 0.42f);

        /// <summary>
        /// Keyed by the exact prefab name given to De, using the default ordinal, case-sensitive
        /// string comparer. The initializer adds entries with Add, which throws on a repeated key,
        /// while Mais writes with the indexer, which replaces an existing entry without error.
        /// </summary>
        internal static readonly Dictionary<string, Estilo> PorCriatura =
            new Dictionary<string, Estilo>
        {
            { "Helheim_Carnical",      DraugrDoErmos(veias: 8f, olhos: 4f) },
            { "Helheim_Arqueiro",      DraugrDoErmos(veias: 8f, olhos: 4f) },
            { "Helheim_Guardiao",      DraugrDoErmos(veias: 12f, olhos: 6f) },

            // O Arauto: mais velho, mais laranja que o resto, íngreme.
            { "Helheim_Arauto", new Estilo
            {
                Matiz = -0.08f, Saturacao = -0.6f, Valor = 0.2f, Clareia = 1.6f,
                Veias = new Color(1f, 0.30f, 0.08f), ForcaDasVeias = 18f, TamanhoDasVeias = 2.5f,
                Olhos = new Color(1f, 0.30f, 0.08f), ForcaDosOlhos = 8f,
                TomDoEquipamento = new Color(0.45f, 0.36f, 0.32f), EquipamentoSemCor = 0.4f,
                Luz = 1.4f, CorDaLuz = new Color(1f, 0.4f, 0.12f),
            } },

            { "Helheim_Colosso", new Estilo
            {
                Saturacao = -0.55f, Valor = 0.1f, Clareia = 1.3f,
                Veias = Brasa, ForcaDasVeias = 10f, TamanhoDasVeias = 2f,
                Olhos = Brasa, ForcaDosOlhos = 4f,
                // Costelas de gigante, da flora, ao peito.
                Enfeites = new[] { new Enfeite { Prefab = "giant_ribs", Osso = "Spine2",
                    Pos = new Vector3(0f, 0.2f, -0.6f), Giro = new Vector3(0f, 0f, 0f),
                    Tamanho = 3.6f, Cor = new Color(1.25f, 1.15f, 0.95f) } },
            } },

            // --- A mata ---
            { "Helheim_Lobo",  new Estilo { Saturacao = -0.6f, Valor = 0.1f, Clareia = 1.3f,
                Veias = Brasa, ForcaDasVeias = 8f, TamanhoDasVeias = 3f,
                Olhos = Brasa, ForcaDosOlhos = 3f } },
            { "Helheim_Abutre", new Estilo { Saturacao = -0.6f, Valor = 0.25f, Clareia = 1.5f,
                Veias = Brasa, ForcaDasVeias = 8f, TamanhoDasVeias = 3f,
                Olhos = Brasa, ForcaDosOlhos = 2f } },
            { "Helheim_Lebre", new Estilo { Saturacao = -0.8f, Valor = 0.25f, Clareia = 1.5f } },

            // --- O rei ---
            // Casca de crânio: claríssimo, com veias cor de osso e sem olhos.
            { "Helheim_ReiSemOlhos", new Estilo
            {
                Matiz = -0.08f, Saturacao = -0.6f, Valor = 0.35f, Clareia = 1.7f,
                Veias = OssoVelho, ForcaDasVeias = 14f, TamanhoDasVeias = 2.5f,
                Olhos = Color.black,
                TomDoEquipamento = new Color(0.75f, 0.66f, 0.5f), EquipamentoSemCor = 0.35f,
                Luz = 1.2f, CorDaLuz = OssoVelho,
                // A coroa, por cima do capacete.
                Enfeites = new[] { new Enfeite { Prefab = "HelmetCrownofValheim", Filho = "attach",
                    Osso = "@capacete", Tamanho = 1.5f, Cor = new Color(1.1f, 0.95f, 0.6f),
                    Brilho = 0.8f, CorDoBrilho = OssoVelho } },
            } },
        };

        /// <summary>
        /// Only the builders used in Mais read these colours. They are declared after PorCriatura,
        /// so their initializers run after its initializer; the styles that use them are built from
        /// the static constructor, which runs once every field initializer has finished.
        /// </summary>
        internal static readonly Color Violeta = new Color(0.55f, 0.25f, 0.95f);
        internal static readonly Color Fundido = new Color(1f, 0.5f, 0.15f);
        internal static readonly Color Lampiao = new Color(1f, 0.78f, 0.42f);
        internal static readonly Color Fuligem = new Color(0.5f, 0.46f, 0.42f);
        internal static readonly Color Sangue = new Color(1f, 0.1f, 0.08f);

        /// <summary>O que cada aplicação fez, por prefab, para o log.</summary>
        internal static readonly Dictionary<string, string> Relatos = new Dictionary<string, string>();

        /// <summary>
        /// Cache for FonteDasVeias. It is set on the first successful search and reused by every
        /// later call; while no matching material is loaded it stays null, and each call searches
        /// again.
        /// </summary>
        private static Material _fonte;

        static Visual()
        {
            Mais(PorCriatura);
        }

        /// <summary>
        /// Each builder returns a new Estilo on every call, so later tweaks in Mais stay with one
        /// entry: Helheim_Besteiro gets its own DasMinas(10, 4) without the miner's lamp. The veias
        /// and olhos arguments become strength multipliers, so veias 8 on Brasa gives vein RGB (8,
        /// 3.6, 1.2).
        /// </summary>
        private static Estilo DraugrDoErmos(float veias, float olhos) => new Estilo
        {
            Matiz = -0.08f, Saturacao = -0.72f, Valor = 0.3f, Clareia = 1.6f,
            Veias = Brasa, ForcaDasVeias = veias, TamanhoDasVeias = 3f,
            Olhos = Brasa, ForcaDosOlhos = olhos,
            TomDoEquipamento = Ferrugem, EquipamentoSemCor = 0.5f,
        };

        /// <summary>
        /// The default valor of -0.15 darkens through the shader's _Value; Helheim_Carrapato passes
        /// -0.25 for a darker body. BrilhoDoCorpo gives materials that have no emission map a faint
        /// violet glow in Aplica.
        /// </summary>
        private static Estilo DaMata(float veias, float olhos, float valor = -0.15f) => new Estilo
        {
            Saturacao = -0.25f, Valor = valor, Clareia = 1f,
            Veias = Violeta, ForcaDasVeias = veias, TamanhoDasVeias = 2.5f,
            Olhos = Violeta, ForcaDosOlhos = olhos, BrilhoDoCorpo = 0.04f,
        };

        /// <summary>
        /// Molten-orange veins and eyes; the equipment is moved 45% of the way to grey and then
        /// tinted with soot.
        /// </summary>
        private static Estilo DasMinas(float veias, float olhos) => new Estilo
        {
            Saturacao = -0.45f, Valor = 0.08f, Clareia = 1.2f,
            Veias = Fundido, ForcaDasVeias = veias, TamanhoDasVeias = 2.5f,
            Olhos = Fundido, ForcaDosOlhos = olhos,
            TomDoEquipamento = Fuligem, EquipamentoSemCor = 0.45f,
        };

        /// <summary>
        /// Blood-red veins and eyes, a slight glow on the plain body and dark equipment that is
        /// moved 55% of the way to grey.
        /// </summary>
        private static Estilo DoCoracao(float veias, float olhos) => new Estilo
        {
            Saturacao = -0.6f, Valor = -0.02f, Clareia = 1.15f,
            Veias = Sangue, ForcaDasVeias = veias, TamanhoDasVeias = 2.5f,
            Olhos = Sangue, ForcaDosOlhos = olhos, BrilhoDoCorpo = 0.035f,
            TomDoEquipamento = new Color(0.32f, 0.27f, 0.27f), EquipamentoSemCor = 0.55f,
        };

        private static void Mais(Dictionary<string, Estilo> d)
        {
            // --- A mata ---
            d["Helheim_Tecelao"] = DaMata(10f, 3f);
            d["Helheim_Carrapato"] = DaMata(12f, 3f, -0.25f);
            d["Helheim_Soldado"] = DaMata(12f, 4f);
            d["Helheim_Gjall"] = DaMata(10f, 3f);

            // --- As minas ---
            Estilo mineiro = DasMinas(10f, 4f);
            // A light of intensity 2.6 in the lamp colour. Aplica adds it only if a transform
            // named exactly Head is found on the creature.
            mineiro.Luz = 2.6f;
            mineiro.CorDaLuz = Lampiao;
            mineiro.OssoDaLuz = "Head";
            // Copies the attach child of the PickaxeIron prefab onto the Spine2 bone, 0.22 along
            // the bone's negative Z. Giro tilts it 35 degrees about Z, and Tamanho 1.1 sets the
            // length of its largest side.
            mineiro.Enfeites = new[] { new Enfeite { Prefab = "PickaxeIron", Filho = "attach", Osso = "Spine2",
                Pos = new Vector3(0f, 0.05f, -0.22f), Giro = new Vector3(0f, 0f, 35f),
                Tamanho = 1.1f, Cor = new Color(0.55f, 0.5f, 0.45f) } };
            d["Helheim_Mineiro"] = mineiro;
            d["Helheim_Besteiro"] = DasMinas(10f, 4f);

            Estilo fundidor = DasMinas(18f, 6f);
            fundidor.Luz = 1.2f;
            fundidor.CorDaLuz = Fundido;
            fundidor.OssoDaLuz = "Spine2";
            d["Helheim_Fundidor"] = fundidor;
            d["Helheim_Morgen"] = DasMinas(14f, 4f);

            // The strongest of the mine set: vein strength 22, eye strength 8, a lower Valor and
            // its own reddish equipment tone.
            Estilo forjador = DasMinas(22f, 8f);
            forjador.Valor = 0.05f;
            forjador.Luz = 2.4f;
            forjador.CorDaLuz = Fundido;
            forjador.OssoDaLuz = "Spine2";
            forjador.TomDoEquipamento = new Color(0.42f, 0.36f, 0.32f);
            // Emission maps are taken from the renderers of Charred_Melee and copied onto this
            // creature's renderers that have the same names; see the first step of Aplica.
            forjador.EmissaoDe = "Charred_Melee";
            d["Helheim_Forjador"] = forjador;

            d["Helheim_Asksvin"] = new Estilo { Saturacao = -0.8f, Valor = 0.08f, Clareia = 1.15f,
                Veias = Fundido, ForcaDasVeias = 6f, TamanhoDasVeias = 3f };

            // --- O coração ---
            d["Helheim_Hel"] = new Estilo
            {
                Clareia = 0.85f, BrilhoDoCorpo = 0.1f,
                Veias = Sangue, Olhos = Sangue, ForcaDosOlhos = 4f,
                Nevoa = new Color(0.9f, 0.08f, 0.06f, 0.8f),
                TomDoGelo = new Color(0.55f, 0.1f, 0.08f),
                Luz = 2.2f, CorDaLuz = Sangue, OssoDaLuz = "Head",
                Enfeites = new[] { new Enfeite { Prefab = "HelmetCrownofValheim", Filho = "attach", Osso = "Head",
                    Pos = new Vector3(0f, 0.35f, 0f), Tamanho = 2.4f, Cor = new Color(0.45f, 0.3f, 0.3f),
                    Brilho = 1.2f, CorDoBrilho = Sangue } },
            };

            // Starts from the heart palette, changes brightness and saturation, and sets
            // BrilhoDoCorpo to 0 so the plain-body glow branch in Aplica does not run for it.
            Estilo nidhogg = DoCoracao(20f, 6f);
            nidhogg.Valor = 0.15f;
            nidhogg.Clareia = 1.35f;
            nidhogg.Saturacao = -0.4f;
            nidhogg.BrilhoDoCorpo = 0f;
            d["Helheim_Nidhogg"] = nidhogg;

            Estilo condenado = DoCoracao(18f, 7f);
            condenado.Saturacao = -0.7f;
            condenado.Valor = 0.15f;
            condenado.Clareia = 1.4f;
            d["Helheim_Condenado"] = condenado;

            d["Helheim_Contorcido"] = DoCoracao(12f, 5f);
            // A Clareia of 0.6 scales every material colour down to 60%, for example a channel of
            // 0.5 to 0.3.
            d["Helheim_Lodo"] = new Estilo { Clareia = 0.6f, Olhos = Sangue, BrilhoDoCorpo = 0.06f, Veias = Sangue };

            Estilo valquiria = DoCoracao(16f, 5f);
            valquiria.Valor = 0.12f;
            valquiria.Clareia = 1.35f;
            valquiria.Luz = 1.2f;
            valquiria.CorDaLuz = Sangue;
            valquiria.OssoDaLuz = "head";
            d["Helheim_Valquiria"] = valquiria;
        }

        /// <summary>
        /// Returns the shared Estilo instance, not a copy, so a change to it affects every later
        /// application. A null name returns null before TryGetValue is reached, since that call
        /// throws on a null key.
        /// </summary>
        internal static Estilo De(string prefab) =>
            prefab != null && PorCriatura.TryGetValue(prefab, out Estilo e) ? e : null;

        // ---------------------------------------------------------------------
        // Aplicação.

        internal static void Aplica(GameObject go, string prefab, ZNetScene cena)
        {
            // Prefabs without a style are left untouched and get no entry in Relatos.
            Estilo estilo = De(prefab);
            if (estilo == null) return;
            // Each step adds one phrase to foi; at the end they are joined with "; " into the
            // report.
            List<string> foi = new List<string>();

            // Maps renderer names to the emission textures found on the EmissaoDe prefab; if
            // several renderers there share a name, the last one read wins.
            Dictionary<string, Texture> brilhos = new Dictionary<string, Texture>();
            if (!string.IsNullOrEmpty(estilo.EmissaoDe))
            {
                GameObject fonteDaEmissao = cena.GetPrefab(estilo.EmissaoDe);
                if (fonteDaEmissao != null)
                {
                    // Inactive children are included. A renderer is kept only when its first
                    // material has a non-null _EmissionMap.
                    foreach (Renderer r in fonteDaEmissao.GetComponentsInChildren<Renderer>(true))
                        if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_EmissionMap")
                            && r.sharedMaterial.GetTexture("_EmissionMap") != null)
                            brilhos[r.name] = r.sharedMaterial.GetTexture("_EmissionMap");
                }
            }
            if (brilhos.Count > 0) foi.Add($"emissao de {estilo.EmissaoDe} ({brilhos.Count})");

            // The vein source is looked up only when veins are wanted. If none is found,
            // materialDasVeias stays null and the vein step is skipped for every material.
            Material materialDasVeias = estilo.ForcaDasVeias > 0f ? FonteDasVeias(out _) : null;
            // Counters for the log: hsv counts materials given HSV values and vei counts materials
            // given veins. olh counts eye renderers plus body materials whose emission took the
            // eye colour.
            int hsv = 0, vei = 0, olh = 0;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials.
                if (r is ParticleSystemRenderer) continue;

                // This runs before the colour steps below, so a material that receives a map here
                // counts as having emission at the eye-glow check further down.
                if (brilhos.TryGetValue(r.name, out Texture brilho))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", brilho);

                // A renderer whose name starts with "eye", in any case, is handled as an eye only
                // when the style sets Olhos; otherwise it goes through the body loop like any
                // other renderer.
                if (r.name.StartsWith("eye", System.StringComparison.OrdinalIgnoreCase)
                    && estilo.Olhos.HasValue)
                {
                    // Black eyes mean removal: the renderer's GameObject and its children are
                    // destroyed at once.
                    if (estilo.Olhos.Value == Color.black)
                    {
                        // O cego: os olhos somem, e a cara fica com as órbitas ocas.
                        Object.DestroyImmediate(r.gameObject);
                        olh++;
                        continue;
                    }
                    // The material is cloned so the tint stays on this renderer; only the first
                    // material slot is copied and replaced. With Brasa and ForcaDosOlhos 4, the
                    // emission RGB becomes (4, 1.8, 0.6).
                    Material m = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + "_helheim" };
                    if (m.HasProperty("_Color")) m.color = estilo.Olhos.Value;
                    if (m.HasProperty("_EmissionColor"))
                    {
                        // Enabling the keyword selects the shader variant that reads
                        // _EmissionColor, so the colour set next is drawn.
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", estilo.Olhos.Value * estilo.ForcaDosOlhos);
                    }
                    r.sharedMaterial = m;
                    olh++;
                    continue;
                }

                // Body materials are edited in place through sharedMaterials, so every renderer
                // that uses the same material asset sees the change. Each material takes one of
                // three paths: ice, Flow mist, or the general steps below.
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;

                    // O gelo leva o tom do gelo na paleta própria do material, e a emissão das veias.
                    if (estilo.TomDoGelo != Color.white
                        && m.name.IndexOf("Ice", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && m.HasProperty("_Color"))
                    {
                        // Multiplies channel by channel and keeps alpha: a colour of (0.6, 0.8, 1)
                        // with TomDoGelo (0.55, 0.1, 0.08) becomes (0.33, 0.08, 0.08).
                        m.color = new Color(
                            m.color.r * estilo.TomDoGelo.r, m.color.g * estilo.TomDoGelo.g,
                            m.color.b * estilo.TomDoGelo.b, m.color.a);
                        if (m.HasProperty("_EmissionColor"))
                        {
                            m.EnableKeyword("_EMISSION");
                            // The emission is 60% of the vein colour; on this path Veias is not
                            // multiplied by ForcaDasVeias.
                            m.SetColor("_EmissionColor", estilo.Veias * 0.6f);
                        }
                        // As outras cores azuladas do shader passam à cor das veias, com a mesma intensidade.
                        for (int p = 0; p < m.shader.GetPropertyCount(); p++)
                        {
                            // Walks every property the shader declares and keeps only those whose
                            // type is colour.
                            if (m.shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                            string pr = m.shader.GetPropertyName(p);
                            // _Color e _EmissionColor já foram tratados acima.
                            if (pr == "_Color" || pr == "_EmissionColor") continue;
                            Color c = m.GetColor(pr);
                            // A colour counts as bluish when blue exceeds red by more than 0.05.
                            // For example, (0.2, 0.5, 0.9) has a largest component of 0.9 and
                            // becomes the vein colour times 0.9, while a dim (0.1, 0.1, 0.3) uses
                            // the floor of 0.5. The factor scales all four channels, alpha
                            // included.
                            if (c.b > c.r + 0.05f)
                                m.SetColor(pr, new Color(estilo.Veias.r, estilo.Veias.g, estilo.Veias.b, c.a)
                                    * Mathf.Max(c.maxColorComponent, 0.5f));
                        }
                        // Ice materials skip brightening, HSV, veins and eye emission.
                        continue;
                    }

                    // A névoa (shader Flow) leva a cor da névoa em todos os canais de cor.
                    if (estilo.Nevoa != Color.black && m.shader != null && m.shader.name.Contains("Flow"))
                    {
                        // Each listed property that the material has is set to the same mist
                        // colour, alpha included.
                        foreach (string cor in new[] { "_Color", "_TintColor", "_EmissionColor", "_MainColor", "_FoamColor" })
                            if (m.HasProperty(cor)) m.SetColor(cor, estilo.Nevoa);
                        // Mist materials then skip the general steps.
                        continue;
                    }

                    // Clareia scales RGB and clamps each channel at 1: with 1.6, a channel of 0.5
                    // becomes 0.8 and one of 0.7 becomes 1. The factor multiplies the current
                    // colour, so a second run on the same material compounds it.
                    if (m.HasProperty("_Color"))
                        m.color = new Color(Mathf.Min(1f, m.color.r * estilo.Clareia),
                            Mathf.Min(1f, m.color.g * estilo.Clareia),
                            Mathf.Min(1f, m.color.b * estilo.Clareia), m.color.a);

                    // The presence of _Hue alone decides whether all three HSV values are written.
                    if (m.HasProperty("_Hue"))
                    {
                        m.SetFloat("_Hue", estilo.Matiz);
                        m.SetFloat("_Saturation", estilo.Saturacao);
                        m.SetFloat("_Value", estilo.Valor);
                        hsv++;
                    }

                    // As veias: a textura de ruído de outro material, tingida com a cor das veias.
                    if (materialDasVeias != null && m.HasProperty("_NoiseGlowTex"))
                    {
                        // This runs only when a vein source was found and the shader has a
                        // noise-glow slot. The colour passed already carries the strength, and
                        // TamanhoDasVeias becomes _NoiseGlowSize.
                        Veias(m, materialDasVeias, estilo.Veias * estilo.ForcaDasVeias, estilo.TamanhoDasVeias);
                        vei++;
                    }

                    bool emissao = m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null;
                    if (estilo.Olhos.HasValue && m.HasProperty("_EmissionColor") && emissao)
                    {
                        // Olhos só para quem tem onde os brilhar: tingir a emissão de outra mancha
                        // daria brilho onde a textura não o tem.
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", estilo.Olhos.Value * estilo.ForcaDosOlhos);
                        olh++;
                    }
                    else if (estilo.BrilhoDoCorpo > 0f && m.HasProperty("_EmissionColor") && !emissao)
                    {
                        // The plain-body glow applies only to materials without an emission map,
                        // so it never overlaps the eye branch above. Its colour is Veias times
                        // BrilhoDoCorpo, for example Sangue times 0.035.
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", estilo.Veias * estilo.BrilhoDoCorpo);
                    }
                }
            }
            foi.Add($"hsv em {hsv}, veias em {vei}, olhos em {olh} material(is)");

            // This runs before the new light is added below, so that light keeps CorDaLuz. When
            // Olhos is not set, existing lights are not touched.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                // As luzes da criatura tomam a cor dos olhos; no cego, a cor da luz do estilo.
                if (estilo.Olhos.HasValue)
                    l.color = estilo.Olhos.Value == Color.black ? estilo.CorDaLuz : estilo.Olhos.Value;

            // Each ornament is attached independently; a failed one is logged as NAO and the rest
            // are still tried.
            foreach (Enfeite en in estilo.Enfeites)
            {
                GameObject peça = Prende(go, en, cena);
                foi.Add($"{en.Prefab}->{en.Osso}: {(peça != null ? "ok" : "NAO")}");
            }

            // A light is added only when Luz is positive and OssoDaLuz names a transform found on
            // the creature; its range is fixed at 6.
            if (estilo.Luz > 0f)
            {
                Transform osso = AchaOsso(go.transform, estilo.OssoDaLuz);
                if (osso != null)
                {
                    GameObject luz = new GameObject("Helheim_Luz");
                    luz.transform.SetParent(osso, false);
                    Light l = luz.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = estilo.CorDaLuz;
                    l.range = 6f;
                    l.intensity = estilo.Luz;
                    foi.Add("luz");
                }
            }

            // Keyed by prefab, so applying the style to another instance of the same prefab
            // replaces the earlier report.
            Relatos[prefab] = string.Join("; ", foi);
            Plugin.Log.LogInfo($"[Visual] {prefab}: {Relatos[prefab]}.");
        }

        /// <summary>As veias do jogo, de outro material: a textura e os truques, para a cor mandar.</summary>
        internal static void Veias(Material m, Material fonte, Color cor, float tamanho)
        {
            // Replaces m's own noise texture with the source's. _NoiseGlowEdge is copied only when
            // both shaders declare it.
            m.SetTexture("_NoiseGlowTex", fonte.GetTexture("_NoiseGlowTex"));
            m.SetFloat("_NoiseGlowEnabled", 1f);
            m.SetFloat("_NoiseGlowSize", tamanho);
            if (fonte.HasProperty("_NoiseGlowEdge") && m.HasProperty("_NoiseGlowEdge"))
                m.SetFloat("_NoiseGlowEdge", fonte.GetFloat("_NoiseGlowEdge"));
            // The colour carries the strength, since it is the only intensity value set here.
            m.SetColor("_NoiseGlowColor", cor);
            // Keywords containing NOISE are switched on so the shader variant draws the glow; none
            // of m's own keywords are switched off.
            foreach (string kw in fonte.shaderKeywords)
                if (kw.Contains("NOISE")) m.EnableKeyword(kw);
        }

        /// <summary>O material de onde saem as veias — qualquer um com as veias de ruído ligadas serve.</summary>
        internal static Material FonteDasVeias(out string nome)
        {
            // Resources.FindObjectsOfTypeAll returns every loaded Material, including those not
            // used in the scene. The first one with a noise texture and _NoiseGlowEnabled at 0.5
            // or more is cached.
            if (_fonte == null)
            {
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.HasProperty("_NoiseGlowTex")
                        && m.HasProperty("_NoiseGlowEnabled") && m.GetFloat("_NoiseGlowEnabled") >= 0.5f
                        && m.GetTexture("_NoiseGlowTex") != null) { _fonte = m; break; }
            }
            // The name is an empty string when nothing was found; Aplica discards it.
            nome = _fonte != null ? _fonte.name : "";
            return _fonte;
        }

        /// <summary>Um osso pelo nome, na criatura; "@capacete" leva ao capacete do VisEquipment.
        /// O osso que não existe volta vazio.</summary>
        internal static Transform AchaOsso(Transform raiz, string nome)
        {
            // A null or empty name gives null, which Aplica and Prende treat as no bone.
            if (string.IsNullOrEmpty(nome)) return null;
            // Returns m_helmet from the root's VisEquipment, or null when the root has no
            // VisEquipment.
            if (nome == "@capacete") return raiz.GetComponent<VisEquipment>()?.m_helmet;

            // Inactive children and the root itself are included; the first exact, case-sensitive
            // match in GetComponentsInChildren order wins.
            foreach (Transform t in raiz.GetComponentsInChildren<Transform>(true))
                if (t.name == nome) return t;
            return null;
        }

        /// <summary>
        /// Copies one ornament's mesh onto a bone of the creature and returns the copy, or null
        /// when the bone, the source prefab or the Filho child cannot be found.
        /// </summary>
        private static GameObject Prende(GameObject criatura, Enfeite en, ZNetScene cena)
        {
            Transform osso = AchaOsso(criatura.transform, en.Osso);

            // O prefab vem da cena e, se lá não estiver, do ObjectDB.
            GameObject fonte = cena.GetPrefab(en.Prefab)
                               ?? ObjectDB.instance?.GetItemPrefab(en.Prefab);
            if (osso == null || fonte == null) return null;

            // Filho is a path for Transform.Find under the prefab root; without it the whole
            // prefab is copied.
            Transform parte = string.IsNullOrEmpty(en.Filho) ? fonte.transform : fonte.transform.Find(en.Filho);
            if (parte == null) return null;

            // Parented with worldPositionStays false, so the part's local transform is kept
            // relative to the bone until it is overwritten below.
            GameObject cópia = Object.Instantiate(parte.gameObject, osso, false);
            cópia.name = $"Helheim_Enfeite_{en.Prefab}";
            // The part may be inactive inside its prefab, so the copy is activated explicitly.
            cópia.SetActive(true);

            // O que fica é só a casca: malha, material, posição. Nenhum outro componente tem de
            // existir num enfeite pendurado.
            foreach (Component c in cópia.GetComponentsInChildren<Component>(true))
                if (!(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer))
                    Object.DestroyImmediate(c);

            // Dividing by the bone's world scale makes Pos read as world-sized distances along the
            // bone's axes: with a bone scale of 0.01, a Pos z of -0.6 becomes a local -60.
            cópia.transform.localPosition = Vector3.Scale(en.Pos, Inverso(osso.lossyScale));
            // Giro is in Euler degrees relative to the bone.
            cópia.transform.localRotation = Quaternion.Euler(en.Giro);

            // O Tamanho é a maior medida do enfeite, livre da escala do osso.
            float escala = 1f;
            // A Tamanho of zero or less keeps the copy's own size, apart from cancelling the bone
            // scale.
            if (en.Tamanho > 0f)
            {
                Vector3 med = Medida(cópia);
                // Takes the largest side of the measured box: with Tamanho 3.6 and a largest side
                // of 1.2, escala becomes 3. A side of 0.001 or less leaves escala at 1.
                float eixo = Mathf.Max(med.x, Mathf.Max(med.y, med.z));
                if (eixo > 0.001f) escala = en.Tamanho / eixo;
            }
            // Multiplies the copy's existing local scale by escala, then by the inverse bone
            // scale. When that local scale starts at 1, the largest side ends near Tamanho in
            // world units, ignoring rotation.
            cópia.transform.localScale = Vector3.Scale(cópia.transform.localScale * escala,
                Inverso(osso.lossyScale));

            foreach (Renderer r in cópia.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is cloned so the tint stays on this copy. Cor multiplies the
                    // existing colour channel by channel, and values above 1, such as 1.25,
                    // brighten it.
                    Material m = new Material(mats[i]) { name = mats[i].name + "_helheim" };
                    if (m.HasProperty("_Color")) m.color *= en.Cor;
                    if (en.Brilho > 0f && m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", en.CorDoBrilho * en.Brilho);
                    }
                    mats[i] = m;
                }
                // The array is assigned back because the sharedMaterials getter returns a new
                // array.
                r.sharedMaterials = mats;
            }
            return cópia;
        }

        /// <summary>
        /// Returns the size of a box holding every mesh under go, in go's local units. Every mesh
        /// box is centred at the origin, so the result is the largest width, height and depth over
        /// the meshes, without their offsets.
        /// </summary>
        private static Vector3 Medida(GameObject go)
        {
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            // The first mesh replaces the empty starting box instead of being merged into it.
            bool primeiro = false;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Dividing the mesh's world scale by the root's leaves only the scale between the
                // mesh and the root; the 1e-4 floor avoids a division by zero.
                Vector3 escala = mf.transform.lossyScale;
                Vector3 raiz = go.transform.lossyScale;
                Vector3 tam = Vector3.Scale(b.size, new Vector3(
                    escala.x / Mathf.Max(1e-4f, raiz.x),
                    escala.y / Mathf.Max(1e-4f, raiz.y),
                    escala.z / Mathf.Max(1e-4f, raiz.z)));
                Bounds ajustado = new Bounds(Vector3.zero, tam);
                if (!primeiro) { bounds = ajustado; primeiro = true; }
                else bounds.Encapsulate(ajustado);
            }
            // With no mesh the result is Vector3.zero, and Prende then keeps escala at 1.
            return bounds.size;
        }

        /// <summary>
        /// Takes the reciprocal of each axis with a floor of 1e-4, so a zero or negative component
        /// yields 10000 instead of a division by zero.
        /// </summary>
        private static Vector3 Inverso(Vector3 v) =>
            new Vector3(1f / Mathf.Max(1e-4f, v.x), 1f / Mathf.Max(1e-4f, v.y), 1f / Mathf.Max(1e-4f, v.z));

        // ---------------------------------------------------------------------
        // O equipamento no cliente: o boss veste a paleta dele, o jogador, o seu.

        /// <summary>
        /// Tinge o equipamento que uma criatura com estilo veste. Não toca no jogador.
        /// </summary>
        internal static void NoEquipamento(VisEquipment vis, GameObject peca)
        {
            // A missing argument means there is nothing to tint.
            if (vis == null || peca == null) return;
            Character dono = vis.GetComponent<Character>();
            // Equipment with no Character owner, and anything a player wears, is skipped.
            if (dono == null || dono.IsPlayer()) return;

            // The style is chosen by the owner's prefab name as Utils.GetPrefabName returns it,
            // not by the equipment item.
            Estilo estilo = De(Utils.GetPrefabName(dono.gameObject));
            // A white tone with no desaturation would leave the colours as they are, so such
            // styles stop here.
            if (estilo == null || (estilo.TomDoEquipamento == Color.white && estilo.EquipamentoSemCor <= 0f))
                return;

            foreach (Renderer r in peca.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // .materials, não .sharedMaterials: tingir o do prefab pintaria TODO equipamento igual.
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m == null || !m.HasProperty("_Color")) continue;
                    Color c = m.color;
                    // Grey uses weights 0.3, 0.59 and 0.11, and EquipamentoSemCor sets how far to
                    // move towards it. With Ferrugem and 0.5, (0.8, 0.4, 0.2) gives a grey of
                    // 0.498, blends to (0.649, 0.449, 0.349) and is tinted to about (0.40, 0.22,
                    // 0.15).
                    float cinza = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    Color dessaturada = Color.Lerp(c, new Color(cinza, cinza, cinza, c.a), estilo.EquipamentoSemCor);
                    m.color = new Color(dessaturada.r * estilo.TomDoEquipamento.r,
                        dessaturada.g * estilo.TomDoEquipamento.g, dessaturada.b * estilo.TomDoEquipamento.b, c.a);
                    // Saturation only goes down: with EquipamentoSemCor 0.4, a value of 0 becomes
                    // -0.4 while -0.6 is kept. Next, emission brighter than 0.05 becomes Olhos
                    // times max(1, half of ForcaDosOlhos), so strength 8 gives 4 and strength 2
                    // gives 1.
                    if (m.HasProperty("_Hue"))
                        m.SetFloat("_Saturation", Mathf.Min(m.GetFloat("_Saturation"), -estilo.EquipamentoSemCor));
                    // Os detalhes que já brilham tomam a cor dos olhos.
                    if (estilo.Olhos.HasValue && m.HasProperty("_EmissionColor")
                        && m.GetColor("_EmissionColor").maxColorComponent > 0.05f)
                        m.SetColor("_EmissionColor", estilo.Olhos.Value * Mathf.Max(1f, estilo.ForcaDosOlhos * 0.5f));

                    // Veias já ligadas no equipamento tomam a cor das veias da criatura.
                    if (estilo.ForcaDasVeias > 0f && m.HasProperty("_NoiseGlowColor")
                        && m.HasProperty("_NoiseGlowEnabled") && m.GetFloat("_NoiseGlowEnabled") > 0.5f)
                        m.SetColor("_NoiseGlowColor", estilo.Veias * estilo.ForcaDasVeias);
                }
                // Writing the array back stores the tinted colours. r.materials already gives this
                // renderer its own instances, so other wearers of the same item keep their
                // colours.
                r.materials = mats;
            }
        }
    }

    /// <summary>Tinge cada peça vestida por uma criatura com estilo.</summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class VisEquipment_AttachItem_VisualPatch
    {
        /// <summary>
        /// Runs after AttachItem with the object it returned; if that object is null, NoEquipamento
        /// returns at once.
        /// </summary>
        private static void Postfix(VisEquipment __instance, GameObject __result)
            => Visual.NoEquipamento(__instance, __result);
    }

    /// <summary>As camadas do peito/pernas não passam por AttachItem: tinge cada uma das criadas.</summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class VisEquipment_AttachArmor_VisualPatch
    {
        private static void Postfix(VisEquipment __instance, System.Collections.Generic.List<GameObject> __result)
        {
            // A null list means nothing was created; otherwise each created object goes through
            // the same checks in NoEquipamento.
            if (__result == null) return;
            foreach (GameObject peca in __result)
                Visual.NoEquipamento(__instance, peca);
        }
    }
}
