/*
 * Decides whether an NFC-e sale may go ahead without more buyer data, and prompts the operator for
 * the buyer's CPF/CNPJ and, where needed, a name before the receipt is issued. The decision first
 * reads a value limit and an identification level. A sale at or above the limit that needs a full
 * address can only pass with a complete customer record. Otherwise the contingency and value rules
 * decide which prompts to show, and any captured data is written back to the sale through PDV. The
 * partial class also holds fiscal-file names and folders, a wrapper that gives one read-only view
 * over two kinds of fuel-dispensing record, and static state shared by the whole process.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Windows;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        private static readonly string chavePublicaPAF_Beltaro = "C379033C0EC3C06C56F5CAF81E7476F2F3190B6E8733C4C8AB956AB9C4EDE635C4DE2482B4921AEC843D5A3A44D2A8B90ED1C3728890832736C6352F798175EF3997B0E51866142A5784A3EE0CD3B243A73CCB025F8365401F7F1D0014C8333BF6DAE100CCB40FD1A3963E2AD0A6A18B90AD2A8FA8543252A3105900E249A9CF";
        private static readonly string chavePrivadaPAF_Beltaro = "PRIVATE_KEY_PLACEHOLDER";
        private static readonly string chavePrivadaPAF_Beltaro_XML = "RSA_PRIVATE_KEY_XML_PLACEHOLDER";

        private static readonly string chavePublicaPAF_DLLBematech = @"D515D8A691D19DA2C784E6B887E3E7E0F905C408B20847FEDEA1B71EE222C41BE93D77AA6E7F15954EFA0EFDC076CF0B8831AA93BB7CC0A89E0531076D6C2AB171B9A6778599333E4773FE7880AA1FB3921200AB915188493501D21B6335B2D3ABD94A64E659A81376F7BC0259E2DE827AE03596C3E16855A44848CC6CEA1CFF";
        private static readonly string chavePrivadaPAF_DLLBematech = @"PRIVATE_KEY_PLACEHOLDER";

        /// <summary>
        /// Name of the control file and of its backup copy; both names are public so other code can
        /// find the files.
        /// </summary>
        public static readonly string NomeArquivoCriptografadoPAF = "ControlePAF.bin";
        public static readonly string NomeArquivoCriptografadoPAFBackup = "ControlePAF.bkp";

        public static readonly string NomeArquivoCriptografadoConfiguracaoFabricanteECFPAF = "ConfigECF.bin";

        public static readonly string NomeArquivoListaArquivosAutenticadosPAF = "ListaArquivosAutenticados.txt";

        /// <summary>
        /// Process-wide flag that starts false; nothing here sets it, so its value depends on
        /// whichever code updates it.
        /// </summary>
        public static bool ValidouCNPJECF = false;

        public static readonly double FatorSegurancaLitros = 2000;

        #region << ARQUIVOS PAF >>

        /// <summary>
        /// Each kind of file uses a Pendentes and a Transmitidos folder under
        /// Util.PastaArquivosFiscais, so an item's status shows in the folder it sits in.
        /// </summary>
        private static string pastaArquivosPAFReducaoZPendentes = Path.Combine(Util.PastaArquivosFiscais, @"Arquivos com Informações da Redução Z do PAF-ECF\Pendentes");
        private static string pastaArquivosPAFReducaoZTransmitidos = Path.Combine(Util.PastaArquivosFiscais, @"Arquivos com Informações da Redução Z do PAF-ECF\Transmitidos");
        private static string pastaArquivosPAFEstoqueMensalPendentes = Path.Combine(Util.PastaArquivosFiscais, @"Arquivos com Informações do Estoque Mensal do Estabelecimento\Pendentes");
        private static string pastaArquivosPAFEstoqueMensalTransmitidos = Path.Combine(Util.PastaArquivosFiscais, @"Arquivos com Informações do Estoque Mensal do Estabelecimento\Transmitidos");

        /// <summary>
        /// Both receipt folders resolve to the same "Recibos - Bloco X" path, so receipts of both
        /// kinds end up side by side.
        /// </summary>
        private static string pastaRecibosPAFReducaoZ = Path.Combine(Util.PastaArquivosFiscais, "Recibos - Bloco X");
        private static string pastaRecibosPAFEstoqueMensal = Path.Combine(Util.PastaArquivosFiscais, "Recibos - Bloco X");

        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp, so any time
        /// comparison treats the first check as long overdue.
        /// </summary>
        private static DateTime dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF = DateTime.MinValue;

        #endregion

        #region << CONTINGENCIA NFC-e >>

        /// <summary>
        /// Public and mutable, so any caller can change this limit at run time for every later
        /// sale.
        /// </summary>
        public static short NumeroMaximoAbastecimentosMesmaNFCeLimitadoPorTagObsCont = 2;
        #endregion

        #region << Consumidor NFCe >>

        /// <summary>
        /// Returns true when the sale may continue and false when required identification was
        /// refused or cannot be met, with mensagemRetorno holding the last reason set. Document
        /// types other than NFC-e and offline-contingency NFC-e always return true and never
        /// prompt. It needs PDV.VendaAtual to be the current sale, because it reads the sale's
        /// total, customer and existing CPF/CNPJ and name.
        /// </summary>
        public static bool TratarNecessidadeIdentificacaoConsumidorVenda(TiposDocumentoFiscal tipoDocumentoFiscal, out string mensagemRetorno)
        {
            bool resultado = false;
            bool solicitarIdentificacaoConsumidor = false;
            bool identificarConsumidorPessoaFisicaComCpf = false;
            bool valorTotalExigeIdentificacaoConsumidor = false;
            // Starts true and is cleared only by the full-address rule; when false, every prompt
            // is skipped and the result stays false.
            bool consultaConsumidorValida = true;

            string informarConsumidorPfCPF = string.Empty;
            string informarConsumidorPJCNPJ = string.Empty;
            string informarConsumidorPfNomeAvulso = string.Empty;
            string mensagemDadosConsumidor = string.Empty;

            mensagemRetorno = string.Empty;

            if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFCe ||
                tipoDocumentoFiscal == TiposDocumentoFiscal.NFCeContingenciaOffline)
            {
                // The limit is looked up for DocumentoFiscal.TipoDocumentoFiscalAtual, the
                // document type held globally, and not for the tipoDocumentoFiscal argument.
                double valorMinimoExigenciaIdentificacaoCPF_CNPJ = ObterValorMinimoExigenciaIdentificacaoCPFouCNPJ((TiposDocumentoFiscal)DocumentoFiscal.TipoDocumentoFiscalAtual);

                NivelIdentificacaoConsumidor nivelIdentificacaoConsumidorAcimaDoLimite = ObterNivelIdentificacaoConsumidorNFCeAcimaValorLimiteSemDestinatario();

                // Inclusive comparison. With a limit of 200.00, a net total of exactly 200.00
                // already requires identification, while 199.99 does not.
                valorTotalExigeIdentificacaoConsumidor = PDV.VendaAtual.ValorTotalLiquido >= valorMinimoExigenciaIdentificacaoCPF_CNPJ;
                // At the CpfCnpjNomeEnderecoCompleto level nothing can be typed in at the till.
                // Only a registered customer, or failing that a walk-in customer, whose data
                // passes ValidarDadosClienteEmissaoNFe satisfies the rule.
                if (valorTotalExigeIdentificacaoConsumidor && nivelIdentificacaoConsumidorAcimaDoLimite == NivelIdentificacaoConsumidor.CpfCnpjNomeEnderecoCompleto)
                {
                    bool cadastroClienteCompletoParaIdentificacaoAcimaDoLimite = false;
                    if (PDV.VendaAtual.Cliente != null)
                        cadastroClienteCompletoParaIdentificacaoAcimaDoLimite = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(PDV.VendaAtual.Cliente);
                    else if (PDV.VendaAtual.ClienteAvulso != null)
                        cadastroClienteCompletoParaIdentificacaoAcimaDoLimite = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(PDV.VendaAtual.ClienteAvulso);

                    // When the sale has neither Cliente nor ClienteAvulso, the flag stays false,
                    // so this message is shown and the operator is told to cancel and redo the
                    // sale.
                    if (!cadastroClienteCompletoParaIdentificacaoAcimaDoLimite)
                    {
                        mensagemRetorno = string.Format("É obrigatório identificar o consumidor (CPF/CNPJ, nome e endereço completo) em vendas com valor maior ou igual a R$ {0}." +
                                                        "\r\n\r\nCancele esta venda e refaça a operação, informando um cliente com os seguintes dados cadastrados:" +
                                                        "\r\n\r\n- CPF/CNPJ" +
                                                        "\r\n- Nome" +
                                                        "\r\n- Endereço completo",
                                                        valorMinimoExigenciaIdentificacaoCPF_CNPJ.ToString("0.00"));
                        consultaConsumidorValida = false;
                    }
                }

                if (consultaConsumidorValida)
                {
                    // The contingency rule runs first. When the value rule below also applies, it
                    // overwrites both messages, so the value-limit text is the one the operator
                    // sees.
                    if (NFCe.ExigirIdentificacaoConsumidorEmissaoNFCeContingencia())
                    {
                        solicitarIdentificacaoConsumidor = true;
                        mensagemRetorno = "Emissão em contingência.\r\n\r\nÉ obrigatório identificar o consumidor na NFC-e emitida em contingência.";
                        mensagemDadosConsumidor = mensagemRetorno + "\r\n\r\nPor favor, informe o CPF/CNPJ do consumidor.";
                    }

                    if (valorTotalExigeIdentificacaoConsumidor)
                    {
                        solicitarIdentificacaoConsumidor = true;
                        mensagemRetorno = string.Format("É obrigatório identificar o consumidor em vendas com valor maior ou igual a R$ {0}.", valorMinimoExigenciaIdentificacaoCPF_CNPJ.ToString("0.00"));
                        mensagemDadosConsumidor = mensagemRetorno + "\r\n\r\nPor favor, informe o CPF/CNPJ do consumidor.";
                        // Only the CpfComNomeAvulso level also asks for a free-text name after the
                        // tax ID.
                        if (nivelIdentificacaoConsumidorAcimaDoLimite == NivelIdentificacaoConsumidor.CpfComNomeAvulso)
                        {
                            identificarConsumidorPessoaFisicaComCpf = true;
                        }
                    }

                    // Prompting happens only when some rule asks for it and the sale has no
                    // CPF/CNPJ yet. A sale that already has one goes to the else branch and
                    // passes.
                    if (solicitarIdentificacaoConsumidor && Util.IsNullOrTrimEmpty(PDV.VendaAtual.CPF_CNPJ_Consumidor))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemDadosConsumidor, TiposMensagem.Informativa);
                        bool continuarLoop;
                        do
                        {
                            continuarLoop = false;
                            // Numeric entry of 11 to 14 digits, a range that covers both CPF and
                            // CNPJ lengths. The last typed value is passed back as the default, so
                            // after an invalid entry the operator sees what they typed before.
                            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(Util.GetDescription(tipoDocumentoFiscal), "CPF/CNPJ do consumidor", false, 0,
                                                                                                                            null, null, 11, 14, true, false, Util.ToDouble(informarConsumidorPfCPF), true);
                            informarConsumidorPfCPF = retorno.Conteudo as string;
                            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                // Either a valid CPF or a valid CNPJ is accepted.
                                // informarConsumidorPfCPF holds only the raw input, while
                                // informarConsumidorPJCNPJ receives the accepted value whichever
                                // kind it is.
                                if (!Util.IsNullOrTrimEmpty(informarConsumidorPfCPF) && (Util.CPFValido(informarConsumidorPfCPF) || Util.CNPJValido(informarConsumidorPfCPF)))
                                {
                                    informarConsumidorPJCNPJ = informarConsumidorPfCPF;
                                    continuarLoop = false;
                                }
                                else
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("CPF/CNPJ inválido.");
                                    continuarLoop = true;
                                }
                            }
                            else
                            {
                                // Any result other than OK, such as a cancel, ends the loop with
                                // informarConsumidorPJCNPJ still empty, so the result below
                                // becomes false.
                                continuarLoop = false;
                            }
                        } while (continuarLoop == true);

                        resultado = !Util.IsNullOrTrimEmpty(informarConsumidorPJCNPJ);
                    }
                    else
                    {

                        // Either no rule required identification or the sale already carries a
                        // CPF/CNPJ, so the sale may proceed.
                        resultado = true;
                    }

                    // The name is asked for only after the tax-ID step passed and only when the
                    // sale has no name yet. The result is reset to false first, so cancelling the
                    // name prompt rejects the sale.
                    if (resultado && identificarConsumidorPessoaFisicaComCpf && Util.IsNullOrTrimEmpty(PDV.VendaAtual.NomeConsumidor))
                    {
                        resultado = false;
                        bool continuarLoop;
                        do
                        {
                            continuarLoop = false;
                            // Free text of 2 to 40 characters. The entry reuses
                            // informarConsumidorPfCPF as scratch storage for the typed name.
                            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.GetDescription(tipoDocumentoFiscal), "Nome do consumidor",
                                                                                                                               2, 40, true, false,
                                                                                                                               string.Empty);
                            informarConsumidorPfCPF = retorno.Conteudo as string;
                            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                // A whitespace-only name counts as empty and prompts the operator
                                // again.
                                if (!Util.IsNullOrTrimEmpty(informarConsumidorPfCPF.Trim()))
                                {
                                    informarConsumidorPfNomeAvulso = informarConsumidorPfCPF;
                                    continuarLoop = false;
                                }
                                else
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Necessário informar o nome do consumidor.");
                                    continuarLoop = true;
                                }
                            }
                            else
                            {
                                continuarLoop = false;
                            }
                        } while (continuarLoop == true);

                        resultado = !Util.IsNullOrTrimEmpty(informarConsumidorPfNomeAvulso);
                    }

                    // The sale is updated only when this call captured something new. Either value
                    // may be empty, for example when the sale already had a CPF and only the name
                    // was asked for.
                    if (resultado && (!Util.IsNullOrTrimEmpty(informarConsumidorPJCNPJ) || !Util.IsNullOrTrimEmpty(informarConsumidorPfNomeAvulso)))
                    {
                        PDV.AtribuirIdentificacaoConsumidorCupom(informarConsumidorPJCNPJ, informarConsumidorPfNomeAvulso, null);
                    }
                }
            }
            else
            {
                resultado = true;
            }

            return resultado;
        }

        #endregion

        #region << Parâmetros Emissão NFCe >>
        /// <summary>
        /// Reads company parameter 257. The value "S", in any letter case, turns this on, and a
        /// missing (null) value counts as off.
        /// </summary>
        public static bool GerarTagsICMSDesoneradoNFCe()
        {
            return (Sistema.LerParametroEmpresa(257) ?? string.Empty).ToUpper() == "S";
        }
        #endregion

        #region << IMPLEMENTAÇÃO INTERFACE DO ICMS-ECF >>

        /// <summary>
        /// Structure que guarda os abastecimentos generalizados
        /// </summary>
        private class AbastecimentoGenerico
        {
            /// <summary>
            /// Wraps exactly one of two record kinds, since each constructor sets only its own
            /// property. Every property reads from the automation record first, then from the
            /// pending record, and falls back to a default when neither is set.
            /// </summary>
            public AbastecimentoGenerico(AbastecimentoAutomacao aa)
            {
                this.AbastecimentoAutomacao = aa;
            }

            public AbastecimentoGenerico(AbastecimentoPendente ap)
            {
                this.AbastecimentoPendente = ap;
            }

            public AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
            public AbastecimentoPendente AbastecimentoPendente { get; set; }

            /// <summary>
            /// For an automation record this returns the pending-record id it points to, so both
            /// kinds give the id of the same pending record. It returns 0 when the wrapper holds
            /// nothing.
            /// </summary>
            public int AbastecimentoPendenteId
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.IdAbastecimentoPendente;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.Id;
                    else
                        return 0;
                }
            }
            /// <summary>
            /// The pump number comes from the nozzle's AutomacaoPonto text converted to an integer,
            /// and an empty value gives 0. The nozzle must not be null here, because it is
            /// dereferenced without a check.
            /// </summary>
            public int NumeroBomba
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                    {
                        return (!Util.IsNullOrEmpty(this.AbastecimentoAutomacao.Bico.AutomacaoPonto)) ? Util.ToInt32(this.AbastecimentoAutomacao.Bico.AutomacaoPonto) : 0;
                    }
                    else if (this.AbastecimentoPendente != null)
                    {
                        return (!Util.IsNullOrEmpty(this.AbastecimentoPendente.Bico.AutomacaoPonto)) ? Util.ToInt32(this.AbastecimentoPendente.Bico.AutomacaoPonto) : 0;
                    }
                    else
                        return 0;
                }
            }
            /// <summary>
            /// The nozzle's database Id is returned as the nozzle number.
            /// </summary>
            public int NumeroBico
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.Bico.Id;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.Bico.Id;
                    else
                        return 0;
                }
            }
            /// <summary>
            /// A nozzle with no linked tank reports tank 0 rather than throwing.
            /// </summary>
            public int NumeroTanque
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return (!object.ReferenceEquals(this.AbastecimentoAutomacao.Bico.Tanque, null)) ? this.AbastecimentoAutomacao.Bico.Tanque.Id : 0;
                    else if (this.AbastecimentoPendente != null)
                        return (!object.ReferenceEquals(this.AbastecimentoPendente.Bico.Tanque, null)) ? this.AbastecimentoPendente.Bico.Tanque.Id : 0;
                    else
                        return 0;
                }
            }

            public double EncerranteInicial
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.EncerranteInicial;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.EncerranteInicial;
                    else
                        return 0.0;
                }
            }

            public double EncerranteFinal
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.EncerranteFinal;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.EncerranteFinal;
                    else
                        return 0.0;
                }
            }

            public Data.Combustivel Combustivel
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.Combustivel;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.Combustivel;
                    else
                        return null;
                }
            }

            /// <summary>
            /// With neither record set, the current time is returned instead of a fixed default.
            /// </summary>
            public DateTime DataHoraAutomacao
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.DataHoraAutomacao;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.DataHoraAutomacao;
                    else
                        return DateTime.Now;
                }
            }

            /// <summary>
            /// Pending records carry no status of their own, so they and an empty wrapper both
            /// report Nova.
            /// </summary>
            public SituacoesAbastecimentoAutomacao Situacao
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.Situacao;
                    else
                        return SituacoesAbastecimentoAutomacao.Nova;
                }
            }

            public double Quantidade
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.Quantidade;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.Quantidade;
                    else
                        return 0;
                }
            }

            /// <summary>
            /// Identificada is the default only for an empty wrapper.
            /// </summary>
            public FinalidadesAbastecimento FinalidadeAbastecimento
            {
                get
                {
                    if (this.AbastecimentoAutomacao != null)
                        return this.AbastecimentoAutomacao.Finalidade;
                    else if (this.AbastecimentoPendente != null)
                        return this.AbastecimentoPendente.Finalidade;
                    else
                        return FinalidadesAbastecimento.Identificada;
                }
            }

        }


        #endregion

        #region << Vendas para Outra UF >>
        /// <summary>
        /// A static field, so the destination choice is shared by all sales in the process until
        /// something resets it to NaoSeAplica.
        /// </summary>
        public static TipoLocalDestinoOperacaoNFeDestinatarioOutraUF tipoLocalDestinoOperacaoNFeDestinarioOutraUF = TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.NaoSeAplica;
        #endregion

        private static RSACryptoServiceProvider rsa = null;

        #region Descriçoes da ANP

        /// <summary>
        /// Starts empty; entries map one string key to one description and must be added elsewhere.
        /// </summary>
        static IDictionary<string, string> descricoesANP = new Dictionary<string, string>();

        #endregion

        #region << Procon >>
        /// <summary>
        /// The flag and the cached text work as a pair: the text stays empty until the flag shows
        /// that the address file has been checked.
        /// </summary>
        private static bool jaVerificouArquivoEnderecoProcon = false;
        private static string enderecoTelefoneProcon = string.Empty;
        #endregion

        #region << Analisar Retorno SEFAZ >>

        /// <summary>
        /// DateTime.MinValue marks that no status query has run yet, so the first elapsed-time
        /// comparison always finds it due.
        /// </summary>
        private static DateTime dataHoraUltimaConsultaStatusXMLsBlocoX = DateTime.MinValue;

        #endregion

        #region << Controle de Inclusão em Lista do XML de Envio no Bloco X

        /// <summary>
        /// Identifica que informações na collection foram incluídas ou excluídas durante a geração do XML.
        /// Cada thread com processo de transação deve ter uma instancia distinta.
        /// </summary>
        static Dictionary<int, Dictionary<string, ControleInclusoesExclusoesTransacao>> listaInclusoesExclusoesNaTransacaoPorThread = null;

        #endregion

        #region << Definições para Documentos Fiscais Permitidos por Estado (UF) >>

        /// <summary>
        /// Null until the per-UF definitions are first loaded, so readers must handle the null
        /// case.
        /// </summary>
        private static DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = null;

        #endregion

    }
}
