/*
 * Holds the cancellation and validation rules for sales, plus the loyalty-score queries built on
 * NHibernate criteria. EfetuarCancelamentoVenda runs the whole cancellation flow: it checks the
 * sale's state, asks for authorization and confirmation, refunds any TEF payments, and then hands
 * off to PDV.CancelarVenda. ValidarPossibilidadeCancelarDocumentoFiscal applies separate time
 * limits that depend on the fiscal document type. The three loyalty query methods all start from
 * obterCriteriaPontuacoesFidelidade. They rely on the "Caixa" alias that it creates, and add their
 * own period, register or pending-send filters. The remaining helpers inspect or fill in data on a
 * sale, a pre-account or an item without running any queries.
 */
namespace Melnorel.RenlaZa.Business
{
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.SqlCommand;
    using NHibernate.Transform;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class Venda
    {
        /// <summary>
        /// Returns true only when every gate passes and PDV.CancelarVenda succeeds. The gates run
        /// in this order: state checks (skipped in the PDA app), building the message,
        /// authorization, user confirmation, TEF refund and then the cancellation itself. Any
        /// refusal, a cancelled password prompt or a failed refund stops the method and returns
        /// false. Authorization always happens before the confirmation question, so the user
        /// approves first and confirms afterwards.
        /// </summary>
        public static bool EfetuarCancelamentoVenda(Melnorel.RenlaZa.Data.Venda vendaACancelar, bool pedirConfirmacao, string msgConfirmacao)
        {
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                // Outside the PDA app, only sales that belong to the register in
                // Sistema.UltimoCaixa can be cancelled. This is compared by Id.
                if (vendaACancelar.Caixa.Id != Sistema.UltimoCaixa.Id)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido cancelar vendas que ocorreram em turnos anteriores.");
                    return false;
                }
                // Both cancelled states count as already cancelled, so a sale cannot be cancelled
                // twice.
                if ((vendaACancelar.Situacao == SituacoesVenda.Cancelada) || (vendaACancelar.Situacao == SituacoesVenda.CanceladaAposECF))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda já foi cancelada");
                    return false;
                }
                // An RPS sale is blocked unless ComunicacaoECF.Console is set.
                if ((vendaACancelar.TipoVenda == TiposVenda.RPS) && !ComunicacaoECF.Console)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda é um RPS, portanto não é possível cancelá-la");
                    return false;
                }
            }
            // A blank or whitespace-only caller message is replaced by a default question. The
            // default uses "operação" for ConsumoProprio sales and "venda" for every other type.
            if (Util.IsNullOrTrimEmpty(msgConfirmacao))
            {
                msgConfirmacao = string.Format("Deseja realmente cancelar essa {0}?", (vendaACancelar.TipoVenda == TiposVenda.ConsumoProprio) ? "operação" : "venda");
            }
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                // In the PDA app, a pre-account with a net total of zero or less skips
                // authorization entirely.
                if (vendaACancelar.ValorTotalLiquido > 0.0)
                {
                    // The GenericoSistema219 profile value selects the rule. A value of 0 refuses
                    // the cancellation, 1 requires Administracao and 3 requires Gerencia. Any
                    // other value, including one that fails to parse as a number, falls back to
                    // Caixa.
                    int num = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GenericoSistema219));
                    if (num == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cancelamento de pré conta não é permitido", TiposMensagem.Informacao);
                        return false;
                    }
                    PapeisUsuario papeisPermitidos = PapeisUsuario.Caixa;
                    if (num == 1)
                    {
                        papeisPermitidos = PapeisUsuario.Administracao;
                    }
                    else if (num == 3)
                    {
                        papeisPermitidos = PapeisUsuario.Gerencia;
                    }
                    Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cancelamento de pré conta", papeisPermitidos);
                    if (usuario == null)
                    {
                        return false;
                    }
                    // The audit entry records the Id of the user who typed the password, not the
                    // current operator.
                    Auditoria.Registrar("Autorizado cancelamento de pré conta (ID = " + vendaACancelar.Id.ToString() + ") através da senha de usuário autorizado", OperacoesTrilhaAuditoria.LiberacaoFuncionalidade, usuario.Id);
                }
            }
            else if (vendaACancelar.TipoVenda == TiposVenda.ConsumoProprio)
            {
                // Only an open ConsumoProprio operation is checked against the GenericoUsuario383
                // permission. A ConsumoProprio sale in any other state passes this step without a
                // check.
                if ((vendaACancelar.Situacao == SituacoesVenda.EmAberto) && !Sistema.VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos.GenericoUsuario383, "Cancelamento de Consumo Próprio", "O lançamento de Consumo Próprio não é permitido"))
                {
                    return false;
                }
            }
            else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GenericoUsuario119) == "s")
            {
                Usuario usuario2 = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cancelamento de venda", PapeisUsuario.Caixa);
                if (usuario2 == null)
                {
                    return false;
                }
                Auditoria.Registrar("Autorizado cancelamento de venda (ID = " + vendaACancelar.Id.ToString() + ") através da senha do supervisor", OperacoesTrilhaAuditoria.LiberacaoFuncionalidade, usuario2.Id);
            }
            // When pedirConfirmacao is false, no question is shown and msgConfirmacao goes unused.
            if (pedirConfirmacao && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacao, TiposMensagem.Pergunta))
            {
                return false;
            }
            bool deveEstornarPagamentosTEFDedicado = false;
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                bool flag;
                int portaGPOSVendaParaEstorno;
                // The flag out value set by PDV means the cancellation must be aborted. It is
                // checked before the refund-needed result.
                bool verificarNecessidadeEstornarPgtosTEFParaCancelarVenda = PDV.VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(vendaACancelar, out flag, out portaGPOSVendaParaEstorno);
                if (flag)
                {
                    return false;
                }
                if (verificarNecessidadeEstornarPgtosTEFParaCancelarVenda)
                {
                    // The TEF cancellation screen is prepared before any refund is attempted. If
                    // the refund fails, the method stops before the sale is touched.
                    CacheDados.ComunicacaoUsuario.PrepararTelaCancelamentoTEF();
                    if (!PDV.EstornarPagamentosTEFVenda(vendaACancelar, portaGPOSVendaParaEstorno, false))
                    {
                        return false;
                    }
                    deveEstornarPagamentosTEFDedicado = true;
                }
            }
            string str2 = "operação";
            if (vendaACancelar.TipoVenda != TiposVenda.ConsumoProprio)
            {
                str2 = CacheDados.ExecutandoAplicativoPDA ? "pré conta" : "venda";
            }
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando " + str2);
            // deveEstornarPagamentosTEFDedicado is passed as the third argument and its negation
            // as the fourth, so exactly one of the two is true. The processing status opened above
            // is hidden on both the failure and the success path.
            if (!PDV.CancelarVenda(vendaACancelar, false, deveEstornarPagamentosTEFDedicado, !deveEstornarPagamentosTEFDedicado))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// The PDA app always allows cancellation. Document types other than the two SAT types
        /// handled here are also allowed. Each time limit blocks with a message, except the 20–27
        /// minute window, which only warns.
        /// </summary>
        public static bool ValidarPossibilidadeCancelarDocumentoFiscal(Melnorel.RenlaZa.Data.Venda venda)
        {
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                return true;
            }
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeDeSAT)
            {
                // The 24-hour limit is measured from DataHoraInicioOperacaoCPU, the moment the
                // sale started, not from the document's issue time. For example, a sale started
                // 24.5 hours ago is refused.
                if (DateTime.Now.Subtract(venda.DataHoraInicioOperacaoCPU).TotalHours > 24.0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não pode ser cancelada, pois foi feita há mais de 24 horas.", TiposMensagem.Informacao);
                    return false;
                }
            }
            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeTrocaDeSAT)
            {
                // When DadosEcfConfig289 is "n", only the sale whose Id matches the last sale
                // recorded on this PDV may be cancelled.
                if ((LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DadosEcfConfig289) == "n") && (RecuperarIdUltimaVendaEfetuadaNestePDV() != venda.Id))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("De acordo com a configuração do sistema, apenas a última venda pode ser cancelada.", TiposMensagem.Erro);
                    return false;
                }
                // The 30-minute window applies only if at least one payment has card details with
                // a TipoTEF other than Outro. Otherwise, no time limit applies.
                if (Enumerable.Count<Pagamento>(Enumerable.ToList<Pagamento>(venda.Pagamentos), delegate (Pagamento p) {
                    return (p.DetalhePgtoCartao != null) && (p.DetalhePgtoCartao.TipoTEF != TiposTEF.Outro);
                }) > 0)
                {
                    Melnorel.RenlaZa.Data.CFeSAT documentoFiscal = venda.DocumentoFiscal as Melnorel.RenlaZa.Data.CFeSAT;
                    // This check measures minutes from the CFeSAT's DataHoraVenda. For example, at
                    // 22.4 minutes the user is warned with Truncate(30 − 22.4) = 7 minutes and the
                    // cancellation is still allowed. At 27.1 minutes it is refused, and below 20
                    // minutes it passes without any message.
                    double totalMinutes = DateTime.Now.Subtract(documentoFiscal.DataHoraVenda).TotalMinutes;
                    if ((totalMinutes >= 20.0) && (totalMinutes <= 27.0))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esta venda só poderá ser cancelada dentro dos próximos {0} minutos", Math.Truncate((double) (30.0 - totalMinutes))), TiposMensagem.Informacao);
                    }
                    else if (totalMinutes > 27.0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não pode ser cancelada, pois foi feita há mais de 30 minutos.", TiposMensagem.Informacao);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A PDV number of zero or less means registers from every PDV are included.
        /// </summary>
        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorPeriodo(ProgramasFidelidade programa, DateTime dataInicial, int turnoInicial, DateTime dataFinal, int turnoFinal, int numeroPDV, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos, bool recuperarPagamentosVendas)
        {
            // The period bounds combine movement date and shift. For example, with a start of day
            // D shift 2, a register on day D shift 1 is excluded, day D shift 2 is included, and
            // any shift on a later day is included. The end bound is the mirror image with Lt/Le.
            // Both turns are narrowed to short to match the mapped Turno.
            ICriteria criteria = obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas).Add(Restrictions.Or(Restrictions.Gt("Caixa.DataMovimento", dataInicial), Restrictions.And(Restrictions.Eq("Caixa.DataMovimento", dataInicial), Restrictions.Ge("Caixa.Turno", (short) turnoInicial)))).Add(Restrictions.Or(Restrictions.Lt("Caixa.DataMovimento", dataFinal), Restrictions.And(Restrictions.Eq("Caixa.DataMovimento", dataFinal), Restrictions.Le("Caixa.Turno", (short) turnoFinal))));
            if (numeroPDV > 0)
            {
                criteria.Add(Restrictions.Eq("Caixa.PDV.Id", (short) numeroPDV));
            }
            return Enumerable.ToList<PontuacaoProgramaFidelidade>(criteria.List<PontuacaoProgramaFidelidade>());
        }

        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorPeriodoComEnvioPendente(ProgramasFidelidade programa, DateTime dataInicial, int turnoInicial, DateTime dataFinal, int turnoFinal, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos, bool recuperarPagamentosVendas)
        {
            // Adds SituacaoEnvioNumerico = 0 to the same period bounds used above, with no PDV
            // filter. Results come in ascending Id order so pending scores are returned in the
            // order they were created.
            return Enumerable.ToList<PontuacaoProgramaFidelidade>(obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas).Add(Restrictions.Eq("this.SituacaoEnvioNumerico", (short) 0)).Add(Restrictions.Or(Restrictions.Gt("Caixa.DataMovimento", dataInicial), Restrictions.And(Restrictions.Eq("Caixa.DataMovimento", dataInicial), Restrictions.Ge("Caixa.Turno", (short) turnoInicial)))).Add(Restrictions.Or(Restrictions.Lt("Caixa.DataMovimento", dataFinal), Restrictions.And(Restrictions.Eq("Caixa.DataMovimento", dataFinal), Restrictions.Le("Caixa.Turno", (short) turnoFinal)))).AddOrder(new Order("this.Id", true)).List<PontuacaoProgramaFidelidade>());
        }

        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorPeriodo(ProgramasFidelidade programa, Melnorel.RenlaZa.Data.Caixa caixa, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos, bool recuperarPagamentosVendas)
        {
            // This overload limits the results to one register by Id instead of a date and shift
            // range.
            return Enumerable.ToList<PontuacaoProgramaFidelidade>(obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas).Add(Restrictions.Eq("Caixa.Id", caixa.Id)).List<PontuacaoProgramaFidelidade>());
        }

        /// <summary>
        /// Callers must add their own restrictions after this returns, because their "Caixa.*"
        /// paths depend on the Caixa alias joined here. Every join is an inner join, so a score is
        /// dropped when any requested collection is empty. For example, asking for barcodes
        /// excludes scores whose products have none. The distinct-root transformer collapses the
        /// duplicate root rows that these collection joins produce. Only scores with
        /// SituacaoNumerico = 1 for the given program are kept.
        /// </summary>
        private static ICriteria obterCriteriaPontuacoesFidelidade(ProgramasFidelidade programa, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos, bool recuperarPagamentosVenda)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(PontuacaoProgramaFidelidade)).SetResultTransformer(new DistinctRootEntityResultTransformer()).CreateCriteria("this.ItensPontuacao", "ItensPontuacao", JoinType.InnerJoin).CreateCriteria("this.Venda", "Venda", JoinType.InnerJoin).CreateCriteria("this.Venda.Itens", "ItensVenda", JoinType.InnerJoin);
            if (recuperarProdutos)
            {
                criteria.CreateCriteria("this.Venda.Itens.Produto", "Produto", JoinType.InnerJoin);
            }
            if (recuperarCodigosBarrasProdutos)
            {
                criteria.CreateCriteria("this.Venda.Itens.Produto.CodigosBarras", "CodigosBarrasProduto", JoinType.InnerJoin);
            }
            if (recuperarPagamentosVenda)
            {
                criteria.CreateCriteria("this.Venda.Pagamentos", "Pagamentos", JoinType.InnerJoin);
            }
            criteria.CreateCriteria("this.Venda.Caixa", "Caixa", JoinType.InnerJoin).Add(Restrictions.Eq("this.ProgramaFidelidadeNumerico", (short) programa)).Add(Restrictions.Eq("this.SituacaoNumerico", (short) 1));
            return criteria;
        }

        /// <summary>
        /// Returns true when a registered Cliente or ClienteAvulso (Id &gt; 0) has a valid CNPJ, or
        /// has a valid CPF and is a rural producer. The Cliente is checked first, and if it fails
        /// the ClienteAvulso still gets its own check. A null sale, or a sale with neither client,
        /// returns false.
        /// </summary>
        public static bool VerificarExistenciaPessoaJuridica(Melnorel.RenlaZa.Data.Venda venda)
        {
            if (venda == null)
            {
                return false;
            }
            if ((venda.Cliente == null) && (venda.ClienteAvulso == null))
            {
                return false;
            }
            if ((venda.Cliente != null) && (venda.Cliente.Id > 0))
            {
                if (Util.CNPJValido(venda.Cliente.NumeroCPFCNPJ) || (Util.CPFValido(venda.Cliente.NumeroCPFCNPJ) && venda.Cliente.IsProdutorRural))
                {
                    return true;
                }
            }
            return ((venda.ClienteAvulso != null) && (venda.ClienteAvulso.Id > 0)) && (Util.CNPJValido(venda.ClienteAvulso.NumeroCPFCNPJ) || (Util.CPFValido(venda.ClienteAvulso.NumeroCPFCNPJ) && venda.ClienteAvulso.IsProdutorRural));
        }

        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeVinculadasVenda(Melnorel.RenlaZa.Data.Venda venda)
        {
            // Only scores with at least one ItensPontuacao entry are returned, because of the
            // inner join. The distinct transformer removes the duplicates that the join creates.
            List<PontuacaoProgramaFidelidade> list2 = Enumerable.ToList<PontuacaoProgramaFidelidade>(Sistema.Sessao.CreateCriteria(typeof(PontuacaoProgramaFidelidade)).SetResultTransformer(new DistinctRootEntityResultTransformer()).CreateCriteria("this.ItensPontuacao", "ItensPontuacao", JoinType.InnerJoin).Add(Restrictions.Eq("this.Venda", venda)).List<PontuacaoProgramaFidelidade>());
            if (list2 != null)
            {
                foreach (PontuacaoProgramaFidelidade pontuacao in list2)
                {
                    // Each returned score's Venda is set to the caller's own instance, so later
                    // changes made through the score reach that same object.
                    pontuacao.Venda = venda;
                }
            }
            return list2;
        }

        public static List<ItemVenda> ObterItensValidos(Melnorel.RenlaZa.Data.Venda venda)
        {
            // Keeps only items in the Efetivado state, returned as a new list. The sale's Itens
            // collection is not changed.
            return venda.Itens.Where<ItemVenda>(i => i.Situacao == SituacoesItemVenda.Efetivado).ToList<ItemVenda>();
        }

        /// <summary>
        /// The item is validated as one entity, chosen in this priority order: automation fueling,
        /// then nozzle (Bico), then service, then product by default. The chain of checks (entity,
        /// unit price, quantity, total) stops at the first failure and returns that check's
        /// message.
        /// </summary>
        public static ResultadoMetodo ValidarItemVenda(ItemVenda itemVenda)
        {
            ResultadoMetodo met = new ResultadoMetodo(true);
            TiposEntidadeItemVenda tiposEntidadeItemVenda = TiposEntidadeItemVenda.Produto;
            object obj2 = itemVenda.Produto;
            double num = 0.0;
            if ((itemVenda.AbastecimentoAutomacao != null) && (itemVenda.AbastecimentoAutomacao.Id > 0))
            {
                tiposEntidadeItemVenda = TiposEntidadeItemVenda.AbastecimentoAutomacao;
                // Automation fuelings are validated through an AbastecimentoPendente built from
                // the item's fueling record, not the record itself.
                obj2 = new Melnorel.RenlaZa.Data.AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
            }
            else if ((itemVenda.Bico != null) && (itemVenda.Bico.Id > 0))
            {
                tiposEntidadeItemVenda = TiposEntidadeItemVenda.Bico;
                obj2 = itemVenda.Bico;
            }
            else if ((itemVenda.Servico != null) && (itemVenda.Servico.Id > 0))
            {
                tiposEntidadeItemVenda = TiposEntidadeItemVenda.Servico;
                obj2 = itemVenda.Servico;
            }
            string str = null;
            if (!PDV.ValidarEntidadeItemVenda(tiposEntidadeItemVenda, obj2, ModosIdentificacaoEntidadeItemVenda.NenhumSo_ViaSistema, out str))
            {
                return new ResultadoMetodo(false, str);
            }
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.LogPDV, "Fazendo validações do item - 1");
            }
            // A PrecoEspecial greater than zero takes priority over PrecoUnitario for the price
            // check.
            if (!PDV.ValidarPrecoUnitarioItemVenda(tiposEntidadeItemVenda, obj2, (itemVenda.PrecoEspecial > 0.0) ? itemVenda.PrecoEspecial : itemVenda.PrecoUnitario, num, out str))
            {
                return new ResultadoMetodo(false, str);
            }
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.LogPDV, "Fazendo validações do item - 2");
            }
            if (!PDV.ValidarQuantidadeItemVenda(tiposEntidadeItemVenda, obj2, itemVenda.Quantidade, true, out str))
            {
                return new ResultadoMetodo(false, str);
            }
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.LogPDV, "Fazendo validações do item - 3");
            }
            if (!PDV.ValidarValorTotalItemVenda(tiposEntidadeItemVenda, obj2, itemVenda.ValorTotal, out str))
            {
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, str);
            }
            return met;
        }

        public static bool VerificarSeVendaPossuiAlgumDadoDeClienteConveniadoVeiculo(Melnorel.RenlaZa.Data.Venda venda)
        {
            // Returns true as soon as any of these identifies the customer or vehicle: a
            // price-special client, client or conveniado with Id > 0, a plate, a ClienteAvulso
            // with Id > 0, or a non-blank consumer CPF/CNPJ. A plate of "-" or " - " becomes empty
            // once hyphens are removed and the text is trimmed, so it counts as no plate.
            if ((((venda.ClientePrecoEspecial == null) || (((Melnorel.RenlaZa.Data.Pessoa) venda.ClientePrecoEspecial).Id <= 0)) && ((venda.Cliente == null) || (venda.Cliente.Id <= 0))) && ((venda.Conveniado == null) || (((Melnorel.RenlaZa.Data.Pessoa) venda.Conveniado).Id <= 0)))
            {
                if (((venda.PlacaVeiculo == null) || (venda.PlacaVeiculo.Replace("-", "").Trim().Length <= 0)) && ((venda.ClienteAvulso == null) || (venda.ClienteAvulso.Id <= 0)))
                {
                    return !Util.IsNullOrTrimEmpty(venda.CPF_CNPJ_Consumidor);
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the same rules as VerificarSeVendaPossuiAlgumDadoDeClienteConveniadoVeiculo,
        /// field for field, to a PreConta.
        /// </summary>
        public static bool VerificarSePreContaPossuiAlgumDadoDeClienteConveniadoVeiculo(PreConta preConta)
        {
            if ((((preConta.ClientePrecoEspecial == null) || (((Melnorel.RenlaZa.Data.Pessoa) preConta.ClientePrecoEspecial).Id <= 0)) && ((preConta.Cliente == null) || (preConta.Cliente.Id <= 0))) && ((preConta.Conveniado == null) || (((Melnorel.RenlaZa.Data.Pessoa) preConta.Conveniado).Id <= 0)))
            {
                if (((preConta.PlacaVeiculo == null) || (preConta.PlacaVeiculo.Replace("-", "").Trim().Length <= 0)) && ((preConta.ClienteAvulso == null) || (preConta.ClienteAvulso.Id <= 0)))
                {
                    return !Util.IsNullOrTrimEmpty(preConta.CPF_CNPJ_Consumidor);
                }
            }
            return true;
        }

        internal static Melnorel.RenlaZa.Data.Venda CalcularEncerrantesAbastecimentosSemAutomacao(Melnorel.RenlaZa.Data.Venda venda)
        {
            // This only runs in the PDV app and when Fiscal reports that the calculation is
            // active. Otherwise, the sale is returned unchanged.
            if (CacheDados.ExecutandoAplicativoPDV && Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
            {
                foreach (ItemVenda venda2 in venda.Itens)
                {
                    // Only effective items with a nozzle and no automation fueling are filled in.
                    // An item that already has an encerrante with Id > 0 keeps it, so calling this
                    // again does not recalculate it.
                    if ((((venda2.Situacao == SituacoesItemVenda.Efetivado) && (venda2.Bico != null)) && (venda2.Bico.Id > 0)) && ((venda2.AbastecimentoAutomacao == null) || (venda2.AbastecimentoAutomacao.Id <= 0)))
                    {
                        if ((venda2.EncerranteAbastecimentoSemAutomacao == null) || (venda2.EncerranteAbastecimentoSemAutomacao.Id <= 0))
                        {
                            venda2.EncerranteAbastecimentoSemAutomacao = Abastecimento.PreencherEncerrantesAbastecimentoManual(venda2);
                        }
                    }
                }
            }
            // The same instance passed in is returned, with its items updated in place.
            return venda;
        }

        /// <summary>
        /// Delegates to the two-argument overload, passing true. The venda is passed by ref, so
        /// that overload can replace the caller's reference.
        /// </summary>
        public static void RatearDescontoSubtotalEntreItensCFWin(ref Melnorel.RenlaZa.Data.Venda venda)
        {
            RatearDescontoSubtotalEntreItensCFWin(ref venda, true);
        }
    }
}
