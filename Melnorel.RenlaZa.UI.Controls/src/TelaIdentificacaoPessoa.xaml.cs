/*
 * Wraps ControleIdentificacaoPessoa in a screen with an OK/Cancel bar. Its setters pass
 * configuration such as the person class, search method, titles and password entry straight to the
 * inner control, which does the identification and search. A person selected there is re-raised as
 * EventoPessoaSelecionada. The OK button sends Enter to the inner control, so confirming by mouse
 * and by keyboard take the same path, and Cancel raises EventoCancelar.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;


namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaIdentificacaoPessoa.xaml
    /// </summary>
    public partial class TelaIdentificacaoPessoa : UserControl
    {
        /// <summary>
        /// Write-only; the text goes straight into the inner control's FraseInstrucao and is not
        /// kept here.
        /// </summary>
        public string TextoInstrucao
        {
            set { controleIdentificacaoPessoa.FraseInstrucao = value; }
        }
 
        public ClassesPessoa ClassePessoa
        {
            get { return controleIdentificacaoPessoa.ClassePessoa; }
            set { controleIdentificacaoPessoa.ClassePessoa = value; }
        }

        public event ControleIdentificacaoPessoa.DelegateEventoPessoaSelecionada EventoPessoaSelecionada;

        public bool PermitirPesquisa
        {
            set{ controleIdentificacaoPessoa.PermitirPesquisa = value; }
        }

        public bool DigitacaoSenha
        {
            set { controleIdentificacaoPessoa.DigitacaoSenha = value; }
        }

        public ControleIdentificacaoPessoa.DelegateMetodoPesquisa MetodoPesquisa
        {
            set { controleIdentificacaoPessoa.MetodoPesquisa = value; }
        }

        public string TituloTelaPesquisa
        {
            set { controleIdentificacaoPessoa.TituloTelaPesquisa = value; }
        }

        public string TextoInstrucaoTelaPesquisa
        {
            set { controleIdentificacaoPessoa.TextoInstrucaoTelaPesquisa = value; }
        }

        public bool MostrarListaSugestoesSelecoesAnteriores
        {
            set { controleIdentificacaoPessoa.MostrarListaSugestoesSelecoesAnteriores = value; }
        }

        public TiposRegistroSelecao TipoRegistroSelecao
        {
            set { controleIdentificacaoPessoa.TipoRegistroSelecao = value; }
        }

        public List<int> IdsParametrosDesejados
        {
            set { controleIdentificacaoPessoa.IdsParametrosDesejados = value; }
        }

        public TelaIdentificacaoPessoa()
        {
            InitializeComponent();

            // The inner event is relayed so hosts subscribe to this screen rather than the inner
            // control; focus is then placed on the inner control during construction.
            controleIdentificacaoPessoa.EventoPessoaSelecionada += new ControleIdentificacaoPessoa.DelegateEventoPessoaSelecionada(controleIdentificacaoPessoa_EventoPessoaSelecionada);
            controleIdentificacaoPessoa.SetFocus();
        }

        void controleIdentificacaoPessoa_EventoPessoaSelecionada(Pessoa pessoa)
        {
            EventoPessoaSelecionada(pessoa);
        }

        private void barraBotoesOKCancelar_eventoOKClick()
        {
            controleIdentificacaoPessoa.SimularTeclaEnter();
        }

        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;
        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            EventoCancelar();
        }
        
        /// <summary>
        /// The inner control gets the key first. Only when it does not take the key are the
        /// OK/Cancel bar shortcuts tried, and their result becomes both handled and the return
        /// value.
        /// </summary>
        public bool TratarTeclaPressionada(KeyEventArgs e, PresentationSource presentationSource, ref bool handled)
        {
            if (this.controleIdentificacaoPessoa.TratarTeclaPressionada(e, presentationSource, ref handled))
                return true;
            else
            {
                handled = barraBotoesOKCancelar.TratarTeclaAtalho(e);
                return handled;
            }
        }

        /// <summary>
        /// Forwards the released key and its modifiers to the inner control.
        /// </summary>
        public void LiberarBotaoTecladoNumerico(Key key, ModifierKeys modifierKeys)
        {
            controleIdentificacaoPessoa.LiberarBotaoTecladoNumerico(key, modifierKeys);
        }
    }
}
