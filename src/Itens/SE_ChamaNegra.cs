/*
 * Status effect that turns damage banked through Soma into one burn hit per second, spread evenly
 * over the time left. When the previous tick landed less than it asked for, the next tick asks for
 * more. Only the health the target really lost is taken from the pool. Setup and ResetTime write
 * the end time into the ZDO so other clients can show the flames.
 */
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Queima do fogo negro no alvo: o dano acumulado é distribuído em tiques de um segundo
    /// até o fim do efeito, compensando o que o alvo resiste.
    /// </summary>
    internal sealed class SE_ChamaNegra : StatusEffect
    {
        internal const string NomeSE = "Helheim_ChamaNegra";
        internal const string ChaveZdo = "helheim_chama_ate";
        internal static readonly int Hash = NomeSE.GetStableHashCode();
        internal static bool Diagnostico = false;

        private float _resta;
        private float _relogio;
        private float _aproveita = 1f;
        private Character _atacante;

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            _atacante = attacker;
        }

        internal void Soma(float quanto)
        {
            if (quanto > 0f) _resta += quanto;
            if (Diagnostico)
                Plugin.Log.LogInfo($"[Chama] +{quanto:0.0} -> resta {_resta:0.0}");
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            Marca();
        }

        public override void ResetTime()
        {
            base.ResetTime();
            Marca();
        }

        /// <summary>Grava no ZDO até quando a chama dura, para a marca visível nos outros clientes.</summary>
        private void Marca()
        {
            var nv = m_character != null ? m_character.m_nview : null;
            if (nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null)
                nv.GetZDO().Set(ChaveZdo, (float)ZNet.instance.GetTimeSeconds() + Mathf.Max(0f, m_ttl - m_time));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _relogio += dt;
            // Subtracting 1 instead of zeroing carries the leftover fraction into the next tick.
            if (_relogio < 1f || m_character == null || m_character.IsDead()) return;
            _relogio -= 1f;

            // The divisor is at least 1 so the last second takes the whole rest. With 30 damage
            // left and 6 seconds remaining, each tick is 5.
            float segundos = Mathf.Max(1f, m_ttl - m_time);
            float tique = _resta / segundos;
            if (tique <= 0f) return;

            // If the last tick landed 2 of the 5 requested, the ratio of 0.4 makes a tique of 5
            // ask for 12.5. The clamp caps this boost at five times.
            float pedido = tique / Mathf.Clamp(_aproveita, 0.2f, 1f);
            var hit = new HitData();
            hit.m_damage.m_damage = pedido;
            hit.m_point = m_character.GetCenterPoint();
            // The Character.Damage prefix in ChamaNoAlvo ignores Burning hits, so these ticks do
            // not reapply the effect.
            hit.m_hitType = HitData.HitType.Burning;
            if (_atacante != null) hit.SetAttacker(_atacante);

            float antes = m_character.GetHealth();
            m_character.Damage(hit);
            float tirou = antes - m_character.GetHealth();
            // When nothing was removed, the nominal share is subtracted instead, so an immune
            // target still drains the pool and the ratio keeps its last value.
            if (tirou > 0f)
            {
                _aproveita = tirou / pedido;
                _resta -= tirou;
            }
            else
                _resta -= tique;
            if (_resta < 0.01f) _resta = 0f;

            if (Diagnostico)
                Plugin.Log.LogInfo($"[Chama] tique {tique:0.00} (resta {_resta:0.0}, {segundos:0.0} s) vida {antes:0.0} -> {m_character.GetHealth():0.0}");
        }
    }
}
