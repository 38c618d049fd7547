using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Itens;

/// <summary>
/// Os Efeitos de Conjunto do Helheim (<see cref="Conjunto"/>): <c>SetPesado</c>, <c>SetAgil</c> e
/// <c>SetMago</c>, com uma contraparte por tier (<c>SetPesado10/8/7</c>, …). Cada um é um <see cref="SE_Stats"/>
/// criado em tempo de execução, colocado no <c>ObjectDB</c> e apontado pelos dados de set dos itens da equipe.
/// </summary>
internal static class Conjuntos
{
    /// <summary>Nomes internos dos conjuntos de tier 9.</summary>
    internal const string SetPesado = "Helheim_SetBastiao", SetAgil = "Helheim_SetPasso", SetMago = "Helheim_SetVeu";

    /// <summary>O nome interno do conjunto <paramref name="c"/> num <paramref name="tier"/> — os de tier 9
    /// usam os nomes de sempre (<see cref="SetPesado"/>…), os outros ganham o tier como sufixo (<c>SetPesado10</c>,
    /// <c>SetPesado8</c>, <c>SetPesado7</c>).</summary>
    internal static string NomeDoSet(Conjunto c, int tier = 9)
    {
        string baseNome = c switch { Conjunto.Mago => SetMago, Conjunto.Agil => SetAgil, Conjunto.Pesado => SetPesado, _ => "" };
        // Tier 9 keeps the bare name and other tiers append the number, so Pesado at 10 becomes
        // "Helheim_SetBastiao10"; an unknown set yields "" at every tier.
        return baseNome.Length == 0 || tier == 9 ? baseNome : baseNome + tier;
    }

    /// <summary>O multiplicador de força do bônus num <paramref name="tier"/>: 1.0 no 9 (os percentuais da config
    /// valem como sempre), +25% por tier acima (10 → 1.25, 11 → 1.50) e -25% por tier abaixo (8 → 0.75, 7 → 0.50)
    /// — aplicado sobre cada percentual do efeito.</summary>
    internal static float Forca(int tier) => 1f + 0.25f * (tier - 9);

    /// <summary>
    /// One effect per (set, tier) pair, so tiers 9 and 10 of the same set are separate SE_Stats
    /// with separate names.
    /// </summary>
    private static readonly Dictionary<(Conjunto, int), SE_Stats> _efeitos = new();
    /// <summary>
    /// Hashes of every effect name created so far, across all sets and tiers; ComConjunto can only
    /// see effects built through Efeito.
    /// </summary>
    private static readonly HashSet<int> _hashes = new();

