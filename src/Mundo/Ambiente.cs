/*
 * Builds one sky environment per tier by cloning an environment the game already has and
 * repainting it. Cria picks the model: the first configured name the game knows, or else the
 * game's first environment. For each tier from Anel.Tiers() it clones that model, clears the wet,
 * cold, freezing, dark and snow settings, and applies the tier palette plus the fog and brightness
 * settings. It then appends the clone to EnvMan under the name from NomeDoAmbiente, the same name
 * other code uses to force that sky.
 */
using UnityEngine;

namespace CysaNia.Mundo
{
    // O ceu do Helheim: um ambiente por tier, copiado de um ambiente do
    // jogo e pintado com a paleta do tier.
    internal static class Ambiente
    {
        // O ambiente do jogo que serviu de base.
        internal static string Base { get; private set; } = "";

        /// <summary>
        /// Tier 10 gives "Helheim_T10"; Cria registers each clone under this name and callers force
        /// the sky by it.
        /// </summary>
        internal static string NomeDoAmbiente(int tier)
        {
            return "Helheim_T" + tier.ToString();
        }

        private struct Paleta
        {
            public Color Nevoa;
            public Color Luz;
            public Color Sol;
        }

        /// <summary>
        /// Tiers 10, 11 and 12 have their own colors; every other tier, 9 included, falls to the
        /// default case.
        /// </summary>
        private static Paleta Cores(int tier)
        {
            switch (tier)
            {
                case 10:
                    return new Paleta { Nevoa = new Color(0.1f, 0.06f, 0.14f), Luz = new Color(0.24f, 0.17f, 0.32f), Sol = new Color(0.75f, 0.45f, 0.9f) };
                case 11:
                    return new Paleta { Nevoa = new Color(0.16f, 0.09f, 0.05f), Luz = new Color(0.36f, 0.23f, 0.13f), Sol = new Color(1f, 0.55f, 0.2f) };
                case 12:
                    return new Paleta { Nevoa = new Color(0.14f, 0.03f, 0.03f), Luz = new Color(0.32f, 0.09f, 0.08f), Sol = new Color(1f, 0.22f, 0.15f) };
                default:
                    return new Paleta { Nevoa = new Color(0.18f, 0.14f, 0.13f), Luz = new Color(0.36f, 0.3f, 0.27f), Sol = new Color(1f, 0.48f, 0.32f) };
            }
        }

        internal static void Cria(EnvMan env)
        {
            if (env == null)
                return;

            // O primeiro da lista da configuracao que o jogo tiver; se
            // nenhum, o primeiro ambiente do jogo.
            EnvSetup modelo = null;
            // Each comma-separated name is trimmed, so "A, B" tries "A" and then "B"; a null
            // setting is treated as having no names.
            foreach (string nome in (Cfg.AmbienteBase.Value ?? "").Split(','))
            {
                modelo = env.GetEnv(nome.Trim());
                if (modelo != null)
                {
                    Base = modelo.m_name;
                    break;
                }
            }
            if (modelo == null && env.m_environments.Count > 0)
            {
                modelo = env.m_environments[0];
                Base = modelo.m_name;
            }
            if (modelo == null)
            {
                Plugin.Log.LogWarning("[Ambiente] nenhum ambiente do jogo para copiar.");
                return;
            }

            foreach (int tier in Anel.Tiers())
            {
                EnvSetup e = modelo.Clone();
                e.m_name = NomeDoAmbiente(tier);
                e.m_default = false;
                e.m_isWet = false;
                e.m_isCold = e.m_isColdAtNight = false;
                e.m_isFreezing = e.m_isFreezingAtNight = false;
                e.m_alwaysDark = false;
                e.m_snowBuildup = 0f;

                Paleta p = Cores(tier);
                e.m_fogColorDay = e.m_fogColorMorning = e.m_fogColorEvening = p.Nevoa;
                // Unity multiplies all four channels, alpha included, so tier 10's night fog
                // becomes (0.05, 0.03, 0.07) with alpha 0.5.
                e.m_fogColorNight = p.Nevoa * 0.5f;
                e.m_fogColorSunDay = e.m_fogColorSunMorning = e.m_fogColorSunEvening = p.Sol * 0.6f;
                e.m_fogColorSunNight = p.Nevoa * 0.4f;

                // Negative fog settings clamp to zero, and night is 1.5 times denser, so 0.02 by
                // day gives 0.03 at night.
                float nevoa = Mathf.Max(0f, Cfg.Nevoa.Value);
                e.m_fogDensityDay = e.m_fogDensityMorning = e.m_fogDensityEvening = nevoa;
                e.m_fogDensityNight = nevoa * 1.5f;

                // Brightness has a floor of 0.1. Tier 10's light (0.24, 0.17, 0.32) times 1.7 is
                // (0.408, 0.289, 0.544), with each channel capped at 1, then scaled by brightness;
                // night uses 0.55 of that.
                float brilho = Mathf.Max(0.1f, Cfg.Brilho.Value);
                Color luz = new Color(Mathf.Min(1f, p.Luz.r * 1.7f), Mathf.Min(1f, p.Luz.g * 1.7f), Mathf.Min(1f, p.Luz.b * 1.7f));
                e.m_ambColorDay = luz * brilho;
                e.m_ambColorNight = luz * 0.55f * brilho;
                e.m_sunColorDay = e.m_sunColorMorning = e.m_sunColorEvening = p.Sol;
                e.m_sunColorNight = p.Sol * 0.45f;
                e.m_lightIntensityDay = 1f * brilho;
                e.m_lightIntensityNight = 0.35f * brilho;
                e.m_sunAngle = 25f;

                // Se ja havia um com o mesmo nome, sai o velho.
                EnvSetup antigo = env.GetEnv(e.m_name);
                if (antigo != null)
                    env.m_environments.Remove(antigo);
                // Dropping the old entry first means running Cria again leaves one environment per
                // name instead of duplicates.
                env.AppendEnvironment(e);
            }

            Plugin.Log.LogInfo($"[Ambiente] ceu do Helheim criado a partir de '{Base}'.");
        }
    }
}
