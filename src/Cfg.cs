/*
 * Holds every configuration entry of the mod as static fields, all null until Bind fills them in
 * one pass from the plugin's config file. Each entry gets a numbered section, a key, a default and
 * a description, and a value already saved in the file takes the place of the default written
 * here. Several defaults are compact strings, such as "key=value" pairs split by commas or
 * semicolons, that other code has to parse. The shop catalog default is assembled at bind time
 * from a fixed Sepulcral list, two extra items and a string built by the equipment code.
 */
using BepInEx.Configuration;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia
{
    // Toda a configuracao do mod em um lugar so.
    internal static class Cfg
    {
        /// <summary>
        /// Master switch, bound first in section "1 - Geral" with default true; it takes effect
        /// only where other code reads its Value.
        /// </summary>
        public static ConfigEntry<bool> Ativo;

        /// <summary>
        /// Both radii are metres from the world centre. With the defaults of 10900 and 12200 the
        /// ring is 1300 m wide, and the abyss from the 10500 m edge named in the description up to
        /// the inner radius is 400 m wide. The description gives 12250 as the ceiling for the outer
        /// radius.
        /// </summary>
        public static ConfigEntry<float> RaioInterno;
        public static ConfigEntry<float> RaioExterno;
        /// <summary>
        /// The description applies this width at both borders of the ring, so at the default of 90
        /// m each border gets its own 90 m drop.
        /// </summary>
        public static ConfigEntry<float> Penhasco;
        /// <summary>
        /// Format is "tier=start-end" in degrees, with pairs split by commas. The default gives
        /// tiers 9, 10 and 11 a 100° slice each and tier 12 the remaining 60°, so together they
        /// cover 0 to 360.
        /// </summary>
        public static ConfigEntry<string> Setores;
        /// <summary>
        /// Both vegetation lists hold name fragments split by commas: a name is let in by
        /// containing any allowed fragment and is then dropped if it also contains any forbidden
        /// one. The defaults list some fragments in both casings, such as rock and Rock.
        /// </summary>
        public static ConfigEntry<string> VegetacaoPermitida;
        public static ConfigEntry<string> VegetacaoProibida;

        /// <summary>
        /// A comma list tried in order; per the description the first environment that exists
        /// becomes the base of the sky.
        /// </summary>
        public static ConfigEntry<string> AmbienteBase;
        /// <summary>
        /// A scale around 1: 0.5 halves the brightness and 1.5 raises it by half.
        /// </summary>
        public static ConfigEntry<float> Brilho;
        public static ConfigEntry<float> Nevoa;

        // Quanto tempo corrido a invasao dura, em minutos.
        public static ConfigEntry<float> RaidMinutos;

        // Corrupcao: 0 (puro) a 100 (Consumido). Sobe no Helheim, desce perto do fogo,
        // no acampamento e fora do Helheim.
        public static ConfigEntry<bool> CorrupcaoAtiva;
        /// <summary>
        /// All rates are points per second on the 0 to 100 bar. At the base 0.2 an empty bar fills
        /// in 500 s, about 8 min. With the dark multiplier of 3 the rate is 0.6, so it fills in
        /// about 167 s.
        /// </summary>
        public static ConfigEntry<float> CorrupcaoBase;
        public static ConfigEntry<float> CorrupcaoEscuro;
        /// <summary>
        /// At 2 points per hit taken, 50 hits from Helheim creatures fill an empty bar with no
        /// other gain.
        /// </summary>
        public static ConfigEntry<float> CorrupcaoGolpe;
        /// <summary>
        /// With the default rates a full bar drains in 100 s near fire, in about 33 s at 3 per
        /// second in the camp, and in 50 s at 2 per second outside Helheim.
        /// </summary>
        public static ConfigEntry<float> CorrupcaoLuz;
        public static ConfigEntry<float> CorrupcaoAcampamento;
        public static ConfigEntry<float> CorrupcaoFora;
        /// <summary>
        /// A fraction of maximum health per second. At 0.02 a player with 200 maximum health loses
        /// 4 per second, so a full bar of health is gone in about 50 s.
        /// </summary>
        public static ConfigEntry<float> CorrupcaoDanoConsumido;
        // Multiplicador da subida em cada tier: "tier=multiplicador".
        public static ConfigEntry<string> CorrupcaoPorTier;

        // Vida e dano de cada criatura do Helheim. "Prefab=vida:dano; Prefab=vida:dano".
        public static ConfigEntry<string> CriaturasStats;
        /// <summary>
        /// Bound in section "6 - Criaturas" under the key NascemNoErmos, with default true.
        /// </summary>
        public static ConfigEntry<bool> CriaturasNascem;

        // Equipamento Sepulcral: dano e armadura sao multiplos da peca base do Deep North.
        public static ConfigEntry<float> EquipDano;
        /// <summary>
        /// Each multiplier scales the base piece it names. At the default of 1.30 a base piece with
        /// 30 armour becomes 39; at a damage multiplier of 1.35, a base hit of 100 becomes 135.
        /// </summary>
        public static ConfigEntry<float> EquipArmadura;

        // Cada linha acima da Sepulcral (tier 10 em diante) e este tanto maior que a anterior.
        public static ConfigEntry<float> EquipPorTier;

        // O drenagem da Corrupcao nas armas Sepulcrais (o ponto de risco).
        public static ConfigEntry<float> DrenoCorrupcao;

        // Chama Negra das armas Sepulcrais: o golpe deixa o alvo queimando uma fracao do proprio golpe.
        public static ConfigEntry<float> ChamaNegraDano;
        /// <summary>
        /// Worked default: a 200 hit with ChamaNegraDano at 0.05 burns 10 more over 5 s, which is 2
        /// per second.
        /// </summary>
        public static ConfigEntry<float> ChamaNegraSegundos;
        /// <summary>
        /// Worked default: a 300 hit with 0.04 poisons for 12 over 6 s. On the target's death the
        /// larvae pass to up to 3 enemies within 6 m.
        /// </summary>
        public static ConfigEntry<float> InfestacaoDano;
        public static ConfigEntry<float> InfestacaoSegundos;
        public static ConfigEntry<float> InfestacaoRaio;
        /// <summary>
        /// Worked default: after 5 charging hits the next one discharges, and a 150 hit deals 0.6 ×
        /// 150 = 90 fire within 4 m. The one who discharges gains 2 more Corrupcao.
        /// </summary>
        public static ConfigEntry<float> SobrecargaDano;
        public static ConfigEntry<float> SobrecargaRaio;
        public static ConfigEntry<float> SobrecargaCorrupcao;
        /// <summary>
        /// The bonus is proportional to Corrupcao: at the default of 0.30, a bar at 50 gives 15%
        /// more damage and a bar at 100 gives 30%.
        /// </summary>
        public static ConfigEntry<float> PactoMaximo;
        public static ConfigEntry<int> InfestacaoAlvos;
        public static ConfigEntry<int> SobrecargaGolpes;

        // Conjuntos Sepulcrais.
        public static ConfigEntry<float> SetCorrupcao;
        /// <summary>
        /// All set values are fractions. With a full set, at SetCorrupcao 0.15 a 2 point gain
        /// becomes 1.7. At PassoStamina 0.25, attacks save 60% of that, which is 0.15.
        /// </summary>
        public static ConfigEntry<float> SetPesadoRegen;
        public static ConfigEntry<float> SetAgilVelocidade;
        public static ConfigEntry<float> SetAgilStamina;
        public static ConfigEntry<float> SetMagoEitr;
        public static ConfigEntry<float> SetMagoDano;

        // O que a loja do Helheim vende: "prefab=tier:preco" (ouro de UMA unidade). Os itens de um
        // tier só aparecem depois que o chefe do tier anterior morreu.
        public static ConfigEntry<string> LojaCatalogo;
        // Quanto o mercador paga por unidade do loot do Helheim (ouro),
        // como o PrecosVenda do Fenvelor. Item que ele vende paga no maximo o teto do Fenvelor (80%).
        public static ConfigEntry<string> LojaPrecosVenda;
        // Valor de cada material nas missoes de entrega (recompensa = valor x quantidade x 1,5,
        // como no Fenvelor). So material listado entra nas missoes.
        public static ConfigEntry<string> MissaoValores;
        // Liga a checagem de versao do mod na conexao, servidor com Helheim recusa cliente sem o
        // mod ou com a versao diferente (a geracao do anel tem que ser igual nos dois lados).
        public static ConfigEntry<bool> VersionCheck;

        /// <summary>
        /// Section name kept in a constant; in this class only VersionCheck is bound under it.
        /// </summary>
        internal const string SecRede = "9 - Rede";

        // O catalogo Sepulcral do Helheim: "prefab=tier:preco", separado por virgula.
        internal const string SepulcralNoCatalogo = "Helheim_EspadaSepulcral=9:58000,Helheim_MachadoSepulcral=9:55000,Helheim_MacaSepulcral=9:58000,Helheim_LancaSepulcral=9:52000,Helheim_FacaSepulcral=9:49000,Helheim_AdagasSepulcrais=9:49000,Helheim_AtgeirSepulcral=9:62000,Helheim_MontanteSepulcral=9:72000,Helheim_MarretaSepulcral=9:72000,Helheim_ArcoSepulcral=9:62000,Helheim_BestaSepulcral=9:68000,Helheim_CajadoSepulcral=9:98000,Helheim_EscudoSepulcral=9:44000,Helheim_ElmoSepulcral=9:65000,Helheim_PeitoralSepulcral=9:72000,Helheim_GrevasSepulcrais=9:78000,Helheim_CapaSepulcral=9:39000,Helheim_CapuzSepulcral=9:55000,Helheim_GibaoSepulcral=9:65000,Helheim_CalcasSepulcrais=9:65000,Helheim_MantoSepulcral=9:45000,Helheim_CapeloSepulcral=9:52000,Helheim_TunicaSepulcral=9:62000,Helheim_PerneirasSepulcrais=9:62000,Helheim_MortalhaSepulcral=9:55000";

        // Expedicao: morte sem perda e montarias.
        public static ConfigEntry<bool> MorteSemPerda;
        /// <summary>
        /// Speeds build on one another: at the defaults of 10 m/s and 1.10 the tier 10 mount runs
        /// 11 m/s, tier 11 runs 12.1 and tier 12 runs about 13.3.
        /// </summary>
        public static ConfigEntry<bool> MontariaAtiva;
        public static ConfigEntry<float> MontariaVelocidade;
        public static ConfigEntry<float> MontariaPorTier;
        /// <summary>
        /// Distance in metres between mount and owner past which the mount is sent back beside the
        /// owner.
        /// </summary>
        public static ConfigEntry<float> MontariaDistancia;

        /// <summary>
        /// Must run once before any field is read, because every entry stays null until then; the
        /// plugin calls it first in Awake. The catalog default joins the Sepulcral constant (25
        /// entries, all tier 9, priced from 39000 to 98000), then the lantern and mead at tier 9,
        /// then the string from CatalogoDosTiers with no separator added. That string therefore has
        /// to start with a comma, or be empty, for the list to stay parseable. The file keeps an
        /// earlier saved catalog even when this default changes.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Ativo = cfg.Bind("1 - Geral", "Ativo", true,
                "Liga o Helheim. Desligado, o mundo fica como o do jogo base (o anel volta a ser abismo).");

            RaioInterno = cfg.Bind("2 - Anel", "RaioInterno", 10900f,
                "Onde o anel comeca (m do centro do mundo). Entre 10.500 (borda do jogo) e este raio fica o abismo.");
            RaioExterno = cfg.Bind("2 - Anel", "RaioExterno", 12200f,
                "Onde o anel termina (m). Maximo 12.250: alem disso o mapa e os dados de bioma do jogo nao alcancam.");
            Penhasco = cfg.Bind("2 - Anel", "Penhasco", 90f, "Largura (m) da queda do anel para o abismo, nas duas bordas.");
            // Tier 9's slice starts at 0°, so per the description the camp sits right at north.
            Setores = cfg.Bind("2 - Anel", "Setores", "9=0-100,10=100-200,11=200-300,12=300-360",
                "Tier de cada fatia do anel, em graus (0 = norte, sentido horario). O acampamento fica no inicio do tier 9.");
            VegetacaoPermitida = cfg.Bind("2 - Anel", "VegetacaoPermitida", "rock,Rock,stubbe,Stubbe,boulder,Boulder,MineRock",
                "Vegetacao do jogo base que pode nascer no anel: entra se o nome tiver um destes trechos. O resto do jogo base nao nasce la.");
            VegetacaoProibida = cfg.Bind("2 - Anel", "VegetacaoProibida", "copper,silver,Tin,Obsidian,Lava,Pickable,ice_,deepnorth,Pillar,cliff_",
                "Mesmo com nome permitido, fica de fora se tiver um destes trechos: minerio, gelo, lava e pedra coletavel nao nascem de graca no Helheim.");

            AmbienteBase = cfg.Bind("3 - Ambiente", "AmbienteBase", "Ashlands_ashrain,Ashlands_misty,Darklands_dark,Twilight_Clear,Clear",
                "Ambiente do jogo usado de base para o ceu do Helheim (o primeiro que existir). Particulas, sons e vento vem dele.");
            Brilho = cfg.Bind("3 - Ambiente", "Brilho", 1.0f,
                "Brilho do Helheim: 1 = o padrao (dia um pouco mais escuro que o do jogo base, noite escura mas visivel). 0,5 = metade, 1,5 = mais claro.");
            Nevoa = cfg.Bind("3 - Ambiente", "Nevoa", 0.004f, "Densidade da nevoa no Helheim. Baixa de proposito: o terror vem do escuro, nao da nevoa.");

            RaidMinutos = cfg.Bind("4 - Abertura", "RaidMinutos", 10f,
                "Duracao da raid de invasao que abre o portal (minutos de tempo corrido, contando so com alguem perto do templo).");

            CorrupcaoAtiva = cfg.Bind("5 - Corrupcao", "Ativa", true,
                "Liga a Corrupcao: a barra de 0 a 100 que sobe enquanto voce esta no Helheim.");
            CorrupcaoBase = cfg.Bind("5 - Corrupcao", "SobeBase", 0.2f,
                "Quanto sobe por segundo no Helheim, de dia, sem luz por perto (0,2 = de 0 a 100 em ~8 min).");
            CorrupcaoEscuro = cfg.Bind("5 - Corrupcao", "MultiplicadorNoEscuro", 3.0f,
                "Multiplicador da subida a noite sem tocha ou lanterna na mao.");
            CorrupcaoGolpe = cfg.Bind("5 - Corrupcao", "PorGolpe", 2.0f,
                "Quanto sobe a cada golpe recebido de criatura do Helheim.");
            CorrupcaoLuz = cfg.Bind("5 - Corrupcao", "DescePertoDoFogo", 1.0f,
                "Quanto desce por segundo perto de fogo (fogueira, braseiro, tocha de parede).");
            CorrupcaoAcampamento = cfg.Bind("5 - Corrupcao", "DesceNoAcampamento", 3.0f,
                "Quanto desce por segundo no acampamento da expedicao.");
            CorrupcaoFora = cfg.Bind("5 - Corrupcao", "DesceForaDoHelheim", 2.0f,
                "Quanto desce por segundo fora do Helheim.");
            // Tiers missing from this list use a multiplier of 1.
            CorrupcaoPorTier = cfg.Bind("5 - Corrupcao", "MultiplicadorPorTier", "9=1,10=1.25,11=1.5,12=2",
                "Multiplicador da subida em cada tier.");
            CorrupcaoDanoConsumido = cfg.Bind("5 - Corrupcao", "DanoConsumido", 0.02f,
                "Com a barra em 100 (Consumido): dano por segundo, em fracao da vida maxima.");

            // Entries are split by semicolons, not commas. Each holds health then raw damage per
            // hit: Helheim_Colosso=15000:370 means 15000 health and 370 damage, and Helheim_Lebre
            // deals 0.
            CriaturasStats = cfg.Bind("6 - Criaturas", "VidaEDano", "Helheim_Carnical=2400:250;Helheim_Arqueiro=1900:225;Helheim_Espectro=2900:250;Helheim_Guardiao=6000:300;Helheim_Colosso=15000:370;Helheim_Arauto=30000:335;Helheim_Lobo=1800:230;Helheim_Abutre=1200:190;Helheim_Lebre=250:0;Helheim_Tecelao=3100:280;Helheim_Carrapato=1300:180;Helheim_Soldado=7800:335;Helheim_Gjall=19500:400;Helheim_Mineiro=4050:315;Helheim_Besteiro=3200:280;Helheim_Fundidor=3200:300;Helheim_Morgen=25000:460;Helheim_Asksvin=2500:250;Helheim_Condenado=5300:350;Helheim_Contorcido=2400:260;Helheim_Lodo=3500:300;Helheim_Valquiria=33000:520;Helheim_Alma=4500:330",
                "Vida e dano por golpe (bruto) de cada criatura do Helheim: Prefab=vida:dano. Vale para as criaturas que nascerem depois da mudanca. Criatura fora desta lista usa o padrao do mod.");
            CriaturasNascem = cfg.Bind("6 - Criaturas", "NascemNoErmos", true,
                "As criaturas do Helheim nascem pelos tiers do anel (fora do acampamento).");

            EquipDano = cfg.Bind("7 - Equipamento", "MultiplicadorDano", 1.35f,
                "Dano da linha Sepulcral sobre a arma de ouro do Deep North que serviu de base.");
            EquipArmadura = cfg.Bind("7 - Equipamento", "MultiplicadorArmadura", 1.30f,
                "Armadura e bloqueio da linha Sepulcral sobre a peca pesada do Deep North que serviu de base.");
            // The factor compounds per tier above the Sepulcral: tier 10 is 1.12, tier 11 is
            // 1.2544 and tier 12 is about 1.405. With a damage multiplier of 1.35, a tier 12
            // weapon deals about 1.9 times its base piece.
            EquipPorTier = cfg.Bind("7 - Equipamento", "MultiplicadorPorTier", 1.12f,
                "Cada linha de equipamento acima da Sepulcral (tier 10, 11 e 12) tem dano e armadura este tanto maior que a anterior.");
            ChamaNegraDano = cfg.Bind("7 - Equipamento", "ChamaNegraDano", 0.05f,
                "Traço Chama Negra das armas Sepulcrais: fracao do dano do golpe que o alvo queima de novo (dano continuo).");
            ChamaNegraSegundos = cfg.Bind("7 - Equipamento", "ChamaNegraSegundos", 5f,
                "Traço Chama Negra: em quantos segundos o alvo queima esse dano. Golpes seguidos somam e renovam o tempo.");
            DrenoCorrupcao = cfg.Bind("7 - Equipamento", "DrenoCorrupcao", 0.5f,
                "Corrupcao somada a cada golpe de arma Sepulcral acertado no Helheim (o preco do poder).");
            InfestacaoDano = cfg.Bind("7 - Equipamento", "InfestacaoDano", 0.04f,
                "Traco Infestacao (armas da Ninhada): fracao do dano do golpe que as larvas causam como veneno.");
            InfestacaoSegundos = cfg.Bind("7 - Equipamento", "InfestacaoSegundos", 6f,
                "Traco Infestacao: em quantos segundos as larvas causam esse dano.");
            InfestacaoRaio = cfg.Bind("7 - Equipamento", "InfestacaoRaio", 6f,
                "Traco Infestacao: alvo que morre infestado solta as larvas nos inimigos a ate este raio (m).");
            InfestacaoAlvos = cfg.Bind("7 - Equipamento", "InfestacaoAlvos", 3,
                "Traco Infestacao: em quantos inimigos as larvas pulam quando o alvo morre.");
            SobrecargaGolpes = cfg.Bind("7 - Equipamento", "SobrecargaGolpes", 5,
                "Traco Sobrecarga (armas de Brasa Negra): golpes para carregar a arma; o golpe seguinte descarrega.");
            SobrecargaDano = cfg.Bind("7 - Equipamento", "SobrecargaDano", 0.6f,
                "Traco Sobrecarga: dano de fogo da descarga em volta do alvo, em fracao do golpe que descarregou.");
            SobrecargaRaio = cfg.Bind("7 - Equipamento", "SobrecargaRaio", 4f, "Traco Sobrecarga: raio da descarga (m).");
            SobrecargaCorrupcao = cfg.Bind("7 - Equipamento", "SobrecargaCorrupcao", 2f,
                "Traco Sobrecarga: Corrupcao a mais em quem descarrega.");
            PactoMaximo = cfg.Bind("7 - Equipamento", "PactoMaximo", 0.30f,
                "Traco Pacto (armas de Hel): dano a mais com a Corrupcao em 100 (proporcional abaixo disso).");
            SetCorrupcao = cfg.Bind("7 - Equipamento", "ConjuntoMenosCorrupcao", 0.15f,
                "Qualquer conjunto Sepulcral completo (4 pecas): fracao a menos de Corrupcao ganha.");
            SetPesadoRegen = cfg.Bind("7 - Equipamento", "BastiaoRegenVida", 0.15f,
                "Conjunto Bastiao (pesado): regeneracao de vida a mais (alem da resistencia a dano fisico).");
            SetAgilVelocidade = cfg.Bind("7 - Equipamento", "PassoVelocidade", 0.10f, "Conjunto Passo (agil): velocidade a mais.");
            SetAgilStamina = cfg.Bind("7 - Equipamento", "PassoStamina", 0.25f,
                "Conjunto Passo (agil): stamina a menos para correr e esquivar (60% disso para atacar).");
            SetMagoEitr = cfg.Bind("7 - Equipamento", "VeuRegenEitr", 0.30f, "Conjunto Veu (mago): regeneracao de eitr a mais.");
            SetMagoDano = cfg.Bind("7 - Equipamento", "VeuDanoMagia", 0.15f,
                "Conjunto Veu (mago): dano de magia elemental a mais.");

            // O catalogo do Helheim: a linha Sepulcral, a lanterna e o hidromel de purificacao e as
            // linhas dos tiers acima.
            LojaCatalogo = cfg.Bind("8 - Acampamento", "Catalogo", SepulcralNoCatalogo + ",Helheim_LanternaPurificacao=9:25000,Helheim_HidromelPurificacao=9:600" + Itens.Equipamento.CatalogoDosTiers(SepulcralNoCatalogo),
                "O que o Mercador da Expedicao vende, no formato do Fenvelor: prefab=tier:ouro (ouro de UMA unidade; comida e pocao vao em lote). Os itens de um tier so aparecem depois que o chefe do tier anterior morreu (o 9 vem com o portal). As pocoes, o mapa e os outros itens do Fenvelor continuam a venda, como em toda cidade.");
            // Gold paid per unit, split by commas as prefab=gold. Per the description, an item the
            // shop also sells pays at most 80% of its shop price, so a 1000 gold item would pay at
            // most 800.
            LojaPrecosVenda = cfg.Bind("8 - Acampamento", "PrecosVenda",
                "Helheim_OssoCorrompido=300,Helheim_EssenciaSombria=1200,Helheim_OlhoVazio=2500,Helheim_MinerioSepulcral=500,Helheim_FerroSepulcral=1200,Helheim_CoroaPartida=6000,Helheim_TrofeuRei=65000",
                "Quanto o mercador PAGA por unidade do loot do Helheim (prefab=ouro), como o PrecosVenda do Fenvelor. Item que ele tambem vende paga no maximo o teto do Fenvelor (80% do preco da loja).");
            // Worked reward from the formula in the description: delivering 10
            // Helheim_FerroSepulcral at 400 each pays 400 × 10 × 1.5 = 6000 gold.
            MissaoValores = cfg.Bind("8 - Acampamento", "ValoresDeMissao",
                "Helheim_OssoCorrompido=40,Helheim_EssenciaSombria=150,Helheim_MinerioSepulcral=260,Helheim_FerroSepulcral=400",
                "Valor de cada material nas missoes de entrega do Emissario (recompensa = valor x quantidade x 1,5, como no Fenvelor). So os materiais listados aqui entram nas missoes de entrega.");

            MorteSemPerda = cfg.Bind("10 - Expedicao", "MorteSemPerda", true,
                "Morrer do lado de Helheim nao deixa lapide nem tira habilidade ou XP: o jogador renasce no acampamento com tudo o que tinha.");
            MontariaAtiva = cfg.Bind("10 - Expedicao", "Montarias", true,
                "As Redeas (slot de utilidade) chamam a montaria do tier do lado de Helheim.");
            MontariaVelocidade = cfg.Bind("10 - Expedicao", "MontariaVelocidade", 10f,
                "Velocidade de corrida (m/s) do Mamute do Ermos (tier 9). O jogador correndo faz uns 7.");
            MontariaPorTier = cfg.Bind("10 - Expedicao", "MontariaPorTier", 1.10f,
                "Cada montaria acima da do Ermos corre este tanto mais que a anterior.");
            MontariaDistancia = cfg.Bind("10 - Expedicao", "MontariaDistancia", 60f,
                "Montaria mais longe que isto do dono (um portal) some e volta ao lado dele.");
            // Bound under SecRede, the only entry in that section here.
            VersionCheck = cfg.Bind(SecRede, "VersionCheck", true,
                "Servidor com o Helheim recusa cliente sem o mod ou com outra versao (a geracao do anel tem de ser igual nos dois lados).");
        }
    }
}
