using System.Collections.Generic;

namespace CysaNia.Acampamento
{
    // A expedição avança por setores (tiers 9..12), cada um fechado por
    // um chefe. Um setor abre quando o chefe do anterior caiu; a vitória
    // de cada chefe fica numa chave global.
    internal static class Progresso
    {
        internal const int PrimeiroTier = 9;
        internal const int UltimoTier = 12;

        internal static readonly Dictionary<int, string> ChaveDoChefe = new Dictionary<int, string>
        {
            { 9,  "helheim_rei_derrotado" },
            { 10, "helheim_mae_derrotada" },
            { 11, "helheim_forjador_derrotado" },
            { 12, "helheim_hel_derrotada" },
        };

        internal static bool ChefeMorto(int tier)
        {
            return ChaveDoChefe.TryGetValue(tier, out string chave)
                && Abertura.Chaves.Tem(chave);
        }

        internal static bool Liberado(int tier)
        {
            if (tier < PrimeiroTier || tier > UltimoTier) { return false; }
            // A sector opens when the boss of the previous one is dead; tier 9 is always open, and
            // tiers outside 9..12 never are.
            return tier == PrimeiroTier || ChefeMorto(tier - 1);
        }

        // maior tier cuja porta já abriu: o Quadro reporta até onde se chegou
        internal static int Fronteira()
        {
            int t = PrimeiroTier;
            // Stops at the first closed sector, so a later key set out of order doesn't move the
            // frontier past it.
            while (t < UltimoTier && Liberado(t + 1)) { t++; }
            return t;
        }
    }
}
