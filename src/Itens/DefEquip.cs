using UnityEngine;

namespace CysaNia.Itens;

/// <summary>
/// Definição de um equipamento Helheim, baseado num item vanilla. O <see cref="Tipo"/> é usado na montagem da
/// receita. O <see cref="Conjunto"/> liga o item a um Efeito de Conjunto do Helheim (<see cref="Conjuntos"/>).
/// </summary>
internal sealed class DefEquip
{
    /// <summary>Prefab do item Helheim.</summary>
    public string Prefab;
    /// <summary>Prefab vanilla no qual o item é baseado.</summary>
    public string Base;
    /// <summary>Modelo próprio do item; <c>null</c> quando se usa o de <see cref="Base"/>.</summary>
    public string Modelo;
    /// <summary>
    /// Chave and Modelo are not assigned by the constructor and stay null unless set afterwards.
    /// </summary>
    public string Nome;                 // nome base
    public string Chave;                // chave do nome localizado
    public TipoReceita Tipo;
    /// <summary>
    /// Nenhum means Marca and Efeito do nothing for this item.
    /// </summary>
    public Conjunto Conjunto = Conjunto.Nenhum;
    /// <summary>O tier da linha deste item (9 por padrão).</summary>
    public int Tier = 9;
    /// <summary>O <see cref="Modelo"/>, ou o <see cref="Base"/> quando não há modelo próprio.</summary>
    public string ModeloOuBase => Modelo ?? Base;

    /// <summary>
    /// Modelo stays null, so ModeloOuBase falls back to Base.
    /// </summary>
    public DefEquip(string prefab, string itemBase, string nome,
                    TipoReceita tipo, Conjunto conjunto = Conjunto.Nenhum, int tier = 9)
    { Prefab = prefab; Base = itemBase; Nome = nome; Tipo = tipo; Conjunto = conjunto; Tier = tier; }

    /// <summary>É uma arma (uma ou duas mãos, à distância, cajado).</summary>
    public bool EhArma => Tipo == TipoReceita.Arma1M || Tipo == TipoReceita.Arma2M || Tipo == TipoReceita.Distancia || Tipo == TipoReceita.Cajado;

    /// <summary>A linha deste item (<see cref="Equipamento.LinhaDo"/>).</summary>
    public Linha Linha => Equipamento.LinhaDo(Tier);
}
