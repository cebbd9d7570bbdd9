using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    /// <summary>
    /// Implementação de Impressora Não Fiscal com SWEDA [SI-300]
    /// </summary>
    class Sweda : IImpressoraNaoFiscal
    {

        Int32 ret;
        String msgErro;
        Boolean copiouArquivos = false;
        Boolean impressaoComprimidaAtiva = false;
        Boolean editouArquivoINI = false;
        Boolean definiuLogotipo = false;
        Int32 numeroColunas = 42;


        /// <summary>
        /// Abre porta da comunicação com impressora não fiscal
        /// </summary>
        /// <param name="porta">Porta ou IP, ex.: 1 ou COM1 ou 127.0.0.1</param>
        /// <param name="velocidadePorta">Velocidade da porta, ex.: 9600</param>
        /// <param name="numeroColunasImpressao">Número de colunas para impressão</param>
        public RetornoImpressoraNaoFiscal AbrirPorta(String porta, String velocidadePorta, Int32 numeroColunasImpressao)
        {

            // The column count is stored on every open and is later used to recognise blank lines.
            numeroColunas = numeroColunasImpressao;


            // Driver files are copied only once per instance. A failed copy returns an error and
            // is retried on the next open.
            if (!copiouArquivos) {
                var r = copiarArquivosNecessarios();

                if (!r.Sucesso) {
                    return new RetornoImpressoraNaoFiscal(false, 0, r.Mensagem);
                }

                copiouArquivos = true;
            }
          

            // A port of one or two characters is taken as a COM number, so "1" becomes "COM1". IPs
            // and "COM3" are kept as given.
            if (porta.Length < 3) {
                porta = "COM" + porta.ToString();
            }

             
            // The INI is written only once per instance. If it fails, no error is returned and the
            // next open tries again.
            if (!editouArquivoINI) {

                ResultadoMetodo rm = editarArquivoINI(porta, velocidadePorta);
                
                if (rm.Sucesso) {
                    editouArquivoINI = true;
                }
            }
            
            ret = API.SWEDA.SI300_eBuscarPortaVelocidade();

            Util.GerarLog(TiposLog.DEPURACAO, "Buscando porta e velocidade, retorno: " + ret.ToString());

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }
                       

            // Compressed printing is switched on by the mere presence of ImpComp.cfg in the
            // executable folder, checked on every open.
            impressaoComprimidaAtiva = File.Exists(Path.Combine(Util.PastaExecutavel, "ImpComp.cfg"));

            return new RetornoImpressoraNaoFiscal(true);

        }


        /// <summary>
        /// Define um logotipo para que seja impresso antes de cada recibo / documento
        /// </summary>
        /// <param name="caminhoLogotipo">Caminho do logotipo em BMP</param>
        public Boolean DefinirLogotipo(String caminhoLogotipo)
        {

            // This is cleared first, so a missing file or a failed load disables the logo left by
            // an earlier call.
            definiuLogotipo = false;

            if (File.Exists(caminhoLogotipo)) {


                Util.GerarLog(TiposLog.DEPURACAO, "Início definição logotipo");

                ret = API.SWEDA.SI300_iCarregarBMPMemoria(caminhoLogotipo, 1);

                Util.GerarLog(TiposLog.DEPURACAO, "Fim definição logotipo: " + ret.ToString());

                if (API.SWEDA.TratarRetorno(ret, out msgErro)) {
                    definiuLogotipo = true;
                }
            }

            return definiuLogotipo;
        }


        /// <summary>
        /// Copia os arquivos necessários para a integração com a impressora não fiscal SWEDA [SI-300]
        /// </summary>
        private ResultadoMetodo copiarArquivosNecessarios()
        {

            // todos os arquivos necessários para funcionar o conversor e a impressora devem estar dentro da pasta se Config
            const String Pasta = @"..\Config";
            // pasta onde está o executável do RenlaZa
            var PastaLocal = Util.PastaExecutavel;
            var PastaWindows = Environment.SystemDirectory;

            var ArquivosNecessarios = new List<String>() {
                "iconv.dll", 
                "libxml2.dll", 
                "msvcp100.dll", 
                "msvcr100.dll", 
                "SI300.dll", 
                "zlib1.dll"
            };

            // Each file must exist in the Config folder or the local folder, otherwise the method
            // stops with an error. A failed local copy returns an error only when the file is still
            // missing from the local folder, so a file that exists only locally is left as it is.
            foreach (var a in ArquivosNecessarios) {

                // se não existe o arquivo da impressora na pasta de config nem na pasta local, retorna erro
                if (!File.Exists(Pasta + "\\" + a) && !File.Exists(PastaLocal + "\\" + a)) {
                    return new ResultadoMetodo(false,"O arquivo '" + a.ToUpper() + "', necessário para o funcionamento correto da impressora, não foi encontrado"); 
                }

                // copia / substitui o arquivo necessário dentro da pasta local
                try {

                    String origem = PastaLocal + "\\" + a;
                    if (File.Exists(origem)) {

                        //tira os atributos de somente leitura para poder substituir
                        File.SetAttributes(origem, FileAttributes.Archive | FileAttributes.Normal);
                    }

                    // Config overwrites the local copy unconditionally. Read-only is cleared first
                    // because File.Copy cannot overwrite a read-only file.
                    File.Copy(Pasta + "\\" + a, origem, true);

                } catch (Exception ex) {
                    if (!File.Exists(PastaLocal + "\\" + a)) {
                        return new ResultadoMetodo(false, "Não foi possível copiar o arquivo '" + a.ToUpper() + "' para a pasta do programa: " + ex.Message);
                    }
                }


                // copia / substitui o arquivo necessário dentro da pasta do windows
                try {

                    String origem = Path.Combine(PastaWindows, a);
                    if (File.Exists(origem)) {

                        // tira os atributos de somente leitura para poder substituir
                        File.SetAttributes(origem, FileAttributes.Archive | FileAttributes.Normal);
                    }

                    File.Copy(Path.Combine(Pasta, a), origem, true);

                } catch {
                }
            }


            var ImpressoraSWEDA = "Conversor.ini";

            // testa se o arquivo já existe na pasta local
            var ExisteLocal = false;
            var SubstituirLocal = false;
            if (File.Exists(Path.Combine(PastaLocal, ImpressoraSWEDA))) {
                ExisteLocal = true;
            }
           
            // testa se existe o arquivo na pasta de config
            if (File.Exists(Path.Combine(Pasta, ImpressoraSWEDA))) {

                // se existir na pasta local, substitui somente se o arquivo da pasta de config for mais recente
                if (ExisteLocal) {

                    var LocalArq = new FileInfo(Path.Combine(PastaLocal, ImpressoraSWEDA));
                    var ArquivoConfig = new FileInfo(Path.Combine(Pasta, ImpressoraSWEDA));

                    // Conversor.ini is replaced only when the Config copy is newer, so local edits
                    // made by editarArquivoINI survive later starts.
                    if (ArquivoConfig.LastWriteTime > LocalArq.LastWriteTime) {
                        SubstituirLocal = true;
                    }

                } else {
                    SubstituirLocal = true;
                }

            // se não existe o arquivo na pasta de config
            } else {

                // retorna erro caso já não exista local
                if (!ExisteLocal) {
                    // The method fails only when Conversor.ini exists in neither folder.
                    return new ResultadoMetodo(false, "O arquivo '" + ImpressoraSWEDA.ToUpper() + "', necessário para o funcionamento correto da impressora, não foi encontrado"); 
                }
                
            }


            if (SubstituirLocal) {
  
                // substitui dentro da pasta local
                try {

                    String origem = Path.Combine(PastaLocal, ImpressoraSWEDA);
                    if (File.Exists(origem)) {

                        // tira os atributos de somente leitura para poder substituir
                        File.SetAttributes(origem, FileAttributes.Archive | FileAttributes.Normal);
                    }

                    File.Copy(Path.Combine(Pasta, ImpressoraSWEDA), origem, true);

                } catch {
                }


                // substitui dentro da pasta do windows
                try {

                    String origem = Path.Combine(PastaWindows, ImpressoraSWEDA);
                    if (File.Exists(origem)) {

                        // tira os atributos de somente leitura para poder substituir
                        File.SetAttributes(origem, FileAttributes.Archive | FileAttributes.Normal);
                    }

                    File.Copy(Path.Combine(Pasta, ImpressoraSWEDA), origem, true);


                } catch {
                }
            }


            return new ResultadoMetodo(true);

        }


        /// <summary>
        /// Edita o arquivo INI de configuração do conversor independente da DLL.
        /// </summary>
        /// <param name="porta">Porta serial ou IP da impressora</param>
        /// <param name="velocidadePorta">Velocidade da porta serial</param>
        private ResultadoMetodo editarArquivoINI(String porta, String velocidadePorta)
        {


            var PastaLocal = Util.PastaExecutavel;

            if (!File.Exists(Path.Combine(PastaLocal, "Conversor.ini"))) {
                return new ResultadoMetodo(false, "O arquivo Conversor.ini não foi encontrado");
            }


            var porta_ = "NULL";
            var velocidade = "NULL";
            var ip = "NULL";


            String metodoComunicacao;
            // A dot in the port means Ethernet. The fields that do not apply to the chosen method
            // are written as "NULL".
            if (porta.Contains('.')) {
                metodoComunicacao = "ETHERNET";
                ip = porta;
            } else {
                metodoComunicacao = "SERIAL";
                porta_ = porta;
                velocidade = velocidadePorta;
            }


            var Configuracoes = new List<ConfigurationTextFileParameter>();
            Configuracoes.Add(new ConfigurationTextFileParameter("SI300", "PORTA", porta_));
            Configuracoes.Add(new ConfigurationTextFileParameter("SI300", "VELOCIDADE", velocidade));
            Configuracoes.Add(new ConfigurationTextFileParameter("SI300", "METODO_DE_COMUNICACAO", metodoComunicacao));
            Configuracoes.Add(new ConfigurationTextFileParameter("SI300", "IP_E_PORTA", ip));
            // The driver log follows the application's extra-log setting, "1" or "0".
            Configuracoes.Add(new ConfigurationTextFileParameter("SISTEMA", "LOG", ((CacheDados.GerarLogsAdicionais) ? "1" : "0")));


            // Only the local Conversor.ini is updated; the copy in the system folder keeps its
            // values.
            ConfigurationTextFileManager.UpdateConfiguration(Path.Combine(PastaLocal, "Conversor.ini"), Configuracoes);


            return new ResultadoMetodo(true);
        }


        /// <summary>
        /// Envia texto para impressora não fiscal, processando as tags intercaladas no texto
        /// </summary>
        /// <param name="texto">Texto com tags intercaladas, ex.: "Normal <b>Negrito</b>"</param>
        public RetornoImpressoraNaoFiscal ImprimirTexto(String texto)
        {

            // Order matters here. The SAT access key is split while the text still has the generic
            // tags, because the converter below replaces them with "<ce><b>". Code128 splitting
            // runs after the converter, because it searches for the "<code128>" tag the converter
            // produces.
            texto = dividirChaveAcessoSAT(texto);
            texto = converterTagsCFWinParaTagsImpressoraFormatacaoTexto(texto);
            texto = quebrarCodigosBarrasMuitoExtensos(texto);
            texto = substituirLinhasEmBrancoPorQuebraLinha(texto);
            texto = removerTagsCentralizacaoRedundantes(texto);


            // The logo is printed only when it was loaded successfully and the text begins with
            // the empty on/off logo tag pair. Otherwise the tags stay in the text.
            if (definiuLogotipo && texto.StartsWith(Util.TagAtivarImpressaoLogotipo + Util.TagDesativarImpressaoLogotipo)) {

                API.SWEDA.SI300_iImprimirBMPMemoria();

                // remove as tags para não serem impressas.
                texto = texto.Replace(Util.TagAtivarImpressaoLogotipo, String.Empty);
                texto = texto.Replace(Util.TagDesativarImpressaoLogotipo, String.Empty);
            }



            // The text is sent in blocks of up to 50000 characters. The first failing block aborts
            // the rest, and earlier blocks have already been printed.
            var Blocos = Util.DividirTextoEmBlocosParaImpressaoEmECF(texto, 50000, false);

            foreach (var Bloco in Blocos) {

                var t = Bloco;

                // Compressed mode applies to every block when ImpComp.cfg was found in the last
                // call to AbrirPorta.
                if (impressaoComprimidaAtiva) {

                    // garante que toda a impressão será comprimida
                    t = "<c>" + t + "</c>";
                }

                // seta o espaçamento entre linhas para o mínimo para acomodar o logo maior
                t = "<cespl>40</cespl>" + t;



                Util.GerarLog(TiposLog.DEPURACAO, "Imprimindo bloco de texto:\r\n" + t);

                // The length passed is that of t after the spacing and compression tags were
                // added.
                ret = API.SWEDA.SI300_iImprimirTexto(t, t.Length);

                if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                    return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
                }
            }

            return new RetornoImpressoraNaoFiscal(true);
        }



        /// <summary>
        /// This removes only runs of exactly numeroColunas spaces, which is 42 by default. A run of
        /// 50 spaces keeps 8. A line with any other content is untouched.
        /// </summary>
        private String substituirLinhasEmBrancoPorQuebraLinha(String texto) {
            var VariasEspacos = new String(' ', numeroColunas);
            texto = texto.Replace(VariasEspacos, String.Empty);
            return texto;
        }


        /// <summary>
        /// This merges adjacent centered blocks into one "&lt;ce&gt;" span, keeping the line breaks
        /// that separated them.
        /// </summary>
        private String removerTagsCentralizacaoRedundantes(String texto) {

            texto = texto.Replace("</ce><ce>", String.Empty);
            texto = texto.Replace("</ce>\r\n\r\n<ce>", "\r\n\r\n");
            texto = texto.Replace("</ce>\r\n<ce>", "\r\n");
            texto = texto.Replace("</ce>\r<ce>", "\r");
            texto = texto.Replace("</ce>\n<ce>", "\n");
            return texto;
        }


        /// <summary>
        /// Each code128 content longer than 22 characters is printed as several barcodes, one per
        /// line. For example, 50 characters become 22 + 22 + 6, each in its own "&lt;code128&gt;"
        /// pair separated by "&lt;sl&gt;01&lt;/sl&gt;".
        /// </summary>
        private String quebrarCodigosBarrasMuitoExtensos(String texto) {

            if (!texto.Contains("<code128>")) {
                return texto;
            }


            foreach (var Parte in texto.Split(new String[] { "<code128>" }, StringSplitOptions.None)) {


                var posEndTagEnd = Parte.IndexOf("</code128>");
                if (posEndTagEnd > -1) {

                    var NovaParte = String.Empty;
                    var Codigo = Parte.Substring(0, posEndTagEnd);

                    var Temp = Codigo;
                    var Usado = String.Empty;

                    do {

                        if (Temp.Length > 22) {
                            Temp = Temp.Substring(0, 22);
                        }

                        if (NovaParte.Length > 0) {

                            NovaParte += "</code128><sl>01</sl><code128>";
                        }

                        NovaParte += Temp;

                        Usado += Temp;

                        Temp = Codigo.Substring(Usado.Length);

                    } while (Temp.Length > 0);

                    // This keeps everything from "</code128>" onward, so the text after the
                    // barcode is preserved unchanged.
                    NovaParte += Parte.Substring(posEndTagEnd);


                    texto = texto.Replace(Parte, NovaParte);
                }
            }

            return texto;
        }


        private String dividirChaveAcessoSAT(String texto) {

            if (!texto.Contains("<chaveacessosat>")) {
                return texto;
            }


            // The driver stops reading at a null character, so any "\0" is removed from the SAT
            // tags before splitting. Lines 471-472 restore the original tags so the converter can
            // still match them.
            texto = texto.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, Util.TagAtivarFormatacaoChaveAcessoSAT.Replace("\0", "")); //adicionado o replace por causa do teste: Sweda corta no caractere null \0, portando, substitui-se por vazio
            texto = texto.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, Util.TagDesativarFormatacaoChaveAcessoSAT.Replace("\0", ""));//adicionado o replace por causa do teste: Sweda corta no caractere null \0, portando, substitui-se por vazio


            // Every segment after a "<chaveacessosat>" that also contains the closing tag is
            // rebuilt as lines of at most 34 characters. For example, a 44-character key becomes
            // 34 + 10, joined by Util.TagQuebraLinha.
            foreach (String Parte in texto.Split(new String[] { "<chaveacessosat>" }, StringSplitOptions.None)) {


                var posEndTagEnd = Parte.IndexOf("</chaveacessosat>");
                if (posEndTagEnd > -1) {

                    var NovaParte = String.Empty;
                    var Codigo = Parte.Substring(0, posEndTagEnd).Trim();

                    var Temp = Codigo;
                    var Usado = String.Empty;

                    do {


                        if (Temp.Length > 34) {
                           // The 34-character slice is trimmed before it is added to Usado, so the
                           // next slice starts after the trimmed length, not after a fixed 34.
                           Temp = Temp.Substring(0, 34).Trim();
                      }

                      if (NovaParte.Length > 0) {
                            NovaParte += Util.TagQuebraLinha;
                        }


                      NovaParte += Temp.Trim();


                      Usado += Temp;

                        Temp = Codigo.Substring(Usado.Length);

                    } while (Temp.Length > 0);


                    NovaParte += Parte.Substring(posEndTagEnd);


                    // String.Replace swaps every identical occurrence of this segment, not only
                    // the current one.
                    texto = texto.Replace(Parte, NovaParte);
                }
            }


            texto = texto.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT.Replace("\0", ""), Util.TagAtivarFormatacaoChaveAcessoSAT); //retorna replace feito que foi feito anteriormente, para que posteriormente a nova chave seja reinserida.
            texto = texto.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT.Replace("\0", ""), Util.TagDesativarFormatacaoChaveAcessoSAT); //retorna replace feito que foi feito anteriormente, para que posteriormente a nova chave seja reinserida.
            




            return texto;
        }


        private String converterTagsCFWinParaTagsImpressoraFormatacaoTexto(String texto)
        {

            var ativarNegrito = "<b>";
            var desativarNegrito = "</b>";

            var ativarItalico = String.Empty; // não suportado
            var desativarItalico = String.Empty; // não suportado

            var ativarExpandido = "<e>";
            var desativarExpandido = "</e>";

            var ativarComprimido = "<c>";
            var desativarComprimido = "</c>";

            var ativarSublinhado = "<s>";
            var desativarSublinhado = "</s>";

            var ativarQRCode = "<ce><qrcode>";
            var desativarQRCode = "</qrcode></ce>";

            var ativarCodeBar128 = "<ce><altbarras>50</altbarras><largbarras>1</largbarras><code128>";
            var desativarCodeBar128 = "</code128></ce>";

            var ativarChaveAcessoSAT = "<ce><b>";
            var desativarChaveAcessoSAT = "</b></ce>";

            var quebraLinha = "<l></l>";


            texto = texto.Replace(Util.TagAtivarFormatacaoNegrito, ativarNegrito);
            texto = texto.Replace(Util.TagDesativarFormatacaoNegrito, desativarNegrito);

            texto = texto.Replace(Util.TagAtivarFormatacaoItalico, ativarItalico);
            texto = texto.Replace(Util.TagDesativarFormatacaoItalico, desativarItalico);

            texto = texto.Replace(Util.TagAtivarFormatacaoExpandido, ativarExpandido);
            texto = texto.Replace(Util.TagDesativarFormatacaoExpandido, desativarExpandido);

            texto = texto.Replace(Util.TagAtivarFormatacaoComprimido, ativarComprimido);
            texto = texto.Replace(Util.TagDesativarFormatacaoComprimido, desativarComprimido);

            texto = texto.Replace(Util.TagAtivarFormatacaoSublinhado, ativarSublinhado);
            texto = texto.Replace(Util.TagDesativarFormatacaoSublinhado, desativarSublinhado);

            texto = texto.Replace(Util.TagAtivarFormatacaoQRCode, ativarQRCode);
            texto = texto.Replace(Util.TagDesativarFormatacaoQRCode, desativarQRCode);

            texto = texto.Replace(Util.TagAtivarFormatacaoCodeBar128, ativarCodeBar128);
            texto = texto.Replace(Util.TagDesativarFormatacaoCodeBar128, desativarCodeBar128);

            texto = texto.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, ativarChaveAcessoSAT);
            texto = texto.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, desativarChaveAcessoSAT);

            texto = texto.Replace(Util.TagQuebraLinha, quebraLinha);

            return texto;
        }


        /// <summary>
        /// Fecha porta da comunicação com impressora não fiscal
        /// </summary>
        public RetornoImpressoraNaoFiscal FecharPorta()
        {

            ret = API.SWEDA.SI300_fecharPorta();

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }

            return new RetornoImpressoraNaoFiscal(true);
        }



         /// <summary>
        /// Aciona a guilhotina da impressora
        /// </summary>
        /// <param name="corteTotal">TRUE para aplicar corte total e false para aplicar corte parcial no recibo impresso</param>
        public RetornoImpressoraNaoFiscal AcionarGuilhotina(Boolean corteTotal)
        {
            // "T" asks for a full cut. An empty tag body asks for a partial cut. It goes through
            // ImprimirTexto, so it also gets the spacing prefix.
            return ImprimirTexto(String.Format("<gui>{0}</gui>", (corteTotal) ? "T" : String.Empty));
        }




        /// <summary>
        /// Executa métodos de leitura de status para verificar estado da impressora
        /// </summary>
        public RetornoImpressoraNaoFiscal LerStatus()
        {


          // The checks stop at the first failing one. Each query gets a 30-space buffer for the
          // driver's reply, which is trimmed of spaces and nulls before being converted to a
          // number.
          var Status = String.Empty;
            
            var tipoParametrizacao = 1; // chamada da função que verifica se a impressora está online.

            Status = new String(' ', 30);

            ret = API.SWEDA.SI300_rConsultaStatusImpressora(tipoParametrizacao, 0, ref Status);
            
            Util.GerarLog(TiposLog.DEPURACAO, "Tipo status: " + tipoParametrizacao.ToString() + " - Ret: " + ret.ToString() + " - Resposta: " + (Status ?? "NULL"));
            
            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }


            Status = (Status ?? String.Empty).Trim(new Char[] { ' ', '\x0' });

            // Query 1 answers 1 when the printer is off or not responding.
            if (Util.ToInt32(Status) == 1) {
                return new RetornoImpressoraNaoFiscal(false, ret, "Impressora desligada ou falha de comunicação");
            }



            tipoParametrizacao = 2; // chamada da função de status da impressora

            Status = new String(' ', 30);

            ret = API.SWEDA.SI300_rConsultaStatusImpressora(tipoParametrizacao, 0, ref Status);
            
            Util.GerarLog(TiposLog.DEPURACAO, "Tipo status: " + tipoParametrizacao.ToString() + " - Ret: " + ret.ToString() + " - Resposta: " + (Status ?? "NULL"));

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }


            Status = (Status ?? String.Empty).Trim(new Char[] { ' ', '\x0' });
            // Query 2 answers 0 when the printer is off-line.
            if (Util.ToInt32(Status) == 0) {
                return new RetornoImpressoraNaoFiscal(false, ret, "Impressora off-line");
            }



            tipoParametrizacao = 3; // chamada da função para verificar se a impressora está com fim de papel
             
            Status = new String(' ', 30);

            ret = API.SWEDA.SI300_rConsultaStatusImpressora(tipoParametrizacao, 0, ref Status);
            
            Util.GerarLog(TiposLog.DEPURACAO, "Tipo status: " + tipoParametrizacao.ToString() + " - Ret: " + ret.ToString() + " - Resposta: " + (Status ?? "NULL"));

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }


            Status = (Status ?? String.Empty).Trim(new Char[] { ' ', '\x0' });
            if (Util.ToInt32(Status) == 1) {
                return new RetornoImpressoraNaoFiscal(false, ret, "Fim de papel da impressora");
            }

            

            tipoParametrizacao = 4; // chamada para verificar se a impressora possui guilhotina
            
            Status = new String(' ', 30);

            ret = API.SWEDA.SI300_rConsultaStatusImpressora(tipoParametrizacao, 0, ref Status);
            
            Util.GerarLog(TiposLog.DEPURACAO, "Tipo status: " + tipoParametrizacao.ToString() + " - Ret: " + ret.ToString() + " - Resposta: " + (Status ?? "NULL"));

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }


            Status = (Status ?? String.Empty).Trim(new Char[] { ' ', '\x0' });
            // Query 4 only logs whether a cutter exists and never fails the status check.
            if (Util.ToInt32(Status) == 1) {
                Util.GerarLog(TiposLog.DEPURACAO, "Guilhotina detectada!");
            } else {
                Util.GerarLog(TiposLog.DEPURACAO, "Guilhotina NÃO detectada!");
            }



            tipoParametrizacao = 5; // chamada para verificar se a tampa da impressora está aberta
            
            Status = new String(' ', 30);

            ret = API.SWEDA.SI300_rConsultaStatusImpressora(tipoParametrizacao, 0, ref Status);
            
            Util.GerarLog(TiposLog.DEPURACAO, "Tipo status: " + tipoParametrizacao.ToString() + " - Ret: " + ret.ToString() + " - Resposta: " + (Status ?? "NULL"));

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }


            Status = (Status ?? String.Empty).Trim(new Char[] { ' ', '\x0' });
            if (Util.ToInt32(Status) == 1) {
                return new RetornoImpressoraNaoFiscal(false, ret, "Tampa da impressora aberta");
            }



            tipoParametrizacao = 6; // chamada para verificar se o papel está acabando 
            
            Status = new String(' ', 30);

            ret = API.SWEDA.SI300_rConsultaStatusImpressora(tipoParametrizacao, 0, ref Status);
            
            Util.GerarLog(TiposLog.DEPURACAO, "Tipo status: " + tipoParametrizacao.ToString() + " - Ret: " + ret.ToString() + " - Resposta: " + (Status ?? "NULL"));

            if (!API.SWEDA.TratarRetorno(ret, out msgErro)) {
                return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }


            Status = (Status ?? String.Empty).Trim(new Char[] { ' ', '\x0' });
            // Query 6 answering 0 still returns success, but with a low-paper warning message.
            if (Util.ToInt32(Status) == 0) {
                return new RetornoImpressoraNaoFiscal(true, ret, "O papel da impressora está acabando");
            }


            return new RetornoImpressoraNaoFiscal(true);

        }



      public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            return FabricanteImpressoraNaoFiscal.SWEDA;
        }


        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            // Drawer state is never read from this printer; it is always reported as unknown.
            return TiposStatusGaveta.Desconhecido;
        }


        public void AcionarGaveta()
        {
            // The driver return code is discarded, so drawer failures are not reported.
            API.SWEDA.SI300_iAcionarGaveta();
        }

    }
}
