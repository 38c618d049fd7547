using System;
using UnityEngine;

namespace CysaNia.Criaturas;

// Uma criatura de Helheim, inteira numa caixa: o prefab da base, e o que muda nela.
internal sealed class DefCriatura
{
    public string Prefab;
    public string Base;

    public string Nome;
    public float Vida;
    public float DanoPorGolpe;
    public bool Chefe;
    public bool Fantasma;
    public float Escala = 1f;

    public float Dano = 1f;
    public float Velocidade = 1f;
    /// <summary>
    /// 0.55 is the reference brightness that the aura dose is divided by.
    /// </summary>
    public float Brilho = 0.55f;
    public Color Veias = new Color(0.85f, 0.8f, 0.7f);
    public int Tier = 9;

    /// <summary>
    /// The loot entries read as prefab name, minimum and maximum count, and drop chance.
    /// </summary>
    // (prefab do item, de, até, chance)
    public (string, int, int, float)[] Loot = Array.Empty<(string, int, int, float)>();
}
