using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;
using UnityEngine;
using UnityEngine.UI;

namespace CysaNia.Corrupcao
{
    // A Corrupcao sobe enquanto o jogador esta no Helheim longe do fogo e do
    // acampamento (no escuro, sem luz na mao, mais rapido) e desce perto deles
    // ou fora do Helheim. Golpes de criatura do Helheim tambem contaminam.
    // Estados: 0 nada / 25 as bordas da visao escurecem / 50 -25% regen de
    // stamina e eitr / 75 tambem -20% da vida da comida / 100 dano por segundo
    // e o Eco.
    internal static class Corrupcao
    {
        internal const string Chave = "helheim.corrupcao";
        const string NomeSE = "Helheim_Corrupcao";

        internal const float RaioDoAcampamento = 35f;

        static SE_Corrupcao _modelo;
        static Dictionary<int, float> _porTier;
        static string _porTierDe;
        static float _acumulado;

        static readonly int HashVisao = StringExtensionMethods.GetStableHashCode(Chefes.ReiSemOlhos.NomePoder);
        static readonly int HashGraca = StringExtensionMethods.GetStableHashCode(Chefes.Hel.NomePoder);

        internal static float Valor(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(Chave, out string v)) return 0f;
            return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
                ? f
                : 0f;
        }

        internal static void Define(Player p, float v)
        {
            if (p == null) return;
            // Clamping to 0..100 keeps every stage check and the vignette inside their range; zero
            // or less removes the key, so an absent key and zero mean the same.
            v = Mathf.Clamp(v, 0f, 100f);
            if (v <= 0f) p.m_customData.Remove(Chave);
            else p.m_customData[Chave] = v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only gains pass through the protection multiplier; losses apply in full, so a Hel's
        /// Grace holder still recovers at the normal rate.
        /// </summary>
        internal static void Soma(Player p, float quanto) =>
            Define(p, Valor(p) + (quanto > 0f ? quanto * MultiplicadorDeGanho(p) : quanto));

        // Cada contramedida reduz o ganho: Visao do Rei pela metade, Graca de
        // Hel zera, purificado pela metade, lanterna perto x0.6 e o Set pelo
        // SetCorrupcao.
        internal static float MultiplicadorDeGanho(Player p)
        {
            if (p == null) return 1f;
            float m = 1f;
            if (p.GetSEMan().HaveStatusEffect(HashVisao))
                m *= 0.5f;
            if (p.GetSEMan().HaveStatusEffect(HashGraca))
                m = 0f;
            if (Luz.Purificado(p))
                m *= 0.5f;
            if (Luz.LanternaPerto(p))
                m *= 0.6f;
            // Example: a set value of 0.3 leaves 70% of the gain; a value above 1 would make the
            // multiplier negative.
            if (Conjuntos.ComConjunto(p))
                m *= 1f - Cfg.SetCorrupcao.Value;
            return m;
        }

        internal static int Estagio(float v) =>
            v >= 100f ? 4
            : v >= 75f ? 3
            : v >= 50f ? 2
            : v >= 25f ? 1
            : 0;

        // quanto o Helheim corrompe no tier em curso, lido de CorrupcaoPorTier
        // (pares tier=multiplicador separados por , ou ;)
        static float MultiplicadorDoTier(int tier)
        {
            string s = Cfg.CorrupcaoPorTier.Value ?? "";
            // The table is rebuilt only when the config text changes, so editing it at runtime
            // takes effect on the next tick without reparsing every second.
            if (_porTier == null || _porTierDe != s)
            {
                _porTier = new Dictionary<int, float>();
                foreach (var par in s.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = par.Split('=');
                    // Malformed pairs are skipped silently; a repeated tier keeps the last value
                    // given.
                    if (
                        kv.Length == 2
                        && int.TryParse(kv[0].Trim(), out int t)
                        && float.TryParse(
                            kv[1].Trim(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out float m
                        )
                    )
                        _porTier[t] = m;
                }

                _porTierDe = s;
            }

            return _porTier.TryGetValue(tier, out float v) ? v : 1f; // tier fora da tabela: 1x
        }

        // "No acampamento": dentro do raio em volta do centro do acampamento
        internal static bool NoAcampamento(Vector3 p) =>
            Vector2.Distance(new Vector2(p.x, p.z), Anel.CentroDoAcampamento())
            < RaioDoAcampamento;

        // perto do fogo: dentro de uma area de efeito de fogo
        internal static bool PertoDoFogo(Vector3 p) =>
            EffectArea.IsPointInsideArea(p, EffectArea.Type.Fire, 0f) != null;

        // nao separa tocha de lanterna: so' vale o que esta na mao
        internal static bool LuzNaMao(Player p)
        {
            foreach (var it in new[] { p.m_rightItem, p.m_leftItem })
            {
                string n = it?.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                if (
                    n.IndexOf("Torch", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Lantern", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Lanterna", System.StringComparison.OrdinalIgnoreCase) >= 0
                )
                    return true;
            }

            return false;
        }

        internal static float Taxa(Player p, out string motivo)
        {
            var pos = p.transform.position;
            // Order sets priority: outside the ring, then camp, then fire; only the first match
            // applies, and none of these recovery rates is scaled by protection.
            if (!Anel.NoAnel(pos))
            {
                motivo = "fora do Helheim";
                return -Cfg.CorrupcaoFora.Value;
            }

            if (NoAcampamento(pos))
            {
                motivo = "no acampamento";
                return -Cfg.CorrupcaoAcampamento.Value;
            }

            if (PertoDoFogo(pos))
            {
                motivo = "perto do fogo";
                return -Cfg.CorrupcaoLuz.Value;
            }

            float t = Cfg.CorrupcaoBase.Value * MultiplicadorDoTier(Anel.Tier(pos));
            // At night a torch or lantern in either hand cancels the dark multiplier.
            bool escuro = EnvMan.IsNight() && !LuzNaMao(p);
            if (escuro)
                t *= Cfg.CorrupcaoEscuro.Value;
            motivo = escuro ? "no escuro" : "no Helheim";
            // Applied here and also inside Soma, but Tique adds the rate with Define directly, so
            // the multiplier is not applied twice.
            float ganho = MultiplicadorDeGanho(p); // o mesmo multiplicador de Soma
            if (ganho < 1f)
                motivo += string.Format(", protegido (x{0:0.##})", ganho);
            return t * ganho;
        }

        internal static void Tique(Player p, float dt)
        {
            // Time accumulates until a full second, then the whole amount is spent at once; a 1.3
            // s frame gives seg = 1.3, so rate and damage scale with the real time.
            _acumulado += dt;
            if (_acumulado < 1f)
                return;
            float seg = _acumulado;
            _acumulado = 0f;
            // With the feature off, the value is forced to zero every second, so nothing carries
            // over when it comes back on.
            if (!Estado.Ativo || !Cfg.CorrupcaoAtiva.Value) // fora do Helheim/chave desligada: a barra e o efeito SIMPLESMENTE NAO EXISTEM
            {
                Define(p, 0f);
                AtualizaStatus(p, 0f, false, "");
                Vinheta.Ajusta(0f);
                return;
            }
            // While dead or teleporting the value stays frozen and the status text is not
            // refreshed.
            if (p.IsDead() || p.IsTeleporting())
                return;
            string motivo;
            float novo = Valor(p) + Taxa(p, out motivo) * seg;
            Define(p, novo);
            // Read back after the clamp so the stage and damage use the stored 0..100 value.
            novo = Valor(p);
            if (novo >= 100f)
            {
                var hit = new HitData();
                // Damage is a fraction of max health per second; with 0.02 and 200 health, one
                // second costs 4.
                hit.m_damage.m_damage = p.GetMaxHealth() * Cfg.CorrupcaoDanoConsumido.Value * seg;
                hit.m_point = p.GetCenterPoint();
                hit.m_hitType = HitData.HitType.Undefined;
                p.Damage(hit);
                Eco.Talvez(p, seg);
            }

            AtualizaStatus(p, novo, Anel.NoAnel(p.transform.position), motivo);
            Vinheta.Ajusta(novo);
        }

        // registra o modelo do efeito no ObjectDB; o icone vem do trofeu do Wraith
        internal static void Registra(ObjectDB db)
        {
            if (db == null)
                return;
            // The template is created only once and reused across ObjectDB instances; the icon is
            // retried each time in case the trophy was not loaded yet.
            if (_modelo == null)
            {
                _modelo = ScriptableObject.CreateInstance<SE_Corrupcao>();
                _modelo.name = NomeSE;
                _modelo.m_name = "Corrupção";
                _modelo.m_ttl = 0f;
                _modelo.m_category = "helheim_corrupcao";
            }

            if (_modelo.m_icon == null)
            {
                Sprite icon =
                    db.GetItemPrefab("TrophyWraith")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (icon != null)
                    _modelo.m_icon = icon;
            }

            // Awake and CopyOtherDB both call this, so the Contains check prevents a duplicate
            // entry.
            if (!db.m_StatusEffects.Contains(_modelo))
                db.m_StatusEffects.Add(_modelo);
        }

        static string Tooltip(int estagio, string motivo)
        {
            string fase;
            switch (estagio)
            {
                case 0:
                    fase = "Ainda sem efeito.";
                    break;
                case 1:
                    fase = "Sussurros. As bordas da visao escurecem.";
                    break;
                case 2:
                    fase = "-25% de regeneracao de stamina e eitr.";
                    break;
                case 3:
                    fase = "-25% de regeneracao de stamina e eitr e -20% de vida maxima.";
                    break;
                default:
                    fase = "CONSUMIDO: a corrupcao fere a cada segundo.";
                    break;
            }

            return fase + "\nAgora: " + motivo + ".\nDesce perto do fogo e no acampamento; sobe mais rapido no escuro.";
        }

        static void AtualizaStatus(Player p, float v, bool noAnel, string motivo)
        {
            var mgr = p.GetSEMan();
            if (mgr == null || _modelo == null)
                return;
            int hash = _modelo.NameHash();
            // sem corrupcao e fora do Helheim ativo, o status some
            if (!(v > 0.5f || (noAnel && Estado.Ativo && Cfg.CorrupcaoAtiva.Value)))
            {
                if (mgr.HaveStatusEffect(hash))
                    mgr.RemoveStatusEffect(hash, true);
                return;
            }

            if (!mgr.HaveStatusEffect(hash))
                mgr.AddStatusEffect(hash, false, 0, 0f, -1);
            if (!(mgr.GetStatusEffect(hash) is SE_Corrupcao se))
                return;
            int estagio = Estagio(v);
            se.Valor = v;
            se.m_tooltip = Tooltip(estagio, motivo);
            // Stage 2 and above, that is 50 or more, gives 0.75 regeneration; the food penalty at
            // stage 3 is applied in the GetTotalFoodValue patch.
            float regen = estagio >= 2 ? 0.75f : 1f;
            se.m_staminaRegenMultiplier = regen;
            se.m_eitrRegenMultiplier = regen;
        }
    }

    // Vinheta de perigo: escurece as BORDAS da tela conforme o status sobe.
    // Uma textura procedural gerada UMA vez (sem asset): transparente por
    // dentro, escura nas bordas; o alfa do rawimage inteiro e' o unico botao.
    // Sobe a partir de 25, chega ao maximo aos 100; abaixo de 25 some. Nasce
    // sob a raiz do HUD.
    internal static class Vinheta
    {
        static RawImage _img;

        static Texture2D Textura()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float dx = (x + 0.5f) / 128f - 0.5f;
                float dy = (y + 0.5f) / 128f - 0.5f;
                // Divided by half the diagonal, so the corner pixel reaches about 1 and the middle
                // of an edge is near 0.71.
                float raio = Mathf.Sqrt(dx * dx + dy * dy) / 0.7071f; // 0 no centro, 1 na quina
                // Fully transparent up to radius 0.30 and fully dark from 0.95; an edge midpoint,
                // at about 0.71, gets partial darkness.
                float beira = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.95f, raio));
                float alfa = Mathf.Pow(beira, 0.8f);
                t.SetPixel(x, y, new Color(0.04f, 0.00f, 0.06f, alfa));
            }

            t.Apply();
            return t;
        }

        internal static void Ajusta(float valor)
        {
            // < 25 nao comparece; 25-100 vai de 0.35 ate 1.0 (25 fica sutil, 100 forte)
            float alpha = valor < 25f ? 0f : Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(25f, 100f, valor));
            if (_img == null)
            {
                // The object is created only when it first has to show and the HUD exists, so
                // values below 25 never allocate anything.
                if (alpha <= 0f || Hud.instance == null || Hud.instance.m_rootObject == null)
                    return;
                var go = new GameObject(
                    "HelheimVinheta",
                    typeof(RectTransform),
                    typeof(RawImage)
                );
                go.transform.SetParent(Hud.instance.m_rootObject.transform, false);
                // Placed first among the HUD root's children so it draws behind the other HUD
                // elements.
                go.transform.SetAsFirstSibling();
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                _img = go.GetComponent<RawImage>();
                _img.texture = Textura();
                // Not a raycast target, so clicks pass through the full-screen image.
                _img.raycastTarget = false;
            }

            _img.color = new Color(1f, 1f, 1f, alpha);
            _img.enabled = alpha > 0f;
        }

        internal static float Alfa =>
            _img != null && _img.enabled ? _img.color.a : 0f;
    }

    // registra o efeito no ObjectDB
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_CorrupcaoPatch
    {
        static void Postfix(ObjectDB __instance) => Corrupcao.Registra(__instance);
    }

    // e de novo quando o ObjectDB e' copiado
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_CorrupcaoPatch
    {
        static void Postfix(ObjectDB __instance) => Corrupcao.Registra(__instance);
    }

    // tique da contaminacao - so' o personagem local, limitado a 1x/segundo.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class Player_Update_CorrupcaoPatch
    {
        static void Postfix(Player __instance)
        {
            // Runs only for the local player; the shared static accumulator would otherwise
            // advance once per player.
            if (__instance == Player.m_localPlayer)
                Corrupcao.Tique(__instance, Time.deltaTime);
        }
    }

    // golpe de criatura do Helheim CONTAMINA (CorrupcaoGolpe por golpe,
    // passando pelo MultiplicadorDeGanho)
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class Character_RPC_Damage_CorrupcaoPatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || hit == null || !Estado.Ativo || !Cfg.CorrupcaoAtiva.Value)
                return;
            // Only hits whose attacker has a definition in Criaturas count; environmental or
            // player damage does not contaminate.
            if (Criaturas.Criaturas.Def(hit.GetAttacker()) != null) // so' o que BATE no jogador
                Corrupcao.Soma((Player)__instance, Cfg.CorrupcaoGolpe.Value);
        }
    }

    // nascer sem maldicao: morrer zera a Corrupcao
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class Player_OnDeath_CorrupcaoPatch
    {
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                Corrupcao.Define(__instance, 0f);
        }
    }

    // a partir do estagio 3 a vida vinda da comida cai 20%
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class Player_GetTotalFoodValue_CorrupcaoPatch
    {
        /// <summary>
        /// Runs last so the 20% cut applies to the total after other postfixes change it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance, ref float hp)
        {
            // Unlike the tick, this checks Estado.Ativo only, not CorrupcaoAtiva.
            if (Estado.Ativo && Corrupcao.Estagio(Corrupcao.Valor(__instance)) >= 3)
                hp *= 0.8f;
        }
    }

    // O Eco: nasce ~10 m atras do jogador consumido, no maximo a cada 20 s e
    // so' se nao houver outro por perto; vem do prefab do ZNetScene
    internal static class Eco
    {
        internal const string Prefab = "Helheim_Eco";

        static float _t;

        internal static Character Vivo(Vector3 perto, float raio = 60f)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (
                    c != null
                    && !c.IsDead()
                    && Utils.GetPrefabName(c.gameObject) == Prefab
                    && Vector3.Distance(c.transform.position, perto) < raio
                )
                    return c;
            return null;
        }

        internal static void Talvez(Player p, float s)
        {
            _t += s;
            // The timer only advances while the player is consumed, so 20 s means 20 s spent at
            // 100, not real time.
            if (_t < 20f)
                return;
            // The timer resets before the checks, so a nearby Eco or a missing prefab still costs
            // a full 20 s wait.
            _t = 0f;
            if (Vivo(p.transform.position) != null)
                return;
            var prefab = ZNetScene.instance?.GetPrefab(Prefab);
            if (prefab == null)
                return;
            var pos = p.transform.position - p.transform.forward * 10f;
            // Y is snapped to the ground plus 0.5 so the Eco does not spawn in the air or under
            // the terrain.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
            var eco = Object
                .Instantiate(prefab, pos, Quaternion.LookRotation(p.transform.position - pos))
                .GetComponent<MonsterAI>();
            if (eco != null)
            {
                eco.SetHuntPlayer(true);
                eco.SetTarget(p);
            }

            p.Message(MessageHud.MessageType.Center, "Seu Eco veio te buscar.");
            Plugin.Log.LogInfo("[Corrupcao] Eco surgiu.");
        }

        internal static void Zera() => _t = 0f;
    }
}
