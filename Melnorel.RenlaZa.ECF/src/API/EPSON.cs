/*
 * Declares the native entry points of InterfaceEpson.dll and turns the printer's current status
 * into an ECF.RetornoECF. The entry points cover serial port handling, fiscal and non-fiscal
 * receipts, fiscal reports, data queries, configuration, cheques, drawer, paper, authentication
 * and display. AnalisarRetornoECF takes the int a command returned but decides success from the
 * status it queries itself through EPSON_Obter_Estado_ImpressoraEX. It fails the result on a
 * nonzero or non-numeric command code, then passes the printer status string to
 * obterMensagemEstadoImpressora, which reads it character by character into messages and flags.
 * The class holds no fields.
 */
#pragma warning disable IDE1006 // Naming Styles

namespace Melnorel.RenlaZa.ECF.API
{
    /// <summary>
    /// Static holder for the P/Invoke signatures plus the status analysis; every native method
    /// returns an int, and the shown analysis code never checks that int for the status query it
    /// makes.
    /// </summary>
    internal class EPSON
    {
        /// <summary>
        /// DllImport here sets only the library name, so the defaults apply: strings go as ANSI and
        /// the platform's default calling convention is used. The DLL is resolved on the first call
        /// to any of these methods, so a missing InterfaceEpson.dll surfaces as a
        /// DllNotFoundException at that call, not when the class loads.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Serial_Abrir_Porta(int dwVelocidade, int wPorta);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Serial_Abrir_Fechar_Porta_CMD(int dwVelocidade, short wPorta);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Serial_Abrir_PortaAD(string pszVelocidade, string pszPorta);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Serial_Abrir_PortaEx();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Serial_Fechar_Porta();

