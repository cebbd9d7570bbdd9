/*
 * Wraps TelaDadosCartaoPOS in a modal window. The card brand and network lists given to the
 * constructor are kept until Loaded, then passed to the inner screen's PrepararTela. OK copies the
 * screen's DetalhePgtoCartao into this window's property and returns true; Cancel returns false
 * and leaves the property unset.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class DadosCartaoPOS : BaseWindow
    {
        private IList<BandeiraCartao> listaBandeiraCartao;
        private IList<RedeAdministradoraCartao> listaRede;

        /// <summary>
        /// Null unless the window was closed with OK; read it after ShowDialog returns true.
        /// </summary>
        public DetalhePagamentoCartao DetalhePgtoCartao
        {
            get;
            set;
        }

        public DadosCartaoPOS(IList<BandeiraCartao> listaBandeiraCartao, IList<RedeAdministradoraCartao> listaRede)
        {
            InitializeComponent();

            this.telaDadosCartaoPOS.OkClick += new RoutedEventHandler(telaDadosCartaoPOS_OkClick);
            this.telaDadosCartaoPOS.CancelarClick += new RoutedEventHandler(telaDadosCartaoPOS_CancelarClick);
            this.listaBandeiraCartao = listaBandeiraCartao;
            this.listaRede = listaRede;
        }

        private void telaDadosCartaoPOS_CancelarClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        void telaDadosCartaoPOS_OkClick(object sender, RoutedEventArgs e)
        {
            this.DetalhePgtoCartao = this.telaDadosCartaoPOS.DetalhePgtoCartao;
            this.DialogResult = true;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.telaDadosCartaoPOS.PrepararTela(this.listaBandeiraCartao, this.listaRede);
        }
    }
}
