/*
 * The till of the tests: a database made by db/CriarBanco and filled as the back office fills it
 * (company, coverage, the till PDV 1, users with password and profile, employees, accounts,
 * products and fuels with prices, the profile values the jobs read), the settings file the
 * configuration program writes, the start the program makes (013 App, 014 Login.inicializarSistema),
 * the login as 014 Login.telaLogin_OKClick runs it, the till window's start (EntrarNoPDV, where
 * the till defines its payment methods) and the shift's opening (AbrirCaixa). The operator's
 * answers come from Operador (tests/TEFDedicado/ComunicacaoUsuarioTEF). The registration and
 * licence checks stay in force: the login goes on from the point after them (validarLogin).
 * A test runs its body with PostoTeste.NoPrograma(() => { ... }) and makes its own database there:
 * new PostoTeste("<area>_<what>", extra profile values), then Iniciar, Entrar, EntrarNoPDV, AbrirCaixa.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Tests.TEFDedicado;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Tests.Business
{
    using Replicador = Melnorel.RenlaZa.Replicador.Business.Replicador;

    public class PostoTeste
    {
        public readonly ComunicacaoUsuarioTEF Operador = new ComunicacaoUsuarioTEF();
        public readonly Melnorel.RenlaZa.Business.ConexaoBancoDados Conexao;

        // Users (login, password, role, access permissions) as the back office registers them.
        public static readonly (string Login, string Senha, string Papel, string[] Permissoes)[] Usuarios =
        {
            ("GERENTE", "1234", "A", new[] { "1", "1.1", "1.1.1", "2", "2.1", "2.1.1", "3", "3.1", "3.1.1" }),
            ("CAIXA", "4321", "O", new[] { "1", "1.1", "1.1.1" }),
        };

        public readonly Data.Funcionario Frentista = new Data.Funcionario { Id = 1, Codigo = 1, Nome = "JOAO FRENTISTA", TipoPessoa = "F", Ativo = true };

        // The values of the profiles the jobs read (cobertura-wide values).
        public static readonly Dictionary<PerfisLogicos, string> PerfisPadrao = new Dictionary<PerfisLogicos, string>
        {
            { PerfisLogicos.DefinicaoTipoPDV, ((int)TiposPDV.PDV).ToString() },
            { PerfisLogicos.CF_NFE_FabricanteECF, ((int)FabricantesECF.Console - 1).ToString() },
            { PerfisLogicos.NumeroColunasImpressao, "48" },
            { PerfisLogicos.ApresentarTelaConferenciaDinheiroNaoDepositadoFechamento, "s" },
            { PerfisLogicos.ApresentarRelatorioFechamentoCaixa, "0" },
            { PerfisLogicos.PERMITIR_LANC_CONSUMO_PROPRIO, "2" },
        };

        public PostoTeste(string nome, params (PerfisLogicos Perfil, string Valor)[] perfis)
        {
            // As 013 App.Main marks the process.
            Sistema.RegistrarMainThreadId();
            Sistema.UsarControleSessaoThreadSafe = true;
            Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;
            CacheDados.ExecutandoAplicativoPDA = false;
            CacheDados.ExecutandoAplicativoPDV = true;
            Util.DefinirNomesModuloPDV();
            CacheDados.IniciouAplicativoPDV = true;
            CacheDados.ComunicacaoUsuario = Operador.Instancia;

            var banco = BancoTeste.CriarBanco(nome);
            Conexao = new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = nome, DadosConexao = banco.DadosConexao, Senha = banco.Senha };
            Sistema.ConfigurarSessao(Conexao);

            var cobertura = new Cobertura { Id = 1, Descricao = "PISTA" };
            var grupoPerfil = new GrupoPerfil { Id = 1, Descricao = "PDV", Ordem = 1 };
            var tipoGasolina = new TipoCombustivel { Id = 1, Descricao = "GASOLINA", Codinome = "GAS", Ordem = 1, UnidadeMedida = 1, Combustivel = true };
            var gasolina = new Data.Combustivel { Id = 1, Descricao = "GASOLINA COMUM", Abreviacao = "GC", Codinome = "GC", Ordem = 1, Tipo = tipoGasolina, CodigoNCM = "27101259", CodigoANP = "320102001" };
            var permissoes = Usuarios.SelectMany(u => u.Permissoes).Distinct().ToDictionary(c => c, c => new PermissaoAcesso { Codigo = c, Descricao = "Permissão " + c, Ativo = true });
            var valoresPerfis = PerfisPadrao.ToDictionary(p => p.Key, p => p.Value);
            foreach (var p in perfis)
                valoresPerfis[p.Perfil] = p.Valor;

            var cadastros = new List<object>
            {
                new Data.Empresa { Id = 1, Nome = "POSTO TESTE LTDA", Fantasia = "POSTO TESTE", CNPJ = "11222333000181", InscricaoEstadual = "110042490114", UF = "SP", Ativo = true },
                cobertura,
                new Data.PDV { Id = 1, Descricao = "PDV 1", Ativo = true, Cobertura = cobertura, ResponsavelFechamentoEncerrantes = true },
                Frentista,
                new Data.ContaCorrente { Id = 1, Descricao = "CAIXA GERAL", Tipo = (int)TiposContaCorrente.CaixaFisico, Ativo = true },
                new Data.ContaCorrente { Id = 2, Descricao = "BANCO", Tipo = 2, Ativo = true },
                new TipoRetirada { Id = 1, Descricao = "DEPOSITO", DescricaoAbreviada = "DEP" },
                new TipoModalidadeCaixa { Id = 1, Descricao = "TROCO INICIAL", NaturezaFinanceira = NaturezasFinanceiras.Entrada, Utilizado = true },
                new TipoModalidadeCaixa { Id = 2, Descricao = "TROCO FINAL", NaturezaFinanceira = NaturezasFinanceiras.Troco, Utilizado = true },
                new TipoModalidadeCaixa { Id = 3, Descricao = "DINHEIRO", NaturezaFinanceira = NaturezasFinanceiras.Moeda, Utilizado = true },
                new Data.Produto { Id = 1, Descricao = "OLEO LUBRIFICANTE 1L", DescricaoAbreviada = "OLEO 1L", PrecoVendaVista = 30, PrecoVendaPrazo = 32, Ativo = true, PermitirVenda = true, ConcederDescontoVenda = true, CodigoNCM = "27101932" },
                new Data.Produto { Id = 2, Descricao = "AGUA MINERAL 500ML", DescricaoAbreviada = "AGUA 500ML", PrecoVendaVista = 3.5, PrecoVendaPrazo = 3.5, Ativo = true, PermitirVenda = true, ConcederDescontoVenda = true, CodigoNCM = "22011000" },
                tipoGasolina,
                gasolina,
                new PrecoCombustivel { Combustivel = gasolina, DataMovimento = DateTime.Today.AddDays(-1), Turno = 1, PrecoVendaVista = 5.99, PrecoVendaPrazo = 6.19 },
                grupoPerfil,
            };
            cadastros.AddRange(permissoes.Values);
            cadastros.AddRange(Usuarios.Select(u => (object)new Data.Usuario
            {
                Login = u.Login, Senha = Sistema.CriptografarSenha(u.Senha), Papel = u.Papel, DataInclusao = DateTime.Today,
                Permissoes = new HashedSet<PermissaoAcesso>(u.Permissoes.Select(c => permissoes[c]).ToList()),
                Grupos = new HashedSet<Grupo>(), Restricoes = new HashedSet<PermissaoAcesso>(),
            }));
            // The profile catalogue the back office replicates, one record for every profile the code reads
            // (numeric, 0 unless given), shown on the till and hidden only on the PDA
            // (Perfil.extrairApenasValoresTerminalSolicitado), with the values given.
            foreach (int id in Enum.GetValues(typeof(PerfisLogicos)).Cast<int>().Distinct())
            {
                bool comValor = valoresPerfis.TryGetValue((PerfisLogicos)id, out string valor);
                var perfil = new PerfilGenerico { Id = id, Descricao = ((PerfisLogicos)id).ToString(), TipoDado = comValor ? "T" : "I", ValorMaximo = int.MaxValue, OrdemDentroGrupo = id, Ativo = true, GrupoPerfil = grupoPerfil, VisibilidadePorTipoTerminal = TiposFuncionamentoPerfilTerminal.ApenasTerminal };
                cadastros.Add(perfil);
                if (comValor)
                    cadastros.Add(new ValorPerfil { Valor = valor, PerfilGenerico = perfil });
            }
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                foreach (object cadastro in cadastros)
                    Sistema.Sessao.Save(cadastro);
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
        }

        /// <summary>
        /// Runs a test's body as the program runs, in an application domain of its own whose folder is
        /// the test build's (the program's folder, with ..\Config\cfwin.ini beside it): the program's
        /// static state starts afresh, as in a new process. A failure in the body fails the test.
        /// </summary>
        public static void NoPrograma(CrossAppDomainDelegate corpo)
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ApplicationBase = Path.GetDirectoryName(typeof(PostoTeste).Assembly.Location);
            setup.ConfigurationFile = typeof(PostoTeste).Assembly.Location + ".config";
            AppDomain dominio = AppDomain.CreateDomain("PDV", null, setup);
            dominio.DoCallBack(new Execucao { Corpo = corpo }.Executar);
            if (dominio.GetData("falha") is string falha)
                throw new Xunit.Sdk.XunitException(falha);
        }

        [Serializable]
        private class Execucao
        {
            public CrossAppDomainDelegate Corpo;

            public void Executar()
            {
                try
                {
                    Corpo();
                }
                catch (Exception e)
                {
                    AppDomain.CurrentDomain.SetData("falha", e.ToString());
                }
            }
        }

        /// <summary>
        /// The program's start up to the login screen: the settings the configuration program
        /// (ConfigCFWin) writes for this database and till 1, the application information file the
        /// installation makes, then 013 App and 014 Login.inicializarSistema / prepararTelaLogin.
        /// </summary>
        public bool Iniciar()
        {
            Configuracao.GravarConfiguracoesBasicasRenlaZa("0", "1", Conexao, false, false, false, false);

            Data.InformacoesAplicativo informacoesAplicativo = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile() ?? Fiscal.CriarArquivoInformacoesAplicativo();
            if (!Sistema.Inicializar(Fiscal.VerificarVersaoSistemaInformacoesAplicativo(informacoesAplicativo), out bool abortar))
                return false;
            Replicador.Inicializar(true, null);

            Sistema.ConfigurarSessao(Configuracao.ConexaoPadrao);
            return true;
        }

        /// <summary>
        /// The login as Login.telaLogin_OKClick runs it after validarLogin (the licence checks):
        /// null when accepted, else the message the operator was shown.
        /// </summary>
        public string Entrar(string login, string senha)
        {
            int mensagens = Operador.Mensagens.Count;
            string recusa()
            {
                return Operador.Mensagens.Skip(mensagens).FirstOrDefault() ?? "recusado";
            }

            if (Util.IsNullOrTrimEmpty(login))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Digite um nome de usuário", TiposMensagem.Aviso);
                return recusa();
            }
            if (string.Empty.Equals(senha))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Digite a senha do usuário", TiposMensagem.Aviso);
                return recusa();
            }

            Melnorel.RenlaZa.Business.PDV.TratarMigracaoIDsInformacoesSistema();
            if (Fiscal.VerificarOutraEstacaoProcessandoAtualizacaoHashCodesTotaisTabelasPAFECF())
                return recusa();
            Fiscal.TratarPreenchimentoHashCodesTotaisTabelasPAFECF();
            // verificarCargaInicial on a database with data.
            Perfil.AtualizarPerfis();
            Seguranca.AtualizarPermissoes();

            Data.Usuario usuario = Sistema.Sessao.CreateCriteria<Data.Usuario>().Add(Restrictions.Eq("Login", login)).SetMaxResults(1).UniqueResult<Data.Usuario>();
            if (usuario == null || usuario.Senha != Sistema.CriptografarSenha(senha))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Usuário e/ou senha inválido(s).", TiposMensagem.Erro);
                return recusa();
            }
            Sistema.RegistrarUsuarioAtual(usuario);

            Data.PDV pdv = Melnorel.RenlaZa.Business.PDV.RecuperarPorId((int)Sistema.NumeroTerminal);
            if (pdv == null || !pdv.Ativo || pdv.Cobertura == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO: O número do terminal de PDV configurado ({0}) não está cadastrado ou está inativo.", Sistema.NumeroTerminal), TiposMensagem.Advertencia);
                return recusa();
            }
            Sistema.RegistrarPDV(pdv);

            if (Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.NFCe))
                Melnorel.RenlaZa.Business.NFCe.VerificarControleSeriesNFCe();
            Perfil.RecarregarConteudoPerfisMemoria();
            Melnorel.RenlaZa.Business.Combustivel.AcertarConfiguracaoPFCBIMedicaoTanques();
            Melnorel.RenlaZa.Business.Combustivel.RegistrarNumeroCasasDecimaisCombustivelAdmRestrita();
            CacheDados.ObrigarNFeClientePJ = Melnorel.RenlaZa.Business.DocumentoFiscal.verificarAtivacaoProibicaoNFCECNPJ();
            CacheDados.BloquearNFeAcobertamento = Melnorel.RenlaZa.Business.DocumentoFiscal.verificarAtivacaoBloqueioNFAcobertamento();
            Replicador.VerificarTarefasReplicacaoAvulsas(Sistema.Sessao, Sistema.Conexao, false);
            Melnorel.RenlaZa.Business.Cliente.RecalcularPosicaoCreditoTodosClientes();

            var computador = Sistema.Sessao.QueryOver<Computador>().Where(c => c.SerialHD == Sistema.NumeroSerieHD.SubstringEx(20)).List().FirstOrDefault();
            if (computador == null)
                Melnorel.RenlaZa.Business.DAO.Salvar(computador = new Computador { SerialHD = Sistema.NumeroSerieHD.SubstringEx(20), PDV = new Data.PDV { Id = Sistema.NumeroTerminal } });
            Configuracao.GravarUltimoUsuario(login);
            Sistema.RegistrarComputadorAtual(computador);

            // MenuPrincipal, behind the registration (Registro.IdEmpresa): the company and the till's last shift.
            Sistema.ObterDadosEmpresa(1);
            Sistema.UltimoCaixa = Melnorel.RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false);
            return null;
        }

        /// <summary>
        /// The till window's start (014 PDV.CamposConstrutor.xaml.cs constructor) behind its licence checks: the
        /// profiles, the payment methods the till defines, the TEF managers, the fiscal printer
        /// the profiles name (the fiscal document's start, NFC-e or SAT, goes before it), the
        /// devices and the till's state (Business.PDV.Inicializar). Refused entry fails the test.
        /// </summary>
        public void EntrarNoPDV()
        {
            Sistema.ModoConsulta = false;
            Sistema.AbortarEntradaCaixa = false;
            Perfil.RecarregarConteudoPerfisMemoria();
            Sistema.UtilizaAutomacaoBombas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TIPO_PONTO_VENDA) == "s";
            Sistema.ExistemFichasCadastradas = Melnorel.RenlaZa.Business.FichaPreConta.VerificarExistenciaFichasCadastradas();
            Melnorel.RenlaZa.Business.FormaPagamento.DefinirFormasPagamentoPadrao();
            TEF.CarregarGerenciadoresTEF();
            Melnorel.RenlaZa.Business.Pagamento.CarregarServicosPagamentoIntegradoAtivos();
            Melnorel.RenlaZa.Business.Cartao.LerParametroDataBaseCalculoDepositoCartao();
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoModeloBico)) == 0)
                CacheDados.NumerosBicosAtivos = Melnorel.RenlaZa.Business.Bico.RecuperarNumerosBicosAtivos();
            Sistema.NFCeAtiva = false;
            Sistema.SATAtivo = false;
            IniciarDocumentoFiscal();
            if (!ComunicacaoECF.DefinirFabricanteECF(out string falhaECF))
                throw new InvalidOperationException(falhaECF);
            TEF.InicializarGerenciadoresTEFUtilizados();
            Sistema.UtilizaGaveta = Melnorel.RenlaZa.Business.PDV.InicializarGaveta();
            Melnorel.RenlaZa.Business.PDV.Inicializar();
            if (Sistema.AbortarEntradaCaixa)
                throw new InvalidOperationException("Entrada no PDV recusada: " + string.Join("\r\n", Operador.Mensagens));
            Melnorel.RenlaZa.Business.PDV.ComunicacaoUsuario = CacheDados.ComunicacaoUsuario;
        }

        /// <summary>
        /// Opens the shift as the till does behind its licence check (PDV.AbrirCaixa): the opening
        /// window (EntradaDadosAberturaCaixa) with the suggested date and shift and the responsible
        /// identified by his code, then PDV.entradaDadosCaixa_Closed. With the last shift open the
        /// window only enters it, under the responsible given.
        /// </summary>
        public Data.Caixa AbrirCaixa(string codigoResponsavel)
        {
            Data.Caixa ultimoCaixa = Sistema.UltimoCaixa;
            bool abertura = ultimoCaixa == null || ultimoCaixa.Status == TiposStatusCaixa.Fechado;
            DateTime dataMovimento = abertura ? DateTime.Today : ultimoCaixa.DataMovimento;
            short turno = abertura ? Melnorel.RenlaZa.Business.Caixa.ObterProximoTurno(dataMovimento, Sistema.NumeroTerminal) : ultimoCaixa.Turno;
            var responsavel = (Data.Funcionario)Melnorel.RenlaZa.Business.Pessoa.Recuperar(codigoResponsavel, ClassesPessoa.Funcionario);

            Data.Caixa caixa;
            if (abertura)
            {
                caixa = Melnorel.RenlaZa.Business.Caixa.Abrir(Sistema.NumeroTerminal, dataMovimento, turno, responsavel, ultimoCaixa);
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.GridPOSEnviaValoresConsolidados, Sistema.InformarValoresConsolidadosPagamentosPOS ? "1" : "0", true);
                Melnorel.RenlaZa.Business.Produto.RealizarAlteracaoPrecos(dataMovimento, turno);
            }
            else
                caixa = Melnorel.RenlaZa.Business.Caixa.Atualizar(ultimoCaixa, responsavel);
            Sistema.UltimoCaixa = caixa;
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdPDVPai)) == 0 && Melnorel.RenlaZa.Business.PDV.VerificarPDVResponsavelFechamentoEncerrantes())
            {
                Melnorel.RenlaZa.Business.EstoqueTanqueCombustivel.ExecutarTratamentosEstoqueCombustivel_AberturaCaixa(caixa, !abertura);
                Melnorel.RenlaZa.Business.Abastecimento.AtualizarEncerrantesBicosTurno(caixa, MotivosSolicitacaoEncerrantes.Nenhum, string.Empty, false, false);
            }
            ComunicacaoECF.GravarDadosUltimaReducaoZ();
            return caixa;
        }

        /// <summary>
        /// The fiscal document the profile TipoDocumentoFiscal names, started as the till window does
        /// (PDV.CamposConstrutor.xaml.cs) behind its checks (the state's permission from the licence certificate, the
        /// back office's version, the service licence): NFC-e (through the MID-e client when
        /// EMISSAO_SAT_NFCE_POR_MIDE is 1) or SAT (the device of the profile FabricanteSAT).
        /// </summary>
        void IniciarDocumentoFiscal()
        {
            int tipo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocumentoFiscal));
            if (tipo == Util.GetId(TiposDocumentoFiscalParametro.NFCePreferencial))
            {
                CacheDados.EmitirNFCePeloMIDe = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EMISSAO_SAT_NFCE_POR_MIDE)) == 1;
                ResultadoMetodo resposta = Melnorel.RenlaZa.Business.NFCe.Inicializar(out bool faltouCopiarOsPlugins);
                if (!resposta.Sucesso || faltouCopiarOsPlugins)
                    throw new InvalidOperationException("NFC-e não inicializada: " + resposta.Mensagem);
                Sistema.NFCeAtiva = true;
                Melnorel.RenlaZa.Business.NFCe.IniciarControlesAuxiliares();
            }
            else if (tipo == Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT))
            {
                ResultadoMetodo resultado = ComunicacaoSAT.Inicializar();
                if (!resultado.Sucesso)
                    throw new InvalidOperationException("SAT não inicializado: " + resultado.Mensagem);
                Sistema.SATAtivo = true;
            }
        }
    }
}
