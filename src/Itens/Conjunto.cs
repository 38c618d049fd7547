/*
 * Three enums numbered from zero; in Conjunto and Traco, Nenhum is 0.
 */
namespace CysaNia.Itens;

internal enum Conjunto { Nenhum, Pesado, Agil, Mago }
internal enum TipoReceita { Arma1M, Arma2M, Distancia, Cajado, Escudo, Armadura, Capa, ArmaduraLeve, ArmaduraMago }
internal enum Traco { Nenhum, Infestacao, Sobrecarga, Pacto }
