/*
 * Holds process-wide state for the data layer in static members: loaded lists, flags, company data
 * and derived settings. Several flags depend on whether a .cfg file is present in the executable
 * folder; each check runs once and its result is cached in a pair of static booleans. The
 * replication flag, forced lazy load and the replication connection id are kept per managed thread
 * id, so the same property can read differently on each thread. VersaoPAFECF chains build mode,
 * SemprePaf.cfg, UFAdotaPAFECF and PDV settings, and UFAdotaPAFECF can set PAFECFObrigatorioUF as
 * a side effect, so the order of reads matters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using System.Threading;

namespace Melnorel.RenlaZa.Data
{
    public static class CacheDados
    {
        /// <summary>
        /// Per-thread forced lazy-load flags, keyed by managed thread id, in a plain Dictionary
        /// created on the first write; it is only read and written inside a lock on
        /// travaForcarLazyLoad.
        /// </summary>
        private static Dictionary<int, bool> forcarLazyLoad_porThread;
        private static readonly object travaForcarLazyLoad = new object();

        /// <summary>
        /// Each verificou/existe pair caches one File.Exists result: the first flag records that
        /// the check ran and the second holds the answer. Nothing here resets them, so a file
        /// created or removed after the first read has no effect for the rest of the process.
        /// </summary>
        private static bool verificouExistenciaArquivoSemprePAFCFG = false;
        private static bool existeArquivoSemprePAFCFG = false;
        private static bool verificouExistenciaArquivoPAFCFG = false;
        private static bool existeArquivoPAFCFG = false;
        private static bool verificouExistenciaArquivoLazyLoadCFG = false;
        private static bool existeArquivoLazyLoadCFG = false;
        /// <summary>
        /// Backing field of UFRegistroCliente; it is null until assigned and may hold the UF
        /// override read from SemprePaf.cfg instead of the assigned value.
        /// </summary>
        private static string ufRegistroCliente = null;

        /// <summary>
        /// Cache for VersaoDemonstracao, using the same run-once scheme as the file flags above.
        /// </summary>
        private static bool verificouVersaoDemonstracao = false;
        private static bool versaoDemonstracao = false;

        public static List<int> IDsParametrosClientePesquisa = new List<int>() { 5, 8, 11, 12, 20, 67, 71 };
        public delegate void DelegateForcarReplicacaoDados();
        public delegate bool DelegateMetodoVerificarEstadoInicioOperacao();
        public static double PercentualISSPadraoEmpresa;
        public static IComunicacaoUsuario ComunicacaoUsuario;

        public static DelegateForcarReplicacaoDados MetodoForcarReplicacaoDados = null;
        /// <summary>
        /// Replication flag per managed thread id; it starts as a ConcurrentDictionary, and a
        /// thread with no entry reads false.
        /// </summary>
        private static IDictionary<int, bool> processandoReplicacaoDados_PorThread = new ConcurrentDictionary<int, bool>();

        public static List<FormaPagamentoPadrao> FormasPagamentoPadrao { get; set; }
        public static List<CondicaoPagamento> CondicoesPagamento { get; set; }

        public static string UltimaMensagemTransacaoTEF { get; set; }

        public static ArrayList CacheGenerico { get; set; }
        public static Dictionary<int, double> ValoresMaximosAceitosAbastecimentosAutomacao { get; set; }

        public static Type TipoTelaPrincipal { get; set; }

        public static bool UsuarioCancelouEsperaPeriferico { get; set; }
        public static SituacoesTelaPDV SituacaoAnteriorTelaPDV { get; set; }

        #region Métodos para o cache genérico

        /// <summary>
        /// Creates the list on first use and returns the slot index of the added object, which is
        /// the handle later passed to RecuperarCacheGenerico; for example, the third object added
        /// gets index 2.
        /// </summary>
        public static int AdicionarCacheGenerico(object obj)
        {
            if (CacheGenerico == null)
            {
                CacheGenerico = new ArrayList();
            }

            CacheGenerico.Add(obj);
            return CacheGenerico.Count - 1;
        }

        public static object RecuperarCacheGenerico(int indice, bool remover)
        {
            // An index past the end, or a cache that was never created, returns null instead of
            // throwing.
            if (CacheGenerico == null || CacheGenerico.Count <= indice)
            {
                return null;
            }

            object retorno = CacheGenerico[indice];

            if (remover)
            {
                // The slot is set to null rather than removed, so indices already handed out by
                // AdicionarCacheGenerico keep pointing at their objects; a slot that was taken
                // with remover reads as null afterwards.
                CacheGenerico[indice] = null;
            }

            return retorno;
        }

        #endregion

        public static List<AbastecimentoPendente> ListaAbastecimentos { get; set; }

        public static object InstanciaMenuPrincipal { get; set; }
        public static string DescricaoFormaPgtoCartaoECF { get; set; }
        public static List<RedeAdministradoraCartao> RedesAdministradorasCartao { get; set; }
        public static List<BandeiraCartao> BandeirasCartao { get; set; }
        public static List<GerenciadorTEF> GerenciadoresTEF { get; set; }

        public static DateTime DataHoraInicioPesquisa { get; set; }

        /// <summary>
        /// Builds the fiscal code of a sale item. A product returns its Id as is, and a service
        /// gets an S prefix (Id 42 gives S42). Anything else is treated as fuel with a C prefix,
        /// taking the fuel Id either from a Combustivel directly or from a Bico through its tank. A
        /// null entity gives an empty string.
        /// </summary>
        public static string ObterCodigoFiscalItem(TiposEntidadeItemVenda tipoEntidade, object entidade)
        {
            if (entidade == null)
            {
                return string.Empty;
            }

            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                return (entidade as Produto).Id.ToString();
            }

            if (tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                return "S" + (entidade as Servico).Id.ToString();
            }

            // This branch tests the runtime type instead of tipoEntidade, so a fuel item may
            // arrive either as a Combustivel or as a Bico.
            if (entidade is Combustivel)
            {
                return "C" + (entidade as Combustivel).Id;
            }

            return "C" + (entidade as Bico).Tanque.Combustivel.Id;
        }

        public static bool ModoDesenvolvimento
        {
            get
            {
                return Util.ModoDesenvolvimento;
            }
        }

        /// <summary>
        /// Hard-coded to false, so the first branch of UFAdotaPAFECF is never taken.
        /// </summary>
        public static bool PafEcfGeral
        {
            get { return false; }
        }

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
        /// Decided in a fixed order where the first match wins: build run, then SemprePaf.cfg, then
        /// the UF check, then, for the PDV application, either the UF making it mandatory or fiscal
        /// coupon emission being configured on this PDV. Any other application in an adopting UF
        /// gets true. Example: a PDV in an adopting UF, with PAFECFObrigatorioUF false and no
        /// coupon emission configured, gets false.
        /// </summary>
        public static bool VersaoPAFECF
        {
            get
            {

                #region Caso o aplicativo esteja sendo executado internamente pelo processo de build, ja retorna true para simular que esta sendo adotado o PAF-ECF e evitar entrar em locks

                if (ExecutandoAplicativoBuild)
                {
                    return true;
                }

                #endregion

                #region -IMPORTANTE- Verificar se esta sendo forcado a versao PAF-ECF atraves de arquivo separado, para evitar que este arquivo seja disponibilizado na Internet, para que nao sejam criados PDVs sem a utilizacao do Certificado Fiscal

                if (ExisteArquivoSemprePAFCFG)
                {
                    return true;
                }

                #endregion

                #region Analise padrao

                // Reading UFAdotaPAFECF here may set PAFECFObrigatorioUF, and the PDV branch below
                // reads that value right afterwards.
                if (!UFAdotaPAFECF)
                {
                    return false;
                }

                #region -IMPORTANTE- Necessario tratar o caso dos Integrados para evitar travamentos devido as alteracoes emergenciais solicitadas pela DGCI de limitar o fornecimento de certificados fiscais sem a certificacao PAF-ECF

                if (ExecutandoAplicativoPDV)
                { 
                    if (PAFECFObrigatorioUF)
                    {
                        return true;
                    }
                    else
                    {
                        return EmissaoCupomFiscalConfiguradaNestePDV;
                    }
                }

                #endregion

                return true;

                #endregion

            }
        }

        /// <summary>
        /// True when paf.cfg exists in the executable folder. Otherwise true when the client UF,
        /// uppercased and with null treated as empty, is in UFsPAFECF. The match uses
        /// List.Contains, so the entries in UFsPAFECF must already be uppercase.
        /// </summary>
        public static bool UFAdotaPAFECF
        {
            get
            {
                if (PafEcfGeral)
                {
                    return true;
                }

                if (!verificouExistenciaArquivoPAFCFG)
                {
                    existeArquivoPAFCFG = File.Exists(Path.Combine(Util.PastaExecutavel, "paf.cfg"));
                    verificouExistenciaArquivoPAFCFG = true;
                }

                if (existeArquivoPAFCFG)
                {
                    // Side effect: in the demonstration version, the presence of paf.cfg also
                    // marks PAF-ECF as mandatory for the UF, which makes VersaoPAFECF return true
                    // for the PDV.
                    if (VersaoDemonstracao)
                    {
                        PAFECFObrigatorioUF = true;
                    }

                    return true;
                }

                if (Util.IsNullOrEmpty(UFsPAFECF))
                {
                    return false;
                }

                var ufRegistroClienteLocal = (UFRegistroCliente ?? string.Empty).ToUpper();

                return UFsPAFECF.Contains(ufRegistroClienteLocal);
            }
        }

        /// <summary>
        /// Indica se a carga dos dados relacionados sera feita de forma eager (carga integral dos dados, caso flag)
        /// ou de forma lazy (carga dos dados ocorre apenas em caso de consulta pelo codigo na flag)
        /// </summary>
        public static bool LazyLoad
        {
            // Replication on the current thread always forces eager loading, even when lazy load
            // is forced on that same thread. Next comes the per-thread force flag, and last the
            // presence of LazyLoad.cfg, which is checked once per process.
            get
            {
                if (ProcessandoReplicacaoDados)
                {
                    return false;
                }

                if (ForcarLazyLoad)
                {
                    return true;
                }

                if (!verificouExistenciaArquivoLazyLoadCFG)
                {
                    existeArquivoLazyLoadCFG = File.Exists(Path.Combine(Util.PastaExecutavel, "LazyLoad.cfg"));
                    verificouExistenciaArquivoLazyLoadCFG = true;
                }

                return existeArquivoLazyLoadCFG;
            }
        }

        /// <summary>
        /// Compared against the uppercased client UF; for example, a list holding MG and SP matches
        /// a client UF assigned as sp.
        /// </summary>
        public static List<string> UFsPAFECF { get; set; }

        public static string UFRegistroCliente
        {
            get
            {
                return ufRegistroCliente;
            }
            // When SemprePaf.cfg exists and its UF key is not blank, that value, trimmed and
            // uppercased, replaces whatever is assigned; for example, assigning SP while the key
            // reads " rs " stores RS. Otherwise the value is stored exactly as given, with no
            // trimming or case change.
            set
            {
                if (ExisteArquivoSemprePAFCFG)
                {
                    var ConteudoArquivoSemprePAFCFG = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "SemprePAF.cfg"), "UF");
                    if (!Util.IsNullOrTrimEmpty(ConteudoArquivoSemprePAFCFG))
                    {
                        value = ConteudoArquivoSemprePAFCFG.Trim().ToUpper();
                    }
                }

                ufRegistroCliente = value;
            }
        }

        /// <summary>
        /// Kept per managed thread id, so setting it on one thread does not affect others, and a
        /// thread that never set it reads false. Entries are never removed, and a pooled thread
        /// keeps its id across work items, so callers set it back to false when replication ends.
        /// </summary>
        public static bool ProcessandoReplicacaoDados

        {
            get
            {
                var threadIdExecutando = Thread.CurrentThread.ManagedThreadId;

                if (Util.IsNullOrEmpty(processandoReplicacaoDados_PorThread) ||
                    !processandoReplicacaoDados_PorThread.ContainsKey(threadIdExecutando))
                {
                    return false;
                }

                return processandoReplicacaoDados_PorThread[threadIdExecutando];
            }

            set
            {
                int threadIdExecutando = Thread.CurrentThread.ManagedThreadId;

                if (processandoReplicacaoDados_PorThread != null)
                {
                    if (processandoReplicacaoDados_PorThread.ContainsKey(threadIdExecutando))
                    {
                        processandoReplicacaoDados_PorThread[threadIdExecutando] = value;
                    }
                    else
                    {
                        processandoReplicacaoDados_PorThread.Add(threadIdExecutando, value);
                    }
                }
                else
                {
                    processandoReplicacaoDados_PorThread = new Dictionary<int, bool>();
                    processandoReplicacaoDados_PorThread.Add(threadIdExecutando, value);
                }
            }
        }

        public static List<Bico> ListaBicosDisponiveisParaVendaNestePDV { get; set; }

        /// <summary>
        /// Metodo com logica de calculo padrao para situacoes em que os calculos serao feitos pela interface de usuario e
        /// eh necessario manter a coerencia dos valores de recalculo posteriores (abastecimentos Logix, itens vindos do Mix Telecom, etc...)
        /// </summary>

        public static double CalcularValorTotalItem(double quantidade, double precoUnitario, bool arredondar)
        {
            // Rounding goes through decimal with MidpointRounding.ToEven, so 2 × 1.2375 = 2.475
            // becomes 2.48 and 2 × 1.2125 = 2.425 becomes 2.42. The decimal cast first rounds the
            // double product to 15 significant digits, which brings a product that lands just off
            // the midpoint back onto it. Without rounding, the product is passed to
            // Util.TruncarValor with 2 digits.
            if (arredondar)
            {
                return (double)Math.Round((decimal)(quantidade * precoUnitario), 2, MidpointRounding.ToEven);
            }
            else
            {
                return Util.TruncarValor((quantidade * precoUnitario), 2);
            }
        }

        /// <summary>
        /// Picks, among client, conveniado and vehicle, the one with a positive credit limit
        /// parameter and the lowest term-note balance. They are checked in that order with a strict
        /// less-than, so a tie keeps the earlier one. The client and conveniado need Id &gt; 0, and
        /// the vehicle needs a plate that is not blank once hyphens are removed. Example: client
        /// balance 500 and vehicle balance 200, both with limits, gives a Veiculo result of 200. If
        /// none qualifies, the result is null.
        /// </summary>
        public static SaldoCredito DefinirSaldoCreditoNotaPrazoDeterminante(Cliente cliente, Conveniado conveniado, Veiculo veiculo)
        {
            object entidadeCreditoDeterminante = null;
            // Starting at double.MaxValue lets the first qualifying entity win the comparison.
            double saldoCreditoPrazoMome = double.MaxValue;
            TiposEntidadeCredito tipoCreditoDeterminante = TiposEntidadeCredito.Veiculo;

            if (cliente != null && cliente.Id > 0)
            {
                if (cliente.ParametroLimiteCreditoPrazo > 0 && cliente.SaldoCreditoPrazo < saldoCreditoPrazoMome)
                {
                    entidadeCreditoDeterminante = cliente;
                    saldoCreditoPrazoMome = cliente.SaldoCreditoPrazo;
                    tipoCreditoDeterminante = TiposEntidadeCredito.Cliente;
                }
            }

            if (conveniado != null && conveniado.Id > 0)
            {
                if (conveniado.ParametroLimiteCreditoPrazo > 0 && conveniado.SaldoCreditoPrazo < saldoCreditoPrazoMome)
                {
                    entidadeCreditoDeterminante = conveniado;
                    saldoCreditoPrazoMome = conveniado.SaldoCreditoPrazo;
                    tipoCreditoDeterminante = TiposEntidadeCredito.Conveniado;
                }
            }

            if (veiculo != null && veiculo.Placa != null && veiculo.Placa.Replace("-", string.Empty).Trim().Length > 0)
            {
                if (veiculo.ParametroLimiteCreditoPrazo > 0 && veiculo.SaldoCreditoPrazo < saldoCreditoPrazoMome)
                {
                    entidadeCreditoDeterminante = veiculo;
                    saldoCreditoPrazoMome = veiculo.SaldoCreditoPrazo;
                    tipoCreditoDeterminante = TiposEntidadeCredito.Veiculo;
                }
            }

            if (entidadeCreditoDeterminante == null)
            {
                return null;
            }
            else
            {
                return new SaldoCredito()
                {
                    TipoCredito = TiposCredito.NotasPrazo,
                    ValorSaldo = saldoCreditoPrazoMome,
                    TipoEntidadeCredito = tipoCreditoDeterminante,
                    EntidadeCredito = entidadeCreditoDeterminante
                };
            }
        }

        public static DateTime DataHoraUltimaAtualizacaoAbastecimentos { get; set; }
        public static bool ForcarUnproxy { get; set; }

        public static Dictionary<int, string> ValoresPadraoParametros { get; set; }

        /// <summary>
        /// Parameter 83 always yields N without looking at the dictionary. Any other id returns its
        /// configured default, or an empty string when Util.IsNullOrEmpty flags the dictionary or
        /// the id has no entry.
        /// </summary>
        internal static string ObterValorPadraoParametro(int idParametro)
        {
            if (idParametro == 83/*Prefixo_Nota_Unica*/)
            {
                return "N";
            }

            if (Util.IsNullOrEmpty(ValoresPadraoParametros))
            {
                return string.Empty;
            }

            if (!ValoresPadraoParametros.ContainsKey(idParametro))
            {
                return string.Empty;
            }

            return ValoresPadraoParametros[idParametro];
        }

        public static GerenciadorTEF GerenciadorTEFCliSiTef { get; set; }
        public static GerenciadorTEF GerenciadorTEFSeicon { get; set; }
        public static GerenciadorTEF GerenciadorTEF_DTEF { get; set; }

        public static Dictionary<int, string> NomesConfiguradosGerenciadoresTEF { get; set; }

        /// <summary>
        /// Always starts from a new empty dictionary, so a blank profile leaves it empty rather
        /// than null. The profile value is split on ; or / into id:name pairs; for example, 2:Rede
        /// A;5:Rede B/7 maps 2 and 5 and skips 7, which has no colon. Parts with more than one
        /// colon are skipped too, and names are not trimmed. A repeated id makes Dictionary.Add
        /// throw, keeping only the entries added before it.
        /// </summary>
        public static void CarregarNomesConfiguradosGerenciadoresTEF()
        {
            NomesConfiguradosGerenciadoresTEF = new Dictionary<int, string>();

            var perfilNomesPersonalizados = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NomesPersonalizadosGerenciadoresTEF);

            if (Util.IsNullOrTrimEmpty(perfilNomesPersonalizados))
            {
                return;
            }

            foreach (var itemNomePersonalizado in perfilNomesPersonalizados.Split(';', '/'))
            {
                var itemNomePersonalizadoSeparado = itemNomePersonalizado.Split(':');

                if (itemNomePersonalizadoSeparado.Length == 2)
                {
                    NomesConfiguradosGerenciadoresTEF.Add(Util.ToInt32(itemNomePersonalizadoSeparado[0]), itemNomePersonalizadoSeparado[1]);
                }
            }
        }

        /// <summary>
        /// Negative codes give Erro, and zero gives an empty string. A positive code starts from a
        /// generic label, which is replaced by the NomeApresentacao of the first TEF manager with
        /// that Id whose communication type is OutroSistemaPagamentoIntegrado. A manager with the
        /// same Id but another type keeps the generic label, and so does a GerenciadoresTEF list
        /// that is null.
        /// </summary>
        public static string ObterNomeSistemaIntegradoPagamento(int codigoSistemaIntegrado)
        {
            if (codigoSistemaIntegrado < 0)
            {
                return "Erro";
            }

            if (codigoSistemaIntegrado == 0)
            {
                return string.Empty;
            }

            var retorno = "Sistema de Pagamento Integrado";

            if (GerenciadoresTEF != null)
            {
                var sistemaIntegradoPagamento = GerenciadoresTEF.FirstOrDefault(g => g.Id == codigoSistemaIntegrado &&
                    g.TipoComunicacaoTEF == TiposComunicacaoTEF.OutroSistemaPagamentoIntegrado);

                if (sistemaIntegradoPagamento != null)
                {
                    retorno = sistemaIntegradoPagamento.NomeApresentacao;
                }
            }

            return retorno;
        }

        public static Caixa UltimoCaixa { get; set; }

        /// <summary>
        /// These ExecutandoAplicativo properties only forward to Util, so the state lives there and
        /// both views always agree.
        /// </summary>
        public static bool ExecutandoAplicativoPDA
        {
            get { return Util.ExecutandoAplicativoPDA; }
            set { Util.ExecutandoAplicativoPDA = value; }
        }

        public static bool ExecutandoAplicativoPDV
        {
            get { return Util.ExecutandoAplicativoPDV; }
            set { Util.ExecutandoAplicativoPDV = value; }
        }

        public static bool ExecutandoAplicativoGerenciadorTarefas
        {
            get { return Util.ExecutandoAplicativoGerenciadorTarefas; }
            set { Util.ExecutandoAplicativoGerenciadorTarefas = value; }
        }

        public static bool ExecutandoAplicativoPOSWiFi
        {
            get { return Util.ExecutandoAplicativoPOSWiFi; }
            set { Util.ExecutandoAplicativoPOSWiFi = value; }
        }

        public static bool ExecutandoAplicativoBuild
        {
            get { return Util.ExecutandoAplicativoBuild; }
            set { Util.ExecutandoAplicativoBuild = value; }
        }

        public static bool ExecutandoAplicativoITCFWin
        {
            get { return Util.ExecutandoAplicativoITCFWin; }
            set { Util.ExecutandoAplicativoITCFWin = value; }
        }

        public static bool ExecutandoAplicativoReplicador
        {
            get { return Util.ExecutandoAplicativoReplicador; }
            set { Util.ExecutandoAplicativoReplicador = value; }
        }

        public static bool IniciouAplicativoPDV { get; set; }

        public static bool PossuiExecutavelPDA { get; set; }

        public static bool ExibindoGridEncerrantes { get; set; }
        public static bool ExibindoGridItensPromocao { get; set; }
        public static bool ExibindoGridModalidadesCaixa { get; set; }

        /// <summary>
        /// Replication database connection id per managed thread id; a thread that never set one
        /// reads 0.
        /// </summary>
        private static IDictionary<int, int> idConexaoBancoDadosExecutandoReplicacao_PorThread = new ConcurrentDictionary<int, int>();

        /// <summary>
        /// Same per-thread behaviour as ProcessandoReplicacaoDados. Access to the dictionaries is
        /// synchronized.
        /// </summary>
        public static bool ForcarLazyLoad
        {
            get
            {
                var threadIdExecutando = Thread.CurrentThread.ManagedThreadId;

                // Reads take the same lock as writes because the map is a plain Dictionary, which
                // does not support a read running alongside a write.
                lock (travaForcarLazyLoad)
                {
                    if (forcarLazyLoad_porThread == null || !forcarLazyLoad_porThread.ContainsKey(threadIdExecutando))
                    {
                        return false;
                    }

                    return forcarLazyLoad_porThread[threadIdExecutando];
                }
            }

            set
            {
                lock (travaForcarLazyLoad)
                {
                    if (forcarLazyLoad_porThread == null)
                    {
                        forcarLazyLoad_porThread = new Dictionary<int, bool>();
                    }

                    var threadIdExecutando = Thread.CurrentThread.ManagedThreadId;

                    if (forcarLazyLoad_porThread.ContainsKey(threadIdExecutando))
                    {
                        forcarLazyLoad_porThread[threadIdExecutando] = value;
                    }
                    else
                    {
                        forcarLazyLoad_porThread.Add(threadIdExecutando, value);
                    }
                }
            }
        }

        public static InformacoesAplicativo InformacoesAplicativo { get; set; }

        public static string CodigoMD5ListaArquivosAutenticados { get; set; }

        public static Version VersaoSistema { get; set; }

        public static DateTime DataHoraUltimaLeituraParametros { get; set; }

        /// <summary>
        /// Atualmente usado somente para manter os sistemas de pagamentos integrados in-process no ITC-Win 
        /// (carregados pelo TEFHost do Gerenciador de Tarefas)
        /// </summary>
        public static List<GerenciadorTEF> ServicosPagamentoIntegradoAtivos { get; set; }
        public static bool SATAtivo { get; set; }
        public static bool NFCeAtiva { get; set; }

        /// <summary>
        /// A null type means no rounding. With NFC-e active and the NFC-e rounding parameter on,
        /// every item type rounds. With SAT active, only products and services round, so under SAT
        /// alone any other item type gets false.
        /// </summary>
        public static bool VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda? tipoEntidade)
        {
            if (tipoEntidade == null)
            {
                return false;
            }

            if (NFCeAtiva && ParametroArredondarValorItemNFCe)
            {
                return true;
            }

            if (SATAtivo && (tipoEntidade == TiposEntidadeItemVenda.Produto || tipoEntidade == TiposEntidadeItemVenda.Servico))
            {
                return true;
            }

            return false;
        }

        public static bool GerarLogsAdicionais
        {
            get { return Util.GerarLogsAdicionais; }
            set { Util.GerarLogsAdicionais = value; }
        }

        public static bool EmissaoCupomFiscalConfiguradaNestePDV { get; set; }

        public static bool PAFECFObrigatorioUF { get; set; }

        public static bool PAFECFAtivoInicializacaoSistema { get; set; }

        public static int SegundosTimeoutMetodos_PFSOA { get; set; }

        public static int SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs { get; set; }

        /// <summary>
        /// True only in development mode, and only when one of six demonstration file names exists
        /// in the executable folder: each name with or without its accented spelling, ending in
        /// .cfg, .cfg.txt or .txt. The result is computed once and cached like the file flags.
        /// </summary>
        public static bool VersaoDemonstracao
        {
            get
            {
                if (!verificouVersaoDemonstracao)
                {
                    #region Versao Demonstracao

                    versaoDemonstracao = (ModoDesenvolvimento && (File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstracao.cfg")) ||
                                                                 File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstração.cfg")) ||
                                                                 File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstracao.cfg.txt")) ||
                                                                 File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstração.cfg.txt")) ||
                                                                 File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstracao.txt")) ||
                                                                 File.Exists(Path.Combine(Util.PastaExecutavel, "VersaoDemonstração.txt"))));

                    verificouVersaoDemonstracao = true;

                    #endregion
                }

                return versaoDemonstracao;
            }
        }

        public static bool TelaStatusProcessamentoCancelada { get; set; }

        public static bool UtilizarModuloTicketCarSiTefAntigo { get; set; }

        public static bool TelaPrincipalCarregada { get; set; }

        /// <summary>
        /// Fixed to false, like AguardarTempoLimpezaMensagemCliSiTef below.
        /// </summary>
        public static bool ModoHomologacaoTEF => false;

        public static bool AguardarTempoLimpezaMensagemCliSiTef => false;

        public static string CNAEEmpresa { get; set; }

        public static string CNPJEmpresa { get; set; }

        public static bool ImportandoPreContaExterna { get; set; }

        public static bool ArquivosNFCeCopiados { get; set; }

        public static bool ParametrosNFCeConfiguradosNosXMLs { get; set; }

        /// <summary>
        /// Existe este flag, pois, pode ser detectado a impressao de cupom fiscal de cancelamento de ultima venda dependendo da impressora fiscal utilizada no PDV,
        /// quando for o caso, o cupom de cancelamento deve ser descartado
        /// Vide task [Fase2b-146]
        /// </summary>

        public static bool ImprimindoCupomFiscalAutomaticoPAFECF { get; set; }

        /// <summary>
        /// Lista contendo os ids de Notas de Contingencia que precisam ter seus eventos de rejeição comunicados ao Usuário
        /// Necessário no intuito de ser utilizado pelo timer que roda em Tela Principal em ConsultarDadosContingencia(), caso o usuário
        /// não consiga visualizar algum problema que seja detectado em tempo de geração de Evento.
        /// </summary>
        public static List<int> IDsNotasAlertaTempoContingencia_NFCe { get; set; }
        public static List<int> IDsNotasEventosContingenciaRejeitados_NFCe { get; set; }

        public static List<int> IDsNotasEventosContingenciaRejeitados_NFSe { get; set; }

        public static List<int> IDsNotasAlertaTempoContingencia_NFSe { get; set; }

        /// <summary>
        /// A client UF of MG, compared after trimming and uppercasing, selects the MG
        /// specification; any other UF, or a null one, selects the default. InformacoesAplicativo
        /// must be assigned before this is read.
        /// </summary>
        public static string VersaoEspecificacaoRequisitosPAFECF
        {
            get
            {
                //Long Term Support: 1LTS_PAF_MG (Baseado na validacao da SEF-MG, que difere da versao padrao)
                if (UFRegistroCliente != null && UFRegistroCliente.Trim().ToUpper() == "MG")
                {
                    return InformacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_MG;
                }

                return InformacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_Padrao;
            }
        }

        public static string UsuarioPadraoAcessoPFWin
        {
            get { return "REPLICADORCFWIN"; }
        }

        public static string SenhaPadraoAcessoPFWin
        {
            get { return "<REPLICATOR_PASSWORD>"; }
        }

        public static string UsuarioSYSDBAAcessoPFWin
        {
            get { return "SYSDBA"; }
        }

        public static string SenhaSYSDBAAcessoPFWin
        {
            get { return "masterkey"; }
        }

        /// <summary>
        /// Same per-thread scheme as ProcessandoReplicacaoDados; the getter returns 0 when the
        /// current thread has recorded no connection id.
        /// </summary>
        public static int IdConexaoBancoDadosExecutandoReplicacao
        {
            get
            {
                var threadIdExecutando = Thread.CurrentThread.ManagedThreadId;

                if (Util.IsNullOrEmpty(idConexaoBancoDadosExecutandoReplicacao_PorThread) ||
                    !idConexaoBancoDadosExecutandoReplicacao_PorThread.ContainsKey(threadIdExecutando))
                {
                    return 0;
                }

                return idConexaoBancoDadosExecutandoReplicacao_PorThread[threadIdExecutando];
            }

            set
            {
                var threadIdExecutando = Thread.CurrentThread.ManagedThreadId;

                if (idConexaoBancoDadosExecutandoReplicacao_PorThread != null)
                {
                    if (idConexaoBancoDadosExecutandoReplicacao_PorThread.ContainsKey(threadIdExecutando))
                    {
                        idConexaoBancoDadosExecutandoReplicacao_PorThread[threadIdExecutando] = value;
                    }
                    else
                    {
                        idConexaoBancoDadosExecutandoReplicacao_PorThread.Add(threadIdExecutando, value);
                    }
                }
                else
                {
                    idConexaoBancoDadosExecutandoReplicacao_PorThread = new Dictionary<int, int>();
                    idConexaoBancoDadosExecutandoReplicacao_PorThread.Add(threadIdExecutando, value);
                }
            }
        }

        public static bool GerandoArquivoListaArquivosAutenticadosPAFECF { get; set; }

        public static bool ParametroArredondarValorItemNFCe { get; set; }

        public static bool MostrarNumeroBuildVersao
        {
            get { return AssemblyExtraInfo.MostrarNumeroBuildVersao; }
        }

        public static int NumeroDigitosVersaoApresentados
        {
            get { return MostrarNumeroBuildVersao ? 4 : 3; }
        }
    }
}
