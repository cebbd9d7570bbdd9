/*
 * Builds the reference texts printed for fuel dispenses and nozzle meter readings, decides whether
 * a special feature is active for the registered state and the active requirement profile, keeps
 * the stored application-information file matched to the business assembly's version, and prints
 * management reports about nozzles that lost, regained or still lack communication. The report
 * flow starts in TratarImpressaoRelatoriosPerdaERetornoComunicacaoBicos. It loads the pending
 * offline-nozzle records and runs the loss handler, then the return handler, on the main thread's
 * dispatcher. It stops early if the loss report was not printed. Each handler checks the caller's
 * operation-state delegate and builds one text block per nozzle, in one of two layouts chosen by
 * the ER0204PAFECF flag. It prints the block, and only after a successful print does it save every
 * record's new status in one transaction and evict the records from the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using static Melnorel.RenlaZa.Data.Enum.FuncionalidadesEspeciais;
using System.IO;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Passes false for manterEncerranteInicialZerado, so a zero or negative initial reading is
        /// rebuilt from the final reading and the quantity.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, utilizarNumeroBicoReferenteABomba, tipoCupom, false, finalidadeAbastecimento);
        }

        /// <summary>
        /// Passes a null purpose, so only the sale type can add a suffix to the text.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom, bool manterEncerranteInicialZerado)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, utilizarNumeroBicoReferenteABomba, tipoCupom, manterEncerranteInicialZerado, null);
        }

        /// <summary>
        /// Builds the text "B&lt;nozzle&gt; EI&lt;initial&gt; EF&lt;final&gt; V&lt;quantity&gt;",
        /// optionally followed by a one-letter suffix. The meter readings use the nozzle's number
        /// of decimal places.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom, bool manterEncerranteInicialZerado, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            // With three decimal places this gives "0.000". Both readings and the quantity use
            // this pattern.
            var formatacaoDesejada = "0." + new string('0', bico.NumeroCasasDecimaisEncerrante);

            // A positive initial reading is used as given. Otherwise it is derived unless the
            // caller asked to keep it zero. For example, a final reading of 1000.500 and a
            // quantity of 20.250 give 980.250, rounded to the nozzle's decimal places.
            if (encerranteInicial <= 0)
            {
                if (!manterEncerranteInicialZerado)
                    encerranteInicial = Math.Round(encerranteFinal - quantidade, bico.NumeroCasasDecimaisEncerrante);

                // Clamps the derived value when the quantity exceeds the final reading, and clamps
                // a negative reading that the caller asked to keep, so the text never shows a
                // negative initial reading.
                if (encerranteInicial < 0)
                    encerranteInicial = 0;
            }

            // The nozzle number is the automation number (0 when it is null) or the Id, padded to
            // two digits. Each reading is left-padded with zeros to 11 characters, so 980.250
            // becomes "0000980.250". The quantity is not padded.
            var textoReferencia = string.Format("B{0} EI{1} EF{2} V{3}",
                utilizarNumeroBicoReferenteABomba ? bico.AutomacaoBico.GetValueOrDefault().ToString("00") : bico.Id.ToString("00"),
                encerranteInicial.ToString(formatacaoDesejada).PadLeft(11, '0'),
                encerranteFinal.ToString(formatacaoDesejada).PadLeft(11, '0'),
                quantidade.ToString(formatacaoDesejada)
                );

            // At most one suffix is added. The measurement-purpose "M" wins over the sale-type
            // "A". A non-fiscal coupon earns "A" only when ER0204PAFECF is set.
            if (finalidadeAbastecimento.HasValue && finalidadeAbastecimento == FinalidadesAbastecimento.AbastecimentoMedicao && ER0204PAFECF)
                textoReferencia += "M";
            else if (tipoCupom.HasValue && (tipoCupom.Value == TiposVenda.CF_ABASTECIMENTO || tipoCupom.Value == TiposVenda.CREDITO_ABASTECIMENTO || (tipoCupom.Value == TiposVenda.CUPOM_NAO_FISCAL && ER0204PAFECF)))
                textoReferencia += "A";

            return textoReferencia;
        }

        /// <summary>
        /// Same layout as the dispense reference but without volume or suffix. A zero initial
        /// reading is kept as zero instead of being derived.
        /// </summary>
        public static string ObterTextoReferenciaBicoEncerrantes(Data.Bico bico, double encerranteInicial, double encerranteFinal)
        {
            var formatacaoDesejada = "0." + new string('0', bico.NumeroCasasDecimaisEncerrante);

            // Only negative values are clamped; zero passes through unchanged.
            if (encerranteInicial < 0)
                encerranteInicial = 0;

            var textoReferencia = string.Format("B{0} EI{1} EF{2}",
                bico.Id.ToString("00"),
                encerranteInicial.ToString(formatacaoDesejada).PadLeft(11, '0'),
                encerranteFinal.ToString(formatacaoDesejada).PadLeft(11, '0'));

            return textoReferencia;
        }

        /// <summary>
        /// Decides whether a special feature is active. A feature is off if the active requirement
        /// profile lists it as inactive. Otherwise the control entry for the feature decides,
        /// through its state list or its default activation type. Where no rule applies, the
        /// national-standard flag is returned.
        /// </summary>
        public static bool VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais funcionalidade)
        {
            string ufRegistro;
            // The state comes from the system registration when it has a non-blank value, and from
            // the cached client registration otherwise.
            if (((Sistema.Registro != null) && (!Util.IsNullOrTrimEmpty(Sistema.Registro.UF))))
            {
                ufRegistro = Sistema.Registro.UF;
            }
            else
            {
                ufRegistro = CacheDados.UFRegistroCliente;
            }

            // With no state from either source the check cannot be made, so the method logs the
            // error and throws.
            if (Util.IsNullOrTrimEmpty(ufRegistro))
            {
                string erroMsg = "O certificado não possui a informação da UF do cliente";
                Util.GerarLog(TiposLog.Fiscal, "ERRO: " + erroMsg);
                throw new Exception(erroMsg);
            }

            // Trimmed and upper-cased so it can be compared directly with the state codes in the
            // control entry.
            ufRegistro = ufRegistro.Trim().ToUpper();

            // Without a control list the profile is not consulted at all, and the answer depends
            // only on whether this is the national-standard version.
            if (Sistema.InformacoesAplicativo.ControleAtivacaoFuncionalidadeEspecial == null)
                return Sistema.VersaoClientePadraoNacional;

            // Aplica os perfis de requisitos PAF-ECF para verificação da funcionalidade
            // somente para versão padrão nacional (perfis não são usados para padrões distritais)
            if (Sistema.VersaoClientePadraoNacional &&
                (!Util.IsNullOrEmpty(Sistema.InformacoesAplicativo.PerfisRequisitosPAFECF)))
            {
                // The identifier of the active profile comes from obterPerfilPAFECFAtivo. A blank
                // identifier skips the profile check.
                string identificacaoPerfilRequisitosPAFECFAtivo = obterPerfilPAFECFAtivo(false);

                if (!Util.IsNullOrTrimEmpty(identificacaoPerfilRequisitosPAFECFAtivo))
                {
                    var perfilPAFECFAtivo = (
                        from p in (IEnumerable<PerfilRequisitosPAFECF>)Sistema.InformacoesAplicativo.PerfisRequisitosPAFECF
                        where p.IdentificacaoPerfil == identificacaoPerfilRequisitosPAFECFAtivo
                        select p
                    ).FirstOrDefault();

                    // A matching profile with a non-empty inactive list makes the feature false,
                    // whatever the control list says.
                    if ((perfilPAFECFAtivo != null) && (!Util.IsNullOrEmpty(perfilPAFECFAtivo.FuncionalidadesInativas)))
                    {
                        if (perfilPAFECFAtivo.FuncionalidadesInativas.Contains(funcionalidade))
                            return false;
                    }
                }
            }

            // Only the first control entry for the feature is used; any later duplicates are
            // ignored.
            var ativacaoFuncionalidadeEspecial = (from x in Sistema.InformacoesAplicativo.ControleAtivacaoFuncionalidadeEspecial
                                                  where (x.Funcionalidade == funcionalidade)
                                                  select x).FirstOrDefault();

            // A feature with no control entry behaves as if no control list existed.
            if (ativacaoFuncionalidadeEspecial == null)
                return Sistema.VersaoClientePadraoNacional;

            // A non-empty state list takes priority over the default type, and only the listed
            // states get true. With no list, "Ativo" still depends on the national flag, while
            // default types other than Inativo and Ativo return true for every version.
            if (!Util.IsNullOrEmpty(ativacaoFuncionalidadeEspecial.UFs))
                return ativacaoFuncionalidadeEspecial.UFs.Contains(ufRegistro);
            else if (ativacaoFuncionalidadeEspecial.TipoAtivacaoPadrao == TiposPadraoAtivacaoFuncionalidadesEspeciais.Inativo)
                return false;
            else if (ativacaoFuncionalidadeEspecial.TipoAtivacaoPadrao == TiposPadraoAtivacaoFuncionalidadesEspeciais.Ativo)
                return Sistema.VersaoClientePadraoNacional;
            else
                return true;
        }

        /// <summary>
        /// Loads the business assembly from the application base directory by file path and returns
        /// the version from its assembly name.
        /// </summary>
        public static Version ObterVersaoSistema()
        {
            return System.Reflection.Assembly
                .LoadFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melnorel.RenlaZa.Business.dll"))
                .GetName()
                .Version;
        }

        /// <summary>
        /// Verifica se o arquivo de InformacoesAplicativo aramzenado menciona a mesma versão da aplicação atual
        /// </summary>
        /// <returns>Versão do aplicativo contida em um arquivo InformacoesAplicativo válido, sem informar erro</returns>
        public static Data.InformacoesAplicativo VerificarVersaoSistemaInformacoesAplicativo(Data.InformacoesAplicativo pInformacoesAplicativo)
        {
            // The versions are compared as strings. On a mismatch the file is regenerated and the
            // new object is returned. On a match the argument is returned unchanged.
            if (pInformacoesAplicativo.VersaoSistema != ObterVersaoSistema().ToString())
            {
                pInformacoesAplicativo = CriarArquivoInformacoesAplicativo();
            }

            return pInformacoesAplicativo;
        }

        /// <summary>
        /// Cria o arquivo InformacoesAplicativo que contém informações da versão atual do aplicativo e
        /// o conteúdo predefinido dos requisitos a serem atendidos para o PAF-ECF aprovado.
        /// Processo de Build será responsável por incluir o arquivo.
        /// </summary>
        public static Data.InformacoesAplicativo CriarArquivoInformacoesAplicativo()
        {
            // The object is written to file and then returned, so the caller holds the same
            // content that was saved.
            Data.InformacoesAplicativo informacoesAplicativo = ObterInformacoesAplicativoOficial();

            InformacoesAplicativo.ToFile(informacoesAplicativo);
            return informacoesAplicativo;
        }

        /// <summary>
        /// Trata os relatórios de comunicação e retorno de comunicações dos bicos pendentes.
        /// </summary>
        public static void TratarImpressaoRelatoriosPerdaERetornoComunicacaoBicos(Dispatcher dispatcherThreadPrincipal, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            // Returns before touching the database session when no offline-nozzle record awaits a
            // report.
            List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPendente = Bico.RecuperarBicosOfflineImpressaoRelatorioPendente();
            if (Util.IsNullOrEmpty(bicosOfflineImpressaoRelatorioPendente))
                return;

            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            // The loss report is handled first. Only records whose status says the loss was
            // detected take part.
            if (VerificarAtivacaoFuncionalidadeEspecial(PerdaComunicacaoBico))
            {
                var bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente =
                    bicosOfflineImpressaoRelatorioPendente
                    .Where(b => b.StatusComunicacaoBico == TiposStatusComunicacaoBico.PerdaComunicacaoDetectada)
                    .ToList();

                if (!Util.IsNullOrEmpty(bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente))
                {
                    // Invoke runs the handler synchronously on the main thread and returns its
                    // result as an object, which is cast to bool. A false result stops here, so no
                    // return report is printed in this pass. False comes from a refused state
                    // check, a failed print or a caught exception.
                    if (!(bool)dispatcherThreadPrincipal.Invoke(
                        DispatcherPriority.Normal, new Func<bool>(() => acionarMetodoTratarAlertasPerdaComunicacaoBicosComTratamentoErros(bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, metodoVerificarEstadoInicioOperacao))))
                        return;
                }
            }

            if (VerificarAtivacaoFuncionalidadeEspecial(RetornoComunicacaoBico))
            {
                // This filter runs after the loss handler, so records that handler has just moved
                // to the pending-return status qualify too. They must not be Ok and must carry a
                // return time after the fixed cutoff.
                var bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente =
                    bicosOfflineImpressaoRelatorioPendente
                    .Where(b => b.StatusComunicacaoBico != TiposStatusComunicacaoBico.ComunicacaoBicoOk && b.DataHoraRetornoComunicacao > new DateTime(2014, 1, 1))
                    .ToList();

                if (!Util.IsNullOrEmpty(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente))
                {
                    // The result is not checked; the method ends after this call either way.
                    dispatcherThreadPrincipal.Invoke(
                        DispatcherPriority.Normal, new Func<bool>(() => acionarMetodoTratarAlertasRetornoComunicacaoBicosComTratamentoErros(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, metodoVerificarEstadoInicioOperacao)));

                    return;
                }
            }
        }

        /// <summary>
        /// Turns any exception from the return handler into a logged error and a false result, so
        /// no exception reaches the dispatcher call.
        /// </summary>
        private static bool acionarMetodoTratarAlertasRetornoComunicacaoBicosComTratamentoErros(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            bool relatorioImpresso = false;
            try
            {
                relatorioImpresso = tratarAlertasRetornoComunicacaoBicos(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, metodoVerificarEstadoInicioOperacao);
            }
            catch (Exception ex)
            {
                relatorioImpresso = false;
                Util.GerarLog(TiposLog.Fiscal, "ERRO no tratamento dos alertas de retorno de comunicação com os bicos: " + Util.GetExceptionDetails(ex));
            }
            return relatorioImpresso;
        }

        /// <summary>
        /// Same wrapper for the loss handler. Its false result is what makes the caller skip the
        /// return report.
        /// </summary>
        private static bool acionarMetodoTratarAlertasPerdaComunicacaoBicosComTratamentoErros(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            bool relatorioImpresso = false;
            try
            {
                relatorioImpresso = tratarAlertasPerdaComunicacaoBicos(bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, metodoVerificarEstadoInicioOperacao);
            }
            catch (Exception ex)
            {
                relatorioImpresso = false;
                Util.GerarLog(TiposLog.Fiscal, "ERRO no tratamento dos alertas de perda de comunicação com os bicos: " + Util.GetExceptionDetails(ex));
            }
            return relatorioImpresso;
        }

        /// <summary>
        /// Prints one management report covering every given nozzle. Only after the print succeeds
        /// does it save the pending-return status for each record in a single transaction.
        /// </summary>
        private static bool tratarAlertasPerdaComunicacaoBicos(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            // When the caller's delegate reports that operation cannot start, nothing is shown,
            // printed or saved.
            if (!metodoVerificarEstadoInicioOperacao())
                return false;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de perda de comunicação com bico");

            var comandosBD = new List<ComandoBD>();

            // The header always comes first. Nozzle detail lines are added to it only in the
            // layout without ER0204PAFECF.
            var mensagemAlertaMontante = "ALERTA: PERDA DE COMUNICAÇÃO\r\n";
            var referenciasPenalizacao = string.Empty;

            foreach (var bicoVerificacaoBicoOffline in bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente)
            {
                if (ER0204PAFECF)
                {
                    // In this layout each nozzle gets one reference line with its final reading at
                    // the moment of loss and the full timestamp. The pattern keeps at least seven
                    // integer digits, so 1234.5 with two decimals prints as "0001234.50".
                    referenciasPenalizacao +=
                        string.Format("#PC:B{0:00} EF{1} ITPC:{2:dd/MM/yyyy HH:mm:ss}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            Math.Round(bicoVerificacaoBicoOffline.EncerranteMomentoPerdaComunicacao, bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante)),
                            bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao);
                }
                else
                {
                    // This layout adds, per nozzle, the Id, the fuel's fiscal item code, the fuel
                    // description and the time of loss, followed by a shorter reference line.
                    mensagemAlertaMontante +=
                        string.Format("Bico {0:00} - {1}-{2}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, bicoVerificacaoBicoOffline.Bico.Tanque.Combustivel),
                            bicoVerificacaoBicoOffline.Bico.DescricaoCombustivel);

                    mensagemAlertaMontante +=
                        string.Format("INÍCIO: {0:HH:mm:ss}\r\n", bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao);

                    referenciasPenalizacao +=
                        string.Format("#PC:B{0:00} EF{1}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            Math.Round(bicoVerificacaoBicoOffline.EncerranteMomentoPerdaComunicacao, bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante)));
                }

                // The status changes in memory now, but it reaches the database only through the
                // transaction that runs after a successful print.
                bicoVerificacaoBicoOffline.StatusComunicacaoBico = TiposStatusComunicacaoBico.ComunicacaoBicoPendenciaRetornoComunicacao;
                comandosBD.Add(new ComandoBD(bicoVerificacaoBicoOffline, TipoComandoBD.Atualizar));
            }

            // All detail lines come before all reference lines. The trailing line break is removed
            // so the report does not end with a blank line.
            var mensagemFinal = mensagemAlertaMontante + referenciasPenalizacao;
            mensagemFinal = mensagemFinal.TrimEnd('\r', '\n');

            // A failed print hides the status message and returns false without running the
            // database commands.
            if (!ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialComunicacaoBicos, mensagemFinal))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            DAO.ExecutarComandosTransacionados(comandosBD);

            foreach (var bicoVerificacaoBicoOffline in bicosOfflineImpressaoRelatorioPerdaComunicacaoPendente)
            {
                // Evicting the records from the session means later reads load them again instead
                // of reusing the in-memory instances.
                Sistema.Sessao.Evict(bicoVerificacaoBicoOffline);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return true;
        }

        /// <summary>
        /// Same print-then-save flow as the loss report, but it first settles the remaining balance
        /// for the period without communication and sets each record back to Ok.
        /// </summary>
        private static bool tratarAlertasRetornoComunicacaoBicos(List<VerificacaoBicoOffline> bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            if (!metodoVerificarEstadoInicioOperacao())
                return false;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Detectando retorno de comunicação com bico");

            // If the balance step fails, nothing is printed and no status changes.
            if (!tratarSaldoRemanescentePeriodoSemComunicacao(bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de retorno de comunicação com bico");

            var comandosBD = new List<ComandoBD>();

            var mensagemAlertaMontante = "ALERTA: RETORNO DE COMUNICAÇÃO\r\n";
            var referenciasPenalizacao = string.Empty;

            foreach (var bicoVerificacaoBicoOffline in bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente)
            {
                if (ER0204PAFECF)
                {
                    referenciasPenalizacao +=
                        string.Format("#RC:B{0:00} EI{1} ITRC:{2:dd/MM/yyyy HH:mm:ss}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            Math.Round(bicoVerificacaoBicoOffline.EncerranteMomentoRetornoComunicacao, bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante)),
                            bicoVerificacaoBicoOffline.DataHoraRetornoComunicacao);
                }
                else
                {
                    // The outage runs from the loss time to the return time.
                    var tempoPerdaComunicacao = bicoVerificacaoBicoOffline.DataHoraRetornoComunicacao.Subtract(bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao);
                    // The hours are truncated from TotalHours, so outages longer than a day keep
                    // counting past 24. For example, 26 h 5 min 3 s prints as "26:05:03".
                    string textoTempoPerdaComunicacao = string.Format("{0:00}:{1:00}:{2:00}",
                        (int)tempoPerdaComunicacao.TotalHours,
                        tempoPerdaComunicacao.Minutes,
                        tempoPerdaComunicacao.Seconds);

                    mensagemAlertaMontante +=
                        string.Format("Bico {0:00} - {1}-{2}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, bicoVerificacaoBicoOffline.Bico.Tanque.Combustivel),
                            bicoVerificacaoBicoOffline.Bico.DescricaoCombustivel);

                    mensagemAlertaMontante +=
                        string.Format("INÍCIO:{0:HH:mm:ss} FIM:{1:HH:mm:ss} TEMPO:{2}\r\n",
                            bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao,
                            bicoVerificacaoBicoOffline.DataHoraRetornoComunicacao,
                            textoTempoPerdaComunicacao);

                    // This layout labels the return-time reading EF, whereas the ER0204PAFECF
                    // layout labels the same reading EI and adds the timestamp.
                    referenciasPenalizacao +=
                        string.Format("#RC:B{0:00} EF{1}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            Math.Round(bicoVerificacaoBicoOffline.EncerranteMomentoRetornoComunicacao, bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante)));
                }

                bicoVerificacaoBicoOffline.StatusComunicacaoBico = TiposStatusComunicacaoBico.ComunicacaoBicoOk;
                comandosBD.Add(new ComandoBD(bicoVerificacaoBicoOffline, TipoComandoBD.Atualizar));
            }

            var mensagemFinal = mensagemAlertaMontante + referenciasPenalizacao;
            mensagemFinal = mensagemFinal.TrimEnd('\r', '\n');

            if (!ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialComunicacaoBicos, mensagemFinal))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            DAO.ExecutarComandosTransacionados(comandosBD);

            foreach (var bicoVerificacaoBicoOffline in bicosOfflineImpressaoRelatorioRetornoComunicacaoPendente)
            {
                Sistema.Sessao.Evict(bicoVerificacaoBicoOffline);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return true;
        }

        /// <summary>
        /// Prints a report for nozzles that are still offline. It changes no status, saves nothing
        /// and ignores the print result. It does nothing when the feature is off or when no offline
        /// record is found.
        /// </summary>
        private static void tratarImpressaoRelatorioBicosSemComunicacao()
        {
            if (!VerificarAtivacaoFuncionalidadeEspecial(SemComunicacaoBico))
                return;

            var bicosOfflineSemComunicacao = Bico.RecuperarVerificacoesBicosOffline(false);
            if (Util.IsNullOrEmpty(bicosOfflineSemComunicacao))
                return;

            // A single current time is taken, so every nozzle's duration is measured up to the
            // same instant.
            var dataHoraAtualSemComunicacao = DateTime.Now;

            var mensagemAlertaMontanteSemComunicacao = "ALERTA: SEM COMUNICAÇÃO\r\n";
            var referenciasPenalizacaoSemComunicacao = string.Empty;

            foreach (var bicoVerificacaoBicoOffline in bicosOfflineSemComunicacao)
            {
                var tempoPerdaComunicacao = dataHoraAtualSemComunicacao.Subtract(bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao);
                // Hours are truncated from TotalHours in the same way as in the return report.
                string textoTempoPerdaComunicacao = string.Format("{0:00}:{1:00}:{2:00}",
                    (int)tempoPerdaComunicacao.TotalHours,
                    tempoPerdaComunicacao.Minutes,
                    tempoPerdaComunicacao.Seconds);

                // The ER0204PAFECF layout shows only the nozzle, the loss timestamp and the
                // duration, with no meter reading. The other layout adds detail lines and the
                // reading at the moment of loss.
                if (ER0204PAFECF)
                {
                    referenciasPenalizacaoSemComunicacao +=
                        string.Format("#SC:B{0:00} ITPC:{1:dd/MM/yyyy HH:mm:ss} TEMPO:{2}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao,
                            textoTempoPerdaComunicacao);
                }
                else
                {
                    mensagemAlertaMontanteSemComunicacao +=
                        string.Format("Bico {0:00} - {1}-{2}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, bicoVerificacaoBicoOffline.Bico.Tanque.Combustivel),
                            bicoVerificacaoBicoOffline.Bico.DescricaoCombustivel);

                    mensagemAlertaMontanteSemComunicacao +=
                        string.Format("INÍCIO:{0:HH:mm:ss} FIM:{1:HH:mm:ss} TEMPO:{2}\r\n",
                            bicoVerificacaoBicoOffline.DataHoraPerdaComunicacao,
                            dataHoraAtualSemComunicacao,
                            textoTempoPerdaComunicacao);

                    referenciasPenalizacaoSemComunicacao +=
                        string.Format("#SC:B{0:00} EF{1}\r\n",
                            bicoVerificacaoBicoOffline.Bico.Id,
                            Math.Round(bicoVerificacaoBicoOffline.EncerranteMomentoPerdaComunicacao, bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante).ToString("0000000." + new string('0', bicoVerificacaoBicoOffline.Bico.NumeroCasasDecimaisEncerrante)));
                }
            }

            // All detail lines come before all reference lines, and the trailing line break is
            // removed before printing.
            var mensagemFinalSemComunicacao = mensagemAlertaMontanteSemComunicacao + referenciasPenalizacaoSemComunicacao;
            mensagemFinalSemComunicacao = mensagemFinalSemComunicacao.TrimEnd('\r', '\n');

            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialComunicacaoBicos, mensagemFinalSemComunicacao);
        }
    }
}
