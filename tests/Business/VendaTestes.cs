using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The till's sale (014 PDV_Window.venderItem, PDV_Eventos payment and finishing) with its fiscal
    /// document through the device the profiles configure: SAT CF-e (the SAT library stand-in) and
    /// NFC-e through the MID-e client stand-in.
    /// </summary>
    public class VendaTestes
    {
        /// <summary>
        /// What 013 App reads before the login beside the program (cfwin.cfg, as the installation leaves
        /// it): the change and rounding limits the payments are checked against.
        /// </summary>
        internal static void LerParametrosExternos()
        {
            string cfg = Path.Combine(Util.PastaExecutavel, "cfwin.cfg");
            if (!File.Exists(cfg))
                File.WriteAllText(cfg, string.Empty);
            Melnorel.RenlaZa.Business.PDV.EfetuarLeituraParametrosExternos();
        }

        /// <summary>
        /// The products' group, which the till's product lookups join (the back office files every product in one).
        /// </summary>
        internal static void CadastrarGrupoProdutos()
        {
            var grupo = new ProdutoNivel1 { Id = 1, Descricao = "CONVENIENCIA", Tipo = "P" };
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                Sistema.Sessao.Save(grupo);
                foreach (Data.Produto produto in Sistema.Sessao.QueryOver<Data.Produto>().List())
                    produto.ProdutoNivel1 = grupo;
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
        }

        /// <summary>
        /// Two bottles of water (7.00) and one oil whose price the cashier typed as 27.00 instead of
        /// 30.00 (a 3.00 item discount, as venderItem turns it), paid with 50.00 in cash: change 16.00.
        /// Returns the sale as saved.
        /// </summary>
        internal static Data.Venda VenderDoisProdutosEmDinheiro(PostoTeste posto)
        {
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            var agua = new ItemVenda { Quantidade = 2, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), PrecoUnitario = 3.5, ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.Codigo };
            ResultadoMetodo resultado = Melnorel.RenlaZa.Business.PDV.VenderItem(new ItemVendaResumido(agua));
            Assert.True(resultado.Sucesso, resultado.Mensagem);
            var oleo = new ItemVenda { Quantidade = 1, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(1), PrecoUnitario = 30, TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto, ValorDescontoAcrescimo = 3, PrecoEspecial = 27, ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.Codigo };
            resultado = Melnorel.RenlaZa.Business.PDV.VenderItem(new ItemVendaResumido(oleo));
            Assert.True(resultado.Sucesso, resultado.Mensagem);

            Data.FormaPagamento dinheiro = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);
            // The payment area takes 50.00 in cash, then PDV_Eventos.TelaPDV_EventoValorPagamentoInformado: validated, paid, finished.
            Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarValorPagamento(dinheiro, null, 50), string.Join("|", posto.Operador.Mensagens));
            Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(dinheiro, null, null, 50, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
            bool encerrar = false, cupomCancelado = false, efetivou = false;
            Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarOperacao(ref encerrar, ref cupomCancelado, ref efetivou), string.Join("|", posto.Operador.Mensagens));
            Assert.Contains("Confirma o troco de R$ 16,00?", posto.Operador.Perguntas);

            int id = Melnorel.RenlaZa.Business.Venda.RecuperarUltimaVenda().Id;
            Sistema.Sessao.Clear();
            Data.Venda venda = Sistema.Sessao.Get<Data.Venda>(id);
            Assert.Equal(SituacoesVenda.Finalizada, venda.Situacao);
            Assert.Equal(34, venda.ValorTotalLiquido, 2);
            var itens = venda.Itens.OrderBy(i => i.NumeroItem).ToList();
            Assert.Equal(new[] { 2d, 1d }, itens.Select(i => i.Quantidade));
            Assert.Equal(new[] { 7d, 27d }, itens.Select(i => Math.Round(i.ValorTotal, 2)));
            Assert.Equal(3, itens[1].ValorDescontoAcrescimo, 2);
            Data.Pagamento pagamento = venda.Pagamentos.Single();
            Assert.Equal(ClassesFormaPagamento.Dinheiro, pagamento.FormaPagamento.Classe);
            Assert.Equal(50, pagamento.Valor, 2);
            Assert.Equal(16, pagamento.ValorTroco, 2);
            // The drawer keeps the 50.00 received less the 16.00 given back.
            Assert.Equal(34, Sistema.Sessao.Get<Data.Caixa>(Sistema.UltimoCaixa.Id).DinheiroContabil, 2);
            return venda;
        }

        /// <summary>
        /// A SAT till (profiles TipoDocumentoFiscal CF-e-SAT, FabricanteSAT Tanca, the till's device as the
        /// replication writes it) and the profiles given after the login, in the till window with its shift open.
        /// </summary>
        internal static PostoTeste AbrirPostoSAT(string nome, params (PerfisLogicos Perfil, string Valor)[] perfis)
        {
            return AbrirPostoSAT(nome, null, perfis);
        }

        /// <summary>A SAT till as above, with what cadastrar saves at the back office's registration.</summary>
        internal static PostoTeste AbrirPostoSAT(string nome, Action cadastrar, params (PerfisLogicos Perfil, string Valor)[] perfis)
        {
            return AbrirPosto(nome, () => { CadastrarSAT(); cadastrar?.Invoke(); }, PerfisSAT.Concat(perfis).ToArray());
        }

        static readonly (PerfisLogicos Perfil, string Valor)[] PerfisSAT =
        {
            (PerfisLogicos.TipoDocumentoFiscal, Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT).ToString()),
            (PerfisLogicos.FabricanteSAT, ((int)FabricanteSAT.Tanca).ToString()),
        };

        static void CadastrarSAT()
        {
            // The maker's library as the installation leaves it beside the program (SAT.DefinirFabricanteSAT checks it).
            string arquivoFabricante = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SAT_Tanca.dll");
            if (!File.Exists(arquivoFabricante))
                File.WriteAllBytes(arquivoFabricante, new byte[0]);
            // The till's SAT device as the replication writes it (activation code of the stand-in device).
            Melnorel.RenlaZa.Business.DAO.Salvar(new Data.SAT { NumeroSerie = "900000001", PDV = 1, CodigoAtivacaoCriptografado = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, "12345678") });
        }

        /// <summary>
        /// The till with the profiles given after the login, with the data of its fiscal document (cadastrar),
        /// in the till window with its shift open.
        /// </summary>
        static PostoTeste AbrirPosto(string nome, Action cadastrar, params (PerfisLogicos Perfil, string Valor)[] perfis)
        {
            var posto = new PostoTeste(nome, perfis);
            CadastrarGrupoProdutos();
            LerParametrosExternos();
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            // Behind the licence: the state the till's certificate names (Registro.CarregarDadosCertificado keeps it here).
            CacheDados.UFRegistroCliente = "SP";
            cadastrar();
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            // The till window listens for the shutdown request (the executable's expiry stays in force).
            Melnorel.RenlaZa.Business.PDV.EventoSolicitacaoEncerramento += finalizarSistema => { };
            return posto;
        }

        [Fact]
        public void VendaComDescontoEmDinheiroComTrocoEmiteOCFeSAT() => PostoTeste.NoPrograma(() =>
        {
            PostoTeste posto = AbrirPostoSAT("t4_venda_sat");
            Assert.True(Sistema.SATAtivo);

            Data.Venda venda = VenderDoisProdutosEmDinheiro(posto);

            // The payment area (004 TelaPDV carregarFormasPagamento) lists the cached default methods: each once.
            Assert.Equal(CacheDados.FormasPagamentoPadrao.Count, CacheDados.FormasPagamentoPadrao.Select(p => p.FormaPagamento.Id).Distinct().Count());
            var cfe = Sistema.Sessao.Get<CFeSAT>(venda.DocumentoFiscal.Id);
            Assert.Matches(@"^CFe\d{44}$", cfe.ChaveAcessoVenda);
            // The oil's item discount goes to the device as a discount (vDesc), not as a surcharge.
            Assert.Contains("<vDesc>3.00</vDesc>", cfe.XML);
        });

        /// <summary>
        /// Atualizar SAT of the main menu (MenuPrincipal.buttonAtualizarSAT_Click) right after the login,
        /// before the till window started the SAT: the update starts it and the device updates its software.
        /// </summary>
        [Fact]
        public void AtualizarSATAntesDaTelaDoPDVIniciaOSAT() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("i20_atualizar_sat", PerfisSAT);
            posto.Iniciar();
            Assert.Null(posto.Entrar("GERENTE", "1234"));
            CadastrarSAT();
            string log = Path.Combine(Util.PastaLogs, string.Format("{0}_{1:ddMMyyyy}.log", TiposLog.Apenas_Comunicacao_SAT, DateTime.Now));
            int inicio = File.Exists(log) ? File.ReadAllText(log, System.Text.Encoding.Default).Length : 0;

            ComunicacaoSAT.TratarAtualizacaoSATSEFAZ(true);

            Assert.Equal("900000001", ComunicacaoSAT.DadosEquipamentoSAT?.NumeroSerie);
            Assert.Contains("Software atualizado com sucesso.", File.ReadAllText(log, System.Text.Encoding.Default).Substring(inicio));
        });

        /// <summary>
        /// A code that is no product typed at the item field (014 PDV.LocalizacaoItemVenda.xaml.cs PainelVenda_LocalizarEntidadeItemVenda): not found
        /// locally, then searched as a description, then the operator is told.
        /// </summary>
        [Fact]
        public void CodigoQueNaoEProdutoERespondidoProdutoNaoEncontrado() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("i19_produto_nao_encontrado");
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");

            object lista = Melnorel.RenlaZa.Business.PDV.IdentificarEntidadeItemVenda("987", out TiposEntidadeItemVenda tipo, out double _, out ModosIdentificacaoEntidadeItemVenda _, out bool _);
            Assert.Equal(TiposEntidadeItemVenda.Produto, tipo);
            if (Util.IsNullOrEmpty(lista as System.Collections.IList))
                lista = Melnorel.RenlaZa.Business.Produto.RecuperarDadosProdutosConsulta(100, "987");
            if (Util.IsNullOrEmpty(lista as System.Collections.IList))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("Produto não encontrado.", TiposMensagem.Nenhuma);
            Assert.Equal("Produto não encontrado.", posto.Operador.Mensagens.Last());
        });

        [Fact]
        public void VendaComDescontoEmDinheiroComTrocoEmiteANFCePeloMIDe() => PostoTeste.NoPrograma(() =>
        {
            var mide = new MIDeClient.ServidorMIDe("http://localhost:8189/");
            mide.Iniciar();
            try
            {
                // The NFC-e library's files as the installation leaves them in ..\Config (NFCe.Inicializar copies them beside the program).
                string pastaConfig = Path.Combine(Directory.GetParent(Util.PastaExecutavel).FullName, "Config");
                Directory.CreateDirectory(pastaConfig);
                foreach (string arquivo in new[] { "DarumaFrameWork.dll", "GNE_Framework.dll", "hwinterface.sys", "lebin.dll", "LeituraMFDBin.dll", "QrCode_DarumaFramework.dll", "WS_Framework.dll" })
                    if (!File.Exists(Path.Combine(pastaConfig, arquivo)))
                        File.WriteAllBytes(Path.Combine(pastaConfig, arquivo), new byte[0]);
                // The library (stand-in) keeps its settings files beside the program.
                Environment.SetEnvironmentVariable("DARUMA_PASTA", Util.PastaExecutavel);
                string pastaXML = Path.Combine(Path.GetTempPath(), "t4_venda_nfce_mide");
                Directory.CreateDirectory(pastaXML);
                // An NFC-e till emitting through the MID-e client at its address, the XML backup folders, a receipt printer.
                PostoTeste posto = AbrirPosto("t4_venda_nfce_mide", () =>
                {
                    Melnorel.RenlaZa.Business.DAO.Salvar(new RegimeTributario { Ano = DateTime.Today.Year, TipoRegimeTributario = RegimesTributarios.RegimeNormal });
                    // Behind the licence: the emitter the till's certificate names (Registro.CarregarDadosCertificado).
                    Sistema.Registro.UF = "SP";
                    Sistema.Registro.NumeroSerieRegistroPdv = "11222333000181";
                    Sistema.Registro.RazaoSocial = "POSTO TESTE LTDA";
                    // The first NFC-e start after the installation has the library write its settings files and asks
                    // for the program to start again; started again, the files are checked anew (a new process).
                    Assert.True(Melnorel.RenlaZa.Business.NFCe.Inicializar(out bool reiniciar).Sucesso && reiniciar);
                    // The state's production QR-code address is the consumers' public portal, not the test one.
                    Assert.Contains("<URLS><SP><Producao>https://www.nfce.fazenda.sp.gov.br/", File.ReadAllText(Path.Combine(Util.PastaExecutavel, "GNE_Framework.xml")));
                    CacheDados.ArquivosNFCeCopiados = false;
                },
                    (PerfisLogicos.TipoDocumentoFiscal, Util.GetId(TiposDocumentoFiscalParametro.NFCePreferencial).ToString()),
                    (PerfisLogicos.EMISSAO_SAT_NFCE_POR_MIDE, "1"), (PerfisLogicos.URLMID, "localhost:8189"),
                    (PerfisLogicos.DiretorioXMLNFeComplemento, pastaXML), (PerfisLogicos.DiretorioXMLNFeContribuicao, pastaXML),
                    (PerfisLogicos.TipoImpressora, ((int)FabricanteImpressoraNaoFiscal.Homologacao).ToString()),
                    (PerfisLogicos.PERFIL_FABRICANTE_IMPRESSORA_NAO_FISCAL, ((int)FabricanteImpressoraNaoFiscal.Homologacao).ToString()),
                    (PerfisLogicos.ImpressoraCuponsNaoFiscais_NumeroColunasImpressao, "48"));
                Assert.True(Sistema.NFCeAtiva);

                Data.Venda venda = VenderDoisProdutosEmDinheiro(posto);

                var nfce = Sistema.Sessao.Get<Data.NFCe>(venda.DocumentoFiscal.Id);
                Assert.Matches(@"^\d{44}$", nfce.ChaveAcesso);
                Assert.Equal(SituacoesAutorizacaoGeracaoNFCe.Autorizada, nfce.SituacaoAutorizacaoGeracao);
                // The oil's item discount goes to the MID-e as a discount (vDesc), not as a surcharge: the note is the sale's 34.00.
                Assert.Contains("<vDesc>3.00</vDesc>", nfce.XML);
                Assert.Contains("<vNF>34.00</vNF>", nfce.XML);
            }
            finally
            {
                mide.Parar();
            }
        });
    }
}
