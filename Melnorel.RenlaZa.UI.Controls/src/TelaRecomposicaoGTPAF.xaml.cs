/*
 * Shows the GT value read when the control loads and takes a new value in textboxNovoValorGT,
 * which is exposed through TextboxNovoValorGt. The OK and Cancel buttons only raise EventoOK or
 * EventoCancelar, so the subscriber reads the inputs and acts on them.
 */
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Iesi.Collections;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaRecomposicaoGTPAF : UserControl
    {
        /// <summary>
        /// Set in UserControl_Loaded, so it holds the control file's GT only after the control has
        /// loaded.
        /// </summary>
        public double ValorAtualGt;

        public TelaRecomposicaoGTPAF()
        {
            InitializeComponent();
        }

        public InfoTextBox TextboxNovoValorGt
        {
            get { return textboxNovoValorGT; }
            set { textboxNovoValorGT = value; }
        }

        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;

        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;

        private void barraBotoesOKCancelar_eventoOKClick()
        {            
            EventoOK();
        }

        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            EventoCancelar();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string cfgMsg;
            List<string> cfgBlocos;
            double cfgGT;

            // Only the GT output is used; the message and the block list are discarded.
            Fiscal.LerDadosArquivoControleECF(out cfgMsg, out cfgBlocos, out cfgGT);

            ValorAtualGt = cfgGT;
            textboxValorAtual.Text = cfgGT.ToString();
            textboxNovoValorGT.Focus();
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Forwarding every key press to the button bar lets its shortcut keys work from
            // anywhere inside the control.
            barraBotoesOKCancelar.TratarTeclaAtalho(e); 
        }
    }
}
