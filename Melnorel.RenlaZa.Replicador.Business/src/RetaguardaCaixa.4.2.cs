/*
 * Builds the SQL that copies cash-register records (issued checks, freight letters, received
 * checks, the cashier responsible for a shift) into the back-office database, and links
 * requisitions to the fiscal note of a sale. Each builder fills a list of CampoInstrucaoSQL
 * column/value pairs, adding optional columns only when their data is present, and turns it into
 * INSERT or UPDATE text. verificarNecessidadePreencherVinculoNFRequisicao is the gate used by both
 * preencherVinculoNFRequisicao and tratarReplicacaoVinculoNFRequisicao. The command builders
 * return text for the caller to run, while processarCaixaResponsavel checks for an existing row
 * and runs its INSERT itself. The OBSERVACAO column size is cached in an instance field across
 * calls.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceProcess;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Classe que lida com a replicação dos dados de caixa para o PFWIN
    /// </summary>
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Preenchimento dos dados NF_MODELO1_ID e IDENTIFICADOR na replicação 
        /// de REQUISICAO. Caso a venda seja de Venda Substituição (Devolução de 
        /// Mercadoria com NF) ou de Devolução de Mercadoria (sem NF) os dados 
        /// serão atualizados
        /// </summary>
        /// <param name="venda">dados sobre a venda atual</param>
        /// <param name="campos">campos a serem preenchidos</param>
        private static void preencherVinculoNFRequisicao(
            Venda venda, 
            ref List<CampoInstrucaoSQL> campos)
        {
            // When the gate fails the list is left unchanged, so callers can use an empty list to
            // mean there is nothing to update.
            if (verificarNecessidadePreencherVinculoNFRequisicao(venda))
            {
                campos.Add(new CampoInstrucaoSQL("NF_MODELO1_ID", venda.NotaFiscal.PFWinId));
            }
        }

        /// <summary>
        /// Tratamento da replicação dos dados de vínculo para requisições
        /// </summary>
        private static void tratarReplicacaoVinculoNFRequisicao(
            Venda venda,
            ref List<string> comandos)
        {
            // The gate is tested first so that no payment is scanned for a sale whose note cannot
            // be linked.
            if (!verificarNecessidadePreencherVinculoNFRequisicao(venda))
            {
                return;
            }
            if (venda.Pagamentos != null)
            {
                foreach (Pagamento pgto in venda.Pagamentos)
                {
                    // Only term-note payments that carry a locally saved requisition (Id > 0) get
                    // an UPDATE. Other payment types are skipped.
                    if (pgto.DetalhePgtoNotaPrazo != null &&
                        pgto.DetalhePgtoNotaPrazo.Requisicao != null &&
                        pgto.DetalhePgtoNotaPrazo.Requisicao.Id > 0)
                    {
                        // campos a serem atualizados
                        List<CampoInstrucaoSQL> camposUpdateReq = new List<CampoInstrucaoSQL>();
                        // A fresh list per payment keeps each UPDATE limited to NF_MODELO1_ID. It
                        // is non-empty here because the gate already passed.
                        preencherVinculoNFRequisicao(venda, ref camposUpdateReq);

                        if (camposUpdateReq.Count > 0)
                        {
                            string clausulaWhere;

                            // A requisition that already has its back-office key is matched by it.
                            // For example, IdEmpresa 3 and PFWinId 57 give "EMPRESA_ID=3 AND
                            // REQUISICAO_ID=57".
                            if (pgto.DetalhePgtoNotaPrazo.Requisicao.PFWinId > 0)
                            {
                                clausulaWhere = string.Format(
                                    "EMPRESA_ID={0} AND REQUISICAO_ID={1}",
                                    RegistroConexaoAtual.IdEmpresa,
                                    pgto.DetalhePgtoNotaPrazo.Requisicao.PFWinId);
                            }
                            else
                            {
                                // Without a back-office key the row is found by the sale's cash
                                // session (date, shift, PDV) plus CFWIN_ID, which holds the local
                                // requisition Id.
                                clausulaWhere = string.Format(
                                    "EMPRESA_ID={0} AND DAT_MOVIMENTO='{1:yyyy-MM-dd}' AND TURNO_ID={2} AND PDV_ID={3} AND CFWIN_ID={4}",
                                    RegistroConexaoAtual.IdEmpresa,
                                    venda.Caixa.DataMovimento,
                                    venda.Caixa.Turno,
                                    venda.Caixa.NumeroPDV,
                                    pgto.DetalhePgtoNotaPrazo.Requisicao.Id);
                            }

                            // Commands are only appended, one per qualifying payment. Running them
                            // is left to the caller's list.
                            comandos.Add(SQLUtil.ObterComandoSQL(
                                "REQUISICAO",
                                camposUpdateReq,
                                TiposComandoSQL.UPDATE,
                                clausulaWhere));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Verifica a necessidade de atualizar o vínculo entre a NF e REQUISICAO
        /// </summary>
        private static Boolean verificarNecessidadePreencherVinculoNFRequisicao(Venda venda)
        {
            // Returns false for a null sale, an unsaved sale, ECF sales, and sales without a saved
            // fiscal note.
            if (venda != null &&
                venda.Id > 0 &&
                venda.TipoDocumentoFiscal != TiposDocumentoFiscal.ECF &&
                venda.NotaFiscal != null &&
                venda.NotaFiscal.Id > 0)
            {
                // Only notes in the Emitida or Transmitida situation are linked.
                if (venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Emitida ||
                    venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Transmitida)
                {
                    // PFWinId must be positive because it is the value written into NF_MODELO1_ID.
                    if (venda.NotaFiscal.PFWinId > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Retorna o comando a ser executado na replicação de um chequeEmitido
        /// </summary>
        /// <param name="chequeEmitido">dados do chequeEmitido</param>
        /// <returns>o comando a ser executado na replicação do chequeEmitido</returns>
        private string obterComandoReplicacaoChequeEmitido(
            ChequeEmitido chequeEmitido,
            int idReservadoChequeEmitido,
            string obs,
            Funcionario funcionarioResponsavel)
        {
            // The reserved id becomes the row key CHEQUE_EMITIDO_ID, while the local Id is stored
            // in CFWIN_ID at the end so the two can be matched later.
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("CHEQUE_EMITIDO_ID", idReservadoChequeEmitido));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", chequeEmitido.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", chequeEmitido.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", chequeEmitido.NumeroPDV));
            // The account's company comes from ObterIdEmpresaContasCorrentes, which may differ
            // from the connection's IdEmpresa used for EMPRESA_ID.
            campos.Add(new CampoInstrucaoSQL("EMPRESA_CONTA_CORRENTE_ID", RegistroConexaoAtual.ObterIdEmpresaContasCorrentes()));
            campos.Add(new CampoInstrucaoSQL("CONTA_CORRENTE_ID", chequeEmitido.ContaCorrente.Id));
            campos.Add(new CampoInstrucaoSQL("NUM_CHEQUE", chequeEmitido.NumeroCheque, true));
            // Any date whose year is 2000 or earlier is treated as unset and the column is left
            // out of the INSERT. An unassigned DateTime has year 1, so it is omitted.
            if (chequeEmitido.DataDeposito.Year > 2000)
            {
                campos.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", chequeEmitido.DataDeposito));
            }
            if (chequeEmitido.DataCompensado.Year > 2000)
            {
                campos.Add(new CampoInstrucaoSQL("DAT_COMPENSADO", chequeEmitido.DataCompensado));
            }
            campos.Add(new CampoInstrucaoSQL("TIPO", chequeEmitido.Tipo));
            // Booleans are stored as "S" or "N" flags.
            campos.Add(new CampoInstrucaoSQL("SN_PENDENTE", chequeEmitido.Pendente ? "S" : "N"));
            campos.Add(new CampoInstrucaoSQL("SN_CANCELADO", chequeEmitido.Cancelado ? "S" : "N"));
            campos.Add(new CampoInstrucaoSQL("SN_IMPRESSO", chequeEmitido.Impresso ? "S" : "N"));
            campos.Add(new CampoInstrucaoSQL("NOMINAL", chequeEmitido.Nominal));

            // A null or blank observation adds no OBSERVACAO column, and the size lookup is
            // skipped.
            if (!obs.IsNullOrTrimEmpty())
            {
                // Zero means the column size has not been read yet. If the lookup finds no
                // positive length, the field stays 0 and the query runs again on the next call.
                if (this.tamanhoCampoObsChequeTrocoPFWin == 0)
                {
                    // Reads the declared character length of CHEQUE_EMITIDO.OBSERVACAO from the
                    // Firebird system tables.
                    DataSet dadosTamanho = RegistroConexaoAtual.Replicador.ComunicacaoRetaguarda.ObterDados("SELECT f.RDB$CHARACTER_LENGTH FROM RDB$RELATION_FIELDS r LEFT JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME WHERE r.RDB$RELATION_NAME='CHEQUE_EMITIDO' AND r.RDB$FIELD_NAME = 'OBSERVACAO'");

                    if (!dadosTamanho.IsEmpty() &&
                        !dadosTamanho.Tables.IsNullOrEmpty() &&
                        !dadosTamanho.Tables[0].IsEmpty() &&
                        !dadosTamanho.Tables[0].Rows.IsNullOrEmpty())
                    {
                        // A null length becomes 0 through GetValueOrDefault and is not cached.
                        if (dadosTamanho.Tables[0].Rows[0].Field<Int16?>(0).GetValueOrDefault() > 0)
                        {
                            this.tamanhoCampoObsChequeTrocoPFWin = dadosTamanho.Tables[0].Rows[0].Field<Int16?>(0).GetValueOrDefault();
                        }
                    }
                }

                // The observation goes through SubstringEx with the cached column size.
                campos.Add(new CampoInstrucaoSQL("OBSERVACAO", obs.SubstringEx(
                    this.tamanhoCampoObsChequeTrocoPFWin), true));
            }

            // The profile is read on every call, from the current cash session.
            ValorPerfil vlPerfil = Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.RenlaZa_Atendimento_ObrigarInformarColaboradorTroco, RegistroConexaoAtual.Caixa.Sessao);
            if (vlPerfil != null)
            {
                // The profile value is compared trimmed and lower-cased, so " S " counts as
                // enabled. A null value is treated as empty. FUNCIONARIO_ID is written only when
                // the profile is on and the responsible employee has a saved Id.
                if ((vlPerfil.Valor ?? string.Empty).Trim().ToLower() == "s" && 
                    funcionarioResponsavel != null &&
                    funcionarioResponsavel.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", funcionarioResponsavel.Id));
                }
            }

            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", chequeEmitido.ValorTotal));
            campos.Add(new CampoInstrucaoSQL("DAT_INCLUSAO", chequeEmitido.DataInclusao, true, true));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", chequeEmitido.Id));

            // Returns the INSERT text without running it.
            return obterComandoSQL("CHEQUE_EMITIDO", campos, TiposComandoSQL.INSERT);
        }

        /// <summary>
        /// Retorna o comando a ser executado na replicação de uma carta de frete
        /// </summary>
        /// <param name="cartaFrete">carta de frete</param>
        /// <returns>o comando a ser executado na replicação da carta de frete</returns>
        private string obterComandoReplicacaoCartaFrete(
            CartaFrete cartaFrete,
            int idReservadoCartaFrete,
            Melnorel.RenlaZa.Data.Caixa caixa,
            Venda venda,
            Quitacao quitacao,
            HaverAdiantamento haver,
            int idECFConsumidor,
            Funcionario atendenteOperacao)
        {
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // EMPRESA_ID comes from the freight letter itself, not from the connection.
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", cartaFrete.EmpresaId));
            campos.Add(new CampoInstrucaoSQL("CARTA_FRETE_ID", idReservadoCartaFrete));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", cartaFrete.DataMovimento, true));
            // Shift and PDV are cast to short here, whereas the cheque builder casts them to int.
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", (short)cartaFrete.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", (short)cartaFrete.NumeroPDV));
            campos.Add(new CampoInstrucaoSQL("DAT_FECHAMENTO", cartaFrete.DataFechamento, true));
            campos.Add(new CampoInstrucaoSQL("VAL_FRETE", cartaFrete.Valor));
            campos.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", cartaFrete.NumeroDocumento));
            // SITUACAO is always the integer value of SituacoesNotaFiscal.Emitida, whatever the
            // letter's state.
            campos.Add(new CampoInstrucaoSQL("SITUACAO", (int)SituacoesNotaFiscal.Emitida));

            // The ECF consumer is linked only when the letter belongs to a sale and a consumer id
            // was given.
            if (venda != null && idECFConsumidor > 0)
            {
                campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idECFConsumidor));
            }

            if (!cartaFrete.Placa.IsNullOrTrimEmpty())
            {
                // Hyphens are stripped from the plate, so "ABC-1234" is stored as "ABC1234".
                campos.Add(new CampoInstrucaoSQL("PLACA_ID", cartaFrete.Placa.Replace("-", ""), true));
            }

            if (!cartaFrete.Marca.IsNullOrTrimEmpty())
            {
                // Marca goes through SubstringEx with 10, and Motorista below with 20.
                campos.Add(new CampoInstrucaoSQL("MARCA", cartaFrete.Marca.SubstringEx(10), true));
            }

            // A KM of zero or less leaves the column out.
            if (cartaFrete.KM > 0)
            {
                campos.Add(new CampoInstrucaoSQL("KM", cartaFrete.KM));
            }

            if (!cartaFrete.Motorista.IsNullOrTrimEmpty())
            {
                campos.Add(new CampoInstrucaoSQL("MOTORISTA", cartaFrete.Motorista.SubstringEx(20), true));
            }

            campos.Add(new CampoInstrucaoSQL("PESO_CHEGADA", cartaFrete.PesoChegada));
            campos.Add(new CampoInstrucaoSQL("DAT_INCLUSAO", cartaFrete.DataInclusao));
            campos.Add(new CampoInstrucaoSQL("TIPO_CARTA_FRETE", cartaFrete.TipoTexto));
            // cartaFrete.Cliente is dereferenced without a null check, so a letter must always
            // have a client.
            campos.Add(new CampoInstrucaoSQL("PESSOA_ID", cartaFrete.Cliente.Id));
            campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", RegistroConexaoAtual.ObterIdEmpresaClientes()));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", cartaFrete.Id));
            if (atendenteOperacao != null && atendenteOperacao.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", atendenteOperacao.Id));
            }

            return obterComandoSQL("CARTA_FRETE", campos, TiposComandoSQL.INSERT);
        }

        /// <summary>
        /// Retorna o comando a ser executado na replicação de um cheque
        /// </summary>
        /// <param name="cheque">cheque</param>
        /// <returns>o comando a ser executado na replicação do cheque</returns>
        private string obterComandoReplicacaoCheque(
            Cheque cheque,
            int idReservadoCheque,
            Melnorel.RenlaZa.Data.Caixa caixa,
            Venda venda,
            Quitacao quitacao,
            HaverAdiantamento haver,
            int idECFConsumidor,
            Funcionario atendenteOperacao)
        {
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // A null IdEmpresa on the cheque becomes 0.
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", cheque.IdEmpresa.GetValueOrDefault()));
            campos.Add(new CampoInstrucaoSQL("CHEQUE_PRE_AVISTA_ID", idReservadoCheque));
            if (cheque.Banco != null && cheque.Banco.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("BANCO_ID", cheque.Banco.Id));
            }
            // Date, shift and PDV come from the caixa argument, not from the cheque.
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", (int)caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", (int)caixa.NumeroPDV));
            campos.Add(new CampoInstrucaoSQL("NOM_TITULAR", cheque.NomeTitular.SubstringEx(40), true));
            // Only the digits of the holder's document are kept before SubstringEx with 14, so
            // "123.456.789-01" becomes "12345678901".
            campos.Add(new CampoInstrucaoSQL("NUM_CPF_CNPJ", cheque.CPF_CNPJ_Titular.ObterApenasNumeros().SubstringEx(14), true));
            campos.Add(new CampoInstrucaoSQL("NUM_AGENCIA", cheque.Agencia.SubstringEx(5), true));
            campos.Add(new CampoInstrucaoSQL("NUM_CONTA_CORRENTE", cheque.ContaCorrente.SubstringEx(8), true));
            campos.Add(new CampoInstrucaoSQL("NUM_CHEQUE", cheque.NumeroCheque.SubstringEx(8), true));
            campos.Add(new CampoInstrucaoSQL("VAL_CHEQUE", cheque.Valor));
            campos.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", cheque.DataDeposito, true));
            campos.Add(new CampoInstrucaoSQL("OBS", cheque.Observacao.SubstringEx(40), true));
            // The receipt link is written only for a quitacao with a saved receipt that is not
            // marked QuitacaoCheques.
            if (quitacao != null &&
                quitacao.IdRecibo > 0 &&
                !quitacao.QuitacaoCheques)
            {
                campos.Add(new CampoInstrucaoSQL("QUITACAO_EMPRESA_REC_PGTO_ID", RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("QUITACAO_REC_PGTO_ID", quitacao.IdRecibo));
            }
            // The customer is taken from the first source present: sale, then quitacao, then
            // haver. A sale without a saved customer writes no PESSOA_ID, even if a quitacao was
            // also passed.
            if (venda != null)
            {
                Pessoa clienteVenda = venda.ObterPessoaVenda;

                if (clienteVenda != null && clienteVenda.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("PESSOA_ID", clienteVenda.Id));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", RegistroConexaoAtual.ObterIdEmpresaClientes()));
                }

                // ECF_CONSUMIDOR_ID is written only in the sale branch.
                if (idECFConsumidor > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idECFConsumidor));
                }
            }
            else if (quitacao != null)
            {
                Pessoa clienteQuitado = quitacao.Cliente;

                if (clienteQuitado != null && clienteQuitado.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("PESSOA_ID", clienteQuitado.Id));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", RegistroConexaoAtual.ObterIdEmpresaClientes()));
                }
            }
            else if (haver != null && haver.Cliente != null && haver.Cliente.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", haver.Cliente.Id));
                campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", RegistroConexaoAtual.ObterIdEmpresaClientes()));
            }
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", cheque.Id));
            campos.Add(new CampoInstrucaoSQL("CMC7", cheque.CMC7.SubstringEx(34), true));
            if (atendenteOperacao != null && atendenteOperacao.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", atendenteOperacao.Id));
            }

            return obterComandoSQL("CHEQUE_PRE_AVISTA", campos, TiposComandoSQL.INSERT);
        }

        /// <summary>
        /// Only operations other than Exclusao and Alteracao insert a row. Updates and deletions of
        /// a cash responsible do nothing here.
        /// </summary>
        private void processarCaixaResponsavel(CaixaResponsavel caixaResponsavel, TiposOperacaoReplicacao tipo)
        {
            if (TiposOperacaoReplicacao.Exclusao == tipo || TiposOperacaoReplicacao.Alteracao == tipo) return;

            string tabela = "PESSOA_FECHAMENTO_CAIXA";
            // The clause already starts with WHERE. A missing Funcionario is searched as PESSOA_ID
            // = 0.
            string whereClause = string.Format(
                "WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{1:yyyy-MM-dd}' AND TURNO_ID = {2} AND PDV_ID = {3} AND PESSOA_ID = {4}",
                RegistroConexaoAtual.IdEmpresa,
                caixaResponsavel.Caixa.DataMovimento,
                caixaResponsavel.Caixa.Turno,
                caixaResponsavel.Caixa.NumeroPDV,
                caixaResponsavel.Funcionario != null ? caixaResponsavel.Funcionario.Id : 0);

            // FIRST 1 is Firebird syntax that limits the existence check to one row.
            var consultaExisteGenerica = string.Format("SELECT FIRST 1 PESSOA_ID FROM {0} {1}",tabela, whereClause );

            DataSet dadosExiste = RegistroConexaoAtual.Replicador.ComunicacaoRetaguarda.ObterDados(consultaExisteGenerica);
            // An existing row blocks the insert only when its PESSOA_ID is positive, so repeated
            // calls do not duplicate a responsible person.
            if (!dadosExiste.IsEmpty() && !dadosExiste.Tables[0].IsEmpty() &&
                dadosExiste.Tables[0].Rows[0].Field<int>(0) > 0)
            {
                return;
            }

            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixaResponsavel.Caixa.DataMovimento, true, false));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", caixaResponsavel.Caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", caixaResponsavel.Caixa.NumeroPDV));
            // PESSOA_ID is omitted from the INSERT when there is no saved employee.
            if (caixaResponsavel.Funcionario != null && caixaResponsavel.Funcionario.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", caixaResponsavel.Funcionario.Id));
            }

            // Unlike the other builders, the INSERT is run here immediately, with no WHERE clause.
            RegistroConexaoAtual.Replicador.ComunicacaoRetaguarda.ExecutarComando(
                obterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));
        }
    }
}
