/*
 * Renews the license certificate in one of three ways: over the internet, from a file, or by
 * exchanging a code and counter-code by phone. The constructor shows the internet and phone tabs
 * only when a registration already exists. In that case it also generates the phone code, which
 * stores a random byte in byteRandomico. The Renovar button sends the work to the routine for the
 * selected tab. The phone routine turns the typed digits into eight bytes, decrypts and checks
 * them against that stored byte, a checksum, a status code and two packed dates. Each routine ends
 * by setting DialogResult, which closes the window.
 */
namespace Melnorel.RenlaZa.UI
{
    #region Usings
    using System;
    using System.Windows;
    using Melnorel.RenlaZa.Business;
    using TipoRegistroEvento = Melnorel.RenlaZa.DAO.TipoRegistroEvento;
    using NHibernate;
    using Microsoft.Win32;
    using System.Windows.Controls;
    #endregion

    /// <summary>
    /// Window que solicita informações de um ajuste de caixa.
    /// </summary>
    public partial class Liberacao : Window
    {
	#region Attributes (2)

        /// <summary>
        /// NHibernate session supplied by the caller and passed to the internet and file renewals;
        /// this window never opens or closes it.
        /// </summary>
        ISession sessao;

        /// <summary>
        /// Random byte produced when the phone code is generated; a counter-code is accepted only
        /// if its first decoded byte matches it, and it stays 0 when no code was generated.
        /// </summary>
        byte byteRandomico;

	#endregion Attributes

	#region Constructors (2)

        /// <summary>
        /// Método construtor.
        /// </summary>
        public Liberacao(bool possuiRegistro, ISession sessao)
            : this(possuiRegistro, sessao, false)
        {
        }

        /// <summary>
        /// The atualizacao flag is taken but not read here; the file tab is the only tab left when
        /// possuiRegistro is false.
        /// </summary>
        public Liberacao(bool possuiRegistro, ISession sessao, bool atualizacao)
        {
            InitializeComponent();

            // Configurar visíveis
            this.sessao = sessao;
            this.tabInternet.Visibility = possuiRegistro ? Visibility.Visible : Visibility.Collapsed;
            this.tabTelefone.Visibility = possuiRegistro ? Visibility.Visible : Visibility.Collapsed;

            // Que tela já aparece mesmo ?
            this.tabControlRenovacao.SelectedItem = possuiRegistro ? this.tabInternet : this.tabArquivo;

            // The code is generated only when the phone tab is visible, so byteRandomico is set
            // only on that path.
            if (possuiRegistro)
                this.textTelefoneSenha.Text = gerarSenhaTelefone();
        }

        #endregion Constructors

        #region Methods (5)

        // Public Methods (3) 

        public string gerarSenhaTelefone()
        {
            // Every call overwrites byteRandomico, so a counter-code worked out for an earlier
            // code then fails the check on byte 0.
            return Sistema.GerarSenhaRenovacaoCertificado(null, false, out byteRandomico);
        }

        private void renovarViaInternet()
        {
            bool telefoneUsado;
            // The generated phone code goes along with the download; telefoneUsado asks the window
            // to bring the phone tab forward.
            Boolean sucesso = Sistema.BaixarCertificadoViaInternet(sessao, textTelefoneSenha.Text, true, out telefoneUsado);

            // Ir para a tela do telefone
            if (telefoneUsado)
                tabTelefone.IsSelected = true;

            // Setting DialogResult closes the modal window with this result, whichever tab was
            // selected just before.
            DialogResult = sucesso;
        }

