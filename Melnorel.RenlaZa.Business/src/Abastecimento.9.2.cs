/*
 * Settles pending fuel dispensings by selling them, and handles the encerrante readings tied to
 * those dispensings. BaixarAbastecimentosPendentesFuncionario reloads the shared
 * CacheDados.ListaAbastecimentos and hands the employee's dispensings to
 * ExecutarBaixaAutomaticaAbastecimentos. It repeats until that employee has none left, the user
 * declines or a sale fails. The static BaixandoAutomaticamenteAbastecimento flag is shared by both
 * methods so that only one automatic settlement runs at a time. Other methods total the liters
 * dispensed while a nozzle was offline, build SQL for encerrante adjustments, and insert a new
 * pending/automation dispensing pair as one batch of commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Baixa os abastecimentos pendentes do funcionário, caso existam
        /// </summary>
        /// <param name="funcionario"></param>
        /// <param name="vendasCriadas"></param>
        /// <returns>Siginifica se deve continuar a emissão do relatório ou não</returns>
        internal static bool BaixarAbastecimentosPendentesFuncionario(Funcionario funcionario, out List<Venda> vendasCriadas, bool limparSessao)
        {
            // Assigned before anything else so the out parameter has a value on every exit path,
            // including the early breaks.
            vendasCriadas = new List<Venda>();

            bool precisaExecutarBaixasNovamente = false;
            bool confirmouBaixarAbastecimentos = false;
            bool deveContinuarEmissao = false;

            // The loop repeats only after a successful sale, rebuilding the list from the database
            // each pass. This sells the employee's remaining dispensings too, and the loop ends
            // once none are left.
            do
            {
                precisaExecutarBaixasNovamente = false;

                // Overwrites the shared cache on each pass, so dispensings sold in the previous
                // pass no longer appear.
                CacheDados.ListaAbastecimentos = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(true, 0, 0, false, false, limparSessao);

                // With no pending dispensings at all, nothing blocks the report.
                if (Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos))
                {
                    deveContinuarEmissao = true;
                    break;
                }

                List<AbastecimentoPendente> abastecimentosPendentesFuncionario;

                var abastecimentosPendentes = CacheDados.ListaAbastecimentos;

                // The list is narrowed by FiltrarAbastecimentosBicosSemDivergenciaEncerrante only
                // while that special feature is active. Otherwise every pending dispensing is
                // considered.
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.VENDAS_BICOS_SEM_DIVERGENCIA_ENCERRANTE))
                {
                    abastecimentosPendentes = FiltrarAbastecimentosBicosSemDivergenciaEncerrante(abastecimentosPendentes);
                }

                // Matches by Id, so dispensings with no Funcionario are never included.
                abastecimentosPendentesFuncionario = abastecimentosPendentes.Where(a => a.Funcionario != null && a.Funcionario.Id == funcionario.Id).ToList();

                //Se não existe nenhum abastecimento pendente ligado a esse funcionário, podemos continuar a impressão
                if (Util.IsNullOrEmpty(abastecimentosPendentesFuncionario))
                {
                    deveContinuarEmissao = true;
                    break;
                }

                //Se vai precisar executar as baixas novamente por causa da falta de combustível, não precisamos ficar perguntando ao usuário novamente
                if (!confirmouBaixarAbastecimentos)
                {
                    // The prompt appears only on the first pass that finds the employee's
                    // dispensings. Later passes skip it because confirmouBaixarAbastecimentos is
                    // already true.
                    bool maisDeUmAbastecimentoPendente = abastecimentosPendentesFuncionario.Count > 1;

                    // Arguments {1}, {2} and {3} switch the Portuguese text between singular and
                    // plural. For example, a count of 1 gives "Existe 1 abastecimento pendente ...
                    // ele será baixado", and a count of 3 gives "Existem 3 abastecimentos
                    // pendentes ... eles serão baixados".
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("ATENÇÃO! Existe{2} {0} abastecimento{1} pendente{1} vinculado{1} a este funcionário. Para emitir o relatório, ele{1} ser{3} baixado{1} (vendido{1}) agora.\r\n\r\nDeseja realmente baixar esse{1} abastecimento{1} agora e emitir o relatório?", abastecimentosPendentesFuncionario.Count, maisDeUmAbastecimentoPendente ? "s" : string.Empty, maisDeUmAbastecimentoPendente ? "m" : string.Empty, maisDeUmAbastecimentoPendente ? "ão" : "á")))
                    {
                        // Declining stops the report; nothing has been sold at this point on the
                        // first pass.
                        deveContinuarEmissao = false;
                        break;
                    }
                    else
                    {
                        confirmouBaixarAbastecimentos = true;
                    }
                }

                // If another automatic settlement is running, this one gives up with a message
                // instead of waiting. ExecutarBaixaAutomaticaAbastecimentos would refuse anyway
                // while the flag is set.
                if (BaixandoAutomaticamenteAbastecimento)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível baixar os abastecimentos pendentes agora, por favor, tente novamente daqui a alguns instantes");
                    deveContinuarEmissao = false;
                    break;
                }

                string mensagemConformeLeiDeOlhoNoImposto;

                // Returns the dispensings to sell, cast back to AbastecimentoPendente, plus the
                // tax message that is passed on to the receipt.
                abastecimentosPendentesFuncionario = PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentosPendentesFuncionario, null, out mensagemConformeLeiDeOlhoNoImposto, true).Cast<AbastecimentoPendente>().ToList();

                // If preparation leaves nothing, precisaExecutarBaixasNovamente stays false, so
                // the loop ends and false is returned.
                if (!Util.IsNullOrEmpty(abastecimentosPendentesFuncionario))
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Baixando abastecimentos pendentes do funcionário");

                    ResultadoMetodo resultado = ExecutarBaixaAutomaticaAbastecimentos(abastecimentosPendentesFuncionario, mensagemConformeLeiDeOlhoNoImposto);

                    if (resultado.Sucesso)
                    {
                        // Only a Venda result is collected, but any success, even with a null
                        // Resultado, still starts another pass.
                        if (resultado.Resultado != null && resultado.Resultado is Venda)
                        {
                            vendasCriadas.Add((Venda)resultado.Resultado);
                        }

                        precisaExecutarBaixasNovamente = true;//Indica que a criação da venda e impressão da mesma funcionou corretamente
                    }
                    else
                    {
                        // The log line falls back to "Sem mensagem" when the result carries no
                        // text; the report is then refused.
                        Util.GerarLog(TiposLog.Erro, "Ocorreu um erro ao realizar a baixa automatica dos abastecimentos pendentes do funcionário: " + (Util.IsNullOrTrimEmpty(resultado.Mensagem) ? "Sem mensagem" : resultado.Mensagem));
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível concluir a baixa dos abastecimentos pendentes do funcionário, portanto o relatório não poderá ser emitido.", TiposMensagem.Erro);
                        deveContinuarEmissao = false;
                        break;
                    }
                }
            }
            while (precisaExecutarBaixasNovamente);

            // Runs on every exit path, including those where the status was never shown.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return deveContinuarEmissao;
        }



        /// <summary>
        /// Sells the permitted pending dispensings as one automatic receipt. The
        /// BaixandoAutomaticamenteAbastecimento flag keeps two calls from running at once; it is
        /// reset at the end, also if an exception escapes.
        /// </summary>
        public static ResultadoMetodo ExecutarBaixaAutomaticaAbastecimentos(List<AbastecimentoPendente> abastecimentosPendentes, string mensagemLeiDeOlhoNoImposto)
        {
            // Refuses without touching the flag, so an in-progress settlement keeps its lock.
            if (BaixandoAutomaticamenteAbastecimento || Util.IsNullOrEmpty(abastecimentosPendentes))
            {
                return new ResultadoMetodo(false);
            }

            // Set before the try, so the finally below always clears it once it has been claimed
            // here.
            BaixandoAutomaticamenteAbastecimento = true;

            ResultadoMetodo resultado = new ResultadoMetodo(false);
            try
            {
            List<ItemVendaResumido> itensParaEmissao = new List<ItemVendaResumido>();

            // VerificarSituacaoAbastecimentosPendentes decides for each dispensing whether it may
            // be sold. Denied ones are simply left out of the receipt.
            foreach (ResultadoSolicitacaoAcessoExclusivoAbastecimento abastecimentoSituacao in VerificarSituacaoAbastecimentosPendentes(abastecimentosPendentes))
            {
                if (abastecimentoSituacao.VendaPermitida)
                {

                    // The quantity comes from ValorTotal and PrecoUnitario through the truncation
                    // helper, not from the stored Quantidade. This keeps quantity times price in
                    // line with the charged total.
                    double quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimentoSituacao.Abastecimento.ValorTotal, abastecimentoSituacao.Abastecimento.PrecoUnitario);
                    ItemVendaResumido novoItem = new ItemVendaResumido(new ItemVenda() { AbastecimentoAutomacao = ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoSituacao.Abastecimento), Quantidade = quantidade, Combustivel = abastecimentoSituacao.Abastecimento.Combustivel, Bico = abastecimentoSituacao.Abastecimento.Bico, PrecoUnitario = abastecimentoSituacao.Abastecimento.PrecoUnitario });
                    itensParaEmissao.Add(novoItem);
                }
            }

            // When nothing is permitted, no sale is made, reservations are not released here, and
            // the initial failure result is returned.
            if (!Util.IsNullOrEmpty(itensParaEmissao))
            {
                bool continuarEmissao = true;
                DetalhePagamentoCartao detalhePgtoCartao = null;

                //Se tem apenas um item a ser emitido e possuí autorizações de TEF para o mesmo, por padrão, estaremos assumindo que deseja uma venda do tipo cartão a débito 

                if (itensParaEmissao.Count == 1 && itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao != null && itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0)
                {
                    // A card payment is assumed only for a single-item receipt whose automation
                    // record has an integrated payment code. Receipts with several items go out
                    // with a null card detail.
                    detalhePgtoCartao = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado, itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao.NSUTransacaoSistemaIntegrado);

                    if (detalhePgtoCartao == null)
                    {
                        Util.GerarLog(TiposLog.Erro, string.Format("Abortando baixa automática do abastecimento pendente de {0:c} com ID={1}, porque não encontrou cartão válido vinculado ao Gerenciador TEF {2}", itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao.ValorTotal, itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente, itensParaEmissao[0].ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado));

                        // Without a matching card the sale is skipped, but reservations are still
                        // released below.
                        continuarEmissao = false;
                    }
                }

                if (continuarEmissao)
                {
                    // The receipt is issued as TiposVenda.Retaguarda with origin Automacao on
                    // Sistema.UltimoCaixa. Its result, success or failure, becomes this method's
                    // return value.
                    resultado = Venda.ImprimirCupomAutomatico(itensParaEmissao, TiposVenda.Retaguarda, TiposOrigemVenda.Automacao, Sistema.UltimoCaixa, detalhePgtoCartao, false, true, false, mensagemLeiDeOlhoNoImposto, false);

                    if (!resultado.Sucesso && !Util.IsNullOrTrimEmpty(resultado.Mensagem))
                    {
                        Util.GerarLog(TiposLog.Erro, "Ocorreu um erro ao realizar a baixa automatica dos abastecimentos pendentes: " + resultado.Mensagem);
                    }
                }

                // Releases reservations after every attempt, whether the sale succeeded, failed or
                // was skipped.
                LiberarReservasAbastecimentosPendentes();
            }

            }
            finally
            {
                BaixandoAutomaticamenteAbastecimento = false;
            }

            return resultado;
        }




        /// <summary>
        /// Totals the liters dispensed on a nozzle between loss and return of communication.
        /// Dispensings qualify when their encerrante range lies inside that interval and they are
        /// dated within the five days before the return. Pending dispensings are counted, plus
        /// automation records not linked to any of them, all minus the given automation ids. The
        /// result is rounded to three decimals.
        /// </summary>
        internal static double RecuperarTotalLitrosAbastecimentosRealizadosDuranteFalhaComunicacao(VerificacaoBicoOffline bicoRetornoComunicacao, List<int> idsAbastecimentosAutomacaoADesconsiderar)
        {
            if (idsAbastecimentosAutomacaoADesconsiderar == null)
            {
                // A null exclusion list is treated as empty.
                idsAbastecimentosAutomacaoADesconsiderar = new List<int>();
            }

            // Widens the window by 0.01 on each side to absorb floating-point rounding. For
            // example, a loss at 1000.00 and a return at 1050.00 select EncerranteInicial >=
            // 999.99 and EncerranteFinal <= 1050.01.
            double queroComparar = bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao - 0.01;
            double numeroEncerrante = bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao + 0.01;

            ICriteria critAbortAberto = Sistema.Sessao.CreateCriteria<AbastecimentoPendente>()
                .Add(Restrictions.Eq("Bico.Id", bicoRetornoComunicacao.Bico.Id))
                .Add(Restrictions.Ge("this.EncerranteInicial", queroComparar))
                .Add(Restrictions.Le("this.EncerranteFinal", numeroEncerrante))
                .Add(Restrictions.Gt("this.DataHora", bicoRetornoComunicacao.DataHoraRetornoComunicacao.AddDays(-5)))
                .SetResultTransformer(new DistinctRootEntityResultTransformer());

            //Pegando a soma das quantidades de litros dos abastecimentos pendentes dentro da faixa acima, que não tenham sido baixados de automação
            List<AbastecimentoPendente> abastecimentosPendentes = critAbortAberto.List<AbastecimentoPendente>().ToList();
            // Pending dispensings without an automation record are always counted. Those with one
            // are counted unless its id is in the exclusion list.
            double soma = Math.Round(abastecimentosPendentes.Where(ap => ap.AbastecimentoAutomacao == null || !idsAbastecimentosAutomacaoADesconsiderar.Contains(ap.AbastecimentoAutomacao.Id)).Sum(ap => ap.Quantidade), 3);

            ICriteria critAbortAutomacao = Sistema.Sessao.CreateCriteria<AbastecimentoAutomacao>()
                .Add(Restrictions.Eq("Bico.Id", bicoRetornoComunicacao.Bico.Id))
                .Add(Restrictions.Ge("this.EncerranteInicial", queroComparar))
                .Add(Restrictions.Le("this.EncerranteFinal", numeroEncerrante))
                .Add(Restrictions.Gt("this.DataHora", bicoRetornoComunicacao.DataHoraRetornoComunicacao.AddDays(-5)))
                .SetResultTransformer(new DistinctRootEntityResultTransformer());

            //Faço a união de abastecimentos automação que não estão no abastecimeno pendente com abastecimentos automaçãoo off-line
            List<AbastecimentoAutomacao> abastecimentosAutomacao = critAbortAutomacao.List<AbastecimentoAutomacao>().ToList();
            // Automation records whose IdAbastecimentoPendente matches a pending dispensing
            // fetched above are skipped, so a dispensing found in both tables counts once. For
            // example, pending A holds 10.000 L and is linked to automation 7; automation 8 holds
            // 5.500 L with no pending record. The total is 10.000 + 5.500 = 15.500.
            return Math.Round(soma + Math.Round(abastecimentosAutomacao.Where(aa => !idsAbastecimentosAutomacaoADesconsiderar.Contains(aa.Id) && !abastecimentosPendentes.Any(ap => ap.Id == aa.IdAbastecimentoPendente)).Sum(aa => aa.Quantidade), 3), 3);
        }



        /// <summary>
        /// IdUltimoAbastecimentoPorBico has no initializer, so it is null until a caller assigns a
        /// dictionary.
        /// </summary>
        public class ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica
        {
            public int IdCombustivel { get; set; }
            public int IdTanque { get; set; }
            public int IdUltimaMedicaoFisica { get; set; }
            public Dictionary<int, int> IdUltimoAbastecimentoPorBico { get; set; }
        }





        /// <summary>
        /// Only queues the command in comandosBD; the caller runs it. The inserted row sets just
        /// ABASTECIMENTO_PENDENTE_ID and leaves every other column to the database.
        /// </summary>
        public static void PrepararComandoRecriacaoAbastecimentoPendente(int id, ref List<ComandoBD> comandosBD)
        {
            string comandoInsert = string.Format("INSERT INTO ABASTECIMENTO_PENDENTE (ABASTECIMENTO_PENDENTE_ID) VALUES ({0})", id);
            comandosBD.Add(new ComandoBD(comandoInsert, TipoComandoBD.ExecutarSQL));
        }


        internal static EncerranteAbastecimentoSemAutomacao PreencherEncerrantesAbastecimentoManual(ItemVenda itemVenda)
        {
            // The quantity is written with three decimals and a '.' separator so the SQL parses
            // the same under any culture; for example, 12.5 becomes 12.500.
            var sql = string.Format("select encerranteId, encerranteFinal from USP_OBTEM_ENCERR_ABASTEC_MANUAL({0},{1},{2})",
                itemVenda.Id,
                itemVenda.Bico.Id,
                Util.ToString(itemVenda.Quantidade, "0.000", '.')
            );

            var obj = Sistema.Sessao.CreateSQLQuery(sql).UniqueResult();
            // Expects a single row with at least two columns; any other shape is logged as an
            // error.
            if (obj != null && obj is object[] && (obj as object[]).Length >= 2)
            {
                var ret = obj as object[];
                // The as-casts yield 0 whenever a column comes back null or as another boxed
                // numeric type, because as int? and as double? match only those exact types.
                var encerranteId = (ret[0] as int?) ?? 0;
                var encerranteFinal = (ret[1] as double?) ?? 0;

                // A zero or negative id returns null without logging. A positive id links the new
                // object to the item in both directions.
                if (encerranteId > 0)
                {
                    var encerranteAbastecimentoSemAutomacao = new EncerranteAbastecimentoSemAutomacao();
                    encerranteAbastecimentoSemAutomacao.Id = encerranteId;
                    encerranteAbastecimentoSemAutomacao.ItemVenda = itemVenda;
                    encerranteAbastecimentoSemAutomacao.EncerranteFinal = encerranteFinal;
                    itemVenda.EncerranteAbastecimentoSemAutomacao = encerranteAbastecimentoSemAutomacao;

                    return encerranteAbastecimentoSemAutomacao;
                }
            }
            else
            {
                Util.GerarLog(TiposLog.Erro, "Retorno incorreto da procedure USP_OBTEM_ENCERR_ABASTEC_MANUAL!");
            }

            return null;
        }



        internal static string ObterComandoRetornoEncerranteUltimoAbastecimento(int idBico, double qtdLitros)
        {
            // Returns SQL text without running it. The command subtracts qtdLitros from the
            // nozzle's last encerrante and stamps the server time; for example, 1500.000 minus 20
            // liters leaves 1480.000.
            return string.Format("UPDATE ult_encerrante_bico ueb SET ueb.encerrante = (ueb.encerrante - {0}), ueb.data_hora_ultimo_encerrante = current_timestamp WHERE ueb.bico_id = {1}", Util.ToString(qtdLitros, "0.000", '.'), idBico);
        }



        /// <summary>
        /// Builds a pending dispensing and its automation record, with the id taken from the
        /// table's generator. Both are inserted in a single batch through
        /// DAO.ExecutarComandosTransacionados, and the automation record is returned.
        /// </summary>
        public static AbastecimentoAutomacao CriarAbastecimentoAutomacao(Bico bico, Combustivel combustivel, double quantidade, double precoUnitario, double valorTotal, double encerranteInicial, double encerranteFinal, bool reservarAbastecimentoParaVenda, FinalidadesAbastecimento finalidade, bool atualizarUltimoEncerranteBico)
        {
            AbastecimentoPendente novoAbastecimento = new AbastecimentoPendente();
            novoAbastecimento.Id = DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID");
            novoAbastecimento.Bico = bico;
            novoAbastecimento.Combustivel = combustivel;
            novoAbastecimento.DataHora = DateTime.Now;
            novoAbastecimento.DataHoraAutomacao = novoAbastecimento.DataHora;
            novoAbastecimento.EncerranteInicial = encerranteInicial;
            novoAbastecimento.EncerranteFinal = encerranteFinal;
            novoAbastecimento.PrecoUnitario = precoUnitario;
            novoAbastecimento.Quantidade = quantidade;
            novoAbastecimento.ValorTotal = valorTotal;
            novoAbastecimento.Finalidade = finalidade;
            novoAbastecimento.NaoAtualizarUltimoEncerrante = !atualizarUltimoEncerranteBico;

            // A reserved dispensing belongs to this terminal from the start; otherwise it is open
            // to any PDV.
            if (reservarAbastecimentoParaVenda)
            {
                //Ao inserir uma carga pendente, ela já é criada reservada para o PDV que a requisitou
                novoAbastecimento.Situacao = SituacoesAbastecimentoPendente.ExclusivoTerminal;
                novoAbastecimento.NumeroPDV = Sistema.NumeroTerminalConvertido;
            }
            else
            {
                novoAbastecimento.Situacao = SituacoesAbastecimentoPendente.Pendente;
            }

            //Na automação, os dados de id de terminal e número de caupon já compõe a AbastecimentoAutomacao, que herda nessas propriedades de AbastecimentoPendente.
            AbastecimentoAutomacao novoAbastecimentoAutomacao = new AbastecimentoAutomacao(novoAbastecimento);
            // The automation record is built only after every field above is set, so it takes
            // those values. The two objects are then linked before insertion.
            novoAbastecimento.AbastecimentoAutomacao = novoAbastecimentoAutomacao;

            var comandos = new List<ComandoBD>();
            // The pending row is queued before its automation row.
            comandos.Add(new ComandoBD() { Objeto = novoAbastecimento, TipoComando = TipoComandoBD.Inserir });
            comandos.Add(new ComandoBD() { Objeto = novoAbastecimentoAutomacao, TipoComando = TipoComandoBD.Inserir });

			// Runs only when atualizarUltimoEncerranteBico was false. It records the new id and
			// time on the nozzle, but only where the stored id is lower, so that value never moves
			// back.
			if(novoAbastecimento.NaoAtualizarUltimoEncerrante)
			{
				var comandoBd = new ComandoBD();
				comandoBd.TipoComando = TipoComandoBD.ExecutarSQL;
				var sql = string.Format("UPDATE ULT_ENCERRANTE_BICO SET ULT_ABAST_RECEBIDO_ID = {0}, DATA_HORA_ULTIMO_ENCERRANTE = '{1:yyyy-MM-dd HH:mm:ss}' WHERE BICO_ID = {2} AND ULT_ABAST_RECEBIDO_ID < {0}", novoAbastecimento.Id, novoAbastecimento.DataHoraAutomacao, bico.Id);
				comandoBd.Objeto = sql;
                comandos.Add(comandoBd);
			}

			DAO.ExecutarComandosTransacionados(comandos);
            return novoAbastecimentoAutomacao;
        }
    }



    /// <summary>
    /// A plain holder for a sale item, its nozzle number and three quantities. QtdSaldo is not
    /// computed from the other two here.
    /// </summary>
    public class ItemSaldoCupomRemanescente
    {
        public Melnorel.RenlaZa.Data.ItemVendaResumido ItemVendaResumido { get; set; }
        public int NumeroBico { get; set; }
        public double QtdVendasEncerrante { get; set; }
        public double QtdVendasECF { get; set; }
        public double QtdSaldo { get; set; }
    }



    /// <summary>
    /// Produced by VerificarSituacaoAbastecimentosPendentes. ExecutarBaixaAutomaticaAbastecimentos
    /// reads only Abastecimento and VendaPermitida, never MensagemAcessoNegado.
    /// </summary>
    public class ResultadoSolicitacaoAcessoExclusivoAbastecimento
    {
        public AbastecimentoPendente Abastecimento { get; set; }
        public bool VendaPermitida { get; set; }
        public string MensagemAcessoNegado { get; set; }
    }
}
