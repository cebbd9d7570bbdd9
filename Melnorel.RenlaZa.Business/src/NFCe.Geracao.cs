/*
 * Builds NFC-e notes from a sale and records them, and also sets up the local files and folders
 * that this process depends on. `configurarURLsNFCe` adds the query URLs for the state in
 * `Sistema.Registro.UF` to a configuration list. `verificarExistenciaPastasArquivosContingencia`
 * creates the offline-contingency folders and stores their paths in static fields. The two public
 * `Gerar...` methods switch automatic numbering in the framework XML on or off, then call the
 * private `gerarNFCe`. That method runs open, items, totals and payments, then closes and numbers
 * the note, saves it and keeps the numbering parameter in step. The remaining methods print the
 * DANFE from a formatted text file and handle smaller numbering chores.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using NFCeCFWin = Melnorel.RenlaZa.Data.NFCe;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Appends up to four `ConfiguracaoNFCe` entries to the caller's list, which must already
        /// exist. Nothing is cleared first, so calling it twice adds the entries twice.
        /// </summary>
        private static void configurarURLsNFCe(ref List<ConfiguracaoNFCe> configuracoesNFCe)
        {
            // Each of the four URLs starts as null. A state that sets only some of them leaves the
            // rest null, and no entry is added for a null URL.
            string urlHomologacao_QRCode = null;
            string urlProducao_QRCode = null;
            string urlHomologacao_ChaveConsulta = null;
            string urlProducao_ChaveConsulta = null;

            // Unknown states fall to `default`, so all four URLs stay null and the list is left
            // unchanged.
            switch (Sistema.Registro.UF)
            {
                case "AC":
                    urlHomologacao_QRCode = "http://hml.sefaznet.ac.gov.br/nfce/qrcode";
                    urlProducao_QRCode = "http://www.sefaznet.ac.gov.br/nfce/qrcode";
                    urlHomologacao_ChaveConsulta = "http://hml.sefaznet.ac.gov.br/nfce/consulta";
                    urlProducao_ChaveConsulta = "http://www.sefaznet.ac.gov.br/nfce/consulta";
                    break;

                case "AL":
                    urlHomologacao_QRCode = "http://nfce.sefaz.al.gov.br/QRCode/consultarNFCe.jsp";
                    urlProducao_QRCode = "http://nfce.sefaz.al.gov.br/QRCode/consultarNFCe.jsp";
                    urlHomologacao_ChaveConsulta = "http://nfce.sefaz.al.gov.br/consultaNFCe.htm";
                    urlProducao_ChaveConsulta = "http://nfce.sefaz.al.gov.br/consultaNFCe.htm";
                    break;

                case "AP":
                    urlHomologacao_QRCode = "https://www.sefaz.ap.gov.br/nfcehml/nfce.php";
                    urlProducao_QRCode = "https://www.sefaz.ap.gov.br/nfce/nfcep.php";
                    urlHomologacao_ChaveConsulta = "https://www.sefaz.ap.gov.br/sate1/seg/SEGf_AcessarFuncao.jsp?cdFuncao=FIS_1261";
                    urlProducao_ChaveConsulta = "https://www.sefaz.ap.gov.br/sate/seg/SEGf_AcessarFuncao.jsp?cdFuncao=FIS_1261";
                    break;

                case "AM":
                    urlHomologacao_QRCode = "http://homnfce.sefaz.am.gov.br/nfceweb/consultarNFCe.jsp";
                    urlProducao_QRCode = "http://sistemas.sefaz.am.gov.br/nfceweb/consultarNFCe.jsp";
                    urlHomologacao_ChaveConsulta = "http://homnfce.sefaz.am.gov.br/nfceweb/formConsulta.do";
                    urlProducao_ChaveConsulta = "http://sistemas.sefaz.am.gov.br/nfceweb/formConsulta.do";
                    break;

                case "BA":
                    urlHomologacao_QRCode = "http://hnfe.sefaz.ba.gov.br/servicos/nfce/modulos/geral/NFCEC_consulta_chave_acesso.aspx";
                    urlProducao_QRCode = "http://nfe.sefaz.ba.gov.br/servicos/nfce/modulos/geral/NFCEC_consulta_chave_acesso.aspx";
                    urlHomologacao_ChaveConsulta = "http://hnfe.sefaz.ba.gov.br/servicos/nfce/modulos/geral/NFCEC_consulta_chave_acesso.aspx";
                    urlProducao_ChaveConsulta = "http://nfe.sefaz.ba.gov.br/servicos/nfce/modulos/geral/NFCEC_consulta_chave_acesso.aspx";
                    break;

                case "CE":
                    urlHomologacao_QRCode = "http://nfceh.sefaz.ce.gov.br/pages/ShowNFCe.html";
                    urlProducao_QRCode = "http://nfce.sefaz.ce.gov.br/pages/ShowNFCe.html";
                    urlHomologacao_ChaveConsulta = "http://nfceh.sefaz.ce.gov.br/pages/consultaNota.jsf";
                    urlProducao_ChaveConsulta = "http://nfce.sefaz.ce.gov.br/pages/consultaNota.jsf";
                    break;

                // Only the production QR-code URL is set here, so DF ends up with a single entry
                // under `URLS\DF\Producao`.
                case "DF":
                    urlProducao_QRCode = "http://dec.fazenda.df.gov.br/ConsultarNFCe.aspx";
                    break;

                case "GO":
                    urlHomologacao_QRCode = "http://homolog.sefaz.go.gov.br/nfeweb/sites/nfce/danfeNFCe";
                    urlProducao_QRCode = "http://nfe.sefaz.go.gov.br/nfeweb/sites/nfce/danfeNFCe";
                    urlProducao_ChaveConsulta = "http://www.nfe.go.gov.br/pagina/ver/10270/consulta-completa";
                    break;

                case "MA":
                    urlHomologacao_QRCode = "http://www.hom.nfce.sefaz.ma.gov.br/portal/consultarNFCe.jsp";
                    urlProducao_QRCode = "http://www.nfce.sefaz.ma.gov.br/portal/consultarNFCe.jsp";
                    break;

                case "MT":
                    urlHomologacao_QRCode = "http://homologacao.sefaz.mt.gov.br/nfce/consultanfce";
                    urlProducao_QRCode = "http://www.sefaz.mt.gov.br/nfce/consultanfce";
                    urlHomologacao_ChaveConsulta = "http://homologacao.sefaz.mt.gov.br/nfce/consultanfce";
                    urlProducao_ChaveConsulta = "http://www.sefaz.mt.gov.br/nfce/consultanfce";
                    break;

                case "MS":
                    urlHomologacao_QRCode = "http://www.dfe.ms.gov.br/nfce/qrcode";
                    urlProducao_QRCode = "http://www.dfe.ms.gov.br/nfce/qrcode";
                    urlHomologacao_ChaveConsulta = "http://www.dfe.ms.gov.br/nfce/";
                    urlProducao_ChaveConsulta = "http://www.dfe.ms.gov.br/nfce/";
                    break;

                case "PR":
                    urlHomologacao_QRCode = "http://www.dfeportal.fazenda.pr.gov.br/dfe-portal/rest/servico/consultaNFCe";
                    urlProducao_QRCode = "http://www.dfeportal.fazenda.pr.gov.br/dfe-portal/rest/servico/consultaNFCe";
                    urlHomologacao_ChaveConsulta = "http://www.sped.fazenda.pr.gov.br/modules/conteudo/conteudo.php?conteudo=100";
                    urlProducao_ChaveConsulta = "http://www.sped.fazenda.pr.gov.br/modules/conteudo/conteudo.php?conteudo=100";
                    break;

                case "PB":
                    urlHomologacao_QRCode = "http://www.receita.pb.gov.br/nfcehom";
                    urlProducao_QRCode = "http://www.receita.pb.gov.br/nfce";
                    urlHomologacao_ChaveConsulta = "http://www.receita.pb.gov.br/nfcehom";
                    urlProducao_ChaveConsulta = "http://www.receita.pb.gov.br/nfce";
                    break;

                case "PA":
                    urlHomologacao_QRCode = "https://appnfc.sefa.pa.gov.br/portal-homologacao/view/consultas/nfce/nfceForm.seam";
                    urlProducao_QRCode = "https://appnfc.sefa.pa.gov.br/portal/view/consultas/nfce/nfceForm.seam";
                    urlHomologacao_ChaveConsulta = "https://appnfc.sefa.pa.gov.br/portal-homologacao/view/consultas/nfce/consultanfce.seam";
                    urlProducao_ChaveConsulta = "https://appnfc.sefa.pa.gov.br/portal/view/consultas/nfce/consultanfce.seam";
                    break;

                case "PE":
                    urlHomologacao_QRCode = "http://nfcehomolog.sefaz.pe.gov.br/nfce-web/consultarNFCe";
                    urlProducao_QRCode = "http://nfce.sefaz.pe.gov.br/nfce-web/consultarNFCe";
                    urlHomologacao_ChaveConsulta = "http://nfcehomolog.sefaz.pe.gov.br/nfce-web/consultarNFCe";
                    urlProducao_ChaveConsulta = "http://nfce.sefaz.pe.gov.br/nfce-web/consultarNFCe";
                    break;

                case "PI":
                    urlProducao_QRCode = "http://webas.sefaz.pi.gov.br/nfceweb/consultarNFCe.jsf";
                    break;

                case "RJ":
                    urlHomologacao_QRCode = "http://www4.fazenda.rj.gov.br/consultaNFCe/QRCode";
                    urlProducao_QRCode = "http://www4.fazenda.rj.gov.br/consultaNFCe/QRCode";
                    urlHomologacao_ChaveConsulta = "http://www4.fazenda.rj.gov.br/consultaNFCe/paginas/consultaChaveAcesso.faces";
                    urlProducao_ChaveConsulta = "http://www4.fazenda.rj.gov.br/consultaNFCe/paginas/consultaChaveAcesso.faces";
                    break;

                case "RN":
                    urlHomologacao_QRCode = "http://hom.nfce.set.rn.gov.br/consultarNFCe.aspx";
                    urlProducao_QRCode = "http://nfce.set.rn.gov.br/portalDFE/NFCe/ConsultaNFCe.aspx";
                    urlHomologacao_ChaveConsulta = "http://hom.nfce.set.rn.gov.br/consultarNFCe.aspx";
                    urlProducao_ChaveConsulta = "http://nfce.set.rn.gov.br/portalDFE/NFCe/ConsultaNFCe.aspx";
                    break;

                case "RS":
                    urlHomologacao_QRCode = "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx";
                    urlProducao_QRCode = "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx";
                    urlHomologacao_ChaveConsulta = "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx";
                    urlProducao_ChaveConsulta = "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx";
                    break;

                case "RO":
                    urlHomologacao_QRCode = "http://www.nfce.sefin.ro.gov.br/consultanfce/consulta.jsp";
                    urlProducao_QRCode = "http://www.nfce.sefin.ro.gov.br/consultanfce/consulta.jsp";
                    urlHomologacao_ChaveConsulta = "http://www.nfce.sefin.ro.gov.br/consultaAmbHomologacao.jsp";
                    urlProducao_ChaveConsulta = "http://www.nfce.sefin.ro.gov.br";
                    break;

                case "RR":
                    urlHomologacao_QRCode = "http://200.174.88.103:8080/nfce/servlet/qrcode";
                    urlProducao_QRCode = "https://www.sefaz.rr.gov.br/nfce/servlet/qrcode";
                    urlHomologacao_ChaveConsulta = "http://200.174.88.103:8080/nfce/servlet/wp_consulta_nfce";
                    urlProducao_ChaveConsulta = "https://www.sefaz.rr.gov.br/nfce/servlet/wp_consulta_nfce";
                    break;

                case "SE":
                    urlHomologacao_QRCode = "http://www.hom.nfe.se.gov.br/portal/consultarNFCe.jsp";
                    urlProducao_QRCode = "http://www.nfe.se.gov.br/portal/consultarNFCe.jsp";
                    break;

                case "SP":
                    urlHomologacao_QRCode = "https://www.homologacao.nfce.fazenda.sp.gov.br/NFCeConsultaPublica/Paginas/ConsultaQRCode.aspx";
                    urlProducao_QRCode = "https://www.nfce.fazenda.sp.gov.br/NFCeConsultaPublica/Paginas/ConsultaQRCode.aspx";
                    break;

                case "TO":
                    urlHomologacao_QRCode = "http://apps.sefaz.to.gov.br/portal-nfce-homologacao/qrcodeNFCe";
                    urlProducao_QRCode = "http://apps.sefaz.to.gov.br/portal-nfce/qrcodeNFCe";
                    urlHomologacao_ChaveConsulta = "http://apps.sefaz.to.gov.br/portal-nfce-homologacao/consultarNFCe.jsf";
                    urlProducao_ChaveConsulta = "http://apps.sefaz.to.gov.br/portal-nfce/consultarNFCe.jsf";
                    break;

                default:
                    break;
            }

            // Every key follows the form `URLS\<UF>\<kind>`. For example, "SP" adds
            // `URLS\SP\Homologacao` and `URLS\SP\Producao`, but no ChaveConsulta entries, because
            // SP sets no lookup URLs.
            if (!Util.IsNullOrTrimEmpty(urlHomologacao_QRCode))
            {
                configuracoesNFCe.Add(new ConfiguracaoNFCe(string.Format("URLS\\{0}\\Homologacao", Sistema.Registro.UF), urlHomologacao_QRCode, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
            }

            if (!Util.IsNullOrTrimEmpty(urlProducao_QRCode))
            {
                configuracoesNFCe.Add(new ConfiguracaoNFCe(string.Format("URLS\\{0}\\Producao", Sistema.Registro.UF), urlProducao_QRCode, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
            }

            if (!Util.IsNullOrTrimEmpty(urlHomologacao_ChaveConsulta))
            {
                configuracoesNFCe.Add(new ConfiguracaoNFCe(string.Format("URLS\\{0}\\ChaveConsultaHomologacao", Sistema.Registro.UF), urlHomologacao_ChaveConsulta, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
            }

            if (!Util.IsNullOrTrimEmpty(urlProducao_ChaveConsulta))
            {
                configuracoesNFCe.Add(new ConfiguracaoNFCe(string.Format("URLS\\{0}\\ChaveConsultaProducao", Sistema.Registro.UF), urlProducao_ChaveConsulta, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
            }
        }

        /// <summary>
        /// Sets every contingency folder path in the static fields and creates any folder that is
        /// missing. It must run before any code that reads those fields. The root is the parent of
        /// the executable folder, so the folders sit beside that folder, not inside it.
        /// </summary>
        private static void verificarExistenciaPastasArquivosContingencia()
        {
            DirectoryInfo diExecutavel = new DirectoryInfo(Util.PastaExecutavel);
            // `DirectoryInfo.Parent` is null when the executable runs from a drive root. In that
            // case `FullName` throws here.
            string raizPastaContingencia = diExecutavel.Parent.FullName;
            string nomePasta1Contingencia = "ContingenciaNFCe";
            // This path is assigned first because `criarPastaArquivosReservadosEnvioPosterior`
            // reads it when it counts and moves the waiting files.
            pastaArquivosContingenciaOfflineAguardandoEnvio = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "AguardandoEnvio");

            if (!Directory.Exists(pastaArquivosContingenciaOfflineAguardandoEnvio))
            {
                Directory.CreateDirectory(pastaArquivosContingenciaOfflineAguardandoEnvio);
            }

            pastaArquivosContingenciaOfflineNotasRejeitadas = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "Rejeitadas");

            if (!Directory.Exists(pastaArquivosContingenciaOfflineNotasRejeitadas))
            {
                Directory.CreateDirectory(pastaArquivosContingenciaOfflineNotasRejeitadas);
            }

            // Para notas já autorizadas
            pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "CancelamentosAguardandoAutorizacaoNotas");

            if (!Directory.Exists(pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas))
            {
                Directory.CreateDirectory(pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas);
            }

            pastaArquivosErroContingenciaOffline = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "Erros");

            if (!Directory.Exists(pastaArquivosErroContingenciaOffline))
            {
                Directory.CreateDirectory(pastaArquivosErroContingenciaOffline);
            }

            // Solicitação da tarefa DFW Indexador_NFe, para adiar o envio de arquivos PDF e XML de NFC-e
            // para a Ritaguá, quando a rede estiver lotada de arquivos NFC-e
            pastaArquivosContingenciaOfflineEnvioAdiado = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "EnvioAdiado");

            if (!Directory.Exists(pastaArquivosContingenciaOfflineEnvioAdiado))
            {
                Directory.CreateDirectory(pastaArquivosContingenciaOfflineEnvioAdiado);
            }

            // Guarda os arquivos XML que já foram enviados ao Sefaz e o DFW não
            // conseguiu fazer a exclusão na rede
            pastaArquivosEnviadosNaoExcluidosPeloDFW = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "EnviadosNaoExcluidosPeloDFW");

            if (!Directory.Exists(pastaArquivosEnviadosNaoExcluidosPeloDFW))
            {
                Directory.CreateDirectory(pastaArquivosEnviadosNaoExcluidosPeloDFW);
            }

            // Only the path is set here. Whether this folder is created empty or made from the
            // waiting folder is decided in `criarPastaArquivosReservadosEnvioPosterior`.
            pastaArquivosContingenciaOfflineReservadosEnvioPosterior = Path.Combine(raizPastaContingencia, nomePasta1Contingencia, "ReservadosEnvioPosterior");
            criarPastaArquivosReservadosEnvioPosterior();
        }

        /// <summary>
        /// Acts only when the reserved folder does not exist yet. If it already exists, nothing is
        /// counted or moved, and `qtdArquivosReservadosEnvioPosterior` is not touched.
        /// </summary>
        private static void criarPastaArquivosReservadosEnvioPosterior()
        {
            if (!Directory.Exists(pastaArquivosContingenciaOfflineReservadosEnvioPosterior))
            {
                DirectoryInfo diAguardandoEnvio = new DirectoryInfo(pastaArquivosContingenciaOfflineAguardandoEnvio);
                // Counts only files directly inside the waiting folder. Files in subfolders do not
                // count toward the limit.
                int qtdArquivosAguardandoEnvio = diAguardandoEnvio.GetFiles("*.*", SearchOption.TopDirectoryOnly).Length;

                // Se existirem muitos arquivos aguardando envio, muda intencionalmente o nome da pasta para guardar estes arquivos
                // momemtaneamente, até que o DFW faça a sua tarefa de envio, ou a operação de contingência NFC-e seja
                // desativada/normalizada no sistema
                if (qtdArquivosAguardandoEnvio > qtdMaximaArquivosAguardandoEnvio)
                {
                    // The move renames the waiting folder, files included, to the reserved path.
                    // The waiting folder is then recreated empty so new contingency files still
                    // have a destination. The moved count is kept for later use.
                    Directory.Move(pastaArquivosContingenciaOfflineAguardandoEnvio, pastaArquivosContingenciaOfflineReservadosEnvioPosterior);
                    Directory.CreateDirectory(pastaArquivosContingenciaOfflineAguardandoEnvio);
                    qtdArquivosReservadosEnvioPosterior = qtdArquivosAguardandoEnvio;
                    Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, "Renomeou pasta " + pastaArquivosContingenciaOfflineAguardandoEnvio + " para " + pastaArquivosContingenciaOfflineReservadosEnvioPosterior + ", pois já existem muitos arquivos aguardando envio: " + qtdArquivosAguardandoEnvio);
                }
                else
                {
                    Directory.CreateDirectory(pastaArquivosContingenciaOfflineReservadosEnvioPosterior);
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread while `executandoTratamentoContingencias` is true. It does not
        /// stop the processing itself; it relies on other code clearing the flag.
        /// </summary>
        public static void aguardarInterrupcaoTratamentoContingencias()
        {
            if (executandoTratamentoContingencias)
            {
                Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, "Aguardando interrupção do tratamento das contingências, para prosseguir com a operação solicitada!");

                int intervaloParaChecagemSeContingenciaFoiInterrompida = 200;
                int tempoMaximoParaAguardar = 10000;
                int totalPassadoEsperando = 0;

                // Polls every 200 ms and gives up after 10 s, which is 50 checks. After a timeout
                // it returns normally, and the caller carries on even if processing is still
                // running.
                while (executandoTratamentoContingencias && totalPassadoEsperando < tempoMaximoParaAguardar)
                {
                    Thread.Sleep(intervaloParaChecagemSeContingenciaFoiInterrompida);
                    totalPassadoEsperando += intervaloParaChecagemSeContingenciaFoiInterrompida;
                }
            }
        }

        /// <summary>
        /// Writes "1" or "0" to the `CONFIGURACAO\NumeracaoAutomatica` tag of the framework XML.
        /// The return value tells whether the write succeeded.
        /// </summary>
        private static bool ativarControleNumeracaoAutomatico(bool ativar, out string msgErro)
        {
            return configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, "CONFIGURACAO\\NumeracaoAutomatica", (ativar ? "1" : "0"), out msgErro);
        }

        /// <summary>
        /// The XML is written only when the cached flag says automatic numbering is off, so
        /// repeated calls in the same mode cost nothing. If the write fails, the method returns
        /// null with the error and leaves the flag unchanged.
        /// </summary>
        public static NFCeCFWin GerarNFCeNumeroAutomatico(Data.Venda venda, out string msgErroNFCe)
        {
            if (!controleNumeracaoAutomaticaAtivo)
            {
                if (!ativarControleNumeracaoAutomatico(true, out msgErroNFCe))
                    return null;

                controleNumeracaoAutomaticaAtivo = true;
            }

            // Number 0 and a null series let the framework pick the number itself.
            return gerarNFCe(venda, 0, null, out msgErroNFCe);
        }

        /// <summary>
        /// The mirror of `GerarNFCeNumeroAutomatico`. It turns automatic numbering off only when
        /// the flag says it is on, so the given number and series are used as they are.
        /// </summary>
        public static NFCeCFWin GerarNFCeNumeroEspecifico(Data.Venda venda, long numeroNota, string serieNota, out string msgErroNFCe)
        {
            if (controleNumeracaoAutomaticaAtivo)
            {
                if (!ativarControleNumeracaoAutomatico(false, out msgErroNFCe))
                    return null;

                controleNumeracaoAutomaticaAtivo = false;
            }

            return gerarNFCe(venda, numeroNota, serieNota, out msgErroNFCe);
        }

        /// <summary>
        /// Turns the two results of the private `gerarNFCe` into one. A call counts as a success
        /// only when that method returns true and also produces a note. A non-null note can still
        /// come back on failure, for example when the number proved to be already used. Callers
        /// must therefore look at `msgErroNFCe`, not only at the note.
        /// </summary>
        public static NFCeCFWin gerarNFCe(Data.Venda venda, long numeroNota, string serieNota, out string msgErroNFCe)
        {
            msgErroNFCe = null;
            NFCeCFWin nfce;
            bool funcaoDeuCerto = false;
            if (gerarNFCe(venda, numeroNota, serieNota, out msgErroNFCe, out nfce))
            {
                if (nfce != null)
                    funcaoDeuCerto = true;
            }

            // Código colocado em um if, porque às vezes a NFC-e "dava certo", vinha mensagem de erro,
            // mas a NFC-e "era confirmada como autorizada" na retaguarda, gerando posteriormente
            // duplicidade de NFC-e.
            if (!funcaoDeuCerto)
            {
                // Failures are guaranteed a message. This covers the PDA path, which returns true
                // without a note.
                msgErroNFCe = msgErroNFCe ?? "Motivo desconhecido";

                // Prefixes the return code from the tax authority unless the message already
                // starts with it. For example, code 539 with the message "Duplicidade" becomes
                // "539-Duplicidade", and a second pass leaves it as it is.
                if (nfce != null && nfce.CodigoRetornoSefazGeracao > 0)
                {
                    if (!msgErroNFCe.StartsWith(nfce.CodigoRetornoSefazGeracao.ToString()))
                        msgErroNFCe = string.Format("{0}-{1}", nfce.CodigoRetornoSefazGeracao, msgErroNFCe);
                }
            }

            return nfce;
        }

        /// <summary>
        /// Runs the full emission: clean up, choose the DANFE model, wait for contingency
        /// processing, check the certificate, then open, add items, total, add payments and close.
        /// After that it numbers the note, saves it and backs it up. Any step that fails returns
        /// false with `msgErro` set, and earlier steps are not undone.
        /// </summary>
        private static bool gerarNFCe(Data.Venda venda, long numeroNota, string serieNota, out string msgErro, out NFCeCFWin nfce)
        {
            nfce = null;
            msgErro = null;

            // On the PDA the method reports success without building a note. The public wrapper
            // then treats the missing note as a failure.
            if (Data.CacheDados.ExecutandoAplicativoPDA)
                return true;

            excluirXMLNFCe();

            // A sale with a deferred payment forces one specific DANFE model. The choice is stored
            // in the static property and is not reset here, so later notes keep it until other
            // code changes it.
            if (PDV.ContemPagamentoAPrazo(venda.Pagamentos.ToList()))
                ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.ModeloDanfeRenvivia;

            // Waits, for at most 10 s, until contingency processing stops, so that it does not
            // work on the same framework files while this note is built.
            aguardarInterrupcaoTratamentoContingencias();

            if (!validarCertificadoDigital())
            {
                msgErro = "O certificado digital da empresa existente no servidor (InvoiCy) está expirado!\r\n\r\nPor favor, atualize o certificado e reinicie o sistema.";
                return false;
            }

            if (!configurarModeloImpressaoDanfeSelecionado(ModeloImpressaoDanfeSelecionado))
                return false;

            // The subtotal discount is spread across the items before they are added, so each item
            // sent to the note already carries its share. The call may replace `venda`.
            Venda.RatearDescontoSubtotalEntreItensCFWin(ref venda);

            bool gerarChaveAleatoria;

            // `gerarChaveAleatoria` is produced while the note is opened and passed on to the item
            // step, which uses it for each item.
            if (!abrirNFCe(venda, numeroNota, serieNota, out gerarChaveAleatoria, out msgErro))
                return false;

            if (!incluirItensNFCe(venda, gerarChaveAleatoria, out msgErro))
                return false;

            if (!totalizarNFCe(venda, out msgErro))
                return false;

            if (!incluirPgtosNFCe(venda, out msgErro))
                return false;

            int numeroUltimaNFCe;
            if (!lerNumeroUltimaNFCeGeradaXML(out numeroUltimaNFCe, out msgErro))
                return false;

            // The next number is taken as the last generated number plus one. For example, 1234 in
            // the XML gives 1235.
            long numeroProximaNFCe = numeroUltimaNFCe + 1;

            // A clash is possible only when the next number is at or below the highest number this
            // class has recorded. Only then does it ask whether a note with that number already
            // exists for this terminal.
            if (numeroProximaNFCe <= maiorNumeroUsadoNFCe)
            {
                if (verificarExistenciaNota(numeroProximaNFCe, Sistema.NumeroTerminal.ToString()))
                {
                    msgErro = string.Format("Já foi emitida uma outra nota com esse mesmo número ({0}).\r\nPor favor, verifique o número da última nota emitida e acerte a configuração do sistema referente à numeração das notas (parâmetro {1}).", numeroProximaNFCe, Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.NFCe_NumeroUltimaNFCeEmitida));
                    Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, msgErro);
                    return false;
                }
            }

            // Before the note is closed, it stores the expected number and the sale id as
            // `number|id`, for example "1235|987". The value stays set if the process stops
            // midway. It is cleared only after a save whose result is
            // `NumeroAcusadoNoArquivoEhCorreto`.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_NumeroUltimaNFCeEmitida_ProximoDefinidoAnteriormente, numeroProximaNFCe + "|" + venda.Id, true);
            int numeroUltimaNFCeGeradaAntesEmissao;

            // `encerrarNFCe` closes the note and reports the number that was last generated before
            // this emission. If the close fails, that number is used to set the profile parameter
            // back to last-plus-one.
            nfce = encerrarNFCe(venda, numeroUltimaNFCe, out numeroUltimaNFCeGeradaAntesEmissao, out msgErro);

            if (nfce == null)
            {
                atualizarParametroNumeroNFCe(numeroUltimaNFCeGeradaAntesEmissao);
                return false;
            }

            bool obterNumeroProximaNFCeAPartirDoArquivoTemplate = false;

            // Obter o número do XML antes de fazer o backup, pois este número, em caso de contingência offline,
            // é o próprio número que vai ser usado no arquivo de backup
            long numeroProximaNFCeGeradaNoXml;
            // Passes `true`, so reading the number also updates the profile parameter to that
            // number plus one. This happens before the backup, because in offline contingency the
            // backup file uses this same number.
            obterNumeroUltimaNFCeEnviada(venda, !obterNumeroProximaNFCeAPartirDoArquivoTemplate, out numeroProximaNFCeGeradaNoXml);

            // A zero number also covers the case where the stored value was not a `long`, which
            // `obterNumeroUltimaNFCeEnviada` turns into 0. Either way, the note is dropped and the
            // parameter is resynced.
            if (numeroProximaNFCeGeradaNoXml <= 0)
            {
                nfce = null;

                if (Util.IsNullOrTrimEmpty(msgErro))
                    msgErro = "Erro desconhecido na emissão da NFC-e";

                atualizarParametroNumeroNFCe(numeroUltimaNFCeGeradaAntesEmissao);
                return false;
            }

            // Verificar maior número usado em NFC-e. Usado para ajudar a prevenir
            // emissão de notas usando já existente na retaguarda
            if (numeroProximaNFCeGeradaNoXml > maiorNumeroUsadoNFCe)
            {
                maiorNumeroUsadoNFCe = numeroProximaNFCeGeradaNoXml;
            }

            nfce.IdVendaOrigem = venda.Id;
            nfce.Numero = numeroProximaNFCeGeradaNoXml;
            // The document identification number is always set equal to the note number taken from
            // the XML.
            nfce.NumeroIdentificacaoDocumento = nfce.Numero;
            nfce.DataHoraCPUEncerramento = DateTime.Now;

            string erroObterDadosNFCe;

            // Fills in the rest of the note, such as protocol, return code and status, from the
            // last-sent data. If this fails, the note is dropped and an earlier `msgErro` wins
            // over this error.
            if (obterDadosUltimaNFCeEnviada(venda, ref nfce, out erroObterDadosNFCe))
            {
                // No caso de a NFC-e atual ter sido rejeitada por duplicidade, o que significa que o número realmente utilizado não é acusado neste xml, vamos atualizar para que seja reportado corretamente
                if (nfce.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.ComprovadaUltimoNumeroUsadoAnteriormente_FaltaAutorizacaoNota)
                {
                    nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.NumeroNaoUtilizado_JaUtilizadoPelaRetaguarda;
                    nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroAcusadoNoArquivoEhCorreto;
                }
                else
                {
                    // An empty protocol leaves the note marked as sent without authorization. Any
                    // protocol marks it as authorized.
                    if (Util.IsNullOrTrimEmpty(nfce.ProtocoloAutorizacaoGeracao))
                        nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.SemProtocolo;
                    else
                        nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada;

                    nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.NumeroUtilizado;
                    nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroNaoTratadoIndevidamente;
                }

                NFCeCFWin nfceAuxiliar = null;

                // Como o caixa usa por padrão (ou seja, como regra) a numeração automática da NFC-e, e quando
                // em contingência offline há um gap automático nas numerações, vamos gerar uma NFC-e informando
                // no XML o número exato para fazer a operação, para ficar menos "confuso" na avalição do comportamento das notas,
                // por parte de quem acompanha este tipo de informação
                if (nfce.Numero > numeroUltimaNFCe + 1)
                {
                    nfceAuxiliar = new NFCeCFWin();
                    nfceAuxiliar.NumeroTerminalEmissor = Sistema.NumeroTerminal;
                    nfceAuxiliar.IdVendaOrigem = nfce.IdVendaOrigem;
                    nfceAuxiliar.Numero = nfce.Numero - 1;
                    nfceAuxiliar.NumeroIdentificacaoDocumento = nfceAuxiliar.Numero;
                    nfceAuxiliar.Serie = nfce.Serie;
                    nfceAuxiliar.DataHoraCPUEncerramento = DateTime.Now;
                    nfceAuxiliar.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.AutorizadoEnvio;
                    nfceAuxiliar.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.SemProtocolo;
                    nfceAuxiliar.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Inicial;
                    nfceAuxiliar.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Inicial;
                    nfceAuxiliar.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.NumeroNaoUtilizado_ContenhoNumeroNoTagCertaCabeDFeAceitarRejeitar;
                    nfceAuxiliar.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroAcusadoNoArquivoEhCorreto;
                }

                // The auxiliary note is null when there is no gap. Both notes are saved together
                // with the sale.
                salvarNFCe(nfce, nfceAuxiliar, venda, false);

                // `salvarNFCe` receives the note by reference, so this reads the result as it
                // stands after saving. In the branches above, only the already-used-number case
                // sets this value before the save.
                if (nfce.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroAcusadoNoArquivoEhCorreto)
                {
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_NumeroUltimaNFCeEmitida_ProximoDefinidoAnteriormente, string.Empty, true);
                }

                // Backups and the check on the authority's return code run for every note that
                // reaches this point, including the already-used-number case.
                fazerBackupsXML(venda, nfce);
                verificarNecessidadeTratamentoEspecialConformeCodigoRetornoSefaz(nfce);

                // An already-used number returns false even though the note has been saved. The
                // wrapper then returns the note together with an error message.
                return nfce.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.ComprovadaUltimoNumeroUsadoAnteriormente_FaltaAutorizacaoNota;
            }
            else
            {
                if (Util.IsNullOrTrimEmpty(msgErro))
                    msgErro = erroObterDadosNFCe;

                nfce = null;
                return false;
            }
        }

        /// <summary>
        /// Método para verificar se o número da última NFC-e gerada está atualizado conforme o parâmetro e, caso não esteja, atualiza-lo para o correto e usá-lo como base para o próximo numero de NFC-e.
        /// </summary>
        /// <param name="numUltimaNFCeGerada">Valor real do número da última NFC-e gerada. Caso seja menor ou igual a zero, o método irá buscar esse valor em '<seealso cref="ConfiguracaoNFCe.ArquivosXML.GNE_Framework"/>'</param>
        private static void atualizarParametroNumeroNFCe(int numUltimaNFCeGerada)
        {
            string msgErroAux;

            if (numUltimaNFCeGerada <= 0 && !lerNumeroUltimaNFCeGeradaXML(out numUltimaNFCeGerada, out msgErroAux))
            {
                Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, "Erro na leitura do número da última NFC-e gerada: " + (msgErroAux ?? "Erro desconhecido"));
                return;
            }

            // Values of 0 and 1 leave the parameter untouched. Otherwise it is written only when
            // it differs from last-plus-one. For example, last 1234 with the parameter at 1200
            // writes 1235 for this terminal, and a parameter already at 1235 is left alone.
            if (numUltimaNFCeGerada > 1)
            {
                int parValorProximoNumeroNFCeAutorizacao = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NFCe_NumeroUltimaNFCeEmitida));
                if (parValorProximoNumeroNFCeAutorizacao != (numUltimaNFCeGerada + 1))
                {
                    Perfil.AtualizarValorPerfil(PerfisLogicos.NFCe_NumeroUltimaNFCeEmitida, (int)Sistema.NumeroTerminal, (numUltimaNFCeGerada + 1).ToString());
                }
            }
        }

        /// <summary>
        /// Writes the number to the `IDE\nNF` tag of the framework XML. The success flag from
        /// `configurarTagXML` is dropped, so only `msgErro` shows whether the write worked.
        /// </summary>
        private static void alterarNumeroUltimaNFCeGeradaXML(int numero, out string msgErro)
        {
            configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, "IDE\\nNF", numero.ToString(), out msgErro);
        }

        /// <summary>
        /// Prints like the overload below but discards both the text and the result.
        /// </summary>
        public static void TratarImpressaoDanfeNFCeUsandoArquivoTexto(bool reimpressao)
        {
            string textoDanfe;
            TratarImpressaoDanfeNFCeUsandoArquivoTexto(out textoDanfe, reimpressao);
        }

        /// <summary>
        /// Prints without the reprint flag, so nothing is printed while the selected model is 0.
        /// </summary>
        public static bool TratarImpressaoDanfeNFCeUsandoArquivoTexto(out string textoDanfe)
        {
            return TratarImpressaoDanfeNFCeUsandoArquivoTexto(out textoDanfe, false);
        }

        public static bool TratarImpressaoDanfeNFCeUsandoArquivoTexto(out string textoDanfe, bool reimpressao)
        {
            textoDanfe = ObterTextoDanfeNFCe();

            // Printing happens only when there is text, and only when a non-zero model is selected
            // or this is a reprint. Any other case returns false without printing.
            if (!Util.IsNullOrTrimEmpty(textoDanfe) && (ModeloImpressaoDanfeSelecionado != 0 || reimpressao))
            {
                // Null characters are logged as `|NULL|` so that printer control bytes do not cut
                // the log entry short.
                Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, "Texto impressão Danfe:\r\n" + textoDanfe.Replace("\0", "|NULL|"));

                // True is returned only after the printer accepts the text, and the document is
                // closed only in that case.
                if (ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(textoDanfe))
                {
                    ComunicacaoImpressoraNaoFiscal.EncerrarImpressaoDocumento();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when text-file printing is off or when `arquivoFormatado.txt` is missing
        /// from the executable folder.
        /// </summary>
        public static string ObterTextoDanfeNFCe()
        {
            // Caso seja para imprimir a DANFE em NFC-e usando a rotina que envia arquivo de texto
            if (Sistema.ImpressaoNFCeUsandoArquivoTexto && File.Exists(Path.Combine(Util.PastaExecutavel, "arquivoFormatado.txt")))
            {
                // `Encoding.Default` is the system's default code page, so the file must be
                // written in that encoding for accented characters to read correctly.
                string textoDanfe = File.ReadAllText(Path.Combine(Util.PastaExecutavel, "arquivoFormatado.txt"), Encoding.Default);

                // The logo comes first, and the tag conversion then runs over both logo and text,
                // so any tags in the logo are converted too.
                textoDanfe = ComunicacaoImpressoraNaoFiscal.AdicionarLogotipo(TipoDocumentoImprimir.DANFe_NFCe_HTML, true) + textoDanfe;
                textoDanfe = converterTextoDeTagsNFCeDarumaParaTagsCFWin(textoDanfe);

                return textoDanfe;
            }

            return null;
        }

        /// <summary>
        /// Only code 539 leads to special handling. It shows a blocking error that names the note
        /// number and the profile parameter to fix. Every other code passes silently.
        /// </summary>
        private static void verificarNecessidadeTratamentoEspecialConformeCodigoRetornoSefaz(NFCeCFWin nfce)
        {
            // Rejeição 539: duplicidade de NFC-e, número já utilizado
            if (nfce.CodigoRetornoSefazGeracao == 539)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("ATENÇÃO! O Sefaz rejeitou essa NFC-e acusando duplicidade de números, ou seja, já foi emitida uma outra nota com esse mesmo número ({0}).\r\n\r\nPor favor, verifique o número da última nota emitida e acerte a configuração do sistema referente à numeração das notas (parâmetro {1}).", nfce.Numero, Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.NFCe_NumeroUltimaNFCeEmitida)), TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Obtém o número da última NFC-e enviada e, se solicitado, atualiza o parâmetro do número da próxima NFC-e.
        /// </summary>
        private static bool obterNumeroUltimaNFCeEnviada(Data.Venda venda, bool atualizarParametroNumeroProximaNFCe, out long numeroNF)
        {
            // `numeroNF` stays 0 when the read fails.
            numeroNF = 0;
            string msgErro;

            object dado;
            if (obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal.NumeroNota, out dado, out msgErro))
            {
                // A stored value that is not a boxed `long` becomes 0 here, yet the method still
                // returns true. Callers therefore also check for a value of zero or less.
                numeroNF = dado as long? ?? 0;

                if (atualizarParametroNumeroProximaNFCe)
                    atualizarParametroNumeroNFCe((int)numeroNF);

                return true;
            }

            Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, string.Format("ERRO: Não conseguiu obter o número da NFC-e! Venda ID={0} - Msg Erro: {1}", venda.Id, (msgErro ?? "Erro desconhecido")));
            return false;
        }

        /// <summary>
        /// Saves the note alone: no auxiliary note, no sale, and `false` for the last flag.
        /// </summary>
        private static void salvarNFCe(NFCeCFWin nfce)
        {
            salvarNFCe(nfce, null, null, false);
        }
    }
}
