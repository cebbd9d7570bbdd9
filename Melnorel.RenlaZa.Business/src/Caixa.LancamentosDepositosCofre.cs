/*
 * Serves cash-register work on the NHibernate session in Sistema.Sessao and on the register cached
 * in Sistema.UltimoCaixa. It rebuilds a register's movements from a raw SQL join into typed
 * Sangria, Suprimento, Despesa and Receita objects, and lists receipts for a date range. It prints
 * the client credit (haver) receipt on the fiscal printer, saves it and prints its copies. It
 * deletes safe deposits after collecting a reason and a confirmation, then persists and prints the
 * result in that order. It also adjusts a register's accounting cash, and runs a one-time fix of
 * two back-office tables, guarded by a stored flag. Long steps show a status message through
 * CacheDados.ComunicacaoUsuario and hide it when they end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>Classe com regras de negócio de Caixa.</summary>
    public partial class Caixa
    {
        #region PUBLIC
        #region ENUMS
        /// <summary>Tipos de atualizacao do dinheiro contabil do caixa na AtualizarDinheiroContabilCaixa</summary>
        public enum TiposAtualizacaoDinheiroContabilCaixa
        {
            /// <summary>Somar</summary>
            Somar,

            /// <summary>Subtrair</summary>
            Subtrair
        }
        #endregion

        /// <summary>Recupera os movimentos de caixa feitos em um determinado caixa.</summary>
        /// <param name="caixa">Caixa.</param>
        /// <returns>Lista contendo os movimentos de caixa feitos no caixa.</returns>
        internal static List<MovimentoCaixa> RecuperarMovimentosCaixaTelaUltimosLancamentos(Melnorel.RenlaZa.Data.Caixa caixa)
        {
            #region Consulta SQL
            /*montagem da consulta*/
            string sqlQuery = @"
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
                where mov.caixa_id = :caixaId";

            /*busca todos os movimentos do caixa*/
            IList list = Sistema.Sessao.CreateSQLQuery(sqlQuery).SetParameter("caixaId", caixa.Id).List();

            // Each row is an object array whose positions follow the SELECT column order exactly:
            // index 0 is movimento_caixa_id and index 20 is ecf_id. Reordering or inserting a
            // column in the query means shifting every index read below.
            List<MovimentoCaixa> movimentosCaixa = new List<MovimentoCaixa>();
            foreach (object[] objectArray in list)
            {
                MovimentoCaixa movimentoInterno;
                // The type column becomes 0 when it is null. Any value other than the four handled
                // cases reaches the default branch, and the row is skipped without being added.
                switch ((TiposMovimentoCaixa)((objectArray[1] as int?) ?? 0))
                {
                    case TiposMovimentoCaixa.Sangria:
                        movimentoInterno = new Sangria();
                        break;
                    case TiposMovimentoCaixa.Suprimento:
                        movimentoInterno = new Suprimento();
                        break;
                    case TiposMovimentoCaixa.Despesa:
                        movimentoInterno = new Despesa();
                        break;
                    case TiposMovimentoCaixa.Receita:
                        movimentoInterno = new Receita();
                        break;
                    default:
                        continue;
                }

                // The "as int?" and "as double?" casts give null, and so 0, whenever the provider
                // returns the value boxed as another numeric type, such as long or decimal. This
                // happens silently, so a change in column types shows up as zeros and not as an
                // error.
                movimentoInterno.Id = (objectArray[0] as int?) ?? 0;
                movimentoInterno.DataHoraCPU = (objectArray[2] as DateTime?) ?? default(DateTime);
                movimentoInterno.NumeroCOO = (objectArray[3] as int?) ?? 0;
                movimentoInterno.Valor = (objectArray[4] as double?) ?? 0;

                // The coalesce means this value is never null. The modality object is created only
                // for ids above 0 and carries just its Id. The nested type with its description is
                // attached only when the modality itself exists.
                int? modalidadeCaixaID = (objectArray[5] as int?) ?? 0;
                if (modalidadeCaixaID > 0)
                {
                    movimentoInterno.ModalidadeCaixa = new ModalidadeCaixa { Id = modalidadeCaixaID.Value };
                    int? tipoModalidadeCaixaID = (objectArray[6] as int?) ?? 0;
                    if (tipoModalidadeCaixaID > 0)
                    {
                        movimentoInterno.ModalidadeCaixa.TipoModalidadeCaixa = new TipoModalidadeCaixa
                        {
                            Id = tipoModalidadeCaixaID.Value,
                            Descricao = objectArray[7] as string,
                        };

                    }
                }

                // Columns 8, 9 and 19 belong to the same person join. The code (pes.codigo) is
                // read from the end of the SELECT, not next to the name.
                int funcionarioID = (objectArray[8] as int?) ?? 0;
                if (funcionarioID > 0)
                {
                    movimentoInterno.Funcionario = new Data.Funcionario()
                    {
                        Id = funcionarioID,
                        Nome = objectArray[9] as string,
                        Codigo = (objectArray[19] as int?) ?? 0
                    };

                }
                movimentoInterno.Observacao = objectArray[10] as string;

                // Columns 11 and 12 come from the left join on sangria, so they are null for other
                // movement types. They are read only when the row became a Sangria.
                if (movimentoInterno is Sangria)
                {
                    int tipoRetiradaID = (objectArray[11] as int?) ?? 0;
                    if (tipoRetiradaID > 0)
                    {
                        (movimentoInterno as Sangria).TipoRetirada = new TipoRetirada()
                        {
                            Id = tipoRetiradaID,
                            Descricao = objectArray[12] as string
                        };
                    }
                }

                // A current account can appear on any movement type, so it is read without a type
                // check.
                int contaCorrenteID = (objectArray[13] as int?) ?? 0;
                if (contaCorrenteID > 0)
                {
                    movimentoInterno.ContaCorrente = new Data.ContaCorrente()
                    {
                        Id = contaCorrenteID,
                        Descricao = objectArray[14] as string
                    };
                }

                // Columns 15 and 16 come from the despesa join. They are used only when the object
                // is a Despesa.
                if (movimentoInterno is Despesa)
                {
                    int despesaNivel3ID = (objectArray[15] as int?) ?? 0;
                    if (despesaNivel3ID > 0)
                    {
                        (movimentoInterno as Despesa).DespesaNivel3 = new DespesaNivel3()
                        {
                            Id = despesaNivel3ID,
                            Descricao = objectArray[16] as string
                        };
                    }
                }

                // Columns 17 and 18 come from the receita join. They are used only when the object
                // is a Receita.
                if (movimentoInterno is Receita)
                {
                    int tipoReceitaID = (objectArray[17] as int?) ?? 0;
                    if (tipoReceitaID > 0)
                    {
                        (movimentoInterno as Receita).TipoReceita = new TipoReceita()
                        {
                            Id = tipoReceitaID,
                            Descricao = objectArray[18] as string
                        };
                    }
                }

                // Only the ECF id is available from the query, so the ECF object holds nothing
                // else.
                int eCFID = (objectArray[20] as int?) ?? 0;
                if (eCFID > 0)
                {
                    movimentoInterno.ECF = new Data.ECF() { Id = eCFID };
                }

                movimentosCaixa.Add(movimentoInterno);
            }
            // The query has no ORDER BY, so the list keeps whatever order the database returns. It
            // is empty when the register has no movements of the four handled types.
            return movimentosCaixa;
            #endregion
        }

        /// <summary>Método que retorna a descrição do turno.</summary>
        /// <param name="numeroTurno">Número do turno.</param>
        /// <returns>Descrição do turno.</returns>
        public static string ObterDescricaoTurno(int numeroTurno)
        {
            // Turn numbers outside 1 to 10 match no case and return this empty string.
            string descricaoTurno = string.Empty;

            switch (numeroTurno)
            {
                case 1:
                    descricaoTurno = "PRIMEIRO";
                    break;
                case 2:
                    descricaoTurno = "SEGUNDO";
                    break;
                case 3:
                    descricaoTurno = "TERCEIRO";
                    break;
                case 4:
                    descricaoTurno = "QUARTO";
                    break;
                case 5:
                    descricaoTurno = "QUINTO";
                    break;
                case 6:
                    descricaoTurno = "SEXTO";
                    break;
                case 7:
                    descricaoTurno = "SÉTIMO";
                    break;
                case 8:
                    descricaoTurno = "OITAVO";
                    break;
                case 9:
                    descricaoTurno = "NONO";
                    break;
                case 10:
                    descricaoTurno = "DÉCIMO";
                    break;
            }

            return descricaoTurno;
        }

        /// <summary>Trata a impressão dos comprovantes do haver</summary>
        /// <param name="haver">HaverAdiantamento</param>
        public static void TratarImpressaoComprovantesHaver(HaverAdiantamento haver)
        {
            // The status message stays visible while printing. It is hidden at the end whether or
            // not the printer command succeeded.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante do Haver");

            //variavel para guardar se o cupom foi aberto no ecf
            bool cupomAberto;

            //instancia pagamento
            Data.Pagamento pagamento = new Data.Pagamento()
            {
                Valor = haver.Valor,
                FormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro),
            };

            //imprime comprovante não-fiscal
            if (ComunicacaoECF.ImprimirRecebimentoNaoFiscal(
                                    haver.Valor,
                                    new List<Data.Pagamento>()
                                    {
                                        pagamento
                                    },
                                    Caixa.IndiceTotalizadorNaoFiscalHaverCliente,
                                    "HAVER DE CLIENTE",
                                    out cupomAberto).SucessoComando)
            {
                //gera numero do comprovante se for nulo
                if (Util.IsNullOrTrimEmpty(haver.NumeroDocumento))
                {
                    // A document number is fetched from the printer's operation counter only when
                    // none is set. If the call leaves the value unchanged, the number becomes "0".
                    int coo = 0;
                    ComunicacaoECF.ObterContadorOrdemOperacao(ref coo);
                    haver.NumeroDocumento = coo.ToString();
                }

                //registra o haver
                Caixa.SalvarHaverAdiantamento(haver);

                //le a quantidade de vias do perfil
                int qtdeVias = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Haver_QtdeViasHaverAdiantamento));

                // The haver is saved before the copies are printed, so a copy count of 0 from the
                // profile still records it and only skips the reports.
                for (int i = 0; i < qtdeVias; i++)
                {
                    Caixa.ImprimirRelatorioGerencialHaverAdiantamento(haver);
                }
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>Método que recupera as receitas de um determinado período por ECF.</summary>
        /// <param name="dataInicial">Data inicial do período selecionado pelo usuário.</param>
        /// <param name="dataFinal">Data final do período selecionado pelo usuário.</param>
        /// <param name="idECF">ID da ECF.</param>
        /// <returns>Receitas.</returns>
        public static List<Receita> RecuperarReceitasPorPeriodoECF(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            // These additions move the end date to 23:59:59 of the same day, so the whole last day
            // is included. For example, 10/05 00:00:00 becomes 10/05 23:59:59. A date that already
            // carries a time is pushed further by the same amount. Instants after 23:59:59, within
            // its last second, fall outside the range.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            // Keeps only receipts from the given ECF whose movement date lies in the widened
            // range. The result is ordered by the ECF's user number.
            return DAO.Query<Receita>(Sistema.Sessao).Where(receita => receita.ECF.Id == idECF && receita.DataMovimentoECF >= dataInicial && receita.DataMovimentoECF <= dataFinal).OrderBy(receita => receita.ECF.NumeroUsuario).ToList();
        }

        /// <summary>Método que recupera as receitas de um determinado período por ECF.</summary>
        /// <param name="dataInicial">Data inicial do período selecionado pelo usuário.</param>
        /// <param name="dataFinal">Data final do período selecionado pelo usuário.</param>
        /// <returns>Receitas.</returns>
        public static List<Receita> RecuperarReceitasPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            // Same end-of-day widening as the ECF-filtered overload.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            // Same range filter as the other overload but without the ECF restriction. The
            // ordering by ECF user number groups the receipts by printer.
            return DAO.Query<Receita>(Sistema.Sessao).Where(receita => receita.DataMovimentoECF >= dataInicial && receita.DataMovimentoECF <= dataFinal).OrderBy(receita => receita.ECF.NumeroUsuario).ToList();
        }

        ///<summary>Guarda o totalizador não-fiscal do comprovante haver cliente</summary>
        public static int IndiceTotalizadorNaoFiscalHaverCliente { get; set; }

        ///<summary>Guarda o totalizador não-fiscal do RPS (Recibo de Pagamento a Salário)</summary>
        public static int IndiceTotalizadorNaoFiscalRPS { get; set; }
        #endregion

        #region INTERNAL
        /// <summary>Método que acerta o campo EXCLUSAO_HABILITADA na tabela de Tipos de Receitas e de Despesas do PFWIN.</summary>
        internal static void AcertarCampoTiposDespesaReceitaPFWin()
        {
            // Acts as a run-once guard. The flag "s" is written only after the updates succeed, so
            // a failed or skipped run is attempted again on the next call.
            if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.AcertadoCampoExlusaoHabilitadaTipoDespesaeReceitaPFWin) == "s") return;

            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando parâmetro de tipos de despesas e receitas");

                /*monta comando de verificacao*/
                string verifica = @"SELECT RDB$RELATION_FIELDS.RDB$FIELD_NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_FIELDS.RDB$RELATION_NAME = 'DESPESA_NIVEL3' AND RDB$RELATION_FIELDS.RDB$FIELD_NAME = 'PERMITIR_LANCAMENTO_CAIXA'";
                // The two SELECTs query the Firebird system table RDB$RELATION_FIELDS for a column
                // on each table. They are joined by the separator so that ObterDados returns one
                // table per query, in this order: DESPESA_NIVEL3 first, then RECEITA.
                verifica += PDV.ComunicacaoRetaguarda.SeparadorComandos;
                verifica += "SELECT RDB$RELATION_FIELDS.RDB$FIELD_NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_FIELDS.RDB$RELATION_NAME = 'RECEITA' AND RDB$RELATION_FIELDS.RDB$FIELD_NAME = 'PERMITIR_LANCAMENTO_CAIXA'";

                /*executa*/
                DataSet dsDados = PDV.ComunicacaoRetaguarda.ObterDados(verifica);
                // Both flags stay false when the dataset is empty or has fewer than two tables.
                // That case leads to the early return below.
                bool existeCampoDespesa = false;
                bool existeCampoReceita = false;

                /*verifica se a tabela possui o campos novo*/
                if (!Util.IsEmpty(dsDados) && !Util.IsNullOrEmpty(dsDados.Tables) && dsDados.Tables.Count >= 2)
                {
                    // A non-blank field name in the first row means the column exists. No rows
                    // leaves the flag false.
                    if (!Util.IsEmpty(dsDados.Tables[0]) && !Util.IsNullOrEmpty(dsDados.Tables[0].Rows))
                        existeCampoDespesa = !Util.IsNullOrTrimEmpty(dsDados.Tables[0].Rows[0].ItemArray[0].ToString());

                    if (!Util.IsEmpty(dsDados.Tables[1]) && !Util.IsNullOrEmpty(dsDados.Tables[1].Rows))
                        existeCampoReceita = !Util.IsNullOrTrimEmpty(dsDados.Tables[1].Rows[0].ItemArray[0].ToString());
                }

                //se nao existir algum campo nas tabelas do PFWIN, assume que o programa esta
                //sendo migrado no mesmo ponto pdv, então nao existem itens nessas tabelas
                //para acertar
                if (!existeCampoDespesa || !existeCampoReceita)
                {
                    // Returns without recording the flag, so the column check runs again on later
                    // calls.
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return;
                }

                /*monta comandos de alteracao*/
                List<string> comandos = new List<string>();
                // Only rows whose value is still NULL are set to 1, so values already chosen are
                // kept. Both updates are sent in one transactional call.
                comandos.Add("UPDATE DESPESA_NIVEL3 SET PERMITIR_LANCAMENTO_CAIXA = 1 WHERE PERMITIR_LANCAMENTO_CAIXA IS NULL");
                comandos.Add("UPDATE RECEITA SET PERMITIR_LANCAMENTO_CAIXA = 1 WHERE PERMITIR_LANCAMENTO_CAIXA IS NULL");

                /*executa*/
                PDV.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);

                /*registra que o acerto foi feito*/
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.AcertadoCampoExlusaoHabilitadaTipoDespesaeReceitaPFWin, "s");

                // The status message is hidden here and in the catch, so both exits clear it.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            catch (Exception ex)
            {
                // Errors are only logged and the flag is not recorded, so the method never throws
                // to its caller and retries next time.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                Util.GerarLog(TiposLog.Erro, "ERRO ao tentar atualizar os campos das tabelas de tipo de despesa e tipo de receita do PFWin: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>Método para exclusão de sangrias e depósitos em cofres</summary>
        ///<param name="tipoPermissaoExclusao">Tipo de permissão de exclusão</param>
        public static void ExcluirSangriasDepositosCofres(TiposPermissaoExclusaoDepositosCofre tipoPermissaoExclusao)
        {
            // The outer loop restarts deposit selection when the user aborts the reason prompt but
            // declines to cancel. The inner loop repeats the prompt while the reason is blank.
            Data.Funcionario funcionario;
            Data.Usuario usuarioAutorizador = null;
            List<Data.DepositoCofre> depositosSelecionados = null;
            RetornoComunicacaoUsuario retornoMotivo = null;

            //guarda o estado atual da operação
            bool emOperacao = true;

            //guarda se o motivo deve ser solicitado novamente
            bool solicitarMotivo = true;

            //tenta solicitar o motivo
            while (emOperacao)
            {
                //reseta variavel
                solicitarMotivo = true;

                //verifica se foi possivel recuperar depositos
                depositosSelecionados = obterDepositosSelecionadosBrinks(out funcionario, out usuarioAutorizador, tipoPermissaoExclusao, true);
                // With no deposits selected there is nothing to delete, and the method exits
                // before asking for a reason or changing data.
                if (Util.IsNullOrEmpty(depositosSelecionados))
                    return;

                //solicita o motivo até que seja informado ou a operação seja reiniciada
                while (solicitarMotivo)
                {
                    //solicita o motivo do cancelamento
                    retornoMotivo = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.ApplicationName, "Motivo da exclusão", null, 100, true, false, "");
                    // A non-OK result offers cancellation. Answering yes leaves the method.
                    // Answering no ends the inner loop while the outer loop is still true, so the
                    // user selects deposits again.
                    if (retornoMotivo.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a operação?", TiposMensagem.Question))
                            return;

                        solicitarMotivo = false;
                        emOperacao = true;
                    }
                    //se o texto do tratamento do motivo resultar em vazio, solicita novamente
                    else if (Util.IsNullOrEmpty(Util.SubstringEx(retornoMotivo.Conteudo.ToString(), 100)))
                    {
                        // The reason is checked after truncation to 100 characters, the same form
                        // that is stored. An empty result keeps the inner loop asking.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É obrigatório informar o motivo da exclusão");
                        solicitarMotivo = true;
                    }
                    else //os dados foram informados como a aplicação desejava
                    {
                        // Both flags are cleared only here, the single path that leaves the loops
                        // with a valid reason and selection.
                        solicitarMotivo = false;
                        emOperacao = false;
                    }
                }
            }

            //concatena dados para a confirmação da exclusão
            StringBuilder mensagemConfirmacaoExclusao = new StringBuilder();
            // The header shown to the user warns that the deletion cannot be undone. The deposit
            // lines go into a separate builder so they can be reused in the printed report.
            mensagemConfirmacaoExclusao.AppendLine("Confirma a exclusão do(s) depósito(s) abaixo?");
            mensagemConfirmacaoExclusao.AppendLine();
            mensagemConfirmacaoExclusao.AppendLine("ATENÇÃO: Após confirmada, essa operação não poderá ser desfeita.");

            //concatena dados para apresentar depositos em tela
            StringBuilder detalhesConfirmacaoExclusao = new StringBuilder();

            //inicia lista de comandos sql
            List<ComandoBD> comandosSql = new List<ComandoBD>();

            //inicia exclusao do deposito
            ExclusaoDepositoCofre exclusaoDepositoCofre = new ExclusaoDepositoCofre();
            // One exclusion record groups every selected deposit. It is stamped with the current
            // register's movement date and turn, so Sistema.UltimoCaixa must be set at this point.
            exclusaoDepositoCofre.Depositos.AddAll(depositosSelecionados);
            exclusaoDepositoCofre.DataHoraExclusaoCPU = DateTime.Now;
            exclusaoDepositoCofre.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
            exclusaoDepositoCofre.Turno = Sistema.UltimoCaixa.Turno;
            // Stores the same 100-character truncation that was validated in the prompt loop.
            exclusaoDepositoCofre.MotivoExclusao = Util.SubstringEx(retornoMotivo.Conteudo.ToString(), 100);
            exclusaoDepositoCofre.UsuarioAutorizador = usuarioAutorizador;

            //adiciona insert
            comandosSql.Add(new ComandoBD { Objeto = exclusaoDepositoCofre, TipoComando = TipoComandoBD.InserirOuAtualizar });

            // The printer's column count drives every width below, so the screen table and the
            // printed report match the paper.
            int totalColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            //atualiza as informações dos depositos
            int tamanhoCampoFuncionario = totalColunas - 35;
            // The 35 is the width of the fixed columns: date and time 14, turn 2, receipt 6, value
            // 9, and four separating spaces. The header adds up the same way (25 characters before
            // the name and 10 after). For example, a 48-column printer leaves 13 characters for
            // the employee name.
            detalhesConfirmacaoExclusao.AppendLine("Data     Hora  Tn Recibo " + "Funcionario".PadRight(tamanhoCampoFuncionario) + " Valor(R$)");
            foreach (Data.DepositoCofre depositoCofre in depositosSelecionados)
            {
                // Each row follows the header widths. The receipt number is cut to 6 characters
                // and right-aligned, the name is cut or padded to the computed width, and the
                // value uses two decimals padded to 9 characters.
                detalhesConfirmacaoExclusao.AppendLine($"{depositoCofre.DataHoraDeposito.ToString("dd/MM/yy HH:mm")} {depositoCofre.Turno.ToString().PadLeft(2, ' ')} {Util.SubstringEx(depositoCofre.NumeroRecibo.ToString(), 6).PadLeft(6)} {Util.SubstringEx(depositoCofre.NomeFuncionario, tamanhoCampoFuncionario).PadRight(tamanhoCampoFuncionario)} {depositoCofre.Valor.ToString("0.00").PadLeft(9, ' ')}");
                // Each deposit is linked to the exclusion in memory and queued for update after
                // the exclusion's insert. Only the insert and the updates together, in one
                // transaction, make the link persistent.
                depositoCofre.ExclusaoDeposito = exclusaoDepositoCofre;
                comandosSql.Add(new ComandoBD { Objeto = depositoCofre, TipoComando = TipoComandoBD.Atualizar });
            }

            // Nothing is saved or printed unless the user confirms. When the user declines, the
            // deposits stay linked to the unsaved exclusion object in memory only.
            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Exclusão de Depósitos", mensagemConfirmacaoExclusao.ToString(), TiposMensagem.ExclamationQuestion, false, detalhesConfirmacaoExclusao.ToString()))
            {
                //executa comando
                DAO.ExecutarComandosTransacionados(comandosSql);

                // The report is built and printed only after the transactional commit call. It
                // reuses the same detail lines that were shown for confirmation.
                StringBuilder impressao = new StringBuilder();
                impressao.AppendLine(Util.CentralizarTexto("=========================================", totalColunas));
                impressao.AppendLine(Util.CentralizarTexto(" EXCLUSAO DE DEPOSITOS EM COFRES BRINKS  ", totalColunas));
                impressao.AppendLine(Util.CentralizarTexto("=========================================", totalColunas));
                impressao.AppendLine();
                // The header line is truncated to the paper width and padded to fill it.
                impressao.AppendLine(Util.SubstringEx(string.Format("DATA MOV: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, Sistema.UltimoCaixa.NumeroPDV), totalColunas).PadRight(totalColunas));
                // Reads the authoriser's login, so the selection step must have produced a
                // non-null authorising user.
                impressao.AppendLine(string.Format("AUTORIZ.: {0}", exclusaoDepositoCofre.UsuarioAutorizador.Login));
                impressao.AppendLine(string.Format("MOTIVO..: {0}", exclusaoDepositoCofre.MotivoExclusao));
                impressao.AppendLine();
                impressao.AppendLine("Deposito(s) excluido(s):");
                impressao.AppendLine();
                impressao.Append(detalhesConfirmacaoExclusao);
                impressao.AppendLine();

                //imprime o relatório gerencial correspondente a exclusão
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da exclusão");
                // The status message wraps only the printing of the management report.
                ComunicacaoECF.ImprimirRelatorioGerencial(impressao.ToString());
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>Atualiza o campo Dinheiro contabil de um determinado caixa.</summary>
        /// <param name="caixa">Caixa.</param>
        /// <param name="valor">Valor a ser acrescentado ou diminuído do dinheiro contabil (correspondente a sangria ou suprimento).</param>
        /// <param name="tipoAtualizacao">Enum que representa o tipo da atualização que será feita (se será somado ou subtraído o valor). Será somado se for informado o valor "Somar".</param>
        public static Melnorel.RenlaZa.Data.Caixa AtualizarDinheiroContabilCaixa(Melnorel.RenlaZa.Data.Caixa caixa, double valor, TiposAtualizacaoDinheiroContabilCaixa tipoAtualizacao)
        {
            // Any value other than Somar subtracts. The result is rounded to two decimals to
            // absorb floating-point drift; for example, 100.10 + 0.20 gives 100.30000000000001,
            // which is stored as 100.3.
            if (tipoAtualizacao == TiposAtualizacaoDinheiroContabilCaixa.Somar)
                caixa.DinheiroContabil = System.Math.Round(caixa.DinheiroContabil + valor, 2);
            else
                caixa.DinheiroContabil = System.Math.Round(caixa.DinheiroContabil - valor, 2);

            // When the caller passes a different instance of the cached register, that cached copy
            // is updated too, so both hold the same amount. Nothing is persisted here; saving is
            // left to the caller.
            if (Sistema.UltimoCaixa != null && caixa.Id == Sistema.UltimoCaixa.Id)
                Sistema.UltimoCaixa.DinheiroContabil = caixa.DinheiroContabil;

            // Returns the same instance it received, now changed.
            return caixa;
        }

        /// <summary>Método que recupera o Tipo de Receita correspondente ao subtipo recebido por parâmetro.</summary>
        /// <param name="subTipoReceita">Enum contendo os valores referentes ao subtipo de receita.</param>
        /// <returns>Retorna o Tipo de Receita correspondente ao subtipo informado.</returns>
        public static TipoReceita RecuperarTipoReceitaCorrespondente(SubtipoReceita subTipoReceita)
        {
            // When several receipt types share a subtype, the one with the lowest Id wins. When
            // none matches, UniqueResult yields null.
            return Sistema.Sessao.CreateCriteria<TipoReceita>().
                    Add(Restrictions.Eq("SubtipoNumerico", (short)subTipoReceita)).
                    AddOrder(new Order("Id", true)).
                    SetMaxResults(1).UniqueResult<TipoReceita>();
        }

        /// <summary>Recupera a quantidade de linhas da tabela Caixa.</summary>
        /// <returns>Quantidade de linhas da tabela Caixa.</returns>
        internal static int ObterQtdLinhasTabelaCaixa()
        {
            // Counts the register rows through a Count projection on Id and returns the total
            // directly as an int.
            return Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Caixa>().SetProjection(Projections.Count("Id")).UniqueResult<int>();
        }

        /// <summary>Recupera todos os Caixas abertos.</summary>
        /// <returns>Lista de caixas</returns>
        public static List<Melnorel.RenlaZa.Data.Caixa> RecuperarCaixasAbertos()
        {
            #region Hibernate
            // Filters on the stored numeric status, so only registers whose status equals Aberto
            // are returned.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Caixa>().
                                                       Add(Restrictions.Eq("StatusNumerico", (short)StatusCaixa.Aberto));
            // Only these five properties are loaded. Every other property of the returned Caixa
            // objects stays at its default value.
            criteria.SetProjection(Melnorel.RenlaZa.Data.Extensions.SetAlias("Id"),
                                   Melnorel.RenlaZa.Data.Extensions.SetAlias("DataMovimento"),
                                   Melnorel.RenlaZa.Data.Extensions.SetAlias("Turno"),
                                   Melnorel.RenlaZa.Data.Extensions.SetAlias("PDV.Id"),
                                   Melnorel.RenlaZa.Data.Extensions.SetAlias("StatusNumerico"));
            // The transformer maps each aliased column back onto the matching Caixa property path,
            // building the objects without loading full entities.
            criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Melnorel.RenlaZa.Data.Caixa)));
            var listaCaixas = criteria.List<Melnorel.RenlaZa.Data.Caixa>().ToList();

            //retira os caixas da sessão
            foreach (Melnorel.RenlaZa.Data.Caixa caixaEvict in listaCaixas)
            {
                // Each partially filled register is detached so the session does not track objects
                // whose other fields are only defaults.
                Sistema.Sessao.Evict(caixaEvict);
            }
            return listaCaixas;
            #endregion
        }
        #endregion
    }
}
