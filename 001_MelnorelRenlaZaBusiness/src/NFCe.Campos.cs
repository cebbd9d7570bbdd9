/*
 * Estado da NFC-e mantido entre chamadas (pastas e arquivos da biblioteca, listas de notas em
 * contingência, controles de inicialização e dos tratamentos periódicos) e as verificações dos
 * códigos de situação da SEFAZ usadas pelos tratamentos das notas.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        #region Pastas e arquivos

        private static string pastaConfig;
        private static string pastaExecutavelCFWIN;
        private static string pastaSistema;
        private static string caminhoXMLCompleto;
        private static string caminhoArquivoGNEXMLPastaConfig;
        private static string caminhoArquivoGNEXMLPastaBin;
        private static string caminhoArquivoDFWXMLPastaConfig;
        private static string caminhoArquivoDFWXMLPastaBin;
        private static string pastaArquivosContingenciaOfflineAguardandoEnvio;
        private static string pastaArquivosContingenciaOfflineNotasRejeitadas;
        private static string pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas;
        private static string pastaArquivosErroContingenciaOffline;
        private static string pastaArquivosContingenciaOfflineEnvioAdiado;
        private static string pastaArquivosEnviadosNaoExcluidosPeloDFW;
        private static string pastaArquivosContingenciaOfflineReservadosEnvioPosterior;
        private static string versoesDLLsEXE;

        #endregion

        #region Controles

        /// <summary>Acima desta quantidade de arquivos aguardando envio, a pasta é reservada para envio posterior.</summary>
        private const int qtdMaximaArquivosAguardandoEnvio = 100;
        /// <summary>Horas após a emissão a partir das quais a nota ainda não processada pela Sefaz gera alerta.</summary>
        private const int qtdHorasAlertaNFCeContingenciaOffline = 24;
        private const int qtdHorasAlertaNFCeContingenciaOnline = 24;

        private static int qtdArquivosReservadosEnvioPosterior;
        private static long maiorNumeroUsadoNFCe;
        private static long numeroUltimaNFCeEmitidaXML_InicializacaoSistema;
        private static bool numeroUltimaNFCeEmitidaXML_InicializacaoSistema_JaLido;
        private static bool inicializandoNFCe;
        private static bool inicializacaoConcluida;
        private static bool executandoTratamentoContingencias;
        private static bool controleNumeracaoAutomaticaAtivo;
        private static bool controleNotasSituacaoAlertaIniciado;
        private static DateTime dataVencimentoCertificadoDigital;
        private static DateTime dataHoraUltimaExecucaoTratamentosPeriodicos;
        private static DateTime dataHoraFalhaExecucaoTratamentosPeriodicos;
        private static DateTime dataHoraUltimaVerificacaoArquivosContingencia;
        private static DateTime dataHoraUltimoTratamentoSaltosNumeracao;
        private static DateTime dataHoraUltimaConsultaCertificadoDigitalInvoiCy;

        private static Dictionary<int, DadosBasicosNFCe> notasContingenciaOffline;
        private static Dictionary<int, DadosBasicosNFCe> notasContingenciaOnline;
        private static Dictionary<int, DadosBasicosNFCe> notasAguardandoTratamentoNumeroDescartado;
        private static List<int> idsNotasEventosContingenciaRejeitados;

        #endregion

        #region Grupos de ICMS do item (preenchidos no XML da biblioteca)

        private static bool devePreencherCamposCSOSN102;
        private static bool devePreencherCamposCSOSN500;
        private static bool devePreencherCamposCSOSN900;
        private static bool devePreencherCamposICMS00;
        private static bool devePreencherCamposICMS20;
        private static bool devePreencherCamposICMS40;
        private static bool devePreencherCamposICMS60;
        private static bool devePreencherCamposICMS90;
        private static bool camposCSOSN102Preenchidos;
        private static bool camposCSOSN500Preenchidos;
        private static bool camposCSOSN900Preenchidos;
        private static bool camposICMS00Preenchidos;
        private static bool camposICMS20Preenchidos;
        private static bool camposICMS40Preenchidos;
        private static bool camposICMS60Preenchidos;
        private static bool camposICMS90Preenchidos;

        #endregion

        #region Códigos de situação da SEFAZ

        /// <summary>100 - Autorizado o uso da NF-e; 150 - Autorizado o uso, autorização concedida fora de prazo.</summary>
        private static bool verificarCodigoSituacaoReferenteGeracaoNotaAutorizada(int codigoSituacao)
        {
            return codigoSituacao == 100 || codigoSituacao == 150;
        }

        /// <summary>101/151 - Cancelamento homologado (fora de prazo); 135/155 - Evento de cancelamento registrado (fora de prazo).</summary>
        private static bool verificarCodigoSituacaoReferenteCancelamentoNotaAutorizado(int codigoSituacao)
        {
            return codigoSituacao == 101 || codigoSituacao == 135 || codigoSituacao == 151 || codigoSituacao == 155;
        }

        /// <summary>102 - Inutilização de número homologada.</summary>
        private static bool verificarCodigoSituacaoReferenteInutilizacaoNumeroAutorizada(int codigoSituacao)
        {
            return codigoSituacao == 102;
        }

        #endregion

        #region Parâmetros remotos

        /// <summary>
        /// Lê o parâmetro remoto com, por UF, o valor a partir do qual a identificação do consumidor é obrigatória
        /// na NFC-e. Sem o parâmetro (ou vazio) devolve null, e quem chama usa a sua lista padrão.
        /// </summary>
        public static List<Data.ValorIdentificacaoObrigatoriaNFCE> VerificarValorIdentificacaoObrigatoriaNFCe()
        {
            string json = AdministracaoRemota.LerParametroRemoto(Util.GetDescription(InformacoesGeraisSistema.ValorIdentificacaoObrigatoriaNFCE));

            if (Util.IsNullOrTrimEmpty(json))
                return null;

            return Util.ToObjectFromJson<List<Data.ValorIdentificacaoObrigatoriaNFCE>>(json);
        }

        #endregion

        /// <summary>
        /// Quando a biblioteca já não tem notas em contingência aguardando envio, devolve à pasta de envio
        /// (até o limite) os arquivos reservados para envio posterior, e soma-os à quantidade informada.
        /// </summary>
        private static int tratarQuantidadeMaximaArquivosAguardandoEnvio(int qtdNotasOffline)
        {
            if (qtdNotasOffline > 0 || Util.IsNullOrTrimEmpty(pastaArquivosContingenciaOfflineReservadosEnvioPosterior) || !Directory.Exists(pastaArquivosContingenciaOfflineReservadosEnvioPosterior))
                return qtdNotasOffline;

            List<FileInfo> arquivosReservados = new DirectoryInfo(pastaArquivosContingenciaOfflineReservadosEnvioPosterior).GetFiles("*.*", SearchOption.TopDirectoryOnly).OrderBy(f => f.Name).ToList();
            int qtdMovidos = 0;
            foreach (FileInfo arquivo in arquivosReservados.Take(qtdMaximaArquivosAguardandoEnvio))
            {
                arquivo.MoveTo(Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, arquivo.Name));
                qtdMovidos++;
            }
            qtdArquivosReservadosEnvioPosterior = arquivosReservados.Count - qtdMovidos;

            if (qtdMovidos > 0)
                Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, string.Format("Devolveu {0} arquivos da pasta {1} para {2}", qtdMovidos, pastaArquivosContingenciaOfflineReservadosEnvioPosterior, pastaArquivosContingenciaOfflineAguardandoEnvio));

            return qtdNotasOffline + qtdMovidos;
        }

        /// <summary>
        /// Envia à SEFAZ (pela biblioteca) a inutilização do número da nota descartada e grava a tentativa.
        /// A situação da nota é atualizada pela consulta seguinte (código 102).
        /// </summary>
        private static bool inutilizarNumero(ref Data.NFCe nota, out string msgErro)
        {
            string numero = nota.Numero.ToString();
            Util.GerarLog(TiposLog.RenlaZa_DFe_NFCe, string.Format("Inutilizando número {0} série {1} (tentativa {2})", numero, nota.Serie, nota.QtdEnviosComandoTratamentoNumeroDescartado));

            int ret = API_NFCe.tCFInutilizar_NFCe_Daruma(numero, numero, nota.Serie, "Numeracao descartada por falha na emissao da NFC-e");
            bool ok = API_NFCe.TratarRetorno(ret, out msgErro);

            DAO.Salvar(nota);
            return ok;
        }
    }
}
