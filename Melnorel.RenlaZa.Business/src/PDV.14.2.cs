using Firebird = FirebirdSql.Data.FirebirdClient;
using Iesi.Collections;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.DTO;
using Melnorel.RenlaZa.Data.Entidades.Veiculos;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.ExceptionsRenlaZa;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Interfaces.Params;
using Melnorel.RenlaZa.Data.Mapeamentos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que encapsula os dados do PDV do sistema
    /// </summary>
    public static partial class PDV
    {
        public static void EfetuarLeituraParametrosExternos()
        {
            // All line endings are normalised to \n before splitting. A missing file throws here,
            // and none of the settings below are reset in that case.
            var linhasCFG = File.ReadAllText(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), Encoding.UTF8).Replace("\r\n", "\n").Replace("\r", "").Split('\n');

            // Limite Arredondamento
            Sistema.ValorLimiteDescontoArredondamento = 0.20;
            var limiteArredondamento = Util.LerCFG(linhasCFG, "Limite Arredondamento");
            if (!Util.IsNullOrTrimEmpty(limiteArredondamento))
            {
                Sistema.ValorLimiteDescontoArredondamento = Util.ToDouble(limiteArredondamento);
            }

            // Limite Troco Dinheiro
            Sistema.ValorLimiteTrocoDinheiro = 5000;
            var limiteTrocoDinheiro = Util.LerCFG(linhasCFG, "Limite Troco Dinheiro");
            if (!Util.IsNullOrTrimEmpty(limiteTrocoDinheiro))
            {
                Sistema.ValorLimiteTrocoDinheiro = Util.ToDouble(limiteTrocoDinheiro);
            }

            // Parâmetros desabilitados para o TEF Dedicado
            var strDesabilitarParametros = Util.LerCFG(linhasCFG, "Parametros Desabilitados Tef Dedicado");
            // Unlike the other keys, this one is tested with a plain empty check, so a
            // whitespace-only value is still wrapped. When the key is absent the previous value is
            // kept rather than reset.
            if (!Util.IsNullOrEmpty(strDesabilitarParametros))
            {
                // The value is wrapped in square brackets and followed by a semicolon. For
                // example, "a;b" is stored as "[a;b];".
                if (!strDesabilitarParametros.Trim().StartsWith("["))
                {
                    strDesabilitarParametros = "[" + strDesabilitarParametros;
                }

                if (!strDesabilitarParametros.TrimEnd().EndsWith("]"))
                {
                    strDesabilitarParametros += "]";
                }

                Sistema.ParametrosDesabilitadosTefDedicado = strDesabilitarParametros + ";";
            }

            // Tempo Mínimo entre leitura de códigos de produtos iguais
            Sistema.TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos = 500;
            var tempoMinimoEntreLeituraCodigoProdutosEmMilisegundos = Util.LerCFG(linhasCFG, "Tempo Minimo Entre Leitura Codigo Produtos Iguais");
            if (!Util.IsNullOrTrimEmpty(tempoMinimoEntreLeituraCodigoProdutosEmMilisegundos))
            {
                Sistema.TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos = Util.ToInt32(tempoMinimoEntreLeituraCodigoProdutosEmMilisegundos);
            }

            // Habilitar Programa "Cielo Premia"
            var habilitarProgramaCieloPremia = Util.LerCFG(linhasCFG, "Habilitar Cielo Premia");
            // This flag stays enabled unless the value is exactly false or nao, with accents
            // removed and case ignored. A missing or unrecognised value enables it.
            if (!Util.IsNullOrTrimEmpty(habilitarProgramaCieloPremia)
                && ((habilitarProgramaCieloPremia.ToLower().Trim() == "false")
                    || Util.RemoverAcentos(habilitarProgramaCieloPremia.ToLower().Trim()) == "nao"))
            {
                Sistema.HabilitarProgramaCieloPremia = false;
            }
            else
            {
                Sistema.HabilitarProgramaCieloPremia = true;
            }

            // Segundos Espera Renovação Licença Via Internet
            Sistema.SegundosTimeoutRenovacaoLicencaViaInternet = 15;
            var segundosEsperaRenovacaoLicencaViaInternet = Util.LerCFG(linhasCFG, "Segundos Espera Renovação Licença Via Internet");
            if (!Util.IsNullOrTrimEmpty(segundosEsperaRenovacaoLicencaViaInternet))
            {
                Sistema.SegundosTimeoutRenovacaoLicencaViaInternet = Util.ToInt32(segundosEsperaRenovacaoLicencaViaInternet);
            }

            // Habilitar alteração assíncrona de preços na bomba da automação
            var habilitarAlteracaoAssincronaPrecosAutomacaoBombas = Util.LerCFG(linhasCFG, "Habilitar Alteração Assíncrona Preços Automação Bombas");
            if (!Util.IsNullOrTrimEmpty(habilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                && ((habilitarAlteracaoAssincronaPrecosAutomacaoBombas.ToLower().Trim() == "false")
                    || Util.RemoverAcentos(habilitarAlteracaoAssincronaPrecosAutomacaoBombas.ToLower().Trim()) == "nao"))
            {
                Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas = false;
            }
            else
            {
                Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas = true;
            }

            // Segundos Espera Alteração de Preços na Automação das Bombas
            Sistema.SegundosTimeoutAlteracaoPrecosAutomacaoBombas = 60;
            var segundosEsperaAlteracaoPrecosAutomacaoBombas = Util.LerCFG(linhasCFG, "Segundos Espera Alteração Preços Automação Bombas");
            if (!Util.IsNullOrTrimEmpty(segundosEsperaAlteracaoPrecosAutomacaoBombas))
            {
                Sistema.SegundosTimeoutAlteracaoPrecosAutomacaoBombas = Util.ToInt32(segundosEsperaAlteracaoPrecosAutomacaoBombas);
            }

            // Segundos Espera Conexão Remota VNC
            Sistema.SegundosTimeoutConexaoRemotaVNC = 15;
            var segundosEsperaConexaoRemotaVNC = Util.LerCFG(linhasCFG, "Segundos Espera Conexão Remota VNC");
            if (!Util.IsNullOrTrimEmpty(segundosEsperaConexaoRemotaVNC))
            {
                Sistema.SegundosTimeoutConexaoRemotaVNC = Util.ToInt32(segundosEsperaConexaoRemotaVNC);
            }

            // Quantidade de clientes ATIVOS a partir da qual serão ativados tratamentos de desempenho especial em pesquisas
            Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = 10000;
            var qtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = Util.LerCFG(linhasCFG, "Qtd Clientes Cadastrados Ativos Para Ativar Tratamento Especial Nas Pesquisas");
            if (!Util.IsNullOrTrimEmpty(qtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas))
            {
                Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = Util.ToInt32(qtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas);
            }

            // Timeout de conexão com o BD do PFWin diretamente quando processando a replicação (para buscar tabelas não replicadas etc).
            Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura = 7;
            var segundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeituraString = Util.LerCFG(linhasCFG, "Segundos Timeout Acesso BD PFWin Replicação Conexão Direta (Leitura)");
            if (!Util.IsNullOrTrimEmpty(segundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeituraString))
            {
                Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura = Util.ToInt32(segundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeituraString);
            }

            Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao = 30;
            var segundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacaoString = Util.LerCFG(linhasCFG, "Segundos Timeout Acesso BD PFWin Replicação Conexão Direta (Gravação)");
            if (!Util.IsNullOrTrimEmpty(segundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacaoString))
            {
                Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao = Util.ToInt32(segundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacaoString);
            }

            // Modo de Atualizar Tela (1=Dispatcher ; 2=Invoke ; 0=Normal)
            Sistema.ModoAtualizacaoParalelaTela = 2;
            var modoAtualizarTela = Util.LerCFG(linhasCFG, "Modo Atualizar Tela");
            // Only positive values replace the default of 2. Zero or a negative value keeps 2, so
            // the value 0 listed in the comment above cannot be selected through the file.
            if (!Util.IsNullOrTrimEmpty(modoAtualizarTela) && Util.ToInt32(modoAtualizarTela.Trim()) > 0)
            {
                Sistema.ModoAtualizacaoParalelaTela = Util.ToInt32(modoAtualizarTela.Trim());
            }

            // Estabelecimento incluído no Programa de concessão de créditos de ICMS do Distrito Federal
            Sistema.EstabelecimentoIncluidoProgramaConcessaoCreditosDF = true;
            var estabelecimentoIncluidoProgramaConcessaoCreditosDF = Util.LerCFG(linhasCFG, "Estabelecimento Incluido Programa Concessao Creditos Distrito Federal");
            if (!Util.IsNullOrTrimEmpty(estabelecimentoIncluidoProgramaConcessaoCreditosDF))
            {
                // This flag is turned off only by false or nao. Any other value leaves it on.
                if ((estabelecimentoIncluidoProgramaConcessaoCreditosDF.ToLower().Trim() == "false")
                    || Util.RemoverAcentos(estabelecimentoIncluidoProgramaConcessaoCreditosDF.ToLower().Trim()) == "nao")
                {

                    Sistema.EstabelecimentoIncluidoProgramaConcessaoCreditosDF = false;
                }
            }

            Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos = 500;
            var strQuantidadeMaximaAbastecimentosPendentesSimultaneos = Util.LerCFG(linhasCFG, "Qtd Maxima Abastecimentos Pendentes Simultaneos");
            if (!Util.IsNullOrTrimEmpty(strQuantidadeMaximaAbastecimentosPendentesSimultaneos) && Util.ToInt32(strQuantidadeMaximaAbastecimentosPendentesSimultaneos.Trim()) > 0)
            {
                Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos = Util.ToInt32(strQuantidadeMaximaAbastecimentosPendentesSimultaneos.Trim());
            }

            Sistema.UsarUTF8ComunicacaoSAT = true;
            var strUsarUTF8 = Util.LerCFG(linhasCFG, "Usar Encoding Padrao Para Comunicacao SAT");
            if (!Util.IsNullOrTrimEmpty(strUsarUTF8))
            {
                // A value of true or sim sets the UTF-8 flag to false. Any other value leaves it
                // true.
                if ((strUsarUTF8.ToLower().Trim() == "true")
                    || Util.RemoverAcentos(strUsarUTF8.ToLower().Trim()) == "sim")
                {

                    Sistema.UsarUTF8ComunicacaoSAT = false;
                }
            }

            Sistema.SubstituirCSTPisCofins05 = false;
            var strSubstituirCSTPIS = Util.LerCFG(linhasCFG, "Trocar CST PIS COFINS 05");
            if (!Util.IsNullOrTrimEmpty(strSubstituirCSTPIS))
            {
                // Only true or sim enable the substitution. Anything else keeps it off.
                if ((strSubstituirCSTPIS.ToLower().Trim() == "true")
                    || Util.RemoverAcentos(strSubstituirCSTPIS.ToLower().Trim()) == "sim")
                {

                    Sistema.SubstituirCSTPisCofins05 = true;
                }
            }

            Sistema.QtdChequesTrocoConsultadosPFWin = 1500;
            var strQtdCheques = Util.LerCFG(linhasCFG, "Qtd Cheques Troco Consultados PFWin");
            if (!Util.IsNullOrTrimEmpty(strQtdCheques))
            {
                var qtdCheques = Util.ToInt32(strQtdCheques);
                // Zero or negative counts are ignored and the default of 1500 stays.
                if (qtdCheques > 0)
                {
                    Sistema.QtdChequesTrocoConsultadosPFWin = qtdCheques;
                }
            }

            Sistema.OrdenacaoChequesTrocoConsultadosPFWin = 0;
            var strOrdenacao = Util.LerCFG(linhasCFG, "Ordenacao Cheques Troco Consultados PFWin");
            if (!Util.IsNullOrTrimEmpty(strOrdenacao))
            {
                // Any integer is accepted here with no range check.
                Sistema.OrdenacaoChequesTrocoConsultadosPFWin = Util.ToInt32(strOrdenacao);
            }

            Sistema.PeriodoEmMesesChequesTrocoConsultadosPFWin = 36;
            var strPeriodoEmMeses = Util.LerCFG(linhasCFG, "Periodo Em Meses Cheques Troco Consultados PFWin");
            if (!Util.IsNullOrTrimEmpty(strPeriodoEmMeses))
            {
                Sistema.PeriodoEmMesesChequesTrocoConsultadosPFWin = Util.ToInt32(strPeriodoEmMeses);
            }

            Sistema.URLWebServiceDotzSessionManager = string.Empty;
            var strURLWebServiceDotzSessionManager = Util.LerCFG(linhasCFG, "URL WS Dotz SessionManager");
            if (!Util.IsNullOrTrimEmpty(strURLWebServiceDotzSessionManager))
            {
                Sistema.URLWebServiceDotzSessionManager = strURLWebServiceDotzSessionManager;
            }

            Sistema.URLWebServiceDotzEarnManager = string.Empty;
            var strURLWebServiceDotzEarnManager = Util.LerCFG(linhasCFG, "URL WS Dotz EarnManager");
            if (!Util.IsNullOrTrimEmpty(strURLWebServiceDotzEarnManager))
            {
                Sistema.URLWebServiceDotzEarnManager = strURLWebServiceDotzEarnManager;
            }

            Sistema.DotzApplicationCode = string.Empty;
            var strDotzApplicationCode = Util.LerCFG(linhasCFG, "Dotz Application Code");
            if (!Util.IsNullOrTrimEmpty(strDotzApplicationCode))
            {
                Sistema.DotzApplicationCode = strDotzApplicationCode;
            }

            Sistema.UsarCentralizacaoAssincronaJanelas = false;
            var strCentralizacaoAssincrona = Util.LerCFG(linhasCFG, "Centralizacao Assincrona Janelas");
            if (!Util.IsNullOrTrimEmpty(strCentralizacaoAssincrona))
            {
                // Unlike the other yes/no keys, accents are not removed here, so only an exact sim
                // or true matches.
                if (strCentralizacaoAssincrona.ToLower().Trim() == "true"
                    || strCentralizacaoAssincrona.ToLower().Trim() == "sim")
                {
                    Sistema.UsarCentralizacaoAssincronaJanelas = true;
                }
            }

            CacheDados.SegundosTimeoutMetodos_PFSOA = 30;
            var strSegundosTimeoutMetodos_PFSOA = Util.LerCFG(linhasCFG, "Segundos Timeout Conexao PFSOA");
            if (!Util.IsNullOrTrimEmpty(strSegundosTimeoutMetodos_PFSOA))
            {
                CacheDados.SegundosTimeoutMetodos_PFSOA = Util.ToInt32(strSegundosTimeoutMetodos_PFSOA);
            }

            CacheDados.SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs = 600;
            var strSegundosTimeoutMetodos_PFSOA_Assinatura_XMLs = Util.LerCFG(linhasCFG, "Segundos Timeout Conexao PFSOA Assinatura XMLs");
            if (!Util.IsNullOrTrimEmpty(strSegundosTimeoutMetodos_PFSOA_Assinatura_XMLs))
            {
                CacheDados.SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs = Util.ToInt32(strSegundosTimeoutMetodos_PFSOA_Assinatura_XMLs);
            }

            CacheDados.UtilizarModuloTicketCarSiTefAntigo = false;
            var strUtilizarSiTefAntigoDotz = Util.LerCFG(linhasCFG, "Utilizar Modulo Ticket Car SiTef Antigo");
            if (!Util.IsNullOrTrimEmpty(strUtilizarSiTefAntigoDotz))
            {
                if (strUtilizarSiTefAntigoDotz.ToLower().Trim() == "true"
                    || Util.RemoverAcentos(strUtilizarSiTefAntigoDotz.ToLower().Trim()) == "sim")
                {
                    CacheDados.UtilizarModuloTicketCarSiTefAntigo = true;
                }
            }

            Sistema.ImprimirCodigosAntesDescricaoItemCupomFiscal = true;
            var strImprimirCodigosAntesDescricaoItemCupomFiscal = Util.LerCFG(linhasCFG, "Imprimir Codigos Antes Descricao Item Cupom Fiscal");
            if (!Util.IsNullOrTrimEmpty(strImprimirCodigosAntesDescricaoItemCupomFiscal))
            {
                if ((strImprimirCodigosAntesDescricaoItemCupomFiscal.ToLower().Trim() == "false")
                    || Util.RemoverAcentos(strImprimirCodigosAntesDescricaoItemCupomFiscal.ToLower().Trim()) == "nao")
                {

                    Sistema.ImprimirCodigosAntesDescricaoItemCupomFiscal = false;
                }
            }

            // Incluir dados do motorista/veículo nos XMLs das NFCes
            Sistema.IncluirDadosMotoristaVeiculoNaNFCe = false;
            var strIncluir = Util.LerCFG(linhasCFG, "Incluir dados do motorista/veiculo na NFCe");
            if (!Util.IsNullOrTrimEmpty(strIncluir))
            {
                // Accents are not removed here either, so only exact true or sim turn the driver
                // and vehicle data on.
                if (strIncluir.ToLower().Trim() == "true" || strIncluir.ToLower().Trim() == "sim")
                {
                    Sistema.IncluirDadosMotoristaVeiculoNaNFCe = true;
                }
            }

            // Enabled by the presence of either marker file next to the executable. Their contents
            // are never read.
            Sistema.UsarNovaChaveParceiroBeltaroInvoiCy = File.Exists(Path.Combine(Util.PastaExecutavel, "UsarNovaChaveBeltaroInvoicy.cfg"))
                || File.Exists(Path.Combine(Util.PastaExecutavel, "UsarNovaChaveBeltaroInvoicy.cfg.txt"));
        }

        /// <summary>
        /// Efetua a leitura da tabela de PDVs para recuperar o ID do PDV que a regra do CF determina ser o responsável pelo fechamento dos encerrantes.
        /// </summary>
        /// <param name="processandoReplicacao">Informa se o método está em uma rotina de replicação ou não</param>
        /// <returns>Id do PDV responsável</returns>
        public static int RecuperarIdPDVResponsavelFechamentoEncerrantes(bool processandoReplicacao)
        {
            // The handheld app never closes the meter readings, so it returns 0 without touching
            // the database or the cache.
            if (CacheDados.ExecutandoAplicativoPDA) { return 0; }

            TiposLog enumTipoLog = processandoReplicacao ? TiposLog.ReplicaçãoDados : TiposLog.PDV;

            if (dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura == null)
            {
                dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura = new Dictionary<int, DateTime>();
            }

            if (idPDVResponsavelFechamentoEncerrantes_PorCobertura == null)
            {
                idPDVResponsavelFechamentoEncerrantes_PorCobertura = new Dictionary<int, int>();
            }

            if (Sistema.Cobertura != null && Sistema.Cobertura.Id > 0 && dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id))
            {
                // A cached entry is reused for under 30 minutes per coverage area, and only if the
                // stored id is above zero. A zero result is still cached below, so it is looked up
                // again on every call.
                if (DateTime.Now.Subtract(dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id]).TotalMinutes < 30)
                {
                    if (idPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id) && idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id] > 0)
                    {
                        if (Sistema.GerarLogsAdicionais)
                        {
                            Util.GerarLog(enumTipoLog, string.Format("PDV responsável pelo fechamento dos encerrantes na cobertura {0} (em cache): {1}", Sistema.Cobertura.Id, idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id]));
                        }

                        return idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id];
                    }
                }
            }

            // The session is cleared before querying so the terminal list, including last-sale
            // times and flags, reflects the database rather than objects already loaded in the
            // session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // Recuperando todos os PDVs para consultar se entre eles existe algum designado como o responsável pelo fechamento dos encerrantes
            var criteria = Sistema.Sessao.CreateCriteria<Data.PDV>();
            var pdvs = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PDV>(Sistema.Sessao, criteria, 2);

            // In replication the message box is skipped and only the log and the exception are
            // produced, so no user prompt blocks background work.
            if (pdvs == null)
            {
                if (!processandoReplicacao)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não existem PDVs cadastrados no PFWin.\r\nAcerte o cadastro e reinicie o sistema.");
                }

                var erroDesc = "ERRO: Não existem PDVs cadastrados no PFWin";
                Util.GerarLog(enumTipoLog, erroDesc);
                throw new Exception(erroDesc);
            }

            var pdvsResponsaveisFechamentoEncerrantes = new List<Data.PDV>();
            var idPDVResponsavelFechamentoEncerrantes = 0;
            Data.PDV pdvRealizouVendaMaisRecenteBanco = null;

            foreach (var pdvAtual in pdvs)
            {
                // The current terminal's entity is re-registered with the freshly loaded copy.
                // This is skipped during replication, which must not alter the running terminal.
                if (!processandoReplicacao && Sistema.PDV != null && pdvAtual.Id == Sistema.PDV.Id) { Sistema.RegistrarPDV(pdvAtual); }

                // With no coverage area set (null or id at most zero), every terminal is
                // considered. Otherwise only terminals in the same area are considered.
                if (Sistema.Cobertura == null || Sistema.Cobertura.Id <= 0
                    || (pdvAtual.Cobertura != null && Sistema.Cobertura != null && pdvAtual.Cobertura.Id == Sistema.Cobertura.Id))
                {
                    // The strict comparison keeps the first terminal found when last-sale times
                    // are equal.
                    if (pdvRealizouVendaMaisRecenteBanco == null || pdvRealizouVendaMaisRecenteBanco.DataHoraUltimaVenda < pdvAtual.DataHoraUltimaVenda)
                    {
                        pdvRealizouVendaMaisRecenteBanco = pdvAtual;
                    }

                    if (pdvAtual.ResponsavelFechamentoEncerrantes)
                    {
                        pdvsResponsaveisFechamentoEncerrantes.Add(pdvAtual);
                    }
                }
            }

            // This is reached when terminals exist but none belong to the current coverage area.
            // Throwing here also guarantees the variable is non-null for the fallback below.
            if (pdvRealizouVendaMaisRecenteBanco == null)
            {
                if (!processandoReplicacao)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não existem PDVs cadastrados no PFWin para esta cobertura.\r\nAcerte o cadastro e reinicie o sistema.");
                }

                var erroDesc = "ERRO: Não existem PDVs cadastrados no PFWin para esta cobertura";
                Util.GerarLog(enumTipoLog, erroDesc);
                throw new Exception(erroDesc);
            }

            // When several terminals are flagged, the one with the latest sale after the cutoff
            // wins. If none sold after the cutoff, the id stays 0 and the general fallbacks take
            // over.
            if (pdvsResponsaveisFechamentoEncerrantes.Count > 1)
            {
                var pdvRealizouVendaMaisRecente = obterPDVRealizouVendaMaisRecente(pdvsResponsaveisFechamentoEncerrantes);
                if (pdvRealizouVendaMaisRecente != null)
                {
                    idPDVResponsavelFechamentoEncerrantes = pdvRealizouVendaMaisRecente.Id;
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, "Dentre os PDVs marcados como 'Responsável pelos encerrantes', o que tem venda mais recente é o " + idPDVResponsavelFechamentoEncerrantes.ToString());
                    }
                }
                else
                {
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, "Dentre os PDVs marcados como 'Responsável pelos encerrantes', nenhum realizou nenhuma venda");
                    }
                }
            }
            else if (pdvsResponsaveisFechamentoEncerrantes.Count == 1)
            {
                // One flagged terminal counts only if its last sale is after the fixed cutoff
                // date. A terminal that never sold in this database falls through to the
                // replication check or the fallbacks below.
                if (pdvsResponsaveisFechamentoEncerrantes[0].DataHoraUltimaVenda > new DateTime(2015, 1, 1))
                {
                    idPDVResponsavelFechamentoEncerrantes = pdvsResponsaveisFechamentoEncerrantes[0].Id;
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, "PDV marcado como 'Responsável pelos encerrantes': " + idPDVResponsavelFechamentoEncerrantes.ToString());
                    }
                }
                // Se for executando a replicação, o responsável pelo encerrante talvez exista e seja de outra cobertura e não tenha vendido nada nesse BD (porque pode ter vendido só no da outra base)
                else if (processandoReplicacao
                    && Sistema.Cobertura != null
                    && pdvsResponsaveisFechamentoEncerrantes[0].Cobertura != null
                    && Sistema.Cobertura.Id == pdvsResponsaveisFechamentoEncerrantes[0].Cobertura.Id
                    && Sistema.Cobertura.Id > 0)
                {
                    idPDVResponsavelFechamentoEncerrantes = pdvsResponsaveisFechamentoEncerrantes[0].Id;

                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, string.Format("PDV marcado como 'Responsável pelos encerrantes' da cobertura {0}: {1}", Sistema.Cobertura.Id, idPDVResponsavelFechamentoEncerrantes));
                    }
                }
                else
                {
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, "O PDV marcado como 'Responsável pelos encerrantes' (" + pdvsResponsaveisFechamentoEncerrantes[0].Id.ToString() + ") nunca efetuou uma venda nesse banco de dados, portanto deve utilizar outro banco de dados (provavelmente por ser de outra cobertura). Por isso o sistema vai tentar encontrar um PDV mais apropriado para ser o responsável pelo fechamento dos encerrantes.");
                    }
                }
            }
            else
            {
                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(enumTipoLog, "Não foi encontrado nenhum PDV marcado como 'Responsável pelos encerrantes'");
                }
            }

            int idPDV_Unsafe = 0;

            // Fallback order: the flagged terminal, then the terminal with the most recent sale in
            // this database (if after the cutoff), then the terminal that opened the latest cash
            // session. The result is 0 if none applies.
            if (idPDVResponsavelFechamentoEncerrantes > 0)
            {
                idPDV_Unsafe = idPDVResponsavelFechamentoEncerrantes;
            }
            else if (pdvRealizouVendaMaisRecenteBanco.DataHoraUltimaVenda > new DateTime(2015, 1, 1))
            {
                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(enumTipoLog, "Assumindo o PDV que efetuou uma venda mais recentemente nesse banco de dados: " + pdvRealizouVendaMaisRecenteBanco.Id.ToString());
                }
                idPDV_Unsafe = pdvRealizouVendaMaisRecenteBanco.Id;
            }
            else
            {
                // Se entre os PDVs não tiver um designado como responsável pelo fechamento dos encerrantes, retorna o ID do PDV da última jornada feita
                var caixa = (from c in DAO.Query<Data.Caixa>(Sistema.Sessao)
                             orderby c.DataMovimento descending, c.Turno descending
                             select c).FirstOrDefault();

                if (caixa != null && caixa.PDV != null && caixa.PDV.Id > 0)
                {
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, "Assumindo o PDV que abriu o último caixa nesse banco de dados: " + caixa.PDV.Id.ToString() + " - caixa ID: " + caixa.Id.ToString());
                    }

                    idPDV_Unsafe = caixa.PDV.Id;
                }
                else
                {
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(enumTipoLog, "Não encontrou o PDV responsável pelos encerrantes!");
                    }
                }
            }

            // The cache is written only when a coverage area with a positive id is set. Without
            // one, every call queries the database again.
            if (Sistema.Cobertura != null && Sistema.Cobertura.Id > 0)
            {
                if (dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id))
                {
                    dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id] = DateTime.Now;
                }
                else
                {
                    dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura.Add(Sistema.Cobertura.Id, DateTime.Now);
                }

                if (idPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id))
                {
                    // A zero result is stored as well, but the cache check above ignores ids of
                    // zero or less, so an unresolved area is retried on the next call.
                    idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id] = idPDV_Unsafe;
                }
                else
                {
                    idPDVResponsavelFechamentoEncerrantes_PorCobertura.Add(Sistema.Cobertura.Id, idPDV_Unsafe);
                }
            }

            return idPDV_Unsafe;
        }

        private static Data.PDV obterPDVRealizouVendaMaisRecente(List<Data.PDV> pdvsFiltrados)
        {
            // Terminals whose last sale is on or before the cutoff date are ignored. Returns null
            // if the list has no qualifying terminal.
            var pdvVendaMaisRecente = (from p in pdvsFiltrados
                                       where (p.DataHoraUltimaVenda > new DateTime(2015, 1, 1))
                                       orderby p.DataHoraUltimaVenda descending
                                       select p).FirstOrDefault();

            return pdvVendaMaisRecente;
        }

        /// <summary>
        /// Verifica se o PDV atual é o responsável pelo fechamento dos encerrantes
        /// </summary>
        /// <returns>True, caso seja o PDV</returns>
        public static bool VerificarPDVResponsavelFechamentoEncerrantes()
        {
            return VerificarPDVResponsavelFechamentoEncerrantes(false);
        }

        /// <summary>
        /// Verifica se o PDV atual é o responsável pelo fechamento dos encerrantes
        /// </summary>
        /// <param name="processandoReplicacao">Informa se o método está em uma rotina de replicação ou não</param>
        /// <returns>True, caso seja o PDV</returns>
        public static bool VerificarPDVResponsavelFechamentoEncerrantes(bool processandoReplicacao)
        {
            if (CacheDados.ExecutandoAplicativoPDA) { return false; }
            // Comparing with the current terminal's id means a result of 0 (no terminal found) is
            // never treated as this terminal, assuming terminal ids are positive.
            return (RecuperarIdPDVResponsavelFechamentoEncerrantes(processandoReplicacao) == Sistema.PDV.Id);
        }

        public static Data.Caixa RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(bool processandoReplicacao, bool recuperarApenasPropriedadesPrincipais)
        {
            var idPDVResponsavelFechamentoEncerrantes = RecuperarIdPDVResponsavelFechamentoEncerrantes(processandoReplicacao);

            // The id is narrowed to short. A terminal id above 32767 would wrap and fetch a
            // different terminal's session.
            var ultimoCaixa = Caixa.RecuperarUltimoCaixa((short)idPDVResponsavelFechamentoEncerrantes, recuperarApenasPropriedadesPrincipais);

            return ultimoCaixa;
        }

        /// <summary>
        /// Efetua a rotina de cancelamento de uma quitação
        /// </summary>
        /// <param name="quitacao">Quitação a ser cancelada</param>
        public static void CancelarQuitacao(Data.Quitacao quitacao)
        {
            // Caso esteja sendo desfeita uma quitação com pagamentos vinculados, efetua sua exclusão antes
            if (!Util.IsNullOrEmpty(quitacao.Pagamentos))
            {
                CancelarPagamentos(quitacao);
            }

            /* Só irá fazer a exclusão da quitação quando ela já estiver inserida no BD, ou seja, ela não estiver "em andamento". */
            if (quitacao.Id > 0)
            {
                DAO.Excluir(quitacao);
            }
        }

        /// <summary>
        /// Efetua a rotina de cancelamento de uma receita
        /// </summary>
        /// <param name="receita">Receita a ser cancelada</param>
        public static void CancelarReceita(Data.Receita receita)
        {
            /* Antes de qualquer coisa, primeiro vai recalcular o valor que deve ser debitado do movimento de caixa */
            double valRecebidoDinheiroLiquido = ObterValorRecebidoDinheiroLiquido(receita.Pagamentos, receita.ItensTroco);

            // Caso esteja sendo desfeita uma receita com pagamentos vinculados, efetua sua exclusão
            if (!Util.IsNullOrEmpty(receita.Pagamentos))
            {
                CancelarPagamentos(receita);
            }

            /* Só irá fazer a exclusão da receita quando ela já estiver inserida no BD, ou seja, ela não estiver "em andamento". */
            if (receita.Id > 0)
            {
                List<Data.RecargaCelular> recargasSerAtualizadas = null;
                List<ComandoBD> comandosBD = new List<ComandoBD>();

                // Top-ups are loaded only when the list arrives empty. Callers from the top-up
                // window pass them already filled.
                if (Util.IsNullOrEmpty(receita.RecargasCelular)) // Nos cancelamentos de recargas na própria janela de recargas, a lista de recargas vem preenchida. No caso de cancelamentos de recargas causados por cancelamentos de receitas, é necessário recuperar as recargas.
                {
                    receita.RecargasCelular = RecargaCelular.RecuperarRecargasCelularVinculadasReceita(receita);
                }

                if (!Util.IsNullOrEmpty(receita.RecargasCelular))
                {
                    recargasSerAtualizadas = new List<Data.RecargaCelular>();
                    foreach (Data.RecargaCelular recargaCelular in receita.RecargasCelular)
                    {
                        // Reversible top-ups are marked cancelled and detached from the receipt so
                        // they survive its deletion. Any other kind is deleted together with the
                        // receipt.
                        if (recargaCelular.Modalidade == ModalidadesRecargaCelular.Desfazivel)
                        {
                            recargaCelular.Situacao = SituacoesRecargaTelefone.Cancelada;
                            recargaCelular.Receita = null;

                            comandosBD.Add(new ComandoBD(recargaCelular, TipoComandoBD.Atualizar));
                            // These are kept to query their network status after commit, because
                            // they are reversed outside the transaction.
                            recargasSerAtualizadas.Add(recargaCelular); // Guardando as recargas que terão consultas de status na rede após a execução da transação, por desfazerem a recarga
                        }
                        else
                        {
                            comandosBD.Add(new ComandoBD(recargaCelular, TipoComandoBD.Excluir));
                        }
                    }
                }

                // Inclui o comando de excluir a receita após todas as atualizações das recargas
                comandosBD.Add(new ComandoBD(receita, TipoComandoBD.Excluir));

                // Já atualiza o dinheiro calculado do caixa, visto que o método Excluir(..) aparenta modificar o valor de receita.MovimentoCaixa.Caixa, podendo causar problemas caso o cancelamento esteja sendo efetuado em um caixa diferente do último
                // Quando não existe nenhum movimento de dinheiro no cancelamento (valRecebidoDinheiroLiquido == 0) não será feita atualização no dinheiro calculado
                if (!receita.EmAndamento && valRecebidoDinheiroLiquido != 0)
                {
                    Caixa.AtualizarDinheiroContabilCaixa(Sistema.UltimoCaixa, valRecebidoDinheiroLiquido, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Subtrair);

                    // Em uma rotina de transação, atualiza o último caixa antes no final de todos os comandos transacionados
                    comandosBD.Add(new ComandoBD(Sistema.UltimoCaixa, TipoComandoBD.Atualizar));
                }
                // Top-up updates, receipt deletion and cash-session update commit together. If any
                // command fails, the network reversal below is not reached.
                DAO.ExecutarComandosTransacionados(comandosBD);

                // Ao final da transação (commit), atualiza as recargas agendadas que precisam consultar o status na rede novamente porque foram desfeitas
                if (recargasSerAtualizadas != null && recargasSerAtualizadas.Count > 0 && Sistema.RecargaCelularAtiva)
                {
                    RecargaCelular.DesfazerRecargasCelular(recargasSerAtualizadas);
                }
            }
        }

        /// <summary>
        /// Efetua a rotina de cancelamento de uma troca de formas de pagamento
        /// </summary>
        /// <param name="trocaFormasPgto">Troca de formas de pagamento a ser cancelada</param>
        public static void CancelarTrocaFormasPagamento(Data.TrocaFormasPagamento trocaFormasPgto)
        {
            // Caso esteja sendo desfeita uma troca de formas de pagamento com pagamentos vinculados, efetua sua exclusão antes
            if (!Util.IsNullOrEmpty(trocaFormasPgto.Pagamentos))
            {
                CancelarPagamentos(trocaFormasPgto);
            }

            /* Só irá fazer a exclusão da troca quando ela já estiver inserida no BD, ou seja, ela não estiver "em andamento". */
            if (trocaFormasPgto.Id > 0)
            {
                DAO.Excluir(trocaFormasPgto);
            }
        }

        /// <summary>
        /// Desfaz a operação de receita atual
        /// </summary>
        public static void DesfazerOperacaoReceita()
        {
            CancelarReceita(PDV.ReceitaAtual);
        }

        /// <summary>
        /// Desfaz a operação de quitação atual
        /// </summary>
        public static void DesfazerOperacaoQuitacao()
        {
            CancelarQuitacao(PDV.QuitacaoAtual);
        }

        /// <summary>
        /// Desfaz a operação de troca de formas de pagamento atual
        /// </summary>
        public static void DesfazerOperacaoTrocaFormasPagamento()
        {
            CancelarTrocaFormasPagamento(PDV.TrocaFormasPgtoAtual);
        }
    }
}
