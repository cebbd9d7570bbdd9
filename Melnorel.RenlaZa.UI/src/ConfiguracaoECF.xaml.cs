/*
 * Confirms the fiscal printer setup and stores it as encrypted files. On OK, the manufacturer,
 * serial number and new GT from the screen are saved through Fiscal.GravarArquivoCriptografadoPAF,
 * the manufacturer alone is encrypted into a second file in the executable folder, a success
 * message is shown and the dialog closes with true; Cancel just closes with false.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para ConfiguracaoECF.xaml
    /// </summary>
    public partial class ConfiguracaoECF : BaseWindow
    {
        #region Propriedades publicas
        public short NumeroPDV
        {
            // Reads and writes the screen's NumeroPDV directly.
            get { return telaConfiguracaoECF.NumeroPDV; }
            set { telaConfiguracaoECF.NumeroPDV = value; }
        }
        #endregion

        #region Construtor
        public ConfiguracaoECF()
        {
            InitializeComponent();

            // Eventos tela configuração ECF
            telaConfiguracaoECF.EventoOK += telaConfiguracaoECF_EventoOK;
            telaConfiguracaoECF.EventoCancelar += telaConfiguracaoECF_EventoCancelar;
        }
        #endregion

        #region Métodos auxiliares da tela
        private void telaConfiguracaoECF_EventoCancelar()
        {
            DialogResult = false;
        }

        private void telaConfiguracaoECF_EventoOK()
        {
            #region Salvar configurações PAF

            var partesDados = new List<string>();

            partesDados.Add("Fabricante: " + telaConfiguracaoECF.Fabricante);
            partesDados.Add("Numeros Serie: " + telaConfiguracaoECF.NumeroSerie);
            // GT is written with two decimals, e.g. 1234.5 becomes 1234.50 with the current
            // culture's separator; the three lines are joined with "\n" below.
            partesDados.Add("GT: " + telaConfiguracaoECF.NovoGt.ToString("0.00"));

            Fiscal.GravarArquivoCriptografadoPAF(string.Join("\n", partesDados));

            //fabricante
            File.WriteAllText(Path.Combine(Util.PastaExecutavel, Fiscal.NomeArquivoCriptografadoConfiguracaoFabricanteECFPAF), Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, telaConfiguracaoECF.Fabricante));

            #endregion

            #region Mensagem operação concluída
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Configuração realizada com sucesso", TiposMensagem.Atencao, "ITCFWin");
            #endregion

            // Set last, so an exception from either write leaves the dialog open and shows no
            // success message.
            DialogResult = true;
        }
        #endregion
    }
}
