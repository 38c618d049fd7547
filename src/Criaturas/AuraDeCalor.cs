using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaNia.Criaturas;

// O brilho. Cada coisa do Helheim carrega o mesmo: o calor que o blob de lava põe em volta
// de si – a distorção do HeatDistort –, e ao lado, a chama negra do Fogogelo.
internal static partial class AuraDeCalor
{
    internal const string Nome = "Helheim_AuraDeCalor";

    internal static ZNetScene Cena;

    private static GameObject Prefab(string nome)
    {
        // Item prefabs come from ObjectDB first; creatures and effects only from the scene, so the
        // scene is the fallback.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(nome) : null;

        if (prefab != null)
        {
            return prefab;
        }

        // Cena is used when set, so lookups work before ZNetScene.instance exists; otherwise the
        // live instance is used.
        ZNetScene cena = Cena != null ? Cena : ZNetScene.instance;

        // GetPrefab can miss names not in the hash table, so the list is scanned by name as a last
        // resort.
        return cena == null ? null
            : cena.GetPrefab(nome) ?? cena.m_prefabs.Find(p => p != null && p.name == nome);
    }

    private static GameObject Filho(GameObject raiz, string caminho)
    {
        return raiz == null ? null : raiz.transform.Find(caminho)?.gameObject;
    }

    // A distorção de calor da lava do blob.
    private static GameObject CalorDoBlob()
    {
        GameObject blob = Prefab("BlobLava");

        if (blob == null)
        {
            return null;
        }

        // Inactive children are included, since the HeatDistort child may be switched off in the
        // prefab.
        foreach (Transform t in blob.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "HeatDistort" && t.GetComponent<ParticleSystem>() != null)
            {
                return t.gameObject;
            }
        }

