/*
 * Closes a pump nozzle calibration check and reads stored checks back. Finalizar queues every
 * database change for the check's items and runs them together. It then prints an optional
 * management report and the receipt. The receipt stamps printer data onto the current check and
 * queues an e-mail, and that check is then saved again. The print and save steps use
 * PDV.AfericaoAtual, not the argument. The queries use the shared Sistema.Sessao and filter by
 * till, or by movement date and shift across tills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    public class Afericao
    {
        #region Métodos Públicos

        /// <summary>
        /// Finaliza uma aferição
        /// </summary>
 public static bool Finalizar(Data.Afericao afericao)
        {
            // Nothing is written inside the loop; every change is queued here and sent in one
            // ExecutarComandosTransacionados call at the end.
            List<ComandoBD> comandosBd = new List<ComandoBD>();

            foreach (ItemAfericao itemAfericao in afericao.ItensAfericao)
            {
                // Only items tied to a recorded automation fill (Id above zero) get that fill
                // marked finished.
                if (itemAfericao.AbastecimentoAutomacao != null && itemAfericao.AbastecimentoAutomacao.Id > 0)
                {
                    itemAfericao.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.Finalizado;

                    comandosBd.Add(new ComandoBD
                    {
                        Objeto = itemAfericao.AbastecimentoAutomacao,
                        TipoComando = TipoComandoBD.Alteracao
                    });

                    // The per-nozzle counter rises only for national-standard clients with
                    // ER0204PAFECF on, and only when the fill's purpose is calibration.
                    if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0204PAFECF && itemAfericao.AbastecimentoAutomacao.Finalidade == FinalidadesAbastecimento.Afericao)
                    {
                        // COALESCE lets a null return timestamp pass the date filter, so nozzles
                        // with no return recorded are counted. A null counter starts from zero,
                        // giving 1 after the first check.
                        comandosBd.Add(new ComandoBD((object)string.Format("UPDATE VERIFICACAO_BICO_OFFLINE SET QTD_AFERICOES_PERIODO = COALESCE(QTD_AFERICOES_PERIODO,0) + 1 WHERE BICO_ID = {0} AND COALESCE(DATA_HORA_RETORNO, '2000-01-01') < '2000-01-02'", (object)itemAfericao.Bico.Id), TipoComandoBD.Query));
                    }
                }
                // This test is separate from the Id test above, so one item can both finish its
                // fill and remove a pending fill.
                if (itemAfericao.AbastecimentoAutomacao != null && itemAfericao.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                {
                    // The explicit cast throws if the stored record is another type; a null result
                    // passes through and is skipped.
                    AbastecimentoPendente abastecimentoPendente = (AbastecimentoPendente)Abastecimento.RecuperarPorId(itemAfericao.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    if (abastecimentoPendente != null) comandosBd.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Exclusao });
                }

                // gerando query de atualização dos contadores do MovimentoBico
                comandosBd.Add(new ComandoBD(EstoqueTanqueCombustivel.ObterComandoSQLAtualizacaoMovimentoBico_TotalAfericoesTurno(itemAfericao.Bico, itemAfericao.Quantidade), TipoComandoBD.Query));

                // ER (4.2.2) - Software deve atualizar o valor final do próximo abastecimento de um bico com base na quantidade somada do índice (registrado neste ato)
                // aos ajuste e à aferição realizada
                if (CacheDados.ExecutandoAplicativoPDV &&
                    (itemAfericao.AbastecimentoAutomacao == null || itemAfericao.AbastecimentoAutomacao.Id <= 0) &&   // caso aferição efetuada de forma manual
                    Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                    comandosBd.Add(new ComandoBD(string.Format("UPDATE ult_encerrante_bico ueb SET ueb.encerrante = round(ueb.encerrante + {0}, 3) WHERE ueb.bico_id = {1}", Util.ToString(itemAfericao.Quantidade, "0.000", '.'), itemAfericao.Bico.Id), TipoComandoBD.Query));
            }

            // The check itself is queued last, so its row is updated in the same batch as its
            // items.
            comandosBd.Add(new ComandoBD { Objeto = afericao, TipoComando = TipoComandoBD.Alteracao });
            DAO.ExecutarComandosTransacionados(comandosBd);

            if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EmitirRelatoriosGerenciaisNaoFiscais))
                imprimirRelatorioGerencialAfericaoPAFECF();

            // The receipt always prints. It sets DataECF, DataHoraCPU and
            // NumeroCOORelatorioGerencial on PDV.AfericaoAtual, which the following save stores.
            gerarComprovanteAfericao();
            // This save is a separate call made after the batch above has run.
            DAO.Salvar(PDV.AfericaoAtual);

            // Exceptions from any step propagate; otherwise the method returns true.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        #endregion

        #region Métodos Privados

        private static bool imprimirRelatorioGerencialAfericaoPAFECF()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de aferição");

            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            Data.Afericao afericao = PDV.AfericaoAtual;
            string msgPoupDados = "AFERICAO DE BICO\n";
            foreach (ItemAfericao itemAfericao in afericao.ItensAfericao)
            {
                // Automation fills pass their start and end meter readings and their purpose;
                // manual items pass zero for both readings.
                if (itemAfericao.AbastecimentoAutomacao != null && itemAfericao.AbastecimentoAutomacao.Id > 0)
                    msgPoupDados += "#AB:" + Fiscal.ObterTextoReferenciaAbastecimento(itemAfericao.Bico,
                        itemAfericao.Quantidade, itemAfericao.AbastecimentoAutomacao.EncerranteInicial, itemAfericao.AbastecimentoAutomacao.EncerranteFinal,
                        tipoCupom: null, finalidadeAbastecimento: itemAfericao.AbastecimentoAutomacao.Finalidade) + "\n";
                else
                    msgPoupDados += "#AB:" + Fiscal.ObterTextoReferenciaAbastecimento(itemAfericao.Bico, itemAfericao.Quantidade, 0, 0, null) + "\n";
            }
            // Drops the newline after the last item, so the report does not end in a blank line.
            msgPoupDados = msgPoupDados.TrimEnd('\n');

            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialAfericao, msgPoupDados);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return true;
        }

        private static bool gerarComprovanteAfericao()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando comprovante de aferição");

            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            string msgPoupDados;

            Data.Afericao afericao = PDV.AfericaoAtual;

            msgPoupDados = string.Empty;
            msgPoupDados += Util.CentralizarTexto("============", numeroColunas) + "\n";
            msgPoupDados += Util.CentralizarTexto("AFERICAO", numeroColunas) + "\n";
            msgPoupDados += Util.CentralizarTexto("============", numeroColunas) + "\n";
            msgPoupDados += "\n";
            msgPoupDados += "Data Mov.: " + afericao.Caixa.DataMovimento.ToString("dd/MM/yyyy") +
                "     Turno: " + afericao.Caixa.Turno + "\n";
            msgPoupDados += "\n";
            msgPoupDados += new string('-', numeroColunas) + "\n";
            // At 48 columns the gap is 15 spaces: 9 for DESCRICAO, 15 blanks, then 24 for the
            // column titles.
            msgPoupDados += "DESCRICAO" + new string(' ', numeroColunas - 33) + "  QTDE  UNIT.R$ VALOR R$\n";
            msgPoupDados += new string('-', numeroColunas) + "\n";

            // The numeric columns use 24 characters: 7 for quantity, 6 for price, 8 for value and
            // two separators, plus one pad after the description. At 48 columns the description
            // gets 24, padded to 25, and 25+7+1+6+1+8 makes 48.
            int colunasDescricao = numeroColunas - 24;
            foreach (ItemAfericao itemAfericao in afericao.ItensAfericao)
            {
                // The nozzle Id shows at least two digits, so nozzle 3 reads B03-.
                msgPoupDados += Util.SubstringEx("B" + itemAfericao.Bico.Id.ToString("00") + "-" + itemAfericao.DescricaoItem, colunasDescricao).PadRight(colunasDescricao + 1, ' ');
                // Each value is formatted, held to its column width and right-aligned, so 12.5
                // prints as " 12.500".
                msgPoupDados += Util.SubstringEx(itemAfericao.Quantidade.ToString("0.000"), 7).PadLeft(7, ' ');
                msgPoupDados += " ";
                msgPoupDados += Util.SubstringEx(itemAfericao.PrecoUnitario.ToString("0.000"), 6).PadLeft(6, ' ');
                msgPoupDados += " ";
                msgPoupDados += Util.SubstringEx(itemAfericao.ValorItem.ToString("0.00"), 8).PadLeft(8, ' ') + "\n";
            }

            msgPoupDados += "\n";
            // The label fills the description area and the quantity takes 7. Eight blanks cover
            // both separators and the price column, and the value takes 8.
            msgPoupDados += "TOTAIS AFERIDOS-> ".PadLeft(colunasDescricao + 1, ' ') + afericao.ValorTotalQuantidade.ToString("0.000").PadLeft(7) + "".PadLeft(8) + afericao.ValorTotal.ToString("0.00").PadLeft(8) + "\n";

            msgPoupDados += new string('-', numeroColunas);
            if (!Util.IsNullOrTrimEmpty(afericao.Observacao))
            {
                msgPoupDados += "\nOBSERVACOES:";
                List<string> linhasTexto = Util.DividirTextoEmLinhas(afericao.Observacao.TrimEnd(), numeroColunas);

                foreach (string linhaTexto in linhasTexto)
                    msgPoupDados += "\n" + linhaTexto;
            }

            // A user is named as releasing the check only when one is set with a positive Id.
            if (afericao.Usuario != null && afericao.Usuario.Id > 0)
                msgPoupDados += "\n\nLIBERADO POR: " + afericao.Usuario.Login;

            // grava no ECF os dados da última redução Z para não utilizar o mesmo dos supervisores, caso os dialogos 
            // estejam abertos simultaneamente
            ComunicacaoECF.GravarDadosUltimaReducaoZ();
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialAfericao, msgPoupDados);

            // These stamps are read after printing, so they describe the report just printed.
            afericao.DataECF = ComunicacaoECF.ObterDataMovimento();
            afericao.DataHoraCPU = DateTime.Now;
            int numeroCOO = 0;
            // If the counter cannot be read, NumeroCOORelatorioGerencial keeps its previous value.
            if (ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroCOO)) afericao.NumeroCOORelatorioGerencial = numeroCOO;

            // The e-mail body is the printed text; the CPU time, PDV number and COO go with it.
            EnvioEmail.CriarTarefaEnvioEmail(false, "Aferição de Bico", "Aviso de Aferição de Bico", true, null, msgPoupDados,
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnvioEmail_RelatorioAfericao_DataHoraCPU_NumeroCOO), afericao.DataHoraCPU, afericao.Caixa.NumeroPDV, afericao.NumeroCOORelatorioGerencial, FinalidadesEnvioEmail.RelatorioGerencial);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// Recupera as afericões de um caixa consolidado
        /// </summary>
        public static List<ItemAfericao> RecuperarAfericaoTurno(Data.Caixa caixa)
        {
            List<ItemAfericao> itensAfericoes;

            ICriteria criterios = Sistema.Sessao.CreateCriteria<Data.Afericao>();
            // This matches the till's shift and movement date, not the till itself, so checks from
            // every till in that shift are returned.
            criterios.CreateAlias("Caixa", "Caixa").Add(Restrictions.Eq("Caixa.Turno", caixa.Turno)).Add(Restrictions.Eq("Caixa.DataMovimento", caixa.DataMovimento));
            List<Data.Afericao> afericoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Afericao>(Sistema.Sessao, criterios, 3);
            // A null list from the data layer is passed on as null; otherwise all items are
            // flattened into one list, in the order returned.
            if (afericoes == null)
                return null;

            itensAfericoes = new List<ItemAfericao>();
            afericoes.ForEach(a => itensAfericoes.AddRange(a.ItensAfericao));

            return itensAfericoes;
        }

        internal static List<Data.Afericao> RecuperarAfericoesCaixa(Data.Caixa caixa)
        {
            ICriteria criterios = Sistema.Sessao.CreateCriteria<Data.Afericao>().Add(Restrictions.Eq("Caixa", caixa));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Afericao>(Sistema.Sessao, criterios, 3);
        }

        internal static List<Data.Afericao> RecuperarAfericoesTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            ICriteria criterios = Sistema.Sessao.CreateCriteria<Data.Afericao>()
                .CreateAlias("Caixa", "Caixa")
                .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                .Add(Restrictions.Eq("Caixa.Turno", turno));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Afericao>(Sistema.Sessao, criterios, 3);
        }

        internal static List<Data.Afericao> RecuperarAfericoesPorCaixaComItens(Data.Caixa caixa)
        {
            // CreateAlias joins are inner joins by default, so checks with no items, or with items
            // lacking fuel, are left out.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Afericao>()
                .CreateAlias("Caixa", "Caixa")
                .Add(Restrictions.Eq("Caixa", caixa))
                .CreateAlias("ItensAfericao", "ItensAfericao")
                .CreateAlias("ItensAfericao.Combustivel", "Combustivel")
                .SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer());

            // The distinct transformer folds the one row per item back into one entry per check.
            return criteria.List<Data.Afericao>().ToList();
        }

        /// <summary>
        /// Método responsável por recuperar o identificador da última aferição realizada pelo PDV.
        /// </summary>
        public static int RecuperarIdUltimaAfericao()
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // This takes the highest Id over all stored checks, with no filter by till or PDV.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Afericao>().SetProjection(Projections.Max("Id"));

            return criteria.UniqueResult<int>();
        }

        #endregion
    }
}
