/*
 * Hosts the embedded screen for editing an external pre-bill. The constructor fills the screen's
 * grid with the given pre-bill and wires its OK and Cancel events to close the dialog with true or
 * false. It enables discounts only when both the profile user id and user code settings convert to
 * values above zero. After the dialog closes, callers read the edited pre-bill back from the
 * screen through PreContaExterna.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.UI
{
    public partial class AlteracaoDadosPreContaExterna : BaseWindow
    {
        public List<ItemPreConta> ListaParcelasCrediario;

        public PreContaExterna PreContaExterna
        {
            get { return telaAlteracaoDadosPreContaExterna.PreContaExterna; }
        }

        public AlteracaoDadosPreContaExterna(PreContaExterna preContaExterna)
        {
            InitializeComponent();
            telaAlteracaoDadosPreContaExterna.PreencherGrid(preContaExterna);
            telaAlteracaoDadosPreContaExterna.EventoOK += new TelaAlteracaoDadosPreContaExterna.DelegateEventoOK(telaAlteracaoPreContaExterna_EventoOK);
            telaAlteracaoDadosPreContaExterna.EventoCancelar += new TelaAlteracaoDadosPreContaExterna.DelegateEventoCancelar(telaAlteracaoPreContaExterna_EventoCancelar);

            int idUsuarioPerfil = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioPerfilId).ToInt32();
            int idUsuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioCodigo).ToInt32();
            if (idUsuarioPerfil > 0 && idUsuario > 0)
                telaAlteracaoDadosPreContaExterna.PermitirDesconto = true;
        }

        void telaAlteracaoPreContaExterna_EventoCancelar()
        {
            DialogResult = false;
        }

        void telaAlteracaoPreContaExterna_EventoOK()
        {
            DialogResult = true;
        }

        /// <summary>
        /// Runs on every activation, so focus returns to the grid whenever the window regains
        /// focus, not only when it first opens.
        /// </summary>
        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            telaAlteracaoDadosPreContaExterna.AcertarFocoGrid();
        }
    }
}
