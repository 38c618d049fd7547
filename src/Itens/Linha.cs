using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Itens;

/// <summary>
/// Uma linha de equipamento Helheim: um tier, o sufixo dos nomes, as cores, o material, as descrições por tipo de
/// peça e os modelos próprios das vanillas desta linha.
/// </summary>
internal sealed class Linha
{
    /// <summary>
    /// Should match the tier passed to Equipamento.LinhaDo for this line.
    /// </summary>
    public int Tier;                    // o tier da linha (Equipamento.LinhaDo)
    public string Id;                   // identificador da linha
    /// <summary>
    /// Appended to the set effect names shown in the UI, so tiers of the same set can be told
    /// apart.
    /// </summary>
    public string Sufixo;               // texto do tier no nome
    public Color Veias, Brasa;          // cores da linha
    public string Material;
    public string Arma;
    public string Pesada;
    public string Leve;
    public string Mago;
    /// <summary>Modelo próprio das vanillas desta linha (chave da peça → prefab do modelo).</summary>
    public Dictionary<string, string> Modelos = new();
}