        private void renovarViaArquivo()
        {
            // Validar o preenchimento
            if (textArquivoCaminho.Text.IsNullOrTrimEmpty())
            {
                MessageBox.Show("Informe o local do arquivo.", this.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // An empty or blank path stops here and the window stays open, so the user can
                // choose a file.
                return;
            }

            try
            {
                // Atualizar pelo arquivo
                Util.GerarLog(TiposLog.Liberacao, "Iniciando atualização dos serviços via arquivo");
                // The file contents are read, loaded into a new Registro and saved through the
                // session; the true flag is passed on to GravarRegistroBancoDados.
                String registroXML = Registro.ObterRegistroArquivo(textArquivoCaminho.Text);
                Registro registro = new Registro();
                registro.CarregarListaEmpresasCertificado(registroXML);
                Boolean sucesso = Registro.GravarRegistroBancoDados(registro, sessao, true);

                Util.GerarLog(TiposLog.Liberacao, String.Format("Concluiu a atualização dos serviços via arquivo. Resultado: {0}", sucesso ? "LIBERADO" : "NÃO LIBERADO"));

                // Retornar o resultado
                DialogResult = sucesso;
            }
            catch (Exception excecao)
            {
                String mensagem = String.Format("ATENÇÃO! Não foi possível atualizar os serviços.\r\n\r\n{0}", excecao.GetExceptionDetails());
                Util.GerarLog(TiposLog.Liberacao, mensagem);
                // A failure is written both to the release log and as an exception event, then
                // shown; DialogResult is not set, so the window stays open for another try.
                Sistema.RegistrarEvento(TipoRegistroEvento.Excecao, String.Format("Erro ao atualizar via arquivo ({0})", excecao.GetExceptionDetails()));
                MessageBox.Show(mensagem, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        public void renovarViaTelefone()
        {
            // Always reads the counter-code from the masked text box.
            renovarViaTelefone(false, null);
        }
        public void renovarViaTelefone(bool atualizacao, string contraSenhaDigitada)
        {
            Util.GerarLog(TiposLog.Liberacao, "Iniciando atualização dos serviços via telefone");
            try
            {
                // Obter o valor da contra-senha
                String contraSenha;
                // A counter-code passed in by the caller is used only in update mode and only if
                // it is non-empty; otherwise the dots the mask adds are stripped from the typed
                // text.
                if (atualizacao && !contraSenhaDigitada.IsNullOrEmpty())
                {
                    contraSenha = contraSenhaDigitada;
                }
                else
                {
                    contraSenha = textTelefoneContraSenha.Text.Replace(".", String.Empty);
                }

                Util.GerarLog(TiposLog.Liberacao, "Contra-senha: " + (contraSenha == null ? "NULO" : "informada"));

                byte[] contraSenhaNumerica = new byte[8];

                // Transformar em valor binário
                contraSenhaNumerica[0] = (byte)contraSenha.Substring(0, 3).ToByte();
                // The digit string is cut into eight groups of three, one byte each, so at least
                // 24 digits are needed; a shorter string makes Substring throw, and the catch
                // below reports it.
                contraSenhaNumerica[1] = (byte)contraSenha.Substring(3, 3).ToByte();
                contraSenhaNumerica[2] = (byte)contraSenha.Substring(6, 3).ToByte();
                contraSenhaNumerica[3] = (byte)contraSenha.Substring(9, 3).ToByte();
                contraSenhaNumerica[4] = (byte)contraSenha.Substring(12, 3).ToByte();
                contraSenhaNumerica[5] = (byte)contraSenha.Substring(15, 3).ToByte();
                contraSenhaNumerica[6] = (byte)contraSenha.Substring(18, 3).ToByte();
                contraSenhaNumerica[7] = (byte)contraSenha.Substring(21, 3).ToByte();
                // The eight bytes are turned back into text with the system default encoding
                // because the decryption routine takes a string.
                String contraSenha1 = System.Text.Encoding.Default.GetString(contraSenhaNumerica);

                // Descriptografar a contra-senha
                contraSenha1 = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaRegistro, contraSenha1);

                // Validar o comprimento
                if (contraSenha1.IsNullOrTrimEmpty() || contraSenha1.Length != 8)
                    throw new Exception("Contra senha inválida (01)");

                // Converter para numérico
                contraSenhaNumerica = System.Text.Encoding.Default.GetBytes(contraSenha1);

                //Validar dígito de controle
                int soma = 0;
                // Checksum: bytes 0 through 6 are added up and the total modulo 256 must equal
                // byte 7; a total of 300, for example, needs byte 7 to be 44.
                for (int i = 0; i <= 6; i++)
                {
                    soma = soma + contraSenhaNumerica[i];
                }

                if (soma % 256 != contraSenhaNumerica[7])
                    throw new Exception("Contra senha inválida (02)");

                // Extrair dados
                int valor;
                int ano;
                int mes;
                int dia;
                DateTime dataGeracaoCertificado;
                DateTime dataExpiracaoAluguel;

                // Validar número randomico/aleatório que o sistema gerou
                valor = (int)contraSenhaNumerica[0];
                // The first decoded byte ties the counter-code to the phone code that this window
                // generated.
                if (valor != byteRandomico)
                    throw new Exception("Contra senha inválida (03)");

                // Validar primeiro byte da contra-senha
                switch ((int)contraSenhaNumerica[1])
                {
                    // Byte 1 is a status: 0 lets processing go on, 1 is a block, and any other
                    // value is rejected.
                    case 0:
                        {
                            // Código válido
                            break;
                        }
                    case 1:
                        {
                            // Código de bloqueio
                            throw new Exception("Contra senha inválida (04)");
                        }
                    default:
                        {
                            // Código inválido
                            throw new Exception("Contra senha inválida (99)");
                        }
                }

                // Processar datas de criação e vigência
                // Data de criação
                valor = (int)contraSenhaNumerica[3] << 8;
                // Each date is packed into 16 bits, with the high byte first: bits 9 to 15 are
                // years after 2000, bits 5 to 8 the month and bits 0 to 4 the day. Bytes 48 and
                // 177 give 12465, which decodes to offset 24, month 5 and day 17.
                valor = valor + contraSenhaNumerica[4];
                ano = (((valor & 65024) >> 9) + 2000);
                mes = ((valor & 480) >> 5);
                dia = (valor & 31);
                // A month or day that does not fit the calendar, such as month 0 or 13, is
                // rejected here rather than letting the DateTime constructor throw.
                if (!Util.IsValidDate(ano, mes, dia))
                    throw new Exception("Contra senha inválida (97)");
                dataGeracaoCertificado = new DateTime(ano, mes, dia);

                // Data de aluguel
                valor = (int)(contraSenhaNumerica[5] << 8);
                valor = valor + contraSenhaNumerica[6];
                ano = (((valor & 65024) >> 9) + 2000);
                mes = ((valor & 480) >> 5);
                dia = (valor & 31);
                if (!Util.IsValidDate(ano, mes, dia))
                    throw new Exception("Contra senha inválida (98)");
                dataExpiracaoAluguel = new DateTime(ano, mes, dia);

                // Testar a data de vigência com a data atual
                if (dataExpiracaoAluguel < DateTime.Now || dataExpiracaoAluguel == DateTime.MinValue)
                    throw new Exception("Certificado com data de licença expirada.");

                // Testar data de geração
                if (Sistema.ObterDiaUtil(dataGeracaoCertificado.AddDays(90)) < DateTime.Now
                    || Sistema.ObterDiaUtil(dataGeracaoCertificado.AddDays(90)) == DateTime.MinValue)
                    throw new Exception("Certificado com data de licença expirada.");

                // Atualizar o registro e o certificado
                Sistema.Registro.DataExpiracaoAluguel = dataExpiracaoAluguel;
                // The in-memory registration is updated before it is saved, so it holds the new
                // dates even if AtualizarDatasCertificado returns false.
                Sistema.Registro.DataGeracaoCertificado = dataGeracaoCertificado;
                Sistema.Registro.ForcarRenovacao = false;
                Boolean result = Registro.AtualizarDatasCertificado(Sistema.Registro, dataGeracaoCertificado, dataExpiracaoAluguel);
                String mensagemResultado = String.Empty;

                if (result)
                    mensagemResultado = "Certificado atualizado com sucesso.";
                else
                    mensagemResultado = "Erro ao gravar o registro.";

                Util.GerarLog(TiposLog.Liberacao, mensagemResultado);

                MessageBox.Show(mensagemResultado, this.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // The window closes with true only when the save succeeded; all validation errors
                // land in the catch and leave the window open.
                DialogResult = result;
            }
            catch (Exception excecao)
            {
                String excecaoTexto = "ERRO na atualização dos serviços via telefone: " + excecao.GetExceptionDetails();
                Util.GerarLog(TiposLog.Liberacao, excecaoTexto);
                MessageBox.Show(excecao.GetExceptionDetails(), this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion Methods

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Records this window's screen bounds in the shared Sistema state once the window has
            // loaded.
            Sistema.LimitesTelaUtilizada = UIFunctions.ObterLimitesTela(this);
        }

        private void buttonRenovar_Click(object sender, RoutedEventArgs e)
        {
            // Only the selected tab decides the method, so hidden tabs cannot be triggered unless
            // one is selected in code.
            if (tabInternet.IsSelected)
                renovarViaInternet();
            else if (tabArquivo.IsSelected)
                renovarViaArquivo();
            else if (tabTelefone.IsSelected)
                renovarViaTelefone();
        }

        private void buttonArquivoDiretorio_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = this.Title;
            // The .pfw filter comes first and is the default; CheckFileExists lets only existing
            // files be picked, and the path box changes only when the user confirms.
            ofd.Filter = "Arquivos de certificado (*.pfw)|*.pfw|Todos os arquivos (*.*)|*.*";
            ofd.Multiselect = false;
            ofd.CheckFileExists = true;
            if (ofd.ShowDialog() == true)
                textArquivoCaminho.Text = ofd.FileName;
        }

        private void buttonCopiar_Click(object sender, RoutedEventArgs e)
        {
            // Copies the generated phone code so the user can pass it on to get a counter-code
            // back.
            Clipboard.SetText(textTelefoneSenha.Text);
        }

        #endregion Events
    }
}
