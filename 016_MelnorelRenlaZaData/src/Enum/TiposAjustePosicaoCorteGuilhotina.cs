namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposAjustePosicaoCorteGuilhotina
    {
        ComDoisEspacamentos = 0,
        ComUmEspacamento = 1,
        Deslocar1Cupom = 2,
        Deslocar3Cupons = 3,
        Deslocar4Cupons = 4,
        EmBaixo = 5,
        EmBaixoDuasLinhas = 6,
        EmCima = 7,
        EsquerdaMedio = 8,
        EsquerdaMuito = 9,
        EsquerdaPouco = 10,
        Inferior = 11,
        Linha1Inicio = 12,
        Linha3Inicio = 13,
        Linha4Inicio = 14,
        Maior = 15,
        SemEspacamento = 16,
        Superior = 17
    }
}
