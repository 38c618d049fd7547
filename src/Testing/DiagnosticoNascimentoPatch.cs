/*
 * Harmony prefix on SpawnSystem.Spawn that, when DiagnosticoTests.LogaNascimentos is on, logs each
 * spawn's prefab, point, ground and solid heights, water level, event and hunt flags, and the
 * solid colliders found just above the point. It returns void, so the original spawn always runs
 * after it.
 */
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Criaturas;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>Diagnóstico: loga cada nascimento com a altura do chão do ponto e os colisores em volta dele
    /// (derrubado e preso num rochedo denunciam-se).</summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class DiagnosticoNascimentoPatch
    {
        /// <summary>
        /// Harmony binds these parameters to the patched method's arguments by name, so renaming
        /// them breaks the injection.
        /// </summary>
        private static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
        {
            // Returns early when logging is off or the spawn data or its prefab is null, because
            // the log line reads m_prefab.name.
            if (!DiagnosticoTests.LogaNascimentos || critter?.m_prefab == null)
                return;
            var chao = ZoneSystem.instance.GetGroundHeight(spawnPoint);
            ZoneSystem.instance.GetSolidHeight(spawnPoint, out float solido);
            // The sphere has radius 0.6 and its centre is 1 m above the point, so it spans 0.4 m
            // to 1.6 m up. Mask -1 takes every layer, and trigger colliders are ignored.
            var col = Physics.OverlapSphere(spawnPoint + Vector3.up * 1f, 0.6f, -1, QueryTriggerInteraction.Ignore);
            var lista = new List<string>();
            foreach (var c in col)
                lista.Add(LayerMask.LayerToName(c.gameObject.layer) + "/" + c.transform.root.name);
            Plugin.Log.LogInfo(
                $"[Nasce] {critter.m_prefab.name} em {spawnPoint:F1} | chao {chao:F1} solido {solido:F1} " +
                $"agua {ZoneSystem.instance.m_waterLevel:F0} | evento {eventSpawner} caca {critter.m_huntPlayer} " +
                $"| colisores no ponto {col.Length}: {string.Join(", ", lista)}");
        }
    }
}
