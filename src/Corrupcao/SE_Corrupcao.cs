using UnityEngine;

namespace CysaNia.Corrupcao
{
    /// <summary>
    /// O efeito de estado da corrupção: o ícone mostra o valor em percentagem.
    /// </summary>
    internal sealed class SE_Corrupcao : SE_Stats
    {
        public float Valor;

        /// <summary>
        /// Rounded to a whole number with no decimals, so 12.6 shows as "13%".
        /// </summary>
        public override string GetIconText() => $"{Valor:0}%";
    }
}
