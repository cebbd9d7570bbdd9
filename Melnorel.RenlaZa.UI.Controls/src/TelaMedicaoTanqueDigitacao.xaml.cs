/*
 * Lets the operator review or type the physical volume of each enabled fuel tank in a grid, and
 * reports the outcome to the host through events. The host calls CarregarMedicoes first: it loads
 * the enabled tanks, may query online tank readings, builds one MedicaoFisica row per reading or
 * tank, and binds the rows to the grid sorted by tank id. Rows taken from online readings are
 * locked, and the other rows accept a volume that cell validation and ValidarMedicoesInformadas
 * check against the tank capacity. Key handling and a short timer keep focus on editable rows. OK
 * and Cancel are forwarded through EventoOK and EventoCancelar, while OnClose tells the host that
 * loading was abandoned.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.ComponentModel;
using System.Timers;
using System.Windows.Threading;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Xpf.Grid;
using System.Windows.Controls.Primitives;
using DevExpress.Utils;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaMedicaoTanqueDigitacao : UserControl
    {
        /// <summary>
        /// Rows bound to the grid. The constructor starts it empty, and CarregarMedicoes replaces
        /// it with the sorted rows. Key handling and focus logic index it with the grid's row
        /// handle, so those handles are assumed to match list positions.
        /// </summary>
        private BindingList<MedicaoFisica> listaMedicoesGrid;
        public delegate void DelegateFechar();
        /// <summary>
        /// Raised only from CarregarMedicoes, when there are no active tanks or the user declines
        /// manual entry. The control does not close itself, so the host must react.
        /// </summary>
        public event DelegateFechar OnClose;
        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;
        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;

        /// <summary>
        /// One-shot timer created for each load that finds an editable row. It is stopped and
        /// dropped on its first tick.
        /// </summary>
        private Timer timerFoco;
        /// <summary>
        /// Kept from the last CarregarMedicoes call and used only to prepend the
        /// monthly-measurement notice to the instruction text.
        /// </summary>
        private bool medicaoFisicaMensalPAFECF = false;

        public List<MedicaoFisica> MedicoesFisicas
        {
            get
            {
                // Reads the rows back from the grid's ItemsSource rather than the field and
                // returns them as a new list, so any edits posted to the bound objects are
                // included.
                var medicoesFisicas = gridMedicao.ItemsSource as IEnumerable<MedicaoFisica>;
                return medicoesFisicas.ToList();
            }
        }

        public TelaMedicaoTanqueDigitacao()
        {
            // Handlers are attached after InitializeComponent because the button bar is created by
            // the XAML.
            InitializeComponent();

            barraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(barraBotoesOkCancelar_eventoOKClick);
            barraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(barraBotoesOkCancelar_eventoCancelarClick);

            this.listaMedicoesGrid = new BindingList<MedicaoFisica>();
        }

        void barraBotoesOkCancelar_eventoCancelarClick()
        {
            // Forwards the Cancel click to the host unchanged.
            EventoCancelar();
        }

        void barraBotoesOkCancelar_eventoOKClick()
        {
            try
            {
                // Commits any cell still being edited so the typed volume reaches the bound
                // MedicaoFisica before the host reads the rows. Any exception is ignored so that
                // EventoOK is still raised.
                this.tableViewMedicao.PostEditor();
            }
            catch
            {

            }
            EventoOK();
        }

        /// <summary>
        /// Builds the rows in one of two ways. Online readings give locked rows, and tanks without
        /// a reading get editable zero rows. Manual mode gives an editable zero row for every
        /// enabled tank. The method then binds the rows and places the initial focus. Every return
        /// before binding raises OnClose instead.
        /// </summary>
        public void CarregarMedicoes(bool _medicaoFisicaMensalPAFECF)
        {
            medicaoFisicaMensalPAFECF = _medicaoFisicaMensalPAFECF;

            var medicoesMontar = new List<MedicaoFisica>();
            var tanquesHabilitados = Business.Combustivel.RecuperarTodosTanques(true, true, true);

            if (tanquesHabilitados == null || tanquesHabilitados.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem tanques ativos que possam ser medidos");
                OnClose();
                return;
            }

            // Despite its name, this flag is true when the profile value is not "s". In that case
            // the online query is skipped and every tank is typed by hand.
            var medicaoEletronica = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProntidaoMedicaoEletronica) != "s";

            if (!medicaoEletronica)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo estoque físico online");
                string detalhesErro;
                var itensConsultaMedicaoPfc = Business.Combustivel.ObterMedicaoTanquesPFCBI(tanquesHabilitados, false, out detalhesErro);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // A null result, an empty item list and a reading flagged with ErroLeituraOnline
                // are all treated as a failed query. Manual entry is then offered, and it needs
                // supervisor approval.
                if (itensConsultaMedicaoPfc == null || Util.IsNullOrEmpty(itensConsultaMedicaoPfc.Itens) || itensConsultaMedicaoPfc.ErroLeituraOnline)
                {
                    // A detail text returned by the query is kept as it is. Otherwise a message is
                    // chosen by case: a stale reading, no items matched to tanks, or anything
                    // else.
                    if (Util.IsNullOrTrimEmpty(detalhesErro))
                    {
                        if (itensConsultaMedicaoPfc != null && itensConsultaMedicaoPfc.ErroLeituraOnline)
                        {
                            detalhesErro = "A leitura recebida não é a mais recente.";
                            // The stale result is discarded here.
                            itensConsultaMedicaoPfc = null;
                        }
                        else if (itensConsultaMedicaoPfc != null && Util.IsNullOrEmpty(itensConsultaMedicaoPfc.Itens))
                        {
                            detalhesErro = "Tanques não identificados. Revise a configuração do 'Código de Automação' dos tanques no PFWin.";
                        }
                        else
                            detalhesErro = "Falha desconhecida";
                    }

                    var mensagem = "Não foi possível consultar a medição dos tanques online (veja detalhes abaixo).\r\nDeseja digitar os dados da medição (será exigida a senha de um usuário Supervisor) ?\r\n\r\nDetalhes: "
                        + detalhesErro;
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Warning))
                    {
                        var usuarioSupervisor =
                            CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Digitação das medições físicas dos tanques", PapeisUsuario.Supervisor);
                        if (usuarioSupervisor == null)
                        {
                            OnClose();
                            return;
                        }

                        Auditoria.Registrar("Autorizada a digitação das medições físicas dos tanques no fechamento de caixa", OperacoesTrilhaAuditoria.AlterarRegistro, usuarioSupervisor.Id);
                        // Switching the flag sends flow past the online-row block and into the
                        // manual branch below, so an approved fallback gives editable zero rows
                        // for all tanks.
                        medicaoEletronica = true;
                    }
                    else
                    {
                        OnClose();
                        return;
                    }
                }

                if (!medicaoEletronica)
                {
                    // Marks the query result as a physical-stock measurement before it is passed
                    // to the alert routine further down.
                    itensConsultaMedicaoPfc.TipoMedicao = TiposMedicaoTanque.MedicaoEstoqueFisico;

                    foreach (var item in itensConsultaMedicaoPfc.Itens)
                    {
                        // Readings not matched to a tank are dropped. This keeps every row's
                        // Tanque set for the sort by tank id and for later validation.
                        if (item.Tanque == null)
                            continue;

                        // Rows built from an online reading are read-only. The ShowingEditor
                        // handler enforces this through PodeEditarVolume, and the zero-volume
                        // warning skips them.
                        var novaMedicaoFisica = new MedicaoFisica()
                        {
                            Tanque = item.Tanque,
                            Combustivel = item.Combustivel,
                            Quantidade = item.Volume,
                            Caixa = Sistema.UltimoCaixa,
                            SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.EnviarPFCParaPFCBI,
                            DataInclusao = DateTime.Now,
                            Densidade = 1,
                            LeituraCM = 0,
                            PodeEditarVolume = false,
                            LidaAtravesMedidorEletronico = true
                        };
                        medicoesMontar.Add(novaMedicaoFisica);
                    }

                    // Any enabled tank that got no reading gets an editable zero row, so every
                    // enabled tank appears at least once. A tank reported by several readings
                    // keeps one row per reading.
                    foreach (var tanque in tanquesHabilitados)
                    {
                        var medicaoFisica = medicoesMontar.Where(m => m.Tanque != null && m.Tanque.Id == tanque.Id).FirstOrDefault();
                        if (medicaoFisica == null)
                        {
                            var novaMedicaoFisica = new MedicaoFisica()
                            {
                                Tanque = tanque,
                                Combustivel = tanque.Combustivel,
                                Quantidade = 0,
                                Caixa = Sistema.UltimoCaixa,
                                SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.EnviarPFCParaPFCBI,
                                DataInclusao = DateTime.Now,
                                Densidade = 1,
                                LeituraCM = 0,
                                PodeEditarVolume = true,
                                LidaAtravesMedidorEletronico = false
                            };
                            medicoesMontar.Add(novaMedicaoFisica);
                        }
                    }

                    bool alertado;
                    // The alert routine's out value tells whether any tank matched a reading;
                    // only when none did is the user also told that no valid measurement was found.
                    Abastecimento.AlertarMedicoesTanquesInvalidos(itensConsultaMedicaoPfc, tanquesHabilitados, TiposMedicaoTanque.MedicaoEstoqueFisico, out alertado);
                    if (!alertado)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma medição válida foi encontrada.\r\nVerifique a configuração do campo 'Código de Automação' dos tanques.",
                            TiposMensagem.Warning);
                }
            }
            // Reached when the profile asks for manual entry or when the online fallback was
            // approved. Every enabled tank then starts at zero and can be edited.
            if (medicaoEletronica)
            {
                foreach (var tanque in tanquesHabilitados)
                {
                    var novaMedicaoFisica = new MedicaoFisica()
                    {
                        Tanque = tanque,
                        Combustivel = tanque.Combustivel,
                        Quantidade = 0,
                        Caixa = Sistema.UltimoCaixa,
                        SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.EnviarPFCParaPFCBI,
                        DataInclusao = DateTime.Now,
                        PodeEditarVolume = true,
                        LidaAtravesMedidorEletronico = false,
                        Densidade = 1,
                        LeituraCM = 0,
                    };
                    medicoesMontar.Add(novaMedicaoFisica);
                }
            }

            // Rows are sorted by tank id. With tanks 3, 1, 2 the grid shows 1, 2, 3, so row
            // handles follow that order too.
            this.listaMedicoesGrid = new BindingList<MedicaoFisica>(ordenarMedicoesPorTanque(medicoesMontar));
            gridMedicao.ItemsSource = this.listaMedicoesGrid;

            var indexMedicaoEditavel = -1;
            // Finds the index of the first editable row, or leaves -1 if every row was read
            // online. The loop breaks on the first match, so later editable rows are never
            // considered.
            for (int i = 0; i <= listaMedicoesGrid.Count - 1; i++)
            {
                if (listaMedicoesGrid[i].PodeEditarVolume)
                {
                    if (indexMedicaoEditavel < 0)
                        indexMedicaoEditavel = i;
                    break;
                }
            }

            // With no editable row, the user only confirms the readings. The text changes to a
            // review prompt and no row is focused.
            if (indexMedicaoEditavel < 0)
            {
                textBlockInstrucao.Text = "Confira a medição física dos tanques:";
                tableViewMedicao.FocusedRow = null;
                gridMedicao.Focus();
            }
            else
            {
                tableViewMedicao.FocusedRowHandle = indexMedicaoEditavel;
                // Editing is not opened straight away. After 200 ms the timer calls
                // AcertarFocoGrid, which puts the first editable row's volume cell into edit mode.
                timerFoco = new Timer(200);
                timerFoco.Elapsed += new System.Timers.ElapsedEventHandler(timerFoco_Elapsed);
                timerFoco.Start();
            }

            // The legal notice is placed in front of whichever instruction text is current,
            // whether it came from the markup or from the review prompt set above.
            if (medicaoFisicaMensalPAFECF)
                textBlockInstrucao.Text = "De acordo com a legislação vigente (PAF-ECF), a medição física dos tanques é obrigatória na instalação do sistema e no encerramento de cada mês.\r\n" +
                    textBlockInstrucao.Text;
        }

        private void timerFoco_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped and released before the UI call, so focus is set only once per
            // load.
            timerFoco.Stop();
            timerFoco = null;
            // Necessário para focar o GRID corretamente
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                AcertarFocoGrid();
            }));
        }

        private List<MedicaoFisica> ordenarMedicoesPorTanque(List<MedicaoFisica> medicoes)
        {
            return medicoes.OrderBy(m => m.Tanque.Id).ToList();
        }

        /// <summary>
        /// Opens the volume editor when the focused row is editable. Otherwise it clears the row
        /// focus and focuses only the view. A negative handle is first moved to row 0, and an empty
        /// list leaves focus untouched.
        /// </summary>
        public void AcertarFocoGrid()
        {
            if (Util.IsNullOrEmpty(listaMedicoesGrid))
                return;

            if (tableViewMedicao.FocusedRowHandle < 0)
                tableViewMedicao.FocusedRowHandle = 0;

            if (tableViewMedicao.FocusedRowData != null &&
                tableViewMedicao.FocusedRowData.Row != null &&
                tableViewMedicao.FocusedRowData.Row is MedicaoFisica &&
                (tableViewMedicao.FocusedRowData.Row as MedicaoFisica).PodeEditarVolume)
            {
                tableViewMedicao.FocusedColumn = colVolume;
                tableViewMedicao.Focus();
                tableViewMedicao.ShowEditor();
                return;
            }
            else
            {
                tableViewMedicao.FocusedRow = null;
                tableViewMedicao.FocusedRowHandle = -1;
                tableViewMedicao.Focus();
            }
        }

        /// <summary>
        /// Checks a typed volume against the same capacity limit that ValidarMedicoesInformadas
        /// uses. A null cell value is converted from an empty string.
        /// </summary>
        private void colVolume_Validate(object sender, GridCellValidationEventArgs e)
        {
            if (!(e.Row is MedicaoFisica))
                return;

            var medicaoRow = e.Row as MedicaoFisica;
            if (medicaoRow == null)
                return;

            e.IsValid = validarVolumeTanque(Util.ToDouble((e.Value ?? "").ToString()), medicaoRow.Tanque);

            if (!e.IsValid)
            {
                // The message shows the base capacity even where validarVolumeTanque allows 10%
                // more.
                e.SetError(string.Format("O volume não pode ser maior que a capacidade do tanque ({0})", medicaoRow.Tanque.Tipo.CapacidadeTratada));
            }
        }

        /// <summary>
        /// Final check before saving, meant to be called by the host. Any volume over capacity
        /// blocks the save and is listed. Editable rows with a zero or negative volume need the
        /// user's confirmation. Locked rows are never warned about. On false, focus goes back to
        /// the grid.
        /// </summary>
        public bool ValidarMedicoesInformadas()
        {
            List<string> erros = new List<string>();
            List<string> eAdvertencias = new List<string>();

            var medicoes = gridMedicao.ItemsSource as IEnumerable<MedicaoFisica>;
            foreach (var medicao in medicoes)
            {
                if (medicao == null)
                    continue;

                if (!validarVolumeTanque(medicao.Quantidade.GetValueOrDefault(), medicao.Tanque))
                    erros.Add(string.Format("O volume do tanque {0} não pode ser maior que sua capacidade ({1})", medicao.Tanque.Codigo, medicao.Tanque.Tipo.CapacidadeTratada));
                else
                    if (medicao.Quantidade.GetValueOrDefault() <= 0 && medicao.PodeEditarVolume)
                    eAdvertencias.Add(string.Format("Tanque {0} - {1}", medicao.Tanque.Codigo, medicao.Combustivel.Descricao));
            }

            if (Util.IsNullOrEmpty(erros))
            {

                if (!Util.IsNullOrEmpty(eAdvertencias))
                {
                    // Picks the Portuguese plural forms for the message. With two zero rows it
                    // reads "As medições dos tanques abaixo estão zeradas". With one row every
                    // plural suffix is empty, and the singular forms "A medição do tanque abaixo
                    // está zerada" are used.
                    var zerada = eAdvertencias.Count > 1;

                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                        string.Format("ATENÇÃO! A{0} mediç{1} do{0} tanque{0} abaixo est{2} zerada{0}.\r\nDeseja realmente registrar essa{0} mediç{1} dessa forma?\r\n\r\n" + string.Join("\r\n", eAdvertencias),
                                        zerada ? "s" : string.Empty, zerada ? "ões" : "ão", zerada ? "ão" : "á"), TiposMensagem.Warning))
                    {
                        AcertarFocoGrid();
                        return false;
                    }
                }

                return true;
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, corrija a(s) inconsistência(s) abaixo:\r\n\r\n" + string.Join("\r\n", erros), TiposMensagem.Warning);
                AcertarFocoGrid();
                return false;
            }
        }

        /// <summary>
        /// The limit is CapacidadeTratada, raised by 10% unless Sistema.VersaoClientePadraoNacional
        /// is set. For example, a capacity of 10000 accepts up to 11000 in that case and exactly
        /// 10000 otherwise.
        /// </summary>
        private bool validarVolumeTanque(double volume, Tanque tanque)
        {
            var capacidadeTratada = tanque.Tipo.CapacidadeTratada;
            if (!Sistema.VersaoClientePadraoNacional)
                capacidadeTratada = tanque.Tipo.CapacidadeTratada * 1.1;

            return volume <= capacidadeTratada;
        }

        private void tableViewMedicao_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            // Blocks editing of the volume cell on rows read online, so their values can only be
            // viewed.
            if (e.Column.FieldName == "Quantidade")
            {
                if (!(e.Row is MedicaoFisica))
                    return;

                var medicaoRow = e.Row as MedicaoFisica;
                if (medicaoRow == null)
                    return;

                if (!medicaoRow.PodeEditarVolume)
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Called by the host with its key events. The button bar's shortcuts are tried first. Only
        /// Enter, Up, Down, Tab and the page, home and end keys are handled here.
        /// </summary>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            if (barraBotoesOkCancelar.TratarTeclaAtalho(e))
                return;

            if (e.Key != Key.Enter && e.Key != Key.Return && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab
                && e.Key != Key.Next && e.Key != Key.Prior && e.Key != Key.Home && e.Key != Key.End)
                return;

            // When no row can be edited, Enter acts as OK, posting any edit and raising EventoOK.
            if (!listaMedicoesGrid.Any(m => m.PodeEditarVolume))
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    e.Handled = true;
                    barraBotoesOkCancelar_eventoOKClick();
                    return;
                }
            }

            if (e.Key == Key.Next || e.Key == Key.Prior || e.Key == Key.Home || e.Key == Key.End)
            {
                // Page, Home and End scroll the grid only when no row is focused or the focused
                // row is locked. On an editable row these keys are left unhandled for the editor.
                if (tableViewMedicao.FocusedRowHandle < 0 || !(listaMedicoesGrid[tableViewMedicao.FocusedRowHandle].PodeEditarVolume))
                {
                    DependencyObject scrollViewer = UIFunctions.GetScrollViewer(gridMedicao);
                    if (scrollViewer != null && scrollViewer is ScrollViewer)
                    {
                        if (e.Key == Key.Next)
                            (scrollViewer as ScrollViewer).PageDown();
                        else if (e.Key == Key.Prior)
                            (scrollViewer as ScrollViewer).PageUp();
                        else if (e.Key == Key.Home)
                            (scrollViewer as ScrollViewer).ScrollToHome();
                        else if (e.Key == Key.End)
                            (scrollViewer as ScrollViewer).ScrollToEnd();
                    }
                    e.Handled = true;
                }
            }
            else
            {
                var focusedHandle = tableViewMedicao.FocusedRowHandle;
                // Up moves one row back and stops at row 0.
                if (e.Key == Key.Up)
                {
                    if (focusedHandle > 0)
                        focusedHandle--;
                    else
                        focusedHandle = 0;
                }
                else
                    do
                    {
                        // Down, Tab and Enter move forward and stop at the last row. Enter keeps
                        // stepping past locked rows. For example, with rows locked, locked,
                        // editable and focus on 0, Enter moves through 1 and stops at 2. If no
                        // editable row follows, it ends on the last row.
                        if (focusedHandle < 0)
                            focusedHandle = 0;
                        else
                            if (focusedHandle < listaMedicoesGrid.Count - 1)
                                focusedHandle++;
                            else
                                focusedHandle = listaMedicoesGrid.Count - 1;
                    }
                    while ((e.Key == Key.Enter || e.Key == Key.Return)
                        && focusedHandle < listaMedicoesGrid.Count - 1
                        && !listaMedicoesGrid[focusedHandle].PodeEditarVolume);

                tableViewMedicao.FocusedRowHandle = focusedHandle;
                e.Handled = true;
            }
        }

        private void tableViewMedicao_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
        }
    }
}
