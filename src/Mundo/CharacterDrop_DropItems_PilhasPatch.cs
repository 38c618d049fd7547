/*
 * Runs before the game's DropItems and splits each multi-unit drop of a stackable item into world
 * objects of at most the item's maximum stack size, scattered around centerPos within dropArea.
 * Each handled entry is removed from drops, so the game's own method only spawns what is left.
 * Pilhas and Unidades are running totals across all calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Mundo
{
    // Drops grandes saem em pilhas do tamanho maximo do item, em vez de um objeto por unidade.
    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class CharacterDrop_DropItems_PilhasPatch
    {
        internal static int Pilhas;
        internal static int Unidades;

        [HarmonyPriority(Priority.Low)]
        private static void Prefix(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
        {
            if (drops == null) return;
            // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                GameObject go = drops[i].Key;
                int qtd = drops[i].Value;
                ItemDrop idrop = go != null ? go.GetComponent<ItemDrop>() : null;
                int pilha = idrop != null ? idrop.m_itemData.m_shared.m_maxStackSize : 1;
                if (idrop == null || pilha <= 1 || qtd <= 1) continue;

                drops.RemoveAt(i);
                int sobra = qtd;
                while (sobra > 0)
                {
                    // Example: 120 units with a stack size of 50 give stacks of 50, 50 and 20, so
                    // three objects.
                    int n = Mathf.Min(pilha, sobra);
                    sobra -= n;
                    GameObject copia = UnityEngine.Object.Instantiate(go,
                        centerPos + UnityEngine.Random.insideUnitSphere * dropArea,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    ItemDrop drop = copia.GetComponent<ItemDrop>();
                    drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                    drop.m_itemData.m_cheated = cheated;
                    drop.SetStack(n);
                    Rigidbody rb = copia.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        Vector3 dir = UnityEngine.Random.insideUnitSphere;
                        // Forcing y to be non-negative keeps the push from pointing downward.
                        dir.y = Mathf.Abs(dir.y);
                        rb.AddForce(dir * 5f, ForceMode.VelocityChange);
                    }
                    Pilhas++;
                }
                Unidades += qtd;
            }
        }
    }
}
