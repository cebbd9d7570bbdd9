/*
 * Sistema: membros que as telas (parte 014) usam — inicialização do sistema no login, validade do
 * executável, senhas de liberação e certificado de licença, documento fiscal configurado.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        /// <summary>
        /// Inicialização do sistema antes do login: informações do aplicativo, configuração (cfwin.ini),
        /// número do terminal ([RENLAZA] PDV ou PDA) e modo touch screen, sessão com a conexão padrão, versão e certificado de licença. Falso com UltimaMensagemErro
        /// preenchida quando algum passo falha; abortarInicializacao fica falso (nenhuma mensagem foi
        /// apresentada aqui).
        /// </summary>
        public static bool Inicializar(Data.InformacoesAplicativo informacoesAplicativo, out bool abortarInicializacao)
        {
            abortarInicializacao = false;
            try
            {
                InformacoesAplicativo = informacoesAplicativo;
                Configuracao.Carregar();
                if (Configuracao.ConexaoPadrao == null)
                {
                    UltimaMensagemErro = "Nenhuma conexão com o banco de dados foi configurada.";
                    return false;
                }

                Configuracao.ObterConfiguracoesBasicasRenlaZa(out short numeroPDA, out short numeroPDV, out int numeroCobertura, out ConexaoBancoDados conexao, out bool logAviso, out bool logErro, out bool logInformacao, out bool modoTouchScreen);
                NumeroTerminal = CacheDados.ExecutandoAplicativoPDA ? numeroPDA : numeroPDV;
                ModoTouchScreen = modoTouchScreen;

                ConfigurarSessao(Configuracao.ConexaoPadrao);
                CarregarNumeroVersaoSistema();
                InicializarRegistro();
                return true;
            }
            catch (Exception ex)
            {
                UltimaMensagemErro = "Não foi possível inicializar o sistema: " + ex.Message;
                Util.GerarLog(TiposLog.Geral, "ERRO na inicialização do sistema: " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// Data de expiração do executável: 550 dias após a geração, ou BuildSpecialExpiryDate quando esta
        /// for anterior (a mesma regra de PDV.ValidarDataExpiracaoExecutavel).
        /// </summary>
        private static DateTime obterDataExpiracaoExecutavel()
        {
            DateTime dataExpiracao = DataHoraGeracaoExecutavel.AddDays(550);
            if (AssemblyExtraInfo.BuildSpecialExpiryDate < dataExpiracao)
                dataExpiracao = AssemblyExtraInfo.BuildSpecialExpiryDate;
            return dataExpiracao;
        }

        /// <summary>Falso quando a versão de testes está expirada.</summary>
        public static bool VerificarDataValidadeExecutavelVersaoTestes()
        {
            return DateTime.Now < obterDataExpiracaoExecutavel();
        }

        /// <summary>Falso quando a versão está expirada.</summary>
        public static bool VerificarDataValidadeExecutavelVersaoProducao()
        {
            return DateTime.Now < obterDataExpiracaoExecutavel();
        }

        /// <summary>
        /// Senha do dia para liberações. O gerador desta senha não está no repositório e nenhuma chave é
        /// feita aqui: devolve null, de modo que nenhuma senha digitada confere.
        /// </summary>
        public static string GerarSenhaDia()
        {
            return null;
        }

        /// <summary>
        /// Código para renovação do certificado por telefone. O gerador deste código não está no
        /// repositório e nenhuma chave é feita aqui: devolve null (nenhum código).
        /// </summary>
        public static string GerarSenhaRenovacaoCertificado(Registro registro, bool renovacaoForcada, out byte byteRandomico)
        {
            byteRandomico = 0;
            return null;
        }

        /// <summary>
        /// Download do certificado de licença pela internet. O serviço que fornece o certificado não está
        /// no repositório: nada é baixado e o resultado é falso.
        /// </summary>
        public static bool BaixarCertificadoViaInternet(ISession sessao, string senhaTelefone, bool registrarLog, out bool telefoneUsado)
        {
            telefoneUsado = false;
            if (registrarLog)
                Util.GerarLog(TiposLog.Liberacao, "Atualização do certificado via internet não disponível: serviço de certificados ausente.");
            return false;
        }

        /// <summary>
        /// Atualização automática do certificado pela internet (perto da expiração); sem o serviço de
        /// certificados, o certificado atual permanece.
        /// </summary>
        public static void AtualizarCertificadoViaInternet()
        {
            BaixarCertificadoViaInternet(Sessao, null, true, out bool telefoneUsado);
        }

        /// <summary>
        /// Verdadeiro quando o documento fiscal deste PDV é o cupom fiscal do ECF (nem SAT nem NFC-e ativos).
        /// </summary>
        public static bool VerificarSeDocumentoFiscalConfiguradoEhCupomFiscal()
        {
            return !SATAtivo && !NFCeAtiva;
        }

        /// <summary>
        /// Ponto de testes do desenvolvedor, chamado na abertura do PDV em modo de desenvolvimento;
        /// apenas registra a abertura nesse modo.
        /// </summary>
        public static void ExecutarTesteDesenvolvimento()
        {
            Util.GerarLog(TiposLog.Desenvolvimento, "PDV aberto em modo de desenvolvimento.");
        }
    }
}
