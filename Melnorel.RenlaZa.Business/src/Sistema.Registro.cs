/*
 * Registro (certificado de licença) e licença de uso de Sistema. O certificado gravado no banco de
 * dados é descriptografado e validado pela classe Registro; cada serviço só é liberado com o
 * certificado válido e, quando o certificado traz a licença própria do serviço, com ela ligada.
 * Nenhuma chave é gerada aqui: sem certificado válido nada é liberado.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        #region Registro

        /// <summary>
        /// Certificado carregado por InicializarRegistro; null antes disso.
        /// </summary>
        public static Registro Registro { get; private set; }

        /// <summary>
        /// Carrega e valida o certificado gravado no banco de dados da sessão atual.
        /// </summary>
        public static void InicializarRegistro()
        {
            Registro registro = new Registro();
            registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(Sessao));
            Registro = registro;
            if (!Util.IsNullOrTrimEmpty(registro.UF))
                CacheDados.UFRegistroCliente = registro.UF;
        }

        public static void DescarregarRegistro()
        {
            Registro = null;
        }

        /// <summary>
        /// Descriptografa um texto do certificado (chave do registro).
        /// </summary>
        public static string DescriptografarRegistro(string valor)
        {
            return Criptografia.Descriptografar(Constantes.ChaveCriptografiaRegistro, valor);
        }

        /// <summary>
        /// UF do certificado gravado no banco de dados da conexão informada.
        /// </summary>
        public static string ObterUFRegistro(ConexaoBancoDados conexao)
        {
            ISession sessao = conexao != null && conexao.Sessao != null ? conexao.Sessao : Sessao;
            Registro registro = new Registro();
            registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao), false);
            return registro.UF;
        }

        public static string ObterUFRegistro()
        {
            return Registro != null ? Registro.UF : ObterUFRegistro(Conexao);
        }

        public static string ObterCNPJEmpresaCertificado(ISession sessao)
        {
            Certificado certificado = Registro.ObterRegistroBancoDados(sessao);
            if (certificado == null || Util.IsNullOrTrimEmpty(certificado.Empresa))
                return string.Empty;
            return DescriptografarRegistro(certificado.Empresa);
        }

        public static bool VerificarExistenciaCertificadoBD(ConexaoBancoDados conexao, bool validarDados)
        {
            Certificado certificado = Registro.ObterRegistroBancoDados(conexao != null && conexao.Sessao != null ? conexao.Sessao : Sessao);
            if (certificado == null)
                return false;
            if (!validarDados)
                return true;
            Registro registro = new Registro();
            registro.CarregarDadosCertificado(certificado, true);
            return !registro.ContemErro;
        }

        #endregion

        #region Licença de uso

        /// <summary>
        /// Indica se o serviço está licenciado para este terminal.
        /// </summary>
        public static bool ValidarLicencaUsoServico(ServicosLicencaUso servico)
        {
            return ValidarLicencaUsoServico(servico, NumeroTerminal, true);
        }

        public static bool ValidarLicencaUsoServico(ServicosLicencaUso servico, int numeroTerminal)
        {
            return ValidarLicencaUsoServico(servico, numeroTerminal, true);
        }

        public static bool ValidarLicencaUsoServico(ServicosLicencaUso servico, int numeroTerminal, bool registrarLog)
        {
            if (Registro == null || Registro.ContemErro)
            {
                if (registrarLog)
                    Util.GerarLog(TiposLog.Informacao, "Licença de uso não validada (" + servico + "): " + (Registro == null ? "certificado não carregado" : Registro.MensagemSituacao));
                return false;
            }

            bool licenciado;
            switch (servico)
            {
                case ServicosLicencaUso.AUTOATENDIMENTO_POSTO: licenciado = Registro.PossuiLicencaAutoAtendimento; break;
                case ServicosLicencaUso.ConsultaChequesFederalCheque: licenciado = Registro.PossuiLicencaConsultaFederalCheque; break;
                case ServicosLicencaUso.DTEF: licenciado = Registro.PossuiLicencaTEFDTEF; break;
                case ServicosLicencaUso.TEF_POS: licenciado = Registro.PossuiLicensaPOSDTEF; break;
                case ServicosLicencaUso.TEFDiscado: licenciado = Registro.PossuiLicencaTEFDiscado; break;
                case ServicosLicencaUso.TEFSiTef: licenciado = Registro.PossuiLicencaTEFSitef; break;
                case ServicosLicencaUso.SAT: licenciado = Registro.PossuiLicencaSAT; break;
                case ServicosLicencaUso.NFCe: licenciado = Registro.PossuiLicencaNFCeNuvem || Registro.PossuiLicencaNFCeLocal; break;
                case ServicosLicencaUso.NFeHabilitada: licenciado = Registro.PossuiLicencaNotaFiscalEletronica; break;
                case ServicosLicencaUso.SmartPOS: licenciado = Registro.PossuiLicencaSmartPos; break;
                case ServicosLicencaUso.DeliveryVirtual: licenciado = Registro.PossuiLicencaIfood || Registro.PossuiLicencaIFoodMercado; break;
                case ServicosLicencaUso.PDV: licenciado = Registro.PossuiLicencaCFWinPDV; break;
                case ServicosLicencaUso.PDA: licenciado = numeroTerminal > 0 && numeroTerminal <= Registro.QuantidadeTerminaisPDALicenciados; break;
                // Os demais serviços não têm licença própria no certificado: basta o certificado válido.
                default: licenciado = true; break;
            }

            if (!licenciado && registrarLog)
                Util.GerarLog(TiposLog.Informacao, string.Format("Serviço {0} não licenciado para o terminal {1}", servico, numeroTerminal));
            return licenciado;
        }

        /// <summary>
        /// Valida a licença do terminal em execução (PDV ou PDA).
        /// </summary>
        public static bool ValidarLicencaUsoTerminal()
        {
            if (CacheDados.ExecutandoAplicativoPDA)
                return ValidarLicencaUsoServico(ServicosLicencaUso.PDA, NumeroTerminalPDA);
            return ValidarLicencaUsoServico(ServicosLicencaUso.PDV, NumeroTerminalPDV);
        }

        #endregion

        #region Datas

        /// <summary>
        /// O próprio dia quando é dia útil; senão, o próximo dia útil (sábado e domingo não são úteis).
        /// </summary>
        public static DateTime ObterDiaUtil(DateTime data)
        {
            if (data == DateTime.MinValue || data == DateTime.MaxValue)
                return data;
            while (!VerificarSeDiaUtil(data))
                data = data.AddDays(1);
            return data;
        }

        public static bool VerificarSeDiaUtil(DateTime data)
        {
            return data.DayOfWeek != DayOfWeek.Saturday && data.DayOfWeek != DayOfWeek.Sunday;
        }

        /// <summary>
        /// Validade do certificado: 90 dias após a geração, levada ao dia útil seguinte (como a tela de
        /// liberação confere).
        /// </summary>
        public static DateTime ObterDataExpiracaoCertificado(DateTime dataGeracaoCertificado)
        {
            if (dataGeracaoCertificado == DateTime.MinValue)
                return DateTime.MinValue;
            return ObterDiaUtil(dataGeracaoCertificado.AddDays(90));
        }

        #endregion
    }
}
