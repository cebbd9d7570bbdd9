/*
 * Funções gerais de Sistema: criptografia e compactação (classes do Util), senhas, registro de
 * eventos (repassado ao DBManager), travamento de teclado/mouse, escala e limites da tela, permissões
 * por privilégio mínimo e verificações de data/hora.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        #region Criptografia e compactação

        public static readonly Criptografia Criptografia = new Criptografia();
        public static readonly Compactacao Compactacao = new Compactacao();

        /// <summary>
        /// Senha gravada nos arquivos de configuração: criptografada com a chave de dados, em hexadecimal.
        /// </summary>
        public static string CriptografarSenha(string senha)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, senha));
        }

        public static string DescriptografarSenha(string senha)
        {
            if (Util.IsNullOrTrimEmpty(senha))
                return string.Empty;
            return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(senha));
        }

        [DllImport("DLLCrypto.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "Criptografar")]
        private static extern IntPtr criptografarPFWin(IntPtr valor);

        [DllImport("DLLCrypto.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "Descriptografar")]
        private static extern IntPtr descriptografarPFWin(IntPtr valor);

        /// <summary>
        /// The DLLCrypto functions take an ANSI BSTR (Criptografia's MarshalAs AnsiBStr), a conversion
        /// Mono does not implement; the BSTR is built here as that conversion builds it: the byte
        /// length, the ANSI bytes and a terminating zero, passed by the address of the first byte.
        /// </summary>
        private static string chamarDLLCrypto(Func<IntPtr, IntPtr> funcao, string valor)
        {
            byte[] bytes = System.Text.Encoding.Default.GetBytes(valor);
            IntPtr bstr = Marshal.AllocHGlobal(bytes.Length + 6);
            try
            {
                Marshal.WriteInt32(bstr, bytes.Length);
                Marshal.Copy(bytes, 0, bstr + 4, bytes.Length);
                Marshal.WriteInt16(bstr + 4 + bytes.Length, 0);
                return Marshal.PtrToStringAnsi(funcao(bstr + 4));
            }
            finally
            {
                Marshal.FreeHGlobal(bstr);
            }
        }

        /// <summary>
        /// Criptografia do PFWin, feita pela DLLCrypto.
        /// </summary>
        public static string CriptografarSenhaPFWin(string valor)
        {
            if (Util.IsNullOrTrimEmpty(valor))
                return string.Empty;
            return chamarDLLCrypto(criptografarPFWin, valor);
        }

        /// <summary>
        /// Descriptografia do PFWin pela DLLCrypto; erroArquivoDllCrypto indica que a DLL não pôde ser usada.
        /// </summary>
        public static string DescriptografarSenhaPFWin(string valor, out bool erroArquivoDllCrypto)
        {
            erroArquivoDllCrypto = false;
            if (Util.IsNullOrTrimEmpty(valor))
                return string.Empty;
            try
            {
                return chamarDLLCrypto(descriptografarPFWin, valor);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            {
                erroArquivoDllCrypto = true;
                Util.GerarLog(TiposLog.Erro, "Erro no uso da DLLCrypto: " + Util.GetExceptionDetails(ex));
                return string.Empty;
            }
        }

        #endregion

        #region Registro de eventos

        private static bool registroInformacoesAtivo;

        /// <summary>
        /// Passa a registrar também os eventos de informação (avisos e erros sempre são registrados).
        /// </summary>
        public static void AtivarRegistroInformacoes()
        {
            registroInformacoesAtivo = true;
        }

        public static void RegistrarEvento(string mensagem)
        {
            RegistrarEvento(TipoRegistroEvento.Informacao, mensagem);
        }

        public static void RegistrarEvento(TipoRegistroEvento tipo, string mensagem)
        {
            if (tipo == TipoRegistroEvento.Informacao && !registroInformacoesAtivo)
                return;
            DBManager.RegistrarEvento(tipo, mensagem);
        }

        /// <summary>
        /// Remove os arquivos de log com mais de 60 dias.
        /// </summary>
        public static void ExcluirLogsAntigos()
        {
            foreach (var arquivo in Directory.GetFiles(Util.PastaLogs, "*.log").Where(a => File.GetLastWriteTime(a) < DateTime.Today.AddDays(-60)))
            {
                try { File.Delete(arquivo); }
                catch (Exception ex) { Util.GerarLog(TiposLog.Erro, "Erro na exclusão do log " + arquivo + ": " + Util.GetExceptionDetails(ex)); }
            }
        }

        #endregion

        #region Tela, teclado e mouse

        [DllImport("user32.dll")]
        private static extern bool BlockInput(bool bloquear);

        public static bool TecladoMouseTravados { get; private set; }

        /// <summary>
        /// Trava (ou libera) teclado e mouse enquanto uma operação não pode ser interrompida.
        /// </summary>
        public static void TravarTecladoMouse(bool travar)
        {
            if (TecladoMouseTravados == travar)
                return;
            try
            {
                BlockInput(travar);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Sem user32 (fora do Windows) o estado é apenas registrado.
            }
            TecladoMouseTravados = travar;
        }

        public static double ScaleTransform { get; set; } = 1d;
        public static Rect LimitesTelaUtilizada { get; set; }

        public static object JanelaPrincipal { get; private set; }

        public static void RegistrarJanelaPrincipal(object janela)
        {
            JanelaPrincipal = janela;
        }

        #endregion

        #region Máquina

        /// <summary>
        /// Número de série do volume do disco do executável.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(string raiz, System.Text.StringBuilder nomeVolume, int tamanhoNome, out uint numeroSerie,
            out uint tamanhoMaximoComponente, out uint indicadores, System.Text.StringBuilder sistemaArquivos, int tamanhoSistemaArquivos);

        public static string NumeroSerieHD
        {
            get
            {
                try
                {
                    uint numeroSerie, tamanho, indicadores;
                    if (GetVolumeInformation(Path.GetPathRoot(Util.PastaExecutavel), null, 0, out numeroSerie, out tamanho, out indicadores, null, 0))
                        return numeroSerie.ToString("X8");
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                }
                // Sem kernel32 (fora do Windows) usa o nome da máquina.
                return Environment.MachineName;
            }
        }

        public static string GetIp()
        {
            var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? "127.0.0.1" : ip.ToString();
        }

        #endregion

        #region Verificações

        /// <summary>
        /// Confere o privilégio mínimo configurado no perfil: 0 não permite, 4 libera a todos, e os
        /// demais exigem o papel correspondente do usuário atual.
        /// </summary>
        public static bool VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos perfil, string funcionalidade, string mensagemNaoPermitido)
        {
            int privilegioMinimo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(perfil));
            bool permitido = privilegioMinimo == (int)PrivilegioUsuario.NAO_NECESSITA ||
                             (privilegioMinimo != (int)PrivilegioUsuario.PROIBIDO && UsuarioAtual != null && Usuario.ValidarPermissaoPapel(UsuarioAtual, Usuario.ObterPapelUsuario(perfil)));
            if (!permitido && CacheDados.ComunicacaoUsuario != null)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0}: {1}", funcionalidade, mensagemNaoPermitido), TiposMensagem.Aviso);
            return permitido;
        }

        public static bool VerificarHabilitacaoOperacaoPerdaOuConsumoProprio()
        {
            return IDNaturezaOperacaoPerdaOuConsumoProprio > 0;
        }

        /// <summary>
        /// Horário comercial do suporte: dias úteis, das 8h às 18h.
        /// </summary>
        public static bool VerificarHorarioComercialSuporte()
        {
            return VerificarHorarioComercialSuporte(DateTime.Now);
        }

        public static bool VerificarHorarioComercialSuporte(DateTime dataHora)
        {
            return VerificarSeDiaUtil(dataHora) && dataHora.Hour >= 8 && dataHora.Hour < 18;
        }

        /// <summary>
        /// Indica se a data está no horário de verão do fuso horário da máquina.
        /// </summary>
        public static bool VerificarVigenciaHorarioVerao(DateTime dataHora, out string mensagemErro)
        {
            mensagemErro = string.Empty;
            try
            {
                return TimeZoneInfo.Local.IsDaylightSavingTime(dataHora);
            }
            catch (Exception ex)
            {
                mensagemErro = Util.GetExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Relê os parâmetros (perfis) do banco de dados, para pegar alterações feitas em outro terminal.
        /// </summary>
        public static void AtualizarLeituraParametrosSistema()
        {
            Perfil.RecarregarConteudoPerfisMemoria(NumeroTerminal);
            CacheDados.DataHoraUltimaLeituraParametros = DateTime.Now;
        }

        /// <summary>
        /// Consulta o estado do ECF; ExisteImpressoraConectada passa a refletir se ele respondeu.
        /// </summary>
        public static void VerificarComunicacaoImpressora()
        {
            bool semComunicacao = false, semPapel = false, erroImpedeInicializacao = false;
            if (InicializacaoECF || ComunicacaoECF.Console)
                ComunicacaoECF.VerificarStatusECF(ref semComunicacao, ref semPapel, ref erroImpedeInicializacao);
            impressoraSemComunicacao = !(InicializacaoECF || ComunicacaoECF.Console) || semComunicacao;
        }

        public static void ForcarReplicacaoDados()
        {
            if (CacheDados.MetodoForcarReplicacaoDados != null)
                CacheDados.MetodoForcarReplicacaoDados();
        }

        #endregion
    }
}
