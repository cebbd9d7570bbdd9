namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposComunicacaoTEF
    {
        Arquivo = 0,
        Auttar = 1,
        Checkout = 2,
        CliSiTef = 3,
        CliSiTefDLL = 4,
        DigitalTef = 5,
        DTEF = 6,
        ExterioIntegrado = 7,
        Geral = 8,
        GerenciadorSeicon = 9,
        Integrada = 10,
        OutroSistemaPagamentoIntegrado = 11,
        POS = 12,
        QRBeltaro = 13,
        RedeDiscado = 14,
        Seicon = 15,
        ServicoIntegradoPagamento = 16,
        SiTef = 17,
        TEFAuttar = 18,
        TEFClisitef = 19,
        TEFDedicado = 20,
        TEFDiscado = 21,
        TEFPoint = 22,
        Tref = 23,
        WiFi = 24
    }
}
