/*
 * Estado global do aplicativo em execução: o terminal (PDV, PDA, POS), a cobertura, a empresa, o
 * caixa e o usuário atuais, e os indicadores que o aplicativo liga durante a execução. O acesso ao
 * banco de dados, o registro/licença, os parâmetros e as funções gerais ficam nos outros arquivos
 * Sistema.*.cs. Os membros que também existem em CacheDados e Util repassam para eles, para que haja
 * um só valor no processo.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe estática com o contexto do sistema em execução.
    /// </summary>
    public static partial class Sistema
    {
        #region Terminal

        /// <summary>
        /// Número do terminal em execução (PDV ou PDA).
        /// </summary>
        public static short NumeroTerminal
        {
            get { return (short)Util.NumeroTerminal; }
            set { Util.NumeroTerminal = value; }
        }

        public static short NumeroTerminalConvertido => NumeroTerminal;

        public static short NumeroTerminalPDV { get; set; }
        public static short NumeroTerminalPDA { get; set; }
        public static int NumeroTerminalPOSWiFi { get; set; }

        public static string DescricaoTipoTerminal => CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV";

        public static Data.PDV PDV { get; private set; }
        public static Data.PDA PDA { get; private set; }
        public static Cobertura Cobertura { get; private set; }

        public static int NumeroCobertura => Cobertura != null ? Cobertura.Id : 0;

        public static Computador ComputadorAtual { get; private set; }

        /// <summary>
        /// Registra o PDV em execução, com a sua cobertura.
        /// </summary>
        public static void RegistrarPDV(Data.PDV pdv)
        {
            PDV = pdv;
            if (pdv == null)
                return;
            NumeroTerminalPDV = (short)pdv.Id;
            NumeroTerminal = (short)pdv.Id;
            RegistrarCobertura(pdv.Cobertura);
        }

        public static void RegistrarPDA(Data.PDA pda)
        {
            PDA = pda;
            if (pda == null)
                return;
            NumeroTerminalPDA = (short)pda.Id;
            NumeroTerminal = (short)pda.Id;
        }

        public static void RegistrarCobertura(Cobertura cobertura)
        {
            Cobertura = cobertura;
        }

        public static void RegistrarComputadorAtual(Computador computador)
        {
            ComputadorAtual = computador;
        }

        #endregion

        #region Empresa, caixa e usuário

        /// <summary>
        /// Empresa carregada por ObterDadosEmpresa.
        /// </summary>
        public static Data.Empresa Empresa { get; set; }

        public static int IdEmpresa => Empresa != null ? Empresa.Id : (Registro != null ? (int)Registro.IdEmpresa : 0);

        public static string CNPJEmpresa
        {
            get { return CacheDados.CNPJEmpresa; }
            set { CacheDados.CNPJEmpresa = value; }
        }

        public static string IEEmpresa => Empresa != null ? Empresa.InscricaoEstadual : (Registro != null ? Registro.InscricaoEstadual : string.Empty);

        public static string SiglaEmpresa => Empresa != null ? Empresa.Sigla : string.Empty;

        /// <summary>
        /// Carrega a empresa informada e guarda o seu CNPJ.
        /// </summary>
        public static void ObterDadosEmpresa(int idEmpresa)
        {
            Empresa = Sessao.Get<Data.Empresa>(idEmpresa);
            if (Empresa != null)
                CNPJEmpresa = Util.ObterApenasNumeros(Empresa.CNPJ);
        }

        public static Data.Empresa ObterEmpresaAtual()
        {
            if (Empresa == null && Registro != null)
                ObterDadosEmpresa((int)Registro.IdEmpresa);
            return Empresa;
        }

        public static Data.Caixa UltimoCaixa
        {
            get { return CacheDados.UltimoCaixa; }
            set { CacheDados.UltimoCaixa = value; }
        }

        public static Data.Usuario UsuarioAtual { get; private set; }
        public static Data.Usuario UltimoUsuarioAutorizador { get; set; }

        /// <summary>
        /// Registra o usuário que entrou no sistema e carrega as suas permissões (Seguranca.TemPermissao).
        /// </summary>
        public static void RegistrarUsuarioAtual(Data.Usuario usuario)
        {
            UsuarioAtual = usuario;
            Seguranca.Inicializar(usuario.Id);
        }

        /// <summary>
        /// Indica se o último caixa do PDV está aberto; a mensagem diz o motivo quando não está.
        /// </summary>
        public static bool VerificaTurnoAberto(int numeroPdv, out string mensagem)
        {
            mensagem = string.Empty;
            Data.Caixa caixa = Business.Caixa.RecuperarUltimoCaixa((short)numeroPdv, true);
            if (caixa == null)
            {
                mensagem = string.Format("Não existe caixa aberto para o PDV {0}.", numeroPdv);
                return false;
            }
            if (caixa.DataHoraFechamentoCPU > DateTime.MinValue)
            {
                mensagem = string.Format("O turno {0} do PDV {1} está fechado.", caixa.Turno, numeroPdv);
                return false;
            }
            return true;
        }

        #endregion

        #region Versão e aplicativo

        public static Version Versao
        {
            get { return CacheDados.VersaoSistema; }
            set { CacheDados.VersaoSistema = value; }
        }

        public static DateTime DataHoraGeracaoExecutavel { get; set; }

        public static Data.InformacoesAplicativo InformacoesAplicativo
        {
            get { return CacheDados.InformacoesAplicativo; }
            set { CacheDados.InformacoesAplicativo = value; }
        }

        public static string CodigoMD5ListaArquivosAutenticados
        {
            get { return CacheDados.CodigoMD5ListaArquivosAutenticados; }
            set { CacheDados.CodigoMD5ListaArquivosAutenticados = value; }
        }

        public static string CodigoMD5PrincipalExecutavel { get; set; }
        public static Dictionary<string, string> CodigosMD5DemaisArquivosAutenticados { get; set; }
        public static string LocalArquivoListaArquivosAutenticadosPAFECF { get; set; }

        /// <summary>
        /// Versão do executável em execução.
        /// </summary>
        public static void ObterVersaoSistema()
        {
            Versao = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? typeof(Sistema).Assembly.GetName().Version;
        }

        public static void CarregarNumeroVersaoSistema()
        {
            ObterVersaoSistema();
        }

        public static string VersaoSmartPos { get; set; }
        public static string VersaoSmart { get; set; }
        public static string TipoSmartPos { get; set; }
        public static bool isVendendoSmartPos { get; set; }

        public static bool ModoDesenvolvimento => Util.ModoDesenvolvimento;

        public static bool VersaoDemonstracao => CacheDados.VersaoDemonstracao;

        #endregion

        #region Estado da execução

        public static bool ModoConsulta { get; set; }
        public static bool ModoSeguranca { get; set; }
        public static bool ModoTouchScreen { get; set; }
        public static bool AbortarEntradaCaixa { get; set; }
        public static bool AtualizandoHashCodeObjeto { get; set; }
        public static bool ExecutandoProcedimentosVinculadosRZ { get; set; }
        public static bool IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada { get; set; }
        public static bool LimiteImpressoesPendentesAtingido_FilaImpressoesPDV { get; set; }
        public static bool isCargaInicial { get; set; }
        public static bool RenovaLicenca { get; set; }
        public static string UltimaMensagemErro { get; set; }
        public static DateTime HoraInicioVenda { get; set; }
        public static SituacoesTelaPDV SituacaoTelaPDV { get; set; }

        public static FilaImpressao FilaImpressoesDocumentosPDV { get; set; }
        public static DocumentoECF UltimoRegistroDocumentoECFAberto { get; set; }
        public static DocumentoECF UltimoRegistroDocumentoECFSalvo { get; set; }
        public static string NumeroSerieECFUtilizado { get; set; }
        public static string CNPJECFUtilizado { get; set; }

        public static bool InicializacaoECF { get; set; }
        private static bool impressoraSemComunicacao;
        /// <summary>
        /// ECF inicializado (ou o console, que imprime na impressora não fiscal) e respondendo na última VerificarComunicacaoImpressora.
        /// </summary>
        public static bool ExisteImpressoraConectada => (InicializacaoECF || ComunicacaoECF.Console) && !impressoraSemComunicacao;
        // The TEF managers TEF.InicializarGerenciadoresTEFUtilizados started (it records them in CacheDados).
        public static bool SiTefInicializado => CacheDados.GerenciadorTEFCliSiTef != null;
        public static bool TEFDiscadoInicializado => TEF.VerificarExistenciaGerenciadorTEFDiscadoInicializado();
        public static bool DTEFInicializado => CacheDados.GerenciadorTEF_DTEF != null;
        public static bool AuttarInicializado => CacheDados.GerenciadorTEF_Auttar != null;
        public static bool QRBeltaroInicializado => CacheDados.GerenciadorTEF_QRBeltaro != null;
        public static bool ComunicacaoPFSOAInicializada { get; set; }

        public static DateTime DataHoraUltimaVerificacaoServicoReplicador { get; set; }
        public static DateTime DataHoraUltimaVerificacaoFalhasReplicacao { get; set; }
        public static DateTime DataHoraUltimaValidacaoDatasCertificado { get; set; }
        public static bool ExisteServicoReplicadorInstaladoNaMaquina { get; set; }
        public static bool VerificouSeExisteServicoReplicadorInstaladoNaMaquina { get; set; }

        #endregion

        #region Threads

        private static int idThreadPrincipal;

        /// <summary>
        /// Guarda a thread atual como a principal do aplicativo.
        /// </summary>
        public static void RegistrarMainThreadId()
        {
            idThreadPrincipal = Thread.CurrentThread.ManagedThreadId;
        }

        public static bool IsInMainThread => idThreadPrincipal == 0 || Thread.CurrentThread.ManagedThreadId == idThreadPrincipal;

        #endregion
    }
}
