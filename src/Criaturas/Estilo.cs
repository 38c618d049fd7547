/*
 * Holds the settings for how a creature takes on the Helheim look, and has no behaviour of its
 * own.
 */
using UnityEngine;

namespace CysaNia.Criaturas;

/// <summary>Como uma criatura adquire o estilo de Helheim: cor da pele, veias, olhos, luz, enfeites e equipamento.</summary>
internal sealed class Estilo
{
    public float Matiz, Saturacao, Valor;
    public float ForcaDasVeias;
    public Color? Olhos;
    public float EquipamentoSemCor;
    public float Luz;
    public float BrilhoDoCorpo;
    public string EmissaoDe;
    public float Clareia = 1f;
    public Color Veias = Color.black;
    public float TamanhoDasVeias = 3f;
    public float ForcaDosOlhos = 1f;
    public Color TomDoEquipamento = Color.white;

    /// <summary>
    /// Starts as an empty array, so code that loops over it needs no null check.
    /// </summary>
    public Enfeite[] Enfeites = new Enfeite[0];

    public Color CorDaLuz = Color.white;
    public string OssoDaLuz = "Head";
    public Color Nevoa = Color.black;
    public Color TomDoGelo = Color.white;
}

/// <summary>
/// Settings for one ornament attached to a bone. Osso and Prefab start as null, and Filho has a
/// default.
/// </summary>
internal sealed class Enfeite
{
    public Color Cor = Color.white;
    public Vector3 Pos, Giro;
    public float Tamanho;
    public float Brilho;
    public Color CorDoBrilho = Color.black;
    public string Osso, Filho = "", Prefab;
}
