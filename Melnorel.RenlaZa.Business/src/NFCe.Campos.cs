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

        /// <summary>
        /// Códigos de situação que indicam nota (ou cancelamento) em contingência on-line. O projeto não traz esses
        /// códigos em nenhum ponto (nem enum, nem constante, nem comentário); enquanto não forem informados aqui,
        /// nenhum código é tratado como contingência on-line.
        /// </summary>
        private static readonly int[] codigosSituacaoContingenciaOnline = new int[0];

        private static bool verificarCodigoSituacaoReferenteContingenciaOnline(int codigoSituacao)
        {
            return codigosSituacaoContingenciaOnline.Contains(codigoSituacao);
        }

        #endregion

        #region Emissão pelo MID-e, série e Danfe

        /// <summary>
        /// Emite a NFC-e da venda pelo MID-e: série do terminal (NFCeSerie, senão o perfil NumeroSerieNFCe), número do
        /// perfil da próxima NFC-e, em contingência quando a central do MID-e estiver em contingência. A nota devolvida
        /// é gravada e o perfil passa a conter o número seguinte. Sem resposta do MID-e devolve null.
        /// </summary>
        public static Data.NFCe GerarNFCe_MIDe(Data.Venda venda, out string msgErroNFCe)
        {
            msgErroNFCe = null;

            short serieNota = obterSerieNFCeTerminal(TipoTerminal.PDV, (int)Sistema.NumeroTerminal);
            long numeroNota = Util.ToInt64(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NFCe_NumeroUltimaNFCeEmitida));
            if (numeroNota <= 0)
                numeroNota = 1;

            string textoComplementar = string.Empty, textoFisco = string.Empty;
            bool emitirEmContingencia = ComunicacaoMID.ObterTipoEmissaoNFCeMID() == TipoEmissaoNFCe.OffLine;

            Data.NFCe nfce = ComunicacaoMID.SolicitarAutorizacaoNFCe(venda, ref textoComplementar, ref textoFisco, serieNota, numeroNota, emitirEmContingencia, out msgErroNFCe, TiposDocumentoFiscal.NFCe, DateTime.Now);
            if (nfce == null)
            {
                msgErroNFCe = msgErroNFCe ?? "Motivo desconhecido";
                return null;
            }

            salvarNFCe(nfce, null, venda, false);
            Perfil.AtualizarValorPerfil(PerfisLogicos.NFCe_NumeroUltimaNFCeEmitida, (int)Sistema.NumeroTerminal, (numeroNota + 1).ToString());

            if (!Util.IsNullOrTrimEmpty(nfce.DescricaoMotivoRejeicao))
                msgErroNFCe = nfce.DescricaoMotivoRejeicao;

            return nfce;
        }

        /// <summary>Série da NFC-e do terminal (tabela NFC_E_SERIE); sem registro, a do perfil NumeroSerieNFCe.</summary>
        private static short obterSerieNFCeTerminal(TipoTerminal tipoTerminal, int numeroTerminal)
        {
            Data.NFCeSerie nfceSerie = Sistema.Sessao.QueryOver<Data.NFCeSerie>().Where(s => s.TipoTerminalNumerico == (short)tipoTerminal && s.NumeroTerminal == numeroTerminal).Take(1).SingleOrDefault();
            return nfceSerie != null ? nfceSerie.Serie : (short)Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroSerieNFCe));
        }

        public static bool AtualizarSerieNFCe(TipoTerminal tipoTerminal, int numeroTerminal, short serie, bool salvar)
        {
            return AtualizarSerieNFCe(tipoTerminal, numeroTerminal, serie, out short serieAnterior, out string terminalQueUsaSerie, salvar);
        }

        /// <summary>
        /// Associa a série ao terminal (tabela NFC_E_SERIE). Devolve false quando o terminal já usa essa série. Informa a
        /// série anterior do terminal e, quando outro terminal já usa a série, qual ("PDV n"). Com salvar false nada é
        /// gravado (apenas a simulação para avisar o usuário).
        /// </summary>
        public static bool AtualizarSerieNFCe(TipoTerminal tipoTerminal, int numeroTerminal, short serie, out short serieAnterior, out string terminalQueUsaSerie, bool salvar)
        {
            Data.NFCeSerie nfceSerie = Sistema.Sessao.QueryOver<Data.NFCeSerie>().Where(s => s.TipoTerminalNumerico == (short)tipoTerminal && s.NumeroTerminal == numeroTerminal).Take(1).SingleOrDefault();
            serieAnterior = nfceSerie != null ? nfceSerie.Serie : (short)0;

            Data.NFCeSerie outroTerminal = Sistema.Sessao.QueryOver<Data.NFCeSerie>().Where(s => s.Serie == serie && !(s.TipoTerminalNumerico == (short)tipoTerminal && s.NumeroTerminal == numeroTerminal)).Take(1).SingleOrDefault();
            terminalQueUsaSerie = outroTerminal != null ? string.Format("{0} {1}", outroTerminal.TipoTerminal, outroTerminal.NumeroTerminal) : string.Empty;

            if (nfceSerie != null && nfceSerie.Serie == serie)
                return false;

            if (salvar)
            {
                if (nfceSerie == null)
                    nfceSerie = new Data.NFCeSerie() { TipoTerminal = tipoTerminal, NumeroTerminal = numeroTerminal };
                nfceSerie.Serie = serie;
                DAO.Salvar(nfceSerie);
            }

            return true;
        }

        /// <summary>
        /// Acrescenta à mensagem de informações dos abastecimentos da venda (levada às informações complementares da
        /// NFC-e) os dados do abastecimento de um item: bico, bomba, tanque e encerrantes.
        /// </summary>
        public static void MontarMensagemInformacoesAbastecimento(Data.Venda venda, string nBico, string nBomba, string nTanque, string vEncIni, string vEncFin)
        {
            string linha = string.Format("Bico:{0} Bomba:{1} Tanque:{2} EncIni:{3} EncFin:{4}", nBico, nBomba, nTanque, vEncIni, vEncFin);
            venda.MensagemInformacoesAbastecimentos = Util.IsNullOrTrimEmpty(venda.MensagemInformacoesAbastecimentos) ? linha : venda.MensagemInformacoesAbastecimentos + "\r\n" + linha;
        }

        /// <summary>Apresenta a mensagem que a SEFAZ devolveu na autorização da NFC-e da venda, caso exista.</summary>
        public static void ExibirMensagemSEFAZ(Data.Venda venda)
        {
            Data.NFCe nfce = venda?.DocumentoFiscal as Data.NFCe;
            if (nfce == null || Util.IsNullOrTrimEmpty(nfce.MensagemSEFAZ))
                return;

            Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Mensagem da SEFAZ para a NFC-e {0}:\r\n\r\n{1} - {2}", nfce.Numero, nfce.CodigoMensagemSEFAZ, nfce.MensagemSEFAZ), TiposMensagem.Informacao);
        }

        /// <summary>
        /// Para a NFC-e, solicita ao operador o modelo do Danfe a imprimir e o guarda como modelo selecionado (sem
        /// confirmação, o modelo selecionado não muda).
        /// </summary>
        public static void VerificarSolicitacaoModeloDanfe(Data.Venda venda, TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            if (!Sistema.NFCeAtiva || (tipoDocumentoFiscal != TiposDocumentoFiscal.NFCe && tipoDocumentoFiscal != TiposDocumentoFiscal.NotaFiscalConsumidorEletronica))
                return;

            ModelosImpressaoDanfeNFCe? modeloDanfe = SelecionarModeloImpressaoDanfe(venda, false);
            if (modeloDanfe.HasValue)
                ModeloImpressaoDanfeSelecionado = modeloDanfe.Value;
        }

        /// <summary>
        /// Imprime o Danfe da NFC-e da venda (texto gerado pela biblioteca) e devolve o texto em textoDanfe. Com
        /// somenteObterTexto, o texto é só devolvido, para ser impresso/apresentado por outro meio (POS, autoatendimento).
        /// </summary>
        public static bool TratarImpressaoDanfeNFCe(Data.Venda venda, out string textoDanfe, bool reimpressao = false, bool somenteObterTexto = false)
        {
            if (somenteObterTexto)
            {
                textoDanfe = ObterTextoDanfeNFCe();
                return !Util.IsNullOrTrimEmpty(textoDanfe);
            }

            return TratarImpressaoDanfeNFCeUsandoArquivoTexto(out textoDanfe, reimpressao);
        }

        #endregion

        #region Parâmetros remotos

        /// <summary>
        /// Chaves de parceiro InvoiCy (tag EmpPK): guardadas fora do código-fonte, lidas do cfwin.ini (seção NFCE);
        /// sem a configuração ficam vazias.
        /// </summary>
        private static string chaveParceiroInvoicyMelnorel => Configuracao.IniProfile.GetValue("NFCE", "ChaveParceiroInvoicyMelnorel", string.Empty);
        private static string chaveParceiroInvoicyBeltaro => Configuracao.IniProfile.GetValue("NFCE", "ChaveParceiroInvoicyBeltaro", string.Empty);

        /// <summary>
        /// Prazo limite de cancelamento da NFC-e da UF do estabelecimento, lido do parâmetro remoto
        /// PrazoLimiteCancelamentoNFCe (lista por UF). Sem o parâmetro para a UF, TempoLimite fica vazio (0 minutos).
        /// </summary>
        public static Data.PrazoLimiteCancelamentoNFCe prazoLimiteCancelamentoNFCe
        {
            get
            {
                string json = AdministracaoRemota.LerParametroRemoto(Util.GetDescription(InformacoesGeraisSistema.PrazoLimiteCancelamentoNFCe));
                string uf = (Sistema.Registro.UF ?? string.Empty).Trim().ToUpper();
                List<Data.PrazoLimiteCancelamentoNFCe> prazos = Util.IsNullOrTrimEmpty(json) ? null : Util.ToObjectFromJson<List<Data.PrazoLimiteCancelamentoNFCe>>(json);

                return (prazos ?? new List<Data.PrazoLimiteCancelamentoNFCe>()).FirstOrDefault(p => (p.UF ?? string.Empty).Trim().ToUpper() == uf)
                       ?? new Data.PrazoLimiteCancelamentoNFCe() { UF = uf };
            }
        }

        /// <summary>
        /// Verdadeiro quando a NFC-e está sendo emitida em contingência (central do MID-e em contingência) e a UF
        /// exige a identificação do consumidor nesse caso.
        /// </summary>
        public static bool ExigirIdentificacaoConsumidorEmissaoNFCeContingencia()
        {
            return Sistema.EmitirNFCePeloMIDe && ComunicacaoMID.ObterTipoEmissaoNFCeMID() == TipoEmissaoNFCe.OffLine
                   && Fiscal.VerificarObrigatoriedadeIdentificacaoConsumidorEmissaoNFCeContingencia();
        }

        /// <summary>Indica se a NFC-e usa o leiaute 4.00 (perfil UsarVersaoLayout400MID, lido em ComunicacaoMID.Inicializar).</summary>
        public static bool VerificarUtilizacaoLayout400()
        {
            return ComunicacaoMID.versaoLayout400;
        }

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
