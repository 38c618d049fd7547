/*
 * Implements three weapon traits selected by equipment tier, plus the status effects that carry
 * them. A Character.Damage prefix intercepts hits from the local player's weapon. Tier 12 scales
 * damage by the attacker's Corrupção, tier 10 tags the hit with the larvae status, and tier 11
 * counts hits in the static Carga and, once full, triggers an area discharge. A postfix on
 * RPC_Damage measures the health actually lost and feeds it into the larvae and Chama Negra pools.
 * SE_Larvas drains its pool once per second, and an OnDeath prefix spreads the remaining larvae to
 * nearby enemies.
 */
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Corrupcao;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Os traços de cada tier da arma de Brasa Negra. Mexem só em dano e em status:
    /// nunca em colisão, nunca em tempo de animação.
    /// </summary>
    internal static class Tracos
    {
        /// <summary>
        /// One counter for the whole process rather than per weapon, so switching between tier-11
        /// weapons keeps the accumulated charge.
        /// </summary>
        internal static int Carga;            // golpes desde a última descarga
        /// <summary>
        /// Set only while Descarrega is running. The damage prefix checks it so the discharge's own
        /// area hits neither add charge nor trigger another discharge.
        /// </summary>
        internal static bool Descarregando;   // trava contra recursão do Damage
        /// <summary>
        /// Only incremented, once per discharge.
        /// </summary>
        internal static int Descargas;        // para o relatorio de campo

        /// <summary>
        /// Created lazily once by Registra and reused for every database it is added to.
        /// </summary>
        private static SE_Larvas _larvas;
        private static SE_Sobrecarga _sobrecarga;

        /// <summary>
        /// Only tiers 10, 11 and 12 carry a trait; any other tier, including armour tiers, maps to
        /// Nenhum.
        /// </summary>
        internal static Traco DoTier(int tier)
        {
            switch (tier)
            {
                case 10: return Traco.Infestacao;
                case 11: return Traco.Sobrecarga;
                case 12: return Traco.Pacto;
                default: return Traco.Nenhum;
            }
        }

        /// <summary>Traço da arma, se o item é uma arma da casa; senão Nenhum.</summary>
        internal static Traco DaArma(ItemDrop.ItemData it)
        {
            // Resolves the equipment definition from the drop prefab's name. Null items, items
            // without a drop prefab, unknown names and non-weapons all yield Nenhum.
            DefEquip d = it?.m_dropPrefab != null ? Equipamento.Def(it.m_dropPrefab.name) : null;
            return d != null && d.EhArma ? DoTier(d.Tier) : Traco.Nenhum;
        }

        /// <summary>
        /// Tooltip text for the tier's trait, filled from the current config values; tiers without
        /// a trait return an empty string.
        /// </summary>
        internal static string Texto(int tier)
        {
            switch (DoTier(tier))
            {
                case Traco.Infestacao:
                    return string.Format(
                        "\n<color=#b48cff>Infestação:</color> o golpe deixa larvas que envenenam {0:P0} do dano em {1:0} s. Se o alvo morre infestado, elas pulam em até {2} inimigos próximos.",
                        Cfg.InfestacaoDano.Value, Cfg.InfestacaoSegundos.Value, Cfg.InfestacaoAlvos.Value);
                case Traco.Sobrecarga:
                    return string.Format(
                        "\n<color=#ff9a3c>Sobrecarga:</color> cada golpe carrega a arma; com {0} cargas, o golpe seguinte descarrega uma explosão de brasa em volta do alvo ({1:P0} do golpe em impacto e fogo, {2:0} m) e soma {3:0} de Corrupção.",
                        Cfg.SobrecargaGolpes.Value, Cfg.SobrecargaDano.Value, Cfg.SobrecargaRaio.Value, Cfg.SobrecargaCorrupcao.Value);
                case Traco.Pacto:
                    return string.Format(
                        "\n<color=#ff3c3c>Pacto:</color> quanto maior a sua Corrupção, maior o dano: até +{0:P0} com a Corrupção em 100.",
                        Cfg.PactoMaximo.Value);
                default:
                    return "";
            }
        }

        /// <summary>Descarrega a Sobrecarga: dano em área em volta do alvo e Corrupção do atacante.</summary>
        internal static void Descarrega(Player atacante, Character alvo, HitData golpe)
        {
            // The flag goes up before any area damage is dealt, and the finally clears it even if
            // a Damage call throws, so the prefix is never left permanently disabled.
            Descarregando = true;
            try
            {
                // The charge resets on the discharging hit itself, which does not count as a new
                // charge.
                Carga = 0;
                Descargas++;

                // A hit with no contact point falls back to the target's centre.
                Vector3 centro = golpe.m_point != Vector3.zero ? golpe.m_point : alvo.GetCenterPoint();
                // Spawns only the first of the listed effects that exists in the scene, then
                // stops.
                foreach (string f in EfeitosDaDescarga)
                {
                    GameObject fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(f) : null;
                    if (fx != null) { Object.Instantiate(fx, centro, Quaternion.identity); break; }
                }

                // Example: a 100-damage hit with SobrecargaDano 0.5 gives 50, which lands as 25
                // blunt plus 25 fire on each nearby enemy.
                float dano = golpe.m_damage.GetTotalDamage() * Cfg.SobrecargaDano.Value;
                int atingidos = 0;
                // The struck target is excluded, so it takes only the original hit and not the
                // splash as well.
                foreach (Character c in Inimigos(centro, Cfg.SobrecargaRaio.Value, alvo))
                {
                    HitData h = new HitData();
                    h.m_damage.m_blunt = dano * 0.5f;
                    h.m_damage.m_fire = dano * 0.5f;
                    h.m_point = c.GetCenterPoint();
                    h.m_dir = (c.transform.position - centro).normalized;
                    h.m_pushForce = 30f;
                    h.SetAttacker(atacante);
                    c.Damage(h);
                    atingidos++;
                }

                // Corruption is added only while the world state is active and the attacker stands
                // inside the ring.
                if (Mundo.Estado.Ativo && Mundo.Anel.NoAnel(atacante.transform.position))
                    Corrupcao.Corrupcao.Soma(atacante, Cfg.SobrecargaCorrupcao.Value);

                atacante.Message(MessageHud.MessageType.TopLeft,
                    atingidos > 0 ? string.Format("Sobrecarga! {0} inimigo(s) na descarga.", atingidos) : "Sobrecarga!",
                    0, null);
            }
            finally { Descarregando = false; }
        }

        /// <summary>
        /// Returns living, untamed non-player characters within the radius, nearest first, cut to
        /// the limit. For example, 5 found with limite 3 keeps the closest 3, and limite 0 returns
        /// an empty list.
        /// </summary>
        internal static List<Character> Inimigos(Vector3 centro, float raio, Character fora, int limite = 99)
        {
            List<Character> lista = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == fora || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, centro) > raio) continue;
                lista.Add(c);
            }
            lista.Sort((a, b) =>
                Vector3.Distance(a.transform.position, centro).CompareTo(Vector3.Distance(b.transform.position, centro)));
            if (lista.Count > limite) lista.RemoveRange(limite, lista.Count - limite);
            return lista;
        }

        // --- Efeitos de status -------------------------------------------------
        internal static void Registra(ObjectDB db)
        {
            // Safe to call repeatedly: the effects are created once, and each database gets them
            // added at most once.
            if (db == null) return;

            if (_larvas == null)
            {
                _larvas = ScriptableObject.CreateInstance<SE_Larvas>();
                _larvas.name = SE_Larvas.NomeSE;
                _larvas.m_name = "Larvas da Ninhada";
                _larvas.m_tooltip = "Larvas corroem por dentro.";
            }
            // The duration is re-read from config on every call, with a floor of one second.
            _larvas.m_ttl = Mathf.Max(1f, Cfg.InfestacaoSegundos.Value);
            // som e imagem: os do Poison do próprio jogo.
            StatusEffect poison = db.GetStatusEffect("Poison".GetStableHashCode());
            // The game's Poison start effects are borrowed only when the larvae have none yet, so
            // earlier effects are not overwritten.
            if (poison != null && (_larvas.m_startEffects == null || _larvas.m_startEffects.m_effectPrefabs.Length == 0))
                _larvas.m_startEffects = poison.m_startEffects;
            if (!db.m_StatusEffects.Contains(_larvas)) db.m_StatusEffects.Add(_larvas);

            if (_sobrecarga == null)
            {
                _sobrecarga = ScriptableObject.CreateInstance<SE_Sobrecarga>();
                _sobrecarga.name = SE_Sobrecarga.NomeSE;
                _sobrecarga.m_name = "Sobrecarga";
                _sobrecarga.m_tooltip = "A arma de Brasa Negra acumula carga a cada golpe.";
                // A zero ttl leaves the effect without a timed expiry. It stays until the
                // Player.Update patch removes it.
                _sobrecarga.m_ttl = 0f;
            }
            if (!db.m_StatusEffects.Contains(_sobrecarga)) db.m_StatusEffects.Add(_sobrecarga);
        }

        /// <summary>
        /// Listed in order of preference. Descarrega uses the first name the scene can resolve.
        /// </summary>
        private static readonly string[] EfeitosDaDescarga = { "fx_fireball_staff_explosion", "fx_DvergerMage_Fire_hit", "fx_eikthyr_stomp" };
    }

    /// <summary>
    /// Larvas da Ninhada. Dano somado e abatido no tempo, como um veneno.
    /// Se o alvo morre com larvas correndo, o que sobra pula. A Chama Negra não substitui
    /// nem encurta este efeito: são duas fontes somadas.
    /// </summary>
    internal sealed class SE_Larvas : StatusEffect
    {
        internal const string NomeSE = "Helheim_Larvas";
        /// <summary>
        /// This hash is what hits carry in m_statusEffectHash and what every SEMan lookup for the
        /// larvae uses.
        /// </summary>
        internal static readonly int Hash = NomeSE.GetStableHashCode();

        /// <summary>
        /// Pool of damage still to be dealt. Soma grows it and each tick drains it by what actually
        /// landed.
        /// </summary>
        private float _resta;
        private float _relogio;
        /// <summary>
        /// Ratio of health lost to damage requested on the last tick. It is used to inflate the
        /// next request so the pool drains at the intended pace despite resistances.
        /// </summary>
        private float _aproveita = 1f;   // fração do dano pedido que o alvo de fato recebe
        /// <summary>
        /// Kept so ticks and larvae jumping to new targets credit the same attacker.
        /// </summary>
        internal Character Atacante;
        internal float Resta { get { return _resta; } }

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            Atacante = attacker;
        }

        /// <summary>Soma dano ao que as larvas ainda vão dar.</summary>
        internal void Soma(float quanto) { if (quanto > 0f) _resta += quanto; }

        /// <summary>
        /// Applies damage at most once per second of accumulated time, carrying the fractional
        /// remainder into the next second.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _relogio += dt;
            if (_relogio < 1f || m_character == null || m_character.IsDead()) return;
            _relogio -= 1f;

            // Spreads the pool over the seconds left, with at least one. Example: pool 30, ttl 10,
            // 4 s elapsed gives 30 / 6 = 5 per second.
            float porSeg = _resta / Mathf.Max(1f, m_ttl - m_time);
            if (porSeg <= 0f) return;

            // Example: if the last tick landed half of what was asked (ratio 0.5), asking 10
            // should remove about 5. The clamp caps the inflation at five times.
            float dano = porSeg / Mathf.Clamp(_aproveita, 0.2f, 1f);
            HitData h = new HitData();
            h.m_damage.m_damage = dano;
            h.m_point = m_character.GetCenterPoint();
            h.m_hitType = HitData.HitType.Poisoned;
            if (Atacante != null) h.SetAttacker(Atacante);

            // Health before and after the hit gives the damage that really landed after
            // resistances.
            float antes = m_character.GetHealth();
            m_character.Damage(h);
            float aplicado = antes - m_character.GetHealth();
            // On a hit that removes no health, the nominal share is subtracted anyway, so an
            // immune target still drains the pool instead of keeping it forever.
            if (aplicado > 0f)
            {
                _aproveita = aplicado / dano;
                _resta -= aplicado;
            }
            else _resta -= porSeg;

            // Tiny residues are zeroed so the pool does not trickle near-zero ticks.
            if (_resta < 0.01f) _resta = 0f;
        }
    }

    /// <summary>
    /// Sobrecarga cosmética na barra de status: mostra as cargas acumuladas. Não tem efeito
    /// próprio — é só a contagem do traço, visível.
    /// </summary>
    internal sealed class SE_Sobrecarga : StatusEffect
    {
        internal const string NomeSE = "Helheim_Sobrecarga";
        internal static readonly int Hash = NomeSE.GetStableHashCode();

        /// <summary>
        /// Shows the static charge against the configured threshold, such as "2/5".
        /// </summary>
        public override string GetIconText()
        {
            return string.Format("{0}/{1}", Tracos.Carga, Cfg.SobrecargaGolpes.Value);
        }
    }

    // --- O que a arma de Brasa faz no golpe -------------------------------------
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Character_Damage_TracosPatch
    {
        /// <summary>
        /// Priority 600 runs this prefix ahead of default-priority prefixes, so their view of the
        /// hit already includes the Pacto scaling and the larvae tag.
        /// </summary>
        [HarmonyPriority(600)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Hits on players are ignored, and so are hits made while a discharge is dealing its
            // area damage.
            if (hit == null || __instance == null || __instance.IsPlayer() || Tracos.Descarregando) return;
            // fogo e veneno são dano de efeito, não golpe da arma.
            if (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned) return;

            // Only the local player's hits count, which matches the single process-wide charge
            // counter.
            Player atacante = hit.GetAttacker() as Player;
            if (atacante == null || atacante != Player.m_localPlayer) return;

            Traco traco = Tracos.DaArma(atacante.GetCurrentWeapon());
            switch (traco)
            {
                case Traco.Pacto:
                {
                    // Example: Corrupção 50 with PactoMaximo 0.6 multiplies every damage type by
                    // 1.3. At zero Corrupção the hit is left untouched.
                    float corr = Mathf.Clamp(Corrupcao.Corrupcao.Valor(atacante), 0f, 100f);
                    if (corr > 0f) hit.m_damage.Modify(1f + Cfg.PactoMaximo.Value * corr / 100f);
                    break;
                }
                // The larvae hash is written only when the hit carries no other status effect; an
                // existing one is kept.
                case Traco.Infestacao:
                    // embute o efeito no próprio hit: o dano e o status seguem juntos
                    if (hit.m_statusEffectHash == 0) hit.m_statusEffectHash = SE_Larvas.Hash;
                    break;
                case Traco.Sobrecarga:
                    // The hit that finds the counter full discharges instead of charging. With 3
                    // configured: hits one to three raise Carga to 3 (the third shows the ready
                    // message), and the fourth discharges and resets Carga to 0.
                    if (Tracos.Carga >= Mathf.Max(1, Cfg.SobrecargaGolpes.Value))
                    {
                        Tracos.Descarrega(atacante, __instance, hit);
                        break;
                    }
                    Tracos.Carga++;
                    if (Tracos.Carga >= Cfg.SobrecargaGolpes.Value)
                        atacante.Message(MessageHud.MessageType.TopLeft, "Sobrecarga pronta: o próximo golpe descarrega.", 0, null);
                    break;
            }
        }
    }

    // --- O envenenamento acumula: a Chama Negra soma em cima das larvas ----
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPCDamage_LarvasPatch
    {
        /// <summary>
        /// Records the target's health before the game processes the hit, so the postfix can
        /// measure what actually landed.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
        {
            __state = __instance != null ? __instance.GetHealth() : 0f;
        }

        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Only hits carrying the larvae hash matter, and only on the instance that owns the
            // character, so the pools grow once per hit.
            if (hit == null || __instance == null || hit.m_statusEffectHash != SE_Larvas.Hash) return;
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

            // Fully blocked or resisted hits add nothing to either pool.
            float aplicado = __state - __instance.GetHealth();
            if (aplicado <= 0f) return;

            SEMan se = __instance.GetSEMan();

            // larvas acumulam — elas nunca encurtam as que já estão lá
            SE_Larvas larvas = se.GetStatusEffect(SE_Larvas.Hash) as SE_Larvas;
            // Example: 40 damage landed with InfestacaoDano 0.5 adds 20 to the pool. This happens
            // only if the larvae effect is already present when the postfix runs.
            if (larvas != null) larvas.Soma(aplicado * Cfg.InfestacaoDano.Value);

            // dano de veneno não reacende a chama:
            // o veneno das larvas não é agressão do alvo
            if (hit.m_hitType == HitData.HitType.Poisoned) return;

            // Gets the existing Chama Negra or adds one. Poisoned hits, meaning larva ticks and
            // jumps, returned just above, so they never start or feed it.
            SE_ChamaNegra chama = se.GetStatusEffect(SE_ChamaNegra.Hash) as SE_ChamaNegra
                                  ?? se.AddStatusEffect(SE_ChamaNegra.Hash, true) as SE_ChamaNegra;
            if (chama != null)
            {
                chama.SetAttacker(hit.GetAttacker());
                // The attacker is refreshed on every direct hit before its share of the landed
                // damage is added.
                chama.Soma(aplicado * Cfg.ChamaNegraDano.Value);
            }
        }
    }

    // --- Infestação: o cadáver da larva ainda tem larva --------------------------
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_LarvasPatch
    {
        /// <summary>
        /// Counts each individual target the larvae jump to, not each death.
        /// </summary>
        internal static int Pulos;   // para o relatorio de campo

        /// <summary>
        /// A prefix, so it runs before death handling and the larvae effect can still be read from
        /// the dying character.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

            SE_Larvas larvas = __instance.GetSEMan().GetStatusEffect(SE_Larvas.Hash) as SE_Larvas;
            if (larvas == null) return;

            // Each target receives the whole remainder, not a split share, with a floor of 5. A
            // pool of 2 still deals 5 to every target.
            float resta = Mathf.Max(5f, larvas.Resta);
            // The target cap is clamped at 0, so a negative setting yields no targets.
            foreach (Character alvo in Tracos.Inimigos(__instance.transform.position, Cfg.InfestacaoRaio.Value, __instance, Mathf.Max(0, Cfg.InfestacaoAlvos.Value)))
            {
                HitData h = new HitData();
                h.m_damage.m_damage = resta;
                h.m_point = alvo.GetCenterPoint();
                h.m_hitType = HitData.HitType.Poisoned;
                // The jump carries the larvae hash, so the target's RPC_Damage postfix adds to its
                // larvae. The Poisoned type keeps the damage prefix from treating it as a weapon
                // hit and keeps Chama Negra unlit.
                h.m_statusEffectHash = SE_Larvas.Hash;
                if (larvas.Atacante != null) h.SetAttacker(larvas.Atacante);
                alvo.Damage(h);
                Pulos++;
            }
        }
    }

    // --- A barra de status mostra a carga (cosmético) ----------------------------
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_SobrecargaPatch
    {
        /// <summary>
        /// Shared timestamp that limits the check to four times per second.
        /// </summary>
        private static float _proxima;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < _proxima) return;
            _proxima = Time.time + 0.25f;

            SEMan se = __instance.GetSEMan();
            ItemDrop.ItemData arma = __instance.GetCurrentWeapon();
            bool tem = Tracos.DaArma(arma) == Traco.Sobrecarga;
            bool tinha = se.HaveStatusEffect(SE_Sobrecarga.Hash);

            // The effect is added when a tier-11 weapon is wielded, taking the weapon's first
            // icon, and removed when it is not. Without a tier-11 weapon, Carga is kept but not
            // shown.
            if (tem && !tinha)
            {
                StatusEffect efeito = se.AddStatusEffect(SE_Sobrecarga.Hash);
                if (efeito != null && arma?.m_shared?.m_icons != null && arma.m_shared.m_icons.Length > 0)
                    efeito.m_icon = arma.m_shared.m_icons[0];
            }
            else if (!tem && tinha) se.RemoveStatusEffect(SE_Sobrecarga.Hash, true);
        }
    }
}
