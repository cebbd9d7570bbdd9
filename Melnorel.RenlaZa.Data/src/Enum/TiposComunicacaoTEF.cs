/*
 * How the till talks to a TEF manager (GerenciadorTEF.TipoComunicacaoTEF, replicated from the back
 * office). The manager start-up, the payment and the administrative menus of the several versions
 * name each kind differently (CliSiTef/SiTef/CliSiTefDLL/TEFClisitef, RedeDiscado/TEFDiscado/TEFPoint/
 * Geral, DTEF/Tref/DigitalTef and POS, the kind of the Veloe manager, Seicon/GerenciadorSeicon,
 * Auttar/TEFAuttar, the integrated payment systems, and Arquivo/Integrada, the fallback for an unknown
 * replicated code), so the names of one kind share its number. 3 is no communication (the till's list
 * of the managers in use leaves it out, TEF.recuperarGerenciadoresTEFUtilizados), so CliSiTef is 4.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposComunicacaoTEF
    {
        Arquivo = 0,
        Auttar = 1,
        Checkout = 2,
        CliSiTef = 4,
        CliSiTefDLL = CliSiTef,
        DigitalTef = DTEF,
        DTEF = 6,
        ExterioIntegrado = 7,
        Geral = RedeDiscado,
        GerenciadorSeicon = Seicon,
        Integrada = Arquivo,
        OutroSistemaPagamentoIntegrado = ExterioIntegrado,
        POS = DTEF,
        QRBeltaro = 13,
        RedeDiscado = 14,
        Seicon = 15,
        ServicoIntegradoPagamento = ExterioIntegrado,
        SiTef = CliSiTef,
        TEFAuttar = Auttar,
        TEFClisitef = CliSiTef,
        TEFDedicado = 20,
        TEFDiscado = RedeDiscado,
        TEFPoint = RedeDiscado,
        Tref = DTEF,
        WiFi = 24
    }
}
