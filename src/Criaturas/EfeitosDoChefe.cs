/*
 * Recolore swaps every item a Humanoid can equip for a clone made by Item, which points the
 * clone's drop prefab at itself and walks its shared data with Percorre. Percorre uses reflection
 * to find GameObject fields, arrays, lists, EffectList entries and nested Attack objects, and
 * swaps each prefab it finds for a tinted clone from Copia. Copia tints the clone and walks the
 * clone's own components in the same way. The _copias cache makes each source and colour pair
 * clone only once, and Registra makes each clone findable by its name hash.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Criaturas;

/// <summary>Faz as armas do chefe lançarem os efeitos de ataque na cor dada.</summary>
internal static class EfeitosDoChefe
{
    /// <summary>
    /// Keyed by source prefab and colour, so one prefab tinted in two colours gets two clones. A
    /// cached clone that Unity has destroyed compares equal to null, so it is built again.
    /// </summary>
    private static readonly Dictionary<(GameObject, Color), GameObject> _copias = new();
    /// <summary>
    /// Counts only the clones Copia builds during one Recolore call. Cache hits are not counted.
    /// </summary>
    private static int _pintadas;

    internal static void Recolore(GameObject chefe, Color cor, string prefixo, ZNetScene cena)
    {
        var humanoid = chefe != null ? chefe.GetComponent<Humanoid>() : null;
        if (humanoid == null) return;

        _pintadas = 0;
        // Each list is replaced by a new array, so the caller's original arrays are never edited.
        humanoid.m_defaultItems = Itens(humanoid.m_defaultItems, cor, prefixo, cena);
        humanoid.m_randomWeapon = Itens(humanoid.m_randomWeapon, cor, prefixo, cena);
        humanoid.m_randomShield = Itens(humanoid.m_randomShield, cor, prefixo, cena);
        if (humanoid.m_randomSets != null)
            foreach (var cjt in humanoid.m_randomSets)
                if (cjt != null) cjt.m_items = Itens(cjt.m_items, cor, prefixo, cena);

        Plugin.Log.LogInfo($"[EfeitosDoChefe] {chefe.name}: {_pintadas} efeito(s) de ataque copiado(s) na cor.");
    }

    private static GameObject[] Itens(GameObject[] itens, Color cor, string prefixo, ZNetScene cena)
    {
        // A null list stays null on the Humanoid.
        if (itens == null) return null;
        var novos = new GameObject[itens.Length];
        for (var i = 0; i < itens.Length; i++)
            novos[i] = Item(itens[i], cor, prefixo, cena);
        return novos;
    }

    private static GameObject Item(GameObject item, Color cor, string prefixo, ZNetScene cena)
    {
        // Entries that are not items come back unchanged.
        if (item == null || item.GetComponent<ItemDrop>() == null) return item;
        if (_copias.TryGetValue((item, cor), out var feito) && feito != null) return feito;

        var novo = Object.Instantiate(item, Raiz);
        // The prefix gives the clone a name hash that differs from its source's, so Registra adds
        // it instead of overwriting the original entry.
        novo.name = prefixo + item.name;
        var drop = novo.GetComponent<ItemDrop>();
        // Pointing the drop prefab at the clone makes a dropped or respawned copy keep the colour.
        drop.m_itemData.m_dropPrefab = novo;
        var vistos = new HashSet<object>();
        Percorre(drop.m_itemData.m_shared, cor, prefixo, cena, 0, vistos);

        _copias[(item, cor)] = novo;
        Registra(novo, cena);
        return novo;
    }

    private static Transform Raiz => Criaturas.Raiz;

    /// <summary>Varre os campos de um objeto e troca cada efeito por uma cópia colorida.</summary>
    private static void Percorre(object? obj, Color cor, string prefixo, ZNetScene cena, int nivel, HashSet<object> visitados)
    {
        // Levels 0 through 4 are walked. The visited set stops reference cycles and repeat visits
        // to the same object.
        if (obj == null || nivel > 4 || !visitados.Add(obj)) return;

        // Private fields are included, so serialized fields that are not public are also reached.
        const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        foreach (var field in obj.GetType().GetFields(f))
        {
            var tipo = field.FieldType;
            if (tipo == typeof(GameObject))
            {
                if (field.GetValue(obj) is GameObject go && go != null) field.SetValue(obj, Copia(go, cor, prefixo, cena, nivel + 1));
            }
            else if (tipo == typeof(GameObject[]))
            {
                if (field.GetValue(obj) is GameObject[] arr)
                    for (var i = 0; i < arr.Length; i++)
                        if (arr[i] != null) arr[i] = Copia(arr[i], cor, prefixo, cena, nivel + 1);
            }
            else if (tipo == typeof(List<GameObject>))
            {
                if (field.GetValue(obj) is List<GameObject> lista)
                    for (var i = 0; i < lista.Count; i++)
                        if (lista[i] != null) lista[i] = Copia(lista[i], cor, prefixo, cena, nivel + 1);
            }
            else if (tipo == typeof(EffectList))
            {
                // Effect entries are edited in place inside the existing EffectList.
                if (field.GetValue(obj) is EffectList el && el.m_effectPrefabs != null)
                    foreach (var ef in el.m_effectPrefabs)
                        if (ef?.m_prefab != null) ef.m_prefab = Copia(ef.m_prefab, cor, prefixo, cena, nivel + 1);
            }
            else if (tipo == typeof(Attack))
            {
                // Attack is the only non-prefab type that is walked into, and it shares the
                // caller's visited set.
                Percorre(field.GetValue(obj), cor, prefixo, cena, nivel + 1, visitados);
            }
        }
    }

    /// <summary>Cópia do efeito na cor dada. Devolve o próprio quando ele está na cena, é item ou é jogador.</summary>
    private static GameObject? Copia(GameObject fonte, Color cor, string prefixo, ZNetScene cena, int nivel)
    {
        if (fonte == null) return null;
        if (_copias.TryGetValue((fonte, cor), out var feito) && feito != null) return feito;
        // Objects already in a loaded scene are left untouched. Only prefab assets are copied.
        if (fonte.scene.IsValid()) return fonte; // da cena — já tem a vida dele
        if (fonte.GetComponent<ItemDrop>() != null || fonte.GetComponent<Player>() != null) return fonte;

        // This is checked on the source, and creatures get lower tint strengths than plain
        // effects.
        var bicho = fonte.GetComponentInChildren<Character>(true) != null;
        var novo = Object.Instantiate(fonte, Raiz);
        novo.name = prefixo + fonte.name;
        // The clone is cached before recursing, so a prefab that leads back to its source gets
        // this clone instead of looping.
        _copias[(fonte, cor)] = novo;

        Criaturas.Corrompe(novo, cor, bicho ? 0.6f : 0.8f, bicho ? 0.75f : 1.6f, true, true);
        CysaNia.Itens.Equipamento.PintaEfeitosDoModelo(novo, cor);
        _pintadas++;

        var vistos = new HashSet<object>();
        // Inactive children are included. ZNetView is skipped, and the level is passed on
        // unchanged because Percorre adds one for each field it follows.
        foreach (var mb in novo.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null && mb is not ZNetView) Percorre(mb, cor, prefixo, cena, nivel, vistos);

        Registra(novo, cena);
        return novo;
    }

    /// <summary>Registra a cópia na cena de rede quando ela tem ZNetView, e no banco de itens quando é item.</summary>
    private static void Registra(GameObject go, ZNetScene cena)
    {
        // VisEquipment draws a held item by looking its prefab up in ObjectDB; the world's database
        // takes this one's items with CopyOtherDB.
        var db = ObjectDB.instance;
        if (db != null && go.GetComponent<ItemDrop>() != null)
        {
            if (!db.m_items.Contains(go)) db.m_items.Add(go);
            // Lookups go by the stable hash of the prefixed name, which is why the name is set
            // before this call.
            db.m_itemByHash[go.name.GetStableHashCode()] = go;
        }
        // Only clones with a ZNetView go into the network scene.
        if (cena == null || go.GetComponent<ZNetView>() == null) return;
        if (!cena.m_prefabs.Contains(go)) cena.m_prefabs.Add(go);
        cena.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }
}
