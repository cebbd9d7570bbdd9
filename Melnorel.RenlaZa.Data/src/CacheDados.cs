/*
 * Holds process-wide static state that the rest of the suite reads and writes directly, and
 * derives a few flags from it. Several flags are worked out lazily from marker .cfg files in the
 * executable folder. Each file is checked once and the answer is cached for the life of the
 * process, so VersaoPAFECF, UFAdotaPAFECF and LazyLoad depend on those files, on UFRegistroCliente
 * and on the which-application flags held in Util. Some values (replication in progress, forced
 * lazy load, replication connection id) are kept per managed thread, so each thread sees only its
 * own setting. The calculation helpers turn quantity and unit price into a two-decimal total and
 * back, and pick the lowest deferred-credit balance among the parties of a sale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Unico_Classes;
using NHibernate;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Every member is static, so values are shared by the whole process and all its threads,
    /// except the per-thread properties further down.
    /// </summary>
    public static class CacheDados
    {
        #region CacheDados
        public static List<FormaPagamentoPadrao> FormasPagamentoPadrao { get; set; }
        public static Boolean NFVendaPDVCFeSAT = false;

        public static List<CondicaoPagamento> CondicoesPagamento { get; set; }
        public static String UltimaMensagemTransacaoTEF { get; set; }
        public static ArrayList CacheGenerico { get; set; }
        public static Dictionary<int, double> ValoresMaximosAceitosAbastecimentosAutomacao { get; set; }
        public static Type TipoTelaPrincipal { get; set; }
        public static Boolean UsuarioCancelouEsperaPeriferico { get; set; }
        public static SituacoesTelaPDV SituacaoAnteriorTelaPDV { get; set; }
        public static List<AbastecimentoPendente> ListaAbastecimentos { get; set; }
        public static object InstanciaMenuPrincipal { get; set; }
        public static string DescricaoFormaPgtoCartaoECF { get; set; }
        public static List<RedeAdministradoraCartao> RedesAdministradorasCartao { get; set; }
        public static List<BandeiraCartao> BandeirasCartao { get; set; }
        public static List<GerenciadorTEF> GerenciadoresTEF { get; set; }

        public static Int32 TimeOutPagamentoQrBeltaro { get; set; }
        public static Boolean BotaoCancelarPagamentoQrBeltaro { get; set; }
        public static Boolean CancelarQrBeltaro { get; set; }
        public static TipoEstornoPagamentoQrBeltaro TipoEstornoPagamentoQrBeltaro { get; set; }
        public static Boolean AguardandoPagamentoQrBeltaro { get; set; }
        public static DateTime DataHoraInicioPesquisa { get; set; }
        #endregion

        /// <summary>
        /// Stores obj and returns its position as a handle for RecuperarCacheGenerico. The list is
        /// created on first use, so the first handle is 0 and each later call returns the next
        /// index.
        /// </summary>
        public static int AdicionarCacheGenerico(object obj)
        {
            if (CacheGenerico == null) CacheGenerico = new ArrayList();
            CacheGenerico.Add(obj);
            return CacheGenerico.Count - 1;
        }



        public static bool LogarDataLake
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the cache was never created or the index is past the end. With remover
        /// the slot is set to null rather than removed, so handles given out for later entries
        /// still point at the right objects; the list never shrinks.
        /// </summary>
        public static object RecuperarCacheGenerico(int indice, bool remover)
        {
            if (CacheGenerico == null || CacheGenerico.Count <= indice) return null;
            var objeto = CacheGenerico[indice];
            if (remover) CacheGenerico[indice] = null;
            return objeto;
        }

        /// <summary>
        /// Builds the item code from the entity id: products use the bare id, services get "S", and
        /// combo mixes and every other entity type get "C", so a service with id 12 gives "S12". A
        /// null entity gives an empty string.
        /// </summary>
        public static String ObterCodigoFiscalItem(TiposEntidadeItemVenda tipoEntidade, Object entidade)
        {
            if (entidade == null) return String.Empty;

            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                return (entidade as Produto).Id.ToString();
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                return "S" + (entidade as Servico).Id.ToString();
            else if (tipoEntidade == TiposEntidadeItemVenda.ComboMix)
                return "C" + (entidade as ComboMix).Id.ToString();
            else
            {
                // For the remaining types the id comes from a Combustivel, a Produto or, failing
                // both, the fuel of the Bico's tank, so a nozzle and its fuel yield the same code.
                if (entidade is Combustivel)
                    return "C" + (entidade as Combustivel).Id.ToString();
                else if (entidade is Produto)
                    return "C" + (entidade as Produto).Id.ToString();
                else
                    return "C" + (entidade as Bico).Tanque.Combustivel.Id.ToString();
            }
        }

     
        #region Versões
        public static bool ModoDesenvolvimento
        {
            get
            {
                return Util.ModoDesenvolvimento;
            }
        }

        public static bool PafEcfGeral => false;

        private static bool verificouExistenciaArquivoSemprePAFCFG = false;
        private static bool existeArquivoSemprePAFCFG = false;
        /// <summary>
        /// The file check runs on the first read only; creating or deleting SemprePaf.cfg
        /// afterwards has no effect until the process restarts.
        /// </summary>
        public static bool ExisteArquivoSemprePAFCFG
        {
            get
            {
                if (!verificouExistenciaArquivoSemprePAFCFG)
                {
                    existeArquivoSemprePAFCFG = File.Exists(Path.Combine(Util.PastaExecutavel, "SemprePaf.cfg"));
                    verificouExistenciaArquivoSemprePAFCFG = true;
                }

                return existeArquivoSemprePAFCFG;
            }
        }

        /// <summary>
        /// The checks run in priority order and the first match wins. The POS Wi-Fi app never uses
        /// PAF-ECF, while the build app and SemprePaf.cfg always do. After that the state must
        /// adopt it: outside the PDV that is enough, and inside the PDV it also needs either the
        /// state obligation or fiscal receipt emission configured for this PDV.
        /// </summary>
        public static bool VersaoPAFECF
        {
            get
            {
                if (ExecutandoAplicativoPOSWiFi) return false;

                if (ExecutandoAplicativoBuild) return true;

                if (ExisteArquivoSemprePAFCFG) return true;

                // Reading UFAdotaPAFECF can set PAFECFObrigatorioUF, which is read two checks
                // later, so that side effect already counts in this same call.
                if (!UFAdotaPAFECF) return false;

                if (!ExecutandoAplicativoPDV) return true;

                if (PAFECFObrigatorioUF) return true;

                return EmissaoCupomFiscalConfiguradaNestePDV;
            }
        }

        private static bool verificouExistenciaArquivoPAFCFG = false;
        private static bool existeArquivoPAFCFG = false;
        /// <summary>
        /// With paf.cfg present (checked once per process), every state counts as adopting.
        /// Otherwise the client's state, upper-cased, must appear in UFsPAFECF, and a null or empty
        /// list means no.
        /// </summary>
        public static bool UFAdotaPAFECF
        {
            get
            {
                if (PafEcfGeral) return true;

                if (!verificouExistenciaArquivoPAFCFG)
                {
                    existeArquivoPAFCFG = File.Exists(Path.Combine(Util.PastaExecutavel, "paf.cfg"));
                    verificouExistenciaArquivoPAFCFG = true;
                }

                // With paf.cfg present, the demonstration version also sets PAFECFObrigatorioUF,
                // which makes VersaoPAFECF true inside the PDV whatever the fiscal receipt
                // configuration.
                if (existeArquivoPAFCFG)
                {
                    // O arquivo paf.cfg faz com que o comportamento PAF ECF seja forçado como 
                    // previamente definido pela equipe
                    if (CacheDados.VersaoDemonstracao) PAFECFObrigatorioUF = true;

                    return true;
                }

                if (Util.IsNullOrEmpty(UFsPAFECF)) return false;

                // A null UF becomes an empty string. List entries are compared as they are, so
                // they must be upper-case to match the upper-cased UF.
                string ufLocalidadeCliente = (UFRegistroCliente ?? string.Empty).ToUpper();
                return UFsPAFECF.Contains(ufLocalidadeCliente);
            }
        }

        private static bool verificouExistenciaArquivoLazyLoadCFG = false;
        private static bool existeArquivoLazyLoadCFG = false;
        /// <summary>
        /// Replication on the current thread always turns lazy loading off, even when it is forced.
        /// Otherwise ForcarLazyLoad for this thread, or LazyLoad.cfg (checked once per process),
        /// turns it on.
        /// </summary>
        public static bool LazyLoad
        {
            get
            {
                if (ProcessandoReplicacaoDados) return false;

                if (ForcarLazyLoad) return true;

                if (!verificouExistenciaArquivoLazyLoadCFG)
                {
                    existeArquivoLazyLoadCFG = File.Exists(Path.Combine(Util.PastaExecutavel, "LazyLoad.cfg"));
                    verificouExistenciaArquivoLazyLoadCFG = true;
                }

                return existeArquivoLazyLoadCFG;
            }
        }

        public static List<string> UFsPAFECF { get; set; }

        private static String ufRegistroCliente = null;
        public static String UFRegistroCliente
        {
            get
            {
                return ufRegistroCliente;
            }
            set
            {
                // When SemprePaf.cfg exists, a non-blank UF entry read from it replaces whatever
                // value is assigned, trimmed and upper-cased; a blank entry keeps the assigned
                // value. The file's existence is cached, but the UF entry is re-read on every set.
                if (ExisteArquivoSemprePAFCFG)
                {
                    var ufPafCfg = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "SemprePAF.cfg"), "UF");
                    if (!Util.IsNullOrTrimEmpty(ufPafCfg)) value = ufPafCfg.Trim().ToUpper();
                }

                ufRegistroCliente = value;
            }
        }

        public static List<int> NumerosBicosAtivos { get; set; }
        public static List<Bico> ListaBicosDisponiveisParaVendaNestePDV { get; set; }

        /// <summary>
        /// With arredondar the product is rounded to 2 places with banker's rounding through
        /// decimal; otherwise it is truncated. Example: 0.5 × 4.27 = 2.135 gives 2.14 rounded (3 is
        /// odd, so it goes to the even 4) and 2.13 truncated.
        /// </summary>
        public static double CalcularValorTotalItem(double quantidade, double precoUnitario, bool arredondar)
        {
            if (arredondar)
                return (double)decimal.Round((decimal)(quantidade * precoUnitario), 2, MidpointRounding.ToEven);

            return Util.TruncarValor(quantidade * precoUnitario, 2);
        }

        /// <summary>
        /// Keeps the original value only when the truncated absolute difference equals
        /// limiarDiferenca exactly. Any other difference, zero or larger, returns the calculated
        /// value.
        /// </summary>
        public static double ValidarValorCalculado(double valorOriginal, double valorCalculado, double limiarDiferenca = 0.01)
        {
            double diferenca = Util.TruncarValor(Math.Abs(valorOriginal - valorCalculado), 2);
            return diferenca == limiarDiferenca ? valorOriginal : valorCalculado;
        }

        /// <summary>
        /// Starts from the quotient truncated to 3 places and steps up by 0.001 until the truncated
        /// total reaches valorTotalItem. Example: total 50.00 and price 5.899 give 8.4760…, so
        /// 8.476. Its total of 49.9999 truncates to 49.99, so the quantity becomes 8.477, whose
        /// 50.0058 truncates to 50.00 and is returned.
        /// </summary>
        public static double CalcularQuantidadeUsandoTruncamentoValores(double valorTotalItem, double precoUnitario)
        {
            // Rounding puts the incoming total on the same two-decimal grid as the truncated
            // products it is compared with in the loop.
            valorTotalItem = Math.Round(valorTotalItem, 2);
            double quantidade = Util.TruncarValor(valorTotalItem / precoUnitario, 3);

            while (Util.TruncarValor(precoUnitario * quantidade, 2) < valorTotalItem)
                quantidade = Math.Round(quantidade + 0.001, 3);

            // Steps back once when the last increment jumped past the total, which happens when
            // 0.001 of the price is more than a cent. Example: price 20 and total 10.01 give 0.500
            // (10.00), then 0.501 (10.02), then back to 0.500, so the result totals 10.00.
            if (Util.TruncarValor(precoUnitario * quantidade, 2) > valorTotalItem)
                quantidade = Math.Round(quantidade - 0.001, 3);

            return quantidade;
        }

        /// <summary>
        /// Picks the entity with the lowest SaldoCreditoPrazo among those with a positive credit
        /// limit, checking customer, agreement holder and vehicle in that order. The strict
        /// comparison keeps the earlier one on ties: customer 300, holder 150 and vehicle 150 give
        /// the holder. Returns null when none qualifies.
        /// </summary>
        public static SaldoCredito DefinirSaldoCreditoNotaPrazoDeterminante(Cliente cliente, Conveniado conveniado, Veiculo veiculo)
        {
            object entidadeCredito = null;
            double menorSaldo = double.MaxValue;
            // The initial Veiculo type is returned only when the vehicle wins, because a null
            // entity returns before the type is used.
            TiposEntidadeCredito tipoEntidadeCredito = TiposEntidadeCredito.Veiculo;

            if (cliente != null && cliente.Id > 0 && cliente.ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0d
                && cliente.SaldoCreditoPrazo < menorSaldo)
            {
                entidadeCredito = cliente;
                menorSaldo = cliente.SaldoCreditoPrazo;
                tipoEntidadeCredito = TiposEntidadeCredito.Cliente;
            }

            if (conveniado != null && conveniado.Id > 0 && conveniado.ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0d
                && conveniado.SaldoCreditoPrazo < menorSaldo)
            {
                entidadeCredito = conveniado;
                menorSaldo = conveniado.SaldoCreditoPrazo;
                tipoEntidadeCredito = TiposEntidadeCredito.Conveniado;
            }

            // A vehicle qualifies by having a plate with something besides dashes and spaces, not
            // by its Id.
            if (veiculo != null && veiculo.Placa != null && veiculo.Placa.Replace("-", "").Trim().Length > 0
                && veiculo.ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0d
                && veiculo.SaldoCreditoPrazo < menorSaldo)
            {
                entidadeCredito = veiculo;
                menorSaldo = veiculo.SaldoCreditoPrazo;
                tipoEntidadeCredito = TiposEntidadeCredito.Veiculo;
            }

            if (entidadeCredito == null) return null;

            var saldoCredito = new SaldoCredito();
            saldoCredito.TipoCredito = TiposCredito.NotasPrazo;
            saldoCredito.ValorSaldo = menorSaldo;
            saldoCredito.TipoEntidadeCredito = tipoEntidadeCredito;
            saldoCredito.EntidadeCredito = entidadeCredito;
            return saldoCredito;
        }

        public static DateTime DataHoraUltimaAtualizacaoAbastecimentos { get; set; }

        private static Boolean verificouVersaoDemonstracao = false;
        private static Boolean versaoDemonstracao = false;
        /// <summary>
        /// True only in development mode and when any of six spellings of the demonstration marker
        /// file exists; the answer is computed once per process.
        /// </summary>
        public static Boolean VersaoDemonstracao
        {
            get
            {
                if (!verificouVersaoDemonstracao)
                {
                    // Outside development mode the && skips all six file checks.
                    versaoDemonstracao = CacheDados.ModoDesenvolvimento && (
                           File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstracao.cfg")) ||
                           File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstração.cfg")) ||
                           File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstracao.cfg.txt")) ||
                           File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstração.cfg.txt")) ||
                           File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstracao.txt")) ||
                           File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstração.txt")));

                    verificouVersaoDemonstracao = true;
                }

                return versaoDemonstracao;
            }
        }

        public static Boolean TelaStatusProcessamentoCancelada { get; set; }
        public static Boolean UtilizarModuloTicketCarSiTefAntigo { get; set; }
        public static Boolean TelaPrincipalCarregada { get; set; }

        public static bool ModoHomologacaoTEF => false;

        public static bool AguardarTempoLimpezaMensagemCliSiTef => false;

        public static String CNAEEmpresa { get; set; }
        public static String CNPJEmpresa { get; set; }
        public static Boolean ImportandoPreContaExterna { get; set; }
        public static Boolean ArquivosNFCeCopiados { get; set; }
        public static bool ParametrosNFCeConfiguradosNosXMLs { get; set; }
        #endregion

        #region usados pelo PAF-ECF
        public static Boolean ImprimindoCupomFiscalAutomaticoPAFECF { get; set; }

        public static List<int> IDsNotasAlertaTempoContingencia_NFCe { get; set; }
        public static List<int> IDsNotasEventosContingenciaRejeitados_NFCe { get; set; }
        public static List<int> IDsNotasEventosContingenciaRejeitados_NFSe { get; set; }
        public static List<int> IDsNotasAlertaTempoContingencia_NFSe { get; set; }

        /// <summary>
        /// MG selects its own requirements version; any other UF, or a null one, uses the default
        /// version.
        /// </summary>
        public static string VersaoEspecificacaoRequisitosPAFECF =>
            UFRegistroCliente?.Trim().ToUpper() == "MG" ? InformacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_MG : InformacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_Padrao;

        public static string UsuarioPadraoAcessoPFWin => "REPLICADORCFWIN";
        public static string SenhaPadraoAcessoPFWin => "<SENHA_PADRAO_PFWIN>";
        public static string UsuarioSYSDBAAcessoPFWin => "SYSDBA";
        public static string SenhaSYSDBAAcessoPFWin => "masterkey";

        public static string UsuarioRabbitMQFilaDataLake => Util.UsuarioRabbitMQFilaDataLake;

        public static string SenhaRabbitMQFilaDataLake => Util.SenhaRabbitMQFilaDataLake;

        public delegate void DelegateForcarReplicacaoDados();
        public delegate bool DelegateMetodoVerificarEstadoInicioOperacao();
        public static DelegateForcarReplicacaoDados MetodoForcarReplicacaoDados;

        public static IComunicacaoUsuario ComunicacaoUsuario;

        /// <summary>
        /// Keyed by ManagedThreadId; an entry is added the first time a thread sets the flag and is
        /// never removed.
        /// </summary>
        private static IDictionary<int, bool> processandoReplicacaoDados_PorThread;

        private static readonly object bloqueioDadosPorThread = new object();

        public static double PercentualISSPadraoEmpresa = 0;

        /// <summary>
        /// Each thread reads only its own flag, and a thread that never set it reads false.
        /// LazyLoad reads this flag to turn lazy loading off during replication.
        /// </summary>
        public static bool ProcessandoReplicacaoDados
        {
            get
            {
                int idThread = Thread.CurrentThread.ManagedThreadId;

                lock (bloqueioDadosPorThread)
                {
                    if (processandoReplicacaoDados_PorThread == null ||
                        !processandoReplicacaoDados_PorThread.ContainsKey(idThread)) return false;

                    return processandoReplicacaoDados_PorThread[idThread];
                }
            }
            set
            {
                int idThread = Thread.CurrentThread.ManagedThreadId;

                lock (bloqueioDadosPorThread)
                {
                    if (processandoReplicacaoDados_PorThread != null)
                    {
                        if (processandoReplicacaoDados_PorThread.ContainsKey(idThread))
                            processandoReplicacaoDados_PorThread[idThread] = value;
                        else
                            processandoReplicacaoDados_PorThread.Add(idThread, value);
                    }
                    else
                    {
                        processandoReplicacaoDados_PorThread = new Dictionary<int, bool>();
                        processandoReplicacaoDados_PorThread.Add(idThread, value);
                    }
                }
            }
        }

        #endregion

        #region GerenciadoresTEF
        public static GerenciadorTEF GerenciadorTEFCliSiTef { get; set; }
        public static GerenciadorTEF GerenciadorTEFSeicon { get; set; }
        public static GerenciadorTEF GerenciadorTEF_DTEF { get; set; }
        public static GerenciadorTEF GerenciadorTEF_Auttar { get; set; }
        public static GerenciadorTEF GerenciadorTEF_QRBeltaro { get; set; }
        public static GerenciadorTEF GerenciadorTEF_Veloe { get; set; }
        public static List<GerenciadorTEF> GerenciadoresTEFUsadosComoFormaPagamento { get; set; }

        public static List<GerenciadorTEF> ServicosPagamentoIntegradoAtivos { get; set; }

        public static Dictionary<int, string> NomesConfiguradosGerenciadoresTEF { get; set; }
        /// <summary>
        /// Rebuilds the map from the NomesPersonalizadosGerenciadoresTEF profile, written as
        /// id:name pairs separated by ';' or '/'. For example, "3:Rede A;5:Rede B" gives {3: "Rede
        /// A", 5: "Rede B"}. The map is replaced first, so a blank profile leaves it empty rather
        /// than stale.
        /// </summary>
        public static void CarregarNomesConfiguradosGerenciadoresTEF()
        {
            NomesConfiguradosGerenciadoresTEF = new Dictionary<int, string>();

            var listaNomes = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NomesPersonalizadosGerenciadoresTEF);

            if (Util.IsNullOrTrimEmpty(listaNomes)) return;

            var itens = listaNomes.Split(new char[] { ';', '/' });

            foreach (var item in itens)
            {
                var itemSplit = item.Split(new char[] { ':' });
                // Pieces without exactly one colon are skipped, and a repeated id makes
                // Dictionary.Add throw.
                if (itemSplit.Length == 2)
                    NomesConfiguradosGerenciadoresTEF.Add(Util.ToInt32(itemSplit[0]), itemSplit[1]);
            }
        }

        /// <summary>
        /// Negative codes give "Erro" and 0 gives an empty string. Otherwise the name comes from
        /// the GerenciadoresTEF entry with that Id and communication type
        /// OutroSistemaPagamentoIntegrado, with a generic label when the list is null or nothing
        /// matches.
        /// </summary>
        public static string ObterNomeSistemaIntegradoPagamento(int codigoSistemaIntegrado)
        {
            if (codigoSistemaIntegrado < 0)
                return "Erro";
            else if (codigoSistemaIntegrado == 0)
                return string.Empty;

            string nome = "Sistema de Pagamento Integrado";
            if (GerenciadoresTEF != null)
            {
                GerenciadorTEF gerenciador = GerenciadoresTEF.FirstOrDefault(g => g.Id == codigoSistemaIntegrado
                                                                                  && g.TipoComunicacaoTEF == TiposComunicacaoTEF.OutroSistemaPagamentoIntegrado);
                if (gerenciador != null) nome = gerenciador.NomeApresentacao;
            }
            return nome;
        }

        /// <summary>
        /// Mantem referencia de uma instancia do objeto para forçar atualização se o computador de dados cair 
        /// e volta a ficar ativo, pois isso faz com que os PDV(s) e PDA(s) percam a referência do objeto
        /// </summary>
        public static Caixa UltimoCaixa { get; set; }
        #endregion

        #region verificações relacionadas a qual aplicativo está em execução
        /// <summary>
        /// These properties store nothing themselves: they read and write the flags in Util, so a
        /// set made here or there changes the same value.
        /// </summary>
        public static Boolean ExecutandoAplicativoPDA
        {
            get { return Util.ExecutandoAplicativoPDA; }
            set { Util.ExecutandoAplicativoPDA = value; }
        }
        public static Boolean ExecutandoAplicativoPDV
        {
            get { return Util.ExecutandoAplicativoPDV; }
            set { Util.ExecutandoAplicativoPDV = value; }
        }
        public static Boolean ExecutandoAplicativoGerenciadorTarefas
        {
            get { return Util.ExecutandoAplicativoGerenciadorTarefas; }
            set { Util.ExecutandoAplicativoGerenciadorTarefas = value; }
        }
        public static Boolean ExecutandoAplicativoPOSWiFi
        {
            get { return Util.ExecutandoAplicativoPOSWiFi; }
            set { Util.ExecutandoAplicativoPOSWiFi = value; }
        }
        public static Boolean ExecutandoAplicativoBuild
        {
            get { return Util.ExecutandoAplicativoBuild; }
            set { Util.ExecutandoAplicativoBuild = value; }
        }
        public static Boolean ExecutandoAplicativoITCFWin
        {
            get { return Util.ExecutandoAplicativoITCFWin; }
            set { Util.ExecutandoAplicativoITCFWin = value; }
        }
        public static Boolean ExecutandoAplicativoReplicador
        {
            get { return Util.ExecutandoAplicativoReplicador; }
            set { Util.ExecutandoAplicativoReplicador = value; }
        }
        public static Boolean ExecutandoAplicativoQueuePublisher
        {
            get { return Util.ExecutandoAplicativoQueuePublisher; }
            set { Util.ExecutandoAplicativoQueuePublisher = value; }
        }
        public static Boolean ExecutandoAplicativoQueueConsumer
        {
            get { return Util.ExecutandoAplicativoQueueConsumer; }
            set { Util.ExecutandoAplicativoQueueConsumer = value; }
        }
        public static Boolean ExecutandoAplicativoPAA
        {
            get { return Util.ExecutandoAplicativoPAA; }
            set { Util.ExecutandoAplicativoPAA = value; }
        }
        public static Boolean ExecutandoAplicativoSmartPos
        {
            get { return Util.ExecutandoAplicativoSmartPos; }
            set { Util.ExecutandoAplicativoSmartPos = value; }
        }
        #endregion

        #region TEF ECR (Servidor de pagamento integrado)
        public static bool IniciouAplicativoPDV { get; set; }
        public static bool PossuiExecutavelPDA { get; set; }
        #endregion

        #region Tela Principal
        public static bool ExibindoGridEncerrantes { get; set; }
        public static bool ExibindoGridItensPromocao { get; set; }
        public static bool ExibindoGridModalidadesCaixa { get; set; }
        public static bool ForcarUnproxy { get; set; }

        private static Dictionary<int, bool> forcarLazyLoad_porThread;
        /// <summary>
        /// Per thread, like ProcessandoReplicacaoDados: threads that never set it read false.
        /// Setting it on one thread does not force lazy loading on the others, and replication on
        /// the same thread still overrides it in LazyLoad.
        /// </summary>
        public static bool ForcarLazyLoad
        {
            get
            {
                int idThread = Thread.CurrentThread.ManagedThreadId;

                lock (bloqueioDadosPorThread)
                {
                    if (forcarLazyLoad_porThread == null ||
                        !forcarLazyLoad_porThread.ContainsKey(idThread)) return false;

                    return forcarLazyLoad_porThread[idThread];
                }
            }
            set
            {
                lock (bloqueioDadosPorThread)
                {
                    if (forcarLazyLoad_porThread == null) forcarLazyLoad_porThread = new Dictionary<int, bool>();

                    int idThread = Thread.CurrentThread.ManagedThreadId;

                    if (forcarLazyLoad_porThread.ContainsKey(idThread))
                        forcarLazyLoad_porThread[idThread] = value;
                    else
                        forcarLazyLoad_porThread.Add(idThread, value);
                }
            }
        }
        #endregion

        #region InformacoesAplicativo
        public static InformacoesAplicativo InformacoesAplicativo { get; set; }
        public static string CodigoMD5ListaArquivosAutenticados { get; set; }
        #endregion

        #region Parâmetros e variáveis usados como controle de versão do PDV/Servidor
        public static Dictionary<int, string> ValoresPadraoParametros { get; set; }

        /// <summary>
        /// Parameter 83 always yields "N" without consulting the table. Other ids yield their
        /// ValoresPadraoParametros entry, or an empty string when the table is null or empty or
        /// lacks the id.
        /// </summary>
        internal static string ObterValorPadraoParametro(int idParametro)
        {
            if (idParametro == 83) return "N";

            if (Util.IsNullOrEmpty(ValoresPadraoParametros)) return string.Empty;

            if (!ValoresPadraoParametros.ContainsKey(idParametro)) return string.Empty;

            return ValoresPadraoParametros[idParametro];
        }

        public static DateTime DataHoraUltimaLeituraParametros { get; set; }
        public static Version VersaoSistema { get; set; }
        #endregion

        #region
        public static Boolean SATAtivo { get; set; }
        public static Boolean NFCeAtiva { get; set; }

        /// <summary>
        /// A null entity type never needs rounding. With NFC-e active and its rounding parameter
        /// on, every type rounds. With SAT active, only services and products that are not
        /// additive/reagent round, so any other type returns false when NFC-e rounding is off.
        /// </summary>
        public static bool VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda? tipoEntidade, bool AditivoReagente = false)
        {
            if (tipoEntidade == null) return false;

            return (
                (NFCeAtiva && ParametroArredondarValorItemNFCe)
                ||
                (SATAtivo
                    && ((tipoEntidade == TiposEntidadeItemVenda.Produto && !AditivoReagente)
                        || tipoEntidade == TiposEntidadeItemVenda.Servico)));
        }
        #endregion

        #region Logs
        public static bool GerarLogsAdicionais
        {
            get { return Util.GerarLogsAdicionais; }
            set { Util.GerarLogsAdicionais = value; }
        }

        /// <summary>
        /// Writes only when the PAA app is running and extra logging is switched on.
        /// </summary>
        public static void gravaLogPaa(string mensagem)
        {
            if (CacheDados.ExecutandoAplicativoPAA && CacheDados.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Paa, mensagem);
        }

        public static void gravaLogSmartPos(string mensagem)
        {
            //só grava o log no SmartPOS
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                Util.GerarLog(TiposLog.SmartPos, mensagem);
        }
        #endregion

        #region verificações relacionadas a nomes e pastas de aplicativos a serem executados
        /// <summary>
        /// Checks in a fixed order, so when several flags are set the replicator wins, then the
        /// PDV, the PDA and the task manager. Any other app, such as POS Wi-Fi, PAA or SmartPos,
        /// reports Desconhecido.
        /// </summary>
        public static string ObterNomeAplicativoEmExecucao()
        {
            if (CacheDados.ExecutandoAplicativoReplicador)
                return AplicativosPostoFacil.ServicoReplicador.GetDescription();
            else if (CacheDados.ExecutandoAplicativoPDV)
                return AplicativosPostoFacil.PDV.GetDescription();
            else if (CacheDados.ExecutandoAplicativoPDA)
                return AplicativosPostoFacil.PDA.GetDescription();
            else if (CacheDados.ExecutandoAplicativoGerenciadorTarefas)
                return AplicativosPostoFacil.GerenciadorFilasTarefas.GetDescription();
            return AplicativosPostoFacil.Desconhecido.GetDescription();
        }
        #endregion

        public static bool EmissaoCupomFiscalConfiguradaNestePDV { get; set; }


        public static bool PAFECFObrigatorioUF { get; set; }
        public static bool PAFECFAtivoInicializacaoSistema { get; set; }

        public static Int32 SegundosTimeoutMetodos_PFSOA { get; set; }
        public static Int32 SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs { get; set; }

        private static IDictionary<int, int> idConexaoBancoDadosExecutandoReplicacao_PorThread;
        /// <summary>
        /// Uses the same per-thread scheme as ProcessandoReplicacaoDados; threads that never set a
        /// value read 0.
        /// </summary>
        public static int IdConexaoBancoDadosExecutandoReplicacao
        {
            get
            {
                int idThread = Thread.CurrentThread.ManagedThreadId;

                lock (bloqueioDadosPorThread)
                {
                    if (Util.IsNullOrEmpty(idConexaoBancoDadosExecutandoReplicacao_PorThread) ||
                        !idConexaoBancoDadosExecutandoReplicacao_PorThread.ContainsKey(idThread)) return 0;

                    return idConexaoBancoDadosExecutandoReplicacao_PorThread[idThread];
                }
            }
            set
            {
                int idThread = Thread.CurrentThread.ManagedThreadId;

                lock (bloqueioDadosPorThread)
                {
                    if (idConexaoBancoDadosExecutandoReplicacao_PorThread != null)
                    {
                        if (idConexaoBancoDadosExecutandoReplicacao_PorThread.ContainsKey(idThread))
                            idConexaoBancoDadosExecutandoReplicacao_PorThread[idThread] = value;
                        else
                            idConexaoBancoDadosExecutandoReplicacao_PorThread.Add(idThread, value);
                    }
                    else
                    {
                        idConexaoBancoDadosExecutandoReplicacao_PorThread = new Dictionary<int, int>();
                        idConexaoBancoDadosExecutandoReplicacao_PorThread.Add(idThread, value);
                    }
                }
            }
        }
        public static bool GerandoArquivoListaArquivosAutenticadosPAFECF { get; set; }

        #region Envio da movimentação PAF ECF
        public static List<int> IDsParametrosClientePesquisa = new List<int>() { 5, 8, 11, 12, 20, 67, 71 };

        #endregion

        public static bool ParametroArredondarValorItemNFCe { get; set; }
        public static bool MostrarNumeroBuildVersao => AssemblyExtraInfo.MostrarNumeroBuildVersao;
        /// <summary>
        /// Shows 4 version digits when the build number is displayed, otherwise 3.
        /// </summary>
        public static int NumeroDigitosVersaoApresentados => MostrarNumeroBuildVersao ? 4 : 3;
        #region Envio do CFe pelo MIDe
        public static bool EmitirCFeSATPeloMIDe { get; set; }
        #endregion

        #region Envio da NFCe pelo MIDe
        public static bool EmitirNFCePeloMIDe { get; set; }
        #endregion

        #region NFE Avulsa
        public static bool ObrigarNFeClientePJ { get; set; }
        public static bool BloquearNFeAcobertamento { get; set; }
        #endregion

        #region TEF DTEF
        public static ModoDesfazimentoDTEF ModoDesfazimentoDTEF { get; set; }
        #endregion

        #region Numero de casas decimais qtde cartao combustivel sitef
        public static int NumeroCasasDecimaisQtdeCartaoCombustivelSitef { get; set; }
        #endregion

        public static FormatoRequisicaoPFSOA FormatoRequisicaoPFSOA { get; set; }


        #region Atributos usados para o POSTO Facil APP

        /// <summary>
        /// Valor na memória da expiração do token Unico
        /// </summary>
        public static DateTime DataExpiracaoTokenUnico { get; set; }

        /// <summary>
        /// Token na memória 
        /// </summary>
        public static String TokenFidelidadeUnico { get; set; }
        /// <summary>
        /// Guarda o cliente encontrado em memória 
        /// </summary>
        public static ConsultaClienteResponse dadosClienteUnico { get; set; }

        /// <summary>
        /// Guarda a NSU de consultar cliente em memoria
        /// </summary>
        public static String NSUOperacaoUnico { get; set; }

        #endregion

    }
}
