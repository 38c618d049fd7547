/*
 * Field-only record with no behaviour: an integer tier plus seven strings for prefab, base, names,
 * item names and description.
 */
namespace CysaNia.Expedicao
{
    /// <summary>Uma montaria de Helheim.</summary>
    internal sealed class DefMontaria
    {
        public int Tier;
        public string Prefab;
        public string Base;
        public string Nome;
        public string Item;
        public string NomeDoItem;
        public string BaseDoItem;
        public string Descricao;
    }
}
