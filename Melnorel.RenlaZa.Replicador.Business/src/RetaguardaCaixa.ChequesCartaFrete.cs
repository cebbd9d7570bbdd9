/*
 * Copies cash-register records (issued cheques, received cheques, freight letters,
 * requisition-to-invoice links and shift cashiers) into head-office tables as SQL. Most methods
 * fill a list of CampoInstrucaoSQL column/value pairs and turn it into INSERT or UPDATE text
 * through obterComandoSQL or SQLUtil.ObterComandoSQL, and the caller runs that text.
 * processarCaixaResponsavel is the exception: it queries head office first and runs its own
 * insert. Replicador.RegistroConexaoAtual supplies the company ids for every command, and
 * tamanhoCampoObsChequeTrocoPFWin keeps the OBSERVACAO column length once it has been read from
 * the Firebird system tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FB = FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;



namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Returns true only when head office's ITEM_ECF_CONSUMIDOR.VAL_DESC_ACRES is a non-system
        /// column with a computed source, meaning the column cannot be written to directly.
        /// </summary>
        private static bool ValidaDescAcresReadOnlyPFwin()
        {
            var retorno = false;
            int tipo = 0;
            // The query joins the column definition to its domain and selects the constant 1 only
            // when RDB$COMPUTED_SOURCE is filled, so a plain stored column returns no rows.
            var consulta = string.Format("SELECT 1 FROM RDB$RELATION_FIELDS A INNER JOIN  RDB$FIELDS B ON(A.RDB$FIELD_SOURCE = B.RDB$FIELD_NAME) WHERE(1 = 1) AND A.RDB$RELATION_NAME = 'ITEM_ECF_CONSUMIDOR' AND A.RDB$FIELD_NAME = 'VAL_DESC_ACRES' AND A.RDB$SYSTEM_FLAG = 0 and B.RDB$COMPUTED_SOURCE IS NOT NULL", new object[0]);


            DataSet resultado = Replicador.ComunicacaoRetaguarda.ObterDados(consulta);
            if (resultado.Tables[0].Rows.Count > 0)
            {
                // A returned row sets tipo to 1. No rows, or a null cell through
                // GetValueOrDefault, leaves tipo at 0, so the method returns false.
                tipo = resultado.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();
            }
            if (tipo == 1) retorno = true;

            return retorno;
        }
        #region

        /// <summary>
        /// Adds NF_MODELO1_ID, the invoice's head-office id, only when the link check passes.
        /// Otherwise campos is left untouched, and tratarReplicacaoVinculoNFRequisicao reads that
        /// as "nothing to update".
        /// </summary>
        private static void preencherVinculoNFRequisicao(Melnorel.RenlaZa.Data.Venda venda, ref List<CampoInstrucaoSQL> campos)
        {
            if (verificarNecessidadePreencherVinculoNFRequisicao(venda))
                campos.Add(new CampoInstrucaoSQL("NF_MODELO1_ID", venda.NotaFiscal.PFWinId));
        }

        /// <summary>
        /// Appends one UPDATE of REQUISICAO per requisition-backed payment, setting its
        /// NF_MODELO1_ID to the sale's invoice. Nothing is appended when the sale fails the check,
        /// has no Pagamentos, or no payment carries a requisition with a positive local Id.
        /// </summary>
        private static void tratarReplicacaoVinculoNFRequisicao(Venda venda, ref List<String> comandos)
        {
            if (verificarNecessidadePreencherVinculoNFRequisicao(venda) == false)
                return;

            if (venda.Pagamentos != null)
            {
                foreach (Pagamento pagamento in venda.Pagamentos)
                {
                    if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Requisicao != null &&
                         pagamento.DetalhePgtoNotaPrazo.Requisicao.Id > 0)
                    {
                        // A new list is built for each payment, so each UPDATE sets only the
                        // invoice link and never carries columns from an earlier payment.
                        List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
                        preencherVinculoNFRequisicao(venda, ref campos);
                        if (campos.Count > 0)
                        {
                            // Chooses how to find the head-office row. If the requisition already
                            // has a head-office id, the WHERE uses EMPRESA_ID and REQUISICAO_ID,
                            // e.g. company 3 and PFWinId 812 give "EMPRESA_ID=3 AND
                            // REQUISICAO_ID=812". With PFWinId 0, the row is found by the shift
                            // key (date, turn, PDV) plus CFWIN_ID equal to the local requisition
                            // Id.
                            string Comando = (pagamento.DetalhePgtoNotaPrazo.Requisicao.PFWinId > 0) ? string.Format("EMPRESA_ID={0} AND REQUISICAO_ID={1}", Replicador.RegistroConexaoAtual.IdEmpresa, pagamento.DetalhePgtoNotaPrazo.Requisicao.PFWinId) :
                                                                                                 string.Format("EMPRESA_ID={0} AND DAT_MOVIMENTO='{1:yyyy-MM-dd}' AND TURNO_ID={2} AND PDV_ID={3} AND CFWIN_ID={4}", Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.DataMovimento, venda.Caixa.Turno, venda.Caixa.NumeroPDV, pagamento.DetalhePgtoNotaPrazo.Requisicao.Id);


                            comandos.Add(SQLUtil.ObterComandoSQL("REQUISICAO", campos, TiposComandoSQL.UPDATE, Comando));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The link is due only for a saved sale that is not a quote (EmissaoOrcamento) and whose
        /// saved invoice is Emitida or InutilizadaHeadOffice and already has a head-office id. If
        /// any part is null or zero, the result is false.
        /// </summary>
        private static bool verificarNecessidadePreencherVinculoNFRequisicao(Venda venda)
        {
            if (venda != null && venda.Id > 0 && venda.TipoDocumentoFiscal !=
                            TiposDocumentoFiscal.EmissaoOrcamento &&
                            venda.NotaFiscal != null && venda.NotaFiscal.Id > 0 &&
                            (venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Emitida ||
                            venda.NotaFiscal.Situacao == SituacoesNotaFiscal.InutilizadaHeadOffice) &&
                            venda.NotaFiscal.PFWinId > 0)
                return true;
            return false;
        }

        #endregion

        /// <summary>
        /// Builds the INSERT for CHEQUE_EMITIDO. idReservadoChequeEmitido becomes the head-office
        /// key, and CFWIN_ID keeps the local Id so the row can be traced back.
        /// </summary>
        private String obterComandoReplicacaoChequeEmitido(Melnorel.RenlaZa.Data.ChequeEmitido chequeEmitido, Int32 idReservadoChequeEmitido, String obs, Melnorel.RenlaZa.Data.Funcionario funcionarioResponsavel)
        {
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();

            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("CHEQUE_EMITIDO_ID", idReservadoChequeEmitido));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", chequeEmitido.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", chequeEmitido.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", chequeEmitido.NumeroPDV));
            campos.Add(new CampoInstrucaoSQL("EMPRESA_CONTA_CORRENTE_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaContasCorrentes()));
            campos.Add(new CampoInstrucaoSQL("CONTA_CORRENTE_ID", chequeEmitido.ContaCorrente.Id));
            campos.Add(new CampoInstrucaoSQL("NUM_CHEQUE", chequeEmitido.NumeroCheque, true));
            // Deposit and clearing dates with a year of 2000 or earlier count as unset, e.g. a
            // default DateTime of year 1, and their columns are left out of the insert.
            if (chequeEmitido.DataDeposito.Year > 2000)
                campos.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", chequeEmitido.DataDeposito));
            if (chequeEmitido.DataCompensado.Year > 2000)
                campos.Add(new CampoInstrucaoSQL("DAT_COMPENSADO", chequeEmitido.DataCompensado));
            campos.Add(new CampoInstrucaoSQL("TIPO", chequeEmitido.Tipo));
            campos.Add(new CampoInstrucaoSQL("SN_PENDENTE", (chequeEmitido.Pendente ? "S" : "N")));
            campos.Add(new CampoInstrucaoSQL("SN_CANCELADO", (chequeEmitido.Cancelado ? "S" : "N")));
            campos.Add(new CampoInstrucaoSQL("SN_IMPRESSO", (chequeEmitido.Impresso ? "S" : "N")));
            campos.Add(new CampoInstrucaoSQL("NOMINAL", chequeEmitido.Nominal));
            // OBSERVACAO is sent only when obs has non-blank text, so the column-length lookup
            // runs only when it is needed.
            if (!Util.IsNullOrTrimEmpty(obs))
            {
                // The length is queried only while the cached value is 0. If the query returns no
                // row or a zero length, the cache stays 0 and the query runs again on the next
                // cheque with an observation.
                if (tamanhoCampoObsChequeTrocoPFWin == 0)
                {
                    // Reads the declared character length of CHEQUE_EMITIDO.OBSERVACAO from
                    // Firebird's RDB$RELATION_FIELDS and RDB$FIELDS.
                    DataSet dsTamanhoCampo = Replicador.ComunicacaoRetaguarda.ObterDados("SELECT f.RDB$CHARACTER_LENGTH FROM RDB$RELATION_FIELDS r LEFT JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME WHERE r.RDB$RELATION_NAME='CHEQUE_EMITIDO' AND r.RDB$FIELD_NAME = 'OBSERVACAO'");
                    if (!Util.IsEmpty(dsTamanhoCampo) && !Util.IsNullOrEmpty(dsTamanhoCampo.Tables) && !Util.IsEmpty(dsTamanhoCampo.Tables[0]) && !Util.IsNullOrEmpty(dsTamanhoCampo.Tables[0].Rows) &&
                        dsTamanhoCampo.Tables[0].Rows[0].Field<short?>(0).GetValueOrDefault() > 0)
                        tamanhoCampoObsChequeTrocoPFWin = dsTamanhoCampo.Tables[0].Rows[0].Field<short?>(0).GetValueOrDefault();
                }
                // The cached length is passed to Util.SubstringEx so the text is fitted to
                // the head-office column.
                campos.Add(new CampoInstrucaoSQL("OBSERVACAO", Util.SubstringEx(obs, tamanhoCampoObsChequeTrocoPFWin), true));
            }
            // The profile value is trimmed and lower-cased before comparison, so " S " enables the
            // employee column. A missing profile or a null value turns into an empty string and
            // leaves FUNCIONARIO_ID out.
            Melnorel.RenlaZa.Data.ValorPerfil valorPorCodigoPerfil = Melnorel.RenlaZa.Business.Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.PERFILCOBERTURATROCOCHEQUEPORFUNCIONARIO, Replicador.Caixa.Sessao);
            if (valorPorCodigoPerfil != null && (valorPorCodigoPerfil.Valor ?? string.Empty).Trim().ToLower() == "s")
            {
                // Replica com o funcionário caso perfil true.
                if (funcionarioResponsavel != null && funcionarioResponsavel.Id > 0)
                    campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", funcionarioResponsavel.Id));
            }
            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", chequeEmitido.ValorTotal));
            campos.Add(new CampoInstrucaoSQL("DAT_INCLUSAO", chequeEmitido.DataInclusao, true, true)); 
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", chequeEmitido.Id));
            return SQLUtil.ObterComandoSQL("CHEQUE_EMITIDO", campos, TiposComandoSQL.INSERT, String.Empty);
        }

        /// <summary>
        /// Builds the INSERT for CARTA_FRETE, keyed by idReservadoCartaFrete, with the local Id in
        /// CFWIN_ID. SITUACAO is always written as 1.
        /// </summary>
        private String obterComandoReplicacaoCartaFrete(Melnorel.RenlaZa.Data.CartaFrete cartaFrete, Int32 idReservadoCartaFrete, Melnorel.RenlaZa.Data.Caixa caixa, Melnorel.RenlaZa.Data.Venda venda, Melnorel.RenlaZa.Data.Quitacao quitacao, Melnorel.RenlaZa.Data.HaverAdiantamento haver, int idECFConsumidor, Melnorel.RenlaZa.Data.Funcionario atendenteOperacao)
        {


            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();


            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", cartaFrete.EmpresaId));
            campos.Add(new CampoInstrucaoSQL("CARTA_FRETE_ID", idReservadoCartaFrete));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", cartaFrete.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", (short)cartaFrete.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", (short)cartaFrete.NumeroPDV));
            campos.Add(new CampoInstrucaoSQL("DAT_FECHAMENTO", cartaFrete.DataFechamento, true));
            campos.Add(new CampoInstrucaoSQL("VAL_FRETE", cartaFrete.Valor));
            campos.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", cartaFrete.NumeroDocumento));
            campos.Add(new CampoInstrucaoSQL("SITUACAO", 1));
            // ECF_CONSUMIDOR_ID is written only for a freight letter taken in a sale, and only
            // when the caller passes a positive consumer-receipt id.
            if (venda != null)
            {
                if (idECFConsumidor > 0)
                    campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idECFConsumidor));

            }
            if (!Util.IsNullOrTrimEmpty(cartaFrete.Placa))
                campos.Add(new CampoInstrucaoSQL("PLACA_ID", cartaFrete.Placa.Replace("-", ""), true));
            if (!Util.IsNullOrTrimEmpty(cartaFrete.Marca))
                campos.Add(new CampoInstrucaoSQL("MARCA", Util.SubstringEx(cartaFrete.Marca, 10), true));
            if (cartaFrete.KM > 0)
                campos.Add(new CampoInstrucaoSQL("KM", cartaFrete.KM));
            if (!Util.IsNullOrTrimEmpty(cartaFrete.Motorista))
                campos.Add(new CampoInstrucaoSQL("MOTORISTA", Util.SubstringEx(cartaFrete.Motorista, 20), true));
            campos.Add(new CampoInstrucaoSQL("PESO_CHEGADA", cartaFrete.PesoChegada));
            campos.Add(new CampoInstrucaoSQL("DAT_INCLUSAO", cartaFrete.DataInclusao));
            campos.Add(new CampoInstrucaoSQL("TIPO_CARTA_FRETE", cartaFrete.TipoTexto));
            // Cliente is dereferenced without a check, so every freight letter reaching this point
            // must have a customer.
            campos.Add(new CampoInstrucaoSQL("PESSOA_ID", cartaFrete.Cliente.Id));
            campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", cartaFrete.Id));
            if (atendenteOperacao != null && atendenteOperacao.Id > 0)
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", atendenteOperacao.Id));

            return SQLUtil.ObterComandoSQL("CARTA_FRETE", campos, TiposComandoSQL.INSERT, String.Empty);
        }

        /// <summary>
        /// Builds the INSERT for CHEQUE_PRE_AVISTA, keyed by idReservadoCheque. The movement date,
        /// turn and PDV come from the caixa argument, not from the cheque.
        /// </summary>
        private String obterComandoReplicacaoCheque(Melnorel.RenlaZa.Data.Cheque cheque, Int32 idReservadoCheque, Melnorel.RenlaZa.Data.Caixa caixa, Melnorel.RenlaZa.Data.Venda venda, Melnorel.RenlaZa.Data.Quitacao quitacao, Melnorel.RenlaZa.Data.HaverAdiantamento haver, int idECFConsumidor, Melnorel.RenlaZa.Data.Funcionario atendenteOperacao)
        {

            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", cheque.IdEmpresa.GetValueOrDefault()));
            campos.Add(new CampoInstrucaoSQL("CHEQUE_PRE_AVISTA_ID", idReservadoCheque));
            if (cheque.Banco != null && cheque.Banco.Id > 0)
                campos.Add(new CampoInstrucaoSQL("BANCO_ID", cheque.Banco.Id));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", (int)caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", (int)caixa.NumeroPDV));


            // Each text value passes through SubstringEx with its own length (name 40, document
            // 14, branch 5, account 8, number 8, note 40, CMC7 34).
            campos.Add(new CampoInstrucaoSQL("NOM_TITULAR", Util.SubstringEx(cheque.NomeTitular, 40), true));
            // Only digits of the document are kept before the cut, e.g. "123.456.789-09" becomes
            // "12345678909", which is 11 digits and within the 14 limit.
            campos.Add(new CampoInstrucaoSQL("NUM_CPF_CNPJ", Util.SubstringEx(Util.ObterApenasNumeros(cheque.CPF_CNPJ_Titular), 14), true));
            campos.Add(new CampoInstrucaoSQL("NUM_AGENCIA", Util.SubstringEx(cheque.Agencia, 5), true));
            campos.Add(new CampoInstrucaoSQL("NUM_CONTA_CORRENTE", Util.SubstringEx(cheque.ContaCorrente, 8), true));
            campos.Add(new CampoInstrucaoSQL("NUM_CHEQUE", Util.SubstringEx(cheque.NumeroCheque, 8), true));
            campos.Add(new CampoInstrucaoSQL("VAL_CHEQUE", cheque.Valor));
            campos.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", cheque.DataDeposito, true));
            campos.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(cheque.Observacao, 40), true));

            // The receipt columns are added whenever a positive receipt id exists and the
            // settlement is not flagged QuitacaoCheques, whether or not a sale is also given.
            if (quitacao != null && quitacao.IdRecibo > 0 && !quitacao.QuitacaoCheques)
            {
                campos.Add(new CampoInstrucaoSQL("QUITACAO_EMPRESA_REC_PGTO_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("QUITACAO_REC_PGTO_ID", quitacao.IdRecibo));
            }

            // The customer comes from the first of sale, settlement or credit that is not null. A
            // later source is never consulted, even when the chosen one has no valid customer.
            if (venda != null)
            {
                Pessoa clienteVenda = venda.ObterPessoaVenda;
                if (clienteVenda != null && clienteVenda.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("PESSOA_ID", clienteVenda.Id));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
                }
                if (idECFConsumidor > 0)
                    campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idECFConsumidor));
            }
            else if (quitacao != null)
            {
                Pessoa clienteQuitacao = quitacao.Cliente;
                if (clienteQuitacao != null && clienteQuitacao.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("PESSOA_ID", clienteQuitacao.Id));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
                }
            }
            else if (haver != null)
            {
                if (haver.Cliente != null && haver.Cliente.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("PESSOA_ID", haver.Cliente.Id));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
                }
            }

            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", cheque.Id));

            campos.Add(new CampoInstrucaoSQL("CMC7", Util.SubstringEx(cheque.CMC7, 34), true));
            if (atendenteOperacao != null && atendenteOperacao.Id > 0)
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", atendenteOperacao.Id));
            return SQLUtil.ObterComandoSQL("CHEQUE_PRE_AVISTA", campos, TiposComandoSQL.INSERT, String.Empty);
        }


        /// <summary>
        /// Links a cashier to a shift in PESSOA_FECHAMENTO_CAIXA and runs the insert on head office
        /// at once, instead of returning command text. Delete operations do nothing, because only
        /// inserts are handled here.
        /// </summary>
        private void processarCaixaResponsavel(Melnorel.RenlaZa.Data.CaixaResponsavel caixaResponsavel, TiposOperacaoReplicacao tipo)
        {
            if (tipo == TiposOperacaoReplicacao.ExcluirEntidade || tipo == TiposOperacaoReplicacao.ExcluirTudo)
                return;

            string tabelaPFWin = "PESSOA_FECHAMENTO_CAIXA";
            // The existence key is company, movement date (yyyy-MM-dd), turn, PDV and person, so
            // one row is kept per cashier per shift.
            string where = string.Format("WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{1:yyyy-MM-dd}' AND TURNO_ID = {2} AND PDV_ID = {3} AND PESSOA_ID = {4}", Replicador.RegistroConexaoAtual.IdEmpresa,
                caixaResponsavel.Caixa.DataMovimento, caixaResponsavel.Caixa.Turno, caixaResponsavel.Caixa.NumeroPDV, caixaResponsavel.Funcionario != null ? caixaResponsavel.Funcionario.Id : 0);

            string consulta = String.Format("SELECT FIRST 1 PESSOA_ID FROM {0} {1}", tabelaPFWin, where);

            DataSet dsConsulta = Replicador.ComunicacaoRetaguarda.ObterDados(consulta);
            // A row counts as existing only when the dataset and its first table are not empty and
            // the PESSOA_ID read is positive. In that case the method returns without inserting,
            // so running it twice does not duplicate the link.
            bool dadosJaExiste = (!Util.IsEmpty(dsConsulta) && !Util.IsEmpty(dsConsulta.Tables[0]) && dsConsulta.Tables[0].Rows[0].Field<int>(0) > 0);

            if (dadosJaExiste)
            {
                return;
            }

            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixaResponsavel.Caixa.DataMovimento, true, false));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", caixaResponsavel.Caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", caixaResponsavel.Caixa.NumeroPDV));
            // PESSOA_ID is written only for a positive employee id.
            if (caixaResponsavel.Funcionario != null && caixaResponsavel.Funcionario.Id > 0)
                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", caixaResponsavel.Funcionario.Id));

            // A null WHERE is passed because an INSERT has no filter.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL(tabelaPFWin, campos, TiposComandoSQL.INSERT, null));
        }
    }
}
