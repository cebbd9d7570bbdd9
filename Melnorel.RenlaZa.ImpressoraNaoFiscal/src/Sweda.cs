/*
 * Adapts the generic non-fiscal printer interface to a native print library reached through the
 * SWEDA class. AbrirPorta must run first. On its first call for an instance it copies the native
 * DLLs and Conversor.ini next to the executable and into the system directory. It then writes the
 * port settings into Conversor.ini and asks the library to find the port, and on every call it
 * also sets the column count and compressed mode that printing uses later. ImprimirTexto passes
 * text through a fixed chain of private rewrites that turn the application's tags into the
 * library's tag language, then sends it in blocks.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    internal class Sweda : IImpressoraNaoFiscal
    {
        #region Variáveis

        /// <summary>
        /// Set after the first successful copy, so later AbrirPorta calls on the same instance skip
        /// all file copying.
        /// </summary>
        private bool copiouArquivos = false;
        /// <summary>
        /// Read on each successful AbrirPorta from whether ImpComp.cfg exists in the executable
        /// folder; when true, every printed block is wrapped in compressed tags.
        /// </summary>
        private bool impressaoComprimidaAtiva = false;
        /// <summary>
        /// Column width used to find full blank lines and to split the SAT access key; it stays 42
        /// until AbrirPorta replaces it with the caller's value.
        /// </summary>
        private int numeroColunas = 42;
        /// <summary>
        /// Stays false when the edit fails, so the next AbrirPorta tries again; once true, later
        /// calls with a different port do not rewrite Conversor.ini.
        /// </summary>
        private bool editouArquivoINI = false;
        /// <summary>
        /// True only while the last DefinirLogotipo call loaded its bitmap; ImprimirTexto prints
        /// the stored logo only when this is set.
        /// </summary>
        private bool definiuLogotipo = false;

        /// <summary>
        /// Hold the latest native return code and its translated message; every public method
        /// overwrites them, so they carry no per-call history.
        /// </summary>
        private int ret;
        private string msgErro;

        #endregion

        #region Construtor e métodos privados

        /// <summary>
        /// Makes sure the native DLLs and Conversor.ini are present in the executable folder,
        /// taking them from ..\Config (resolved against the current working directory) and also
        /// copying them into the system directory. It fails when a file is in neither Config nor
        /// the executable folder, or when a DLL stays missing from the executable folder because
        /// its copy failed; the other copy exceptions are swallowed.
        /// </summary>
        private ResultadoMetodo copiarArquivosNecessarios()
        {
            string pastaConfig = "..\\Config";
            string pastaExecutavel = Util.PastaExecutavel;
            string pastaSystem32 = Environment.SystemDirectory;

            List<string> listaArquivos = new List<string>();
            listaArquivos.Add("iconv.dll");
            listaArquivos.Add("libxml2.dll");
            listaArquivos.Add("msvcp100.dll");
            listaArquivos.Add("msvcr100.dll");
            listaArquivos.Add("SI300.dll");
            listaArquivos.Add("zlib1.dll");

            // For each DLL, a copy in the executable folder alone passes the check; both copies
            // below are still attempted, and their exceptions are ignored while the executable
            // folder holds the file.
            foreach (string nomeArquivo in listaArquivos)
            {
                if (!File.Exists(pastaConfig + "\\" + nomeArquivo))
                {
                    if (!File.Exists(pastaExecutavel + "\\" + nomeArquivo))
                        return new ResultadoMetodo(false, "O arquivo '" + nomeArquivo.ToUpper() + "', necessário para o funcionamento correto da impressora, não foi encontrado");
                }

                try
                {
                    string caminhoComNomeSW = pastaExecutavel + "\\" + nomeArquivo;
                    // Resets the target's attributes to Archive and Normal, which drops read-only,
                    // because File.Copy with overwrite throws on a read-only destination.
                    if (File.Exists(caminhoComNomeSW))
                        File.SetAttributes(caminhoComNomeSW, System.IO.FileAttributes.Archive | FileAttributes.Normal);

                    File.Copy(pastaConfig + "\\" + nomeArquivo, caminhoComNomeSW, true);
                }
                catch (Exception ex)
                {
                    if (!File.Exists(pastaExecutavel + "\\" + nomeArquivo))
                        return new ResultadoMetodo(false, "Não foi possível copiar o arquivo '" + nomeArquivo.ToUpper() + "' para a pasta do programa: " + ex.Message);
                }

                // Same copy into the system directory; any exception, such as lacking rights, is
                // ignored and the loop goes on to the next file.
                try
                {
                    string caminhoComNomeS32 = Path.Combine(pastaSystem32, nomeArquivo);

                    if (File.Exists(caminhoComNomeS32))
                        File.SetAttributes(caminhoComNomeS32, System.IO.FileAttributes.Archive | FileAttributes.Normal);

                    File.Copy(Path.Combine(pastaConfig, nomeArquivo), caminhoComNomeS32, true);
                }
                catch { }
            }

            // Conversor.ini is copied only when the Config copy is newer or the executable folder
            // has none. This keeps the settings that editarArquivoINI wrote locally from being
            // replaced by an older Config file on every start.
            string nomeArquivoConversorIni = "Conversor.ini";
            bool existeConversorNaPastaExecutavel = false;
            bool copiarConversorDaPastaConfig = false;

            if (File.Exists(Path.Combine(pastaExecutavel, nomeArquivoConversorIni)))
                existeConversorNaPastaExecutavel = true;

            if (File.Exists(Path.Combine(pastaConfig, nomeArquivoConversorIni)))
            {
                if (existeConversorNaPastaExecutavel)
                {
                    FileInfo executavel = new FileInfo(Path.Combine(pastaExecutavel, nomeArquivoConversorIni));
                    FileInfo config = new FileInfo(Path.Combine(pastaConfig, nomeArquivoConversorIni));
                    // Example: a Config copy written later than the local one is copied over it;
                    // one with the same or an older write time leaves the local file, with its
                    // edited settings, in place.
                    if (config.LastWriteTime > executavel.LastWriteTime)
                        copiarConversorDaPastaConfig = true;
                }
                else
                    copiarConversorDaPastaConfig = true;
            }
            else
            {
                // A file missing from Config is only an error when the executable folder has no
                // copy either.
                if (!existeConversorNaPastaExecutavel)
                    return new ResultadoMetodo(false, "O arquivo '" + nomeArquivoConversorIni.ToUpper() + "', necessário para o funcionamento correto da impressora, não foi encontrado");
            }

            if (copiarConversorDaPastaConfig)
            {
                try
                {
                    string caminhoComNomeSW = Path.Combine(pastaExecutavel, nomeArquivoConversorIni);

                    if (File.Exists(caminhoComNomeSW))
                        File.SetAttributes(caminhoComNomeSW, System.IO.FileAttributes.Archive | FileAttributes.Normal);

                    File.Copy(Path.Combine(pastaConfig, nomeArquivoConversorIni), caminhoComNomeSW, true);
                }
                catch { }

                try
                {
                    string caminhoComNomeS32 = Path.Combine(pastaSystem32, nomeArquivoConversorIni);

                    if (File.Exists(caminhoComNomeS32))
                        File.SetAttributes(caminhoComNomeS32, System.IO.FileAttributes.Archive | FileAttributes.Normal);

                    File.Copy(Path.Combine(pastaConfig, nomeArquivoConversorIni), caminhoComNomeS32, true);
                }
                catch { }
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Writes the connection and logging settings into the executable folder's Conversor.ini,
        /// which AbrirPorta then has the library read. Returns failure without writing anything
        /// when the file is absent.
        /// </summary>
        private ResultadoMetodo editarArquivoINI(string porta, string velocidadePorta)
        {
            string pastaExecutavel = Util.PastaExecutavel;
            if (!File.Exists(Path.Combine(pastaExecutavel, "Conversor.ini")))
                return new ResultadoMetodo(false, "O arquivo Conversor.ini não foi encontrado");

            #region Define porta e velocidade

            string portaConversorIni = "NULL";
            string velocidadeConversorIni = "NULL";
            string ipEPortaConversorIni = "NULL";
            string metodoComunicacaoConversorIni;
            // A dot anywhere in the port value selects network mode: the whole value goes to
            // IP_E_PORTA and the serial keys get the text NULL. Otherwise PORTA and VELOCIDADE are
            // filled and IP_E_PORTA gets NULL. Example: COM3 with 9600 gives PORTA=COM3,
            // VELOCIDADE=9600, METODO_DE_COMUNICACAO=SERIAL and IP_E_PORTA=NULL.
            if (porta.Contains('.'))
            {
                metodoComunicacaoConversorIni = "ETHERNET";
                ipEPortaConversorIni = porta;
            }
            else
            {
                metodoComunicacaoConversorIni = "SERIAL";
                portaConversorIni = porta;
                velocidadeConversorIni = velocidadePorta;
            }

            #endregion

            List<ConfigurationTextFileParameter> listaParametrosEditar = new List<ConfigurationTextFileParameter>();
            listaParametrosEditar.Add(new ConfigurationTextFileParameter("SI300", "PORTA", portaConversorIni));
            listaParametrosEditar.Add(new ConfigurationTextFileParameter("SI300", "VELOCIDADE", velocidadeConversorIni));
            listaParametrosEditar.Add(new ConfigurationTextFileParameter("SI300", "METODO_DE_COMUNICACAO", metodoComunicacaoConversorIni));
            listaParametrosEditar.Add(new ConfigurationTextFileParameter("SI300", "IP_E_PORTA", ipEPortaConversorIni));

            // LOG in section SISTEMA follows the application's extra-logging setting, written as 1
            // or 0.
            listaParametrosEditar.Add(new ConfigurationTextFileParameter("SISTEMA", "LOG", (CacheDados.GerarLogsAdicionais) ? "1" : "0"));

            ConfigurationTextFileManager.UpdateConfiguration(Path.Combine(pastaExecutavel, "Conversor.ini"), listaParametrosEditar);

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Deletes every run of exactly numeroColunas spaces rather than turning it into a line
        /// break, so a 42-space line followed by CR LF leaves only the CR LF. With 42 columns, a
        /// run of 84 spaces loses both chunks and a run of 50 keeps 8.
        /// </summary>
        private string substituirLinhasEmBrancoPorQuebraLinha(string texto)
        {
            string linhaBrancaSemTag = new string(' ', this.numeroColunas);
            texto = texto.Replace(linhaBrancaSemTag, string.Empty);

            return texto;
        }

        /// <summary>
        /// Merges neighbouring centred blocks so centring is not closed and reopened between them.
        /// Example: &lt;ce&gt;A&lt;/ce&gt;\r\n&lt;ce&gt;B&lt;/ce&gt; becomes
        /// &lt;ce&gt;A\r\nB&lt;/ce&gt;; the separator (double CR LF, CR LF, lone CR or lone LF) is
        /// kept.
        /// </summary>
        private string removerTagsCentralizacaoRedundantes(string texto)
        {
            texto = texto.Replace("</ce><ce>", string.Empty);
            texto = texto.Replace("</ce>\r\n\r\n<ce>", "\r\n\r\n");
            texto = texto.Replace("</ce>\r\n<ce>", "\r\n");
            texto = texto.Replace("</ce>\r<ce>", "\r");
            texto = texto.Replace("</ce>\n<ce>", "\n");

            return texto;
        }

        /// <summary>
        /// Splits each Code 128 payload longer than 22 characters into barcodes of at most 22
        /// characters, joined by &lt;/code128&gt;&lt;sl&gt;01&lt;/sl&gt;&lt;code128&gt;. It must
        /// run after tag conversion, because it searches for the printer's &lt;code128&gt; tag, not
        /// the application's.
        /// </summary>
        private string quebrarCodigosBarrasMuitoExtensos(string texto)
        {
            if (!texto.Contains("<code128>"))
                return texto;

            // Splitting on the opening tag puts each payload at the start of a piece, followed by
            // its closing tag and the text up to the next barcode; pieces without a closing tag
            // are left alone.
            string[] linhasComCodeBar128 = texto.Split(new string[] { "<code128>" }, StringSplitOptions.None);

            foreach (string linhaCodeBar128 in linhasComCodeBar128)
            {
                int indiceFechamentoTag = linhaCodeBar128.IndexOf("</code128>");
                if (indiceFechamentoTag > -1)
                {
                    string codeBarArrumado = string.Empty;
                    string codeBarOriginal = linhaCodeBar128.Substring(0, indiceFechamentoTag);
                    string codeBarFracionado = codeBarOriginal;
                    string partesFracionadas = string.Empty;

                    // Takes up to 22 characters at a time from the part not yet consumed. Example:
                    // a 30-character payload gives its first 22 characters, the joiner, then the
                    // last 8, after which the remainder is empty and the loop ends. An empty
                    // payload runs once and leaves its piece unchanged.
                    do
                    {
                        if (codeBarFracionado.Length > 22)
                            codeBarFracionado = codeBarFracionado.Substring(0, 22);

                        if (codeBarArrumado.Length > 0)
                            codeBarArrumado += "</code128><sl>01</sl><code128>";

                        codeBarArrumado += codeBarFracionado;
                        partesFracionadas += codeBarFracionado;
                        codeBarFracionado = codeBarOriginal.Substring(partesFracionadas.Length);
                    } while (codeBarFracionado.Length > 0);

                    // Reattaches the closing tag and trailing text unchanged, so the Replace below
                    // swaps the whole original piece for its split form.
                    codeBarArrumado += linhaCodeBar128.Substring(indiceFechamentoTag);

                    texto = texto.Replace(linhaCodeBar128, codeBarArrumado);
                }
            }

            return texto;
        }

        /// <summary>
        /// Maps the application's Util tags onto the printer library's tags by plain string
        /// replacement. Italic tags map to empty strings, so italic text prints plain. The SAT
        /// access key becomes centred bold, QR codes and barcodes are wrapped in centring, and Code
        /// 128 also gets fixed altbarras and largbarras values.
        /// </summary>
        private string converterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
        {
            string tagAtivarNegritoCliSeTecnologia = "<b>";
            string tagDesativarNegritoCliSeTecnologia = "</b>";

            string tagAtivarItalicoCliSeTecnologia = string.Empty;
            string tagDesativarItalicoCliSeTecnologia = string.Empty;

            string tagAtivarExpandidoCliSeTecnologia = "<e>";
            string tagDesativarExpandidoCliSeTecnologia = "</e>";

            string tagAtivarComprimidoCliSeTecnologia = "<c>";
            string tagDesativarComprimidoCliSeTecnologia = "</c>";

            string tagAtivarSublinhadoCliSeTecnologia = "<s>";
            string tagDesativarSublinhadoCliSeTecnologia = "</s>";

            string tagAtivarQrCodeCliSeTecnologia = "<ce><qrcode>";
            string tagDesativarQrCodeCliSeTecnologia = "</qrcode></ce>";

            string tagAtivarCodeBar128CliSeTecnologia = "<ce><altbarras>50</altbarras><largbarras>1</largbarras><code128>";
            string tagDesativarCodeBar128CliSeTecnologia = "</code128></ce>";

            string tagAtivarQuadrado2x2 = "<ce><b>";
            string tagDesativarQuadrado2x2 = "</b></ce>";

            string tagAtivarImpressaoBMP = "<ce><ibmp>";
            string tagDesativarImpressaoBMP = "</ibmp></ce>";

            string tagQuebraLinhaSemFormatacao = "<l></l>";

            texto = texto.Replace(Util.TagAtivarFormatacaoNegrito, tagAtivarNegritoCliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoNegrito, tagDesativarNegritoCliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoItalico, tagAtivarItalicoCliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoItalico, tagDesativarItalicoCliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoExpandido, tagAtivarExpandidoCliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoExpandido, tagDesativarExpandidoCliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoComprimido, tagAtivarComprimidoCliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoComprimido, tagDesativarComprimidoCliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoSublinhado, tagAtivarSublinhadoCliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoSublinhado, tagDesativarSublinhadoCliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoQRCode, tagAtivarQrCodeCliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoQRCode, tagDesativarQrCodeCliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoCodeBar128, tagAtivarCodeBar128CliSeTecnologia);
            texto = texto.Replace(Util.TagDesativarFormatacaoCodeBar128, tagDesativarCodeBar128CliSeTecnologia);
            texto = texto.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, tagAtivarQuadrado2x2);
            texto = texto.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, tagDesativarQuadrado2x2);
            texto = texto.Replace(Util.TagAtivarImpressaoImagem, tagAtivarImpressaoBMP);
            texto = texto.Replace(Util.TagDesativarImpressaoImagem, tagDesativarImpressaoBMP);
            texto = texto.Replace(Util.TagQuebraLinha, tagQuebraLinhaSemFormatacao);

            return texto;
        }

        #endregion

        #region Métodos públicos

        /// <summary>
        /// Prepares the files and connects, and must be called before printing. Order matters: the
        /// files must be in place before Conversor.ini can be edited, and the INI must hold the
        /// port before SI300_eBuscarPortaVelocidade runs. A failed INI edit does not stop the
        /// method; the library then works from whatever the file already holds.
        /// </summary>
        public RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao)
        {
            numeroColunas = numeroColunasImpressao;

            if (!copiouArquivos)
            {
                ResultadoMetodo resultadoCopia = copiarArquivosNecessarios();
                if (!resultadoCopia.Sucesso)
                    return new RetornoImpressoraNaoFiscal(false, 0, resultadoCopia.Mensagem);
                else
                    copiouArquivos = true;
            }

            // A bare port number gets the COM prefix, so 1 becomes COM1 and 12 becomes COM12,
            // while COM3 or any longer value is kept as is.
            if (porta.Length < 3)
                porta = "COM" + porta;

            if (!editouArquivoINI)
            {
                ResultadoMetodo resultadoEdicaoINI = editarArquivoINI(porta, velocidadePorta);
                if (resultadoEdicaoINI.Sucesso)
                    editouArquivoINI = true;
            }

            ret = SWEDA.SI300_eBuscarPortaVelocidade();
            Util.GerarLog(TiposLog.Informacao, "Buscando porta e velocidade, retorno: " + ret);

            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);

            // Refreshed only after the library call succeeds, so a failed open keeps the previous
            // compressed setting.
            this.impressaoComprimidaAtiva = File.Exists(Path.Combine(Util.PastaExecutavel, "ImpComp.cfg"));

            return new RetornoImpressoraNaoFiscal(true);
        }

        /// <summary>
        /// Loads the bitmap file into the library, passing 1 as the second argument, and reports
        /// whether that worked. The flag is cleared first, so a missing file or a failed load turns
        /// logo printing off until a later call succeeds.
        /// </summary>
        public bool DefinirLogotipo(string caminhoLogotipo)
        {
            this.definiuLogotipo = false;

            if (File.Exists(caminhoLogotipo))
            {
                Util.GerarLog(TiposLog.Informacao, "Início definição logotipo");
                ret = SWEDA.SI300_iCarregarBMPMemoria(caminhoLogotipo, 1);
                Util.GerarLog(TiposLog.Informacao, "Fim definição logotipo: " + ret);
                if (SWEDA.TratarRetorno(ret, out msgErro))
                    this.definiuLogotipo = true;
            }

            return this.definiuLogotipo;
        }

        /// <summary>
        /// The SAT key is split first, while the application's tags are still intact. Barcode
        /// splitting follows tag conversion because it needs the converted tags, and the blank-line
        /// and centring cleanups run last on the converted text.
        /// </summary>
        public RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            texto = Util.DividirChaveAcessoSAT(texto, false, this.numeroColunas, false);
            texto = this.converterTagsCFWinParaTagsImpressoraFormatacaoTexto(texto);
            texto = this.quebrarCodigosBarrasMuitoExtensos(texto);
            texto = this.substituirLinhasEmBrancoPorQuebraLinha(texto);
            texto = this.removerTagsCentralizacaoRedundantes(texto);

            if (this.definiuLogotipo)
            {
                // The stored logo is printed only when the text begins with the logo opening tag
                // immediately followed by its closing tag; then every logo tag is removed. Without
                // a defined logo, or when that pair is not at the start, the logo tags stay in the
                // text.
                if (texto.StartsWith(Util.TagAtivarImpressaoLogotipo + Util.TagDesativarImpressaoLogotipo))
                {
                    SWEDA.SI300_iImprimirBMPMemoria();
                    texto = texto.Replace(Util.TagAtivarImpressaoLogotipo, string.Empty);
                    texto = texto.Replace(Util.TagDesativarImpressaoLogotipo, string.Empty);
                }
            }

            // Blocks come from Util.DividirTextoEmBlocosParaImpressaoEmECF, with 50000 passed as
            // its size argument.
            List<string> listaBlocoTextoImpressaoEmECF = Util.DividirTextoEmBlocosParaImpressaoEmECF(texto, 50000);

            foreach (string conteudoTextoImprimir in listaBlocoTextoImpressaoEmECF)
            {
                string textoAdicionadoImpressao = conteudoTextoImprimir;
                // Each block gets its own compressed wrapper, when enabled, and the
                // <cespl>40</cespl> prefix. The length sent is the .NET character count of the
                // final string.
                if (this.impressaoComprimidaAtiva)
                    textoAdicionadoImpressao = "<c>" + textoAdicionadoImpressao + "</c>";

                textoAdicionadoImpressao = "<cespl>40</cespl>" + textoAdicionadoImpressao;

                Util.GerarLog(TiposLog.Informacao, "Imprimindo bloco de texto:\r\n" + textoAdicionadoImpressao);

                ret = SWEDA.SI300_iImprimirTexto(textoAdicionadoImpressao, textoAdicionadoImpressao.Length);
                // The first failing block ends the method, and blocks already sent stay printed.
                if (!SWEDA.TratarRetorno(ret, out msgErro))
                    return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal FecharPorta()
        {
            ret = SWEDA.SI300_fecharPorta();
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);

            return new RetornoImpressoraNaoFiscal(true);
        }

        /// <summary>
        /// Sends the cut as a tag through ImprimirTexto, so it goes through the same pipeline,
        /// prefix and logging: &lt;gui&gt;T&lt;/gui&gt; for a full cut, &lt;gui&gt;&lt;/gui&gt;
        /// otherwise.
        /// </summary>
        public RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            return this.ImprimirTexto(string.Format("<gui>{0}</gui>", (corteTotal) ? "T" : string.Empty));
        }

        /// <summary>
        /// Queries status types 1 to 6 in turn and stops at the first problem: type 1 equal to 1
        /// means off or no communication, type 2 equal to 0 off-line, type 3 equal to 1 out of
        /// paper, type 5 equal to 1 cover open. Type 4 is only logged. Type 6 equal to 0 still
        /// returns success, carrying a near-end-of-paper message. A native error at any step
        /// returns that step's code and message.
        /// </summary>
        public RetornoImpressoraNaoFiscal LerStatus()
        {
            string msg;
            int tipoStatus = 1;

            // Each query starts from a fresh 30-space string, and the reply is trimmed of spaces
            // and NUL characters before being read as a number.
            msg = new string(' ', 30);
            ret = SWEDA.SI300_rConsultaStatusImpressora(tipoStatus, 0, ref msg);
            Util.GerarLog(TiposLog.Informacao, "Tipo status: " + tipoStatus + " - Ret: " + ret + " - Resposta: " + (msg ?? "NULL"));
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            msg = (msg ?? string.Empty).Trim(' ', '\0');
            if (Util.ToInt32(msg) == 1)
                return new RetornoImpressoraNaoFiscal(false, ret, "Impressora desligada ou falha de comunicação");

            tipoStatus = 2;
            msg = new string(' ', 30);
            ret = SWEDA.SI300_rConsultaStatusImpressora(tipoStatus, 0, ref msg);
            Util.GerarLog(TiposLog.Informacao, "Tipo status: " + tipoStatus + " - Ret: " + ret + " - Resposta: " + (msg ?? "NULL"));
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            msg = (msg ?? string.Empty).Trim(' ', '\0');
            if (Util.ToInt32(msg) == 0)
                return new RetornoImpressoraNaoFiscal(false, ret, "Impressora off-line");

            tipoStatus = 3;
            msg = new string(' ', 30);
            ret = SWEDA.SI300_rConsultaStatusImpressora(tipoStatus, 0, ref msg);
            Util.GerarLog(TiposLog.Informacao, "Tipo status: " + tipoStatus + " - Ret: " + ret + " - Resposta: " + (msg ?? "NULL"));
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            msg = (msg ?? string.Empty).Trim(' ', '\0');
            if (Util.ToInt32(msg) == 1)
                return new RetornoImpressoraNaoFiscal(false, ret, "Fim de papel da impressora");

            tipoStatus = 4;
            msg = new string(' ', 30);
            ret = SWEDA.SI300_rConsultaStatusImpressora(tipoStatus, 0, ref msg);
            Util.GerarLog(TiposLog.Informacao, "Tipo status: " + tipoStatus + " - Ret: " + ret + " - Resposta: " + (msg ?? "NULL"));
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            msg = (msg ?? string.Empty).Trim(' ', '\0');
            if (Util.ToInt32(msg) == 1)
                Util.GerarLog(TiposLog.Informacao, "Guilhotina detectada!");
            else
                Util.GerarLog(TiposLog.Informacao, "Guilhotina NÃO detectada!");

            tipoStatus = 5;
            msg = new string(' ', 30);
            ret = SWEDA.SI300_rConsultaStatusImpressora(tipoStatus, 0, ref msg);
            Util.GerarLog(TiposLog.Informacao, "Tipo status: " + tipoStatus + " - Ret: " + ret + " - Resposta: " + (msg ?? "NULL"));
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            msg = (msg ?? string.Empty).Trim(' ', '\0');
            if (Util.ToInt32(msg) == 1)
                return new RetornoImpressoraNaoFiscal(false, ret, "Tampa da impressora aberta");

            tipoStatus = 6;
            msg = new string(' ', 30);
            ret = SWEDA.SI300_rConsultaStatusImpressora(tipoStatus, 0, ref msg);
            Util.GerarLog(TiposLog.Informacao, "Tipo status: " + tipoStatus + " - Ret: " + ret + " - Resposta: " + (msg ?? "NULL"));
            if (!SWEDA.TratarRetorno(ret, out msgErro))
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            msg = (msg ?? string.Empty).Trim(' ', '\0');
            if (Util.ToInt32(msg) == 0)
                return new RetornoImpressoraNaoFiscal(true, ret, "O papel da impressora está acabando");

            return new RetornoImpressoraNaoFiscal(true);
        }

        public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            return FabricanteImpressoraNaoFiscal.Sweda;
        }

        /// <summary>
        /// Always reports the drawer state as not supported; this class never queries the printer
        /// for it.
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            return TiposStatusGaveta.NaoSuportado;
        }

        /// <summary>
        /// Opens the drawer through the library; the method returns nothing, so callers get no
        /// result from it.
        /// </summary>
        public void AcionarGaveta()
        {
            SWEDA.SI300_iAcionarGaveta();
        }

        #endregion
    }
}