        return null;
    }

    // As partículas do arco do Draugr.
    private static GameObject ParticulasDoArco()
    {
        return Filho(Prefab("BowDraugrFang"), "attach/DraugrFangBow");
    }

    internal static GameObject BrilhoDoFogogelo()
    {
        return Filho(Prefab("SwordGold_FrostFire"), "attach/UpgraderGlow");
    }

    // Preto, a cor da brasa.
    internal static readonly Color Negro = new Color(0.02f, 0.01f, 0.02f, 0.75f);

    // Escala das chamas negras.
    internal static float TamanhoDasChamas = 1f;

    // Densidade das chamas negras nos mobs: mais partículas por segundo.
    internal static float DensidadeNosMobs = 4f;

    internal const float ForcaDaDistorcao = 4f;

    // Material do brilho: o do blob, ou o heathaze_distortion, no mais forte.
    private static Material _calor;

    private static List<ParticleSystemVertexStream> _fluxos;

    // Os fluxos de vértice que o material de calor lê (posição, cor e UV), montados uma vez.
    private static List<ParticleSystemVertexStream> FluxosDoCalor()
    {
        return _fluxos ??= new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV,
        };
    }

    internal static Material MaterialDeCalor()
    {
        // The material is built once and shared; every heat particle points at this same instance.
        if (_calor != null)
        {
            return _calor;
        }

        Material proprio = CalorDoBlob()?.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;

        if (proprio == null)
        {
            // Fallback when the blob has no heat renderer: any loaded material with this exact
            // name.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m != null && m.name == "heathaze_distortion")
                {
                    proprio = m;
                    break;
                }
            }
        }

        if (proprio == null)
        {
            return null;
        }

        // A copy, so the strength and keyword changes below never touch the blob's own material.
        _calor = new Material(proprio) { name = "helheim_calor" };

        if (_calor.HasProperty("_DistortionStrengthScaled"))
        {
            // The shader's own strength is scaled, not replaced: a base of 0.5 becomes 2 with the
            // factor of 4.
            _calor.SetFloat("_DistortionStrengthScaled",
                _calor.GetFloat("_DistortionStrengthScaled") * ForcaDaDistorcao);
        }

        // A distorção esmaecia perto da câmera.
        _calor.DisableKeyword("_FADING_ON");
        _calor.DisableKeyword("_SOFTPARTICLES_ON");

        if (_calor.HasProperty("_CameraFadingEnabled"))
        {
            _calor.SetFloat("_CameraFadingEnabled", 0f);
        }

        if (_calor.HasProperty("_SoftParticlesEnabled"))
        {
            _calor.SetFloat("_SoftParticlesEnabled", 0f);
        }

        // Tudo que o shader tem, de uma vez: o que quebrar aparece no log.
        StringBuilder log = new StringBuilder();

        // The property dump reads from the source material, so it shows the values before the
        // strength change.
        for (int i = 0; i < proprio.shader.GetPropertyCount(); i++)
        {
            string prop = proprio.shader.GetPropertyName(i);
            ShaderPropertyType tipo = proprio.shader.GetPropertyType(i);

            if (tipo == ShaderPropertyType.Float || tipo == ShaderPropertyType.Range)
            {
                log.Append(prop).Append('=').Append(proprio.GetFloat(prop).ToString("0.###")).Append("; ");
            }
            else if (tipo == ShaderPropertyType.Color)
            {
                log.Append(prop).Append('=').Append(proprio.GetColor(prop)).Append("; ");
            }
            else if (tipo == ShaderPropertyType.Texture)
            {
                log.Append(prop).Append('=').Append(proprio.GetTexture(prop)?.name ?? "nada").Append("; ");
            }
        }

        Plugin.Log.LogInfo(string.Format("[Aura] calor: {0}, forca x{1}, sem esmaecer perto da camera." +
            " kw [{2}] {3}",
            proprio.name, ForcaDaDistorcao, string.Join(",", proprio.shaderKeywords), log));

        return _calor;
    }

    // Cópia do prefab, tirada de tudo o que fazia algo sozinha – malha, colisor, script, luz – e
    // posta na origem do pai.
    private static GameObject Copia(GameObject fonte, Transform pai, string nome)
    {
        if (fonte == null || pai == null)
        {
            return null;
        }

        // The copy is parented at once so that its local transform is set against the parent.
        GameObject go = UnityEngine.Object.Instantiate(fonte, pai);

        go.name = nome;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        // DestroyImmediate is used so the stripped parts are gone before the caller reads the
        // copy's children in the same frame.
        foreach (MeshFilter m in go.GetComponentsInChildren<MeshFilter>(true))
        {
            UnityEngine.Object.DestroyImmediate(m);
        }

        foreach (MeshRenderer m in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            UnityEngine.Object.DestroyImmediate(m);
        }

        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(c);
        }

        // Scripts are removed so the copy runs no behaviour of its own, only its particle systems.
        foreach (MonoBehaviour s in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            UnityEngine.Object.DestroyImmediate(s);
        }

        foreach (Light l in go.GetComponentsInChildren<Light>(true))
        {
            UnityEngine.Object.DestroyImmediate(l);
        }

        return go;
    }

    // Troca o material de cada partícula pelo de calor; a que não tem renderer apaga.
    internal static void SoCalor(GameObject go, float tamanho)
    {
        // Can be null; each system is then switched off below instead of showing its original
        // look.
        Material calor = MaterialDeCalor();

        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();

            if (rend == null || calor == null)
            {
                ps.gameObject.SetActive(false);
                continue;
            }

            rend.sharedMaterial = calor;

            if (rend.renderMode == ParticleSystemRenderMode.Stretch)
            {
                // Distorção esticada: tem que apontar pra câmera.
                rend.renderMode = ParticleSystemRenderMode.Billboard;
            }

            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            // Sheet animation is turned off, since it would drive UVs that the heat material does
            // not use.
            sheet.enabled = false;

            // Os fluxos de vértice têm que bater com o que o material de calor lê.
            rend.SetActiveVertexStreams(FluxosDoCalor());

            ParticleSystem.MainModule main = ps.main;
            // Only the alpha matters for distortion; white keeps the tint from colouring it.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, AlfaDoCalor));

            ParticleSystem.ColorOverLifetimeModule cor = ps.colorOverLifetime;
            // A gradient is only reset where one was already enabled; the alpha goes 0 → 1 at a
            // quarter of the life → 0.
            if (cor.enabled)
            {
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                cor.color = new ParticleSystem.MinMaxGradient(g);
            }

            // This multiplies, so calling it twice on the same object compounds the size.
            main.startSizeMultiplier *= tamanho;
        }
    }

    internal const float AlfaDoCalor = 0.15f;

    internal static void PintaNegro(GameObject go)
    {
        // Lights are removed before the recolour because black particles cannot dim a light.
        foreach (Light l in go.GetComponentsInChildren<Light>(true))
        {
            // A luz, sobrando, empoça no corpo do bicho.
            UnityEngine.Object.DestroyImmediate(l);
        }

        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Negro);

            ParticleSystem.ColorOverLifetimeModule cor = ps.colorOverLifetime;
            Gradient g = new Gradient();

            g.SetKeys(
                new[] { new GradientColorKey(Negro, 0f), new GradientColorKey(Negro, 1f) },
                new[] { new GradientAlphaKey(Negro.a, 0f), new GradientAlphaKey(Negro.a, 0.6f), new GradientAlphaKey(0f, 1f) });

            cor.enabled = true;
            cor.color = new ParticleSystem.MinMaxGradient(g);
        }
    }

    // Mais partículas por segundo na chama.
    private static void Dosa(GameObject go, float dose)
    {
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule em = ps.emission;

            // This multiplies; a dose of 0 silences the flame, and repeated calls compound.
            em.rateOverTimeMultiplier *= dose;
            em.rateOverDistanceMultiplier *= dose;
        }
    }

    // Dá a forma a cada partícula. No espaço do mundo, as partículas ficam ali onde nasceram.
    private static void Forma(GameObject go, Action<ParticleSystem> forma, bool mundo)
    {
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            forma(ps);

            ParticleSystem.MainModule m = ps.main;
            // World space leaves the trail behind a moving creature; local keeps it stuck to the
            // piece.
            m.simulationSpace = mundo
                ? ParticleSystemSimulationSpace.World
                : ParticleSystemSimulationSpace.Local;
        }
    }

    // Monta uma chama dupla: a chama preta com a brasa por cima, as duas moldadas na forma dada.
    private static GameObject Monta(Transform pai, Action<ParticleSystem> forma, float dose,
        bool mundo, bool peca, float tamanhoNegro = 1f)
    {
        if (pai == null)
        {
            return null;
        }

        // The root carries Nome so later checks with Find(Nome) can tell the piece is already lit.
        GameObject raiz = new GameObject(Nome);
        raiz.transform.SetParent(pai, false);

        Camada(raiz, "chamas", CysaNia.Itens.ChamaNegra.PintaChamas, forma, dose, mundo, tamanhoNegro);
        // On a body in world space the ember layer gets a fifth of the dose, e.g. 1 gives 0.2, so
        // it sits over the flames without covering them.
        Camada(raiz, "brasa", CysaNia.Itens.ChamaNegra.PintaBrasa, forma,
            mundo ? dose * 0.2f : dose, mundo);
        return raiz;
    }

    private static void Camada(GameObject raiz, string nome, Action<GameObject> pinta,
        Action<ParticleSystem> forma, float dose, bool mundo, float tamanho = 1f)
    {
        GameObject fogo = Copia(CysaNia.Itens.ChamaNegra.ChamasDoFogogelo(), raiz.transform, nome);

        if (fogo == null)
        {
            return;
        }

        // Painting comes before the shaping, so the shape and space set by Forma are not
        // overwritten by the paint step.
        pinta(fogo);

        foreach (Transform t in fogo.transform)
        {
            // Children are brought to the copy's origin so the given shape alone decides where
            // particles spawn.
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
        }

        Forma(fogo, forma, mundo);

        foreach (ParticleSystem ps in fogo.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;

            // No mundo, queimando o corpo inteiro, as chamas crescem.
            main.startSizeMultiplier *= TamanhoDasChamas * (mundo ? 1.2f : 1f) * tamanho;

            if (mundo)
            {
                // No corpo, ele mesmo não sobe.
                main.startLifetimeMultiplier *= 0.8f;
                // A start speed of zero keeps the particles on the body; only the upward velocity
                // over life is left.
                main.startSpeedMultiplier = 0f;

                ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
                if (vel.enabled)
                {
                    vel.xMultiplier = 0f;
                    vel.zMultiplier = 0f; // fica o empinar (Y), como na arma
                }

                // Mais devagar: o olho pega o desenho das chamas, não o giro.
                ParticleSystem.NoiseModule ruido = ps.noise;
                if (ruido.enabled)
                {
                    ruido.strengthMultiplier *= 0.3f;
                }
            }
        }

        // World flames get DensidadeNosMobs on top, so a dose of 1 gives 4× the emission.
        Dosa(fogo, dose * (mundo ? DensidadeNosMobs : 1f));
    }

    // A chama que nasce na malha do equipamento, nos triângulos dela.
    private static void NasceDaMalha(ParticleSystem ps, Renderer malha)
    {
        ParticleSystem.MainModule main = ps.main;
        // Shape scaling lets the mesh's own transform set the spawn size, without scaling the
        // particles.
        main.scalingMode = ParticleSystemScalingMode.Shape;

        ParticleSystem.ShapeModule forma = ps.shape;
        forma.enabled = true;

        if (malha is SkinnedMeshRenderer skinned)
        {
            forma.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            forma.skinnedMeshRenderer = skinned;
        }
        else
        {
            forma.shapeType = ParticleSystemShapeType.MeshRenderer;
            // Any other renderer type is not a MeshRenderer and becomes null here, leaving the
            // shape without a mesh.
            forma.meshRenderer = malha as MeshRenderer;
        }

        forma.meshShapeType = ParticleSystemMeshShapeType.Triangle;
        // Spawns slightly off the surface so the flames are not hidden inside the mesh.
        forma.normalOffset = 0.01f;
        forma.meshSpawnMode = ParticleSystemShapeMultiModeValue.Loop;
        forma.meshSpawnSpeed = 1.5f;
        forma.meshSpawnSpread = 0f;
        forma.scale = Vector3.one;
        forma.position = Vector3.zero;
        forma.rotation = Vector3.zero;
    }

    internal static GameObject DaMalha(Renderer malha, float dose, bool mundo, bool peca)
    {
        return malha == null
            ? null
            : Monta(malha.transform, ps => NasceDaMalha(ps, malha), dose, mundo, peca, peca ? 0.4f : 1f);
    }

    // O fogo em volta de um osso, numa esfera do raio dado, fora da escala do osso.
    internal static GameObject NoOsso(Transform osso, float raio, float dose)
    {
        if (osso == null)
        {
            return null;
        }

        // Read before the fire is parented, for the inverse scale applied below.
        Vector3 escalaDoOsso = osso.lossyScale;

        GameObject fogo = Monta(osso, ps =>
        {
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.ShapeModule forma = ps.shape;
            forma.enabled = true;
            forma.shapeType = ParticleSystemShapeType.Sphere;
            forma.radius = raio;
            forma.radiusThickness = 0.15f;
            forma.position = Vector3.zero;
            forma.rotation = Vector3.zero;
            forma.scale = Vector3.one;
        }, dose, false, true, 0.2f);

        if (fogo != null)
        {
            // The inverse of the world scale makes the radius count in world units, e.g. a bone at
            // 0.01 gives a local scale of 100. The floor of 0.0001 avoids dividing by zero.
            fogo.transform.localScale = new Vector3(
                1f / Mathf.Max(0.0001f, escalaDoOsso.x),
                1f / Mathf.Max(0.0001f, escalaDoOsso.y),
                1f / Mathf.Max(0.0001f, escalaDoOsso.z));
        }

        return fogo;
    }

    internal static void EscureceAsDoJogo(GameObject prefab)
    {
        // Puxa as partículas para o preto, mantendo o alfa de cada uma.
        foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            // Only the RGB is replaced; each system keeps its own start alpha.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(Negro.r, Negro.g, Negro.b, main.startColor.color.a));

            ParticleSystem.ColorOverLifetimeModule cor = ps.colorOverLifetime;

            if (cor.enabled)
            {
                Gradient gradiente = new Gradient();

                gradiente.SetKeys(
                    new[] { new GradientColorKey(Negro, 0f), new GradientColorKey(Negro, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });

                cor.color = new ParticleSystem.MinMaxGradient(gradiente);
            }
        }
    }

    // O corpo do bicho por dentro: as chamas nascem numa caixa na medida da cápsula dele.
    private static Action<ParticleSystem> VolumeDoCorpo(GameObject criatura)
    {
        CapsuleCollider cap = criatura.GetComponent<CapsuleCollider>();
        // Without a capsule the defaults are a body 2 tall, 0.5 in radius, centred 1 up.
        Vector3 centro = cap != null ? cap.center : Vector3.up;
        float altura = cap != null ? cap.height : 2f;
        float raio = cap != null ? cap.radius : 0.5f;

        return ps =>
        {
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.ShapeModule forma = ps.shape;
            forma.enabled = true;
            forma.shapeType = ParticleSystemShapeType.Box;
            forma.position = centro; // no centro do colisor
            forma.rotation = Vector3.zero;
            // 80% da largura e 85% da altura da cápsula.
            forma.scale = new Vector3(raio * 1.6f, altura * 0.85f, raio * 1.6f);
        };
    }

    // O calor que o corpo da criatura bafeja em volta de si: a distorção do blob, no volume do corpo.
    internal static void NaCriatura(GameObject criatura, float dose)
    {
        // This guard stops a second aura when Awake runs again on the same object.
        if (criatura == null || criatura.transform.Find(Nome) != null)
        {
            return;
        }

        GameObject raiz = new GameObject(Nome);
        raiz.transform.SetParent(criatura.transform, false);

        // If the blob heat is not found, the empty root stays, and the guard above still blocks
        // any later attempt.
        GameObject calor = Copia(CalorDoBlob(), raiz.transform, "calor");

        if (calor == null)
        {
            return;
        }

        foreach (ParticleSystem ps in calor.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.startSizeMultiplier *= 1.3f;
        }

        Forma(calor, VolumeDoCorpo(criatura), true);
        Dosa(calor, dose);
    }

    // A criatura queimando: a chama negra no mesmo volume do corpo.
    internal static GameObject ChamasNoCorpo(GameObject criatura, float dose)
    {
        if (criatura == null)
        {
            return null;
        }

        GameObject go = Monta(criatura.transform, VolumeDoCorpo(criatura), dose, true, false);

        if (go != null)
        {
            go.name = "Helheim_Queimando";
        }

        return go;
    }

    // Tem que ser o prefab de um item do equipamento sepulcral.
    internal static bool EhSepulcral(int itemHash)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;

        // Armour counts only when its prefab name has an entry in Equipamento.
        return prefab != null && Itens.Equipamento.Def(prefab.name) != null;
    }

    // A peça no boneco: a chama vai nos ossos que ela cobre, ou na malha dela.
    internal static void NaPeca(VisEquipment vis, GameObject peca, int itemHash, bool presaAoCorpo)
    {
        if (peca == null || !EhSepulcral(itemHash))
        {
            return;
        }

        GameObject prefabItem = ObjectDB.instance.GetItemPrefab(itemHash);

        // A brasa da linha do item dá o tom da peça.
        Itens.ChamaNegra.CorDaBrasa = Itens.Equipamento.Def(prefabItem.name)?.Linha.Brasa;

        try
        {
            MontaNaPeca(vis, peca, prefabItem, presaAoCorpo);
        }
        finally
        {
            // It is cleared even on an exception, so the colour never leaks onto the next piece.
            Itens.ChamaNegra.CorDaBrasa = null;
        }
    }

    private static void MontaNaPeca(VisEquipment vis, GameObject peca, GameObject prefabItem, bool presaAoCorpo)
    {
        ItemDrop.ItemData.ItemType tipo = prefabItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;

        // Body armour is burned on the bones, since its mesh is skinned to the player's skeleton.
        if (presaAoCorpo && (tipo == ItemDrop.ItemData.ItemType.Chest
            || tipo == ItemDrop.ItemData.ItemType.Legs
            || tipo == ItemDrop.ItemData.ItemType.Shoulder))
        {
            // A peça de corpo: chama só nos ossos onde ela cobre.
            foreach ((string osso, float raio) in OssosDe(tipo))
            {
                Transform no = Osso(vis.transform, osso);

                // The Nome check stops a second fire on a bone shared by two pieces, such as
                // Spine2 for chest and shoulder.
                if (no != null && no.Find(Nome) == null)
                {
                    NoOsso(no, raio, 0.3f);
                }
            }

            return;
        }

        // This skips pieces that already carry a black flame of their own.
        if (CysaNia.Itens.ChamaNegra.Tem(peca))
        {
            return;
        }

        foreach (Renderer r in peca.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are skipped so the flame is not spawned from another flame.
            if (r is ParticleSystemRenderer)
            {
                continue;
            }

            // Só a malha da própria peça: a malha com pele presa a ossos de fora dela fica sem aura.
            bool malhaDaPeca = r is MeshRenderer
                || (r is SkinnedMeshRenderer skinned
                    && (skinned.rootBone == null || skinned.rootBone.IsChildOf(peca.transform)));

            if (malhaDaPeca && r.transform.Find(Nome) == null)
            {
                // Pieces worn on the body or head get a lower dose than those held in the hands,
                // 0.25 against 0.4.
                DaMalha(r, presaAoCorpo ? 0.25f : 0.4f, false, true);
            }
        }
    }

    // Os ossos que cada peça cobre, com o raio da chama em cada um.
    private static (string osso, float raio)[] OssosDe(ItemDrop.ItemData.ItemType tipo)
    {
        switch (tipo)
        {
            case ItemDrop.ItemData.ItemType.Chest:
                return new[] { ("Spine1", 0.2f), ("Spine2", 0.22f) };
            case ItemDrop.ItemData.ItemType.Legs:
                return new[] { ("LeftUpLeg", 0.1f), ("RightUpLeg", 0.1f), ("LeftLeg", 0.08f), ("RightLeg", 0.08f) };
            default: // Shoulder
                return new[] { ("Spine2", 0.24f), ("Spine", 0.24f) };
        }
    }

    private static Transform Osso(Transform raiz, string nome)
    {
        foreach (Transform t in raiz.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == nome)
            {
                return t;
            }
        }

        return null;
    }

    // O osso que nenhuma peça sepulcral cobre mais perde a chama.
    internal static void LimpaOssos(VisEquipment vis)
    {
        // The bones listed here must match OssosDe, or flames get left behind or removed by
        // mistake.
        HashSet<string> donos = new HashSet<string>();

        if (EhSepulcral(vis.m_currentChestItemHash))
        {
            donos.Add("Spine1");
            donos.Add("Spine2");
        }

        if (EhSepulcral(vis.m_currentLegItemHash))
        {
            donos.Add("LeftUpLeg");
            donos.Add("RightUpLeg");
            donos.Add("LeftLeg");
            donos.Add("RightLeg");
        }

        if (EhSepulcral(vis.m_currentShoulderItemHash))
        {
            donos.Add("Spine2");
            donos.Add("Spine");
        }

        // Every bone in OssosDe must be listed here, or its flame is never cleared.
        foreach (string nome in new[] { "Spine", "Spine1", "Spine2", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg" })
        {
            if (donos.Contains(nome))
            {
                continue;
            }

            Transform no = Osso(vis.transform, nome)?.Find(Nome);

            if (no != null)
            {
                // Destroy is deferred to the end of the frame; the Find(Nome) guard in MontaNaPeca
                // can still see the dying object in that frame.
                UnityEngine.Object.Destroy(no.gameObject);
            }
        }
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class Character_Awake_AuraPatch
{
    private static void Postfix(Character __instance)
    {
        DefCriatura d = Criaturas.Def(__instance);

        // Ghosts get no heat aura.
        if (d == null || d.Fantasma)
        {
            return;
        }

        // O brilho é relativo ao padrão de 0,55; os chefes ganham mais.
        AuraDeCalor.NaCriatura(__instance.gameObject, (d.Chefe ? 1.5f : 1f) * d.Brilho / 0.55f);
    }
}
