/*
 * Builds and sends non-fiscal receipt text to a receipt printer, either directly through the
 * ImpressoraNaoFiscal layer or as tasks for a print queue handled by GerenciadorTarefas.
 * IniciarComunicacaoImpressoraNaoFiscal must run first: it resets and then sets the shared static
 * flags ImpressoraConfigurada and UsarFilaImpressaoDocumentos, and every print method branches on
 * them. Documents are put together as one string from montarTextoAberturaDocumentoNaoFiscal (store
 * header, sequential number, optional logo tag), a body and
 * montarTextoFechamentoDocumentoNaoFiscal. The string is then either queued or printed and
 * followed by EncerrarImpressaoDocumento for paper feed and cut. DefinirLogotipo prepares the logo
 * image files and database rows that the logo tags rely on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.UI.Resources;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Comunicacao com a impressora de cupom não fiscal
    /// </summary>
    public static class ComunicacaoImpressoraNaoFiscal
    {
        #region atributos/propriedades

        /// <summary>
        /// Indica se a impressora foi instanciada e se a comunicacao esta OK
        /// </summary>
        private static bool impressoraUnicaConfigurada = false;
        /// <summary>
        /// Indica se a impressora foi instanciada e se a comunicacao esta OK (1 para cada thread)
        /// </summary>
        private static Dictionary<int, bool> impressoraConfigurada_PorThread;
        private static readonly object lockImpressoraConfigurada_PorThread = new object();
        /// <summary>
        /// Holds the sequential number taken by the most recent header build. Every call to
        /// montarTextoAberturaDocumentoNaoFiscal overwrites it, whether the document is later
        /// queued, printed or fails.
        /// </summary>
        public static int NumeroUltimoDocumentoImpresso
        {
            // Read-only from outside; the only writer is the header builder, which sets it while
            // assembling the text, before anything is sent.
            get { return numeroUltimoDocumentoImpresso; }
        }
        private static int numeroUltimoDocumentoImpresso = 0;


        /// <summary>
        /// Indica se a impressora foi instanciada e se a comunicacao esta OK
        /// </summary>
        public static bool ImpressoraConfigurada
        {
            // In per-thread mode each managed thread has its own flag, so a thread that never ran
            // the setter reads false and its print calls return early as no-ops.
            get
            {
                if (ImpressoraNaoFiscal.ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread)
                {
                    int threadAtualId = Thread.CurrentThread.ManagedThreadId;

                    // Treats a missing or empty dictionary the same as a missing key, so reading
                    // the flag before any thread has set it gives false instead of throwing.
                    lock (lockImpressoraConfigurada_PorThread)
                    {
                        if (Util.IsNullOrEmpty(impressoraConfigurada_PorThread) || !impressoraConfigurada_PorThread.ContainsKey(threadAtualId))
                            return false;

                        return impressoraConfigurada_PorThread[threadAtualId];
                    }
                }

                // In single-instance mode one flag is shared by all threads, so setting it on one
                // thread affects the others.
                return impressoraUnicaConfigurada;
            }
            // The setter follows the same mode switch as the getter; flipping
            // UtilizarInstanciasDiferentesImpressoraPorThread between calls makes the getter read
            // a store the setter did not write.
            set
            {
                if (ImpressoraNaoFiscal.ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread)
                {
                    int threadAtualId = Thread.CurrentThread.ManagedThreadId;

                    // Updates the entry in place or adds it, so setting the flag twice on one
                    // thread never raises a duplicate-key error.
                    lock (lockImpressoraConfigurada_PorThread)
                    {
                        if (impressoraConfigurada_PorThread != null)
                        {
                            if (impressoraConfigurada_PorThread.ContainsKey(threadAtualId))
                                impressoraConfigurada_PorThread[threadAtualId] = value;
                            else
                                impressoraConfigurada_PorThread.Add(threadAtualId, value);
                        }
                        else
                        {
                            // The dictionary is created lazily on the first write in per-thread mode;
                            // until then the getter relies on the null check above.
                            impressoraConfigurada_PorThread = new Dictionary<int, bool>();
                            impressoraConfigurada_PorThread.Add(threadAtualId, value);
                        }
                    }
                }
                else
                {
                    impressoraUnicaConfigurada = value;
                }
            }
        }

        /// <summary>
        /// (True/False) Indica que devem ser utilizadas "Filas de Impressão de Documentos Diversos" para imprimir os documentos
        /// </summary>
        public static bool UsarFilaImpressaoDocumentos = false;

        #endregion
        #region métodos

        #region documento não fiscal

        /// <summary>
        /// Imprime o cabecalho de abertura do documento não fiscal (com sessao padrão).
        /// </summary>
        /// <returns></returns>
        internal static bool ImprimirAberturaDocumentoNaoFiscal()
        {
            // Passes null for both title and initial text, so the header ends at the fixed "no
            // fiscal value" line.
            return ImprimirAberturaDocumentoNaoFiscal(null, null);
        }

        /// <summary>
        /// Imprime o cabecalho de abertura do documento não fiscal.
        /// </summary>
        /// <param name="titulo">Titulo do documento.</param>
        /// <returns></returns>
        internal static bool ImprimirAberturaDocumentoNaoFiscal(string titulo)
        {
            return ImprimirAberturaDocumentoNaoFiscal(titulo, null);
        }

        /// <summary>
        /// Imprime o cabecalho de abertura do documento não fiscal.
        /// </summary>
        /// <param name="titulo">Titulo do documento.</param>
        /// <param name="textoInicial">Texto que será impresso logo apos o cabecalho de abertura.</param>
        /// <returns></returns>
        internal static bool ImprimirAberturaDocumentoNaoFiscal(string titulo, string textoInicial)
        {
            // When no printer was set up, this and the other print methods report success without
            // doing anything, so callers keep going on machines without a receipt printer.
            if (!ImpressoraConfigurada) return true;

            // Building the header uses up a sequential document number even if the print below
            // fails.
            string textoComandoImpressao = montarTextoAberturaDocumentoNaoFiscal(titulo, textoInicial);

            // Envia o comando de impressão para a fila de impressão de documentos
            if (UsarFilaImpressaoDocumentos)
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao);

            // Envia o comando de impressão para a impressora
            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
            // Only prints the header; nothing here feeds or cuts the paper. The caller adds the
            // body and then calls ImprimirFechamentoDocumentoNaoFiscal.
            return retorno.SucessoComando;
        }

        /// <summary>
        /// Imprime o texto de fechamento/finalizacao do documento não fiscal
        /// </summary>
        /// <returns></returns>
        public static bool ImprimirFechamentoDocumentoNaoFiscal()
        {
            if (!ImpressoraConfigurada) return true;

            // This is the closing half of a document opened by ImprimirAberturaDocumentoNaoFiscal;
            // calling it alone prints just a blank line and a dash rule.
            string textoComandoImpressao = montarTextoFechamentoDocumentoNaoFiscal();

            // Envia o comando de impressão para a fila de impressão de documentos
            if (UsarFilaImpressaoDocumentos)
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao);

            // Envia o comando de impressão para a impressora
            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
            // Feed and cut run only after the closing text was accepted, so a failed print does
            // not eject a partial receipt.
            if (retorno.SucessoComando)
                EncerrarImpressaoDocumento();
            return retorno.SucessoComando;
        }

        /// <summary>
        /// Imprime o comprovante de credito/debito digitado ou de estorno de credito/debito do ECF para as ECFs que nao conseguem imprimir o comprovante corretamente
        /// </summary>
        /// <param name="descricaoFormaPgto"></param>
        /// <param name="valorPgto"></param>
        /// <param name="texto"></param>
        /// <param name="aguardarTerminoImpressao_FilaImpressao">Indica se o método deve aguardar o término da impressão quando o mesmo utiliza as Filas de Impressão de Documentos</param>
        /// <returns></returns>
        public static bool ImprimirComprovanteCreditoDebito(string descricaoFormaPgto, double valorPgto, string texto, bool aguardarTerminoImpressao_FilaImpressao)
        {
            // An unconfigured printer returns true before the text is even built, so no sequential
            // number is used up in that case.
            if (!ImpressoraConfigurada) return true;

            // Read once here to test the incoming text for a leading blank line of full printer
            // width.
            int numeroColunasImpressao = ObterNumeroColunasImpressao();

            // The amount uses the current culture's currency format ("c"), so the symbol and
            // decimal separator follow the machine's regional settings.
            string textoInicial = string.Format("Forma de Pagamento: {0}\r\nValor do Pagamento: {1:c}", descricaoFormaPgto, valorPgto);

            string textoComandoImpressao = string.Empty;

            textoComandoImpressao += montarTextoAberturaDocumentoNaoFiscal("COMPROVANTE DE CREDITO E DEBITO", textoInicial);

            // Apenas alguns modelos necessitam de quebra de linha extra
            bool textoComecaComQuebraLinha = false;
            // texto must not be null, because its Length is read. An empty string skips the
            // detection and gets the extra line break below.
            if (texto.Length > 0)
            {
                // Ignora quebras de linha iniciais
                string trimPadraoComprovante = new string(' ', numeroColunasImpressao);
                // A text that starts with exactly one printer width of spaces already begins with
                // a visual blank line; with 48 columns, 48 leading spaces count as a line break.
                if (texto.StartsWith(trimPadraoComprovante))
                    textoComecaComQuebraLinha = true;
                else
                {
                    // Otherwise leading spaces are dropped and only the first remaining character
                    // is checked. "   \r\nCARTAO" counts as starting with a line break, while "
                    // CARTAO" does not.
                    string semEspacosIniciais = texto.TrimStart(' ');
                    if (semEspacosIniciais.Length > 0)
                    {
                        char primeiroCaractere = semEspacosIniciais[0];
                        // The result is false when the text is spaces only, because
                        // semEspacosIniciais is then empty and this line is skipped.
                        textoComecaComQuebraLinha = (primeiroCaractere == '\r' || primeiroCaractere == '\n');
                    }
                }
            }
            // Adds one separating line break only when the slip text does not already begin with
            // one, so the header and slip text are never separated by two blank lines.
            if (!textoComecaComQuebraLinha)
                textoComandoImpressao += "\r\n";

            // The slip text always gets a trailing line break so the closing dash rule starts on
            // its own line.
            textoComandoImpressao += texto + "\r\n";

            textoComandoImpressao += montarTextoFechamentoDocumentoNaoFiscal();

            // Envia o comando de impressão para a impressora ou para a fila de impressão
            if (UsarFilaImpressaoDocumentos)
            {
                // In queue mode the whole document goes as one task, and the wait flag decides
                // whether to block until printing ends. Feed and cut are not called here, since in
                // queue mode EncerrarImpressaoDocumento would return at once anyway.
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao, aguardarTerminoImpressao_FilaImpressao);
            }

            // Direct mode prints the full document in a single command; feed and cut follow only
            // on success.
            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
            if (retorno.SucessoComando)
                EncerrarImpressaoDocumento();
            return retorno.SucessoComando;
        }

        /// <summary>
        /// Monta o texto para imprimir o cabecalho de abertura do documento não fiscal
        /// </summary>
        /// <param name="titulo">Titulo do documento.</param>
        /// <param name="textoInicial">Texto que será impresso logo apos o cabecalho de abertura.</param>
        /// <returns></returns>
        private static string montarTextoAberturaDocumentoNaoFiscal(string titulo, string textoInicial)
        {
            // Every header line below is fitted to this width, so a different column setting
            // changes which of the line-merging choices are used.
            int numeroColunasImpressao = ObterNumeroColunasImpressao();

            // Endereco
            string linhaEndereco = string.Empty;
            // The establishment number is appended only when positive, giving for example "Rua
            // A,120"; zero or negative numbers leave the address as it is.
            if (!Sistema.Empresa.Endereco.IsNullOrTrimEmpty())
            {
                linhaEndereco = Sistema.Empresa.Endereco;
                if (Sistema.Empresa.NumeroEstabelecimento > 0)
                    linhaEndereco += "," + Sistema.Empresa.NumeroEstabelecimento.ToString();
                linhaEndereco = Util.SubstringEx(linhaEndereco, numeroColunasImpressao);
            }

            // Complemento endereco
            string linhaComplemento = string.Empty;
            if (!Sistema.Empresa.Complemento.IsNullOrTrimEmpty())
                linhaComplemento = Util.SubstringEx(Sistema.Empresa.Complemento, numeroColunasImpressao);

            // Bairro
            string linhaBairro = string.Empty;
            if (!Sistema.Empresa.Bairro.IsNullOrTrimEmpty())
                linhaBairro = Util.SubstringEx(Sistema.Empresa.Bairro, numeroColunasImpressao);

            // Cidade/UF
            string linhaCidade = string.Empty;
            // UF is added with a hyphen only when present; when the city name is blank the whole
            // city line is left out, even if UF is set.
            if (Sistema.Empresa.Cidade != null && !Sistema.Empresa.Cidade.Nome.IsNullOrTrimEmpty())
                linhaCidade = Util.SubstringEx(Sistema.Empresa.Cidade.Nome + (Sistema.Empresa.Cidade.UF.IsNullOrTrimEmpty() ? string.Empty : "-" + Sistema.Empresa.Cidade.UF), numeroColunasImpressao);

            // CEP
            string linhaCEP = string.Empty;
            // A CEP of zero or less is treated as not set and produces no line.
            if (Sistema.Empresa.CEP > 0)
                linhaCEP = Util.SubstringEx("CEP:" + Util.FormatarCEP(Sistema.Empresa.CEP.ToString()), numeroColunasImpressao);

            // CNPJ
            string linhaCNPJ = string.Empty;
            // Each tax ID is tested on Util.ObterApenasNumeros of its value, so a value that
            // helper turns blank gives no line. The printed IE and IM text uses the raw value,
            // while the CNPJ goes through Util.FormatarCNPJ.
            if (!Util.ObterApenasNumeros(Sistema.Empresa.CNPJ).IsNullOrTrimEmpty())
                linhaCNPJ = Util.SubstringEx("CNPJ:" + Util.FormatarCNPJ(Sistema.Empresa.CNPJ), numeroColunasImpressao);

            // Inscricao estadual
            string linhaIE = string.Empty;
            if (!Util.ObterApenasNumeros(Sistema.Empresa.InscricaoEstadual).IsNullOrTrimEmpty())
                linhaIE = Util.SubstringEx("IE:" + Sistema.Empresa.InscricaoEstadual, numeroColunasImpressao);

            // Inscricao municipal
            string linhaIM = string.Empty;
            if (!Util.ObterApenasNumeros(Sistema.Empresa.InscricaoMunicipal).IsNullOrTrimEmpty())
                linhaIM = Util.SubstringEx("IM:" + Sistema.Empresa.InscricaoMunicipal, numeroColunasImpressao);

            // Monta o texto
            StringBuilder comandoImpressao = new StringBuilder();

            // The logo part is taken for document type Outros. Under the ImprimeCupomNFCE logo
            // setting it is empty, and AppendLine then leaves a blank first line.
            comandoImpressao.AppendLine(AdicionarLogotipo());

            // The company name is passed through SubstringEx with the column width before
            // centring, so centring works on text that fits the line.
            comandoImpressao.AppendLine(Sistema.Empresa.RazaoSocialOuNomeFantasia.SubstringEx(numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));

            // Se couber na linha, coloca o endereco e o complemento na mesma linha
            if (!linhaEndereco.IsNullOrTrimEmpty() || !linhaComplemento.IsNullOrTrimEmpty())
            {
                // The address and complement share a line when the joined text fits; otherwise
                // each one that is not blank gets its own line.
                string novaLinha = linhaEndereco + (linhaComplemento.IsNullOrTrimEmpty() ? string.Empty : " " + linhaComplemento);
                if (novaLinha.Length <= numeroColunasImpressao)
                    comandoImpressao.AppendLine(novaLinha);
                else
                {
                    if (!linhaEndereco.IsNullOrTrimEmpty())
                        comandoImpressao.AppendLine(linhaEndereco);
                    if (!linhaComplemento.IsNullOrTrimEmpty())
                        comandoImpressao.AppendLine(linhaComplemento);
                }
            }

            // Se couber na linha, coloca o bairro, cidade e cep na mesma linha
            if (!linhaBairro.IsNullOrTrimEmpty() || !linhaCidade.IsNullOrTrimEmpty() || !linhaCEP.IsNullOrTrimEmpty())
            {
                // Three-level fallback for district, city and CEP. With 48 columns, district 20,
                // city 18 and CEP 13 chars give a combined 53 chars, which is too long. District
                // and city (39) fit, so the CEP goes alone on the next line.
                string novaLinha = linhaBairro + (linhaCidade.IsNullOrTrimEmpty() ? string.Empty : " " + linhaCidade) + (linhaCEP.IsNullOrTrimEmpty() ? string.Empty : " " + linhaCEP);
                if (novaLinha.Length <= numeroColunasImpressao)
                    comandoImpressao.AppendLine(novaLinha);
                else
                {
                    /// 1o) Linha 1: Bairro/Cidade    Linha 2: CEP
                    string linha1 = linhaBairro + (linhaCidade.IsNullOrTrimEmpty() ? string.Empty : " " + linhaCidade);
                    if (linha1.Length <= numeroColunasImpressao)
                    {
                        comandoImpressao.AppendLine(linha1);
                        if (!linhaCEP.IsNullOrTrimEmpty())
                            comandoImpressao.AppendLine(linhaCEP);
                    }
                    else
                    {
                        /// 2o) Linha 1: Bairro/CEP      Linha 2: Cidade
                        string linha2 = linhaBairro + (linhaCEP.IsNullOrTrimEmpty() ? string.Empty : " " + linhaCEP);
                        if (linha2.Length <= numeroColunasImpressao)
                        {
                            comandoImpressao.AppendLine(linha2);
                            if (!linhaCidade.IsNullOrTrimEmpty())
                                comandoImpressao.AppendLine(linhaCidade);
                        }
                        else
                        {
                            // 3o) Cada informacao em uma linha
                            if (!linhaBairro.IsNullOrTrimEmpty())
                                comandoImpressao.AppendLine(linhaBairro);
                            if (!linhaCidade.IsNullOrTrimEmpty())
                                comandoImpressao.AppendLine(linhaCidade);
                            if (!linhaCEP.IsNullOrTrimEmpty())
                                comandoImpressao.AppendLine(linhaCEP);
                        }
                    }
                }
            }

            // Se couber na linha, coloca o CNPJ e a Inscricao estadual na mesma linha
            if (!linhaCNPJ.IsNullOrTrimEmpty() || !linhaIE.IsNullOrTrimEmpty() || !linhaIM.IsNullOrTrimEmpty())
            {
                // Tax IDs follow a four-step fallback, and linhasCNPJ_IM marks when one of the
                // two-line layouts has already been written, so later steps are skipped.
                string novaLinha = linhaCNPJ + (linhaIE.IsNullOrTrimEmpty() ? string.Empty : " " + linhaIE) + (linhaIM.IsNullOrTrimEmpty() ? string.Empty : " " + linhaIM);
                if (novaLinha.Length <= numeroColunasImpressao)
                    comandoImpressao.AppendLine(novaLinha);
                else
                {
                    bool linhasCNPJ_IM = false;

                    /// 1o) Linha 1: CNPJ    Linha 2: IE/IM
                    if (!linhaIE.IsNullOrTrimEmpty() && !linhaIM.IsNullOrTrimEmpty())
                    {
                        string linha1 = linhaIE + " " + linhaIM;
                        if (linha1.Length <= numeroColunasImpressao)
                        {
                            if (!linhaCNPJ.IsNullOrTrimEmpty())
                                comandoImpressao.AppendLine(linhaCNPJ);
                            comandoImpressao.AppendLine(linha1);
                            linhasCNPJ_IM = true;
                        }
                    }

                    if (!linhasCNPJ_IM)
                    {
                        /// 2o) Linha 1: CNPJ/IE      Linha 2: IM
                        if (!linhaIE.IsNullOrTrimEmpty())
                        {
                            string linha1 = linhaCNPJ + (linhaIE.IsNullOrTrimEmpty() ? string.Empty : " " + linhaIE);
                            if (linha1.Length <= numeroColunasImpressao)
                            {
                                linhasCNPJ_IM = true;
                                comandoImpressao.AppendLine(linha1);
                                if (!linhaIM.IsNullOrTrimEmpty())
                                    comandoImpressao.AppendLine(linhaIM);
                            }
                        }

                        if (!linhasCNPJ_IM)
                        {
                            /// 3o) Linha 1: CNPJ/IM      Linha 2: IE
                            if (!linhaIM.IsNullOrTrimEmpty())
                            {
                                string linha1 = linhaCNPJ + (linhaIM.IsNullOrTrimEmpty() ? string.Empty : " " + linhaIM);
                                if (linha1.Length <= numeroColunasImpressao)
                                {
                                    linhasCNPJ_IM = true;
                                    comandoImpressao.AppendLine(linha1);
                                    if (!linhaIE.IsNullOrTrimEmpty())
                                        comandoImpressao.AppendLine(linhaIE);
                                }
                            }

                            // The last resort prints each non-blank ID on its own line, so nothing
                            // is dropped even when no pair fits.
                            if (!linhasCNPJ_IM)
                            {
                                // 4o) Cada informacao em uma linha
                                if (!linhaCNPJ.IsNullOrTrimEmpty())
                                    comandoImpressao.AppendLine(linhaCNPJ);
                                if (!linhaIE.IsNullOrTrimEmpty())
                                    comandoImpressao.AppendLine(linhaIE);
                                if (!linhaIM.IsNullOrTrimEmpty())
                                    comandoImpressao.AppendLine(linhaIM);
                            }
                        }
                    }
                }
            }

            comandoImpressao.AppendLine(new string('-', numeroColunasImpressao));

            // Linha para o numero sequencial do documento, terminal e data/hora
            string linhaTerminal = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // On a PDA the numbering key is the terminal number plus 1000, so terminal 3 draws
            // numbers from key 1003 while the receipt still prints "PDA 3". This keeps PDA and PDV
            // counters apart for the same terminal number.
            short terminal = (CacheDados.ExecutandoAplicativoPDA ? (short)(Sistema.NumeroTerminal + 1000) : Sistema.NumeroTerminal);
            // Each header build takes the next controlled sequence value and stores it in the
            // shared field, so one document uses exactly one number per header.
            numeroUltimoDocumentoImpresso = Sistema.ObterNumeroSequencialControlado(TiposNumeroSequencial.DocumentoImpressaoNaoFiscal, terminal);
            string linhaDadosDocumento = string.Format("Doc: {2:000000}  {0} {1}", (CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV"), Sistema.NumeroTerminal, numeroUltimoDocumentoImpresso);
            // The gap fills the line so the date ends at the right margin. "Doc: 000042  PDV 3" is
            // 18 chars and the date 19, so 48 columns leave 11 spaces. If the two parts together
            // are wider than the line, the negative count makes new string throw.
            comandoImpressao.AppendLine(linhaDadosDocumento + new string(' ', numeroColunasImpressao - linhaDadosDocumento.Length - linhaTerminal.Length) + linhaTerminal);

            comandoImpressao.AppendLine(new string('-', numeroColunasImpressao));

            comandoImpressao.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.".CentralizarTexto(numeroColunasImpressao));

            // The title is centred on its own line and is not shortened here.
            if (!titulo.IsNullOrTrimEmpty())
            {
                comandoImpressao.AppendLine(titulo.CentralizarTexto(numeroColunasImpressao));
            }

            // The initial text gets one blank line before it and is appended as is, with any line
            // breaks it already contains.
            if (!textoInicial.IsNullOrTrimEmpty())
            {
                comandoImpressao.AppendLine();
                comandoImpressao.AppendLine(textoInicial);
            }

            // The result ends with a line break, so callers can append the body directly.
            return comandoImpressao.ToString();
        }

        /// <summary>
        /// Monta o texto para imprimir o texto de fechamento do documento não fiscal
        /// </summary>
        /// <returns></returns>
        private static string montarTextoFechamentoDocumentoNaoFiscal()
        {
            // The rule is as wide as the current column setting, so it matches the header's dash
            // lines.
            int numeroColunasImpressao = ObterNumeroColunasImpressao();

            StringBuilder comandoImpressao = new StringBuilder();

            comandoImpressao.AppendLine(new string('-', numeroColunasImpressao));

            // The leading "\r\n" makes sure the dash rule starts on a new line even when the body
            // does not end with a line break.
            return "\r\n" + comandoImpressao.ToString();
        }

        /// <summary>
        /// Imprimi o texto passado em um documento de recebimento não fiscal.
        /// </summary>
        /// <param name="textoComandoImpressao">Texto a ser impresso.</param>
        /// <returns></returns>
        internal static bool ImprimirTextoEmDocumentoNaoFiscal(string textoComandoImpressao)
        {
            // Unlike the other document methods, this one sends the caller's text unchanged: no
            // header, no closing and no feed or cut.
            if (!ImpressoraConfigurada) return true;

            // Envia o comando de impressão para a fila de impressão de documentos
            if (UsarFilaImpressaoDocumentos)
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao);

            // Envia o comando de impressão para a impressora
            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
            // The caller is responsible for calling EncerrarImpressaoDocumento afterwards if the
            // paper should be fed and cut.
            return retorno.SucessoComando;
        }

        /// <summary>
        /// Aciona a guilhotina da impressora caso ela tenha a presença da mesma.
        /// </summary>
        internal static void AcionarGuilhotina(bool corteTotal)
        {
            // With no configured printer the cut request is dropped silently, and the printer
            // layer's result is discarded even when configured.
            if (!ImpressoraConfigurada) return;

            ImpressoraNaoFiscal.ImpressoraNaoFiscal.AcionarGuilhotina(corteTotal);
        }

        /// <summary>
        /// Envia o comando de linhas puladas, e aciona a guilhotina.
        /// Ambos baseados nos perfis configurados.
        /// Resolve o problema de ter que passar as informacoes sobre o acionamento da guilhotina
        /// a cada impressao de documento não fiscal.
        /// Unica excessao que nao obedece ao perfil configurado é na emissao da sangria.
        /// </summary>
        public static RetornoImpressoraNaoFiscal EncerrarImpressaoDocumento()
        {
            // In queue mode feed and cut belong to the process that prints the queued task, so
            // this reports success without reading the profiles.
            if (UsarFilaImpressaoDocumentos)
            {
                // A Fila de Impressão do Documento foi fechada automaticamente pelo sistema solicitante
                return new RetornoImpressoraNaoFiscal(true);
            }

            // Both values come from the generic profile store and are converted with Util.ToInt32;
            // the cut value is cast straight to the enum, so a number outside the defined members
            // is passed on as is.
            int numLinhasPuladas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroLinhasPuladasImpressoraCuponsNaoFiscais_MAIS_1));
            int tipoCorte = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GuilhotinaImpressoraCuponsNaoFiscais));
            TiposCorteGuilhotina tipoCorteGuilhotina = (TiposCorteGuilhotina)tipoCorte;

            return EncerrarImpressaoDocumento(numLinhasPuladas, tipoCorteGuilhotina);
        }

        /// <summary>
        /// Envia o comando de linhas puladas, e aciona a guilhotina.
        /// </summary>
        /// <param name="numeroLinhasPuladas"></param>
        /// <param name="tipoCorte"></param>
        public static RetornoImpressoraNaoFiscal EncerrarImpressaoDocumento(int numeroLinhasPuladas, TiposCorteGuilhotina tipoCorte)
        {
            if (UsarFilaImpressaoDocumentos)
            {
                // A Fila de Impressão do Documento foi fechada automaticamente pelo sistema solicitante
                return new RetornoImpressoraNaoFiscal(true);
            }

            // The default is success, so a call with no printer, zero feed lines and NaoUtilizar
            // reports success without touching the device.
            RetornoImpressoraNaoFiscal retorno = new RetornoImpressoraNaoFiscal()
            {
                SucessoComando = true
            };
            if (!ImpressoraConfigurada) return retorno;

            // Se a quantidade de linhas puladas para a impressao for maior que zero
            if (numeroLinhasPuladas > 0)
            {
                string textoQuebraLinha = string.Empty;
                // Builds one string with the line-break tag repeated numeroLinhasPuladas times;
                // for 3 the printer gets the tag three times in a single command.
                for (int i = 1; i <= numeroLinhasPuladas; i++)
                    textoQuebraLinha += Util.TagQuebraLinha;
                retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoQuebraLinha);
            }

            // When no cut is wanted the feed result is returned; otherwise the feed result is
            // replaced by the cut result, so a failed feed followed by a good cut reports success.
            if (tipoCorte == TiposCorteGuilhotina.NaoUtilizar) return retorno;

            // Total selects a full cut; any other value except NaoUtilizar asks for a partial cut.
            return ImpressoraNaoFiscal.ImpressoraNaoFiscal.AcionarGuilhotina(tipoCorte == TiposCorteGuilhotina.Total ? true : false);
        }

        /// <summary>
        /// Imprime o relatorio gerencial ECF.
        /// </summary>
        /// <param name="titulo"></param>
        /// <param name="texto">Texto que será impresso no relatorio.</param>
        /// <param name="msgErro">Mensagem de erro em caso dele ocorrer.</param>
        /// <returns></returns>
        public static bool ImprimirRelatorioGerencial(string titulo, string texto, out string msgErro)
        {
            // Calls the full overload without waiting for the print queue to finish.
            return ImprimirRelatorioGerencial(titulo, texto, out msgErro, false);
        }
        /// <summary>
        /// Imprime o relatorio gerencial ECF.
        /// </summary>
        /// <param name="titulo"></param>
        /// <param name="texto">Texto que será impresso no relatorio.</param>
        /// <param name="msgErro">Mensagem de erro em caso dele ocorrer.</param>
        /// <param name="aguardarTerminoImpressao_FilaImpressao">Indica se o método deve aguardar o término da impressão quando o mesmo utiliza as Filas de Impressão de Documentos</param>
        /// <returns></returns>
        public static bool ImprimirRelatorioGerencial(string titulo, string texto, out string msgErro, bool aguardarTerminoImpressao_FilaImpressao)
        {
            // msgErro is always null on return; failures show only in the boolean result.
            msgErro = null;

            if (!ImpressoraConfigurada) return true;

            string textoComandoImpressao = string.Empty;

            // An empty initial text leaves the header ending at the title. The "\r\n" adds a blank
            // line before the report body.
            textoComandoImpressao += montarTextoAberturaDocumentoNaoFiscal(titulo, string.Empty) + "\r\n";

            // The body is appended without a trailing break; the closing text starts with its own
            // line break to cover that.
            textoComandoImpressao += texto;

            textoComandoImpressao += montarTextoFechamentoDocumentoNaoFiscal();

            // Envia o comando de impressão para a impressora ou para a fila de impressão
            if (UsarFilaImpressaoDocumentos)
            {
                // Queue mode returns the task-creation result and does not feed or cut here.
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao, aguardarTerminoImpressao_FilaImpressao);
            }

            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
            if (retorno.SucessoComando)
                EncerrarImpressaoDocumento();
            return retorno.SucessoComando;
        }

        /// <summary>
        /// Imprime o comprovante de pagamentos
        /// </summary>
        /// <param name="pagamentos"></param>
        /// <param name="msgErro"></param>
        public static bool ImprimirComprovanteOperacaoNaoFiscal(string descricaoTotalizadorNaoFiscal, double valor, List<Data.Pagamento> pagamentos, out string msgErro)
        {
            // The width is read before the configured check, so it is looked up even when the
            // method then returns early.
            int numeroColunasImpressao = ObterNumeroColunasImpressao();

            msgErro = null;

            if (!ImpressoraConfigurada) return true;

            string textoComandoImpressao = string.Empty;

            // The header is built with no title and no initial text, and a blank line is added
            // before the totals.
            textoComandoImpressao += montarTextoAberturaDocumentoNaoFiscal(null, null) + "\r\n";

            string desc1 = descricaoTotalizadorNaoFiscal;
            string val = valor.ToString("0.00");
            // The description sits on the left and the amount on the right. With 48 columns,
            // "RECEBIMENTO" (11) and "150.00" (6) get 31 spaces between them. A description plus
            // amount wider than the line makes the space count negative, and new string throws.
            textoComandoImpressao += string.Format("{0}{1}{2}", desc1, new string(' ', numeroColunasImpressao - desc1.Length - val.Length), val) + "\r\n";

            // A null or empty payment list skips the dash rule, the payment lines and the change
            // line, leaving only the total line.
            if (!Util.IsNullOrEmpty(pagamentos))
            {
                // linha com tracos
                string linhaTracos = "--------------------";
                // The 20-dash rule is right-aligned, with 28 leading spaces at 48 columns, so it
                // sits under the amount column.
                textoComandoImpressao += string.Format("{0}{1}\r\n", new string(' ', numeroColunasImpressao - linhaTracos.Length), linhaTracos);

                double totROT = 0;
                foreach (Data.Pagamento pgto in pagamentos)
                {
                    // Each payment line is 39 chars: a 30-char description (padded or shortened),
                    // two spaces and a 7-char amount padded on the left. It is pushed right by the
                    // remaining width, 9 spaces at 48 columns and 3 at 42.
                    string desc = Util.SubstringEx(pgto.FormaPagamento.Descricao.PadRight(30), 30);
                    string espaco = "  ";
                    string valorPgto = pgto.Valor.ToString("0.00").PadLeft(7);
                    textoComandoImpressao += string.Format("{0}{1}{2}{3}", new string(' ', numeroColunasImpressao - desc.Length - valorPgto.Length - espaco.Length), desc, espaco, valorPgto) + "\r\n";

                    // Change values are summed over all payments and rounded to two decimals at
                    // each step, so floating-point remainders do not grow across many payments.
                    totROT = Math.Round(totROT + pgto.ValorTroco, 2);
                }

                // The change line appears only when the total is positive. "Troco", two spaces and
                // a 7-char value take 14 chars, leaving 34 leading spaces at 48 columns.
                if (totROT > 0)
                {
                    string desc = "Troco";
                    string espaco = "  ";
                    string valorTroco = totROT.ToString("0.00").PadLeft(7);
                    textoComandoImpressao += string.Format("{0}{1}{2}{3}", new string(' ', numeroColunasImpressao - desc.Length - valorTroco.Length - espaco.Length), desc, espaco, valorTroco) + "\r\n";
                }
            }

            textoComandoImpressao += montarTextoFechamentoDocumentoNaoFiscal();

            // The "no fiscal value" notice is printed a second time, after the closing rule and
            // without a final line break.
            textoComandoImpressao += "\r\nESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.";

            // Envia o comando de impressão para a fila de impressão de documentos
            if (UsarFilaImpressaoDocumentos)
            {
                // This queue call uses the overload without the wait flag, unlike the credit/debit
                // slip and management report.
                return GerenciadorTarefas.CriarTarefaImpressaoDocumento(textoComandoImpressao);
            }

            // Envia o comando de impressão para a impressora
            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(textoComandoImpressao);
            if (retorno.SucessoComando)
                EncerrarImpressaoDocumento();
            return retorno.SucessoComando;
        }

        #endregion

        #region métodos gerais de comunicação com a impressora

        /// <summary>
        /// Imprime o texto para a impressora não fiscal.
        /// </summary>
        /// <param name="texto">Texto que será impresso.</param>
        public static RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            // In queue mode raw text is not sent anywhere; success is returned so callers written
            // for direct printing do not fail.
            if (UsarFilaImpressaoDocumentos)
            {
                // A Fila de Impressão do Documento não permite acesso direto a impressora
                return new RetornoImpressoraNaoFiscal(true);
            }

            return ImpressoraNaoFiscal.ImpressoraNaoFiscal.ImprimirTexto(texto);
        }

        /// <summary>
        /// Le o status da impressora ñaõ fiscal.
        /// </summary>
        /// <returns>Mensagem do status.</returns>
        public static RetornoImpressoraNaoFiscal LerStatus()
        {
            // In queue mode no status can be read, and a success result with no description is
            // returned instead.
            if (UsarFilaImpressaoDocumentos)
            {
                // A Fila de Impressão do Documento não permite acesso direto a impressora
                return new RetornoImpressoraNaoFiscal(true);
            }

            return ImpressoraNaoFiscal.ImpressoraNaoFiscal.LerStatus();

        }

        /// <summary>
        /// Inicia a comunicação com a impressora não fiscal.
        /// </summary>
        public static ResultadoMetodo IniciarComunicacaoImpressoraNaoFiscal()
        {
            // Passing nulls lets the printer layer and the profiles supply the manufacturer, port,
            // speed and column settings.
            return IniciarComunicacaoImpressoraNaoFiscal(null, null, null, null);
        }

        /// <summary>
        /// Inicia a comunicação com a impressora não fiscal.
        /// </summary>
        /// <param name="roteamento">Dados do roteamento para carga da impressora.</param>
        public static ResultadoMetodo IniciarComunicacaoImpressoraNaoFiscal(RoteamentoFilaImpressao roteamento)
        {
            // Converts the routing record into the full overload's parameters: the numeric printer
            // type is cast to the manufacturer enum and the port speed becomes a string.
            return IniciarComunicacaoImpressoraNaoFiscal((FabricanteImpressoraNaoFiscal)roteamento.TipoImpressora, roteamento.EnderecoImpressora, roteamento.VelocidadePortaComunicacao.ToString(), roteamento.NumeroColunasImpressao);
        }

        /// <summary>
        /// Inicia a comunicação com a impressora não fiscal.
        /// </summary>
        /// <param name="fabricante">Marca da impressora.</param>
        /// <param name="portaComunicacaoImpressoraNaoFiscal">Porta de comunicação à qual a impressora está ligada.</param>
        /// <param name="velocidadePortaComunicacaoImpressoraNaoFiscal">Velocidade da porta de comunicação à qual a impressora está ligada.</param>
        public static ResultadoMetodo IniciarComunicacaoImpressoraNaoFiscal(FabricanteImpressoraNaoFiscal? fabricante, string portaComunicacaoImpressoraNaoFiscal, string velocidadePortaComunicacaoImpressoraNaoFiscal, int? numeroColunasImpressao)
        {
            // Both flags and the PDV queue are cleared first, so any early return below leaves the
            // module unconfigured. Print methods then return true without printing.
            ImpressoraConfigurada = false;
            UsarFilaImpressaoDocumentos = false;
            Sistema.FilaImpressoesDocumentosPDV = null;

            bool utilizarComunicacaoDiretaImpressao = false;
            bool utilizarFilasImpressaoDocumentos = false;

            // Nao valida a configuracao de utilizacao de filas de impressao
            // no caso de execucao dentro do aplicativo gerenciador de tarefas,
            // pois isso delegaria para o gerenciador de tarefas esse controle
            if (CacheDados.ExecutandoAplicativoGerenciadorTarefas)
            {
                utilizarComunicacaoDiretaImpressao = true;
            }
            else
            {
                // The setting Utilizar selects direct printer communication here, and
                // Utilizar_Nao_Utilizar_Impressora_Fisica selects queue mode. Any other value
                // enables neither and ends at the final error result.
                int utilizar = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImpressaoNaoFiscal_UtilizarFilasImpressaoDocumentos));
                if (utilizar == (int)TiposUtilizacaoFilasImpressaoDocumentos.Utilizar)
                {
                    utilizarComunicacaoDiretaImpressao = true;
                }
                else if (utilizar == (int)TiposUtilizacaoFilasImpressaoDocumentos.Utilizar_Nao_Utilizar_Impressora_Fisica)
                {
                    utilizarFilasImpressaoDocumentos = true;
                }
            }



            if (utilizarComunicacaoDiretaImpressao)
            {
                // Instancia a impressora desejada
                if (!ImpressoraNaoFiscal.ImpressoraNaoFiscal.InstanciarComunicacaoImpressoraNaoFiscal(fabricante))
                {
                    return new ResultadoMetodo(false, "A marca/modelo da impressora configurada não foi reconhecida!");
                }
                else if (ImpressoraNaoFiscal.ImpressoraNaoFiscal.FabricanteImpressora == FabricanteImpressoraNaoFiscal.NenhumaConfigurada)
                {
                    return new ResultadoMetodo(true);
                }

                // Roda a rotina de inicializacao
                if (!CacheDados.ExecutandoAplicativoGerenciadorTarefas)
                    numeroColunasImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImpressoraCuponsNaoFiscais_NumeroColunasImpressao));
                ResultadoMetodo retorno = AbrirPorta(portaComunicacaoImpressoraNaoFiscal, velocidadePortaComunicacaoImpressoraNaoFiscal, numeroColunasImpressao);
                // The logo is loaded into the printer only after the port opened and the status
                // read succeeded, and never inside the task manager.
                if (retorno.Sucesso && !CacheDados.ExecutandoAplicativoGerenciadorTarefas)
                    DefinirLogotipo(true);

                return retorno;
            }

            if (utilizarFilasImpressaoDocumentos)
            {
                // A missing or non-positive queue code skips the lookup and leaves the queue null,
                // which leads to the error just below.
                int idFilaImpressaoDocumentosPDV = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FilaImpressaoDocumentos_Codigo));
                if (idFilaImpressaoDocumentosPDV > 0)
                    Sistema.FilaImpressoesDocumentosPDV = DAO.RecuperarUnico<FilaImpressao>(idFilaImpressaoDocumentosPDV);

                if (Sistema.FilaImpressoesDocumentosPDV == null)
                {
                    return new ResultadoMetodo(false, "Não foi configurada uma fila de impressão válida");
                }

                // An inactive queue is cleared before returning, so queue mode is never left
                // half-set after a failure.
                if (!Sistema.FilaImpressoesDocumentosPDV.Ativa)
                {
                    string mensagemErro = string.Format("{0} - {1}\r\n\r\nEssa fila de impressão está inativa.\r\nPor favor, configure outra fila.", Sistema.FilaImpressoesDocumentosPDV.Id, Sistema.FilaImpressoesDocumentosPDV.Descricao);
                    Sistema.FilaImpressoesDocumentosPDV = null;
                    return new ResultadoMetodo(false, mensagemErro);
                }

                // A queue that fails the pending-jobs check is also cleared and reported with its
                // id and description.
                if (!GerenciadorTarefas.VerificarSituacaoFilaImpressaoPDV())
                {
                    string mensagemErro = string.Format("{0} - {1}\r\n\r\nO limite de impressões pendentes foi atingido nessa fila.\r\nPor favor, verifique se há algum problema com a impressora.", Sistema.FilaImpressoesDocumentosPDV.Id, Sistema.FilaImpressoesDocumentosPDV.Descricao);
                    Sistema.FilaImpressoesDocumentosPDV = null;
                    return new ResultadoMetodo(false, mensagemErro);
                }

                numeroColunasImpressao = Sistema.FilaImpressoesDocumentosPDV.NumeroColunasImpressao;
                if (numeroColunasImpressao < 42)
                    numeroColunasImpressao = 48;
                Util.GerarLog(TiposLog.Impressora, "Configurada a fila de impressão " + Sistema.FilaImpressoesDocumentosPDV.ToString() + " - " + Sistema.FilaImpressoesDocumentosPDV.Descricao);

                // Both flags are set only after all checks pass; ImpressoraConfigurada must be
                // true too, or the print methods would return before reaching the queue branch.
                UsarFilaImpressaoDocumentos = true;
                ImpressoraConfigurada = true;
                // In queue mode the logo files are prepared and the path recorded, but nothing is
                // sent to a device.
                DefinirLogotipo(false);

                return new ResultadoMetodo(true);
            }

            return new ResultadoMetodo(false, "Não foi configurado um tipo de comunicação com a impressora não-fiscal");
        }

        /// <summary>
        /// Abre porta de comunicação com a impressora não fiscal.
        /// </summary>
        /// <param name="roteamento">Dados do roteamento para carga da impressora.</param>
        public static ResultadoMetodo AbrirPorta(RoteamentoFilaImpressao roteamento)
        {
            // Uses only the address, speed and columns from the routing record, without choosing
            // or creating a printer instance.
            return AbrirPorta(roteamento.EnderecoImpressora, roteamento.VelocidadePortaComunicacao.ToString(), roteamento.NumeroColunasImpressao);
        }


        /// <summary>
        /// Abre porta de comunicação com a impressora fiscal.
        /// </summary>
        /// <param name="portaComunicacaoImpressoraNaoFiscal">Porta de comunicação à qual a impressora está ligada.</param>
        /// <param name="velocidadePortaComunicacaoImpressoraNaoFiscal">Velocidade da porta de comunicação à qual a impressora está ligada.</param>
        public static ResultadoMetodo AbrirPorta(string portaComunicacaoImpressoraNaoFiscal, string velocidadePortaComunicacaoImpressoraNaoFiscal, int? numeroColunasImpressao)
        {
            // Tenta abrir a porta
            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.AbrirPorta(portaComunicacaoImpressoraNaoFiscal, velocidadePortaComunicacaoImpressoraNaoFiscal, numeroColunasImpressao);

            // Se conseguiu abrir a porta
            if (retorno.SucessoComando)
            {
                // Leitura de status da impressora
                retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.LerStatus();
                // The configured flag is set only when both opening the port and reading status
                // succeed. A port that opens but gives a bad status is closed again and leaves the
                // flag as it was, and IniciarComunicacaoImpressoraNaoFiscal has already cleared it
                // by then.
                if (retorno.SucessoComando) ImpressoraConfigurada = true;
                else ImpressoraNaoFiscal.ImpressoraNaoFiscal.FecharPorta();

                // Apresenta o texto de status
                if (retorno.SucessoComando && !retorno.Descricao.IsNullOrTrimEmpty() && !CacheDados.ExecutandoAplicativoGerenciadorTarefas)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno.Descricao, TiposMensagem.Informacao);

                return new ResultadoMetodo(retorno.SucessoComando, retorno.Descricao);
            }
            else
            {
                // When the port does not open, the status is not read and the configured flag is
                // left unchanged.
                return new ResultadoMetodo(false, retorno.Descricao);
            }
        }

        /// <summary>
        /// Retornar o numero de colunas de impressão
        /// </summary>
        /// <returns></returns>
        public static int ObterNumeroColunasImpressao()
        {
            /// Se esta sendo impresso o comprovante de credito/debito utilizando a impressora do POS, utiliza a quantidade de colunas configurada para o POS
            if (ComunicacaoECF.Console && PDV.PreVendaTEFAtual != null && PDV.PreVendaTEFAtual.ImpressaoViaPOS)
                return Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImpressaoNaoFiscal_NumeroColunas));

            // Se esta utilizando Filas de Impressao de Documentos, utiliza a quantidade de colunas configurada na Fila de Impressao (caso a mesma nao tenha sido configurada, usa a configuracao do Perfil 280)
            if (UsarFilaImpressaoDocumentos && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.NumeroColunasImpressao > 0)
                return Sistema.FilaImpressoesDocumentosPDV.NumeroColunasImpressao;

            // Se nenhum dos casos acima tem o numero de colunas a seguir, utiliza o perfil 280
            return Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImpressoraCuponsNaoFiscais_NumeroColunasImpressao));
        }

        /// <summary>
        /// le o status da impressora e apresenta para o usuario
        /// </summary>
        public static void ApresentarMensagemAviso()
        {
            // Nothing is shown when no printer is set up or in queue mode, because no device is
            // reachable directly.
            if (!ImpressoraConfigurada) return;
            if (UsarFilaImpressaoDocumentos) return;

            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.LerStatus();
            if (retorno.SucessoComando && !retorno.Descricao.IsNullOrTrimEmpty())
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno.Descricao);
        }

        /// <summary>
        /// Encerra a comunicação com a impressora não fiscal.
        /// </summary>
        public static ResultadoMetodo EncerrarComunicacaoImpressoraNaoFiscal()
        {
            // Closes the port only in direct mode with a configured printer. ImpressoraConfigurada
            // is left as it is; EncerrarInstanciaImpressora is the one that clears it.
            if (!ImpressoraConfigurada) return new ResultadoMetodo(true);
            if (UsarFilaImpressaoDocumentos) return new ResultadoMetodo(true);

            RetornoImpressoraNaoFiscal retorno = ImpressoraNaoFiscal.ImpressoraNaoFiscal.FecharPorta();
            return new ResultadoMetodo(retorno.SucessoComando, retorno.Descricao);
        }

        /// <summary>
        /// Sobrecarga para retorna o Fabricante da Impressora.
        /// Necessario para separar os subtipos de Impressoras de cheques de marcas diferentes.
        /// Ex.: EPSON / TERMICA / SH
        /// </summary>
        public static FabricanteImpressoraNaoFiscal FabricanteImpressora
        {
            get
            {
                // Passes through the manufacturer held by the printer layer, which
                // InstanciarComunicacaoImpressoraNaoFiscal sets.
                return ImpressoraNaoFiscal.ImpressoraNaoFiscal.FabricanteImpressora;
            }
        }

        /// <summary>
        /// Encerra a instancia atual da impressora.
        /// </summary>
        public static void EncerrarInstanciaImpressora()
        {
            // The port is closed only if it was set up; the instance is always released and the
            // flag cleared, so a new IniciarComunicacaoImpressoraNaoFiscal starts from scratch.
            if (ImpressoraConfigurada)
                ImpressoraNaoFiscal.ImpressoraNaoFiscal.FecharPorta();
            ImpressoraNaoFiscal.ImpressoraNaoFiscal.EncerrarInstanciaImpressora();
            ImpressoraConfigurada = false;
        }

        #endregion

        #region logotipo impressora nao-fiscal

        public static void DefinirLogotipo(bool usarComunicacaoDiretaImpressora)
        {
            // Uses the application's shared NHibernate session for the image lookups and saves.
            DefinirLogotipo(Sistema.Sessao, usarComunicacaoDiretaImpressora);
        }
        public static void DefinirLogotipo(ISession sessao, bool usarComunicacaoDiretaImpressora)
        {
            // Holds the logo file path, and stays empty unless a logo image is found and written
            // to disk.
            string pathArquivoLogoEXBMPNaotFiscal = string.Empty;

            bool impressaoCorretaLogotipo = false;

            // A missing profile value counts as "print the logo"; only an explicit NaoImprime
            // value takes the delete branch.
            ValorPerfil statusImpressaoLogotipo = Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.ImpressaoLogotipo, sessao);
            if (statusImpressaoLogotipo == null || statusImpressaoLogotipo.Valor != ((int)TiposImpressaoLogotipo.NaoImprime).ToString())
            {
                // Recupera as imagens
                IList<Imagem> imagens = DAO.RecuperarLista<Imagem>(sessao);
                // The fallback to an empty list lets the seeding steps below add new images even
                // when the table has none.
                if (Util.IsNullOrEmpty(imagens)) imagens = new List<Imagem>();

                // Fabricante SH e versao 3.2 ou inferior - Logo impresso = arquivo logotipo-sh-imp-nao-fiscal.bmp
                if (imagens.Count(x => x.Id == (int)TipoArquivoImagem.LogoImpressoraNaoFiscal_Versao3_2OuInferior) == 0)
                {
                    // Busca na pasta do CF
                    byte[] logoEXBMPNaotFiscal = Util.ImagemParaBinario(Path.Combine(Util.PastaExecutavel, "logotipo-sh-imp-nao-fiscal.bmp"));

                    // Guarda o arquivo sh na base de dados
                    if (logoEXBMPNaotFiscal != null && logoEXBMPNaotFiscal.Length > 0)
                    {
                        Imagem imagem = new Imagem()
                        {
                            Id = (int)TipoArquivoImagem.LogoImpressoraNaoFiscal_Versao3_2OuInferior,
                            Descricao = TipoArquivoImagem.LogoImpressoraNaoFiscal_Versao3_2OuInferior.GetDescription(),
                            Arquivo = logoEXBMPNaotFiscal
                        };
                        DAO.Salvar(sessao, imagem);

                        imagens.Add(imagem);
                    }
                }

                // Fabricante SH e versao 3.3 ou superior - So utiliza o texto "++E+XB21;"
                if (imagens.Count(x => x.Id == (int)TipoArquivoImagem.TextoDoRodape) == 0)
                {
                    // Guarda a imagem do texto na pasta do CF
                    string arquivoJPGTextoRodape = Path.Combine(Util.PastaExecutavel, Util.NomeArquivoLogoRodape);
                    // Any old copy is deleted first so the file read back is the one just saved
                    // from the resources.
                    if (File.Exists(arquivoJPGTextoRodape))
                        File.Delete(arquivoJPGTextoRodape);
                    Image textoRodape = UI.Resources.Files.GetImageFile(Util.NomeArquivoLogoRodape);
                    if (textoRodape != null)
                    {
                        textoRodape.Save(arquivoJPGTextoRodape);

                        // Guarda o arquivo na base de dados
                        byte[] textoRodapeJPG = Util.ImagemParaBinario(arquivoJPGTextoRodape);
                        if (textoRodapeJPG != null && textoRodapeJPG.Length > 0)
                        {
                            Imagem imagem = new Imagem()
                            {
                                Id = (int)TipoArquivoImagem.TextoDoRodape,
                                Descricao = TipoArquivoImagem.TextoDoRodape.GetDescription(),
                                Arquivo = textoRodapeJPG
                            };
                            DAO.Salvar(sessao, imagem);

                            imagens.Add(imagem);
                        }
                    }
                }

                if (!Util.IsNullOrEmpty(imagens))
                {
                    // Verifica se encontra o logotipo da Beltaro
                    /// 1o) Imagem com ID = 2
                    /// 2o) Imagem com ID = 1
                    Imagem imagemLogotipo = imagens.SingleOrDefault(x => x.Id == (int)TipoArquivoImagem.LogotipoBeltaro);
                    if (imagemLogotipo == null)
                        imagemLogotipo = imagens.SingleOrDefault(x => x.Id == (int)TipoArquivoImagem.LogoImpressoraNaoFiscal_Versao3_2OuInferior);
                    if (imagemLogotipo != null && imagemLogotipo.Arquivo != null)
                    {
                        // The chosen image's bytes are written to a file named
                        // Util.NomeArquivoLogotipo. The logo counts as found only when a path
                        // comes back and the file exists.
                        pathArquivoLogoEXBMPNaotFiscal = Util.BinarioParaImagem(imagemLogotipo.Arquivo, Util.NomeArquivoLogotipo);
                        if (!pathArquivoLogoEXBMPNaotFiscal.IsNullOrTrimEmpty() && File.Exists(pathArquivoLogoEXBMPNaotFiscal))
                            impressaoCorretaLogotipo = true;
                    }

                    // Verifica se o arquivo do texto do rodape existe e, se nao existir, salva
                    if (!File.Exists(Util.NomeArquivoLogoRodape))
                    {
                        Imagem imagemTextoRodape = imagens.SingleOrDefault(x => x.Id == (int)TipoArquivoImagem.TextoDoRodape);
                        if (imagemTextoRodape != null && imagemTextoRodape.Arquivo != null)
                            Util.BinarioParaImagem(imagemTextoRodape.Arquivo, Util.NomeArquivoLogoRodape);
                    }
                }

                // se encontrou logo, define na impressora
                if (impressaoCorretaLogotipo)
                {
                    // In direct mode the printer must accept the logo file. In queue mode the
                    // file's existence is enough, and the path is recorded without sending it.
                    if (usarComunicacaoDiretaImpressora)
                        impressaoCorretaLogotipo = ImpressoraNaoFiscal.ImpressoraNaoFiscal.DefinirLogotipo(pathArquivoLogoEXBMPNaotFiscal);

                    // se imprimiu o logo, seta na variavel da classe Util a localizacao do logotipo
                    if (impressaoCorretaLogotipo)
                        Util.ArquivoLogotipoImpressoraNaoFiscal = pathArquivoLogoEXBMPNaotFiscal;
                }
            }
            else
            {
                // With logo printing switched off, the logo file in the executable folder is
                // removed; the database rows are kept.
                if (File.Exists(Path.Combine(Util.PastaExecutavel, Util.NomeArquivoLogotipo))) File.Delete(Path.Combine(Util.PastaExecutavel, Util.NomeArquivoLogotipo));
            }

        }

        /// <summary>
        /// Adiciona logotipo ao comaando de texto para impressao, dependendo do perfil 405.
        /// </summary>
        public static string AdicionarLogotipo(TipoDocumentoImprimir tipoDocumentoImprimir, bool incluirQuebraDeLinha)
        {
            string logo = string.Empty;
            // The logo setting is read each time, so changing the profile affects the next
            // document without a restart.
            int perfil405 = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImpressaoLogotipo));

            // No logo for NaoImprime. Under ImprimeCupomNFCE the logo is kept only for document
            // types other than Outros, so the non-fiscal header, which asks for Outros, prints
            // none.
            if (perfil405 == (int)TiposImpressaoLogotipo.NaoImprime || (perfil405 == (int)TiposImpressaoLogotipo.ImprimeCupomNFCE && tipoDocumentoImprimir == TipoDocumentoImprimir.Outros)) return logo;

            // Only the on/off tag pair is sent; the printer layer prints the image already stored
            // by DefinirLogotipo when it handles these tags.
            logo = Util.TagAtivarImpressaoLogotipo + Util.TagDesativarImpressaoLogotipo;
            if (incluirQuebraDeLinha) logo += "\r\n";
            return logo;
        }

        /// <summary>
        /// Adiciona logotipo ao comaando de texto para impressao, dependendo do perfil 405.
        /// </summary>
        public static string AdicionarLogotipo(TipoDocumentoImprimir tipoDocumentoImprimir)
        {
            return AdicionarLogotipo(tipoDocumentoImprimir, false);
        }

        /// <summary>
        /// Adiciona logotipo ao comaando de texto para impressao, dependendo do perfil 405.
        /// </summary>
        public static string AdicionarLogotipo()
        {
            // This overload is the one the non-fiscal header uses: document type Outros with no
            // extra line break.
            return AdicionarLogotipo(TipoDocumentoImprimir.Outros, false);
        }

        public static string AdicionarLogoBeltaroComDetalhesRodape()
        {
            // Wraps whatever the printer layer returns for the footer image between the image on
            // and off tags, ready to be appended to a print command.
            string logo = ImpressoraNaoFiscal.ImpressoraNaoFiscal.DefineImagemComTextoRodape();
            string command = Util.TagAtivarImpressaoImagem + logo + Util.TagDesativarImpressaoImagem;
            return command;
        }

        #endregion

        #endregion
    }
}
