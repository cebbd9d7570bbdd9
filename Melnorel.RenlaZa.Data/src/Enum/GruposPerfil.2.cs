/*
 * Defines the profile groups, which are numbered codes for the two main groups Cobertura and
 * Terminal and their subgroups. The top-level groups are Cobertura 1, Terminal 2, Combustiveis 4
 * and Bicos 5, and 3 has no member. Only Cobertura and Terminal have subgroups. A second-level
 * value is the parent digit, then "00", then an index, so 1001 is 1, 00, 1 and 10019 is 1, 00, 19.
 * Deeper levels add two more digits to the parent, so 100190101 is 1001901 plus 01, and 1001901 is
 * 10019 plus 01.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// The numbers decide the nesting, not the names. Cobertura_ProgramasFidelidadeMarka (1002801)
    /// sits under 10028 even though its name has no underscore. Cobertura_DocumentoFiscal_NFe
    /// (10017) is a sibling of Cobertura_DocumentoFiscal (10029), not its child. For third and
    /// deeper levels, integer division by 100 gives the parent. Second-level values have different
    /// lengths (1001 and 10010), so a single division cannot recover their parent. Cobertura and
    /// Terminal often share a suffix for the same feature (10027 and 20027 are both Balanca), but
    /// not always. 10013 is AdiantamentoVale while 20013 is OperacoesRealizadas, and 1002902 is
    /// NFSe while 2002902 is CFeSAT. Changing the leading digit therefore does not map one group
    /// onto the other.
    /// </summary>
    public enum GruposPerfil
    {
        /*1*/
        Cobertura = 1,

        /*2*/
        Terminal = 2,

        // 4
        Combustiveis = 4,

        // 5
        Bicos = 5,

        /*1001*/
        Cobertura_Venda = 1001,

        /*1002*/
        Cobertura_NotaPrazo = 1002,

        /*1003*/
        Cobertura_AutomacaoBombas_PFCBI = 1003,

        /*1004*/
        Cobertura_RFID = 1004,

        /*1005*/
        Cobertura_CartaoCreditoDebito_TefPos = 1005,

        /*100501*/
        Cobertura_CartaoCreditoDebito_TefPos_Seicon = 100501,

        /*1006*/
        Cobertura_Cheque = 1006,

        /*1007*/
        Cobertura_Gaveta = 1007,

        /*1008*/
        Cobertura_AberturaFechamentoCaixa = 1008,

        /*1009*/
        Cobertura_Afericao = 1009,

        /*10010*/
        Cobertura_SangriaSuprimento = 10010,

        /*10011*/
        Cobertura_DespesaReceita = 10011,

        /*10012*/
        Cobertura_ECF = 10012,

        /*10013*/
        Cobertura_AdiantamentoVale = 10013,

        /*10014*/
        Cobertura_Haver = 10014,

        /*10015*/
        Cobertura_Quitacao = 10015,

        /*10016*/
        Cobertura_Conexao_PFSOA = 10016,

        /*10017*/
        Cobertura_DocumentoFiscal_NFe = 10017,

        /*10018*/
        Cobertura_Cofre = 10018,

        /*10019*/
        Cobertura_EnvioEmails = 10019,

        /*1001901*/
        Cobertura_EnvioEmails_Operacoes = 1001901,

        /*100190101*/
        Cobertura_EnvioEmails_Operacoes_Venda = 100190101,

        /*10020*/
        Cobertura_CartaFrete = 10020,

        /*10021*/
        Cobertura_MedicaoTanques = 10021,

        /*10022*/
        Cobertura_ChequeTroco = 10022,

        /*10023*/
        Cobertura_TrocaFormasPagamento = 10023,

        /*10024*/
        Cobertura_PreConta = 10024,

        /*10025*/
        Cobertura_LocalEstoque = 10025,

        /*10026*/
        Cobertura_PromocaoServicoRemoto = 10026,

        /*10027*/
        Cobertura_Balanca = 10027,

        /*10028*/
        Cobertura_ProgramasFidelidade = 10028,

        /*1002801*/
        Cobertura_ProgramasFidelidadeMarka = 1002801,

        /*1002802*/
        Cobertura_ProgramasFidelidadeTimeCard = 1002802,

        /*1002803*/
        Cobertura_ProgramasFidelidadeDotz = 1002803,

        /*10029*/
        Cobertura_DocumentoFiscal = 10029,

        /*1002902*/
        Cobertura_DocumentoFiscal_NFSe = 1002902,

        /*10030*/
        Cobertura_Catraca = 10030,

        /*10031*/
        Cobertura_RecargaCelular = 10031,

        /*1003101*/
        Cobertura_RecargaCelular_RV = 1003101,

        /*10032*/
        Cobertura_Crediario = 10032,

        /*10033*/
        Cobertura_ImpressoraNaoFiscal = 10033,

        /*10034*/
        Cobertura_PerdaOuConsumoProprio = 10034,

        /*2001*/
        Terminal_Venda = 2001,

        /*2002*/
        Terminal_NotaPrazo = 2002,

        /*2003*/
        Terminal_AutomacaoBombas_PFCBI = 2003,

        /*2004*/
        Terminal_RFID = 2004,

        /*2005*/
        Terminal_CartaoCreditoDebito_TefPos = 2005,

        /*200501*/
        Terminal_CartaoCreditoDebito_TefPos_Seicon = 200501,

        /*200502*/
        Terminal_CartaoCreditoDebito_TefPos_DTEF = 200502,

        /*2006*/
        Terminal_Cheque = 2006,

        /*2007*/
        Terminal_Gaveta = 2007,

        /*2008*/
        Terminal_AberturaFechamentoCaixa = 2008,

        /*2009*/
        Terminal_Afericao = 2009,

        /*20010*/
        Terminal_SangriaSuprimento = 20010,

        /*20011*/
        Terminal_DespesaReceita = 20011,

        /*20012*/
        Terminal_ECF = 20012,

        /*20013*/
        Terminal_OperacoesRealizadas = 20013,

        /*20022*/
        Terminal_ChequeTroco = 20022,

        /*20024*/
        Terminal_PreConta = 20024,

        /*20025*/
        Terminal_LocalEstoque = 20025,

        /*20026*/
        Terminal_PromocaoServicoRemoto = 20026,

        /*20027*/
        Terminal_Balanca = 20027,

        /*20028*/
        Terminal_ProgramasFidelidade = 20028,

        /*2002801*/
        Terminal_ProgramasFidelidadeMarka = 2002801,

        /*2002802*/
        Terminal_ProgramasFidelidadeTimeCard = 2002802,

        /*2002803*/
        Terminal_ProgramasFidelidadeDotz = 2002803,

        /*20029*/
        Terminal_DocumentoFiscal = 20029,

        /*2002901*/
        Terminal_DocumentoFiscal_NFCe = 2002901,

        /*2002902*/
        Terminal_DocumentoFiscal_CFeSAT = 2002902,

        /*200290201*/
        Terminal_DocumentoFiscal_CFeSAT_ComunicacaoDireta = 200290201,

        /*200290202*/
        Terminal_DocumentoFiscal_CFeSAT_FilaSAT = 200290202,

        /*20030*/
        Terminal_Catraca = 20030,

        /*20031*/
        Terminal_RecargaCelular = 20031,

        /*2003101*/
        Terminal_RecargaCelular_RV = 2003101,

        /*20032*/
        Terminal_FilaProducao = 20032,

        /*20033*/
        Terminal_ImpressoraNaoFiscal = 20033,

        /*2003301*/
        Terminal_ImpressaoNaoFiscal_ComunicacaoDireta = 2003301,

        /*2003302*/
        Terminal_ImpressaoNaoFiscal_FilaImpressao = 2003302,

        /*20034*/
        Terminal_PerdaOuConsumoProprio = 20034
    }
}
