/*
 * Registers three screenshot tests with T under the "helheim" group and runs them as coroutines.
 * Each test checks for a local player, teleports it with Rota.Leva and waits up to 90 seconds for
 * the teleport to end. It then pins the time of day through EnvMan's debug fields, writes notes
 * with T.Nota and captures images with TelaTests.Print. Armas and Fogogelo empty and refill the
 * inventory and change the camera distance, restoring the distance and debug time at the end.
 * Materiais, Vitrine, CorDoChao and Caminho turn prefabs and terrain into text or display objects.
 */
using CysaNia.Abertura;
using CysaNia.Itens;
using CysaNia.Mundo;
using CysaNia.Viagem;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CysaNia.Testing
{
    // Testes visuais: leem os prefabs, anotam o que veem e tiram foto, para
    // dar para comparar antes e depois.
    internal static class VisualTests
    {
        private const string G = "helheim";
        /// <summary>
        /// Each entry pairs the group G, a label shown by T, and the coroutine that runs the test.
        /// </summary>
        internal static void Registrar()
        {
            T.Registrar(G, "visual: pecas sepulcrais na mao (nao brancas)", Armas);
            T.Registrar(G, "fogogelo: como sao os efeitos da espada fogogelo (referencia)", Fogogelo);
            T.Registrar(G, "chao: ermos x pantano de verdade (cor do terreno e prints)", Chao);
        }

        /// <summary>
        /// Eu is read again on every access, so each test's null check sees the current local
        /// player.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        // Tudo que tem com que colorir, de dentro de um prefab.
        internal static string Materiais(GameObject go)
        {
            // Walks every renderer, inactive ones too, and skips particle renderers. For each
            // non-null shared material it writes the shader and, if present, the _Color value. For
            // shaders with emission it also writes the emission color, whether an emission texture
            // is set and whether the _EMISSION keyword is on.
            StringBuilder sb = new StringBuilder();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                    continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null)
                        continue;
                    sb.Append($"[{r.name}: {m.shader.name}");
                    if (m.HasProperty("_Color"))
                        sb.Append($" cor {m.color}");
                    if (m.HasProperty("_EmissionColor"))
                        sb.Append($" emissao {m.GetColor("_EmissionColor")} mapa " +
                            $"{(m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)} " +
                            $"kw {m.IsKeywordEnabled("_EMISSION")}");
                    sb.Append("] ");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks only at direct children and returns the first one named "attach", or null when
        /// there is none.
        /// </summary>
        private static Transform Attach(GameObject item)
        {
            foreach (Transform c in item.transform)
                if (c.name == "attach")
                    return c;
            return null;
        }

        // Foto de uma arma: a malha sozinha num cavalete, sem o braco que
        // segura. Um objeto novo em cima da mesma malha, com os materiais do
        // prefab, cada malha posta pela propria posicao dela dentro da arma.
        private static GameObject Vitrine(GameObject item, Vector3 pos, Quaternion giro)
        {
            // With an attach child only that subtree is copied; without one, the whole item is
            // copied.
            Transform attach = Attach(item);
            GameObject arma = attach != null ? attach.gameObject : item;
            GameObject vitrine = new GameObject("vitrine_" + item.name);
            vitrine.transform.SetPositionAndRotation(pos, giro);
            foreach (MeshFilter mf in arma.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = mf.GetComponent<MeshRenderer>();
                // Inactive meshes are skipped only when the whole item is used; under an attach
                // child they are kept.
                if (r == null || (!mf.gameObject.activeInHierarchy && attach == null))
                    continue;
                GameObject copia = new GameObject(mf.name);
                copia.transform.SetParent(vitrine.transform, false);
                // Position and rotation are taken relative to the weapon root, so each copy keeps
                // its place in the weapon once the display is moved to pos and turned by giro.
                // lossyScale carries the source's world scale.
                copia.transform.localPosition = arma.transform.InverseTransformPoint(mf.transform.position);
                copia.transform.localRotation = Quaternion.Inverse(arma.transform.rotation) * mf.transform.rotation;
                copia.transform.localScale = mf.transform.lossyScale;
                // Mesh and materials are assigned as shared references, so the display shows the
                // prefab's own materials.
                copia.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                copia.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
            foreach (SkinnedMeshRenderer s in arma.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Skinned meshes get no offset or rotation and are drawn as a static mesh at the
                // display's origin.
                GameObject copia = new GameObject(s.name);
                copia.transform.SetParent(vitrine.transform, false);
                copia.AddComponent<MeshFilter>().sharedMesh = s.sharedMesh;
                copia.AddComponent<MeshRenderer>().sharedMaterials = s.sharedMaterials;
            }
            return vitrine;
        }

        private static string CorDoChao(Vector3 p)
        {
            // Uses the heightmap under p; the tests pass the player's position, so the result
            // describes the ground being stood on.
            Heightmap h = Heightmap.FindHeightmap(p);
            if (h == null || h.m_renderMesh == null)
                return "sem heightmap";
            Color32[] cores = h.m_renderMesh.colors32;
            if (cores == null || cores.Length == 0)
                return "sem cores";
            // The sums are long so that many byte channels add up without overflowing int. The
            // division is integer: a red sum of 1000 over 3 vertices reports 333. Only the first
            // corner's biome is shown.
            long somaR = 0, somaG = 0, somaB = 0, somaA = 0;
            foreach (Color32 c in cores)
            { somaR += c.r; somaG += c.g; somaB += c.b; somaA += c.a; }
            int n = cores.Length;
            return $"RGBA media ({somaR / n}, {somaG / n}, {somaB / n}, {somaA / n}) em {n} vertices; " +
                $"cantos: {h.m_cornerBiomes[0]?.Biome}";
        }

        // Olha um pouco para baixo, espera assentar e tira a foto.
        private static IEnumerator OlhaOChao(string nome)
        {
            // Tilts the facing down: a level forward of (0, 0, 1) becomes (0, -0.6, 1) normalized,
            // about 31 degrees below the horizon.
            Eu.SetLookDir((Eu.transform.forward + Vector3.down * 0.6f).normalized);
            yield return T.Espera(1.5f);
            yield return TelaTests.Print(nome);
        }

        /// <summary>
        /// Builds the path from t upward and stops below raiz: with raiz/A/B/C and t = C the result
        /// is "A/B/C". If raiz is not an ancestor, it climbs to the scene root and includes the
        /// root's name.
        /// </summary>
        internal static string Caminho(Transform t, Transform raiz)
        {
            string s = t.name;
            while (t.parent != null && t.parent != raiz)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }

        // A referencia do jogo: a fogogelo, com varias particulas
        // sobrepostas e malha com emissao.
        private static IEnumerator Fogogelo()
        {
            // Each test fails one check and stops when there is no local player.
            if (Eu == null)
                { T.Ok(false, "personagem"); yield break; }

            GameObject prefab = ObjectDB.instance.GetItemPrefab("SwordGold_FrostFire");
            T.Ok(prefab != null, "SwordGold_FrostFire existe");
            if (prefab == null) yield break;
            // Reads inactive children too. The mesh name is filled only for mesh, mesh-renderer
            // and skinned-mesh shapes and stays empty for the others.
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                var sh = ps.shape;
                string malha = "";
                if (sh.shapeType == ParticleSystemShapeType.MeshRenderer) malha = sh.meshRenderer?.name;
                else if (sh.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer) malha = sh.skinnedMeshRenderer?.name;
                else if (sh.shapeType == ParticleSystemShapeType.Mesh) malha = sh.mesh?.name;
                var main = ps.main;
                T.Nota($"FF {Caminho(ps.transform, prefab.transform)}: mat {r?.sharedMaterial?.name} " +
                    $"({r?.sharedMaterial?.shader?.name}), render {r?.renderMode}, " +
                    $"forma {sh.shapeType} {malha}, tam {main.startSizeMultiplier:0.###}, " +
                    $"vida {main.startLifetimeMultiplier:0.##}, taxa {ps.emission.rateOverTimeMultiplier:0.#}, " +
                    $"espaco {main.simulationSpace}, ativo {ps.gameObject.activeSelf}");
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                T.Nota($"FF malha {Caminho(r.transform, prefab.transform)}: {r.GetType().Name} mat {r.sharedMaterial?.name} ({r.sharedMaterial?.shader?.name})");
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                T.Nota($"FF luz {Caminho(l.transform, prefab.transform)}: cor {l.color}, intensidade {l.intensity}, alcance {l.range}");

            // Lá no ponto do Helheim.
            Rota.Leva(Eu, Rota.PontoDoTier(9));
            // Waits until the teleport ends, with a 90-second limit reported under the given
            // label.
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
            yield return T.Espera(2f);

            // Perto do acampamento, com a espada na mao e a camera perto.
            Quaternion giroA = Objetos.GiroDoAcampamento();
            // Picks a spot 18 m straight ahead along the camp's rotation, placed 0.2 m above the
            // ground.
            Vector3 onde = Anel.Acampamento() + giroA * new Vector3(0f, 0f, 18f);
            onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 0.2f;
            // Both the rigidbody and the transform are set and the velocity is zeroed, so the
            // player stands at the spot at once instead of drifting.
            Eu.m_body.position = onde;
            Eu.m_body.velocity = Vector3.zero;
            Eu.transform.position = onde;
            // Pins the day cycle at 0.5 so the capture is lit the same way every run; it is
            // switched back off at the end.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            // Everything is unequipped and removed first, so the sword is the only item; if
            // AddItem returns null, nothing is equipped.
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            ItemDrop.ItemData it = Eu.GetInventory().AddItem("SwordGold_FrostFire", 1, 1, 0, 0L, "", false);
            if (it != null) Eu.EquipItem(it);
            // Keeps the old distance to restore it after the capture; 1.6 brings the camera close
            // to the blade.
            float dist = GameCamera.instance.m_distance;
            GameCamera.instance.m_distance = 1.6f;
            // -(giroA * forward) points from the player back toward the camp; rotating it 60
            // degrees about the vertical gives an angled view.
            Eu.SetLookDir(Quaternion.Euler(0f, -60f, 0f) * -(giroA * Vector3.forward));
            yield return T.Espera(2f);
            yield return TelaTests.Print("fogogelo-1-referencia");
            GameCamera.instance.m_distance = dist;
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        // O chao de verdade dos Ermos e do Pantano, com a cor media e uma
        // foto de cada, para comparar com o do Helheim.
        private static IEnumerator Chao()
        {
            if (Eu == null)
                { T.Ok(false, "personagem"); yield break; }

            Eu.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;

            // Primeiro o Ermo: um ponto 300 metros para fora do anel.
            float ang = Mathf.PI * 0.25f;
            // At 45 degrees sine and cosine are both about 0.707, so x and z are each about 0.707
            // times (Anel.Rin + 300).
            float r = Anel.Rin + 300f;
            Vector3 ermo = new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r);
            // Takes the height from Anel.AlturaEmMetros plus 2 m, so the teleport lands above the
            // surface.
            ermo.y = Anel.AlturaEmMetros(ermo.x, ermo.z) + 2f;
            Rota.Leva(Eu, ermo);
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte ao Ermos");
            yield return T.Espera(4f);
            T.Nota("Ermos: " + CorDoChao(Eu.transform.position));
            yield return OlhaOChao("chao-1-ermos");

            // Depois o Pantano: um ponto com pantano nos quatro cantos e
            // acima da agua.
            WorldGenerator wg = WorldGenerator.instance;
            Vector3 pantano = Vector3.zero;
            bool achou = false;
            // Searches rings from 1500 m to 7750 m in 250 m steps, with points 10 degrees apart:
            // 26 rings of 36 points, so 936 at most. A point needs swamp at its center and at the
            // four corners 60 m away on both axes, plus ground at least 1.5 m above the water
            // level. The first match in ring order wins, and !achou stops both loops.
            for (float raio = 1500f; raio < 8000f && !achou; raio += 250f)
                for (float c = 0; c < 360f && !achou; c += 10f)
                {
                    float cx = Mathf.Sin(c * Mathf.Deg2Rad) * raio;
                    float cz = Mathf.Cos(c * Mathf.Deg2Rad) * raio;
                    if (wg.GetBiome(cx, cz, 0.02f, false) != Heightmap.Biome.Swamp)
                        continue;
                    bool todos = true;
                    foreach (Vector2 d in new[] { new Vector2(60, 60), new Vector2(-60, 60), new Vector2(60, -60), new Vector2(-60, -60) })
                        if (wg.GetBiome(cx + d.x, cz + d.y, 0.02f, false) != Heightmap.Biome.Swamp)
                            todos = false;
                    if (!todos)
                        continue;
                    float h = wg.GetHeight(cx, cz);
                    if (h < ZoneSystem.instance.m_waterLevel + 1.5f)
                        continue;
                    pantano = new Vector3(cx, h + 2f, cz);
                    achou = true;
                }
            // With no match, the failed check is recorded and the test ends before moving the
            // player.
            T.Ok(achou, "achei um pantano no mundo");
            if (!achou)
                yield break;
            Rota.Leva(Eu, pantano);
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte ao pantano");
            yield return T.Espera(4f);
            T.Nota("Pantano: " + CorDoChao(Eu.transform.position));
            yield return OlhaOChao("chao-2-pantano");

            // Pra ver qual e o defeito de cor: o pantano sob o ceu do Ermo.
            EnvMan.instance.SetForceEnvironment(Ambiente.NomeDoAmbiente(9));
            yield return T.Espera(3f);
            yield return OlhaOChao("chao-3-pantano-com-ceu-do-ermos");
            EnvMan.instance.SetForceEnvironment("");

            // Only god mode and the debug time are undone here; the player is left at the swamp.
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        private static IEnumerator Armas()
        {
            if (Eu == null)
                { T.Ok(false, "personagem"); yield break; }

            // Notes a game sword and Helheim_EspadaSepulcral side by side as a material reference.
            ObjectDB db = ObjectDB.instance;
            T.Nota("SwordGold: " + Materiais(db.GetItemPrefab("SwordGold")));
            T.Nota("Espada Sepulcral: " + Materiais(db.GetItemPrefab("Helheim_EspadaSepulcral")));

            // Counts materials with a flat emission color. A material counts when its keyword is
            // on, it has no emission texture, its brightest channel is above 0.2, and its color is
            // not one found on the game model the piece is built from.
            int brancos = 0;
            foreach (DefEquip d in Equipamento.Defs)
            {
                // Cores de emissao que o modelo do jogo ja tem.
                List<Color> deJogo = new List<Color>();
                foreach (Renderer r in db.GetItemPrefab(d.ModeloOuBase).GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.HasProperty("_EmissionColor"))
                            deJogo.Add(m.GetColor("_EmissionColor"));
                foreach (Renderer r in db.GetItemPrefab(d.Prefab).GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer)
                        continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || !m.HasProperty("_EmissionColor") || !m.IsKeywordEnabled("_EMISSION"))
                            continue;
                        if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)
                            continue;
                        // A color equal to one on the game model counts as inherited, not as added
                        // by the mod.
                        if (m.GetColor("_EmissionColor").maxColorComponent <= 0.2f || deJogo.Contains(m.GetColor("_EmissionColor")))
                            continue;
                        brancos++;
                        T.Nota("brilho chapado: " + d.Prefab + " / " + m.name);
                    }
                }
            }
            T.Igual(0, brancos, "nenhum material sepulcral com brilho chapado (o que deixava a peca branca)");

            Rota.Leva(Eu, Rota.PontoDoTier(9));
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
            yield return T.Espera(2f);

            // Perto do acampamento, olhando para fora dele: as armas ficam
            // perto o bastante para o brilho contar.
            Quaternion giro = Objetos.GiroDoAcampamento();
            Vector3 lugar = Anel.Acampamento() + giro * new Vector3(0f, 0f, 18f);
            lugar.y = ZoneSystem.instance.GetGroundHeight(lugar) + 0.2f;
            Eu.m_body.position = lugar;
            Eu.m_body.velocity = Vector3.zero;
            Eu.transform.position = lugar;
            Eu.SetLookDir(giro * Vector3.forward);
            yield return T.Espera(1f);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            Eu.SetGodMode(true);
            // The facing is flattened to the ground plane, so both rows stay level even when the
            // player looks up or down.
            Vector3 frente = Eu.transform.forward;
            frente.y = 0f;
            frente.Normalize();
            // Cross(up, forward) points to the player's right: forward (0, 0, 1) gives (1, 0, 0).
            Vector3 direita = Vector3.Cross(Vector3.up, frente);
            // The rows are centered 4 m ahead and 1.6 m up; mod pieces sit 0.7 m above that center
            // and their game bases 0.7 m below it.
            Vector3 centro = Eu.transform.position + frente * 4.0f + Vector3.up * 1.6f;
            // Duas fileiras viradas para a camera: em cima as nossas, embaixo
            // as do jogo em que cada uma se baseia.
            Quaternion giroArma = Quaternion.LookRotation(-frente) * Quaternion.Euler(0f, 0f, 90f);
            List<GameObject> feitos = new List<GameObject>();
            // So as armas.
            List<DefEquip> armas = new List<DefEquip>();
            foreach (DefEquip d in Equipamento.Defs)
                if (d.EhArma)
                    armas.Add(d);
            for (int i = 0; i < armas.Count; i++)
            {
                // Spreads the weapons 0.55 m apart around the center: with 4 weapons the offsets
                // are -0.825, -0.275, 0.275 and 0.825.
                float lado = (i - (armas.Count - 1) * 0.5f) * 0.55f;
                feitos.Add(Vitrine(db.GetItemPrefab(armas[i].Prefab), centro + direita * lado + Vector3.up * 0.7f, giroArma));
                feitos.Add(Vitrine(db.GetItemPrefab(armas[i].Base), centro + direita * lado - Vector3.up * 0.7f, giroArma));
            }
            Eu.SetLookDir(frente);
            yield return T.Espera(1.5f);
            yield return TelaTests.Print("visual-1-armas");
            foreach (GameObject v in feitos)
                Object.Destroy(v);

            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            // Equips the six named pieces; any name for which AddItem returns null is skipped.
            foreach (string n in new[] { "Helheim_EspadaSepulcral", "Helheim_EscudoSepulcral", "Helheim_ElmoSepulcral", "Helheim_PeitoralSepulcral", "Helheim_GrevasSepulcrais", "Helheim_CapaSepulcral" })
            {
                ItemDrop.ItemData it = Eu.GetInventory().AddItem(n, 1, 1, 0, 0L, "", false);
                if (it != null)
                    Eu.EquipItem(it);
            }
            yield return T.Espera(1f);
            Eu.SetLookDir(-frente);
            yield return T.Espera(1f);
            // Lists every particle system now on the player, inactive ones included, along with
            // whether it is active in the hierarchy.
            foreach (ParticleSystem p in Eu.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                T.Nota($"particula {Caminho(p.transform, Eu.transform)}: mat {r?.sharedMaterial?.name}, " +
                    $"cor {p.main.startColor.color}, tam {p.main.startSizeMultiplier:0.###}, " +
                    $"ativo {p.gameObject.activeInHierarchy}");
            }
            yield return TelaTests.Print("visual-2-equipado");
            // Takes the same close-up as Fogogelo, at distance 1.6 with the view turned 60
            // degrees, and restores the old distance afterward.
            float dist = GameCamera.instance.m_distance;
            GameCamera.instance.m_distance = 1.6f;
            Eu.SetLookDir(Quaternion.Euler(0f, -60f, 0f) * -frente);
            yield return T.Espera(1.5f);
            yield return TelaTests.Print("visual-3-perto");
            GameCamera.instance.m_distance = dist;
            // Cleanup leaves the player with an empty inventory, god mode off and the normal day
            // cycle.
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }
    }
}
