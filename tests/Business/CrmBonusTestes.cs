/*
 * The till's CRM Bonus loyalty programme run as its screens run it against the CRM Bonus stand-in
 * (stubs/CrmBonus), behind the loyalty licence check of the till window, which stays in force.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.APIs.CRMBonus;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using Servico = Melnorel.RenlaZa.Business.APIs.CRMBonus.Servico;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class CrmBonusTestes
    {
        /// <summary>
        /// The till window's start of CRM Bonus (PDV.CamposConstrutor.xaml.cs: Servico.Inicializar) signs the station in with the
        /// back office's user and encrypted password; in a sale of 7.00 the CRM Bonus key (PDV.PromocoesDescontos.xaml.cs) sends the
        /// customer's PIN to his phone, validates it and takes his bonus balance (2.50) off the sale; the sale paid
        /// by credit card through the dial-up TEF (as PagamentoCartaoTestes) and in cash registers the campaign
        /// chosen and the sale, with its payments' methods, with the service.
        /// </summary>
        [Fact]
        public void BonusDoClienteDescontadoDaVendaERegistradoNoCRMBonus() => PostoTeste.NoPrograma(() =>
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t25d_crmbonus");
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "usuarios.cfg"), "posto-crm=senha-crm\n");
            File.WriteAllText(Path.Combine(pasta, "clientes.cfg"), "11999990000=2.50\n");
            File.WriteAllText(Path.Combine(pasta, "campanhas.cfg"), "7;Ganhe 5% de volta;0.35\n;Bônus do posto;1.00\n");
            var servidor = new ServicoCrmBonus.ServidorCrmBonus("http://localhost:8222/", pasta);
            servidor.Iniciar();
            var discado = new GerenciadorTEF { Id = 3, Descricao = "TEF DISCADO", TipoComunicacaoTEF = TiposComunicacaoTEF.RedeDiscado, PastaRequisicao = Path.Combine(pasta, "Req"), PastaResposta = Path.Combine(pasta, "Resp"), Executavel = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GerenciadorTEFDiscado.exe") };
            var cartao = new Data.Cartao { Id = 1, Descricao = "CARTAO SIMULADO", Ativo = true, GerenciadorTEF = discado, TipoOperacao = TiposCartao.Credito };
            Process gerenciador = Process.Start(new ProcessStartInfo("mono", "\"" + discado.Executavel + "\" \"" + discado.PastaRequisicao + "\" \"" + discado.PastaResposta + "\"") { UseShellExecute = false, WorkingDirectory = pasta });
            try
            {
                PostoTeste posto = VendaTestes.AbrirPostoSAT("t25d_crmbonus", () =>
                {
                    Melnorel.RenlaZa.Business.DAO.Salvar(discado);
                    Melnorel.RenlaZa.Business.DAO.Salvar(cartao);
                }, (PerfisLogicos.UtilizaProgramaFidelidade_CrmBonus, "s"), (PerfisLogicos.UtilizarTEFHeHs, "s"));
                // The till window's check: the certificate holds no loyalty programmes' licence.
                Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ProgramasFidelidade));

                // Behind it: the back office's CRM Bonus switch, user and password (encrypted through its DLLCrypto), and
                // the stored copy of the remote parameter User_CRMBonus with the service's addresses.
                Melnorel.RenlaZa.Business.DAO.Salvar(new PerfilEmpresa { PerfilId = (int)PerfilEmpresaRetaguarda.HabilitarIntegracaoCRMBonus, Valor = "S" });
                Melnorel.RenlaZa.Business.DAO.Salvar(new PerfilEmpresa { PerfilId = (int)PerfilEmpresaRetaguarda.TokenAcessoCRMBonus, Valor = "posto-crm" });
                Melnorel.RenlaZa.Business.DAO.Salvar(new PerfilEmpresa { PerfilId = (int)PerfilEmpresaRetaguarda.TokenRenovacaoCRMBonus, Valor = Sistema.CriptografarSenhaPFWin("senha-crm") });
                Melnorel.RenlaZa.Business.DAO.Salvar(new ApiDadosAcesso { Url1 = "http://localhost:8222/crmbonus", Url2 = "http://localhost:8222/crmbonus", Tipo = TiposApi.Fidelidade, Ambiente = TiposAmbiente.Producao });
                Servico.Inicializar(true, true);
                Assert.True(Servico.Integrador.Iniciado, string.Join("|", posto.Operador.Mensagens));

                // The PIN window (ComunicacaoUsuario.ApresentarValidacaoPinCRMBonus): the phone typed, the PIN the
                // customer reads on it typed.
                posto.Operador.Metodos["ApresentarValidacaoPinCRMBonus"] = a =>
                {
                    var venda = (Data.Venda)a[0];
                    Assert.True(Servico.EnviarPin("11999990000", venda), string.Join("|", posto.Operador.Mensagens));
                    Assert.True(Servico.ValidarSolicitacaoPin(venda));
                    string pin = File.ReadAllLines(Path.Combine(pasta, "sms.txt")).Last().Split(';')[1];
                    return Servico.ValidarPin(pin, venda);
                };
                posto.Operador.Metodos["ApresentarCampanhasCRMBonus"] = a => ((IEnumerable<CampanhasItem>)a[0]).First();

                // A sale of two bottles of water (7.00), then the CRM Bonus key.
                Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
                ResultadoMetodo item = Melnorel.RenlaZa.Business.PDV.VenderItem(new ItemVendaResumido(new ItemVenda
                {
                    Quantidade = 2, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), PrecoUnitario = 3.5, ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.Codigo,
                }));
                Assert.True(item.Sucesso, item.Mensagem);
                Assert.True(posto.Operador.Instancia.ApresentarValidacaoPinCRMBonus(Melnorel.RenlaZa.Business.PDV.VendaAtual, null, true));
                Assert.True(Servico.AplicarDesconto(null), string.Join("|", posto.Operador.Mensagens));
                Data.Venda vendaAtual = Melnorel.RenlaZa.Business.PDV.VendaAtual;
                Assert.Equal(2.5, vendaAtual.ValorDescontoSubtotal, 2);
                Assert.Equal(4.5, vendaAtual.ValorTotalLiquido, 2);

                // 2.50 by credit card through the dial-up TEF, behind its licence check, the rest in cash, and finished:
                // the campaign chosen and the sale registered with CRM Bonus.
                Data.FormaPagamento cartaoTEF = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoTEF);
                Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarValorPagamento(cartaoTEF, null, 2.5), string.Join("|", posto.Operador.Mensagens));
                Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEFDiscado));
                GerenciadorTEFDiscado selecionado = TEF.SelecionarGerenciadorTEF().GerenciadorTEFDiscadoCorrespondente;
                Assert.True(TEF.VerificarAtivacaoGerenciador(selecionado, true));
                TransacaoTEFDiscado transacao = TEF.RealizarTransacaoCompraTEFDiscado(selecionado, 2.5, vendaAtual.NumeroCOO > 0 ? vendaAtual.NumeroCOO : 999999, vendaAtual, null);
                Assert.True(transacao.Autorizada);
                Melnorel.RenlaZa.Business.Pagamento.AdicionarPagamento(vendaAtual, cartaoTEF, null, 2.5, null, new DetalhePagamentoCartao(null, cartao, TiposTEF.Point, transacao) { CartaoDefinitivoIdentificado = true }, null, null);
                Data.FormaPagamento dinheiro = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);
                Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(dinheiro, null, null, 2, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
                bool encerrar = false, cupomCancelado = false, efetivou = false;
                Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarOperacao(ref encerrar, ref cupomCancelado, ref efetivou), string.Join("|", posto.Operador.Mensagens));

                Sistema.Sessao.Clear();
                Data.CRMBonus bonus = Sistema.Sessao.QueryOver<Data.CRMBonus>().SingleOrDefault();
                Assert.True(bonus.UsouBonus);
                Assert.Equal("7", bonus.IdCampanha);
                string[] registro = Assert.Single(File.ReadAllLines(Path.Combine(pasta, "vendas.txt"))).Split(';');
                Assert.Equal(bonus.IdVendaCRMBonus, registro[0]);
                // The payments' methods by their fiscal payment codes: the credit card and the cash, not "Outros".
                Assert.Equal(new[] { "11999990000", "4.50", "2.50", bonus.IdBonus, "Cartão de Crédito,Dinheiro" }, registro.Skip(2));
            }
            finally
            {
                if (!gerenciador.HasExited)
                    gerenciador.Kill();
                servidor.Parar();
            }
        });

        /// <summary>
        /// With CRM Bonus signed in at the till window's start and the service down afterwards, a sale paid in cash
        /// is not registered and its registration is queued once; the queue's run (Integrador.TratarPendencias, as
        /// Servico.Inicializar runs it) with the service still down counts one attempt on that entry and queues no
        /// other.
        /// </summary>
        [Fact]
        public void RegistroDeVendaSemServicoFicaUmaVezNaFila() => PostoTeste.NoPrograma(() =>
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t25d_crmbonus_fila");
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "usuarios.cfg"), "posto-crm=senha-crm\n");
            PostoTeste posto = VendaTestes.AbrirPostoSAT("t25d_crmbonus_fila", (PerfisLogicos.UtilizaProgramaFidelidade_CrmBonus, "s"));
            Melnorel.RenlaZa.Business.DAO.Salvar(new PerfilEmpresa { PerfilId = (int)PerfilEmpresaRetaguarda.HabilitarIntegracaoCRMBonus, Valor = "S" });
            Melnorel.RenlaZa.Business.DAO.Salvar(new PerfilEmpresa { PerfilId = (int)PerfilEmpresaRetaguarda.TokenAcessoCRMBonus, Valor = "posto-crm" });
            Melnorel.RenlaZa.Business.DAO.Salvar(new PerfilEmpresa { PerfilId = (int)PerfilEmpresaRetaguarda.TokenRenovacaoCRMBonus, Valor = Sistema.CriptografarSenhaPFWin("senha-crm") });
            Melnorel.RenlaZa.Business.DAO.Salvar(new ApiDadosAcesso { Url1 = "http://localhost:8222/crmbonus", Url2 = "http://localhost:8222/crmbonus", Tipo = TiposApi.Fidelidade, Ambiente = TiposAmbiente.Producao });
            var servidor = new ServicoCrmBonus.ServidorCrmBonus("http://localhost:8222/", pasta);
            servidor.Iniciar();
            try
            {
                Servico.Inicializar(true, true);
            }
            finally
            {
                servidor.Parar();
            }
            Assert.True(Servico.Integrador.Iniciado, string.Join("|", posto.Operador.Mensagens));

            // The service down: the sale is finished, its registration queued.
            Data.Venda venda = VendaTestes.VenderDoisProdutosEmDinheiro(posto);
            Sistema.Sessao.Clear();
            CRMBonusFila fila = Assert.Single(Sistema.Sessao.QueryOver<CRMBonusFila>().List());
            Assert.Equal(venda.Id, fila.CRMBonus.Venda.Id);
            Assert.Equal(CRMBonusTiposFila.EnvioRegistroVenda, fila.Tipo);
            Assert.Equal(0, fila.Tentativas);

            // The queue's run, the service still down: the same entry, one attempt more, still pending.
            Servico.Integrador.TratarPendencias(true);
            Sistema.Sessao.Clear();
            fila = Assert.Single(Sistema.Sessao.QueryOver<CRMBonusFila>().List());
            Assert.Equal(1, fila.Tentativas);
            Assert.Equal(SituacaoFilaGenerica.Pendente, fila.Situacao);
        });
    }
}
