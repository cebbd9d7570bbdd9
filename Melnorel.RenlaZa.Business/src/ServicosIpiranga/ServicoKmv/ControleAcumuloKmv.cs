/*
 * Decides whether a sale earns KMV points, builds the accumulation payload, sends it and keeps a
 * tracking record. ProcessarRequisicaoAcumuloKMV drives the flow. DefinirAcumuloItens sets the
 * shared _vendaPossuiItemParaAcumulo flag, PermiteExecutarAcumulo also requires a consumer CPF,
 * ObterDadosAcumulo assembles the header, accumulation type and cart, and GravarDadosKmvAcumulo
 * reuses a tracking record or queues a new one. Sending repeats while ProcessarRespostaAcumuloKmv
 * asks for a retry, and each retry gets a new NsuOrigem. The queued insert in _comandosDB is
 * committed only after a success or a 422 answer.
 */
using Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Utils;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Acumulo;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv
{
    public class ControleAcumuloKmv : ControleKmv, IDisposable
    {
        /// <summary>
        /// Created fresh on each processing run. It holds the insert queued by
        /// GravarDadosKmvAcumulo until the response decides whether it is committed.
        /// </summary>
        private List<ComandoBD> _comandosDB;
        private bool _vendaPossuiItemParaAcumulo;
        /// <summary>
        /// The constructor does not set this field, so the caller must assign it before
        /// ProcessarRequisicaoAcumuloKMV sends anything.
        /// </summary>
        public ComunicacaoKmvIpiranga ComunicacaoKmvIpiranga;
        private string _cpfKmVantagens;

        #region Construtores

        public ControleAcumuloKmv(List<Kmv> produtosParticipantesKmv, string cpfKmVantagens) : base(produtosParticipantesKmv)
        {
            _cpfKmVantagens = cpfKmVantagens;
        }

        #endregion Construtores

        #region Metodos

        public void ProcessarRequisicaoAcumuloKMV(Data.Venda venda)
        {
            // Must run first, because PermiteExecutarAcumulo reads the flag that this call sets.
            DefinirAcumuloItens(venda);

            if (!PermiteExecutarAcumulo()) return;

            // Has to exist before GravarDadosKmvAcumulo runs, since that method adds to it.
            _comandosDB = new List<ComandoBD>();
            try
            {
                var dadosAcumulo = ObterDadosAcumulo(venda);
                // An empty cart, for example when every participating item is cancelled or already
                // redeemed, stops here before any record is queued.
                if (dadosAcumulo == null || dadosAcumulo.Carrinho.Itens.Count == 0) return;

                // When a record for this order already exists it is returned without queuing an
                // insert.
                var dadosIppKmvAcumulo = GravarDadosKmvAcumulo(venda, dadosAcumulo);
                var processarRespostaAcumuloKmv = new ProcessarRespostaAcumuloKmv(dadosIppKmvAcumulo);
                HttpResponseMessage responseMessage = null;
                do
                {
                    // Cleared before each attempt, so only the latest response can ask for another
                    // round.
                    processarRespostaAcumuloKmv.RetentarEnviarAcumuloKmv = false;
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando acúmulo Km de vantagens");
                    // Runs the async send synchronously. A null result from a token or send
                    // failure is passed on as it is.
                    responseMessage = ComunicacaoKmvIpiranga.EnviarAcumuloKmv(dadosAcumulo).GetAwaiter().GetResult();
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    processarRespostaAcumuloKmv.ProcessarRespostaKmv(responseMessage);
                    // Before a retry, a newly generated NsuOrigem is written to both the payload
                    // and the record so the two stay equal.
                    if (processarRespostaAcumuloKmv.RetentarEnviarAcumuloKmv)
                        AtualizarNsuOrigemAcumulo(dadosAcumulo, dadosIppKmvAcumulo);
                } while (processarRespostaAcumuloKmv.RetentarEnviarAcumuloKmv);

                // HttpStatusCode is an int-backed enum, so GetHashCode yields the numeric code. A
                // 2xx or 422 answer commits the queued record, and any other status discards it.
                // If the loop ends with a null response, this line throws and the catch below logs
                // it without saving anything.
                if (responseMessage.IsSuccessStatusCode || responseMessage.StatusCode.GetHashCode() == 422)
                    DAO.ExecutarComandosTransacionados(_comandosDB);
            }
            catch (Exception ex)
            {
                // Hides the status message in case the failure happened while it was being shown.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                Util.GerarLog(TiposLog.Erro, $"Falha ao processar dados do cupom {venda.Id.ToString()} para envio de acúmulo Kmv: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Collects every barcode of the sale's products plus the Ipiranga code of each fuel, then
        /// sets the flag when some Tipo 1 participant of the current company has a matching
        /// Produto. For example, a product coded 789 sets the flag only if such a participant has
        /// Produto 789. Cancelled items still count at this stage and are filtered out later in
        /// ObterItensAcumuloKmv.
        /// </summary>
        public void DefinirAcumuloItens(Data.Venda venda)
        {
            var codBarras = new List<string>();

            foreach (ItemVenda itemVenda in venda.Itens)
            {
                if (itemVenda.Produto != null)
                {
                    foreach (var codBarraProduto in itemVenda.Produto.CodigosBarras)
                    {
                        codBarras.Add(codBarraProduto.CodigoBarra);
                    }
                }

                if (itemVenda.Combustivel != null)
                {
                    var codBarraCombustivel = ObterCodigoCombustivelIpiranga(itemVenda.Combustivel.Id);
                    if (!Util.IsNullOrTrimEmpty(codBarraCombustivel))
                        codBarras.Add(codBarraCombustivel);
                }
            }

            _vendaPossuiItemParaAcumulo = ProdutosParticipantesKmv.Any(p => codBarras.Contains(p.Produto) && p.Tipo == 1 && p.Empresa_Id == Sistema.IdEmpresa);
        }

        public bool VendaPossuiItensParaAcumulo(Data.Venda venda)
        {
            DefinirAcumuloItens(venda);
            return _vendaPossuiItemParaAcumulo;
        }

        /// <summary>
        /// Keeps the payload and the persisted record on the same NsuOrigem after a new one is
        /// generated.
        /// </summary>
        private void AtualizarNsuOrigemAcumulo(AcumuloKmv dadosAcumuloKmv, IppKmvAcumulo dadosIppKmvAcumulo)
        {
            dadosAcumuloKmv.Acumulo.NsuOrigem = GerarNovoNsuOrigem();

            dadosIppKmvAcumulo.NsuOrigem = dadosAcumuloKmv.Acumulo.NsuOrigem;
        }

        private IppKmvAcumulo GravarDadosKmvAcumulo(Data.Venda venda, AcumuloKmv dadosAcumuloKmv)
        {
            // Looks for a record with the same order and PDV whose status is none of C, Q or A. A
            // match is reused as it is, and nothing new is queued.
            var acumuloLivroExistente = Sistema.Sessao.QueryOver<IppKmvAcumulo>().Where(p => p.CodPedido == venda.Id
                && p.PdvId == venda.Caixa.PDV.Id && p.StatusProcessamento != "C"
                && p.StatusProcessamento != "Q" && p.StatusProcessamento != "A").SingleOrDefault();

            if (acumuloLivroExistente != null)
            {
                return acumuloLivroExistente;
            }
            else
            {
                // A new record starts with status A and the payload's first NsuOrigem. It is only
                // queued here and gets written later if the response allows it.
                var ippKmvAcumulo = new IppKmvAcumulo()
                {
                    EmpresaId = Sistema.IdEmpresa,
                    PdvId = venda.Caixa.PDV.Id,
                    CodPedido = venda.Id,
                    CpfConsumidor = _cpfKmVantagens,
                    NsuOrigem = dadosAcumuloKmv.Acumulo.NsuOrigem,
                    DataInclusao = Sistema.ObterDataHoraAtualServidorFirebird(),
                    StatusProcessamento = "A"
                };
                _comandosDB.Add(new ComandoBD() { Objeto = ippKmvAcumulo, TipoComando = TipoComandoBD.Inserir });
                return ippKmvAcumulo;
            }
        }

        private bool PermiteExecutarAcumulo()
        {
            // Requires both a participating item and a non-blank consumer CPF.
            return _vendaPossuiItemParaAcumulo && !Util.IsNullOrTrimEmpty(_cpfKmVantagens);
        }

        private AcumuloKmv ObterDadosAcumulo(Data.Venda venda)
        {
            // The value read here becomes CodigoInternoIpirangaAbadi. When it is empty,
            // accumulation is skipped with a log entry.
            var codigoPontoVendaAbadi = Sistema.LerParametroEmpresa(286);
            if (Util.IsNullOrEmpty(codigoPontoVendaAbadi))
            {
                Util.GerarLog(TiposLog.KmVantagens, "Código Ponto de Venda Abadi não definido! Não será possível realizar o Acúmulo de KMV.");
                return null;
            }
            try
            {
                // VipCPF carries the attendant's document digits, not the consumer's. When the
                // sale's attendant has no digits, the employee is reloaded from the session by
                // Codigo.
                var cpfFuncionario = Util.ObterApenasNumeros(venda.FuncionarioAtendente.NumeroCPFCNPJ).ToString();

                if (Util.IsNullOrEmpty(cpfFuncionario))
                {
                    var funcionario = Sistema.Sessao.QueryOver<Data.Funcionario>().Where(p => p.Codigo ==venda.FuncionarioAtendente.Codigo).List().FirstOrDefault();
                    cpfFuncionario = Util.ObterApenasNumeros(funcionario.NumeroCPFCNPJ).ToString();
                }

                // DataTerminal uses the database server's clock with a literal Z appended, and no
                // time zone conversion happens here. Any exception while building is logged below
                // and yields null, which the caller treats as nothing to send.
                var dadosAcumuloKmv = new AcumuloKmv()
                {
                    CodigoInternoIpirangaAbadi = Util.ToInt32(codigoPontoVendaAbadi),
                    CodigoPedido = venda.Id.ToString(),
                    CodigoPdv = venda.Caixa.PDV.Id.ToString(),
                    VipCPF = cpfFuncionario,
                    DataTerminal = Sistema.ObterDataHoraAtualServidorFirebird().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                    Acumulo = new Acumulo()
                    {
                        NsuOrigem = GerarNovoNsuOrigem(),
                        tipoAcumulo = ObterTipoAcumulo(venda)
                    },
                    Carrinho = ObterDadosCarrinhoAcumulo(venda)
                };
                return dadosAcumuloKmv;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.KmVantagens, "Falha ao gerar dados para Acúmulo: " + Util.GetExceptionDetails(ex));
                return null;
            }
        }

        /// <summary>
        /// Picks the type by priority over all participating items, cancelled or not. Any L gives
        /// 2, otherwise any P gives 1, otherwise any J gives 3, and otherwise the result is 1. For
        /// example, items with Negocio P and L yield 2.
        /// </summary>
        private int ObterTipoAcumulo(Data.Venda venda)
        {
            List<Kmv> itensAcumuloKmv = ObterListaItensAcumuloKmv(venda);

            if (itensAcumuloKmv.Any(p => p.Negocio == "L"))
                return 2;
            else if (itensAcumuloKmv.Any(p => p.Negocio == "P"))
                return 1;
            else if (itensAcumuloKmv.Any(p => p.Negocio == "J"))
                return 3;
            else return 1;
        }

        private List<Kmv> ObterListaItensAcumuloKmv(Data.Venda venda)
        {
            var itensParaAcumulo = new List<Kmv>();
            foreach (ItemVenda itemVenda in venda.Itens)
            {
                // Uses the same lookup with 1 as ObterItensAcumuloKmv, but without its redemption,
                // cancellation and time checks.
                var produtoKmVantagem = ObterProdutoKmv(itemVenda, 1);
                if (produtoKmVantagem != null)
                    itensParaAcumulo.Add(produtoKmVantagem);
            }

            return itensParaAcumulo;
        }

        private AcumuloCarrinho ObterDadosCarrinhoAcumulo(Data.Venda venda)
        {
            string numeroTelefoneCliente = null;
            if (venda.Cliente != null)
            {
                if (venda.Cliente.Telefones.Count > 0)
                {
                    // Only the first phone is used, and only when it has exactly 10 digits. For
                    // example, (11) 3456-7890 becomes 1134567890 and is sent, while an 11-digit
                    // number is replaced with null.
                    numeroTelefoneCliente = Util.ObterApenasNumeros(venda.Cliente.ObterTelefone(0).NumeroTelefone);
                    if (!(numeroTelefoneCliente.Length == 10))
                        numeroTelefoneCliente = null;
                }
            }

            var dadosAcumuloCarrinho = new AcumuloCarrinho()
            {
                Consumidor = new AcumuloConsumidor()
                {
                    Cpf = _cpfKmVantagens,
                    NumeroTelefone = numeroTelefoneCliente
                },
                Itens = ObterItensAcumuloKmv(venda)
            };
            return dadosAcumuloCarrinho;
        }

        private bool AbastecimentoValidoPontuacaoKmv(ItemVenda produtoVenda)
        {
            // Items without an automation fueling record always qualify.
            if (produtoVenda.AbastecimentoAutomacao == null)
                return true;
            else
            {
                int tempoLimiteValidadeAbastecIpiranga = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoLimiteValidadeAbastecimentoKmvIpiranga));
                // An automated fueling counts only when the profile limit is positive and fewer
                // minutes than that limit have passed. With a limit of 30, a fueling 20 minutes
                // old qualifies and one 45 minutes old does not, and a limit of 0 rejects them
                // all.
                return tempoLimiteValidadeAbastecIpiranga > 0 && DateTime.Now.Subtract(produtoVenda.AbastecimentoAutomacao.DataHora).TotalMinutes < tempoLimiteValidadeAbastecIpiranga;
            }
        }


        private List<AcumuloItens> ObterItensAcumuloKmv(Data.Venda venda)
        {
            var listaItensAcumulo = new List<AcumuloItens>();

            foreach (ItemVenda itemVenda in venda.Itens)
            {
                var produtoKmVantagem = ObterProdutoKmv(itemVenda, 1);
                // An item is sent only if it participates, has not already been redeemed, is not
                // cancelled and, for automated fuel, is still within the time limit.
                var participanteKmv = produtoKmVantagem != null && !ItemJaResgatado(itemVenda.Id) && !itemVenda.Cancelado && AbastecimentoValidoPontuacaoKmv(itemVenda);
                if (participanteKmv)
                {
                    // The unit price is rounded to two decimals, so 5.379 becomes 5.38, while the
                    // quantity is sent unrounded.
                    var item = new AcumuloItens()
                    {
                        CodigoInternoProdutoIpiranga = produtoKmVantagem.Produto,
                        Nome = itemVenda.DescricaoItem,
                        Quantidade = itemVenda.Quantidade,
                        Valor = Math.Round(itemVenda.PrecoUnitario, 2)
                    };

                    listaItensAcumulo.Add(item);
                }
            }

            return listaItensAcumulo;
        }

        #endregion Metodos

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// Clears and releases the queued command list the first time it runs, and later calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (!Util.IsNullOrEmpty(_comandosDB))
                    {
                        _comandosDB.Clear();
                        _comandosDB = null;
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