        /// <summary>
        /// Queries the serial link state; the result is only the returned int.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Serial_Obter_Estado_Com();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Abrir_Cupom(string pszCNPJ, string pszRazaoSocial, string pszEndereco1, string pszEndereco2, int dwPosicao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Vender_Item(string pszCodigo, string pszDescricao, string pszQuantidade, int dwQuantCasasDecimais, string pszUnidade, string pszPrecoUnidade, int dwPrecoCasasDecimais, string pszAliquotas, int dwLinhas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Obter_SubTotal([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszSubTotal);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Pagamento(string pszNumeroPagamento, string pszValorPagamento, int dwCasasDecimais, string pszDescricao1, string pszDescricao2);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Desconto_Acrescimo_Item(string pszValor, int dwCasasDecimais, bool bDesconto, bool bPercentagem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Desconto_Acrescimo_Subtotal(string pszValor, int dwCasasDecimais, bool bDesconto, bool bPercentagem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Cancelar_Cupom();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Cancelar_Item(string pszNumeroItem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Cancelar_Ultimo_Item();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Cancelar_Desconto_Acrescimo_Item(bool bDesconto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Cancelar_Acrescimo_Desconto_Subtotal(bool bDesconto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Cancelar_Item_Parcial(string pszNumeroItem, string pszQuantidade, int dwQuantCasasDecimais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Imprimir_Mensagem(string pszLinhaTexto1, string pszLinhaTexto2, string pszLinhaTexto3, string pszLinhaTexto4, string pszLinhaTexto5, string pszLinhaTexto6, string pszLinhaTexto7, string pszLinhaTexto8);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Configurar_Codigo_Barras_Mensagem(int dwLinha, int dwTipo, int dwAltura, int dwLargura, int dwPosicao, int dwCaracter);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Fechar_CupomEx(string pszTotalCupom);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Fechar_Cupom(bool bCortarPapel, bool bAdicional);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Fiscal_Mensagem_Aplicacao(string pszLinha01, string pszLinha02);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Abrir_Comprovante(string pszCNPJ, string pszRazaoSocial, string pszEndereco1, string pszEndereco2, int dwPosicao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Vender_Item(string pszNumeroOperacao, string pszValorOperacao, int dwCasasDecimais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Obter_SubTotal([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszSubTotal);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Desconto_Acrescimo_Item(string pszValor, int dwCasasDecimais, bool bDesconto, bool bPercentagem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Desconto_Acrescimo_Subtotal(string pszValor, int dwCasasDecimais, bool bDesconto, bool bPercentagem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Pagamento(string pszNumeroPagamento, string pszValorPagamento, int dwCasasDecimais, string pszDescricao1, string pszDescricao2);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_Item(string pszItem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_Ultimo_Item();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_Desconto_Acrescimo_Item(bool bDesconto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_Desconto_Acrescimo_Subtotal(bool bDesconto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_Comprovante();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Fechar_Comprovante(bool bCortarPapel);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Abrir_CCD(string pszNumeroPagamento, string pszValor, int dwCasasDecimais, string pszParcelas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Abrir_Relatorio_Gerencial(string pszNumeroRelatorio);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Imprimir_Linha(string pszLinha);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Imprimir_LinhaEX(string pszLinha);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Imprimir_15Linhas(string pszLinha01, string pszLinha02, string pszLinha03, string pszLinha04, string pszLinha05, string pszLinha06, string pszLinha07, string pszLinha08, string pszLinha09, string pszLinha10, string pszLinha11, string pszLinha12, string pszLinha13, string pszLinha14, string pszLinha15);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Fechar_CCD(bool bCortarPapel);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Fechar_Relatorio_Gerencial(bool bCortarPapel);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_CCD(string pszNumeroPagamento, string pszValor, int dwCasasDecimais, string pszParcelas, string pszNumeroCupom);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Cancelar_Pagamento(string pszFormaPagamento, string pszNovaFormaPagamento, string ByValpszValor, int dwCasasDecimais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Nova_Parcela_CCD();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Nova_Via_CCD();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Reimprimir_CCD();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Sangria(string pszValor, int dwCasasDecimais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Fundo_Troco(string pszValor, int dwCasasDecimais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_NaoFiscal_Imprimir_Codigo_Barras(int dwTipo, int dwAltura, int dwLargura, int dwPosicao, int dwCaracter, string pszCodigo);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_LeituraX();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_RZ(string pszData, string pszHora, int dwHorarioVerao, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszCRZ);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_RZEx(int dwHorarioVerao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_Leitura_MF(string pszInicio, string pszFim, int dwTipoImpressao, string pszArquivo, string pszBuffer, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pdwTamanhoBuffer, ref int dwTamBuffer);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_Salvar_LeituraX(string pszArquivo);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_Abrir_Dia();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_RelatorioFiscal_Abrir_Jornada();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Dados_Usuario([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDadosUsuario);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Tabela_Aliquotas([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTabelaAliquotas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Tabela_Aliquotas_Cupom([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTabelaAliquotas, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTotalICMS, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTotalISS);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_JornadaEX(string pszOption, string pszZnumber, string pszData);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Tabela_Pagamentos([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTabelaPagamentos);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Tabela_NaoFiscais([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTabelaNaoFiscais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Tabela_Relatorios_Gerenciais([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszTabelaRelatoriosGerenciais);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Cancelado(string pszTotalCancelado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Aliquotas(string pszAliquotasTotal);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Bruto(string pszVendaBruta);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Descontos(string pszTotalDescontos);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Acrescimos(string pszTotalAcrescimos);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Troco(string pszTotalTroco);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Dados_Impressora([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDadosImpressora);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Cliche_Usuario(string pszDadosUsuario);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Data_Hora_Jornada([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDataHora);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Numero_ECF_Loja([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Hora_Relogio([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Simbolo_Moeda(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Casas_Decimais(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Contadores([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_Impressora(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_ImpressoraEX([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string estadoImpressora,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string estadoFiscal,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string retornoComando,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string mensagemErro);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_GT([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Linhas_Impressas(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Linhas_Impressas_RG(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Linhas_Impressas_CCD(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Linhas_Impressas_Vendas(string pszLinhasImpressas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Linhas_Impressas_Pagamentos(string pszLinhasImpressas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Itens_Vendidos(string pszItens);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_Memoria_Fiscal(string pszEstado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_MFD(string pszEstado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Total_Leituras_X_Impressas(string pszLeituras);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Dados_Jornada([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Codigo_Nacional_ECF([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszCodigo,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszNomeArquivo);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Caracteres_Linha(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Operador(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Numero_Usuario([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszNumeroUsuario);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Numero_Ultimo_Item(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Informacao_Item(string pszNumeroItem, string pszDadosItem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_Cupom([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszEstado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Informacao_Ultimo_Documento([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszInfo);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_Corte_Papel(ref bool bHabilitado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Estado_Horario_Verao(ref short bEstado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Versao_DLL([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszVersao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Versao_SWBasicoEX([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszVersao,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszData,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszHora);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Mensagem_Erro(string pszCodigoErro, string pszMensagemErro);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Venda_Bruta(string pszBrutAmount, string pszLastBrutAmount);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Dados_MF_MFD(string pszInicio, string pszFinal, int dwTipoEntrada, int dwEspelhos, int dwAtoCotepe, int dwSintegra, string pszArquivoSaida);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Dados_Ultima_RZ([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)]
        ref string pszLastRZData);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Dados_Arquivos_MF_MFD(string pszInicio, string pszFinal, int dwTipoEntrada, int dwEspelhos, int dwAtoCotepe, int dwSintegra, string pszArquivoSaida, string pszArquivoMF, string pszArquivoMFD);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Separar_AtoCOTEPE(string pszFileName);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Salvar_Binario_MF(string pszArquivo);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Arquivo_Binario_MF(string pszFileName);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Arquivo_Binario_MFD(string pszFileName);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_Arquivos_Binarios(string pszInicio, string pszFinal, int dwTipoEntrada, string pszArquivoMF, string pszArquivoMFD);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Obter_AtoCOTEPE_SeparadoEX(string pszArquivo, int dwOpc);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Aliquota(string pszTaxa, bool bTipoISS);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Relatorio_Gerencial(string pszReportDescription);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Forma_Pagamento(bool bVinculado, string pszNumeroMeio, string pszDescricao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Forma_PagamentoEX(bool bVinculado, string pszDescricao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Totalizador_NaoFiscal(string pszDescricao, ref int pdwNumeroTotalizador);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Corte_Papel(bool bHabilitado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Mensagem_Aplicacao_Auto(string pszLinha01, string pszLinha02);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Horario_Verao();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Espaco_Entre_Documentos(string pszLinhas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_ReducaoZ_Automatica(bool bHabilitado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Espaco_Entre_Linhas(string pszEspacos);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Logotipo(string pszDados, int dwTamDados, string pszLinha);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Habilita_Logotipo(bool bHabilita);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Operador(string pszDados);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_OperadorEX(string pszDados, int dwReport);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Serial_Impressora(string pszVelocidade);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Dados_Sintegra(string pszRazaoSocial, string pszLogradouro, string pszNumero, string pszComplemento, string pszBairro, string pszMunicipio, string pszCEP, string pszUF, string pszFax, string pszFone, string pszNomeContato);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Download_Segmentado_MFD(bool bHabilitado);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Configurar_Moeda(string pszSingular, string pszPlural);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Configurar_Parametros1(string pszNumeroRegistro, string pszValorX, string pszValorY, string pszDescricao1X, string pszDescricao1Y, string pszDescricao2X, string pszDescricao2Y);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Configurar_Parametros2(string pszNumeroRegistro, string pszParaX, string pszParaY, string pszCidadeX, string pszCidadeY, string pszOffsetDia, string pszOffsetMes, string pszOffsetAno, string pszAdicionalX, string pszAdicionalY);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Imprimir(string pszNumeroRegistro, string pszValor, int dwCasasDecimais, string pszPara, string pszCidade, string pszDados, string pszTexto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_ImprimirEX(string pszNumeroRegistro, string pszValor, int dwCasasDecimais, string pszPara, string pszCidade, string pszDados, string pszTexto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Preparar_Endosso();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Endosso_Estacao_Cheque(string pszToX, string pszToY, int dwHorizontal);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Imprimir_Endosso(string pszLinhaTexto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Ejetar_Endosso();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Cancelar_Impressao();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Endosso_Estacao_ChequeEX(string pszToX, string pszToY, int dwHorizontal, string pszTexto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Cheque_Ler_MICR(string pszMICR);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Impressora_Abrir_Gaveta();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Impressora_Avancar_Papel(int dwLines);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Impressora_Cortar_Papel();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Autenticar_Imprimir(string pszMensagem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Autenticar_Reimprimir();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Sys_Informar_Handle_Janela(System.IntPtr pszArquivo);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Sys_Atualizar_Janela();

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Sys_Aguardar_Arquivo(string pszArquivo, int dwTimeout, bool bBloqueiaEntradas, bool ByValbSincrono);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Sys_Bloquear_Entradas(bool bBloqueiaEntradas);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Sys_Log(string pszPath, int dwAction);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Display_Enviar_Texto(string pszTexto);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Display_Set_Cursor(int dwAcao, int dwColuna, int dwLinha);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Display_Apagar_Texto(int dwLinha);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Display_Configurar(int dwBrilho, int dwLampejo, int dwRolagem);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Display_Inicializar(int dwAcao);

        [System.Runtime.InteropServices.DllImport("InterfaceEpson.dll")]
        public static extern int EPSON_Config_Dados_PAFECF(string pszDeveloperCNPJ, string pszIE, string pszIM, string pszName, string pszNomePAF, string pszVersaoPAF, string pszPAFMD5, string pszVersaoER);

        /// <summary>
        /// Builds the result from the printer's own status query, not from respostaECF, which only
        /// ends up in RetornoDetalhadoECF. Order: query and clean the four buffers, check the
        /// command code, then check the printer status, then derive TipoMensagem and the detailed
        /// text.
        /// </summary>
        public static ECF.RetornoECF AnalisarRetornoECF(int respostaECF)
        {
            // Starts as a success; the steps below can only turn SucessoComando to false, never
            // back, and TipoMensagem is always recomputed at the end.
            var retornoECF = new ECF.RetornoECF
            {
                TipoMensagem = Data.Enum.TiposMensagemRetornoECF.Erro,
                SucessoComando = true
            };

            // Retorna o Estado da Impressora (Online)
            string szEstadoImpressora = new string(' ', 17);
            // Each buffer is space-filled to a fixed length because the VBByRefStr marshaling
            // hands the native side the string's existing storage to write into; a shorter string
            // would give it less room.
            string szEstadoFiscal = new string(' ', 17);
            string szRetornoComando = new string(' ', 5);
            string szMsgErro = new string(' ', 101);
            // The int this returns is discarded; only the four buffers are used.
            EPSON_Obter_Estado_ImpressoraEX(ref szEstadoImpressora, ref szEstadoFiscal, ref szRetornoComando, ref szMsgErro);

            // The native side leaves NUL terminators and padding in the fixed buffers; turning
            // NULs into spaces before Trim lets Trim remove both, e.g. a 5-char buffer holding
            // four digits and a NUL becomes just the four digits.
            szEstadoImpressora = szEstadoImpressora.Replace('\0', ' ').Trim();
            szEstadoFiscal = szEstadoFiscal.Replace('\0', ' ').Trim();
            szRetornoComando = szRetornoComando.Replace('\0', ' ').Trim();
            szMsgErro = szMsgErro.Replace('\0', ' ').Trim();

            // Logs all four cleaned values before any decision, so the raw printer answer is kept
            // even when messages are replaced later.
            Util.GerarLog(TiposLog.Interno, "szEstadoImpressora=" + szEstadoImpressora + ", szEstadoFiscal=" + szEstadoFiscal + ", szRetornoComando=" + szRetornoComando + ", szMsgErro=" + szMsgErro);

            #region Tratamento de Erros de Comando
            // An empty return code skips this check entirely and leaves the command counted as
            // successful.
            if (!Util.IsNullOrTrimEmpty(szRetornoComando))
            {
                // A code counts as failed when Util.ObterApenasNumeros gives back something other
                // than the code itself, or when the code converts to a nonzero number; only a code
                // that passes the first test and converts to 0 counts as success.
                if (Util.ObterApenasNumeros(szRetornoComando) != szRetornoComando || Util.ToInt32(szRetornoComando) != 0)
                {
                    // ToLower lets both "080D" and "080d" match; for this code the printer's text
                    // is logged and then replaced by the fixed Redução Z message.
                    if (szRetornoComando.ToLower() == "080d")
                    {
                        Util.GerarLog(TiposLog.Interno, "Adaptando mensagem de retorno do ECF. Msg Original: " + szMsgErro);
                        szMsgErro = "Necessário emitir a Redução Z";
                    }
                    // The printer's error text becomes the user message, and the raw code is
                    // stored separately in CodigosRetornoECF.
                    retornoECF.Mensagem = szMsgErro;
                    retornoECF.SucessoComando = false;
                    if (szRetornoComando != null)
                    {
                        retornoECF.CodigosRetornoECF = szRetornoComando.Trim();
                    }
                }
            }
            #endregion

            // From here the printer status string drives the second check.
            string szEstado = szEstadoImpressora;

            // Marks that the status check ran; it later turns a successful result into Alerta
            // instead of Informacao.
            bool possuiErroDeImpressao = false;

            // Se o estado da impressora indicar alguma ocorrência,
            // ou se a impressora não devolveu nenhum estado nem retorno,
            // então é feita uma validação no estado da impressora.
            if ((!Util.IsNullOrEmpty(szEstado) && Util.ToInt64(szEstado) != 0)
                || (Util.IsNullOrTrimEmpty(szEstadoImpressora) && Util.IsNullOrTrimEmpty(szEstadoFiscal) && Util.IsNullOrTrimEmpty(szRetornoComando) && (Util.IsNullOrTrimEmpty(szMsgErro) || szMsgErro.Contains("Erro nao existente"))))
            {
                // When the branch was entered because every buffer was empty, szEstado is empty
                // and obterMensagemEstadoImpressora returns the no-communication message with
                // semComunicacao and erroExecucaoComando set.
                possuiErroDeImpressao = true;
                // This overwrites the message from the return-code branch only when a blocking flag
                // is set or the command succeeded, while CodigosRetornoECF keeps the code.
                string mensagemEstado = obterMensagemEstadoImpressora(szEstado, out bool semPapel, out bool semComunicacao, out bool erroExecucaoComando);
                if (erroExecucaoComando || retornoECF.SucessoComando)
                {
                    retornoECF.Mensagem = mensagemEstado;
                }
                // Paper and communication flags are copied on every pass through this branch,
                // whatever the command code said.
                retornoECF.SemPapel = semPapel;
                retornoECF.SemComunicacao = semComunicacao;
                if (erroExecucaoComando)
                {
                    retornoECF.SucessoComando = false;
                    // Keeps the detailed text in step with Mensagem, so RetornoDetalhadoECF shows
                    // the status message rather than the printer's original error text.
                    szMsgErro = retornoECF.Mensagem;
                }
            }

            // Erro when the command failed; Alerta when it succeeded but the status check ran, for
            // example with only the low-paper position set; Informacao otherwise.
            retornoECF.TipoMensagem = retornoECF.SucessoComando
                ? possuiErroDeImpressao ? Data.Enum.TiposMensagemRetornoECF.Alerta : Data.Enum.TiposMensagemRetornoECF.Informacao
                : Data.Enum.TiposMensagemRetornoECF.Erro;
            
            Util.GerarLog(TiposLog.Interno, "retornoECF.TipoMensagem = " + retornoECF.TipoMensagem);

            // Only the detailed text is shortened this way; retornoECF.Mensagem keeps whatever it
            // was given.
            szMsgErro = szMsgErro.Replace("Resultado sem erro", "OK");

            // E.g. respostaECF 0, code "0000" and message "Resultado sem erro" give "Resp: 0, Ret:
            // 0000, Mensagem: OK".
            retornoECF.RetornoDetalhadoECF = $"Resp: {respostaECF}, Ret: {szRetornoComando}, Mensagem: {szMsgErro}";
            return retornoECF;
        }

        /// <summary>
        /// Reads the status string by position, starting at 1; each position holding '1' adds one
        /// line and may set flags. Positions 4 and 16 only add text, position 1 also sets
        /// semComunicacao and position 15 also sets semPapel. Every other position from 1 to 16
        /// sets erroExecucaoComando.
        /// </summary>
        private static string obterMensagemEstadoImpressora(string estadoImpressora, out bool semPapel, out bool semComunicacao, out bool erroExecucaoComando)
        {
            // One-based position counter, advanced before the test so the first character is
            // position 1.
            int i = 0;
            var sb = new System.Text.StringBuilder();
            semPapel = false;
            semComunicacao = false;
            erroExecucaoComando = false;

            // An empty or blank status means the printer sent nothing, so it is reported as lost
            // communication and returned at once without the position scan.
            if (Util.IsNullOrTrimEmpty(estadoImpressora))
            {
                sb.AppendLine("Sem comunicação com a impressora");
                semComunicacao = true;
                erroExecucaoComando = true;
                return sb.ToString();
            }

            foreach (char c in estadoImpressora)
            {
                i++;

                // Any character other than '1', including '0', leaves its position silent.
                if ((c != '1'))
                {
                    continue;
                }

                // Positions past 16 fall through the switch with no case, so longer strings add
                // nothing beyond the sixteenth character.
                switch (i)
                {
                    // Offline is the only position that sets semComunicacao, besides the
                    // empty-status case above.
                    case 1:
                    {
                        sb.AppendLine("Impressora Offline");
                        semComunicacao = true;
                        erroExecucaoComando = true;
                        break;
                    }

                    case 2:
                    {
                        sb.AppendLine("Erro de impressão");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 3:
                    {
                        sb.AppendLine("Tampa superior aberta");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 4:
                    {
                        // Only '1' reaches the switch, so this always reads "Estado da gaveta: 1";
                        // it sets no flag, so this position alone yields Alerta rather than
                        // failure.
                        sb.AppendLine("Estado da gaveta: " + c);
                        break;
                    }

                    case 5:
                    {
                        sb.AppendLine("Reservado");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 6:
                    {
                        // Positions 6 and 7 append the same text and both mark the command as
                        // failed.
                        sb.AppendLine("00 = Estação recibo - 01 = Estação cheque - 10 = Estação Autenticação (TMH6000 e TMU675) - 11 = Leitura do MICR");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 7:
                    {
                        sb.AppendLine("00 = Estação recibo - 01 = Estação cheque - 10 = Estação Autenticação (TMH6000 e TMU675) - 11 = Leitura do MICR");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 8:
                    {
                        sb.AppendLine("Aguardando retirada do papel");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 9:
                    {
                        sb.AppendLine("Aguardando inserção do papel");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 10:
                    {
                        sb.AppendLine("Estado do sensor inferior da estação de cheque");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 11:
                    {
                        sb.AppendLine("Estado do sensor superior da estação do cheque");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 12:
                    {
                        sb.AppendLine("Estado do sensor de autenticação (TMH6000 e TMU675)");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 13:
                    {
                        sb.AppendLine("Reservado");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 14:
                    {
                        sb.AppendLine("Reservado");
                        erroExecucaoComando = true;
                        break;
                    }

                    case 15:
                    {
                        // The only position that sets semPapel; position 16 below only adds a note
                        // and leaves the command successful.
                        sb.AppendLine("A impressora está sem papel");
                        semPapel = true;
                        erroExecucaoComando = true;
                        break;
                    }

                    case 16:
                    {
                        sb.AppendLine("A impressora está com pouco papel");
                        break;
                    }
                }
            }

            // E.g. "1000000000000001" gives "Impressora Offline" and "A impressora está com pouco
            // papel" on two lines, with semComunicacao and erroExecucaoComando true and semPapel
            // false.
            string result = sb.ToString();

            // Drops the line break added by the last AppendLine so the message ends with text;
            // when no position is '1', the result is an empty string.
            if (result.EndsWith("\r\n"))
            {
                result = result.Substring(0, result.Length - 2);
            }

            return result;
        }
    }
}

#pragma warning restore IDE1006 // Naming Styles
