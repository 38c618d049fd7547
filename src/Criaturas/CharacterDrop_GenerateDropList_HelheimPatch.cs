using System.Collections.Generic;
using HarmonyLib;

namespace CysaNia.Criaturas;

/// <summary>Dá às criaturas de Helheim sem drops próprios o loot da definição delas.</summary>
[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
internal static class CharacterDrop_GenerateDropList_HelheimPatch
{
    private static void Prefix(CharacterDrop __instance)
    {
        var def = Criaturas.Def(Utils.GetPrefabName(__instance.gameObject));
        // Creatures that already have drops keep them; only an empty drop list is filled from the
        // definition.
        if (def == null || def.Loot.Length == 0 || __instance.m_drops.Count > 0) return;

        var gerados = new List<CharacterDrop.Drop>();

        foreach (var (prefab, min, max, chance) in def.Loot)
        {
            // primeiro os materiais do mod, depois os itens do jogo
            var prefabDoLoot = Itens.Materiais.Prefab(prefab) ?? ObjectDB.instance?.GetItemPrefab(prefab);
            // Loot names found in neither the mod's materials nor the ObjectDB are silently
            // skipped.
            if (prefabDoLoot == null) continue;
            // Level multiplier on: higher-level creatures drop proportionally more.
            gerados.Add(new CharacterDrop.Drop { m_prefab = prefabDoLoot, m_amountMin = min, m_amountMax = max, m_chance = chance, m_levelMultiplier = true });
        }
        __instance.m_drops = gerados;
    }
}
