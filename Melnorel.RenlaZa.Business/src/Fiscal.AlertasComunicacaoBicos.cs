/*
 * Builds the reference texts for fuel sales by formatting the nozzle number, the start and end
 * meter readings and the quantity into a fixed pattern, with a suffix chosen by sale type, fueling
 * purpose and the ER0204PAFECF flag. VerificarAtivacaoFuncionalidadeEspecial decides whether a
 * special feature is on by combining the customer UF, the active requirement profile's inactive
 * list and the per-feature activation control, and the alert routines consult it before printing.
 * Application settings are rebuilt from the official definitions and written to file whenever
 * their stored version differs from the Business assembly version. Nozzle communication alerts are
 * loaded from the database and printed as managerial reports on the fiscal printer through the
 * main-thread dispatcher. Only after a successful print are their new statuses saved in one
 * transaction and the entities evicted from the session.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe responsável por agrupar os métodos de uso geral relacionados com o PAF-ECF
    /// </summary>
    public partial class Fiscal
    {
        /// <summary>
        /// Obtém o texto que indica a composição do valor de um item de abastecimento
        /// </summary>
        /// <param name="bico">Bico que produziu o item de abastecimento</param>
        /// <param name="quantidade">Quantidade do item</param>
        /// <param name="encerranteInicial">Encerrante inicial da produção do item</param>
        /// <param name="encerranteFinal">Encerrante final da produção do item</param>
        /// <param name="utilizarNumeroBicoReferenteABomba">Indica se deve ser utilizado o identificador do bico a bomba</param>
        /// <param name="tipoCupom">Tipo do cupom</param>
        /// <param name="finalidadeAbastecimento">Finalidade do abastecimento</param>
        /// <returns>String que pode ser utilizado como texto de referência do abastecimento</returns>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            // Overload that forwards the fueling purpose and passes false for
            // manterEncerranteInicialZerado, so a zero or negative starting reading is always
            // rebuilt from the end reading and the quantity.
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, utilizarNumeroBicoReferenteABomba, tipoCupom, false, finalidadeAbastecimento);
        }

        /// <summary>
        /// Obtém o texto que indica a composição do valor de um item de abastecimento
        /// </summary>
        /// <param name="bico">Bico que produziu o item de abastecimento</param>
        /// <param name="quantidade">Quantidade do item</param>
        /// <param name="encerranteInicial">Encerrante inicial da produção do item</param>
        /// <param name="encerranteFinal">Encerrante final da produção do item</param>
        /// <param name="utilizarNumeroBicoReferenteABomba">Indica se deve ser utilizado o identificador do bico a bomba</param>
        /// <param name="tipoCupom">Tipo do cupom</param>
        /// <param name="manterEncerranteInicialZerado">Indica se o encerrante inicial deve ficar zerado caso seja zero</param>
        /// <returns>String que pode ser utilizado como texto de referência do abastecimento</returns>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom, bool manterEncerranteInicialZerado)
        {
            // Overload without a fueling purpose; passing null means the "M" suffix is never
            // added, so only the sale type can add an "A".
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, utilizarNumeroBicoReferenteABomba, tipoCupom, manterEncerranteInicialZerado, null);
        }

        /// <summary>
        /// Obtém o texto que indica a composição do valor de um item de abastecimento
        /// </summary>
        /// <param name="bico">Bico que produziu o item de abastecimento</param>
        /// <param name="quantidade">Quantidade do item</param>
        /// <param name="encerranteInicial">Encerrante inicial da produção do item</param>
        /// <param name="encerranteFinal">Encerrante final da produção do item</param>
        /// <param name="utilizarNumeroBicoReferenteABomba">Indica se deve ser utilizado o identificador do bico a bomba</param>
        /// <param name="tipoCupom">Tipo do cupom</param>
        /// <param name="manterEncerranteInicialZerado">Indica se o encerrante inicial deve ficar zerado caso seja zero</param>
        /// <param name="finalidadeAbastecimento">Finalidade do abastecimento</param>
        /// <returns>String que pode ser utilizado como texto de referência do abastecimento</returns>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom, bool manterEncerranteInicialZerado, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            // The mask has one digit before the point and as many decimals as the nozzle's meter
            // precision. With 3 decimals it is "0.000", so 1234.5 formats as "1234.500", using the
            // current culture's decimal separator.
            string mascaraEncerrantesEQuantidade = "0." + new string('0', bico.NumeroCasasDecimaisEncerrante);
            // A starting reading of zero or below is treated as missing and is rebuilt as the end
            // reading minus the quantity, rounded to meter precision: end 1000.250 and quantity
            // 20.125 give 980.125.
            if (encerranteInicial <= 0)
            {
                if (!manterEncerranteInicialZerado)
                    encerranteInicial = Math.Round(encerranteFinal - quantidade, bico.NumeroCasasDecimaisEncerrante);
                // The start reading is clamped so it never goes below zero. With end 5.000 and
                // quantity 8.000 the rebuilt value -3.000 becomes 0, and a negative value kept by
                // manterEncerranteInicialZerado also becomes 0.
                if (encerranteInicial < 0)
                    encerranteInicial = 0;
            }
            // Both readings are left-padded with zeros to 11 characters, while the quantity is not
            // padded. The nozzle number comes from AutomacaoBico (0 when null) or from Id, with at
            // least two digits. Example: nozzle 3, EI 980.125, EF 1000.250, V 20.125 gives "B03
            // EI0000980.125 EF0001000.250 V20.125".
            string textoReferenciaAbastecimento = string.Format("B{0} EI{1} EF{2} V{3}",
                                                        utilizarNumeroBicoReferenteABomba ? bico.AutomacaoBico.GetValueOrDefault().ToString("00") : bico.Id.ToString("00"),
                                                        encerranteInicial.ToString(mascaraEncerrantesEQuantidade).PadLeft(11, '0'),
                                                        encerranteFinal.ToString(mascaraEncerrantesEQuantidade).PadLeft(11, '0'),
                                                        quantidade.ToString(mascaraEncerrantesEQuantidade));

            // The "M" check is made first and excludes the "A" branch, so a test/calibration
            // fueling under ER0204PAFECF never also gets an "A". Otherwise "A" is added for
            // Preparo or Baixa sales, and for Desconto only when ER0204PAFECF is set. With neither
            // a sale type nor a purpose, no suffix is added.
            if (finalidadeAbastecimento.HasValue && finalidadeAbastecimento.Value == FinalidadesAbastecimento.FluxoTesteCalibracao && Fiscal.ER0204PAFECF)
            {
                textoReferenciaAbastecimento += "M";
            }
            else
            {
                if (tipoCupom.HasValue && (tipoCupom.Value == TiposVenda.Preparo || tipoCupom.Value == TiposVenda.Baixa || (tipoCupom.Value == TiposVenda.Desconto && Fiscal.ER0204PAFECF)))
                    textoReferenciaAbastecimento += "A";
            }

            return textoReferenciaAbastecimento;
        }

        /// <summary>
        /// Obtém o texto que indica a composição da referência de bico com encerrantes
        /// </summary>
        /// <param name="bico">Bico que produziu o item de abastecimento</param>
        /// <param name="encerranteInicial">Encerrante inicial da produção do item</param>
        /// <param name="encerranteFinal">Encerrante final da produção do item</param>
        /// <returns></returns>
        public static string ObterTextoReferenciaBicoEncerrantes(Data.Bico bico, double encerranteInicial, double encerranteFinal)
        {
            // Uses the same mask and padding as the sale reference, but always uses Id and has no
            // quantity or suffix. Only a negative start reading is changed, to 0; a zero reading
            // stays zero and is never rebuilt from the end reading.
            string mascaraEncerrantesEQuantidade = "0." + new string('0', bico.NumeroCasasDecimaisEncerrante);
            if (encerranteInicial < 0)
                encerranteInicial = 0;

            string textoReferenciaBicoEncerrantes = string.Format("B{0} EI{1} EF{2}", bico.Id.ToString("00"), encerranteInicial.ToString(mascaraEncerrantesEQuantidade).PadLeft(11, '0'), encerranteFinal.ToString(mascaraEncerrantesEQuantidade).PadLeft(11, '0'));
            return textoReferenciaBicoEncerrantes;
        }

        /// <summary>
        /// Decides whether a special feature is enabled. It throws when no UF is available;
        /// otherwise it answers by a fixed precedence: no control list at all, then the active
        /// profile's inactive list, then the feature entry's UFs, then its default activation type.
        /// </summary>
        public static bool VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais funcionalidade)
        {
            string ufParaVerificacao;
            // The UF in Sistema.Registro takes precedence; the one cached in CacheDados is used
            // only when Registro is null or its UF is blank.
            if (Sistema.Registro != null && !Sistema.Registro.UF.IsNullOrTrimEmpty())
            {
                ufParaVerificacao = Sistema.Registro.UF;
            }
            else
            {
                ufParaVerificacao = CacheDados.UFRegistroCliente;
            }

            // Without a UF no decision can be made, so the error is logged and an exception is
            // thrown. The alert routine in this class calls this method outside any try block, so
            // the exception reaches that routine's caller.
            if (ufParaVerificacao.IsNullOrTrimEmpty())
            {
                string mensagemErro = "O certificado não possui a informação da UF do cliente";
                Util.GerarLog(TiposLog.Erro, "ERRO: " + mensagemErro);
                throw new Exception(mensagemErro);
            }

            // Only this side of the comparison is trimmed and upper-cased; the entries in the UFs
            // list are compared exactly as stored.
            ufParaVerificacao = ufParaVerificacao.Trim().ToUpper();
            
            // With no activation control list at all, every feature simply follows
            // VersaoClientePadraoNacional.
            if (Sistema.InformacoesAplicativo.ControleAtivacaoFuncionalidadeEspecial == null)
                return Sistema.VersaoClientePadraoNacional;

            //Se for versão de cliente padrão nacional e tiver perfis com requisitos do PAF-ECF personalizado definido na Business, verifica se a funcionalidade deve ser desabilitada neste perfil de implementações
            if (Sistema.VersaoClientePadraoNacional && !Sistema.InformacoesAplicativo.PerfisRequisitosPAFECF.IsNullOrEmpty())
            {
                // A feature listed as inactive in the active profile is reported off, even if its
                // control entry below would enable it. This check is made only for the
                // national-standard version, and only when a profile identification is found and
                // matches a profile.
                string identificacaoPerfilRequisitosPAFECFAtivo = obterPerfilPAFECFAtivo(false);
                if (!identificacaoPerfilRequisitosPAFECFAtivo.IsNullOrTrimEmpty())
                {
                    PerfilRequisitosPAFECF perfilRequisitosPAFECFAtivo = Sistema.InformacoesAplicativo.PerfisRequisitosPAFECF.FirstOrDefault(p => p.IdentificacaoPerfil == identificacaoPerfilRequisitosPAFECFAtivo);
                    if (perfilRequisitosPAFECFAtivo != null && !perfilRequisitosPAFECFAtivo.FuncionalidadesInativas.IsNullOrEmpty() && perfilRequisitosPAFECFAtivo.FuncionalidadesInativas.Contains(funcionalidade))
                        return false;
                }
            }

            // Only the first control entry for the feature counts; any later entries for the same
            // feature are ignored.
            AtivacaoFuncionalidadeEspecial controleAtivacaoFuncionalidadeEspecialSelecionada = Sistema.InformacoesAplicativo.ControleAtivacaoFuncionalidadeEspecial.FirstOrDefault(x => x.Funcionalidade == funcionalidade);
            // Precedence: with no entry, the result follows VersaoClientePadraoNacional. A
            // non-empty UF list overrides TipoAtivacaoPadrao and enables the feature only for the
            // listed UFs; for example, UFs "SP" and "RJ" with "PR" as the checked UF return false
            // whatever the default type. Otherwise Desativada gives false, Decidida_No_Sistema
            // follows VersaoClientePadraoNacional, and any other type gives true.
            if (controleAtivacaoFuncionalidadeEspecialSelecionada == null)
                return Sistema.VersaoClientePadraoNacional;
            else if (!controleAtivacaoFuncionalidadeEspecialSelecionada.UFs.IsNullOrEmpty())
                return controleAtivacaoFuncionalidadeEspecialSelecionada.UFs.Contains(ufParaVerificacao);
            else if (controleAtivacaoFuncionalidadeEspecialSelecionada.TipoAtivacaoPadrao == TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO)
                return false;
            else if (controleAtivacaoFuncionalidadeEspecialSelecionada.TipoAtivacaoPadrao == TiposPadraoAtivacaoFuncionalidadesEspeciais.Decidida_No_Sistema)
                return Sistema.VersaoClientePadraoNacional;
            else
                return true;
        }

        /// <summary>
        /// Obtém a versão do sistema a partir do arquivo Business
        /// </summary>
        /// <returns></returns>
        public static Version ObterVersaoSistema()
        {
            // Loads the Business assembly from the application base directory with
            // Assembly.LoadFile on every call and returns its assembly version, not its file
            // version.
            return System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melnorel.RenlaZa.Business.dll")).GetName().Version;
        }

        /// <summary>
        /// Verifica se a versão do aplicativo definida no InformacoesAplicativo é diferente da versão do sistema pela porque houve uma atualização e as informacoes do aplicativo atualizado devem ser recriadas com base no que foi definido na configuracao do InformacoesAplicativo oficial.
        /// </summary>
        /// <returns></returns>
        public static Data.InformacoesAplicativo VerificarVersaoSistemaInformacoesAplicativo(Data.InformacoesAplicativo pInformacoesAplicativo)
        {
            //Verifica se a versão do aplicativo definida no InformacoesAplicativo é diferente da versão do sistema pela porque houve uma atualização e as informacoes do aplicativo atualizado deve ser recriadas com base no que foi definido na configuracao do InformacoesAplicativo oficial.
            if (pInformacoesAplicativo.VersaoSistema != Fiscal.ObterVersaoSistema().ToString())
            {
                pInformacoesAplicativo = CriarArquivoInformacoesAplicativo();
            }

            // When the versions match, the same object that was passed in is returned unchanged
            // and nothing is written.
            return pInformacoesAplicativo;
        }

        /// <summary>
        /// Cria um arquivo de InformacoesAplicativo com as definições oficiais, esteja ele com ou sem o sujo.
        /// </summary>
        public static Data.InformacoesAplicativo CriarArquivoInformacoesAplicativo()
        {
            // The official definitions are written to file exactly as obtained, and the object
            // returned is the same one that was saved.
            Data.InformacoesAplicativo info = ObterInformacoesAplicativoOficial();
            
            //Gerar o arquivo do InformacoesAplicativo a partir das definições do InformacoesAplicativoInicializacao pré compilado
            InformacoesAplicativo.ToFile(info);

            return info;
        }

        /// <summary>
        /// Trata os alertas de perda de comunicação dos bicos. Busca-os no banco de dados e imprime-os na impressoara fiscal.
        /// </summary>
        public static void TratarImpressaoRelatoriosPerdaERetornoComunicacaoBicos(Dispatcher dispatcherThreadPrincipal, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            // A single list of offline-nozzle records with pending reports feeds both the loss
            // step and the return step below, each filtering it by its own condition.
            List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente = Bico.RecuperarBicosOfflineImpressaoRelatorioPendente();
            if (bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente.IsNullOrEmpty())
                return;

            //Força uma nova consulta na base de dados, já que há bico offline, mas os dados do banco podem ter mudado durante o processo de envio da pergunta de abastecimento com bico offline
            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            // The loss alerts are handled first. If they fail, the method returns before the
            // return alerts, so in this routine a return report is never printed in a run where
            // the loss report failed.
            if (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RelatorioPerdaComunicacaoComBico))
            {
                //Obtém os bicos alvo de perda de comunicação ainda não emitidas
                List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPerdaComunicacaoPendenteFiltrados = bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente.Where(b => b.StatusComunicacaoBico == TiposStatusComunicacaoBico.PerdaComunicacaoPendenteImpressao).ToList();
                // Printing runs synchronously on the main-thread Dispatcher. The wrapper turns any
                // exception into false, so a failure ends the routine quietly, leaving only the
                // log entry.
                if (!bicosOfflineImpressaoRelatorioPerdaComunicacaoPendenteFiltrados.IsNullOrEmpty())
                {
                    //Trata os alertas de perda de comunicação dos bicos:
                    //Imprime os alertas na ECF e atualiza o banco de dados. Retorna true caso impressão tenha ocorrido e false caso contrário.
                    bool retornoAcionamentoTratarAlertasPerdaComunicacaoBicos = (bool)dispatcherThreadPrincipal.Invoke(DispatcherPriority.Normal, new Func<bool>(() =>
                    (acionarMetodoTratarAlertasPerdaComunicacaoBicosComTratamentoErros(bicosOfflineImpressaoRelatorioPerdaComunicacaoPendenteFiltrados, metodoVerificarEstadoInicioOperacao))));
                    if (!retornoAcionamentoTratarAlertasPerdaComunicacaoBicos)
                        return;
                }
            }

            // The return records are those not yet marked RetornoComunicacaoImpresso whose return
            // time is later than a fixed cutoff date. This filter leaves out records whose return
            // time was never set and still holds the DateTime default.
            if (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RelatorioRetornoComunicacaoComBico))
            {
                //Obtém os bicos alvo de retorno de comunicação ainda não emitidas
                List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente = bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente.Where(b => b.StatusComunicacaoBico != TiposStatusComunicacaoBico.RetornoComunicacaoImpresso && b.DataHoraRetornoComunicacao > new DateTime(2014, 1, 1)).ToList();
                if (!bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente.IsNullOrEmpty())
                {
                    //Trata os alertas de retorno de comunicação dos bicos:
                    //Tratar sobra de abastecimento remanescente do período sem comunicação no caso de o bico ter mais de uma bomba associadas.
                    //Imprime os alertas na ECF e atualiza o banco de dados. Retorna true caso retorno de comunicação tenham sido confirmado e o alerta impresso e false caso contrário.
                    bool retornoAcionamentoTratarAlertasRetornoComunicacaoBicos = (bool)dispatcherThreadPrincipal.Invoke(DispatcherPriority.Normal, new Func<bool>(() =>
                    (acionarMetodoTratarAlertasRetornoComunicacaoBicosComTratamentoErros(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, metodoVerificarEstadoInicioOperacao))));
                    if (!retornoAcionamentoTratarAlertasRetornoComunicacaoBicos)
                        return;
                }
            }
        }

        /// <summary>
        /// Calls the return handler and turns any exception into a logged error and a false result,
        /// so the dispatcher call always gets a bool back.
        /// </summary>
        private static bool acionarMetodoTratarAlertasRetornoComunicacaoBicosComTratamentoErros(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            bool retorno = false;
            try
            {
                retorno = tratarAlertasRetornoComunicacaoBicos(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, metodoVerificarEstadoInicioOperacao);
            }
            catch (Exception ex)
            {
                retorno = false;
                Util.GerarLog(TiposLog.Erro, "ERRO no tratamento dos alertas de retorno de comunicação com os bicos: " + ex.GetExceptionDetails());
            }

            return retorno;
        }

        /// <summary>
        /// The same wrapper for the loss handler: an exception is logged and reported as false
        /// instead of escaping the dispatcher call.
        /// </summary>
        private static bool acionarMetodoTratarAlertasPerdaComunicacaoBicosComTratamentoErros(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            bool retorno = false;
            try
            {
                retorno = tratarAlertasPerdaComunicacaoBicos(bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, metodoVerificarEstadoInicioOperacao);
            }
            catch (Exception ex)
            {
                retorno = false;
                Util.GerarLog(TiposLog.Erro, "ERRO no tratamento dos alertas de perda de comunicação com os bicos: " + ex.GetExceptionDetails());
            }

            return retorno;
        }

        /// <summary>
        /// Prints one managerial report covering every nozzle in the list, then saves them as
        /// PerdaComunicacaoImpresso. The operating-state check must pass first; when it fails, or
        /// the print fails, false is returned and nothing is saved.
        /// </summary>
        private static bool tratarAlertasPerdaComunicacaoBicos(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            //Volta para a thread do cache de dados caso perca o estado de impressora pronta durante o acionamento de envio das perguntas de bicos
            if (!metodoVerificarEstadoInicioOperacao())
                return false;

            //Exibir mensagem de Aguarde
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de perda de comunicação com bico");

            //Lista com os comandos a serem executados para conclusão do tratamento dos relatórios gerenciais
            List<ComandoBD> comandos = new List<ComandoBD>();
            //Montar o texto do relatório em que ocorreu a perda de comunicação
            string textoRelatorioPerdaComunicacao = "ALERTA: PERDA DE COMUNICAÇÃO\r\n";
            // Lines tagged "#PC:" go into a separate text that is appended after all the readable
            // lines, so the report shows the readable block first and the tagged block last.
            string textoRelatorioPerdaComunicacaoSujo = string.Empty;
            foreach (VerificacaoBicoOffline bicoOffline in bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente)
            {
                //Monta o texto do relatório de perda de comunicação da ECF e marca o bico para que não seja emitido novo alerta nesse caso
                if (Fiscal.ER0204PAFECF)
                {
                    // With ER0204PAFECF only tagged lines are produced, and they include the loss
                    // timestamp. The meter reading is rounded to its precision and formatted with
                    // seven integer digits: 1234.5 with 3 decimals gives "0001234.500".
                    textoRelatorioPerdaComunicacaoSujo += string.Format("#PC:B{0:00} EF{1} ITPC:{2:dd/MM/yyyy HH:mm:ss}\r\n", bicoOffline.Bico.Id,
                        Math.Round(bicoOffline.EncerranteMomentoPerdaComunicacao, bicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoOffline.Bico.NumeroCasasDecimaisEncerrante)),
                        bicoOffline.DataHoraPerdaComunicacao);
                }
                else
                {
                    // Without ER0204PAFECF each nozzle gets a readable line with its fiscal fuel
                    // code and description plus the loss time, and its tagged line carries only
                    // the meter reading.
                    textoRelatorioPerdaComunicacao += string.Format("Bico {0:00} - {1}-{2}\r\n", bicoOffline.Bico.Id,
                        CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, bicoOffline.Bico.Tanque.Combustivel),
                        bicoOffline.Bico.DescricaoCombustivel);
                    textoRelatorioPerdaComunicacao += string.Format("INÍCIO: {0:HH:mm:ss}\r\n", bicoOffline.DataHoraPerdaComunicacao);

                    textoRelatorioPerdaComunicacaoSujo += string.Format("#PC:B{0:00} EF{1}\r\n", bicoOffline.Bico.Id,
                        Math.Round(bicoOffline.EncerranteMomentoPerdaComunicacao, bicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoOffline.Bico.NumeroCasasDecimaisEncerrante)));
                }

                // The status is changed in memory before printing; it reaches the database only
                // through the commands list, which runs after a successful print.
                bicoOffline.StatusComunicacaoBico = TiposStatusComunicacaoBico.PerdaComunicacaoImpresso;
                comandos.Add(new ComandoBD(bicoOffline, TipoComandoBD.Atualizar));
            }

            textoRelatorioPerdaComunicacao += textoRelatorioPerdaComunicacaoSujo;
            // The trailing line break is removed, so the report sent to the printer does not end
            // with an empty line.
            textoRelatorioPerdaComunicacao = textoRelatorioPerdaComunicacao.TrimEnd('\r', '\n');

            //Imprime o relatório de perda de comunicação na impressora fiscal se tiver alguma situação para ser tratada.
            if (!ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialComunicacaoBicos, textoRelatorioPerdaComunicacao))
            {
                //Trata os alertas com erros na thread do Cache de dados
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // After a failed print nothing is saved, so the records stay pending in the
                // database and are selected again next time. The status change in memory is not
                // undone.
                return false;
            }

            // All status updates are written in a single transaction, and only after the print
            // succeeded.
            DAO.ExecutarComandosTransacionados(comandos);

            // The updated records are evicted from the NHibernate session, so later queries read
            // them from the database instead of returning these cached entities.
            foreach (VerificacaoBicoOffline bicoOffline in bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente)
                Sistema.Sessao.Evict(bicoOffline);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// Runs the operating-state check, settles the fuel balance left over from the offline
        /// period, then prints and saves in the same way as the loss handler. A failure in any of
        /// these steps returns false before the status updates are saved.
        /// </summary>
        private static bool tratarAlertasRetornoComunicacaoBicos(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            //Volta para a thread do cache de dados caso perca o estado de impressora pronta durante o acionamento de envio das perguntas de bicos ou confirmação de gaveta aberta
            if (!metodoVerificarEstadoInicioOperacao())
                return false;

            //Exibir mensagem de Aguarde
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Detectando retorno de comunicação com bico");

            //Tratar sobra de abastecimento remanescente do período sem comunicação.
            if (!tratarSaldoRemanescentePeriodoSemComunicacao(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente))
            {
                //Tratar os alertas com erros na thread do Cache de dados
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // The balance has to be settled before the report is printed, so a failed
                // settlement also blocks the return alert and leaves the records pending.
                return false;
            }

            //Exibir mensagem de Aguarde
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de retorno de comunicação com bico");

            //Lista com os comandos a serem executados para conclusão do tratamento dos relatórios gerenciais
            List<ComandoBD> comandos = new List<ComandoBD>();
            //Montar o texto do relatório em que ocorreu o retorno de comunicação
            string textoRelatorioRetornoComunicacao = "ALERTA: RETORNO DE COMUNICAÇÃO\r\n";
            string textoRelatorioRetornoComunicacaoSujo = string.Empty;
            foreach (VerificacaoBicoOffline bicoOffline in bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente)
            {
                //Monta o texto do relatório de retorno de comunicação da ECF e marca o bico para que não seja emitido novo alerta nesse caso
                if (Fiscal.ER0204PAFECF)
                {
                    // The ER0204PAFECF tagged line carries the meter reading at the return,
                    // labelled EI, together with the return timestamp. The other branch labels the
                    // same reading EF.
                    textoRelatorioRetornoComunicacaoSujo += string.Format("#RC:B{0:00} EI{1} ITRC:{2:dd/MM/yyyy HH:mm:ss}\r\n", bicoOffline.Bico.Id,
                        Math.Round(bicoOffline.EncerranteMomentoRetornoComunicacao, bicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoOffline.Bico.NumeroCasasDecimaisEncerrante)),
                        bicoOffline.DataHoraRetornoComunicacao);
                }
                else
                {
                    // The offline time runs from loss to return. Hours come from TotalHours
                    // truncated to an integer, so periods longer than a day keep counting: 26h 5m
                    // 9s prints as "26:05:09".
                    TimeSpan tempoSemComunicacao = bicoOffline.DataHoraRetornoComunicacao.Subtract(bicoOffline.DataHoraPerdaComunicacao);
                    String tempoSemComunicacaoFormatado = String.Format("{0:00}:{1:00}:{2:00}", (int)tempoSemComunicacao.TotalHours, tempoSemComunicacao.Minutes, tempoSemComunicacao.Seconds);

                    textoRelatorioRetornoComunicacao += string.Format("Bico {0:00} - {1}-{2}\r\n", bicoOffline.Bico.Id,
                        CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, bicoOffline.Bico.Tanque.Combustivel),
                        bicoOffline.Bico.DescricaoCombustivel);
                    textoRelatorioRetornoComunicacao += string.Format("INÍCIO:{0:HH:mm:ss} FIM:{1:HH:mm:ss} TEMPO:{2}\r\n",
                        bicoOffline.DataHoraPerdaComunicacao, bicoOffline.DataHoraRetornoComunicacao, tempoSemComunicacaoFormatado);

                    textoRelatorioRetornoComunicacaoSujo += string.Format("#RC:B{0:00} EF{1}\r\n", bicoOffline.Bico.Id,
                        Math.Round(bicoOffline.EncerranteMomentoRetornoComunicacao, bicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoOffline.Bico.NumeroCasasDecimaisEncerrante)));
                }

                // As in the loss handler, the status is set in memory here and saved only after a
                // successful print.
                bicoOffline.StatusComunicacaoBico = TiposStatusComunicacaoBico.RetornoComunicacaoImpresso;
                comandos.Add(new ComandoBD(bicoOffline, TipoComandoBD.Atualizar));
            }

            textoRelatorioRetornoComunicacao += textoRelatorioRetornoComunicacaoSujo;
            textoRelatorioRetornoComunicacao = textoRelatorioRetornoComunicacao.TrimEnd('\r', '\n');

            //Imprime o relatório de retorno de comunicação na impressora fiscal se tiver alguma situação para ser tratada.
            if (!ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialComunicacaoBicos, textoRelatorioRetornoComunicacao))
            {
                //Trata os alertas com erros na thread do Cache de dados
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            // All return statuses are saved together in one transaction.
            DAO.ExecutarComandosTransacionados(comandos);

            // Evicted for the same reason as in the loss handler: later queries must read fresh
            // rows instead of these cached entities.
            foreach (VerificacaoBicoOffline bicoOffline in bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente)
                Sistema.Sessao.Evict(bicoOffline);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// Prints a report of the nozzles that are still offline, timing each one from its loss
        /// moment to now. It changes no status and saves nothing, so the same nozzles appear every
        /// time it runs while they stay offline. It returns silently when the feature is off or
        /// there are no records, and the print result is ignored.
        /// </summary>
        private static void tratarImpressaoRelatorioBicosSemComunicacao()
        {
            //Verifica se o cliente possui a funcionalidade para tratar relatório de bicos sem comunicação liberado para ser usado
            if (!Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RelatorioBicosSemComunicacao))
                return;

            //Obtém os bicos de perda de comunicação não resolvidos do cache de dados
            List<VerificacaoBicoOffline> bicosOfflinesPendentesDoCache = Bico.RecuperarVerificacoesBicosOffline(false);
            if (bicosOfflinesPendentesDoCache.IsNullOrEmpty())
                return;

            // A single timestamp is taken for all the nozzles, so every line shares the same end
            // time and duration base.
            DateTime momentoAtual = DateTime.Now;
            string textoRelatorioBicosSemComunicacao = "ALERTA: SEM COMUNICAÇÃO\r\n";
            string textoRelatorioBicosSemComunicacaoSujo = string.Empty;
            foreach (VerificacaoBicoOffline bicoOffline in bicosOfflinesPendentesDoCache)
            {
                //Monta o texto do relatório de perda de comunicação da ECF
                TimeSpan tempoSemComunicacao = momentoAtual.Subtract(bicoOffline.DataHoraPerdaComunicacao);
                // The duration is formatted as in the return report: hours truncated from
                // TotalHours, so 30 hours prints as "30:00:00".
                String tempoSemComunicacaoFormatado = String.Format("{0:00}:{1:00}:{2:00}", (int)tempoSemComunicacao.TotalHours, tempoSemComunicacao.Minutes, tempoSemComunicacao.Seconds);

                if (Fiscal.ER0204PAFECF)
                {
                    // The ER0204PAFECF tagged line carries the loss time and the duration but no
                    // meter reading.
                    textoRelatorioBicosSemComunicacaoSujo += string.Format("#SC:B{0:00} ITPC:{1:dd/MM/yyyy HH:mm:ss} TEMPO:{2}\r\n", bicoOffline.Bico.Id,
                        bicoOffline.DataHoraPerdaComunicacao, tempoSemComunicacaoFormatado);
                }
                else
                {
                    textoRelatorioBicosSemComunicacao += string.Format("Bico {0:00} - {1}-{2}\r\n", bicoOffline.Bico.Id,
                        CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, bicoOffline.Bico.Tanque.Combustivel),
                        bicoOffline.Bico.DescricaoCombustivel);
                    textoRelatorioBicosSemComunicacao += string.Format("INÍCIO:{0:HH:mm:ss} FIM:{1:HH:mm:ss} TEMPO:{2}\r\n",
                        bicoOffline.DataHoraPerdaComunicacao, momentoAtual, tempoSemComunicacaoFormatado);

                    // Without ER0204PAFECF the tagged line carries the meter reading at the loss
                    // moment, formatted with seven integer digits as in the other reports.
                    textoRelatorioBicosSemComunicacaoSujo += string.Format("#SC:B{0:00} EF{1}\r\n", bicoOffline.Bico.Id,
                        Math.Round(bicoOffline.EncerranteMomentoPerdaComunicacao, bicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoOffline.Bico.NumeroCasasDecimaisEncerrante)));
                }
            }

            textoRelatorioBicosSemComunicacao += textoRelatorioBicosSemComunicacaoSujo;
            // The tagged block is appended last and the final line break is trimmed, matching the
            // layout of the loss and return reports.
            textoRelatorioBicosSemComunicacao = textoRelatorioBicosSemComunicacao.TrimEnd('\r', '\n');

            //Imprime o relatório de perda de comunicação na impressora fiscal se tiver alguma situação para ser tratada.
            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialComunicacaoBicos, textoRelatorioBicosSemComunicacao);
        }
    }
}
