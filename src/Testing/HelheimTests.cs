/*
 * Runs coroutine checks on the ring region and its tiers: the patches, world geometry, sky, map,
 * filtered content, and a round trip of the local player out to the first tier's camp and back.
 * Registrar passes each coroutine under the key G. The checks share the local player through Eu,
 * and some of them move that player or change the minimap. SemCriaturas fails unless the player is
 * already standing in the ring, which ViagemAoAcampamento brings about. Volta teleports the player
 * back to the temple.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using ValheimMMO;
using CysaNia.Mundo;
using CysaNia.Viagem;
using CysaNia.Criaturas;

namespace CysaNia.Testing
{
    internal static class HelheimTests
    {
        /// <summary>
        /// Key passed with every registration in Registrar.
        /// </summary>
        private const string G = "helheim";

        /// <summary>
        /// Registers the camp trip before the creature check and the return last. The creature
        /// check needs the player already in the ring, and the return takes the player out of it.
        /// </summary>
        internal static void Registrar()
        {
            T.Registrar(G, "patches do Helheim aplicados", Patches);
            T.Registrar(G, "anel ligado no mundo local", Ligado);
            T.Registrar(G, "geometria: tiers, planalto e abismo", Geometria);
            T.Registrar(G, "ceu do Helheim criado para cada tier", Ceu);
            T.Registrar(G, "mapa cobre e pinta o anel", Mapa);
            T.Registrar(G, "conteudo do jogo base filtrado", Conteudo);
            T.Registrar(G, "viagem ao acampamento: chao, nome, ceu e sem empurrao", ViagemAoAcampamento);
            T.Registrar(G, "sem criaturas do jogo base no anel", SemCriaturas);
            T.Registrar(G, "volta ao templo", Volta);
        }

        /// <summary>
        /// Re-reads Player.m_localPlayer on every access, so the lambdas handed to the waits see
        /// the current character. The value is null when there is no local character.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        private static IEnumerator Patches()
        {
            // The message joins the refused patches with " | ", so two failures read as "A | B".
            T.Ok(Plugin.PatchesComFalha.Count == 0, "patches recusados: " + string.Join(" | ", Plugin.PatchesComFalha));
            yield break;
        }

        private static IEnumerator Ligado()
        {
            T.Ok(Estado.Ativo, "Estado.Ativo no mundo local");
            // Requires a live generator whose world is not flagged m_menu.
            T.Ok(WorldGenerator.instance != null && !WorldGenerator.instance.m_world.m_menu, "gerador do mundo de verdade carregado");
            yield break;
        }

        private static IEnumerator Geometria()
        {
            var gen = WorldGenerator.instance;
            if (gen == null) { T.Ok(false, "gerador do mundo"); yield break; }

            // The two arrays are paired by index: 50° expects tier 9, 150° tier 10, 250° tier 11
            // and 330° tier 12. Each sample point in the middle of the ring is checked for tier,
            // engine biome, sector name and a height above 35 m.
            var tiers = new[] { 9, 10, 11, 12 };
            var angulos = new[] { 50f, 150f, 250f, 330f };
            for (int i = 0; i < 4; i++)
            {
                var ponto = Anel.PontoNoMeio(angulos[i]);
                int tier = Anel.Tier(ponto.x, ponto.z);
                T.Igual(tiers[i], tier, $"tier no angulo {angulos[i]}");

                var bioma = gen.GetBiome(ponto.x, ponto.z, 0.02f, false);
                T.Igual(Setores.BiomaDeMotor(tier), bioma, $"bioma de motor do tier {tier}");

                var setor = gen.GetBiomeSector(new Vector3(ponto.x, 0f, ponto.z), false).GetName(false);
                T.Igual(Setores.Nome(tier), setor, $"nome do setor do tier {tier}");

                float chao = gen.GetHeight(ponto.x, ponto.z);
                T.Ok(chao > 35f, $"tier {tier}: chao acima do mar no meio do anel (veio {chao:0} m)");
            }

            // entre o mundo base e o anel: abismo.
            const float angulo = 50f * Mathf.Deg2Rad;
            // x comes from Sin and z from Cos along the same bearing as the 50° sample. At 10700 m
            // that gives about (8197, 6878), a point between the base world and the ring that must
            // sit below -100 m.
            float fora = gen.GetHeight(Mathf.Sin(angulo) * 10700f, Mathf.Cos(angulo) * 10700f);
            T.Ok(fora < -100f, $"abismo entre o mundo base e o anel (10.700 m): {fora:0} m");
            // Samples 40 m past the outer radius Rout along the same bearing, which must also fall
            // below -100 m.
            float depois = gen.GetHeight(Mathf.Sin(angulo) * (Anel.Rout + 40f), Mathf.Cos(angulo) * (Anel.Rout + 40f));
            T.Ok(depois < -100f, $"abismo depois do anel: {depois:0} m");

            // o mundo base fica fora do anel.
            T.Ok(!Anel.NoAnel(5000f, 0f) && !Anel.NoAnel(0f, 10400f), "mundo base fora do anel");

            // relevo real em todo o meio do anel (nada de mar sob o chao).
            float minima = float.MaxValue, maxima = float.MinValue;
            int submersos = 0;
            // Sweeps 360 samples at half-degree offsets (0.5, 1.5, … 359.5), tracking min and max
            // height and counting samples under 35 m.
            for (int p = 0; p < 360; p++)
            {
                var ponto = Anel.PontoNoMeio(p + 0.5f);
                minima = Mathf.Min(minima, ponto.y);
                maxima = Mathf.Max(maxima, ponto.y);
                if (ponto.y < 35f) submersos++;
            }
            // The range is noted before the assertion, so it still shows up when the check fails.
            T.Nota($"relevo no meio do anel: {minima:0} a {maxima:0} m; {submersos} de 360 pontos abaixo de 35 m.");
            T.Ok(submersos == 0, "nenhum ponto do meio do anel abaixo do nivel do mar");
            yield break;
        }

        private static IEnumerator Ceu()
        {
            var env = EnvMan.instance;
            if (env == null) { T.Ok(false, "EnvMan"); yield break; }
            T.Nota("ambiente base: " + Ambiente.Base);

            // Every tier from Anel.Tiers needs an environment with its own name. The day fog is
            // compared with Mathf.Approximately because both values are floats.
            foreach (int tier in Anel.Tiers())
            {
                var ambiente = env.GetEnv(Ambiente.NomeDoAmbiente(tier));
                T.Ok(ambiente != null, $"ambiente {Ambiente.NomeDoAmbiente(tier)} existe");
                if (ambiente != null)
                {
                    T.Ok(!ambiente.m_isFreezing && !ambiente.m_isCold && Mathf.Approximately(ambiente.m_fogDensityDay, Cfg.Nevoa.Value),
                        $"{ambiente.m_name}: sem frio e nevoa da config");
                }
            }
            yield break;
        }

        private static IEnumerator Mapa()
        {
            var mini = Minimap.instance;
            if (mini == null) { T.Ok(false, "minimapa"); yield break; }

            // When the map has not been drawn yet, the test adjusts the scale and generates it
            // itself, timing the work.
            if (!mini.m_hasGenerated)
            {
                var sw = Stopwatch.StartNew();
                Minimapa.AjustaEscala(mini);
                mini.GenerateWorldMap();
                T.Nota($"mapa desenhado pelo teste em {sw.ElapsedMilliseconds} ms (jogo sem janela)");
            }

            // Half the texture width in metres; for example, 2048 px × 12 m / 2 gives 12288 m.
            float alcance = mini.m_textureSize * mini.m_pixelSize / 2f;
            T.Nota($"mapa: {mini.m_textureSize} px x {mini.m_pixelSize:0.##} m = textura ate {alcance:0} m, circulo visivel ate {Minimapa.RaioVisivel(mini):0} m");
            T.Ok(Minimapa.RaioVisivel(mini) >= Anel.Rout,
                $"circulo do mapa cobre o fim do anel ({Anel.Rout:0} m)");
            T.Ok(Minimapa.Pintados > 0, $"anel pintado no mapa ({Minimapa.Pintados} pixels)");
            // The scale read back from the map data must equal the current pixel size.
            T.Ok(Mathf.Approximately(Minimapa.EscalaGravada(mini.GetMapData()), mini.m_pixelSize), "escala gravada no dado do mapa");

            // escala segura: mudar a escala nao pode ler o dado como se
            // ainda fosse do tamanho antigo. Explora um ponto com outra
            // escala, volta a escala e recarrega o dado.
            var ponto = new Vector3(3000f, 0f, 2000f);
            // Explores at 12 m per pixel and saves that data. It then restores the old scale
            // before SetMapData, so the data is loaded under a scale it was not recorded with.
            float antiga = mini.m_pixelSize;
            mini.m_pixelSize = 12f;
            // Reset clears earlier exploration, so only the 40 m circle around the point is
            // marked.
            mini.Reset();
            mini.Explore(ponto, 40f);
            var dado = mini.GetMapData();
            mini.m_pixelSize = antiga;
            mini.SetMapData(dado);
            // m_explored is indexed row-major: py × textureSize + px.
            mini.WorldToPixel(ponto, out int px, out int py);
            T.Ok(mini.m_explored[py * mini.m_textureSize + px], "ponto explorado continua explorado depois de mudar a escala");
            // A point 400 m east lies well outside the 40 m radius and must stay unexplored.
            mini.WorldToPixel(ponto + new Vector3(400f, 0f, 0f), out px, out py);
            T.Ok(!mini.m_explored[py * mini.m_textureSize + px], "e o que nao foi explorado continua escondido");

            // Leaves the map fully revealed after the Reset above.
            mini.ExploreAll();
            yield break;
        }

        private static IEnumerator Conteudo()
        {
            T.Ok(Setores.VegetacaoDoAnel != null, "lista de vegetacao do anel montada");
            if (Setores.VegetacaoDoAnel != null)
            {
                var nomes = new List<string>();
                foreach (var vegetacao in Setores.VegetacaoDoAnel)
                    nomes.Add(vegetacao.m_prefab != null ? vegetacao.m_prefab.name : vegetacao.m_name);
                T.Nota($"vegetacao permitida no anel ({nomes.Count}): {string.Join(", ", nomes)}");

                // nada do jogo base de graca no anel
                string todos = string.Join(" ", nomes);
                // string.Contains is an ordinal, case-sensitive match, so each token matches only
                // in the casing written here.
                foreach (var fora in new[] { "copper", "silver", "Tin", "Obsidian", "Pickable" })
                    T.Ok(!todos.Contains(fora), $"sem '{fora}' de graca no anel");
            }
            T.Ok(Setores.EstruturasBloqueadas > 0, $"estruturas do jogo base bloqueadas ({Setores.EstruturasBloqueadas})");
            yield break;
        }

        /// <summary>
        /// Shared by the trip and the return: the teleport must be accepted, finish within 90 s,
        /// and the player must then touch ground within 30 s.
        /// </summary>
        private static IEnumerator Chega(Vector3 destino, string onde)
        {
            T.Ok(Rota.Leva(Eu, destino), $"teleporte para {onde} aceito");
            yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f, $"fim do teleporte para {onde}");
            yield return T.EsperaAte(() => Eu != null && Eu.IsOnGround(), 30f, $"pe no chao em {onde}");
        }

        private static IEnumerator ViagemAoAcampamento()
        {
            if (Eu == null) { T.Ok(false, "personagem ativo"); yield break; }

            // Destination is the camp point of tier 9.
            var destino = Rota.PontoDoTier(9);
            yield return Chega(destino, "acampamento");

            var eu = Eu;
            var posicao = eu.transform.position;
            T.Ok(Anel.NoAnel(posicao), $"chegou no anel ({Anel.Raio(posicao.x, posicao.z):0} m do centro)");
            T.Nota($"acampamento: {posicao:F0}; chao do anel calculado {Anel.AlturaEmMetros(posicao.x, posicao.z):0} m");
            // Position height must be within 6 m of the ring's computed ground height at the same
            // x, z.
            T.Ok(Mathf.Abs(posicao.y - Anel.AlturaEmMetros(posicao.x, posicao.z)) < 6f,
                "de pe no terreno do anel (altura bate com a geometria)");

            // Waits for the current biome name, then the environment, to switch to tier 9's
            // values.
            yield return T.EsperaAte(() => Eu.GetCurrentBiomeData()?.GetName(false) == Setores.Nome(9), 10f, "bioma atual = Ermos de Ossos");
            yield return T.EsperaAte(() => EnvMan.instance.GetCurrentEnvironment()?.m_name == Ambiente.NomeDoAmbiente(9), 30f, "ceu = Helheim_T9");

            // vivo parado no anel: nada de dano, nada de empurrao da borda
            foreach (var monstro in Character.GetAllCharacters())
            {
                if (monstro == null || monstro.IsPlayer()) continue;
                if (Vector3.Distance(monstro.transform.position, eu.transform.position) < 80f)
                {
                    // Ownership is claimed first so the local client owns the networked object it
                    // destroys.
                    monstro.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(monstro.gameObject);
                }
            }

            // Settles for 1 s, then allows less than 1.5 m of drift over the next 5 s.
            yield return T.Espera(1f);
            var antes = eu.transform.position;
            yield return T.Espera(5f);
            float andou = Vector3.Distance(antes, Eu.transform.position);
            T.Ok(andou < 1.5f, $"parado no anel sem empurrao da borda (andou {andou:0.0} m em 5 s)");
            T.Ok(!Eu.IsDead(), "vivo no anel");
            T.Nota($"vento no anel: intensidade {EnvMan.instance.GetWindIntensity():0.00}");
        }

        private static IEnumerator SemCriaturas()
        {
            if (Eu == null || !Anel.NoAnel(Eu.transform.position)) { T.Ok(false, "personagem no anel (rode depois da viagem)"); yield break; }
            // God mode covers the 30 s wait so attacks cannot kill the player, and it is switched
            // off afterwards.
            Eu.SetGodMode(true);
            yield return T.Espera(30f);
            Eu.SetGodMode(false);

            int contagem = 0;
            string nomes = "";
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                // Skips anything Criaturas.Criaturas.Def recognises. Everything else within 120 m
                // counts against the zero expected.
                if (Criaturas.Criaturas.Def(c) != null) continue;
                if (Vector3.Distance(c.transform.position, Eu.transform.position) > 120f) continue;
                contagem++;
                // Names are joined with trailing spaces and trimmed in the message.
                nomes += Utils.GetPrefabName(c.gameObject) + " ";
            }
            T.Igual(0, contagem, $"criaturas a ate 120 m depois de 30 s ({nomes.Trim()})");
        }

        private static IEnumerator Volta()
        {
            if (Eu == null) { T.Ok(false, "personagem ativo"); yield break; }

            var templo = Rota.Templo();
            yield return Chega(templo, "templo");
            // Horizontal distance only, ignoring y; it must be under 60 m.
            float dist = Vector3.Distance(new Vector3(templo.x, 0, templo.z), new Vector3(Eu.transform.position.x, 0, Eu.transform.position.z));
            T.Ok(dist < 60f, $"de volta ao templo ({dist:0} m dele)");
        }
    }
}
