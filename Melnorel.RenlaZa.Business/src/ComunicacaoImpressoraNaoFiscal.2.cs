/*
 * Sends non-fiscal documents either straight to a printer driver
 * (ImpressoraNaoFiscal.ImpressoraNaoFiscal) or to a print queue through GerenciadorTarefas,
 * depending on the mode that IniciarComunicacaoImpressoraNaoFiscal picks. Each document is built
 * as one string: a header from montarTextoAberturaDocumentoNaoFiscal, the caller's body, and a
 * footer from montarTextoFechamentoDocumentoNaoFiscal. After a successful direct print,
 * EncerrarImpressaoDocumento feeds blank lines and fires the cutter. The shared state is the
 * ImpressoraConfigurada flag, kept per thread or process-wide, plus UsarFilaImpressaoDocumentos
 * and the last document number. Initialization has to run first; until the flag is true, the print
 * methods return success without printing anything.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;

using File = System.IO.File;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// All state is static, so every caller in the process shares one printing mode. Only the
    /// configured flag is split per thread, and only when the driver asks for separate instances
    /// per thread.
    /// </summary>
    public static class ComunicacaoImpressoraNaoFiscal
    {
        /// <summary>
        /// Holds the configured flag per managed thread id. It is used only when
        /// ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread is true. It starts
        /// as null and is created on the first write.
        /// </summary>
        private static Dictionary<int, bool> impressoraConfigurada_PorThread;

        /// <summary>
        /// Guards every read and write of the per-thread dictionary, including its lazy creation.
        /// </summary>
        private static readonly object lockImpressoraConfigurada_PorThread = new object();

        /// <summary>
        /// Holds the configured flag when a single printer instance serves all threads.
        /// </summary>
        private static bool impressoraUnicaConfigurada;

        /// <summary>
        /// Set each time a header is built, from the controlled sequence for printed documents. It
        /// keeps its value even if the print that follows fails.
        /// </summary>
        private static int numeroUltimoDocumentoImpresso;

        /// <summary>
        /// A public field, cleared and set only by IniciarComunicacaoImpressoraNaoFiscal in this
        /// class. When true, the direct-printer methods below return success without touching the
        /// device, and documents go to GerenciadorTarefas instead.
        /// </summary>
        public static bool UsarFilaImpressaoDocumentos;

        public static int NumeroUltimoDocumentoImpresso
        {
            get { return numeroUltimoDocumentoImpresso; }
        }

        /// <summary>
        /// Reads and writes go to the per-thread dictionary or to the single flag, depending on the
        /// driver's per-thread setting at the moment of the call. If that setting changes after a
        /// write, later reads look at the other store.
        /// </summary>
        public static bool ImpressoraConfigurada
        {
            get
            {
                if (ImpressoraNaoFiscal.ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread)
                {
                    int threadCorrente = System.Threading.Thread.CurrentThread.ManagedThreadId;

                    lock (lockImpressoraConfigurada_PorThread)
                    {
                        // A thread that has never set the flag, or a dictionary that was never
                        // created, reads as not configured.
                        if (Util.IsNullOrEmpty(impressoraConfigurada_PorThread) || !impressoraConfigurada_PorThread.ContainsKey(threadCorrente)) { return false; }

                        return impressoraConfigurada_PorThread[threadCorrente];
                    }
                }
                else
                {
                    return impressoraUnicaConfigurada;
                }
            }
            set
            {
                if (ImpressoraNaoFiscal.ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread)
                {
                    int threadCorrente = System.Threading.Thread.CurrentThread.ManagedThreadId;

                    lock (lockImpressoraConfigurada_PorThread)
                    {
                        // Setting the flag adds or overwrites the current thread's entry. Entries
                        // are never removed, so setting false leaves a false entry in place.
                        if (impressoraConfigurada_PorThread != null)
                        {
                            if (impressoraConfigurada_PorThread.ContainsKey(threadCorrente))
                            {
                                impressoraConfigurada_PorThread[threadCorrente] = value;
                            }
                            else
                            {
                                impressoraConfigurada_PorThread.Add(threadCorrente, value);
                            }
                        }
                        else
                        {
                            // The dictionary is created lazily, under the same lock as every read
                            // and write.
                            impressoraConfigurada_PorThread = new Dictionary<int, bool>();
                            impressoraConfigurada_PorThread.Add(threadCorrente, value);
                        }
                    }
                }
                else
                {
                    impressoraUnicaConfigurada = value;
                }
            }
        }

        internal static bool ImprimirAberturaDocumentoNaoFiscal() { return ImprimirAberturaDocumentoNaoFiscal(null, null); }

        internal static bool ImprimirAberturaDocumentoNaoFiscal(string titulo) { return ImprimirAberturaDocumentoNaoFiscal(titulo, null); }

        /// <summary>
        /// Builds only the header, with optional title and initial text, and sends it as a separate
        /// print job. It does not add the footer and does not cut the paper.
        /// </summary>
        internal static bool ImprimirAberturaDocumentoNaoFiscal(string titulo, string textoInicial)
        {
            // When no printer or queue is configured, this returns true so that callers carry on
            // as if the print had succeeded.
            if (!ImpressoraConfigurada) return true;

            return ImprimirTextoEmDocumentoNaoFiscal(montarTextoAberturaDocumentoNaoFiscal(titulo, textoInicial));
        }

        /// <summary>
        /// Prints only the footer separator. On a direct print that succeeds, it then runs the feed
        /// and cut sequence.
        /// </summary>
        public static bool ImprimirFechamentoDocumentoNaoFiscal()
        {
            if (!ImpressoraConfigurada) return true;

            // In queue mode the footer is queued and EncerrarImpressaoDocumento is not called
            // here; that method is itself a no-op in queue mode.
            if (UsarFilaImpressaoDocumentos) return GerenciadorTarefas.CriarTarefaImpressaoDocumento(montarTextoFechamentoDocumentoNaoFiscal());

            RetornoImpressoraNaoFiscal retornoImpressora = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(montarTextoFechamentoDocumentoNaoFiscal());
            if (retornoImpressora.SucessoComando)
            {
                EncerrarImpressaoDocumento();
            }
            return retornoImpressora.SucessoComando;
        }

        /// <summary>
        /// Prints a complete credit/debit receipt as one job: a header with the payment form and
        /// amount, the caller's text, and the footer. The wait flag only affects the queue path.
        /// texto must not be null, because its Length is read without a check.
        /// </summary>
        public static bool ImprimirComprovanteCreditoDebito(string descricaoFormaPgto, double valorPgto, string texto, bool aguardarTerminoImpressao_FilaImpressao)
        {
            if (!ImpressoraConfigurada) return true;

            Int32 numeroColunas = ObterNumeroColunasImpressao();

            // The {0:c} format uses the current culture's currency symbol and separators.
            string valoresFormaPgto = "Forma de Pagamento: " + descricaoFormaPgto + "\r\n"
                                    + "Valor do Pagamento: " + String.Format("{0:c}", valorPgto);

            string textoImpressao = String.Empty;

            textoImpressao += montarTextoAberturaDocumentoNaoFiscal("COMPROVANTE DE CREDITO E DEBITO", valoresFormaPgto);

            // Decides whether texto already starts on a new line, so that no extra CRLF is added.
            // With 48 columns, text that begins with 48 spaces counts as starting a new line. So
            // does "  \r\nABC", because after trimming the spaces it starts with '\r'. Plain "ABC"
            // gets a CRLF in front of it.
            bool textoIniciadoPorQuebraLinha = false;

            if (texto.Length > 0)
            {
                if (texto.StartsWith(new String(' ', numeroColunas)))
                {
                    textoIniciadoPorQuebraLinha = true;
                }
                else
                {
                    String textoSemEspacos = texto.TrimStart(' ');

                    if (textoSemEspacos.Length > 0)
                    {
                        Char carPrimeiro = textoSemEspacos[0];

                        textoIniciadoPorQuebraLinha = (carPrimeiro == '\r') || (carPrimeiro == '\n');
                    }
                }
            }
            
            if (!textoIniciadoPorQuebraLinha)
            {
                textoImpressao += "\r\n";
            }

            textoImpressao += texto;

            // A CRLF always follows the body, so the footer's own leading CRLF leaves a blank line
            // before the dashes.
            textoImpressao += "\r\n";

            textoImpressao += montarTextoFechamentoDocumentoNaoFiscal();

            // The whole receipt is queued as a single task, so the queue consumer handles feeding
            // and cutting. Directly, the feed and cut run only when the print succeeds.
            if (UsarFilaImpressaoDocumentos)
            {
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoImpressao, aguardarTerminoImpressao_FilaImpressao);
            }
            else
            {
                RetornoImpressoraNaoFiscal retornoImpressao = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoImpressao);
                if (retornoImpressao.SucessoComando)
                {
                    EncerrarImpressaoDocumento();
                }
                return retornoImpressao.SucessoComando;
            }
        }

        /// <summary>
        /// Builds the header text from company data in Sistema.Empresa. Lines are added in this
        /// order: logo tags, centered company name, address lines, district/city/CEP lines, tax ID
        /// lines, a dash rule, the document number with date and time, another rule, then the
        /// optional title and initial text. Each call also draws a new document number.
        /// </summary>
        private static string montarTextoAberturaDocumentoNaoFiscal(string titulo, string textoInicial)
        {
            Int32 numeroColunas = ObterNumeroColunasImpressao();

            // The street number is appended after a comma only when it is positive. For example,
            // "Rua A" with number 10 becomes "Rua A,10" before being passed to SubstringEx with
            // the column count.
            String sourceEndereco = String.Empty;
            if (!Util.IsNullOrTrimEmpty(Sistema.Empresa.Endereco))
            {
                sourceEndereco = Sistema.Empresa.Endereco;
                if (Sistema.Empresa.NumeroEstabelecimento > 0)
                {
                    sourceEndereco += ("," + Sistema.Empresa.NumeroEstabelecimento.ToString());

                }
                sourceEndereco = Util.SubstringEx(sourceEndereco, numeroColunas);
            }

            String sourceComplemento = String.Empty;
            if (!Util.IsNullOrTrimEmpty(Sistema.Empresa.Complemento))
            {
                sourceComplemento = Util.SubstringEx(Sistema.Empresa.Complemento, numeroColunas);
            }
            
            String sourceBairro = String.Empty;
            if (!Util.IsNullOrTrimEmpty(Sistema.Empresa.Bairro))
            {
                sourceBairro = Util.SubstringEx(Sistema.Empresa.Bairro, numeroColunas);
            }
            
            String sourceCidadeUF = String.Empty;
            // City and state are written as "Nome-UF", and the dash is left out when UF is blank.
            // Nothing is printed when Cidade is null or has no name.
            if (Sistema.Empresa.Cidade != null && !(Util.IsNullOrTrimEmpty(Sistema.Empresa.Cidade.Nome)))
            {
                sourceCidadeUF = Util.SubstringEx(Sistema.Empresa.Cidade.Nome + (Util.IsNullOrTrimEmpty(Sistema.Empresa.Cidade.UF) ? String.Empty : "-" + Sistema.Empresa.Cidade.UF), numeroColunas);
            }

            String sourceCEP = String.Empty;
            if (Sistema.Empresa.CEP > 0)
            {
                sourceCEP = Util.SubstringEx(("CEP:" + Util.FormatarCEP(Sistema.Empresa.CEP.ToString())), numeroColunas);
            }

            String sourceCNPJ = String.Empty;
            // CNPJ, IE and IM are printed only if their raw values contain at least one digit.
            // CNPJ is formatted; IE and IM are printed exactly as stored.
            if (!Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(Sistema.Empresa.CNPJ)))
            {
                sourceCNPJ = Util.SubstringEx(("CNPJ:" + Util.FormatarCNPJ(Sistema.Empresa.CNPJ)), numeroColunas);
            }
            
            String sourceIE = String.Empty;
            if (!Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(Sistema.Empresa.InscricaoEstadual)))
            {
                sourceIE = Util.SubstringEx(("IE:" + Sistema.Empresa.InscricaoEstadual), numeroColunas);
            }

            String sourceIM = String.Empty;
            if (!Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(Sistema.Empresa.InscricaoMunicipal)))
            {
                sourceIM = Util.SubstringEx(("IM:" + Sistema.Empresa.InscricaoMunicipal), numeroColunas);
            }

            StringBuilder textoImpressao = new StringBuilder();
            // The parameterless AdicionarLogotipo uses CupomNaoFiscal without a line break, so
            // profile value 1 leaves out the logo tags for every header built here.
            textoImpressao.AppendLine(AdicionarLogotipo());
            textoImpressao.AppendLine(Util.CentralizarTexto(Util.SubstringEx(Sistema.Empresa.RazaoSocialOuNomeFantasia, numeroColunas), numeroColunas));

            // Address and complement share one line, joined by a space, when the result fits.
            // Otherwise each gets its own line. With 48 columns, a 30-character address and a
            // 20-character complement make 51 characters, so two lines are printed.
            if (!Util.IsNullOrTrimEmpty(sourceEndereco) || !Util.IsNullOrTrimEmpty(sourceComplemento))
            {
                string sourceEnderecoCompleto = sourceEndereco + (Util.IsNullOrTrimEmpty(sourceComplemento) ? String.Empty : (" " + sourceComplemento));

                if (sourceEnderecoCompleto.Length <= numeroColunas)
                    textoImpressao.AppendLine(sourceEnderecoCompleto);
                else
                {
                    if (!Util.IsNullOrTrimEmpty(sourceEndereco))
                        textoImpressao.AppendLine(sourceEndereco);
                    if (!Util.IsNullOrTrimEmpty(sourceComplemento))
                        textoImpressao.AppendLine(sourceComplemento);
                }

            }

            // Tries each layout in turn until one fits: all three on one line; district and city,
            // then CEP alone; district and CEP, then city alone; finally each on its own line.
            // Blank parts are skipped in every layout.
            if (!Util.IsNullOrTrimEmpty(sourceBairro) || !Util.IsNullOrTrimEmpty(sourceCidadeUF) || !Util.IsNullOrTrimEmpty(sourceCEP))
            {
                string bairroCidadeCepCompleto = sourceBairro + (Util.IsNullOrTrimEmpty(sourceCidadeUF) ? String.Empty : (" " + sourceCidadeUF)) + (Util.IsNullOrTrimEmpty(sourceCEP) ? String.Empty : (" " + sourceCEP));

                if (bairroCidadeCepCompleto.Length <= numeroColunas)
                    textoImpressao.AppendLine(bairroCidadeCepCompleto);
                else
                {
                    string bairroCidadeCompleto = sourceBairro + (Util.IsNullOrTrimEmpty(sourceCidadeUF) ? String.Empty : (" " + sourceCidadeUF));

                    if (bairroCidadeCompleto.Length <= numeroColunas)
                    {
                        textoImpressao.AppendLine(bairroCidadeCompleto);

                        if (!Util.IsNullOrTrimEmpty(sourceCEP))
                            textoImpressao.AppendLine(sourceCEP);
                    }
                    else
                    {
                        string bairroCepCompleto = sourceBairro + (Util.IsNullOrTrimEmpty(sourceCEP) ? String.Empty : (" " + sourceCEP));

                        if (bairroCepCompleto.Length <= numeroColunas)
                        {
                            textoImpressao.AppendLine(bairroCepCompleto);

                            if (!Util.IsNullOrTrimEmpty(sourceCidadeUF))
                                textoImpressao.AppendLine(sourceCidadeUF);
                        }
                        else
                        {
                            if (!Util.IsNullOrTrimEmpty(sourceBairro))
                                textoImpressao.AppendLine(sourceBairro);
                            if (!Util.IsNullOrTrimEmpty(sourceCidadeUF))
                                textoImpressao.AppendLine(sourceCidadeUF);
                            if (!Util.IsNullOrTrimEmpty(sourceCEP))
                                textoImpressao.AppendLine(sourceCEP);
                        }
                    }
                }
            }

            // Tax IDs follow the same fit-first approach: all three on one line, or CNPJ alone
            // with IE and IM together, or CNPJ with IE and IM alone, or CNPJ with IM and IE alone,
            // or each on its own line.
            if (!Util.IsNullOrTrimEmpty(sourceCNPJ) || !Util.IsNullOrTrimEmpty(sourceIE) || !Util.IsNullOrTrimEmpty(sourceIM))
            {
                string cnpjIeImCompleto = sourceCNPJ + (Util.IsNullOrTrimEmpty(sourceIE) ? String.Empty : (" " + sourceIE)) + (Util.IsNullOrTrimEmpty(sourceIM) ? String.Empty : (" " + sourceIM));

                if (cnpjIeImCompleto.Length <= numeroColunas)
                    textoImpressao.AppendLine(cnpjIeImCompleto);
                else
                {
                    // Despite its name, this flag marks that the tax-ID block has already been
                    // written by one of the combined layouts, so that the later fallbacks are
                    // skipped.
                    Boolean cnpjIncluido = false;

                    if (!Util.IsNullOrTrimEmpty(sourceIE) && !Util.IsNullOrTrimEmpty(sourceIM))
                    {
                        string iestaImCompleto = sourceIE + " " + sourceIM;

                        if (iestaImCompleto.Length <= numeroColunas)
                        {
                            if (!Util.IsNullOrTrimEmpty(sourceCNPJ))
                                textoImpressao.AppendLine(sourceCNPJ);

                            textoImpressao.AppendLine(iestaImCompleto);

                            cnpjIncluido = true;
                        }
                    }

                    if (!cnpjIncluido)
                    {
                        if (!Util.IsNullOrTrimEmpty(sourceIE))
                        {
                            string cnpjIECompleto = sourceCNPJ + (Util.IsNullOrTrimEmpty(sourceIE) ? String.Empty : (" " + sourceIE));

                            if (cnpjIECompleto.Length <= numeroColunas)
                            {
                                cnpjIncluido = true;
                                textoImpressao.AppendLine(cnpjIECompleto);
                                if (!Util.IsNullOrTrimEmpty(sourceIM))
                                    textoImpressao.AppendLine(sourceIM);
                            }
                        }

                        if (!cnpjIncluido && !Util.IsNullOrTrimEmpty(sourceIM))
                        {
                            string cnpjIMCompleto = sourceCNPJ + (Util.IsNullOrTrimEmpty(sourceIM) ? String.Empty : (" " + sourceIM));

                            if (cnpjIMCompleto.Length <= numeroColunas)
                            {
                                cnpjIncluido = true;
                                textoImpressao.AppendLine(cnpjIMCompleto);
                                if (!Util.IsNullOrTrimEmpty(sourceIE))
                                    textoImpressao.AppendLine(sourceIE);
                            }
                        }

                        if (!cnpjIncluido)
                        {
                            if (!Util.IsNullOrTrimEmpty(sourceCNPJ))
                                textoImpressao.AppendLine(sourceCNPJ);
                            if (!Util.IsNullOrTrimEmpty(sourceIE))
                                textoImpressao.AppendLine(sourceIE);
                            if (!Util.IsNullOrTrimEmpty(sourceIM))
                                textoImpressao.AppendLine(sourceIM);
                        }
                    }
                }
            }

            textoImpressao.AppendLine(new String('-', numeroColunas));

            // Uses local time in a fixed 19-character form, which the right alignment below relies
            // on.
            String dataHora = String.Format("{0:dd/MM/yyyy HH:mm:ss}", DateTime.Now);

            short numeroTerminalOuPDA;
            // A PDA draws its sequence number under the terminal number plus 1000, so PDA terminal
            // 5 uses key 1005 and does not share a counter with PDV terminal 5. The printed label
            // still shows the plain terminal number.
            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPDA)
            {
                numeroTerminalOuPDA = (short)((Int64)Sistema.NumeroTerminal + 1000);
            }
            else
            {
                numeroTerminalOuPDA = Sistema.NumeroTerminal;
            }

            numeroUltimoDocumentoImpresso = Sistema.ObterNumeroSequencialControlado(TiposNumeroSequencial.DocumentosImpressos, numeroTerminalOuPDA);

            // preenchendo o número sequencial do documento com dígitos zeros à esquerda até a sua máximo número de dígitos
            String documentoTerminalPDA = String.Format("Doc: {2:000000}  {0} {1}", (CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV"), Sistema.NumeroTerminal, numeroUltimoDocumentoImpresso);

            // Pads the line so that the date ends at the last column. With 48 columns, "Doc:
            // 000123  PDV 5" has 18 characters and the date 19, leaving 11 spaces. If the two
            // parts together exceed the width, the negative count makes the string constructor
            // throw ArgumentOutOfRangeException.
            textoImpressao.AppendLine(documentoTerminalPDA + new string(' ', numeroColunas - documentoTerminalPDA.Length - dataHora.Length) + dataHora);

            textoImpressao.AppendLine(new String('-', numeroColunas));

            if (!Util.IsNullOrTrimEmpty(titulo)) { textoImpressao.AppendLine(Util.CentralizarTexto(titulo, numeroColunas)); }

            // The initial text comes after a blank line and is not centered or wrapped here.
            if (!Util.IsNullOrTrimEmpty(textoInicial))
            {
                textoImpressao.AppendLine();

                textoImpressao.AppendLine(textoInicial);
            }

            return textoImpressao.ToString();
        }

        /// <summary>
        /// Returns a CRLF, a full-width dash rule, and the newline that AppendLine adds, so the
        /// rule sits on its own line.
        /// </summary>
        private static string montarTextoFechamentoDocumentoNaoFiscal()
        {
            Int32 numeroColunas = ObterNumeroColunasImpressao();

            StringBuilder textoImpressao = new StringBuilder();

            textoImpressao.AppendLine(new String('-', numeroColunas));

            return "\r\n" + textoImpressao.ToString();
        }

        /// <summary>
        /// Sends raw text as one job in the current mode. Unlike the full document methods, it
        /// never runs the feed and cut sequence.
        /// </summary>
        internal static bool ImprimirTextoEmDocumentoNaoFiscal(string textoComandoImpressao)
        {
            if (!ImpressoraConfigurada) return true;

            if (UsarFilaImpressaoDocumentos)
            {
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao);
            }
            else
            {
                return ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao).SucessoComando;
            }
        }

        /// <summary>
        /// Direct driver call with no queue check; it does nothing when no printer is configured.
        /// </summary>
        internal static void AcionarGuilhotina(bool corteTotal)
        {
            if (!ImpressoraConfigurada) return;

            ImpressoraNaoFiscal.ImpressoraNaoFiscal.AcionarGuilhotina(corteTotal);
        }
        
        /// <summary>
        /// The number of feed lines and the cut type come from profile settings that are read on
        /// every call. The profile value is converted with Util.ToInt32 and cast straight to
        /// TiposCorteGuilhotina.
        /// </summary>
        public static RetornoImpressoraNaoFiscal EncerrarImpressaoDocumento()
        {
            if (UsarFilaImpressaoDocumentos)
            {
                return new RetornoImpressoraNaoFiscal(true);
            }
            else
            {
                int numeroLinhasPuladas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GuilhotinaImpressoraNaoFiscalNumeroLinhasPulosAntesCorteDocumentos));
                TiposCorteGuilhotina tipoCorte = (TiposCorteGuilhotina)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GuilhotinaImpressoraNaoFiscalTipoCorteDocumentos));

                return EncerrarImpressaoDocumento(numeroLinhasPuladas, tipoCorte);
            }
        }

        /// <summary>
        /// Feeds the given number of lines, then cuts unless tipoCorte is Nenhum. With no
        /// configured printer it reports success and sends nothing.
        /// </summary>
        public static RetornoImpressoraNaoFiscal EncerrarImpressaoDocumento(int numeroLinhasPuladas, TiposCorteGuilhotina tipoCorte)
        {
            if (UsarFilaImpressaoDocumentos)
            {
                return new RetornoImpressoraNaoFiscal(true);
            }
            else
            {
                RetornoImpressoraNaoFiscal retorno = new RetornoImpressoraNaoFiscal { SucessoComando = true };

                if (!ImpressoraConfigurada) return retorno;

                // The feed is one print command made of repeated line-break tags; three lines send
                // three TagQuebraLinha copies. Zero or a negative count sends nothing.
                if (numeroLinhasPuladas > 0)
                {
                    string textoComandoImpressao = string.Empty;
                    for (int i = 1; i <= numeroLinhasPuladas; ++i)
                    {
                        textoComandoImpressao += Util.TagQuebraLinha;
                    }

                    // The cut is attempted whatever the feed returned. When a cut is requested,
                    // its result replaces the feed's result.
                    retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
                }

                if (tipoCorte == TiposCorteGuilhotina.Nenhum) { return retorno; }

                return ImpressoraNaoFiscal.ImpressoraNaoFiscal.AcionarGuilhotina(tipoCorte == TiposCorteGuilhotina.Total);
            }
        }

        public static bool ImprimirRelatorioGerencial(string titulo, string texto, out string msgErro)
        {
            return ImprimirRelatorioGerencial(titulo, texto, out msgErro, false);
        }
            
        /// <summary>
        /// msgErro is always set to null here; no path in this method assigns a message, so failure
        /// shows only through the return value.
        /// </summary>
        public static bool ImprimirRelatorioGerencial(string titulo, string texto, out string msgErro, bool aguardarTerminoImpressao_FilaImpressao)
        {
            msgErro = null;

            if (!ImpressoraConfigurada) return true;

            string textoImpressao = string.Empty;

            // The header has no initial text and is followed by a CRLF. The body is appended
            // exactly as given, with no check for a leading newline as the credit/debit receipt
            // does.
            textoImpressao += montarTextoAberturaDocumentoNaoFiscal(titulo, string.Empty) + "\r\n";

            textoImpressao += texto;

            textoImpressao += montarTextoFechamentoDocumentoNaoFiscal();

            if (UsarFilaImpressaoDocumentos)
            {
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoImpressao, aguardarTerminoImpressao_FilaImpressao);
            }
            else
            {
                RetornoImpressoraNaoFiscal retornoImpressao = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoImpressao);
                if (retornoImpressao.SucessoComando)
                {
                    EncerrarImpressaoDocumento();
                }
                return retornoImpressao.SucessoComando;
            }
        }

        /// <summary>
        /// Prints the non-fiscal operation receipt: a header, the totalizer line, an optional list
        /// of payments and change, then the footer. The column count is read before the configured
        /// check, so the profile or queue setting is consulted even when nothing gets printed.
        /// </summary>
        public static bool ImprimirComprovanteOperacaoNaoFiscal(string descricaoTotalizadorNaoFiscal, double valor, List<Pagamento> pagamentos, out string msgErro)
        {
            Int32 numeroColunas = ObterNumeroColunasImpressao();

            msgErro = null;

            if (!ImpressoraConfigurada) return true;

            string textoImpressao = string.Empty;

            textoImpressao += montarTextoAberturaDocumentoNaoFiscal(null, null) + "\r\n";

            string sourceTotalizadorNaoFiscal = descricaoTotalizadorNaoFiscal;
            string sourceValor = valor.ToString("0.00");
            // The description sits on the left and the value on the right. With 48 columns, a
            // 10-character description and "150.00" leave 32 spaces between them. If the text is
            // longer than the width, the negative count throws. The value uses the current
            // culture's decimal separator.
            textoImpressao += string.Format("{0}{1}{2}", sourceTotalizadorNaoFiscal, new string(' ', numeroColunas - sourceTotalizadorNaoFiscal.Length - sourceValor.Length), sourceValor) + "\r\n";

            if (!Util.IsNullOrEmpty(pagamentos))
            {
                // A fixed 20-dash rule, right-aligned, separates the total from the payment lines.
                // It is printed only when there are payments.
                string sourceSimbolicoPagamentos = "--------------------";

                textoImpressao += string.Format("{0}{1}" + "\r\n", new string(' ', numeroColunas - sourceSimbolicoPagamentos.Length), sourceSimbolicoPagamentos);
                
                double valorTrocoComputado = 0;
                foreach (Pagamento pagamento in pagamentos)
                {
                    // Each description is padded to 30 characters and passed to SubstringEx with
                    // 30, and each value is left-padded to 7. With 48 columns that leaves
                    // 48-30-2-7 = 9 leading spaces, so payment lines are right-aligned. A value
                    // wider than 7 characters shrinks the leading spaces.
                    string sourceFormaPagamento = Util.SubstringEx(pagamento.FormaPagamento.Descricao.PadRight(30), 30);

                    string sourceSepararFormaPagamentoValor = "  ";

                    string sourceValorPagamento = pagamento.Valor.ToString("0.00").PadLeft(7);

                    textoImpressao += string.Format("{0}{1}{2}{3}", new string(' ', numeroColunas - sourceFormaPagamento.Length - sourceValorPagamento.Length - sourceSepararFormaPagamentoValor.Length), sourceFormaPagamento, sourceSepararFormaPagamentoValor, sourceValorPagamento) + "\r\n";

                    // Change from all payments is summed and rounded to two decimals after each
                    // addition, so floating-point drift does not build up across many payments.
                    valorTrocoComputado = Math.Round((valorTrocoComputado + pagamento.ValorTroco), 2);
                }
                
                // A change line is printed only when the summed change is positive.
                if (valorTrocoComputado > 0)
                {
                    string sourceSimbolicoTroco = "Troco";

                    string sourceSepararTrocoValor = "  ";

                    string sourceValorTroco = valorTrocoComputado.ToString("0.00").PadLeft(7);

                    textoImpressao += string.Format("{0}{1}{2}{3}", new string(' ', numeroColunas - sourceSimbolicoTroco.Length - sourceValorTroco.Length - sourceSepararTrocoValor.Length), sourceSimbolicoTroco, sourceSepararTrocoValor, sourceValorTroco) + "\r\n";
                }
            }

            textoImpressao += montarTextoFechamentoDocumentoNaoFiscal();

            if (UsarFilaImpressaoDocumentos)
            {
                // This queue call passes no wait flag, unlike the other receipt methods.
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoImpressao);
            }
            else
            {
                RetornoImpressoraNaoFiscal retornoImpressao = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoImpressao);
                if (retornoImpressao.SucessoComando)
                {
                    EncerrarImpressaoDocumento();
                }
                return retornoImpressao.SucessoComando;
            }
        }

        /// <summary>
        /// In queue mode this reports success without sending the text anywhere.
        /// </summary>
        public static RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            if (UsarFilaImpressaoDocumentos)
            {
                return new RetornoImpressoraNaoFiscal(true);
            }
            else
            {
                return ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(texto);
            }
        }

        /// <summary>
        /// In queue mode no status is read from a device; success is returned.
        /// </summary>
        public static RetornoImpressoraNaoFiscal LerStatus()
        {
            if (UsarFilaImpressaoDocumentos)
            {
                return new RetornoImpressoraNaoFiscal(true);
            }
            else
            {
                return ImpressoraNaoFiscal.ImpressoraNaoFiscal.LerStatus();
            }
        }

        public static ResultadoMetodo IniciarComunicacaoImpressoraNaoFiscal()
        {            
            return IniciarComunicacaoImpressoraNaoFiscal(null, null, null, null);
        }

        /// <summary>
        /// Takes the driver type, address, baud rate and column count from a queue routing record.
        /// The baud rate is passed as its string form.
        /// </summary>
        public static ResultadoMetodo IniciarComunicacaoImpressoraNaoFiscal(RoteamentoFilaImpressao roteamento)
        {
            return IniciarComunicacaoImpressoraNaoFiscal(
                (FabricanteImpressoraNaoFiscal)roteamento.TipoImpressora, 
                roteamento.EnderecoImpressora, 
                roteamento.VelocidadePortaComunicacao.ToString(), 
                roteamento.NumeroColunasImpressao);
        }

        /// <summary>
        /// Chooses direct or queue mode and prepares it. Returns a failure result with a message
        /// when the driver, port, queue or mode setting is unusable.
        /// </summary>
        public static ResultadoMetodo IniciarComunicacaoImpressoraNaoFiscal(FabricanteImpressoraNaoFiscal? fabricante, 
                                                                            string portaComunicacaoImpressoraNaoFiscal, 
                                                                            string velocidadePortaComunicacaoImpressoraNaoFiscal, 
                                                                            int? numeroColunasImpressao)
        {
            // Resets the mode and queue before deciding. Any early return therefore leaves
            // printing disabled instead of keeping a previous configuration.
            ImpressoraConfigurada = false;
            UsarFilaImpressaoDocumentos = false;
            Sistema.FilaImpressoesDocumentosPDV = null;

            bool usarImpressoraNaoFiscal = false,
                 usarFilaImpressaoDocumentos = false;

            if (CacheDados.ExecutandoAplicativoGerenciadorTarefas) // Como a configuração de impressão direta/por fila de documentos depende da instalação dos serviços,
            {                                                      // deve-se sempre iniciar a comunicação com impressora para os clientes do GerenciadorTarefas;
                usarImpressoraNaoFiscal = true;                    // A configuração é pelo módulo do RPServices (e arquivo criado na pasta dos executáveis indicando esse módulo)
            }
            else
            {
                // Profile value 1 selects direct printing and 2 selects the queue. Any other value
                // selects neither, and the call ends with the error at the end of the method.
                int tipoUtilizacaoImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizacaoImpressoraOuFilaImpressaoDocumentos));

                if (tipoUtilizacaoImpressao == 1) // diretamente pela impressora
                {
                    usarImpressoraNaoFiscal = true;
                }
                else if (tipoUtilizacaoImpressao == 2) // por fila de impressão de documentos
                {
                    usarFilaImpressaoDocumentos = true;
                }
            }

            if (usarImpressoraNaoFiscal) 
            {
                if (!ImpressoraNaoFiscal.ImpressoraNaoFiscal.InstanciarComunicacaoImpressoraNaoFiscal(fabricante))
                {
                    return new ResultadoMetodo(false, "A marca/modelo da impressora configurada não foi reconhecida!");
                }

                // An undefined manufacturer counts as success, yet no port is opened and the
                // configured flag stays false. All printing then silently does nothing.
                if (ImpressoraNaoFiscal.ImpressoraNaoFiscal.FabricanteImpressora == FabricanteImpressoraNaoFiscal.Indefinido)
                {
                    return new ResultadoMetodo(true);
                }

                if (!CacheDados.ExecutandoAplicativoGerenciadorTarefas) // os clientes GerenciadorTarefas sempre utilizam configurações do RPService para impressoras
                {
                    // Outside GerenciadorTarefas the column count passed in is replaced by the
                    // profile value.
                    numeroColunasImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GuilhotinaImpressoraNaoFiscalNumeroColunasImpressao));
                }

                // The logo is sent to the printer only after the port opens and the status check
                // succeeds.
                ResultadoMetodo resultadoAbrirPorta = AbrirPorta(portaComunicacaoImpressoraNaoFiscal, velocidadePortaComunicacaoImpressoraNaoFiscal, numeroColunasImpressao);
                if (resultadoAbrirPorta.Sucesso)
                {
                    if (!CacheDados.ExecutandoAplicativoGerenciadorTarefas) // os clientes GerenciadorTarefas sempre utilizam configurações do RPService para impressoras
                    {
                        DefinirLogotipo(true);
                    }
                }

                return resultadoAbrirPorta;
            }
            else if (usarFilaImpressaoDocumentos)
            {
                // The queue id comes from a profile. Zero or a missing value leaves the queue
                // null, which produces the "no valid queue" failure.
                int idFilaImpressaoDocumentosConfigurada = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IDFilaImpressaoDocumentosPDV));

                if (idFilaImpressaoDocumentosConfigurada > 0)
                {
                    Sistema.FilaImpressoesDocumentosPDV = DAO.RecuperarUnico<FilaImpressao>(idFilaImpressaoDocumentosConfigurada);
                }

                // The inactive and over-limit checks both clear the loaded queue before failing,
                // so ObterNumeroColunasImpressao falls back to the profile width.
                if (Sistema.FilaImpressoesDocumentosPDV == null)
                {
                    return new ResultadoMetodo(false, "Não foi configurada uma fila de impressão válida");
                }
                else if (!Sistema.FilaImpressoesDocumentosPDV.Ativa)
                {
                    string mensagemFilaConfigInativa = String.Format("{0} - {1}\r\n\r\nEssa fila de impressão está inativa.\r\nPor favor, configure outra fila.", Sistema.FilaImpressoesDocumentosPDV.Id, Sistema.FilaImpressoesDocumentosPDV.Descricao);

                    Sistema.FilaImpressoesDocumentosPDV = null;
                    return new ResultadoMetodo(false, mensagemFilaConfigInativa);
                }
                else if (!GerenciadorTarefas.VerificarSituacaoFilaImpressaoPDV())
                {
                    string mensagemFilaConfigLimiteException = String.Format("{0} - {1}\r\n\r\nO limite de impressões pendentes foi atingido nessa fila.\r\nPor favor, verifique se há algum problema com a impressora.", Sistema.FilaImpressoesDocumentosPDV.Id, Sistema.FilaImpressoesDocumentosPDV.Descricao);

                    Sistema.FilaImpressoesDocumentosPDV = null;
                    return new ResultadoMetodo(false, mensagemFilaConfigLimiteException);
                }

                numeroColunasImpressao = Sistema.FilaImpressoesDocumentosPDV.NumeroColunasImpressao;

                if (numeroColunasImpressao < 42)
                {
                    numeroColunasImpressao = 48;
                }

                Util.GerarLog(TiposLog.Debug, "Configurada a fila de impressão " + Sistema.FilaImpressoesDocumentosPDV + " - " + Sistema.FilaImpressoesDocumentosPDV.Descricao);

                // Queue mode and the configured flag are set only after every check has passed.
                UsarFilaImpressaoDocumentos = true;
                ImpressoraConfigurada = true;

                // In queue mode the logo file is prepared and recorded, but it is not sent to any
                // device.
                DefinirLogotipo(false);

                return new ResultadoMetodo(true);
            }
            else
            {
                return new ResultadoMetodo(false, "Não foi configurado um tipo de comunicação com a impressora não-fiscal");
            }
        }

        /// <summary>
        /// Opens the port using the address, baud rate and column count from a routing record.
        /// </summary>
        public static ResultadoMetodo AbrirPorta(RoteamentoFilaImpressao roteamento)
        {
            return AbrirPorta(roteamento.EnderecoImpressora, 
                              roteamento.VelocidadePortaComunicacao.ToString(), 
                              roteamento.NumeroColunasImpressao);
        }

        public static ResultadoMetodo AbrirPorta(string portaComunicacaoImpressoraNaoFiscal, string velocidadePortaComunicacaoImpressoraNaoFiscal, int? numeroColunasImpressao)
        {
            RetornoImpressoraNaoFiscal retornoAbrirPorta = ImpressoraNaoFiscal.ImpressoraNaoFiscal.AbrirPorta(portaComunicacaoImpressoraNaoFiscal, velocidadePortaComunicacaoImpressoraNaoFiscal, numeroColunasImpressao);
            if (retornoAbrirPorta.SucessoComando)
            {
                // The port counts as configured only if a status read succeeds after opening. An
                // open port whose status read fails is closed again, and printing stays disabled.
                retornoAbrirPorta = ImpressoraNaoFiscal.ImpressoraNaoFiscal.LerStatus();
                if (retornoAbrirPorta.SucessoComando)
                {
                    ImpressoraConfigurada = true;
                }
                else
                {
                    ImpressoraNaoFiscal.ImpressoraNaoFiscal.FecharPorta();
                }

                // A non-empty status description after a successful open is shown to the user as a
                // warning. This is skipped inside GerenciadorTarefas, which has no user to show it
                // to.
                if (retornoAbrirPorta.SucessoComando && !Util.IsNullOrTrimEmpty(retornoAbrirPorta.Descricao) && !CacheDados.ExecutandoAplicativoGerenciadorTarefas)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoAbrirPorta.Descricao, TiposMensagem.Atencao);
                }

                // The result carries the status read's description; on an open failure it carries
                // the driver's own description.
                return new ResultadoMetodo(retornoAbrirPorta.SucessoComando, retornoAbrirPorta.Descricao);
            }
            else
            {
                return new ResultadoMetodo(false, retornoAbrirPorta.Descricao);
            }
        }

        /// <summary>
        /// Uses the queue's width when queue mode is active, a queue is loaded and its width is
        /// positive. In every other case it uses the profile value.
        /// </summary>
        public static Int32 ObterNumeroColunasImpressao()
        {
            if (UsarFilaImpressaoDocumentos && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.NumeroColunasImpressao > 0)
            {
                return Sistema.FilaImpressoesDocumentosPDV.NumeroColunasImpressao;
            }
            else
            {
                return Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GuilhotinaImpressoraNaoFiscalNumeroColunasImpressao));
            }
        }

        /// <summary>
        /// Direct mode only: reads the printer status and shows any non-empty description to the
        /// user as a plain message.
        /// </summary>
        public static void ApresentarMensagemAviso()
        {
            if (!ImpressoraConfigurada) return;

            if (UsarFilaImpressaoDocumentos) return;

            RetornoImpressoraNaoFiscal retornoImpressora = ImpressoraNaoFiscal.ImpressoraNaoFiscal.LerStatus();
            if (retornoImpressora.SucessoComando && !Util.IsNullOrTrimEmpty(retornoImpressora.Descricao))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.Descricao);
            }
        }

        /// <summary>
        /// Closes the port only in direct mode with a configured printer. The configured flag is
        /// not cleared here.
        /// </summary>
        public static ResultadoMetodo EncerrarComunicacaoImpressoraNaoFiscal()
        {
            if (!ImpressoraConfigurada) return new ResultadoMetodo(true);

            if (UsarFilaImpressaoDocumentos)
            {
                return new ResultadoMetodo(true);
            }
            else
            {
                RetornoImpressoraNaoFiscal retornoFechamento = ImpressoraNaoFiscal.ImpressoraNaoFiscal.FecharPorta();

                return new ResultadoMetodo(retornoFechamento.SucessoComando, retornoFechamento.Descricao);
            }
        }

        public static FabricanteImpressoraNaoFiscal FabricanteImpressora
        {
            get
            {
                return ImpressoraNaoFiscal.ImpressoraNaoFiscal.FabricanteImpressora;
            }
        }

        /// <summary>
        /// Closes the port if it is configured, then releases the driver instance, and always
        /// clears the configured flag for the current store.
        /// </summary>
        public static void EncerrarInstanciaImpressora()
        {
            if (ImpressoraConfigurada)
            {
                ImpressoraNaoFiscal.ImpressoraNaoFiscal.FecharPorta();
            }

            ImpressoraNaoFiscal.ImpressoraNaoFiscal.EncerrarInstanciaImpressora();

            ImpressoraConfigurada = false;
        }

        /// <summary>
        /// Uses the application's shared session for the profile and image lookups.
        /// </summary>
        public static void DefinirLogotipo(bool usarComunicacaoDiretaImpressora)
        {
            DefinirLogotipo(Sistema.Sessao, usarComunicacaoDiretaImpressora);
        }
        
        /// <summary>
        /// Prepares the logo image file from the stored images. In direct mode it also loads the
        /// image into the printer. Only when every step succeeds is the file path stored in
        /// Util.ArquivoLogotipoImpressoraNaoFiscal.
        /// </summary>
        public static void DefinirLogotipo(ISession sessao, bool usarComunicacaoDiretaImpressora)
        {
            string arquivoTemporarioLogotipo = string.Empty;
            bool configuracao_LogotipoConfigurado = false;

            ValorPerfil perfilIndicativoLogotipoNaoUtilizado = Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.UtilizarLogotipoImpressorasNaoFiscais, sessao);
            // Profile value "2" turns the logo off. A missing profile or any other value keeps it
            // on, which matches AdicionarLogotipo.
            if (perfilIndicativoLogotipoNaoUtilizado == null || perfilIndicativoLogotipoNaoUtilizado.Valor != "2")
            {
                IList<Melnorel.RenlaZa.Data.Imagem> listaImagens = DAO.RecuperarLista<Melnorel.RenlaZa.Data.Imagem>(sessao);
                if (Util.IsNullOrEmpty(listaImagens))
                {
                    listaImagens = new List<Melnorel.RenlaZa.Data.Imagem>();
                }

                // When no image with the preferred printer-logo id exists, the bundled bitmap from
                // the executable folder is loaded, saved to the database under that id, and added
                // to the list. If the file yields no bytes, nothing is saved.
                if (listaImagens.Count(x => x.Id == (int)TipoArquivoImagem.ImagemPreferencialImpressoraNaoFiscal) == 0)
                {
                    byte[] arquivoLogotipoPadraoImpressoraNaoFiscal = Util.ImagemParaBinario(Path.Combine(Util.PastaExecutavel, "logotipo-sh-imp-nao-fiscal.bmp"));

                    if (arquivoLogotipoPadraoImpressoraNaoFiscal != null && arquivoLogotipoPadraoImpressoraNaoFiscal.Length > 0)
                    {
                        Melnorel.RenlaZa.Data.Imagem logotipoPadraoImpressoraNaoFiscal = new Melnorel.RenlaZa.Data.Imagem { Id = (int)TipoArquivoImagem.ImagemPreferencialImpressoraNaoFiscal, Descricao = Util.GetDescription(TipoArquivoImagem.ImagemPreferencialImpressoraNaoFiscal), Arquivo = arquivoLogotipoPadraoImpressoraNaoFiscal };

                        DAO.Salvar(sessao, logotipoPadraoImpressoraNaoFiscal);

                        listaImagens.Add(logotipoPadraoImpressoraNaoFiscal);
                    }
                }

                if (!Util.IsNullOrEmpty(listaImagens))
                {
                    // The company logo takes priority over the preferred printer logo.
                    // SingleOrDefault throws if the list holds more than one image with the same
                    // id.
                    Melnorel.RenlaZa.Data.Imagem logotipo = listaImagens.SingleOrDefault(x => x.Id == (int)TipoArquivoImagem.ImagemLogomarcaEmpresa);
                    if (logotipo == null)
                    {
                        logotipo = listaImagens.SingleOrDefault(x => x.Id == (int)TipoArquivoImagem.ImagemPreferencialImpressoraNaoFiscal);
                    }

                    if (logotipo != null && logotipo.Arquivo != null)
                    {
                        // The stored bytes are written out to a file. The logo counts as
                        // configured only if a path comes back and that file exists.
                        arquivoTemporarioLogotipo = Util.BinarioParaImagem(logotipo.Arquivo);
                        if (!Util.IsNullOrTrimEmpty(arquivoTemporarioLogotipo) && File.Exists(arquivoTemporarioLogotipo))
                        {
                            configuracao_LogotipoConfigurado = true;
                        }
                    }
                }

                if (configuracao_LogotipoConfigurado)
                {
                    // In direct mode the printer's acceptance decides the outcome. In queue mode a
                    // file that exists is enough.
                    if (usarComunicacaoDiretaImpressora)
                    {
                        configuracao_LogotipoConfigurado = ImpressoraNaoFiscal.ImpressoraNaoFiscal.DefinirLogotipo(arquivoTemporarioLogotipo);
                    }

                    if (configuracao_LogotipoConfigurado)
                    {
                        Util.ArquivoLogotipoImpressoraNaoFiscal = arquivoTemporarioLogotipo;
                    }
                }

            }
            else // Caso haja algum logotipo anterior, deve-se excluí-lo
            {
                if (File.Exists(Path.Combine(Util.PastaExecutavel, Util.NomeArquivoLogotipo)))
                {
                    File.Delete(Path.Combine(Util.PastaExecutavel, Util.NomeArquivoLogotipo));
                }
            }
        }

        /// <summary>
        /// Returns the logo tag pair unless profile value 2 disables logos entirely, or value 1
        /// disables them for CupomNaoFiscal documents. With a line break requested, a CRLF follows
        /// the tags.
        /// </summary>
        public static string AdicionarLogotipo(TipoDocumentoImprimir tipoDocumentoImprimir, bool incluirQuebraDeLinha)
        {
            string result = string.Empty;
            int perfilUtilizarLogotipoImpressorasNaoFiscais = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarLogotipoImpressorasNaoFiscais));
            if (perfilUtilizarLogotipoImpressorasNaoFiscais == 2 || (perfilUtilizarLogotipoImpressorasNaoFiscais == 1 && tipoDocumentoImprimir == TipoDocumentoImprimir.CupomNaoFiscal))
            {
                return result;
            }

            // The activate and deactivate tags are placed side by side, with nothing between them.
            result = Util.TagAtivarImpressaoLogotipo + Util.TagDesativarImpressaoLogotipo;

            if (incluirQuebraDeLinha)
            {
                result += "\r\n";
            }
            
            return result;
        }

        public static string AdicionarLogotipo(TipoDocumentoImprimir tipoDocumentoImprimir)
        {
            return AdicionarLogotipo(tipoDocumentoImprimir, false);
        }

        public static string AdicionarLogotipo()
        {
            return AdicionarLogotipo(TipoDocumentoImprimir.CupomNaoFiscal, false);
        }
    }
}
