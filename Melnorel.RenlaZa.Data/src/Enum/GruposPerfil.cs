/*
 * Profile parameter groups. Each value is an ID whose digits encode its place in the tree: a
 * child's value starts with its parent's digits followed by a suffix, so the area and detail can
 * be read off the number. The roots are Cobertura 1, Terminal 2, Combustiveis 4 and Bicos 5; 3 has
 * no member.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Hierarquia dentro dessa enumeração:
    /// Seção raiz, como Cobertura para o grupo Cobertura
    /// Área específica, como Cobertura_Venda para o grupo Cobertura
    /// Detalhe específico, como Cobertura_Venda_ParcelamentoEntrada para o grupo Cobertura
    /// </summary>
    public enum GruposPerfil
    {
        Cobertura = 1,
        Terminal = 2,
        Combustiveis = 4,
        Bicos = 5,
        #region Tratamento da hierarquia Cobertura multi nível

        /// <summary>
        /// Area suffixes 001 to 009 give 1001 to 1009; from the tenth area on, the suffix is 0010
        /// and up, giving 10010, so IDs on the same level differ in length.
        /// </summary>
        Cobertura_Venda = 1001,
        Cobertura_NotaPrazo = 1002,
        Cobertura_AutomacaoBombas_PFCBI = 1003,
        Cobertura_RFID = 1004,

        Cobertura_CartaoCreditoDebito_TefPos = 1005,
        Cobertura_CartaoCreditoDebito_TefPos_Seicon = 100501,

        Cobertura_Cheque = 1006,
        Cobertura_Gaveta = 1007,
        Cobertura_AberturaFechamentoCaixa = 1008,
        Cobertura_Afericao = 1009,
        Cobertura_SangriaSuprimento = 10010,
        Cobertura_DespesaReceita = 10011,
        Cobertura_ECF = 10012,
        Cobertura_AdiantamentoVale = 10013,
        Cobertura_Haver = 10014,
        Cobertura_Quitacao = 10015,
        Cobertura_Conexao_PFSOA = 10016,
        Cobertura_DocumentoFiscal_NFe = 10017,
        Cobertura_Cofre = 10018,
        Cobertura_EnvioEmails = 10019,

        /// <summary>
        /// Deeper levels append two digits: EnvioEmails 10019 becomes 1001901 for operations, and
        /// 100190101 for their sale e-mails.
        /// </summary>
        Cobertura_EnvioEmails_Operacoes = 1001901,
        Cobertura_EnvioEmails_Operacoes_Venda = 100190101,

        Cobertura_CartaFrete = 10020,
        Cobertura_MedicaoTanques = 10021,
        Cobertura_ChequeTroco = 10022,
        Cobertura_TrocaFormasPagamento = 10023,
        Cobertura_PreConta = 10024,
        Cobertura_LocalEstoque = 10025,
        Cobertura_PromocaoServicoRemoto = 10026,
        Cobertura_Balanca = 10027,
        Cobertura_ProgramasFidelidade = 10028,
        /// <summary>
        /// Loyalty programme children append 01 to 06 to 10028, and the QR code entry is placed
        /// under this group at 1002806.
        /// </summary>
        Cobertura_ProgramasFidelidadeMarka = 1002801,
        Cobertura_ProgramasFidelidadeTimeCard = 1002802,
        Cobertura_ProgramasFidelidadeDotz = 1002803,
        Cobertura_ProgramasFidelidadeUnico = 1002804,
        Cobertura_ProgramasFidelidadeKmv = 1002805,
        Cobertura_ProgramasQrCodeAbasteceAi = 1002806,
        Cobertura_DocumentoFiscal = 10029,
        /// <summary>
        /// NFSe takes suffix 02 under fiscal documents 10029; suffix 01 is used only on the
        /// Terminal side, by NFCe.
        /// </summary>
        Cobertura_DocumentoFiscal_NFSe = 1002902,
        Cobertura_Catraca = 10030,
        Cobertura_RecargaCelular = 10031,
        Cobertura_RecargaCelular_RV = 1003101,
        Cobertura_Crediario = 10032,
        Cobertura_ImpressoraNaoFiscal = 10033,
        Cobertura_PerdaOuConsumoProprio = 10034,
        Cobertura_ManutencaoBicos = 10035,
        #endregion

        #region Tratamento da hierarquia Terminal multi nível

        /// <summary>
        /// Terminal areas mirror Cobertura with a leading 2. Where both trees have an area the
        /// suffix matches, for example ChequeTroco 10022 and 20022, or ImpressoraNaoFiscal 10033
        /// and 20033.
        /// </summary>
        Terminal_Venda = 2001,
        Terminal_NotaPrazo = 2002,
        Terminal_AutomacaoBombas_PFCBI = 2003,
        Terminal_RFID = 2004,

        /// <summary>
        /// Grupo separado de Cobertura para permitir tipos diferentes de homologação com perfis diferentes
        /// </summary>
        Terminal_CartaoCreditoDebito_TefPos = 2005,
        /// <summary>
        /// TEF/POS providers append 01 to 03 to 2005.
        /// </summary>
        Terminal_CartaoCreditoDebito_TefPos_Seicon = 200501,
        Terminal_CartaoCreditoDebito_TefPos_DTEF = 200502,
        Terminal_CartaoCreditoDebito_TefPos_Auttar = 200503,

        Terminal_Cheque = 2006,
        Terminal_Gaveta = 2007,
        Terminal_AberturaFechamentoCaixa = 2008,
        Terminal_Afericao = 2009,
        Terminal_SangriaSuprimento = 20010,
        Terminal_DespesaReceita = 20011,
        Terminal_ECF = 20012,
        Terminal_OperacoesRealizadas = 20013,
        Terminal_ChequeTroco = 20022,
        Terminal_PreConta = 20024,
        Terminal_LocalEstoque = 20025,
        Terminal_PromocaoServicoRemoto = 20026,
        Terminal_Balanca = 20027,
        Terminal_ProgramasFidelidade = 20028,
        Terminal_ProgramasFidelidadeMarka = 2002801,
        Terminal_ProgramasFidelidadeTimeCard = 2002802,
        Terminal_ProgramasFidelidadeDotz = 2002803,

        Terminal_DocumentoFiscal = 20029,

        Terminal_DocumentoFiscal_NFCe = 2002901,
        /// <summary>
        /// The deepest IDs have nine digits. One more two-digit level, such as 20029010101, would
        /// exceed Int32.MaxValue, 2147483647, the limit of this enum's int base type.
        /// </summary>
        Terminal_DocumentoFiscal_NFCe_Daruma = 200290101,

        Terminal_DocumentoFiscal_CFeSAT = 2002902,
        Terminal_DocumentoFiscal_CFeSAT_ComunicacaoDireta = 200290201,
        Terminal_DocumentoFiscal_CFeSAT_FilaSAT = 200290202,

        /// <summary>
        /// From 20030 on, the suffixes also cover areas that exist only under Terminal, such as the
        /// production queue, MID, delivery and QR integrations, up to 20041.
        /// </summary>
        Terminal_Catraca = 20030,
        Terminal_RecargaCelular = 20031,
        Terminal_RecargaCelular_RV = 2003101,
        Terminal_FilaProducao = 20032,
        Terminal_ImpressoraNaoFiscal = 20033,
        Terminal_ImpressaoNaoFiscal_ComunicacaoDireta = 2003301,
        Terminal_ImpressaoNaoFiscal_FilaImpressao = 2003302,
        Terminal_PerdaOuConsumoProprio = 20034,
        Terminal_MID = 20035,
        Terminal_Delivery = 20036,
        Terminal_QR_Beltaro = 20037,
        Terminal_QR_AbasteceAi = 20038,
        Terminal_CancelaSanvitron = 20039,
        Terminal_ModoOperacao = 20040,
        Terminal_ColetoraCartao = 20041,
        #endregion
        ParametrosEnvioEmailGerencial = Cobertura_EnvioEmails_Operacoes,
        ParametrosEnvioEmails = Cobertura_EnvioEmails
    }
}
