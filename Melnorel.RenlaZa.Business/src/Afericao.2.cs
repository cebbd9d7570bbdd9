/*
 * Finalizes a nozzle calibration (aferição) and offers NHibernate queries over calibrations.
 * Finalizar builds one list of database commands from the calibration items and runs them in a
 * single transaction. The commands cover the automation fuelings, the deletion of pending
 * fuelings, the turn totals and, on the PDV, the last meter reading. It then prints through the
 * ECF, building the optional fiscal report and the receipt from PDV.AfericaoAtual rather than from
 * the argument. The receipt step stamps dates and the COO counter on that object before it is
 * saved again and an e-mail task is queued.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public class Afericao
    {
        public static bool Finalizar(Melnorel.RenlaZa.Data.Afericao afericao)
        {
            // Preenche lista de comandos para persistir no banco de dados em uma única transação
            List<ComandoBD> comandos = new List<ComandoBD>();
            // Commands are appended item by item, and the calibration itself is appended only
            // after every item has added its commands.
            foreach (ItemAfericao item in afericao.ItensAfericao)
            {
                // Only a fueling with a saved Id (greater than zero) is marked Cadastrado and
                // saved. A fueling with Id zero or less is treated as having no automation in the
                // PDV branch below.
                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                {
                    item.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.Cadastrado;
                    comandos.Add(new ComandoBD { Objeto = item.AbastecimentoAutomacao, TipoComando = TipoComandoBD.InserirOuAtualizar });

                    // Finalidade selecionada como "Fiscalização de encerrante"
                    if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0204PAFECF &&
                            item.AbastecimentoAutomacao.Finalidade == FinalidadesAbastecimento.Fiscalizacao)
                    {
                        // COALESCE maps a null return time to 2000-01-01, so both null rows and
                        // rows before 2000-01-02 get their period counter increased by one,
                        // starting from zero when it is null.
                        comandos.Add(new ComandoBD(String.Format(@"UPDATE VERIFICACAO_BICO_OFFLINE SET QTD_AFERICOES_PERIODO = COALESCE(QTD_AFERICOES_PERIODO,0) + 1 WHERE BICO_ID = {0} AND COALESCE(DATA_HORA_RETORNO, '2000-01-01') < '2000-01-02'", item.Bico.Id),
                        TipoComandoBD.ExecutarSQL));
                    }
                }

                // This check is independent of the Id check above. A pending fueling is deleted
                // only when its id is greater than zero and the lookup actually returns a record.
                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                {
                    Melnorel.RenlaZa.Data.AbastecimentoPendente abastecimentoPendente = Abastecimento.RecuperarPorId(item.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    if (abastecimentoPendente != null)
                        comandos.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Excluir });
                }

                // Added for every item, with or without automation, so the item quantity always
                // reaches the turn calibration totals.
                comandos.Add(new ComandoBD(EstoqueTanqueCombustivel.ObterComandoSQLAtualizacaoMovimentoBico_TotalAfericoesTurno(item.Bico, item.Quantidade), TipoComandoBD.ExecutarSQL));

                if (CacheDados.ExecutandoAplicativoPDV)
                {
                    // Only items without a saved automation fueling reach this point, and only
                    // when the PDV application is running.
                    if ((item.AbastecimentoAutomacao == null) || (item.AbastecimentoAutomacao.Id <= 0))
                    {
                        // The quantity is formatted with three decimals and a dot separator for
                        // the SQL literal. For example, 20 litres becomes "20.000", and an
                        // encerrante of 1500.250 becomes 1520.250 after round(..., 3).
                        if (Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                            comandos.Add(new ComandoBD(String.Format(@"UPDATE ult_encerrante_bico ueb SET ueb.encerrante = round(ueb.encerrante + {0}, 3) WHERE ueb.bico_id = {1}", Util.ToString(item.Quantidade, "0.000", '.'), item.Bico.Id), TipoComandoBD.ExecutarSQL));
                    }
                }
            }
            // Saving the calibration inside the same transaction means it is persisted together
            // with all the item commands above.
            comandos.Add(new ComandoBD { Objeto = afericao, TipoComando = TipoComandoBD.InserirOuAtualizar });

            DAO.ExecutarComandosTransacionados(comandos);

            // ER0204 - PAF-ECF - Imprime relatório gerencial de aferição (para uso do fisco) no CCD da ECF conforme
            //                     parametrização para aparecer no sistema quando a aferição é finalizada fora das teclas de função.
            if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ER0204_SCAfericaoBicoAutomacao))
            {
                // The boolean result is ignored, and the report prints only when the ER0204
                // special functionality is active.
                imprimirRelatorioGerencialAfericaoPAFECF();
            }

            // The receipt step sets DataECF, DataHoraCPU and NumeroCOORelatorioGerencial on
            // PDV.AfericaoAtual, so the following Salvar persists them in a separate write after
            // the transaction.
            gerarComprovanteAfericao();
            DAO.Salvar(PDV.AfericaoAtual);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        private static bool imprimirRelatorioGerencialAfericaoPAFECF()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de aferição");

            // The returned column count is discarded, because this report does not lay out
            // columns.
            ComunicacaoECF.ObterNumeroColunasImpressao();
            Melnorel.RenlaZa.Data.Afericao afericao = PDV.AfericaoAtual;

            StringBuilder sb = new StringBuilder();
            sb.Append("AFERICAO DE BICO\n");
            foreach (ItemAfericao item in afericao.ItensAfericao)
            {
                // Automation items pass their initial and final meter readings and their purpose.
                // Other items pass zero for both readings.
                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                    sb.Append("#AB:" + Fiscal.ObterTextoReferenciaAbastecimento(item.Bico, item.Quantidade, item.AbastecimentoAutomacao.EncerranteInicial, item.AbastecimentoAutomacao.EncerranteFinal, null, item.AbastecimentoAutomacao.Finalidade) + "\n");
                else
                    sb.Append("#AB:" + Fiscal.ObterTextoReferenciaAbastecimento(item.Bico, item.Quantidade, 0, 0, null) + "\n");

            }

            // Removing the trailing newline keeps the report from ending with a blank line.
            string textoRelatorioGerencial = sb.ToString().TrimEnd('\n');
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialAfericao, textoRelatorioGerencial);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        private static bool gerarComprovanteAfericao()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando comprovante de aferição");
            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();  // usado para preencher a quantidade de colunas no cupom ECF
            Melnorel.RenlaZa.Data.Afericao afericao = PDV.AfericaoAtual;

            string comprovante = String.Empty;
            comprovante += Util.CentralizarTexto("============", numeroColunasImpressao) + "\n";
            comprovante += Util.CentralizarTexto("AFERICAO", numeroColunasImpressao) + "\n";
            comprovante += Util.CentralizarTexto("============", numeroColunasImpressao) + "\n";
            comprovante += "\n";
            comprovante += "Data Mov.: " + afericao.Caixa.DataMovimento.ToString("dd/MM/yyyy") + "     Turno: " + afericao.Caixa.Turno + "\n";
            comprovante += "\n";
            comprovante += new string('-', numeroColunasImpressao) + "\n";
            // "DESCRICAO" is 9 characters and the fixed tail is 24, so padding with columns minus
            // 33 fills the line exactly. With 48 columns, 15 spaces are inserted; below 33 columns
            // the string constructor throws.
            comprovante += "DESCRICAO" + new string(' ', numeroColunasImpressao - 33) + "  QTDE  UNIT.R$ VALOR R$\n";
            comprovante += new string('-', numeroColunasImpressao) + "\n";

            // The 24 columns reserved on the right are one separator, a 7-wide quantity, a space,
            // a 6-wide unit price, a space and an 8-wide value. With 48 columns the description
            // gets 24 characters and is padded to 25.
            int numeroCaracteresDESC = numeroColunasImpressao - 24;

            foreach (ItemAfericao item in afericao.ItensAfericao)
            {
                // The nozzle id is zero-padded to two digits, so nozzle 3 with "GASOLINA" becomes
                // "B03-GASOLINA".
                comprovante += Util.SubstringEx("B" + item.Bico.Id.ToString("00") + "-" + item.Combustivel.Descricao, numeroCaracteresDESC).PadRight(numeroCaracteresDESC + 1, ' ');
                comprovante += Util.SubstringEx(item.Quantidade.ToString("0.000"), 7).PadLeft(7, ' ');
                comprovante += " ";
                comprovante += Util.SubstringEx(item.PrecoUnitario.ToString("0.000"), 6).PadLeft(6, ' ');
                comprovante += " ";
                comprovante += Util.SubstringEx(item.ValorItem.ToString("0.00"), 8).PadLeft(8, ' ') + "\n";
            }

            comprovante += "\n";

            // The label is right-aligned to the description width plus one, followed by the
            // quantity in 7 columns. Eight blank columns then skip the unit price field and its
            // surrounding spaces, and the value fills the last 8.
            comprovante += "TOTAIS AFERIDOS-> ".PadLeft(numeroCaracteresDESC + 1, ' ') + afericao.ValorTotalQuantidade.ToString("0.000").PadLeft(7) +
                            "".PadLeft(8) + afericao.ValorTotal.ToString("0.00").PadLeft(8) + "\n";
            // No trailing newline here, because each optional section below begins its own lines
            // with "\n".
            comprovante += new string('-', numeroColunasImpressao);

            if (!Util.IsNullOrTrimEmpty(afericao.Observacao))
            {
                comprovante += "\nOBSERVACOES:";
                // The observation is trimmed at the end and wrapped to the print width, one
                // receipt line per wrapped line.
                foreach (String linha in Util.DividirTextoEmLinhas(afericao.Observacao.TrimEnd(), numeroColunasImpressao))
                    comprovante += "\n" + linha;
            }

            if (afericao.Usuario != null && afericao.Usuario.Id > 0)
            {
                comprovante += "\n";
                comprovante += "\nLIBERADO POR: " + afericao.Usuario.Login;
            }

            ComunicacaoECF.GravarDadosUltimaReducaoZ();
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialAfericao, comprovante);
            // These values are read after the report is printed. The COO number is assigned only
            // when the counter read succeeds; otherwise the previous value stays.
            afericao.DataECF = ComunicacaoECF.ObterDataMovimento();
            afericao.DataHoraCPU = DateTime.Now;

            int contadorOrdemOperacao = 0;
            if (ComunicacaoECF.ObterContadorOrdemOperacao(ref contadorOrdemOperacao))
                afericao.NumeroCOORelatorioGerencial = contadorOrdemOperacao;

            // The e-mail body is the same receipt text, sent to the recipients read from the
            // generic EnviarEmailAfericao profile.
            Melnorel.RenlaZa.Business.EnvioEmail.CriarTarefaEnvioEmail(false, "Aferição de Bico", "Aviso de Aferição de Bico", true, null, comprovante, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnviarEmailAfericao), afericao.DataHoraCPU, afericao.Caixa.NumeroPDV, afericao.NumeroCOORelatorioGerencial, FinalidadesEnvioEmail.Afericao);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        public static List<ItemAfericao> RecuperarAfericaoTurno(Caixa caixa)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Afericao>();
            // The filter uses only the turn and movement date of the given cash register.
            // Calibrations from every cash register in that turn are therefore included, not just
            // this one.
            criteria.CreateAlias("Caixa", "Caixa").Add(Restrictions.Eq("Caixa.Turno", caixa.Turno)).Add(Restrictions.Eq("Caixa.DataMovimento", caixa.DataMovimento));
            List<Data.Afericao> afericoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Afericao>(Sistema.Sessao, criteria, 3);
            // A null result from the DAO is passed on as null, while an empty list yields an empty
            // item list.
            if (afericoes == null) return null;

            List<ItemAfericao> itensAfericoes = new List<ItemAfericao>();
            afericoes.ForEach(a => itensAfericoes.AddRange(a.ItensAfericao));
            return itensAfericoes;
        }

        internal static List<Data.Afericao> RecuperarAfericoesCaixa(Caixa caixa)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Afericao>();
            // The comparison is against the cash register entity itself, so only calibrations of
            // this exact register are returned.
            criteria = criteria.Add(Restrictions.Eq("Caixa", caixa));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Afericao>(Sistema.Sessao, criteria, 3);
        }

        internal static List<Data.Afericao> RecuperarAfericoesTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Afericao>();
            // This query works like RecuperarAfericaoTurno but takes the date and turn directly
            // and returns whole calibrations.
            criteria = criteria.CreateAlias("Caixa", "Caixa").Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).Add(Restrictions.Eq("Caixa.Turno", turno));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Afericao>(Sistema.Sessao, criteria, 3);
        }

        internal static List<Data.Afericao> RecuperarAfericoesPorCaixaComItens(Caixa caixa)
        {
            // CreateAlias produces inner joins, so calibrations without items or fuel are left
            // out. The distinct transformer collapses the rows multiplied by the item join into
            // one root per calibration.
            return Sistema.Sessao.CreateCriteria<Data.Afericao>()
                .CreateAlias("Caixa", "Caixa")
                .Add(Restrictions.Eq("Caixa", caixa))
                .CreateAlias("ItensAfericao", "ItensAfericao")
                .CreateAlias("ItensAfericao.Combustivel", "Combustivel")
                .SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer())
                .List<Data.Afericao>().ToList();
        }

        public static int RecuperarIdUltimaAfericao()
        {
            // The session is cleared first, so the maximum Id is read from the database instead of
            // from cached entities.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return Sistema.Sessao.CreateCriteria<Data.Afericao>()
                                    .SetProjection(Projections.Max("Id")).UniqueResult<int>();
        }

    }
}
