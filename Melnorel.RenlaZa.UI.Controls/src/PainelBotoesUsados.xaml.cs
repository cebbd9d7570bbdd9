/*
 * Shows up to three shortcut slots, each mirroring a ControleMenu. The setters copy the menu's
 * description and shortcut into the slot's text blocks and keep a reference to the menu. A click
 * on a slot's top button is forwarded to that menu's buttonControleMenu_Click, which raises the
 * menu's Click event.
 */
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.UI
{
    public partial class PainelBotoesUsados : UserControl
    {
        public PainelBotoesUsados()
        {
            InitializeComponent();
        }

        // ***** Propriedades *****
        private ControleMenu ControleMenuBotao1
        {
            get;
            set;
        }
        private ControleMenu ControleMenuBotao2
        {
            get;
            set;
        }
        private ControleMenu ControleMenuBotao3
        {
            get;
            set;
        }
        // ***** Propriedades *****

        public void setButtonBotaoUsado1(ControleMenu controleMenu)
        {
            // The text is copied once rather than bound, so later changes to the menu's Descricao
            // or Atalho do not show until the setter is called again; a null menu throws here.
            this.TextBlockCaption1.Text = controleMenu.Descricao;
            this.TextBlockAtalho1.Text = controleMenu.Atalho;
            ControleMenuBotao1 = controleMenu;
        }
        public void setButtonBotaoUsado2(ControleMenu controleMenu)
        {
            this.TextBlockCaption2.Text = controleMenu.Descricao;
            this.TextBlockAtalho2.Text = controleMenu.Atalho;
            ControleMenuBotao2 = controleMenu;
        }
        public void setButtonBotaoUsado3(ControleMenu controleMenu)
        {
            this.TextBlockCaption3.Text = controleMenu.Descricao;
            this.TextBlockAtalho3.Text = controleMenu.Atalho;
            ControleMenuBotao3 = controleMenu;
        }



        // Métodos para invocar o click no controle de menu
        private void ButtonTop1_Click(object sender, RoutedEventArgs e)
        {
            // Until setButtonBotaoUsado1 has been called, this slot does nothing when clicked.
            if (ControleMenuBotao1 != null)
                ControleMenuBotao1.buttonControleMenu_Click(sender, e);
        }
        private void ButtonTop2_Click(object sender, RoutedEventArgs e)
        {
            if (ControleMenuBotao2 != null)
                ControleMenuBotao2.buttonControleMenu_Click(sender, e);

        }
        private void ButtonTop3_Click(object sender, RoutedEventArgs e)
        {
            if (ControleMenuBotao3 != null)
                ControleMenuBotao3.buttonControleMenu_Click(sender, e);
        }
    }
}
