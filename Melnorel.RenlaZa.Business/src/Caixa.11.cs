/*
 * Static business operations on a cash register (the Caixa entity): they read its movements and
 * revenues, adjust its book cash, delete safe deposits and print receipts and reports. Several
 * methods share static state in Sistema: the NHibernate session Sistema.Sessao serves every query,
 * and the in-memory Sistema.UltimoCaixa must be loaded before deposits are deleted. Amount changes
 * made through AtualizarDinheiroContabilCaixa are copied into that cached register. User dialogs
 * go through CacheDados.ComunicacaoUsuario, writes through DAO as one transaction, and printing
 * through ComunicacaoECF. A one-time back-office schema adjustment is guarded by a flag stored
 * through Sistema, so it runs until it succeeds once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.Data.ComponentesTela.Default;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        #region Public Methods

        #region AcertarCampoTiposDespesaReceitaPFWin

        /// <summary>
        /// Tarefa 1154165: Caso os campos PERMITIR_LANCAMENTO_CAIXA existam nas tabelas DESPESA_NIVEL3 e RECEITA do PFWin,
        /// atualiza os seus valores de nulo para 1.
        /// </summary>
        internal static void AcertarCampoTiposDespesaReceitaPFWin()
        {
            // The stored flag "s" means the update already succeeded. The flag is written only
            // after a successful update, so any earlier exit or failure makes the whole check run
            // again on the next call.
            string campoJaAtualizado = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.AtualizandoCampoTabelasDespesaReceita);
            if (campoJaAtualizado == "s") return;
        
            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando parâmetro de tipos de despesas e receitas");

                // Each query reads the Firebird system catalog and returns a row only when the
                // named column exists in that table. The two queries are joined with the
                // back-office command separator so that a single round trip runs both.
                string comandoPFWin = "SELECT RDB$RELATION_FIELDS.RDB$FIELD_NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_FIELDS.RDB$RELATION_NAME = 'DESPESA_NIVEL3' AND RDB$RELATION_FIELDS.RDB$FIELD_NAME = 'PERMITIR_LANCAMENTO_CAIXA'";
                comandoPFWin += PDV.ComunicacaoRetaguarda.SeparadorComandos;
                comandoPFWin += "SELECT RDB$RELATION_FIELDS.RDB$FIELD_NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_FIELDS.RDB$RELATION_NAME = 'RECEITA' AND RDB$RELATION_FIELDS.RDB$FIELD_NAME = 'PERMITIR_LANCAMENTO_CAIXA'";

                // The code reads result table 0 as the DESPESA_NIVEL3 answer and table 1 as the
                // RECEITA answer, in the same order as the commands.
                System.Data.DataSet dataSet = PDV.ComunicacaoRetaguarda.ObterDados(comandoPFWin);

                bool campoDespesaNivel3PermitirLancamentoCaixaExiste = false;
                bool campoReceitaNivel3PermitirLancamentoCaixaExiste = false;

                // If fewer than two tables come back, both flags stay false and the method returns
                // before updating anything.
                if (!dataSet.IsEmpty() && !dataSet.Tables.IsNullOrEmpty() && dataSet.Tables.Count >= 2)
                {
                    if (!dataSet.Tables[0].IsEmpty() && !dataSet.Tables[0].Rows.IsNullOrEmpty())
                        campoDespesaNivel3PermitirLancamentoCaixaExiste = !dataSet.Tables[0].Rows[0].ItemArray[0].ToString().IsNullOrTrimEmpty();

                    if (!dataSet.Tables[1].IsEmpty() && !dataSet.Tables[1].Rows.IsNullOrEmpty())
                        campoReceitaNivel3PermitirLancamentoCaixaExiste = !dataSet.Tables[1].Rows[0].ItemArray[0].ToString().IsNullOrTrimEmpty();
                }

                // Both columns must exist. If either is missing, nothing is updated and the flag
                // is not set.
                if (!campoDespesaNivel3PermitirLancamentoCaixaExiste || !campoReceitaNivel3PermitirLancamentoCaixaExiste)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return;
                }

                // Only NULL values become 1, so rows that already hold 0 or 1 keep their setting.
                // Both statements run in one transaction, so either both tables change or neither
                // does.
                List<string> comandosLocalcaixa = new List<string>();
                comandosLocalcaixa.Add("UPDATE DESPESA_NIVEL3 SET PERMITIR_LANCAMENTO_CAIXA = 1 WHERE PERMITIR_LANCAMENTO_CAIXA IS NULL");
                comandosLocalcaixa.Add("UPDATE RECEITA SET PERMITIR_LANCAMENTO_CAIXA = 1 WHERE PERMITIR_LANCAMENTO_CAIXA IS NULL");

                PDV.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosLocalcaixa);

                // Marking the work as done comes after the transaction, so a failed update is
                // retried on the next call.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.AtualizandoCampoTabelasDespesaReceita, "s");

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            catch (Exception erro)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // The error is only logged and then swallowed, so callers never see it. The flag
                // stays unset.
                Util.GerarLog(TiposLog.Erro, "ERRO ao tentar atualizar os campos das tabelas de tipo de despesa e tipo de receita do PFWin: " + Util.GetExceptionDetails(erro));
            }
        }

        #endregion

        #region AtualizarDinheiroContabilCaixa

        /// <summary>
        /// Atualiza o valor do dinheiro contabil do caixa.
        /// </summary>
        /// <param name="caixa">Entidade Caixa a ser atualizada.</param>
        /// <param name="valor">Valor da operação realizada.</param>
        /// <param name="tipoAtualizacao">Qual tipo a operação foi realizada.</param>
        /// <returns>Entidade Caixa com o valor de DinheiroContabil atualizado.</returns>
        public static Data.Caixa AtualizarDinheiroContabilCaixa(Data.Caixa caixa, double valor, TiposAtualizacaoDinheiroContabilCaixa tipoAtualizacao)
        {
            #region Atualização do dinheiro contábil

            // Any value other than Somar subtracts. Rounding to two decimals removes double
            // artefacts: for example, 0.1 + 0.2 gives 0.3 rather than 0.30000000000000004.
            if (tipoAtualizacao == TiposAtualizacaoDinheiroContabilCaixa.Somar)
                caixa.DinheiroContabil = Math.Round((caixa.DinheiroContabil + valor), 2);
            else
                caixa.DinheiroContabil = Math.Round((caixa.DinheiroContabil - valor), 2);

            //Efetua a atualização do dinheiro contabil do último caixa em memória.

            if (Sistema.UltimoCaixa != null && caixa.Id == Sistema.UltimoCaixa.Id)
                Sistema.UltimoCaixa.DinheiroContabil = caixa.DinheiroContabil;

            #endregion Atualização do dinheiro contábil

            // Returns the same instance it was given, now changed. Nothing is persisted here, so
            // the caller must save the entity.
            return caixa;
        }

        /// <summary>
        /// Selects the direction of AtualizarDinheiroContabilCaixa. Only Somar adds; every other
        /// value subtracts.
        /// </summary>
        public enum TiposAtualizacaoDinheiroContabilCaixa
        {
            Somar = 0,
            Subtrair = 1
        }

        #endregion

        #region ExcluirSangriasDepositosCofres

        /// <summary>
        /// Exclui sangrias e depositos de cofres do caixa atual.
        /// </summary>
        /// <param name="tipoPermissaoExclusao">Tipo de permissão já validada, que possibilita a realização da operação.</param>
        public static void ExcluirSangriasDepositosCofres(TiposPermissaoExclusaoDepositosCofre tipoPermissaoExclusao)
        {
            // The flow is: select deposits, ask for a mandatory reason, build one exclusion record
            // plus a removal per deposit, show a confirmation with a detail table, then commit
            // everything in one transaction and print a management report. Sistema.UltimoCaixa
            // must be non-null because its date, shift and PDV are used.
            Funcionario funcionario;
            Usuario usuario = null;
            List<DepositoCofre> depositosSelecionados = null;

            //Variaveis de controle para avançar telas
            Data.Interfaces.RetornoComunicacaoUsuario retorno = null;
            // The two flags drive nested loops. The outer loop selects deposits again, and the
            // inner loop asks for the reason again.
            bool controleTelaEntrada = true;
            bool controleTelaConfirmacao = true;

            #region Solicitar Motivo Exclusão

            //Laço while para o controle das telas de confirmação.
            while (controleTelaEntrada)
            {
                controleTelaConfirmacao = true;

                // A null or empty selection ends the operation with nothing written. The usuario
                // returned here becomes the authorizer of the exclusion.
                depositosSelecionados = obterDepositosSelecionadosBrinks(out funcionario, out usuario, tipoPermissaoExclusao, true);
                if (depositosSelecionados == null || depositosSelecionados.Count == 0)
                    return;

                //Laço while para o controle das telas de entrada.
                while (controleTelaConfirmacao)
                {

                    retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.ApplicationName,
                        "Motivo da exclusão", null, 100, true);

                    // When the reason dialog does not succeed, the user is asked whether to
                    // cancel. Answering no leaves the inner loop while the outer flag stays true,
                    // so the deposits are selected again before the reason prompt returns.
                    if (retorno.Resultado != Data.Enum.TiposResultadoComunicacaoUsuario.Sucesso)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a operação?", TiposMensagem.Pergunta))
                            return;

                        controleTelaConfirmacao = false;
                        controleTelaEntrada = true;
                        continue;
                    }

                    //Retorno com sucesso
                    string texto = retorno.Conteudo.ToString().SubstringEx(100);
                    // The reason is truncated to 100 characters first. If it is empty, a warning
                    // appears and only the reason prompt repeats, keeping the current selection.
                    if (texto.IsNullOrEmpty())
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É obrigatório informar o motivo da exclusão");
                        controleTelaConfirmacao = true;
                        continue;
                    }

                    // Both flags become false only after a valid reason, so both loops end. At
                    // that point retorno holds the accepted reason, which the exclusion record
                    // reads below.
                    controleTelaConfirmacao = false;
                    controleTelaEntrada = false;

                } // Fim While Tela de Entrada

            } // Fim While Tela de Motivo

            #endregion


            //Monta uma mensagem com os depósitos que serão excluídos.
            StringBuilder mensagem = new StringBuilder();
            // This is only the question text. The deposit table is passed separately as the detail
            // part of the confirmation dialog.
            mensagem.AppendLine("Confirma a exclusão do(s) depósito(s) abaixo?");
            mensagem.AppendLine();
            mensagem.AppendLine("ATENÇÃO: Após confirmada, essa operação não poderá ser desfeita.");

            //Realiza o fluxo de exclusão.
            StringBuilder depositosExcluidos = new StringBuilder();
            List<ComandoBD> listaComandos = new List<ComandoBD>();

            #region Exclusao Depositos

            //Monta ExclusaoDepositoCofre com os dados da exclusão.
            ExclusaoDepositoCofre exclusaoDepositoCofre = new ExclusaoDepositoCofre();
            // The exclusion record links every selected deposit and stamps the local CPU time plus
            // the movement date and shift of the current register.
            exclusaoDepositoCofre.Depositos.AddAll(depositosSelecionados);
            exclusaoDepositoCofre.DataHoraExclusaoCPU = DateTime.Now;
            exclusaoDepositoCofre.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
            exclusaoDepositoCofre.Turno = (int)Sistema.UltimoCaixa.Turno;
            exclusaoDepositoCofre.MotivoExclusao = retorno.Conteudo.ToString().SubstringEx(100); ;
            exclusaoDepositoCofre.UsuarioAutorizador = usuario;
            // The Gravar command for the exclusion record is added before each deposit's Remover
            // command, so the record comes first in the transaction list.
            listaComandos.Add(new ComandoBD() { Objeto = exclusaoDepositoCofre, TipoComando = TipoComandoBD.Gravar });

            //Monta a parte detalhada da tabela na mensagem de confirmar do caixa e marca a remoção dos depósitos.
            int colunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            // The fixed fields of a row take 35 characters: date and time 14, shift 2, receipt 6,
            // value 9, plus four separating spaces. The name gets the rest of the printer width;
            // for example, 48 columns leave 13 characters for the name.
            int colunasNome = colunasImpressao - 35;
            // The header adds up to the same width as each row: 25 characters before the name, the
            // padded name, then " Valor(R$)" at 10 characters.
            depositosExcluidos.AppendLine("Data     Hora  Tn Recibo " + "Funcionario".PadRight(colunasNome) + " Valor(R$)");
            foreach (DepositoCofre deposito in depositosSelecionados)
            {
                // The receipt number is cut to 6 characters and right-aligned. The value is
                // formatted with two decimals using the current culture's separator and
                // right-aligned in 9 characters.
                depositosExcluidos.AppendLine(string.Format("{0} {1} {2} {3} {4}",
                    deposito.DataHoraDeposito.ToString("dd/MM/yy HH:mm"),
                    deposito.Turno.ToString().PadLeft(2, ' '),
                    deposito.NumeroRecibo.ToString().SubstringEx(6).PadLeft(6),
                    deposito.NomeFuncionario.SubstringEx(colunasNome).PadRight(colunasNome),
                    deposito.Valor.ToString("0.00").PadLeft(9, ' ')));

                // Each deposit points back to the exclusion record and is queued for removal.
                // Nothing is written until the user confirms.
                deposito.ExclusaoDeposito = exclusaoDepositoCofre;
                listaComandos.Add(new ComandoBD() { Objeto = deposito, TipoComando = TipoComandoBD.Remover });
            }

            #endregion

            // If the user declines, the queued commands are dropped and nothing is saved or
            // printed. The deposits in memory still keep their ExclusaoDeposito link.
            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Exclusão de Depósitos", mensagem.ToString(), TiposMensagem.Informacao, false, depositosExcluidos.ToString()))
            {
                // The exclusion record and all deposit removals commit or fail together.
                DAO.ExecutarComandosTransacionados(listaComandos);

                #region Impressão do Relatório

                //Imprime o relatório gerencial com os depósitos que foram excluídos.
                StringBuilder texto = new StringBuilder();
                // The banner lines are centred to the printer's column count read above.
                texto.AppendLine(Util.CentralizarTexto("=========================================", colunasImpressao));
                texto.AppendLine(Util.CentralizarTexto(" EXCLUSAO DE DEPOSITOS EM COFRES BRINKS  ", colunasImpressao));
                texto.AppendLine(Util.CentralizarTexto("=========================================", colunasImpressao));
                texto.AppendLine();
                // This line is cut or padded to exactly the printer width.
                texto.AppendLine(string.Format("DATA MOV: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, Sistema.UltimoCaixa.NumeroPDV).SubstringEx(colunasImpressao).PadRight(colunasImpressao));
                texto.AppendLine(string.Format("AUTORIZ.: {0}", exclusaoDepositoCofre.UsuarioAutorizador.Login));
                texto.AppendLine(string.Format("MOTIVO..: {0}", exclusaoDepositoCofre.MotivoExclusao));
                texto.AppendLine();
                texto.AppendLine("Deposito(s) excluido(s):");
                texto.AppendLine();
                // Reuses the same table text shown in the confirmation dialog.
                texto.Append(depositosExcluidos);
                texto.AppendLine();

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da exclusão");
                // Printing happens after the commit, so a printing problem does not undo the
                // deletion.
                ComunicacaoECF.ImprimirRelatorioGerencial(texto.ToString());
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                #endregion
            }
        }

        #endregion

        #region IndiceTotalizadorNaoFiscalHaverCliente

        /// <summary>
        /// Índica o valor de totalizador não fiscal da tabela de formas de pagamento, que deverá ser utilizado para fazer a impressão dos comprovantes dos recebimentos de recebimentos como haver de cliente.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalHaverCliente { get; set; }

        #endregion

        #region IndiceTotalizadorNaoFiscalRPS

        /// <summary>
        /// Índica o valor de totalizador não fiscal da tabela de formas de pagamento, que deverá ser utilizado para fazer a impressão dos comprovantes dos recebimentos de RPS.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalRPS { get; set; }

        #endregion

        #region ObterDescricaoTurno

        /// <summary>
        /// Tarefa 878791: Obtém a descrição do número do turno. Exemplo: Padrão primeiro turno = enum 1, neste caso a string de retorno será = "PRIMEIRO".
        /// </summary>
        /// <param name="numeroTurno">Número do turno a ser obtida a descrição.</param>
        /// <returns>String com a descrição do número do turno.</returns>
        public static string ObterDescricaoTurno(int numeroTurno)
        {
            // Only shifts 1 to 10 have a name; for example, 3 gives "TERCEIRO". Zero, negative or
            // larger numbers return an empty string.
            string descricaoTurno = string.Empty;
            
            switch (numeroTurno)
            {
                case 1: { descricaoTurno = "PRIMEIRO";      break; }
                case 2: { descricaoTurno = "SEGUNDO";       break; }
                case 3: { descricaoTurno = "TERCEIRO";       break; }
                case 4: { descricaoTurno = "QUARTO";        break; }
                case 5: { descricaoTurno = "QUINTO";        break; }
                case 6: { descricaoTurno = "SEXTO";         break; }
                case 7: { descricaoTurno = "SÉTIMO";        break; }
                case 8: { descricaoTurno = "OITAVO";        break; }
                case 9: { descricaoTurno = "NONO";          break; }
                case 10: { descricaoTurno = "DÉCIMO";        break; }
            }

            return descricaoTurno;
        }

        #endregion

        #region RecuperarCaixasAbertos

        /// <summary>
        /// Recupera uma lista com todas as entidades caixas, que estejam com o status = 'Aberto'.
        /// </summary>
        /// <returns>Lista com os Caixas em aberto.</returns>
        public static List<Data.Caixa> RecuperarCaixasAbertos()
        {
            // Only open registers are selected, and only five properties are read from each. The
            // returned Caixa objects are therefore partly filled.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>();
            criteria.Add(Restrictions.Eq("StatusNumerico", (short)StatusCaixa.Aberto));
            criteria.SetProjection(
                Data.Extensions.SetAlias("Id"),
                Data.Extensions.SetAlias("DataMovimento"),
                Data.Extensions.SetAlias("Turno"),
                Data.Extensions.SetAlias("PDV.Id"),
                Data.Extensions.SetAlias("StatusNumerico"));
            criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Caixa)));

            List<Data.Caixa> listaCaixa = criteria.List<Data.Caixa>().ToList();
            // Each result is evicted so the session does not track these partial entities. Later
            // changes to them are never flushed by this session.
            foreach (Data.Caixa caixa in listaCaixa)
                Sistema.Sessao.Evict(caixa);

            return listaCaixa;
        }

        #endregion

        #region ObterQtdLinhasTabelaCaixa

        /// <summary>
        /// Obtém a quantidade de linhas da tabela Caixa no retaguarda.
        /// </summary>
        /// <returns></returns>
        internal static int ObterQtdLinhasTabelaCaixa()
        {
            // Counts every Caixa row, with no filter, as a single integer.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>();
            criteria.SetProjection(Projections.Count("Id"));

            return criteria.UniqueResult<int>();
        }

        #endregion

        #region RecuperarMovimentosCaixaTelaUltimosLancamentos

        /// <summary>
        /// Recupera os Movimentos do Caixa exibidos na consulta que é feita na tela inicial comando (xxxx).
        /// </summary>
        /// <param name="caixa">Entidade Caixa dos movimentos que serão recuperados.</param>
        /// <returns>Lista de movimentos do caixa que seram exibidos na grid</returns>
        internal static List<MovimentoCaixa> RecuperarMovimentosCaixaTelaUltimosLancamentos(Data.Caixa caixa)
        {
            // The register id is formatted directly into the SQL. Left joins keep movements that
            // have no modality, employee, account or subtype row. The code below reads columns by
            // position 0 to 20, so the order of this select list must not change.
            string query = string.Format(@"
                select
                mov.movimento_caixa_id,
                mov.tipo_movimento_caixa,
                mov.dat_hora_cpu,
                mov.num_coo,
                mov.valor,
                mov.modalidade_caixa_id,
                tmc.tipo_modalidade_caixa_id,
                tmc.descricao as descrTMC,
                mov.funcionario_id,
                pes.nome,
                mov.observacao,
                san.tipo_retirada_id,
                tr.descricao as descrTR,
                mov.conta_corrente_id,
                cc.descricao as descrCC,
                des.despesa_nivel3_id,
                dn3.descricao as descrDN3,
                rec.tipo_receita_id,
                trec.descricao as descrTREC,
                pes.codigo,
                mov.ecf_id
                from
                movimento_caixa mov
                left join conta_corrente cc on mov.conta_corrente_id = cc.conta_corrente_id
                left join modalidade_caixa modC on mov.modalidade_caixa_id = modC.modalidade_caixa_id
                left join tipo_modalidade_caixa tmc on modC.tipo_modalidade_caixa_id = tmc.tipo_modalidade_caixa_id
                left join pessoa pes on mov.funcionario_id = pes.pessoa_id
                left join sangria san on mov.movimento_caixa_id = san.movimento_caixa_id
                left join tipo_retirada tr on san.tipo_retirada_id = tr.tipo_retirada_id
                left join despesa des on mov.movimento_caixa_id = des.movimento_caixa_id
                left join despesa_nivel3 dn3 on des.despesa_nivel3_id = dn3.despesa_nivel3_id
                left join receita rec on mov.movimento_caixa_id = rec.movimento_caixa_id
                left join tipo_receita trec on rec.tipo_receita_id = trec.tipo_receita_id
                where mov.caixa_id = {0}", caixa.Id);

            ISQLQuery sqlQuery = Sistema.Sessao.CreateSQLQuery(query);
            // Each row comes back as an object array in select-list order.
            IList rows = sqlQuery.List();

            List<MovimentoCaixa> lista = new List<MovimentoCaixa>();
            foreach (object[] row in rows)
            {
                // The concrete subclass is chosen from tipo_movimento_caixa in column 1, with null
                // read as 0. Any type other than the four listed is skipped and never appears in
                // the result. Throughout the loop, each "as T? ?? default" turns a database null,
                // or a value of another runtime type, into the default.
                MovimentoCaixa movimento;

                //Se for um tipoMovimento = TiposMovimentoCaixa.Sangria, criar uma entidade sangria, se for TiposMovimentoCaixa.Suprimento, criar uma entidade suprimento e assim por diante.
                switch ((TiposMovimentoCaixa)((row[1] as int?) ?? 0))
                {
                    case TiposMovimentoCaixa.Sangria:
                        movimento = new Sangria();
                        break;
                    case TiposMovimentoCaixa.Suprimento:
                        movimento = new Suprimento();
                        break;
                    case TiposMovimentoCaixa.Despesa:
                        movimento = new Despesa();
                        break;
                    case TiposMovimentoCaixa.Receita:
                        movimento = new Receita();
                        break;
                    default:
                        continue;
                }

                //Id do movimento.
                movimento.Id = (int)((row[0] as int?) ?? 0);

                //DataHoraCPU do movimento.
                movimento.DataHoraCPU = (DateTime)((row[2] as DateTime?) ?? DateTime.MinValue);

                //Número do COO do movimento.
                movimento.NumeroCOO = (int)((row[3] as int?) ?? 0);

                //Valor do movimento.
                movimento.Valor = (double)((row[4] as double?) ?? 0);

                //Como um movimento pode não ter uma despesa, receita, etc... Não criar uma entidade ModalidadeCaixa, caso o valor do campo modalidade_caixa_id seja null ou 0.
                int modalidadeId = (int)((row[5] as int?) ?? 0);
                // A modality is created only for an id above zero. It carries just the id, plus
                // its type and description (columns 6 and 7) when a type id is present.
                if (modalidadeId > 0)
                {

                    movimento.ModalidadeCaixa = new ModalidadeCaixa() { Id = modalidadeId };

                    //TipoModalidadeCaixa
                    int tipoModalidadeCaixaId = (int)((row[6] as int?) ?? 0);
                    if (tipoModalidadeCaixaId > 0)
                        movimento.ModalidadeCaixa.TipoModalidadeCaixa = new TipoModalidadeCaixa()
                        {
                            Id = tipoModalidadeCaixaId,
                            Descricao = row[7] as string
                        };
                }

                //Funcionário do movimento.
                int funcionarioId = (int)((row[8] as int?) ?? 0);
                // The employee uses columns 8 and 9, and column 19 for the code, which sits near
                // the end of the select list.
                if (funcionarioId > 0)
                {
                    movimento.Funcionario = new Funcionario();
                    movimento.Funcionario.Id = funcionarioId;
                    movimento.Funcionario.Nome = row[9] as string;
                    movimento.Funcionario.Codigo = (int)((row[19] as int?) ?? 0);
                }

                //Observação
                movimento.Observacao = row[10] as string;

                //Tipo de Retirada
                if (movimento is Sangria)
                {
                    // Subtype columns are read only for the matching subclass. For other movement
                    // types, the joined values in columns 11, 12 and 15 to 18 are ignored.
                    int tipoRetiradaId = (int)((row[11] as int?) ?? 0);
                    if (tipoRetiradaId > 0)
                        (movimento as Sangria).TipoRetirada = new TipoRetirada() { Id = tipoRetiradaId, Descricao = row[12] as string };
                }

                //Conta Corrente
                int contaCorrenteId = (int)((row[13] as int?) ?? 0);
                // The checking account applies to every movement type whenever its id is above
                // zero.
                if (contaCorrenteId > 0)
                    movimento.ContaCorrente = new ContaCorrente() { Id = contaCorrenteId, Descricao = row[14] as string };

                //Despesa Nivel3
                if (movimento is Despesa)
                {
                    int despesaNivel3Id = (int)((row[15] as int?) ?? 0);
                    if (despesaNivel3Id > 0)
                        (movimento as Despesa).DespesaNivel3 = new DespesaNivel3() { Id = despesaNivel3Id, Descricao = row[16] as string };
                }

                //Tipo Receita
                if (movimento is Receita)
                {
                    int tipoReceitaId = (int)((row[17] as int?) ?? 0);
                    if (tipoReceitaId > 0)
                        (movimento as Receita).TipoReceita = new TipoReceita() { Id = tipoReceitaId, Descricao = row[18] as string };
                }

                // Column 20 gives only an ECF stub holding the id.
                int idECF = (int)((row[20] as int?) ?? 0);
                if (idECF > 0)
                    movimento.ECF = new Data.ECF() { Id = idECF };

                lista.Add(movimento);
            }

            return lista;
        }

        #endregion

        #region RecuperarReceitasPorPeriodoECF

        /// <summary>
        /// Recupera uma lista de receitas lançadas em um período e um ECF específicos.
        /// </summary>
        /// <param name="dataInicial">Data inicial, sem hora</param>
        /// <param name="dataFinal">Data final, sem hora</param>
        /// <param name="idECF">ID do ECF</param>
        /// <returns>Lista de Receitas</returns>
        public static List<Receita> RecuperarReceitasPorPeriodoECF(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            // Pushes dataFinal to 23:59:59 so the whole last day is included. This expects a date
            // with no time part: a dataFinal of 10:00 would become 09:59:59 on the next day.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            // Filters by ECF id and by the movement date range, ordered by the ECF's user number.
            // ToList runs the query at once.
            var retorno = (from receita in DAO.Query<Receita>(Sistema.Sessao)
                           where (receita.ECF.Id == idECF && receita.DataMovimentoECF >= dataInicial && receita.DataMovimentoECF <= dataFinal)
                           orderby receita.ECF.NumeroUsuario
                           select receita).ToList();

            return retorno;
        }

        /// <summary>
        /// Recupera uma lista de receitas lançadas em um período específico, independente do ECF.
        /// </summary>
        /// <param name="dataInicial">Data inicial, sem hora</param>
        /// <param name="dataFinal">Data final, sem hora</param>
        /// <returns>Lista de Receitas</returns>
        public static List<Receita> RecuperarReceitasPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            // Same end-of-day extension as the overload above.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            // Has no ECF filter, but results are still ordered by ECF user number, so revenues
            // from different ECFs come grouped.
            var retorno = (from receita in DAO.Query<Receita>(Sistema.Sessao)
                           where (receita.DataMovimentoECF >= dataInicial && receita.DataMovimentoECF <= dataFinal)
                           orderby receita.ECF.NumeroUsuario
                           select receita).ToList();

            return retorno;
        }

        #endregion

        #region RecuperarTipoReceitaCorrespondente

        /// <summary>
        /// Recupera o tipo de receita correspondente ao subtipo informado.
        /// </summary>
        /// <param name="subTipoReceita">Subtipo que será recuperado o Tipo de Receita.</param>
        /// <returns>Tipo de receita correspondente ao tipo passado.</returns>
        public static TipoReceita RecuperarTipoReceitaCorrespondente(SubtipoReceita subTipoReceita)
        {
            // Among the revenue types with the given subtype, returns the one with the lowest Id.
            // SetMaxResults(1) keeps UniqueResult from failing when several match, and the result
            // is null when none match.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoReceita>();
            criteria.Add(Restrictions.Eq("SubtipoNumerico", (short)subTipoReceita));
            criteria.AddOrder(new Order("Id", true));
            criteria.SetMaxResults(1);
            return criteria.UniqueResult<TipoReceita>();
        }

        #endregion

        #region TratarImpressaoComprovantesHaver

        /// <summary>
        /// Trata impressões dos comprovantes do Haver (Adiantamento), incluindo imprime e salvar.
        /// </summary>
        /// <param name="haver">Haver que terá os comprovantes tratados.</param>
        public static void TratarImpressaoComprovantesHaver(HaverAdiantamento haver)
        {
            bool gavetaAberta;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante do Haver");

            // The whole amount is recorded as a single payment in the default cash form. It is
            // printed as a non-fiscal receipt under IndiceTotalizadorNaoFiscalHaverCliente, whose
            // value is whatever was assigned earlier, or 0 if it was never set.
            Data.Pagamento pagamento = new Data.Pagamento() { Valor = haver.Valor, FormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro) };
            RetornoECF retI = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(haver.Valor, new List<Data.Pagamento>() { pagamento }, IndiceTotalizadorNaoFiscalHaverCliente, "HAVER DE CLIENTE", out gavetaAberta);
            // The haver is saved and its reports printed only when the printer reports success. If
            // it does not, the method just hides the status without saving.
            if (retI.SucessoComando)
            {
                // A missing document number is taken from the printer's operation order counter.
                if (Util.IsNullOrTrimEmpty(haver.NumeroDocumento))
                {
                    Int32 numeroOperacao = 0;
                    ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroOperacao);
                    haver.NumeroDocumento = numeroOperacao.ToString();
                }

                SalvarHaverAdiantamento(haver);
                // The number of copies comes from a profile setting. A value of zero or less
                // prints nothing, but the haver has already been saved.
                int qtdComprovante = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeImpressoesComprovantes));
                for (int i = 0; i < qtdComprovante; i++)
                    ImprimirRelatorioGerencialHaverAdiantamento(haver);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        #endregion

        #endregion Public Methods
    }
}