    /// <summary>O <see cref="SE_Stats"/> do conjunto <paramref name="c"/> no <paramref name="tier"/>, criado na
    /// primeira vez e colocado no <c>ObjectDB</c> quando ainda não está lá; <c>null</c> para
    /// <see cref="Conjunto.Nenhum"/>.</summary>
    internal static SE_Stats Efeito(Conjunto c, int tier, ObjectDB db)
    {
        if (c == Conjunto.Nenhum) return null;
        // Rebuilds when the cached entry is missing or the Unity object has been destroyed, since
        // a destroyed ScriptableObject compares equal to null.
        if (!_efeitos.TryGetValue((c, tier), out var se) || se == null)
        {
            se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = NomeDoSet(c, tier);
            // The hash set is only ever added to, so a rebuilt effect with the same name adds
            // nothing new.
            _hashes.Add(se.name.GetStableHashCode());
            // This value appears only in the tooltips here; the Corruption reduction itself is not
            // applied in this method.
            float menosCorrupcao = Cfg.SetCorrupcao.Value;      // menos Corrupção ganha
            // Example: with a 0.20 config value, tier 11 gives 0.20 × 1.5 = 0.30 and tier 7 gives
            // 0.20 × 0.5 = 0.10.
            float f = Forca(tier);                              // de quanto o tier escala o bônus
            string sufixo = Equipamento.LinhaDo(tier).Sufixo;   // desambigua o nome na UI
            switch (c)
            {
                case Conjunto.Pesado: // dano de corte/perfuração/impacto — só os físicos, não o elemental
                    se.m_name = "Bastião " + sufixo;
                    se.m_mods = new List<HitData.DamageModPair>
                    {
                        new() { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.SlightlyResistant },
                        new() { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.SlightlyResistant },
                        new() { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.SlightlyResistant },
                    };
                    float regen = Cfg.SetPesadoRegen.Value * f;
                    se.m_healthRegenMultiplier = 1f + regen;    // regeneração de vida
                    se.m_tooltip = $"Resistência a dano físico (corte, perfuração, impacto).\n+{regen:P0} de regeneração de vida.\n{menosCorrupcao:P0} a menos de Corrupção ganha.";
                    break;
                case Conjunto.Agil:
                    se.m_name = "Passo " + sufixo;
                    float speed = Cfg.SetAgilVelocidade.Value * f;
                    // Capped at 0.6 so the scaled reduction never removes more than 60% of run and
                    // dodge stamina; attack stays at most 0.36.
                    float st = Mathf.Min(0.6f, Cfg.SetAgilStamina.Value * f);
                    se.m_speedModifier = speed;
                    se.m_runStaminaDrainModifier = -st;
                    se.m_dodgeStaminaUseModifier = -st;
                    se.m_attackStaminaUseModifier = -st * 0.6f; // um pouco menos no ataque
                    se.m_tooltip = $"+{speed:P0} de velocidade.\n{st:P0} a menos de stamina para correr e esquivar; {(st * 0.6f):P0} a menos para atacar.\n{menosCorrupcao:P0} a menos de Corrupção ganha.";
                    break;
                case Conjunto.Mago:
                    se.m_name = "Véu " + sufixo;
                    float eitr = Cfg.SetMagoEitr.Value * f;
                    float dm = Cfg.SetMagoDano.Value * f;
                    se.m_eitrRegenMultiplier = 1f + eitr;
                    se.m_modifyAttackSkill = Skills.SkillType.ElementalMagic;
                    se.m_damageModifier = 1f + dm;
                    se.m_tooltip = $"+{eitr:P0} de regeneração de eitr.\n+{dm:P0} de dano de magia elemental.\n{menosCorrupcao:P0} a menos de Corrupção ganha.";
                    break;
            }
            // Config values are read only when the effect is built, so later config changes do not
            // reach a cached effect.
            _efeitos[(c, tier)] = se;
        }
        // Registration runs even on a cache hit, so a new ObjectDB still receives the effect;
        // Contains stops duplicates.
        if (db != null && !db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        return se;
    }

    /// <summary>Se o jogador está com o efeito de conjunto de algum tier.</summary>
    internal static bool ComConjunto(Player p)
    {
        if (p == null) return false;
        var sem = p.GetSEMan();
        // Any set at any tier counts, which is why all names are checked by hash.
        foreach (int h in _hashes) if (sem.HaveStatusEffect(h)) return true;
        return false;
    }

    /// <summary>Marca os dados de um item como parte do conjunto <paramref name="c"/> do <paramref name="tier"/>:
    /// nome do set, 4 peças e o efeito do tier (que recebe <paramref name="icone"/> se ainda não tiver ícone).</summary>
    internal static void Marca(ItemDrop.ItemData.SharedData sh, Conjunto c, int tier, ObjectDB db, Sprite icone)
    {
        if (c == Conjunto.Nenhum) return;
        var se = Efeito(c, tier, db);
        // Only the first icon passed in is kept; later items of the same set and tier do not
        // replace it.
        if (se != null && se.m_icon == null) se.m_icon = icone;
        // The set name must match se.name's tier suffix so that four pieces of the same tier, not
        // mixed tiers, complete the set.
        sh.m_setName = NomeDoSet(c, tier);
        sh.m_setSize = 4;
        sh.m_setStatusEffect = se;
    }
}
