/*
 * Sets up a test station as a SAT till with SiTef card payment. It saves a tank, pump, nozzle,
 * card manager and SAT, then opens the till and records a pending fuelling for card 7001. That
 * fuelling goes through VendaAuto's self-service steps in order: a pre-account is made and tied to
 * the card's ficha, read back by the card, and turned into the current sale. The card transaction
 * and the payment are added by hand with scripted operator answers, and the finished sale is
 * checked in the database with its CF-e XML. Last, a refused cancellation must leave the fuelling
 * alone, and two fuellings requested together must end up in one pre-account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The self-service (PAA, 014 PAA.xaml.cs) sale of a fuelling on a SAT till: the kiosk's pre-account of the
    /// customer's card (VendaAuto.PrecontaTotem), read from the card (LeituraRFID) and written off into the sale
    /// as PAA's payment step does it (AddPayment, PreencherVendaAtual, tratarBaixaFichaPreConta), paid by
    /// credit card through the SiTef and finished with its CF-e (VendaAuto.VendaPagamento).
    /// </summary>
    public class AutoatendimentoTestes
    {
        [Fact]
        public void AbastecimentoDaPreContaDoCartaoViraItemDaVendaDoAutoatendimento() => PostoTeste.NoPrograma(() =>
        {
            // An empty SAT_Tanca.dll is written beside the test binaries only when none is there.
            // Unlike the CliSiTef files below, it is never deleted.
            string arquivoFabricante = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SAT_Tanca.dll");
            if (!File.Exists(arquivoFabricante))
                File.WriteAllBytes(arquivoFabricante, new byte[0]);
            // Each pair sets a logical profile value on the station: the till type, SAT CF-e as
            // the fiscal document, Tanca as the SAT maker, the TEF settings and the company code.
            var posto = new PostoTeste("i24_paa", (PerfisLogicos.DefinicaoTipoPDV, "0"), (PerfisLogicos.TIPO_PONTO_VENDA, "s"),
                (PerfisLogicos.TipoDocumentoFiscal, Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT).ToString()), (PerfisLogicos.FabricanteSAT, ((int)FabricanteSAT.Tanca).ToString()),
                (PerfisLogicos.UtilizarTEFHeHs, "s"), (PerfisLogicos.TEF_DEDICADO_SERVER_CONFIG_PATH, "localhost"), (PerfisLogicos.CNPJ_CODIGO_EMPRESA, "00000000"));
            VendaTestes.CadastrarGrupoProdutos();
            // The same card number is used for every fuelling, the ficha, the RFID read and the
            // later cancellation.
            const string cartao = "7001";
            int idAbastecimento;
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var cobertura = Sistema.Sessao.Get<Cobertura>(1);
                // Nozzle 1 is asserted on later, so the nozzle, its tank and its pump keep the
                // fixed ids 1.
                var tanque = new Tanque { Id = 1, Cobertura = cobertura, Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), DataInstalacao = DateTime.Today.AddYears(-1), TurnoInstalacao = 1 };
                var bomba = new Data.Bomba { Id = 1, Ativa = true };
                Sistema.Sessao.Save(tanque);
                Sistema.Sessao.Save(bomba);
                // The fuel's PIS/COFINS, which the CF-e needs (monophasic, resale at rate zero).
                tanque.Combustivel.CSTPisCofins = CSTPisCofins.OperacaoTributavelMonofasicaRevendaAliquotaZero;
                Sistema.Sessao.Save(new Data.Bico { Id = 1, Cobertura = cobertura, Tanque = tanque, Bomba = bomba, PrecisaoEncerrante = "6,3", AutomacaoBico = 1, TipoVenda = 1 });
                // Sets this profile's default to 1000, written straight in SQL, which is well
                // above the 119.98 fuelling.
                Sistema.Sessao.CreateSQLQuery("UPDATE PERFIL_LOGICO SET TIPO_PERFIL = 2, VALOR_PADRAO = :valor WHERE PERFIL_LOGICO_ID = :id")
                    .SetParameter("valor", "1000").SetParameter("id", (int)PerfisLogicos.ValorMaximosAceitosAbastecimentosAutomacao).ExecuteUpdate();
                // The SiTef manager the kiosk's card is paid through (as PagamentoCartaoTestes).
                var sitef = new GerenciadorTEF { Id = 1, Descricao = "SITEF", TipoComunicacaoTEF = TiposComunicacaoTEF.CliSiTef };
                Sistema.Sessao.Save(sitef);
                Sistema.Sessao.Save(new Data.Cartao { Id = 1, Descricao = "VISA CREDITO", Ativo = true, GerenciadorTEF = sitef, TipoOperacao = TiposCartao.Credito });
                // The SAT's activation code is stored encrypted with the data key.
                Sistema.Sessao.Save(new Data.SAT { NumeroSerie = "900000001", PDV = 1, CodigoAtivacaoCriptografado = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, "12345678") });
                transacao.Commit();
            }
            // Clearing the session makes the later reads load these rows from the database instead
            // of from cached objects.
            Sistema.Sessao.Clear();
            VendaTestes.LerParametrosExternos();
            posto.Iniciar();
            // The test expects null from Entrar for operator CAIXA with this password.
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            CacheDados.UFRegistroCliente = "SP";
            string[] instalacao = { "CliSiTef32.dll", "CliSiTef32I.dll", "libseppemv.dll", "libemv.dll", "clisitef.ini" };
            // The CliSiTef files exist only while EntrarNoPDV runs. clisitef.ini gets a bare
            // [Geral] section and the other files are empty.
            foreach (string arquivo in instalacao)
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo), arquivo == "clisitef.ini" ? "[Geral]\r\n" : string.Empty);
            try
            {
                posto.EntrarNoPDV();
            }
            finally
            {
                // The finally block removes the files even when EntrarNoPDV throws.
                foreach (string arquivo in instalacao)
                    File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo));
            }
            posto.AbrirCaixa("1");
            // The flag is set only after the till is open, so every VendaAuto call below runs with
            // it on.
            CacheDados.ExecutandoAplicativoPAA = true;

            // The automation records the customer's fuelling on nozzle 1 with his card.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                // The meter moves from 1000 to 1020.031, which gives 20.031 litres. At 5.99 that
                // is 119.98569, stored truncated as 119.98.
                var abastecimento = new AbastecimentoPendente
                {
                    Id = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1),
                    DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = 1000, EncerranteFinal = 1020.031,
                    Quantidade = 20.031, PrecoUnitario = 5.99, ValorTotal = 119.98, NumeroCartaoClientePAA = cartao,
                    Bico = Sistema.Sessao.Get<Data.Bico>(1), Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), Situacao = SituacoesAbastecimentoPendente.Pendente,
                };
                Sistema.Sessao.Save(abastecimento);
                idAbastecimento = abastecimento.Id;
                transacao.Commit();
            }

            // The kiosk's request for the card's fuelling makes the pre-account, held by the card's ficha.
            var pedido = new SaleRequestAutoAtendimento { Uid = Guid.NewGuid(), Customers = new Customers { Id = -1 }, Items = new List<Items> { new Items { Id = 1, FuellingId = idAbastecimento } }, Payments = new List<Payments>() };
            // PrecontaTotem returns null when it fails, and its error text becomes the assertion
            // message.
            Data.PreConta preConta = VendaAuto.PrecontaTotem(pedido, (int)Sistema.NumeroTerminal, out string erro);
            Assert.True(preConta != null, erro);
            // The ficha's CodigoBarras is the card number, which ties the pre-account to the card
            // for LeituraRFID.
            Melnorel.RenlaZa.Business.DAO.Salvar(new Data.FichaPreConta { Id = 9, CodigoBarras = cartao, Ativa = true, Situacao = SituacoesFichaPreConta.ConsumoAberto, PreConta = preConta });
            Sistema.Sessao.Clear();

            // PAA: the card read, then the payment step up to the write-off of the ficha.
            preConta = VendaAuto.LeituraRFID(cartao);
            Assert.NotNull(preConta);
            // The payment request copies the pre-account's items, including each fuelling's id and
            // nozzle. Its total is truncated to two decimals.
            var venda = new SaleRequestAutoAtendimento
            {
                Uid = Guid.NewGuid(),
                Payments = new List<Payments> { new Payments { Id = 2, Value = preConta.ValorTotalLiquido } },
                Items = preConta.Itens.Select(i => new Items { Id = i.NumeroItem, Quantity = i.Quantidade, UnitPrice = i.PrecoUnitario, Subtotal = i.ValorTotal, Total = i.ValorTotal, FuellingId = i.Id, FuelPumpId = i.Bico.Id }).ToList(),
                Total = Util.TruncarValor(preConta.ValorTotalLiquido, 2),
            };
            // preConta is passed by ref, and the instance that comes back is the one passed to the
            // next steps.
            VendaAuto.AddPayment(venda, (int)Sistema.NumeroTerminal, ref preConta);
            VendaAuto.PreencherVendaAtual(venda, preConta, true);
            // Looks the ficha up by the pre-account's id. If nothing is found, ficha is null and
            // the next line throws.
            Data.FichaPreConta ficha = Sistema.Sessao.QueryOver<Data.FichaPreConta>().Where(i => i.PreConta.Id == preConta.Id).Take(1).SingleOrDefault();
            VendaAuto.tratarBaixaFichaPreConta(ficha.Id.ToString(), true);

            // The fuelling is the sale's item (PreConta.EfetivarVendaPreConta validates it as the pending fuelling).

            ItemVenda item = Assert.Single(Melnorel.RenlaZa.Business.PDV.VendaAtual.Itens.Where(i => i.Situacao != SituacoesItemVenda.Cancelado));
            Assert.Equal(20.031, item.Quantidade, 3);
            Assert.Equal(119.98, Melnorel.RenlaZa.Business.PDV.VendaAtual.ValorTotalLiquido, 2);
            Assert.Equal(1, item.Bico.Id);

            // PAA.FinalizarPagamento: the customer's credit card; PDV.RealizarPagamento stops at the SiTef
            // usage licence check. Behind it, the branch's steps: the manager chosen, the PAA credit
            // transaction with the CliSiTef stand-in, the card identified and the payment added.
            Data.Venda vendaAtual = Melnorel.RenlaZa.Business.PDV.VendaAtual;
            Data.FormaPagamento outros = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.OUTROS);
            // The call must return false; the next line shows the SiTef licence is not valid, so
            // the following steps are done by hand.
            Assert.False(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(outros, new Data.CondicaoPagamento(), null, venda.Total, true, null, FormaDePagamentoPAA.Credito, 1));
            Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEFSiTef));
            Assert.Equal(TiposComunicacaoTEF.SiTef, TEF.SelecionarGerenciadorTEF().TipoComunicacaoTEF);
            // These are the answers the operator gives to the transaction's prompts: the credit
            // option, the card number, expiry, security code and one instalment.
            posto.Operador.OpcoesEscolhidas.Add("Credito");
            posto.Operador.Respostas["numero do cartao"] = "4111111111111111";
            posto.Operador.Respostas["vencimento"] = "1230";
            posto.Operador.Respostas["seguranca"] = "123";
            posto.Operador.Respostas["parcelas"] = "1";
            // An existing set of transactions is reused, and a new one is started only when there
            // is none.
            if (Melnorel.RenlaZa.Business.PDV.ConjuntoTransacoesCliSiTef == null)
                Melnorel.RenlaZa.Business.PDV.ConjuntoTransacoesCliSiTef = TEF.IniciarConjuntoTransacoesSiTef(999999, vendaAtual.DataHoraInicioOperacaoCPU);
            TransacaoCliSiTef transacaoSiTef = null;
            // If this fails, the message lists every question the operator was asked.
            Assert.True(TEF.RealizarTransacaoSiTef(Melnorel.RenlaZa.Business.PDV.ConjuntoTransacoesCliSiTef, venda.Total, FuncoesTEF.PagamentoCreditoPre, ref transacaoSiTef, vendaAtual), string.Join("|", posto.Operador.Perguntas));
            Melnorel.RenlaZa.Business.PDV.ConjuntoTransacoesCliSiTef.Venda = vendaAtual;
            // The out flag saying whether the card was found in the list becomes
            // CartaoDefinitivoIdentificado of the payment detail.
            Data.Cartao cartaoTEF = Melnorel.RenlaZa.Business.Cartao.IdentificarCartaoUtilizadoTEF(transacaoSiTef, false, out bool cartaoLocalizadoNaLista, out bool _);
            Melnorel.RenlaZa.Business.Pagamento.AdicionarPagamento(vendaAtual, outros, null, transacaoSiTef.Valor, null, new DetalhePagamentoCartao(transacaoSiTef, cartaoTEF, TiposTEF.Discado, null) { CartaoDefinitivoIdentificado = cartaoLocalizadoNaLista }, null, null);

            // PAA's VendaAuto.VendaPagamento: the sale finished with its CF-e from the SAT stand-in. The
            // window listens for the shutdown request (the executable's expiry stays in force).
            Melnorel.RenlaZa.Business.PDV.EventoSolicitacaoEncerramento += finalizarSistema => { };
            // If this fails, the message is the sale error followed by every message shown to the
            // operator.
            Assert.True(VendaAuto.VendaPagamento(Sistema.PDV.Id, out string erroVenda, ref preConta, out string extratoSAT, out bool pagamentoOK), erroVenda + string.Join("|", posto.Operador.Mensagens));
            Assert.True(pagamentoOK);
            // Clearing the session makes the sale and its CF-e load from the database rather than
            // from the session's objects.
            Sistema.Sessao.Clear();
            Data.Venda gravada = Sistema.Sessao.Get<Data.Venda>(vendaAtual.Id);
            Assert.Equal(SituacoesVenda.Finalizada, gravada.Situacao);
            CFeSAT cfe = Sistema.Sessao.Get<CFeSAT>(gravada.DocumentoFiscal.Id);
            // The access key is "CFe" followed by 44 digits.
            Assert.Matches("^CFe[0-9]{44}$", cfe.ChaveAcessoVenda);
            // The fuel's value as the pump truncates it (indRegra T), which the card paid.
            Assert.Contains("<qCom>20.0310</qCom>", cfe.XML);
            // 20.031 × 5.99 = 119.98569, which truncates to 119.98, the amount the card paid.
            Assert.Contains("<vProd>119.98</vProd>", cfe.XML);
            AbastecimentoPendente vendido = Sistema.Sessao.Get<AbastecimentoPendente>(idAbastecimento);
            // The fuelling is marked sold and linked to this sale's id.
            Assert.Equal(SituacoesAbastecimentoPendente.Vendido, vendido.Situacao);
            Assert.Equal(gravada.Id, vendido.IdVenda);

            // Another sale of the card whose cancellation the fiscal side refuses (NFC-e not started) leaves the
            // fuelling sold in this one as it is.
            Assert.Null(VendaAuto.CancelarVenda(new Data.Venda { NumCartaoClientePaa = cartao, DocumentoFiscal = new Data.NFCe { NumeroIdentificacaoDocumento = 1 }, Situacao = SituacoesVenda.Valida }, false, true, (int)Sistema.NumeroTerminal, out string _));
            Sistema.Sessao.Clear();
            // The fuelling is re-read after a clear, and IdVenda must still point at the first
            // sale.
            Assert.Equal(gravada.Id, Sistema.Sessao.Get<AbastecimentoPendente>(idAbastecimento).IdVenda);

            // VendaAuto.FinalizarOperacao with two fuellings of the card: both become items of one pre-account.
            var idsDoPedido = new List<int>();
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                // Each fuelling continues the meter and moves it by 10 litres, so 10 × 5.99 =
                // 59.90.
                foreach (double encerrante in new[] { 1020.031, 1030.031 })
                {
                    var abastecimento = new AbastecimentoPendente
                    {
                        Id = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1),
                        DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = encerrante, EncerranteFinal = encerrante + 10,
                        Quantidade = 10, PrecoUnitario = 5.99, ValorTotal = 59.90, NumeroCartaoClientePAA = cartao,
                        Bico = Sistema.Sessao.Get<Data.Bico>(1), Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), Situacao = SituacoesAbastecimentoPendente.Pendente,
                    };
                    Sistema.Sessao.Save(abastecimento);
                    idsDoPedido.Add(abastecimento.Id);
                }
                transacao.Commit();
            }
            // Each item's Id and FuellingId are both set to the fuelling's id.
            pedido = new SaleRequestAutoAtendimento { Uid = Guid.NewGuid(), Customers = new Customers { Id = -1 }, Items = idsDoPedido.Select(i => new Items { Id = i, FuellingId = i }).ToList(), Payments = new List<Payments>() };
            // The error text is discarded, so the result is judged only by the stored pre-account
            // items.
            VendaAuto.FinalizarOperacao(pedido, (int)Sistema.NumeroTerminal, out string _);
            Sistema.Sessao.Clear();
            IList<ItemPreConta> itensDoPedido = Sistema.Sessao.QueryOver<ItemPreConta>().WhereRestrictionOn(i => i.AbastecimentoPendente.Id).IsIn(idsDoPedido.ToArray()).List();
            Assert.Equal(2, itensDoPedido.Count);
            // Both items must share one pre-account id.
            Assert.Single(itensDoPedido.Select(i => i.PreConta.Id).Distinct());
        });
    }
}
