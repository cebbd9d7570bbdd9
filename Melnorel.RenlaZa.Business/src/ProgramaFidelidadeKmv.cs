/*
 * Connects the point of sale to the mileage loyalty program across each sale. Iniciar creates the
 * shared communication object and clears pending cancellations on a separate thread.
 * ExecutarOperacoesInicioVenda, or RecuperarDadosProgramaFidelidadeKmv for a recovered sale, loads
 * the participating products and decides whether a CPF must be asked for. The during-sale methods
 * prompt for the CPF and process redemptions, and ExecutarOperacoesFimVenda registers accrual. All
 * of these share the CPF, the participant list and the recovery flags held in fields, so they
 * depend on being called in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    internal class ProgramaFidelidadeKmv : Data.Interfaces.IProgramaFidelidade, Data.Interfaces.IProgramaFidelidadeKmv
    {
        #region Campos

        /// <summary>
        /// Fixed at KMV and returned unchanged by ObterTipoProgramaFidelidade.
        /// </summary>
        private Data.Enum.ProgramasFidelidade _tipoProgramaFidelidade = Data.Enum.ProgramasFidelidade.KMV;
        /// <summary>
        /// Set only by AplicarRegraSolicitarCpfKmVantagens. DefinirCpfProgramaFidelidade prompts
        /// only while this is true and no CPF is stored.
        /// </summary>
        private bool _solicitarCpfKmVantagens;
        /// <summary>
        /// True between RecuperarDadosProgramaFidelidadeKmv and the next
        /// ExecutarOperacoesInicioVenda. It lets ExecutarOperacoesDuranteVenda(Venda) ask again for
        /// a CPF that recovery could not find.
        /// </summary>
        private bool _vendaRecuperadaPorInterrupcao;
        /// <summary>
        /// Only read while _vendaRecuperadaPorInterrupcao is true, so the start of a new sale does
        /// not need to reset it.
        /// </summary>
        private bool _vendaRecuperadaPossuiItemResgate;
        /// <summary>
        /// Either digits only, when taken from an already informed document, or the raw prompt
        /// input. It is cleared only at the start of a sale.
        /// </summary>
        private string _cpfKmVantagens;
        /// <summary>
        /// Loaded from the database by ObterListaProdutosParticipantesKmv. It stays null until
        /// then, and ItemParticipanteKmv would fail on it.
        /// </summary>
        private List<Data.Kmv> _ProdutosParticipantesKmv;
        /// <summary>
        /// Holds the result of the last ExecutarCancelamentoAcumuloVenda call. It is read by
        /// ExecutarCancelamentoResgateVenda to suppress retries.
        /// </summary>
        private bool _operacaoCacelada = false;
        #endregion

        #region Métodos públicos

        /// <summary>
        /// Always returns a successful result and ignores its arguments. The same holds for the
        /// estorno, EnviarPontuacao and batch or background sending methods that follow.
        /// </summary>
        public Data.ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo EnviarEstornoPontuacao(ref Data.PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo EnviarPontuacao(ref Data.PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo EnviarPontuacaoEmLote(Data.RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV)
        {
            return new Data.ResultadoMetodo(true);
        }
         /// <summary>
         /// Assigned only in Iniciar. Every cancellation, redemption and accrual controller below
         /// receives this same instance, so before Iniciar they are handed null.
         /// </summary>
         private ServicosIpiranga.ServicoKmv.ComunicacaoKmvIpiranga _comunicacaoKmvIpiranga;
         /// <summary>
         /// Sends the accrual request using the participant list and CPF gathered earlier in the
         /// sale. It ignores the item list and the in-progress scoring argument and always returns
         /// null.
         /// </summary>
         public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<ItemVenda> itensPassiveisPontuacao, Data.PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {

            // The controller is disposed as soon as the request has been processed. Nothing from
            // it is kept on this object.
            using (Business.ServicosIpiranga.ServicoKmv.ControleAcumuloKmv RegistrarAcumulo = new ServicosIpiranga.ServicoKmv.ControleAcumuloKmv(_ProdutosParticipantesKmv, _cpfKmVantagens))
            {
                RegistrarAcumulo.ComunicacaoKmvIpiranga = _comunicacaoKmvIpiranga;
                RegistrarAcumulo.ProcessarRequisicaoAcumuloKMV(venda);
            }
           
            return null;

        }

        /// <summary>
        /// Recupera os dados necessários para execução do programa de fidelidade para vendas recuperadas por interrupção
        /// </summary>
        /// <param name="venda"></param>
        public void RecuperarDadosProgramaFidelidadeKmv(Data.Venda venda)
        {
            // A null sale or one with no items leaves every field untouched, including any CPF
            // from an earlier sale.
            if (venda == null || venda.Itens.Count == 0)
                return;

            _vendaRecuperadaPorInterrupcao = true;
            _vendaRecuperadaPossuiItemResgate = false;
            bool possuiItemAcumulo = false;
            //Obtém a lista de produtos participantes de kmv
            ObterListaProdutosParticipantesKmv();

            //Identifica se a venda possui dados gerados para resgate já processados
            using (Business.ServicosIpiranga.ServicoKmv.ControleResgateKmv Resgate = new ServicosIpiranga.ServicoKmv.ControleResgateKmv(_ProdutosParticipantesKmv, _cpfKmVantagens))
            {
                // Redemption and accrual detection both need the freshly loaded participant list.
                // That is why the list is reloaded before these two checks.
                _vendaRecuperadaPossuiItemResgate = Resgate.VendaPossuiItensParaResgate(venda);
            }

            using (Business.ServicosIpiranga.ServicoKmv.ControleAcumuloKmv Acumulo = new ServicosIpiranga.ServicoKmv.ControleAcumuloKmv(_ProdutosParticipantesKmv, _cpfKmVantagens))
            {
                possuiItemAcumulo = Acumulo.VendaPossuiItensParaAcumulo(venda);
            }


            //caso a venda não possua nenhum item de resgate,não realiza nenhuma operação
            if (!_vendaRecuperadaPossuiItemResgate && !possuiItemAcumulo)
                return;



            //Recupera o CPF que já pode ter sido processado ao menos uma vez
            RecuperarCpfKmVantagens(venda);

            //Verifica se o CPF foi localizado associado a venda e solicita o CPF ao usuário caso não tenha sido
            if (Util.IsNullOrEmpty(_cpfKmVantagens) && (possuiItemAcumulo || _vendaRecuperadaPossuiItemResgate))
            {
                //Verificar se ntem cliente localizado na venda antes de continuar
                if (venda.Cliente == null)
                    AplicarRegraSolicitarCpfKmVantagens(string.Empty);
                else
                    AplicarRegraSolicitarCpfKmVantagens(venda.Cliente.NumeroCPFCNPJ);

                if (_solicitarCpfKmVantagens && string.IsNullOrEmpty(_cpfKmVantagens))
                    DefinirCpfProgramaFidelidade();
            }

        }

        /// <summary>
        /// Recupera o CPF utilizado na última comunicação da venda
        /// </summary>
        /// <param name="venda"></param>
        private void RecuperarCpfKmVantagens(Data.Venda venda)
        {

            // Only the first accrual record with status "P" for this sale is used. Its CPF becomes
            // the current one, and that accrual is then cancelled by its ID.
            IppKmvAcumulo ippKmvAcumulo = Sistema.Sessao.QueryOver<IppKmvAcumulo>()
                .Where(p => p.CodPedido == venda.Id && p.StatusProcessamento == "P").List().FirstOrDefault();
            IppKmvResgate ippKmvResgate; 
            if (ippKmvAcumulo != null)
            {
                _cpfKmVantagens = ippKmvAcumulo.CpfConsumidor;
                using (Business.ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv cancelamento = new ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv(_comunicacaoKmvIpiranga))
                {
                    cancelamento.ExecutarCancelamentoAcumuloPorID(ippKmvAcumulo.Id);
                }

            }
            else
            {
                // With no such accrual record, a redemption record with status "P" supplies the
                // CPF. That redemption is not cancelled.
                ippKmvResgate = Sistema.Sessao.QueryOver<IppKmvResgate>()
               .Where(p => p.CodPedido == venda.Id && p.StatusProcessamento == "P").List().FirstOrDefault();
                if (ippKmvResgate != null)
                {
                    
                        _cpfKmVantagens = ippKmvResgate.CpfConsumidor;
                    
           
                }
            }
        }

        /// <summary>
        /// Resets per-sale state and reloads the participants, then decides whether to ask for a
        /// CPF. The return value is always null, because respostaPontuacao is never assigned.
        /// </summary>
        public Data.PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            Data.PontuacaoProgramaFidelidade respostaPontuacao = null;

            //Limpa o CPF do cliente
            _cpfKmVantagens = null;
            _vendaRecuperadaPorInterrupcao = false;

            //Obtém a lista de produtos participantes de kmv
            ObterListaProdutosParticipantesKmv();

            //Analisa se solicita o CPF para o cliente no início da venda
            AplicarRegraSolicitarCpfKmVantagens(cpfCnpj_jaInformado);

            return respostaPontuacao;
        }

        private void ObterListaProdutosParticipantesKmv()
        {
            // Validity is checked against the database server's clock, not the terminal's. The
            // range is half-open: an entry whose Vigencia_Fim equals the current time is already
            // excluded.
            DateTime dataAtual = Sistema.ObterDataHoraAtualServidorFirebird();
            _ProdutosParticipantesKmv = Sistema.Sessao.QueryOver<Kmv>()
                    .Where(p => p.Vigencia_Ini <= dataAtual && p.Vigencia_Fim > dataAtual).List().ToList();

        }

        /// <summary>
        /// When the profile value is exactly "s", a CPF is always requested, even if a valid
        /// document was already informed, and nothing is stored. Otherwise a valid informed CPF is
        /// kept as digits only, and an invalid or absent one turns the request on.
        /// </summary>
        private void AplicarRegraSolicitarCpfKmVantagens(string cpfCnpj_jaInformado)
        {
            //Verifica se irá solicitar o CPF ao operador
            _solicitarCpfKmVantagens = Data.LeituraPerfis.LerValorPerfilGenerico((Data.Enum.PerfisLogicos)Data.Enum.PerfisLogicos.PF_SoliciteCpfDonaVantagens) == "s";

            if (_solicitarCpfKmVantagens)
            {
            }
            else //Caso o cpf já tenha sido informado preenche o valor na variável
            {
                _solicitarCpfKmVantagens = !Util.CPFValido(cpfCnpj_jaInformado);
                if (!_solicitarCpfKmVantagens)
                {
                    _cpfKmVantagens = Util.ObterApenasNumeros(cpfCnpj_jaInformado);
                }
            }
        }

        /// <summary>
        /// Identifca se um determinado item da venda é participante do programa Km de vantagens
        /// </summary>
        /// <param name="itemVenda"></param>
        /// <returns></returns>
        public bool ItemParticipanteKmv(ItemVenda itemVenda)
        {

            // Collects every code that could identify the item: all product barcodes plus the
            // mapped fuel code. An item with neither yields an empty list and counts as not
            // participating.
            List<string> codBarras = new List<string>();

            if (itemVenda.Produto != null)
            {
                foreach (CodigoBarraProduto cp in itemVenda.Produto.CodigosBarras)
                {
                    codBarras.Add(cp.CodigoBarra);
                }
            }

            if (itemVenda.Combustivel != null)
            {
                // The fuel code lookup builds a ControleKmv with a null argument and disposes it
                // right away. A blank result adds nothing.
                using (Business.ServicosIpiranga.ServicoKmv.Utils.ControleKmv utilitarios = new ServicosIpiranga.ServicoKmv.Utils.ControleKmv(null))
                {
                    string CurCodigoCombustivelIppQtde = utilitarios.ObterCodigoCombustivelIpiranga(itemVenda.Combustivel.Id);
                    if (!Util.IsNullOrTrimEmpty(CurCodigoCombustivelIppQtde))
                        codBarras.Add(CurCodigoCombustivelIppQtde);
                }
            }

            // Matches when any candidate code equals a participant's Produto. For example,
            // barcodes A and B match a participant whose Produto is B.
            if (codBarras.Count == 0)
                return false;
            else
                return _ProdutosParticipantesKmv.Any(p => codBarras.Contains(p.Produto));
        }

        /// <summary>
        /// Prompts only for participating items. DefinirCpfProgramaFidelidade returns at once once
        /// a CPF is stored, so later items in the same sale do not prompt again.
        /// </summary>
        public void ExecutarOperacoesDuranteVenda(ItemVenda itemVenda)
        {
            if (!ItemParticipanteKmv(itemVenda))
                return;

            DefinirCpfProgramaFidelidade();
        }

        public void ExecutarOperacoesDuranteVenda(Data.Venda venda)
        {
            //Caso a venda tenha sido interrompida e o CPF ainda não foi localizado e se não for regra continuar, solicita o CPF do cliente
            if (_vendaRecuperadaPorInterrupcao && Util.IsNullOrEmpty(_cpfKmVantagens))
            {
                // For a recovered sale with redemptions but no CPF, the rule is reapplied with an
                // empty string. This means no previously informed document is reused before
                // prompting.
                if (_vendaRecuperadaPossuiItemResgate ) //deverá ser solicitado o cpf novamente para a continuação
                {
                    AplicarRegraSolicitarCpfKmVantagens(string.Empty);
                    DefinirCpfProgramaFidelidade();
                }
            }

            // The redemption controller is created even for an empty sale. The early return inside
            // the using block still disposes it.
            using (Business.ServicosIpiranga.ServicoKmv.ControleResgateKmv Resgate = new ServicosIpiranga.ServicoKmv.ControleResgateKmv(_ProdutosParticipantesKmv, _cpfKmVantagens))
            {
                if (venda.Itens.Count == 0)
                    return;

                Resgate.ComunicacaoKmvIpiranga = _comunicacaoKmvIpiranga;
                Resgate.ProcessarRequisicaoResgateKmv(venda);
            }
        }

        /// <summary>
        /// If retry is requested but the last accrual cancellation returned true, the retry is
        /// turned off. This only works when ExecutarCancelamentoAcumuloVenda runs first.
        /// </summary>
        public void ExecutarCancelamentoResgateVenda(int vendaID, int pdvId, int empresaId, bool tentarNovamente)
        {
            using (Business.ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv cancelamento = new ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv(_comunicacaoKmvIpiranga))
            {
                if (tentarNovamente && _operacaoCacelada)
                    tentarNovamente = !_operacaoCacelada;
                cancelamento.ExecutarCancelamentoResgateVenda(vendaID, pdvId, empresaId, tentarNovamente);
            }
        }
        /// <summary>
        /// Overwrites _operacaoCacelada on every call. Only this method changes the flag after
        /// construction.
        /// </summary>
        public void ExecutarCancelamentoAcumuloVenda(int vendaID, int pdvId, int empresaId, bool tentarNovamente)
        {
            using (Business.ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv cancelamento = new ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv(_comunicacaoKmvIpiranga))
            {
                _operacaoCacelada = cancelamento.ExecutarCancelamentoAcumuloVenda(vendaID, pdvId, empresaId, tentarNovamente);
            }
        }
        /// <summary>
        /// After cancelling the item's redemption, the total is recalculated for the sale currently
        /// held by PDV, not for one looked up from itemVendaId.
        /// </summary>
        public void ExecutarCancelamentoResgateItem(int itemVendaId)
        {
            using (Business.ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv cancelamento = new ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv(_comunicacaoKmvIpiranga))
            {
                cancelamento.ExecutarCancelamentoResgateItem(itemVendaId);
                cancelamento.RecalcularValorTotalVenda(PDV.VendaAtual);
            }

        }

        /// <summary>
        /// Loops until a valid CPF is entered or the operator confirms cancelling. Cancelling
        /// leaves _cpfKmVantagens empty, so a later call prompts again.
        /// </summary>
        public void DefinirCpfProgramaFidelidade()
        {
            //Caso já tenha cpf informado retorna
            if (!Util.IsNullOrTrimEmpty(_cpfKmVantagens))
                return;

            //Caso não tenha que solicitar o cpf do cliente retorna
            if (!_solicitarCpfKmVantagens)
            {
                return;
            }

            //Verifica se o CPF solicitado novamente deve ter correção realizada
            bool solictarCpfNovamente = false;

            //Solicita o CPF do cliente
            do
            {
                Data.Interfaces.RetornoComunicacaoUsuario retorno = Data.CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Km de vantagens", "Quilômetros de vantagens!\r\nDigite o CPF do cliente:", false, 0, null, null, 1, 11, true, false, null, true);
                //Caso tenha respondido sim a solicitação para cancelar esta operação
                if (retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.Confirmar)
                {
                    //Verifica se deseja cancelar todo o processo
                    solictarCpfNovamente = !Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", Data.Enum.TiposMensagem.Informacao);
                }
                else
                {
                    if (Util.IsNullOrTrimEmpty(retorno.Conteudo.ToString()))
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Digite o CPF do cliente!", Data.Enum.TiposMensagem.Atencao);
                        solictarCpfNovamente = true;
                    }
                    else if (!Util.CPFValido(retorno.Conteudo.ToString()))
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF informado é inválido!", Data.Enum.TiposMensagem.Atencao, "Km de vantagens");
                        solictarCpfNovamente = true;
                    }
                    else //Caso o CPF tenha sido informado corretamente
                    {
                        // The raw prompt content is stored, without the digit filtering used for
                        // an already informed document.
                        _cpfKmVantagens = retorno.Conteudo.ToString();
                        solictarCpfNovamente = false;
                    }
                }



            } while (solictarCpfNovamente);
        }

        /// <summary>
        /// Inicia a comunicação com o Kmv Ipiranga e executa em segundo plano os cancelamentos pendentes.
        /// </summary>
        /// <returns></returns>
        public Data.ResultadoMetodo Iniciar()
        {

            // Each call replaces the shared communication object. Controllers already created keep
            // the instance they were given.
            _comunicacaoKmvIpiranga = new ServicosIpiranga.ServicoKmv.ComunicacaoKmvIpiranga();
           
            // The thread is not marked as background, so it can keep the process alive until the
            // pending cancellations finish. It runs at the same time as sale operations on the
            // same communication object.
            System.Threading.Thread ThreadCancelamentos = new System.Threading.Thread(_ExecutarCancelamentosPendentes);
            ThreadCancelamentos.Start();
            return new Data.ResultadoMetodo(true);

        }


        /// <summary>
        /// Runs the three kinds of pending cancellations in a fixed order on one controller: sale
        /// accruals, sale redemptions, then individual redeemed items.
        /// </summary>
        private void _ExecutarCancelamentosPendentes()
        {

            using (Business.ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv cancelamento = new ServicosIpiranga.ServicoKmv.ControleCancelamentoKmv(_comunicacaoKmvIpiranga))
            {
                cancelamento.ExecutarCancelamentoAcumuloVendaPendentes();
                cancelamento.ExecutarCancelamentoResgateVendaPendentes();
                cancelamento.ExecutarCancelamentoResgateItensPendentes();
            }
        }
        #endregion

        #region Impressão cupom

        public string ObterNomeFantasia()
        {
            return "Km de vantagens";
        }

        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            return null;
        }

        /// <summary>
        /// Redemption lines are printed before accrual lines. The result is null, never an empty
        /// list, when neither exists or when reading them fails; failures are logged.
        /// </summary>
        public List<string> ObterInformacoesImpressaoCupomFiscal(Data.Venda venda)
        {
            if (venda == null)
                return null;
            try
            {
                
                List<string> ImpResgate = new List<string>();
                List<string> ImpAcumulo = new List<string>();
                List<string> ImpressaoKmv = new List<string>();

                ImpResgate = ObterDadosImpressaoResgateKmv(venda);
                ImpAcumulo = ObterDadosImpressaoAcumuloKmv(venda);

                if (!Util.IsNullOrEmpty(ImpResgate))
                    ImpressaoKmv.AddRange(ImpResgate);
                if (!Util.IsNullOrEmpty(ImpAcumulo))
                    ImpressaoKmv.AddRange(ImpAcumulo);


                if (!Util.IsNullOrEmpty(ImpressaoKmv))
                    return ImpressaoKmv;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "Falha ao obter dados de pontuação para impressão do cupom: " + Util.GetExceptionDetails(ex));
                return null;
            }

            return null;
        }

        /// <summary>
        /// Uses the first accrual record with status "P" for the sale and produces two lines: the
        /// kilometres accrued, then the balances in kilometres and reais.
        /// </summary>
        private List<string> ObterDadosImpressaoAcumuloKmv(Data.Venda venda)
        {
            IppKmvAcumulo ippKmvAcumulo = Sistema.Sessao.QueryOver<IppKmvAcumulo>()
                .Where(p => p.CodPedido == venda.Id && p.StatusProcessamento == "P").List().FirstOrDefault();
            if (ippKmvAcumulo != null)
            {
                List<string> ImpressaoKmv = new List<string>()
                {
                    string.Format("KM Acumulados: {0}", ippKmvAcumulo.ValorAcumulado),
                    string.Format("Saldo em KM: {0}  Saldo em R$: {1}", ippKmvAcumulo.SaldoKmv, ippKmvAcumulo.SaldoReais)
                };
                return ImpressaoKmv;
            }
            else
                return null;
        }

        /// <summary>
        /// Totals ValorResgatado over the items with status "P", counting null as 0. For example,
        /// 10, null and 5 give 15. The balances come from the last such item that has SaldoKmv, in
        /// collection order.
        /// </summary>
        private List<string> ObterDadosImpressaoResgateKmv(Data.Venda venda)
        {
            IppKmvResgate ippKmvResgate = Sistema.Sessao.QueryOver<IppKmvResgate>()
            .Where(p => p.CodPedido == venda.Id && p.StatusProcessamento == "P" ).List().FirstOrDefault();
            IppKmvResgateItens itensResgate;
            if (ippKmvResgate != null)
            {
                if (ippKmvResgate.Itens.Count == 0) return null;
                
                double? totalKmResgatado = ippKmvResgate.Itens
                                      .Where(x => x.StatusResgate == "P")
                                      .Sum(x => x.ValorResgatado ?? 0);

                itensResgate = ippKmvResgate.Itens.Where(p => p.StatusResgate == "P" && p.SaldoKmv.HasValue).LastOrDefault();

                // Without any "P" item that carries SaldoKmv, nothing is printed, even when
                // kilometres were redeemed.
                if (itensResgate != null && totalKmResgatado.HasValue)
                {
                    List<string> ImpressaoKmv = new List<string>()
                    {
                        string.Format("KM Resgatados: {0}", totalKmResgatado),
                        string.Format("Saldo em KM: {0}  Saldo em R$: {1}", itensResgate.SaldoKmv, itensResgate.SaldoReais)
                    };
                    return ImpressaoKmv;
                }
             
            }
            return null;
        }
        #endregion
        #region métodos inerentes
        public Data.Enum.ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return _tipoProgramaFidelidade;
        }
        #endregion

        /// <summary>
        /// Always reports a valid configuration without reading any settings.
        /// </summary>
        public Data.ResultadoMetodo ValidarConfiguracao()
        {
            return new Data.ResultadoMetodo(true);
        }
    }
}
