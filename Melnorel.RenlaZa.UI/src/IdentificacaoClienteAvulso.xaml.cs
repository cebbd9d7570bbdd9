/*
 * Collects the customer's identity for a sale. The CPF/CNPJ field decides between an individual
 * and a company, and Tab or Enter there looks the number up among registered customers. A match
 * fills and locks the form; a miss leaves the form open for typing. The CNPJ and postal-code
 * lookups fill name, address, phone and e-mail fields, and the city and country search fields feed
 * the shared cidade and pais fields that montarClienteInformado later reads. On OK the code checks
 * invoice readiness when Sistema.NFCeAtiva is set, then either keeps the found customer or builds
 * and validates a ClienteAvulso from the fields, records which one in modoSelecaoClienteAvulso,
 * and closes. The flags carregando, cepInformado, cnpjInformado and moveFocusHandled keep event
 * handlers from repeating lookups or focus moves.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Net;
using System.Linq;

using Melnorel.RenlaZa;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

using Cliente = Melnorel.RenlaZa.Data.Cliente;
using ClienteAvulso = Melnorel.RenlaZa.Data.ClienteAvulso;
using ApiCep = Melnorel.RenlaZa.Data.ApiCep;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Lógica interna para IdentificacaoClienteAvulso.xaml
    /// </summary>

    public partial class IdentificacaoClienteAvulso : BaseWindow
    {
        #region Membros Privados

        /// <summary>
        /// City and country behind the address fields. They are written by the search-field
        /// handlers, by preencherCampos, by ConsultarCNPJ and by PreencherCamposTela.
        /// montarClienteInformado copies them into the result, so whatever was last assigned here
        /// is what gets returned, even if the visible search field shows something else.
        /// </summary>
        private Cidade cidade = null;
        private Pais pais = null;

        /// <summary>
        /// Set when Tab or Enter in the CPF/CNPJ field finds a registered customer. It is cleared
        /// as soon as that field's text changes. While it is non-null, OK keeps this customer
        /// instead of building one from the typed fields.
        /// </summary>
        private Cliente clientePesquisado = null;
        private Cliente clienteCadastrado = null;

        /// <summary>
        /// Stays ApenasInformacaoDados until OK succeeds. The OK handler then sets it to
        /// PesquisaClienteCadastrado when a registered customer was found, or back to
        /// ApenasInformacaoDados for typed data.
        /// </summary>
        private ModoSelecaoClienteAvulso modoSelecaoClienteAvulso = ModoSelecaoClienteAvulso.ApenasInformacaoDados;

        #endregion

        /// <summary>
        /// Set by combo_KeyDown when Tab or Shift+Tab has already moved focus out of a phone-type
        /// combo. The DropDownClosed that follows then skips its own move to the next field, which
        /// would otherwise skip one more control.
        /// </summary>
        bool moveFocusHandled = false;

        #region Construtores

        /// <summary>
        /// Builds both phone-type combos with the same four entries in the same order. That order
        /// matters: montarClienteInformado stores SelectedIndex + 1 as the phone type, and the fill
        /// methods select TipoTelefone - 1. So Residencial is 1, Comercial 2, Celular 3 and Fax 4,
        /// and no selection (-1) becomes 0.
        /// </summary>
        public IdentificacaoClienteAvulso()
        {
            InitializeComponent();

            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Residencial" });
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Comercial" });
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Celular" });
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Fax" });

            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Residencial" });
            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Comercial" });
            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Celular" });
            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Fax" });

            // Items are kept out of the tab order and routed to combo_KeyDown, so arrow keys and
            // Tab are handled item by item while the dropdown is open.
            foreach (ComboBoxItem item in tipoFone1.Items)
            {
                item.IsTabStop = false;
                item.KeyDown += new KeyEventHandler(combo_KeyDown);
            }

            foreach (ComboBoxItem item in tipoFone2.Items)
            {
                item.IsTabStop = false;
                item.KeyDown += new KeyEventHandler(combo_KeyDown);
            }

            campoPesquisaCidade.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(campoPesquisaCidade_eventoObjetoSelecionado);
            campoPesquisaCidade.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(campoPesquisaCidade_eventoPesquisaAcionada);

            // Typing a code in the city field resolves it through CidadePais.RecuperarCidadePorId.
            // The two property names tell the control which members of the returned object hold
            // the code and the description shown.
            campoPesquisaCidade.MetodoPesquisa = new CampoPesquisa.DelegateMetodoPesquisa(CidadePais.RecuperarCidadePorId);

            campoPesquisaCidade.NomePropriedadeCodigo = "Id";
            campoPesquisaCidade.NomePropriedadeDescricao = "Nome";

            campoPesquisaCidade.MensagemObjetoNaoEncontrado = "Cidade não encontrada";

            campoPesquisaPais.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(campoPesquisaPais_eventoObjetoSelecionado);
            campoPesquisaPais.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(campoPesquisaPais_eventoPesquisaAcionada);

            campoPesquisaPais.MetodoPesquisa = new CampoPesquisa.DelegateMetodoPesquisa(CidadePais.RecuperarPaisPorId);

            campoPesquisaPais.NomePropriedadeCodigo = "Id";
            campoPesquisaPais.NomePropriedadeDescricao = "Nome";

            campoPesquisaPais.MensagemObjetoNaoEncontrado = "País não encontrado";
        }

        /// <summary>
        /// Pre-fills the document number before the window is shown. carregando is already true
        /// from its initializer, and Window_Loaded clears it only once the dispatcher is idle, so
        /// BotaoPesquisaCNPJ_Click ignores clicks until then.
        /// </summary>
        public IdentificacaoClienteAvulso(string cnpj)
          : this()
        {
            campoCPFCNPJ.Text = cnpj;
            carregando = true;
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Set to true by the Cancel button. Window_Closing puts it back to false when the user
        /// declines to cancel. The caller reads it after the window closes to tell a cancel from a
        /// confirmation.
        /// </summary>
        public Boolean Cancelado { get; set; }

        /// <summary>
        /// Retorna os valores informados ou pesquisados
        /// </summary>
        public ClienteAvulso ClienteAvulsoSelecionado
        {
            // Every read rebuilds the object from the current fields through
            // montarClienteInformado. Each read therefore re-runs the CPF/CNPJ check, which can
            // show a message box, move focus and change the mask, and it returns null when the
            // document is missing or invalid.
            get { return montarClienteInformado(); }
        }

        /// <summary>
        /// Returns clientePesquisado when it is set, otherwise clienteCadastrado, otherwise null.
        /// </summary>
        public Cliente ClienteSelecionado
        {
            get
            {
                if (clientePesquisado != null)
                    return clientePesquisado;
                else if (clienteCadastrado != null)
                    return clienteCadastrado;
                else
                    return null;
            }
        }



        /// <summary>
        /// Classifies the typed document. An empty field shows a message, focuses the field and
        /// returns false. A valid CPF switches the form to individual mode and sets pessoaJuridica
        /// to false; a valid CNPJ switches it to company mode and sets pessoaJuridica to true.
        /// Anything else reports an invalid document and returns false. CPF is tested first, so a
        /// number that passes both checks is treated as a CPF.
        /// </summary>
        private Boolean analisarCPF_CNPJ(ref Boolean pessoaJuridica)
        {

            if (Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoCPFCNPJ.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, informe o CPF ou CNPJ do cliente.");
                campoCPFCNPJ.Focus();
                return false;
            }
            else
            {
                if (Melnorel.RenlaZa.Util.CPFValido(campoCPFCNPJ.Text))
                {
                    prepararCamposParaTipoPessoa(false, null);
                    pessoaJuridica = false;
                    return true;
                }
                else if (Melnorel.RenlaZa.Util.CNPJValido(campoCPFCNPJ.Text))
                {
                    prepararCamposParaTipoPessoa(true, null);
                    pessoaJuridica = true;
                    return true;
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF/CNPJ informado é inválido.");
                    campoCPFCNPJ.Focus();
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds a ClienteAvulso from the visible fields, or returns null when analisarCPF_CNPJ
        /// rejects the document. As side effects it stores the sent digits in cnpjInformado, and
        /// the CEP in cepInformado when an address block is built. BotaoPesquisaCNPJ_Click and
        /// CampoCEP_PreviewLostKeyboardFocus compare against those values before querying again.
        /// </summary>
        private ClienteAvulso montarClienteInformado()
        {
            Boolean pessoaJuridica = false;

            if (analisarCPF_CNPJ(ref pessoaJuridica))
            {
                ClienteAvulso result = new ClienteAvulso();

                result.TipoPessoa = pessoaJuridica ? "J" : "F";
                result.NumeroCPFCNPJ = campoCPFCNPJ.Text.ObterApenasNumeros();
                this.cnpjInformado = result.NumeroCPFCNPJ;
                result.Nome = campoNomeCliente.Text;
                result.ContribuinteICMS = chkContribuinteICMS.IsChecked.GetValueOrDefault();

                // The state registration keeps letters and digits and drops punctuation. The
                // document number keeps digits only.
                result.NumeroRGIE = campoIE.Text.ObterApenasLetrasENumeros();

                // Address data is copied only when a street or a CEP was typed. Otherwise every
                // address member, including Cidade and Pais, is left at its default.
                if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoLogradouro.Text)
                  || !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoCEP.Text))
                {
                    result.Logradouro = campoLogradouro.Text;
                    // Masks are removed before conversion; for example "88015-200" becomes
                    // "88015200" and then 88015200.
                    result.CEP = campoCEP.Text.Replace("-", "").Replace(".", "").ToInt32();
                    result.Numero = campoNumero.Text;
                    result.Complemento = campoComplemento.Text;
                    result.Bairro = campoBairro.Text;
                    result.Cidade = cidade;
                    result.Pais = pais;
                    // The address type follows the person type: "1" for an individual and "2" for
                    // a company.
                    result.TipoEndereco = result.TipoPessoa == "F" ? "1" : "2";
                    cepInformado = result.CEP.ToString();
                }

                // Emptiness is tested on the digits only, so an untouched masked field that still
                // shows its punctuation counts as empty. The stored number keeps the mask text as
                // displayed.
                if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoFone1.Text.ObterApenasNumeros()))
                {
                    result.NumeroTelefone1 = campoFone1.Text;
                    result.TipoTelefone1 = tipoFone1.SelectedIndex + 1;
                }

                if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoFone2.Text.ObterApenasNumeros()))
                {
                    result.NumeroTelefone2 = campoFone2.Text;
                    result.TipoTelefone2 = tipoFone2.SelectedIndex + 1;
                }

                if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoEmail.Text))
                    result.Email = campoEmail.Text;

                return result;
            }
            else
                return null;
        }

        public ModoSelecaoClienteAvulso ModoSelecaoClienteAvulso
        {
            get { return this.modoSelecaoClienteAvulso; }
        }

        #endregion

        #region Métodos Privados

        /// <summary>
        /// Fetches every country through DAO.RecuperarLista and opens a Pesquisa grid with code and
        /// name columns. Only a confirmed choice is written back into the event args; a cancelled
        /// grid leaves ObjetoSelecionado untouched.
        /// </summary>
        private void campoPesquisaPais_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            List<Pais> listaPaises = DAO.RecuperarLista<Pais>("Nome", new List<string>() { "Id", "Nome" });

            IList<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
            colunas.Add(new ColunaResultadoPesquisa("Id", "Código", 60, TiposCampoPesquisa.Numero, null, false, true, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa("Nome", "Nome", 300, TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));

            Pesquisa pesquisa = new Pesquisa("Países", colunas, listaPaises, null, 1, null);

            if (pesquisa.Executar(string.Empty))
                pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
        }

        /// <summary>
        /// A cleared selection leaves cidade and pais unchanged. Otherwise the unproxied country
        /// goes to acatarPaisSelecionado.
        /// </summary>
        private void campoPesquisaPais_eventoObjetoSelecionado(object objetoSelecionado)
        {
            if (objetoSelecionado != null)
                acatarPaisSelecionado(DAO.UnproxyTree<Pais>(objetoSelecionado));
        }

        /// <summary>
        /// Same pattern as the country search, with UF and the IBGE code added as grid columns.
        /// </summary>
        private void campoPesquisaCidade_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            List<Cidade> listaCidades = DAO.RecuperarLista<Cidade>("Nome", new List<string>() { "Id", "Nome", "UF", "Codigo" });

            IList<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
            colunas.Add(new ColunaResultadoPesquisa("Id", "Código", 60, TiposCampoPesquisa.Numero, null, true, true, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa("Nome", "Nome", 300, TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));
            colunas.Add(new ColunaResultadoPesquisa("UF", "UF", 25, TiposCampoPesquisa.Texto, null, false, true, HorizontalAlignment.Left));
            colunas.Add(new ColunaResultadoPesquisa("Codigo", "Código IBGE", 80, TiposCampoPesquisa.Numero, null, false, true, HorizontalAlignment.Right));

            Pesquisa pesquisa = new Pesquisa("Cidades", colunas, listaCidades, null, 1, null);

            if (pesquisa.Executar(string.Empty))
                pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
        }

        /// <summary>
        /// A cleared selection is passed on as null, which also clears UF and country. A chosen row
        /// is reloaded by Id, so acatarCidadeSelecionada works with the stored record rather than
        /// the grid item.
        /// </summary>
        private void campoPesquisaCidade_eventoObjetoSelecionado(object objetoSelecionado)
        {
            if (objetoSelecionado == null)
                acatarCidadeSelecionada(null);
            else
                acatarCidadeSelecionada(DAO.RecuperarUnico<Cidade>(((Cidade)objetoSelecionado).Id));
        }

        /// <summary>
        /// F4 always confirms. Enter confirms only from the CPF/CNPJ field and only after a lookup
        /// found a customer whose number equals the typed digits. That makes the first Enter look
        /// up and the second Enter accept. Because this is the window's tunnelling handler,
        /// handling the key here keeps the field's own PreviewKeyDown from running a second lookup.
        /// All other keys go to the button bar's shortcut handling.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F4
                || (e.Key == Key.Return
                    && campoCPFCNPJ.IsFocused
                    && clientePesquisado != null
                    && clientePesquisado.NumeroCPFCNPJ == campoCPFCNPJ.Text.ObterApenasNumeros()))
            {
                barraBotoesOKCancelar_eventoOKClick();
                e.Handled = true;
            }
            else
                barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        /// <summary>
        /// Applies the CPF mask (11 digits) or the CNPJ mask (14 digits) and relabels the name and
        /// document fields. The document text is read before the mask change and written back
        /// afterwards, so the typed number survives the switch. A null ie leaves the state
        /// registration field as it is.
        /// </summary>
        private void prepararCamposParaTipoPessoa(Boolean pj, String ie)
        {
            String documentoInformado = campoCPFCNPJ.Text;

            if (!pj)
            {
                campoCPFCNPJ.Mask = "999,999,999-99";
                campoNomeCliente.TextBoxInfo = "Nome *";
                campoCPFCNPJ.TextBoxInfo = "CPF *";
            }
            else
            {
                campoCPFCNPJ.Mask = "99,999,999/9999-99";
                campoNomeCliente.TextBoxInfo = "Razão Social *";
                campoCPFCNPJ.TextBoxInfo = "CNPJ *";
            }

            if (ie != null)
                campoIE.Text = ie;

            campoCPFCNPJ.Text = documentoInformado;
        }

        /// <summary>
        /// Shows a registered customer and, when bloquearCampos is true, locks every field except
        /// the CPF/CNPJ field and the ICMS checkbox. A customer with no main address clears the
        /// address fields but keeps the previous cidade and pais, which are then shown again in the
        /// search fields. A CEP of zero or less is shown as empty.
        /// </summary>
        private void preencherCampos(Cliente cliente, Boolean bloquearCampos)
        {
            prepararCamposParaTipoPessoa(cliente.TipoPessoa == "J", cliente.NumeroRGIE);

            campoNomeCliente.Text = cliente.Nome;

            campoCPFCNPJ.Text = cliente.NumeroCPFCNPJ;

            chkContribuinteICMS.IsChecked = cliente.ContribuinteICMS;

            Boolean enderecoPreenchido = cliente.EnderecoPrincipal != null;

            campoLogradouro.Text = enderecoPreenchido ? cliente.EnderecoPrincipal.Logradouro : String.Empty;
            campoNumero.Text = enderecoPreenchido ? cliente.EnderecoPrincipal.Numero : String.Empty;
            campoComplemento.Text = enderecoPreenchido ? cliente.EnderecoPrincipal.Complemento : String.Empty;
            campoBairro.Text = enderecoPreenchido ? cliente.EnderecoPrincipal.Bairro : String.Empty;
            campoCEP.Text = (enderecoPreenchido && cliente.EnderecoPrincipal.CEP > 0) ? cliente.EnderecoPrincipal.CEP.ToString() : String.Empty;

            if (cliente.EnderecoPrincipal != null)
            {
                this.cidade = cliente.EnderecoPrincipal.Cidade;
                this.pais = cliente.EnderecoPrincipal.Pais;
            }

            Boolean cidadePreenchida = this.cidade != null;
            Boolean paisPreenchido = this.pais != null;

            campoPesquisaCidade.AtribuirObjeto(this.cidade);
            campoPesquisaPais.AtribuirObjeto(this.pais);

            campoDescricaoUF.Text = cidadePreenchida ? this.cidade.UF : String.Empty;

            // Only the first registered e-mail and the first two phones are shown.
            campoEmail.Text = !cliente.Emails.IsNullOrEmpty() ? cliente.Emails.GetObjectInSpecifiedPosition(0).EnderecoEmail : String.Empty;

            Telefone fone1 = cliente.Telefones.GetObjectInSpecifiedPosition(0);
            Boolean tel1Preenchido = fone1 != null;

            // The stored phone type is 1-based, and the combo index is that value minus one; for
            // example, type 3 selects Celular at index 2.
            tipoFone1.SelectedIndex = tel1Preenchido ? fone1.TipoTelefone - 1 : -1;
            // Numbers shorter than 10 characters after trimming are left-padded with zeros; for
            // example "33221100" is shown as "0033221100". Longer numbers are shown untrimmed.
            campoFone1.Text = tel1Preenchido ? (fone1.NumeroTelefone == null ? String.Empty : fone1.NumeroTelefone.Trim().Length < 10 ? fone1.NumeroTelefone.Trim().PadLeft(10, '0') : fone1.NumeroTelefone) : String.Empty;

            Telefone fone2 = cliente.Telefones.GetObjectInSpecifiedPosition(1);
            Boolean tel2Preenchido = fone2 != null;

            tipoFone2.SelectedIndex = tel2Preenchido ? fone2.TipoTelefone - 1 : -1;
            campoFone2.Text = tel2Preenchido ? (fone2.NumeroTelefone == null ? String.Empty : fone2.NumeroTelefone.Trim().Length < 10 ? fone2.NumeroTelefone.Trim().PadLeft(10, '0') : fone2.NumeroTelefone) : String.Empty;

            if (bloquearCampos)
                alterarBloqueioEdicaoCampos(false
                    );
        }

        private void limparCampos(Boolean desbloquearCampos)
        {
            limparCampos(desbloquearCampos, true);
        }

        /// <summary>
        /// Resets every field to the neutral "CPF ou CNPJ" state with no mask. Passing false for
        /// limparCampoCPFCNPJ keeps the typed document, which both the text-change handler and a
        /// failed CNPJ lookup rely on. Clearing cepInformado and cnpjInformado lets the same CEP or
        /// CNPJ be queried again. The ICMS checkbox and the cidade and pais fields are not reset
        /// here; only the search fields' selection is cleared.
        /// </summary>
        private void limparCampos(Boolean desbloquearCampos, Boolean limparCampoCPFCNPJ)
        {
            campoCPFCNPJ.TextBoxInfo = "CPF ou CNPJ *";
            campoCPFCNPJ.Mask = String.Empty;

            campoNomeCliente.TextBoxInfo = "Nome ou Razão Social";
            campoNomeCliente.Text = String.Empty;
            if (limparCampoCPFCNPJ) campoCPFCNPJ.Text = String.Empty;
            campoIE.Text = String.Empty;

            campoIE.Visibility = System.Windows.Visibility.Visible;

            campoLogradouro.Text = String.Empty;
            campoNumero.Text = String.Empty;
            campoComplemento.Text = String.Empty;
            campoBairro.Text = String.Empty;
            campoCEP.Text = String.Empty;

            campoPesquisaCidade.LimparSelecao();
            campoPesquisaPais.LimparSelecao();

            campoDescricaoUF.Text = String.Empty;

            tipoFone1.SelectedIndex = -1;
            tipoFone2.SelectedIndex = -1;

            campoFone1.Text = String.Empty;
            campoFone2.Text = String.Empty;

            campoEmail.Text = String.Empty;

            cepInformado = String.Empty;
            cnpjInformado = string.Empty;

            if (desbloquearCampos)
                alterarBloqueioEdicaoCampos(true);
        }

        /// <summary>
        /// true unlocks the form, and false makes the data fields read-only, non-focusable and out
        /// of the tab order. It also disables the city and country search fields, the phone-type
        /// combos and the CEP button. The CPF/CNPJ field, the CNPJ button and the ICMS checkbox are
        /// never touched, so a new document can always be typed over a locked customer.
        /// </summary>
        private void alterarBloqueioEdicaoCampos(Boolean liberarEdicaoCampos)
        {
            campoNomeCliente.IsTabStop = liberarEdicaoCampos;
            campoNomeCliente.Focusable = liberarEdicaoCampos;

            campoIE.IsTabStop = liberarEdicaoCampos;
            campoIE.Focusable = liberarEdicaoCampos;

            campoLogradouro.IsTabStop = liberarEdicaoCampos;
            campoLogradouro.Focusable = liberarEdicaoCampos;

            campoNumero.IsTabStop = liberarEdicaoCampos;
            campoNumero.Focusable = liberarEdicaoCampos;

            campoComplemento.IsTabStop = liberarEdicaoCampos;
            campoComplemento.Focusable = liberarEdicaoCampos;

            campoBairro.IsTabStop = liberarEdicaoCampos;
            campoBairro.Focusable = liberarEdicaoCampos;

            campoCEP.IsTabStop = liberarEdicaoCampos;
            campoCEP.Focusable = liberarEdicaoCampos;
            botaoPesquisaCEP.IsEnabled = liberarEdicaoCampos;

            campoNumero.IsTabStop = liberarEdicaoCampos;
            campoNumero.Focusable = liberarEdicaoCampos;

            campoEmail.IsTabStop = liberarEdicaoCampos;
            campoEmail.Focusable = liberarEdicaoCampos;

            campoFone1.IsTabStop = liberarEdicaoCampos;
            campoFone1.Focusable = liberarEdicaoCampos;

            campoFone2.IsTabStop = liberarEdicaoCampos;
            campoFone2.Focusable = liberarEdicaoCampos;

            campoNomeCliente.IsReadOnly = !liberarEdicaoCampos;

            campoIE.IsReadOnly = !liberarEdicaoCampos;

            campoLogradouro.IsReadOnly = !liberarEdicaoCampos;

            campoNumero.IsReadOnly = !liberarEdicaoCampos;

            campoComplemento.IsReadOnly = !liberarEdicaoCampos;

            campoBairro.IsReadOnly = !liberarEdicaoCampos;

            campoCEP.IsReadOnly = !liberarEdicaoCampos;

            campoPesquisaCidade.IsEnabled = liberarEdicaoCampos;
            campoPesquisaPais.IsEnabled = liberarEdicaoCampos;

            tipoFone1.IsReadOnly = !liberarEdicaoCampos;
            tipoFone1.IsTabStop = liberarEdicaoCampos;
            tipoFone1.IsEnabled = liberarEdicaoCampos;

            tipoFone2.IsReadOnly = !liberarEdicaoCampos;
            tipoFone2.IsTabStop = liberarEdicaoCampos;
            tipoFone2.IsEnabled = liberarEdicaoCampos;

            campoFone1.IsReadOnly = !liberarEdicaoCampos;

            campoFone2.IsReadOnly = !liberarEdicaoCampos;

            campoEmail.IsReadOnly = !liberarEdicaoCampos;

        }

        /// <summary>
        /// Checks a full Cliente and collects every problem into one message instead of stopping at
        /// the first. Only the first failing field gets focus, because each check sets
        /// campoParaFocar only while it is still null. Returns true when the list stays empty.
        /// </summary>
        private Boolean validarDadosCliente(Cliente _cliente)
        {
            List<string> listaMensagensErrosValidacao = new List<string>();

            Boolean Fisica = _cliente.TipoPessoa != "J";

            UIElement campoParaFocar = null;

            if (Fisica)
            {
                if (!Melnorel.RenlaZa.Util.CPFValido(_cliente.NumeroCPFCNPJ))
                {
                    if (campoParaFocar == null)
                        campoParaFocar = campoCPFCNPJ;

                    listaMensagensErrosValidacao.Add("O CPF informado é inválido.");
                }
            }
            else
            {
                if (!Melnorel.RenlaZa.Util.CNPJValido(_cliente.NumeroCPFCNPJ))
                {
                    if (campoParaFocar == null)
                        campoParaFocar = campoCPFCNPJ;

                    listaMensagensErrosValidacao.Add("O CNPJ informado é inválido.");
                }

                // For companies the state registration is upper-cased and trimmed in place on the
                // passed object. It is checked against the city's UF only when both are present
                // and the UF is not "EX".
                _cliente.NumeroRGIE = _cliente.NumeroRGIE.ToUpper().Trim();

                if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(_cliente.NumeroRGIE))
                    if (_cliente.EnderecoPrincipal != null
                        && _cliente.EnderecoPrincipal.Cidade != null
                        && !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(_cliente.EnderecoPrincipal.Cidade.UF)
                        && _cliente.EnderecoPrincipal.Cidade.UF != "EX")
                    {
                        Boolean retornoValidacaoIE = !Melnorel.RenlaZa.Util.ValidarIE(_cliente.NumeroRGIE, _cliente.EnderecoPrincipal.Cidade.UF);
                        if (retornoValidacaoIE)
                        {
                            if (campoParaFocar == null)
                                campoParaFocar = campoIE;

                            listaMensagensErrosValidacao.Add("A inscrição estadual informada é inválida para a UF (" + _cliente.EnderecoPrincipal.Cidade.UF + ").");
                        }
                    }
            }

            if (Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(_cliente.Nome))
            {
                if (campoParaFocar == null)
                    campoParaFocar = campoNomeCliente;

                listaMensagensErrosValidacao.Add(Fisica ? "O nome do cliente deve ser informado." : "A razão social do cliente deve ser informada.");
            }

            // The address is complete when street, number, a city with Id above zero and district
            // are all present, and the CEP prints as exactly eight digits; for example 88015200
            // passes. When EnderecoPrincipal is null, the left side is already true, so the CEP
            // expression after || is never evaluated.
            if (!(_cliente.EnderecoPrincipal != null
                && !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(_cliente.EnderecoPrincipal.Logradouro)
                && !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(_cliente.EnderecoPrincipal.Numero)
                && _cliente.EnderecoPrincipal.Cidade != null
                && _cliente.EnderecoPrincipal.Cidade.Id > 0
                && !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(_cliente.EnderecoPrincipal.Bairro)
                )
                || ((_cliente.EnderecoPrincipal.CEP.ToString().Length) != 8))
            {
                if (campoParaFocar == null)
                    campoParaFocar = campoLogradouro;

                listaMensagensErrosValidacao.Add("O endereço do cliente deve ser informado completamente.");
            }

            if (!_cliente.Emails.IsNullOrEmpty())
            {
                Boolean retornoValidacaoEmail = !Melnorel.RenlaZa.Util.ValidarEmail(_cliente.Emails.GetObjectInSpecifiedPosition(0).EnderecoEmail);

                if (retornoValidacaoEmail)
                {
                    if (campoParaFocar == null)
                        campoParaFocar = campoEmail;

                    listaMensagensErrosValidacao.Add("O endereço de e-mail informado é inválido.");
                }
            }

            if (listaMensagensErrosValidacao.Count == 0)
                return true;
            else
            {
                String txtMsgErros = string.Join("\r\n", listaMensagensErrosValidacao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, corrija as inconsistências abaixo antes de prosseguir." + "\r\n\r\n" + txtMsgErros, TiposMensagem.Atencao);

                if (campoParaFocar != null)
                    campoParaFocar.Focus();

                return false;
            }
        }

        /// <summary>
        /// The ContextIdle callback runs only after pending input and rendering work. Until it
        /// runs, carregando stays true and the CNPJ button click is ignored.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            campoCPFCNPJ.Focus();

            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)delegate ()
            {
                carregando = false;
            });
        }

        /// <summary>
        /// Stores the chosen city and copies its UF and country into the form. The country field is
        /// disabled while the city supplies a country and enabled when it does not. The id taken
        /// before the assignment lets focus jump to the first phone type only when the city
        /// actually changed; for example, going from no city (id 0) to id 42 moves focus, while
        /// re-selecting 42 does not.
        /// </summary>
        private void acatarCidadeSelecionada(Cidade cidadeSelecionada)
        {
            Int32 idCidade = (cidade == null ? 0 : cidade.Id);

            this.cidade = cidadeSelecionada;

            if (this.cidade != null)
            {
                campoDescricaoUF.Text = cidade.UF;
                pais = cidade.Pais;
            }
            else
            {
                campoDescricaoUF.Clear();
                pais = null;
            }

            campoPesquisaPais.AtribuirObjeto(pais);

            if (pais == null)
                campoPesquisaPais.IsEnabled = true;
            else
                campoPesquisaPais.IsEnabled = false;

            if (cidade != null && cidade.Id != idCidade)
                FocusHelper.Focus(tipoFone1);
        }

        /// <summary>
        /// Any country whose name, lower-cased and trimmed, is not "brasil" is paired with the city
        /// record of Id 9999999, named "Exterior", which is created and saved if missing. Its empty
        /// UF blanks the UF field. Choosing Brasil clears the city only when none is set or the
        /// current one is that same record, so a Brazilian city already chosen is kept.
        /// </summary>
        private void acatarPaisSelecionado(Pais paisSelecionado)
        {
            if (!paisSelecionado.Nome.ToLower().Trim().Equals("brasil"))
            {
                Cidade exterior = DAO.RecuperarUnico<Cidade>(9999999);

                if (exterior == null)
                {
                    exterior = new Cidade()
                    {
                        Id = 9999999,
                        Codigo = 9999999,
                        Nome = "Exterior",
                        UF = string.Empty,
                        Pais = null,
                    };

                    DAO.Salvar(exterior);
                }

                campoDescricaoUF.Text = exterior.UF;
                this.cidade = exterior;
                this.pais = paisSelecionado;

                campoPesquisaCidade.AtribuirObjeto(cidade);
            }
            else
            {
                if (cidade == null || cidade.Id == 9999999)
                {
                    cidade = null;
                    this.pais = paisSelecionado;

                    campoDescricaoUF.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Opens the dropdown and puts keyboard focus on the current item, or on the first one when
        /// none is selected, so arrow keys reach combo_KeyDown. Focus arriving from nowhere, from
        /// another combo or from a combo item is ignored, so moving between the dropdown and its
        /// own items does not re-open it. moveFocusHandled is reset because a new combo session
        /// starts here.
        /// </summary>
        private void combo_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus == null ||
                e.OldFocus.GetType() == typeof(ComboBox) ||
                e.OldFocus.GetType() == typeof(ComboBoxItem)) return;

            if (sender.GetType() != typeof(ComboBox))
                return;

            ComboBox cb = (ComboBox)sender;

            if (cb.IsReadOnly)
                return;

            int indexToSelect = cb.SelectedIndex;

            if (indexToSelect < 0)
                indexToSelect = 0;

            cb.IsDropDownOpen = true;
            ComboBoxItem cbi = (ComboBoxItem)cb.Items[indexToSelect];
            cb.SelectedItem = cbi;

            //select currently selected item
            cbi.IsSelected = true;
            cb.SelectedIndex = indexToSelect;

            moveFocusHandled = false;
            FocusHelper.Focus(cbi);
        }


        /// <summary>
        /// Tab and Shift+Tab leave the combo and mark moveFocusHandled for the DropDownClosed that
        /// follows. Up and Down step the selection, clamped at 0 on the way up. Tab with any other
        /// modifier falls through to the index step and leaves the index unchanged. Other keys are
        /// left for the item's default handling.
        /// </summary>
        private void combo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up &&
                e.Key != Key.Down &&
                e.Key != Key.Tab) return;

            ComboBoxItem cbi = (ComboBoxItem)sender;
            ComboBox cb = (ComboBox)cbi.Parent;

            if (e.Key == Key.Tab)
            {
                if (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Shift)
                {
                    moveFocusHandled = true;
                    cb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                    e.Handled = true;
                    return;
                }

                if (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    moveFocusHandled = true;
                    cb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                    return;
                }
            }

            int index = cb.SelectedIndex;
            if (e.Key == Key.Down) ++index;
            else if (e.Key == Key.Up) --index;
            if (index < 0) index = 0;

            cb.SelectedIndex = index;
            e.Handled = true;
        }

        /// <summary>
        /// A close caused by combo_KeyDown's Tab handling just consumes the flag. Any other close,
        /// such as a mouse pick, moves focus on to the next control.
        /// </summary>
        private void combo_DropDownClosed(object sender, EventArgs e)
        {
            if (moveFocusHandled)
            {
                moveFocusHandled = false;
                return;
            }
            ((ComboBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Removing the mask while the field has focus lets either a CPF or a CNPJ be typed.
        /// analisarCPF_CNPJ puts the matching mask back once the field is processed.
        /// </summary>
        private void campoCPFCNPJ_GotFocus(object sender, RoutedEventArgs e)
        {
            campoCPFCNPJ.Mask = String.Empty;
            campoCPFCNPJ.TextBoxInfo = "CPF ou CNPJ *";
        }

        /// <summary>
        /// Copy, paste and cut are marked handled and re-run through the dispatcher, so they
        /// execute after the current key event finishes. If the sender is not a TextBox, the method
        /// returns at that point and the Tab/Enter lookup below is skipped.
        /// </summary>
        private void campoCPFCNPJ_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (campoCPFCNPJ.IsReadOnly) return;

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                TextBox txt = sender as TextBox;
                if (txt == null) return;
                if (e.Key == Key.C)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke((Action)(() => txt.Copy()));
                }
                else if (e.Key == Key.V)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke((Action)(() => txt.Paste()));
                }
                else if (e.Key == Key.X)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke((Action)(() => txt.Cut()));
                }
            }

            // Tab or Enter with an invalid document is swallowed so focus stays in the field. A
            // valid document is looked up among registered customers. A match fills and locks the
            // form and keeps focus here with the text selected, ready for the confirming Enter
            // seen by Window_PreviewKeyDown. A miss lets the key proceed normally to the next
            // field.
            if (e.Key == Key.Tab || e.Key == Key.Return)
            {
                Boolean pessoaJuridica = false;

                if (!analisarCPF_CNPJ(ref pessoaJuridica))
                {
                    e.Handled = true;
                }
                else
                {
                    this.clientePesquisado = Business.Cliente.RecuperarPorCPF_CNPJ(campoCPFCNPJ.Text);

                    if (clientePesquisado != null)
                    {
                        preencherCampos(clientePesquisado, true);

                        e.Handled = true;

                        campoCPFCNPJ.SelectAll();
                        campoCPFCNPJ.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation only on a cancel, and only when a document or name was typed.
        /// Answering no aborts the close and resets Cancelado, so a later close through OK is not
        /// treated as a cancel. Closing without the Cancel button leaves Cancelado false and never
        /// asks.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!Cancelado)
                return;

            if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoCPFCNPJ.Text)
                || !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(campoNomeCliente.Text))
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                    "Deseja realmente cancelar a identificação de cliente avulso?",
                    TiposMensagem.Pergunta))
                {
                    e.Cancel = true;
                    Cancelado = false;
                }
            }
        }

        private void AutoGreyableImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {

        }

        private void campoFone1_TextoAlterado(object sender, RoutedEventArgs e)
        {
        }

        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            this.Cancelado = true;
            Close();
        }

        /// <summary>
        /// With electronic invoicing active, the data is first checked for invoice readiness. The
        /// registered customer is checked when a lookup found one or the mode names a new
        /// registered customer; otherwise the typed data is checked. A failed check keeps the
        /// window open. Afterwards a found customer is kept as is, while typed data must pass
        /// montarClienteInformado and validarDadosDigitadosClienteAvulso before the mode is
        /// recorded and the window closes.
        /// </summary>
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            if (Melnorel.RenlaZa.Business.Sistema.NFCeAtiva)
            {
                if (clientePesquisado != null
                   || this.ModoSelecaoClienteAvulso == ModoSelecaoClienteAvulso.NovoClienteCadastrado)
                {
                    if (NotaFiscalEletronica.ValidarClientePreparadoNotaFiscalEletronica(ClienteSelecionado) == false)
                    {
                        return;
                    }

                }
                else
                {
                    if (NotaFiscalEletronica.ValidarClientePreparadoNotaFiscalEletronica(ClienteAvulsoSelecionado) == false)
                    {
                        return;
                    }
                }
            }

            if (clientePesquisado != null)
                this.modoSelecaoClienteAvulso = ModoSelecaoClienteAvulso.PesquisaClienteCadastrado;
            else
            {
                ClienteAvulso clienteAvulsoDadosDigitados = montarClienteInformado();

                if (!this.validarDadosDigitadosClienteAvulso(clienteAvulsoDadosDigitados))
                    return;

                this.modoSelecaoClienteAvulso = ModoSelecaoClienteAvulso.ApenasInformacaoDados;
            }

            Close();
        }

        /// <summary>
        /// Returns false at once for null, because montarClienteInformado has already reported the
        /// document problem. The remaining checks collect all messages and focus the first failing
        /// field. Unlike validarDadosCliente, name and address are not required here. The state
        /// registration is validated only when it and the city's UF are both present, so the empty
        /// UF of the "Exterior" city skips that check.
        /// </summary>
        private Boolean validarDadosDigitadosClienteAvulso(ClienteAvulso clienteAvulsoDadosDigitados)
        {
            if (clienteAvulsoDadosDigitados == null)
                return false;

            List<string> listaMensagensErrosValidacao = new List<string>();

            Boolean Fisica = clienteAvulsoDadosDigitados.TipoPessoa != "J";

            UIElement campoParaFocar = null;

            // Upper-cased and trimmed on the passed object, so the value stored is the normalized
            // one.
            clienteAvulsoDadosDigitados.NumeroRGIE = clienteAvulsoDadosDigitados.NumeroRGIE.ToUpper().Trim();

            if (Fisica)
            {
                if (!Melnorel.RenlaZa.Util.CPFValido(clienteAvulsoDadosDigitados.NumeroCPFCNPJ))
                {
                    if (campoParaFocar == null)
                        campoParaFocar = campoCPFCNPJ;

                    listaMensagensErrosValidacao.Add("O CPF informado é inválido.");
                }
            }
            else
            {
                if (!Melnorel.RenlaZa.Util.CNPJValido(clienteAvulsoDadosDigitados.NumeroCPFCNPJ))
                {
                    if (campoParaFocar == null)
                        campoParaFocar = campoCPFCNPJ;

                    listaMensagensErrosValidacao.Add("O CNPJ informado é inválido.");
                }

                if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(clienteAvulsoDadosDigitados.NumeroRGIE)
                    && clienteAvulsoDadosDigitados.Cidade != null
                    && !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(clienteAvulsoDadosDigitados.Cidade.UF)
                    )
                {
                    Boolean retornoValidacaoIE = !Melnorel.RenlaZa.Util.ValidarIE(clienteAvulsoDadosDigitados.NumeroRGIE, clienteAvulsoDadosDigitados.Cidade.UF);
                    if (retornoValidacaoIE)
                    {
                        if (campoParaFocar == null)
                            campoParaFocar = campoIE;

                        listaMensagensErrosValidacao.Add("A inscrição estadual informada é inválida para a UF (" + clienteAvulsoDadosDigitados.Cidade.UF + ").");
                    }
                }
            }

            if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(clienteAvulsoDadosDigitados.Email))
            {
                Boolean retornoValidacaoEmail = !Melnorel.RenlaZa.Util.ValidarEmail(clienteAvulsoDadosDigitados.Email);

                if (retornoValidacaoEmail)
                {
                    if (campoParaFocar == null)
                        campoParaFocar = campoEmail;

                    listaMensagensErrosValidacao.Add("O endereço de e-mail informado é inválido.");
                }
            }

            if (listaMensagensErrosValidacao.Count == 0)
                return true;
            else
            {
                String txtMsgErros = string.Join("\r\n", listaMensagensErrosValidacao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, corrija as inconsistências abaixo antes de prosseguir." + "\r\n\r\n" + txtMsgErros, TiposMensagem.Atencao);

                if (campoParaFocar != null)
                    campoParaFocar.Focus();

                return false;
            }
        }


        /// <summary>
        /// Strips parentheses, hyphens and spaces, then picks the mask by digit count: fewer than
        /// 11 digits gets the landline layout and 11 or more the mobile layout. For example, "(11)
        /// 3322-1100" becomes "1133221100" (10 digits, landline mask), and "11987654321" takes the
        /// mobile mask. An untouched field reduces to "" and takes the landline mask.
        /// </summary>
        private void campoFone1_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var doneValue = campoFone1.Text.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "").Trim();
            if (doneValue.Length < 11)
                campoFone1.Mask = "(99) 0000-00009";
            else
                campoFone1.Mask = "(99) 90000-0000";

            campoFone1.Text = doneValue;
        }

        /// <summary>
        /// Same normalization as for the first phone, applied to the second phone field.
        /// </summary>
        private void campoFone2_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var doneValue = campoFone2.Text.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "").Trim();
            if (doneValue.Length < 11)
                campoFone2.Mask = "(99) 0000-00009";
            else
                campoFone2.Mask = "(99) 90000-0000";

            campoFone2.Text = doneValue;
        }

        /// <summary>
        /// Shows a previously typed ClienteAvulso again and leaves every field editable. Company
        /// mode is chosen when the stored number passes the CNPJ check. The city is taken only when
        /// its Id is above zero, and the country then comes from that city rather than from the
        /// object's own Pais. The CEP is written with ToString, so a zero CEP shows as "0".
        /// </summary>
        internal void PreencherCamposTela(ClienteAvulso clienteAvulso)
        {
            if (clienteAvulso == null)
                return;

            prepararCamposParaTipoPessoa(clienteAvulso.NumeroCPFCNPJ.CNPJValido(), clienteAvulso.NumeroRGIE);

            campoNomeCliente.Text = clienteAvulso.Nome;
            campoCPFCNPJ.Text = clienteAvulso.NumeroCPFCNPJ;
            chkContribuinteICMS.IsChecked = clienteAvulso.ContribuinteICMS;

            campoLogradouro.Text = clienteAvulso.Logradouro;
            campoNumero.Text = clienteAvulso.Numero;
            campoComplemento.Text = clienteAvulso.Complemento;
            campoBairro.Text = clienteAvulso.Bairro;
            campoCEP.Text = clienteAvulso.CEP.ToString();

            if (clienteAvulso.Cidade != null && clienteAvulso.Cidade.Id > 0)
            {
                this.cidade = clienteAvulso.Cidade;

                this.pais = clienteAvulso.Cidade.Pais;
            }

            Boolean cidadePreenchida = this.cidade != null;
            Boolean paisPreenchido = this.pais != null;

            campoPesquisaCidade.AtribuirObjeto(this.cidade);
            campoPesquisaPais.AtribuirObjeto(this.pais);

            campoDescricaoUF.Text = cidadePreenchida ? this.cidade.UF : String.Empty;

            campoEmail.Text = clienteAvulso.Email;

            // A phone counts as present only when it has at least one digit. Its number is padded
            // to 10 characters, stripped of mask punctuation and given the same landline or mobile
            // mask rule used on focus loss.
            Boolean tel1Preenchido = !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(clienteAvulso.NumeroTelefone1) && Melnorel.RenlaZa.Util.ObterApenasNumeros(clienteAvulso.NumeroTelefone1).Length > 0;

            tipoFone1.SelectedIndex = tel1Preenchido ? clienteAvulso.TipoTelefone1 - 1 : -1;
            var phone1Value = tel1Preenchido ? (clienteAvulso.NumeroTelefone1 == null || clienteAvulso.NumeroTelefone1.Trim().Length < 10 ? clienteAvulso.NumeroTelefone1.Trim().PadLeft(10, '0') : clienteAvulso.NumeroTelefone1) : String.Empty;
            phone1Value = phone1Value.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "").Trim();
            if (phone1Value.Length < 11)
                campoFone1.Mask = "(99) 0000-00009";
            else
                campoFone1.Mask = "(99) 90000-0000";
            campoFone1.Text = phone1Value;

            Boolean tel2Preenchido = !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(clienteAvulso.NumeroTelefone2) && Melnorel.RenlaZa.Util.ObterApenasNumeros(clienteAvulso.NumeroTelefone2).Length > 0;

            tipoFone2.SelectedIndex = tel2Preenchido ? clienteAvulso.TipoTelefone2 - 1 : -1;
            var phone2Value = tel2Preenchido ? (clienteAvulso.NumeroTelefone2 == null || clienteAvulso.NumeroTelefone2.Trim().Length < 10 ? clienteAvulso.NumeroTelefone2.Trim().PadLeft(10, '0') : clienteAvulso.NumeroTelefone2) : String.Empty;
            phone2Value = phone2Value.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "").Trim();
            if (phone2Value.Length < 11)
                campoFone2.Mask = "(99) 0000-00009";
            else
                campoFone2.Mask = "(99) 90000-0000";
            campoFone2.Text = phone2Value;

            alterarBloqueioEdicaoCampos(true);
        }
        #endregion

        /// <summary>
        /// Any edit after a registered customer was found discards that customer and unlocks and
        /// clears the other fields while keeping the document. The document text is then rewritten
        /// as digits only. That assignment raises this event again, but clientePesquisado is
        /// already null, so it does not recurse.
        /// </summary>
        private void campoCPFCNPJ_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (clientePesquisado != null)
            {
                clientePesquisado = null;

                limparCampos(true, false);

                campoCPFCNPJ.Text = (sender as MaskedTextBox).Text.ObterApenasNumeros();
            }
        }

        /// <summary>
        /// Applies the same dispatcher-deferred clipboard handling as the CPF/CNPJ field. Tab or
        /// Enter without modifiers then suggests the ICMS checkbox value; Shift+Tab does not.
        /// </summary>
        private void campoIE_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                TextBox txt = sender as TextBox;
                if (txt == null) return;
                if (e.Key == Key.C)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke((Action)(() => txt.Copy()));
                }
                else if (e.Key == Key.V)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke((Action)(() => txt.Paste()));
                }
                else if (e.Key == Key.X)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke((Action)(() => txt.Cut()));
                }
            }

            if (e.Key == Key.Tab || e.Key == Key.Return)
            {
                if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    sugerirConteudoCampoContribuinteICMS();
                }
            }
        }

        /// <summary>
        /// Unchecks ICMS when the document is a valid CPF and the state registration does not start
        /// with "P". In every other case, including an invalid or empty document, it checks the
        /// box. The user can still change it afterwards.
        /// </summary>
        private void sugerirConteudoCampoContribuinteICMS()
        {
            if (Melnorel.RenlaZa.Util.CPFValido(campoCPFCNPJ.Text) && !campoIE.Text.StartsWith("P"))
            {
                chkContribuinteICMS.IsChecked = false;
            }
            else
            {
                chkContribuinteICMS.IsChecked = true;
            }
        }

        /// <summary>
        /// Ignored while the window is still loading. Otherwise it queries only a valid CNPJ that
        /// differs from cnpjInformado, so clicking again for the number just looked up, or just
        /// sent through montarClienteInformado, does nothing. Marking the click handled on failure
        /// reflects ConsultarCNPJ's result.
        /// </summary>
        private void BotaoPesquisaCNPJ_Click(object sender, RoutedEventArgs e)
        {
            if (carregando)
            {
                e.Handled = true;
                return;
            }


            if (Melnorel.RenlaZa.Util.CNPJValido(Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCPFCNPJ.Text)))
            {
                if (!Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCPFCNPJ.Text).Equals(cnpjInformado))
                {
                    e.Handled = !ConsultarCNPJ();
                }
            }
        }

        /// <summary>
        /// A lookup that fails or finds nothing puts focus back on the CEP field. Unlike the
        /// focus-loss path, this button queries even when the CEP equals cepInformado.
        /// </summary>
        private void BotaoPesquisaCEP_Click(object sender, RoutedEventArgs e)
        {
            if (!ConsultarCep())
            {
                campoCEP.Focus();
            }
        }

        /// <summary>
        /// Clears only what a CEP lookup fills. The CEP, number and complement stay, so the user
        /// can correct the postal code without retyping the rest.
        /// </summary>
        private void limparCamposCep()
        {
            campoBairro.Text = string.Empty;
            campoLogradouro.Text = string.Empty;
            campoDescricaoUF.Text = string.Empty;


            campoPesquisaCidade.LimparSelecao();
            campoPesquisaPais.LimparSelecao();
        }

        /// <summary>
        /// Records the CNPJ in cnpjInformado before querying, so repeat clicks on the same number
        /// are skipped. The progress window is hidden in the finally block even if the call throws.
        /// On success, the company name, address, e-mail and phones are written to the fields,
        /// truncated to 50, 70, 10, 10, 30 and 60 characters, and the method returns true. A
        /// not-found or bad-request status, or any other status, clears the form except the
        /// document, which also resets cnpjInformado so a retry is possible, shows a message and
        /// returns false.
        /// </summary>
        private bool ConsultarCNPJ()
        {
            if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCPFCNPJ.Text)) &&
                 Melnorel.RenlaZa.Util.CNPJValido(campoCPFCNPJ.Text))
            {
                cnpjInformado = campoCPFCNPJ.Text.ObterApenasNumeros();
                AguardarProgresso.Exibir(this, "Pesquisando o CNPJ");
                try
                {
                    var result = ApiCNPJ.ConsultaCNPJ(cnpjInformado);
                    if (result != null && result.StatusRetCode == HttpStatusCode.OK)
                    {

                        campoNomeCliente.Text = result.Company.Name.Substring(0, Math.Min(result.Company.Name.Length, 50));
                        campoCEP.Text = result.Address.Zip;
                        campoLogradouro.Text = result.Address.Street.Substring(0, Math.Min(result.Address.Street.Length, 70));
                        campoNumero.Text = result.Address.Number.Substring(0, Math.Min(result.Address.Number.Length, 10));
                        campoComplemento.Text = result.Address.Details != null ? result.Address.Details.Substring(0, Math.Min(result.Address.Details.Length, 10)) : "";
                        campoBairro.Text = result.Address.District.Substring(0, Math.Min(result.Address.District.Length, 30));
                        campoDescricaoUF.Text = result.Address.State;

                        // The first two characters of the municipality code are dropped before
                        // conversion, and the rest is looked up together with the state. When no
                        // city matches, the cidade field becomes null and the search fields keep
                        // their previous content.
                        cidade = Business.CidadePais.RecuperarCidadePorCodigoIBGE(result.Address.Municipality.Substring(2).ToInt32(), result.Address.State);
                        if (cidade != null)
                        {
                            campoPesquisaCidade.AtribuirObjeto(cidade);
                            campoPesquisaPais.AtribuirObjeto(cidade?.Pais);
                        }

                        campoEmail.Text = (result.Emails == null || result.Emails.Count <= 0) ? "" : result.Emails.First().Address.Substring(0, Math.Min(result.Emails.First().Address.Length, 60));
                        campoFone1.Text = "";
                        campoFone2.Text = "";

                        // Both phone fields are emptied first, so the first phone lands in field 1
                        // while it still shows the empty mask text. Every later phone goes to
                        // field 2, where each one overwrites the one before, so field 2 ends with
                        // the last phone returned. A type of "LANDLINE" in any case selects
                        // Comercial (index 1); any other type selects Celular (index 2).
                        foreach (var phone in result.Phones)
                        {
                            if (campoFone1.Text == "(  )     -     ")
                            {
                                tipoFone1.SelectedIndex = phone.Type.ToUpper() == "LANDLINE" ? 1 : 2;
                                campoFone1.Text = phone.Area + phone.Number;
                            }
                            else
                            {
                                tipoFone2.SelectedIndex = phone.Type.ToUpper() == "LANDLINE" ? 1 : 2;
                                campoFone2.Text = phone.Area + phone.Number;
                            }
                        }

                        return true;
                    }
                    else
                    {
                        if (result != null && new[] { HttpStatusCode.NotFound, HttpStatusCode.BadRequest }.Contains(result.StatusRetCode))
                        {
                            limparCampos(true, false);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CNPJ " + Util.FormatarCNPJ(cnpjInformado) + " não foi encontrado, valide os dados e tente novamente.");
                        }
                        else
                        {
                            limparCampos(true, false);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Serviço indisponível no momento. Tente novamente mais tarde.");
                        }
                    }
                }
                finally
                {
                    AguardarProgresso.Ocultar();
                }
            }

            return false;
        }

        /// <summary>
        /// Records the CEP digits in cepInformado before querying, so leaving the field again with
        /// the same value does not repeat the call. On success it fills district, street, UF and
        /// the city and country search fields and returns true. The city found and its country are
        /// stored in the cidade and pais fields and passed to the search fields.
        /// On failure it clears only the address parts, keeps cepInformado, shows a message and
        /// returns false. A field with no digits returns false without any call.
        /// </summary>
        private bool ConsultarCep()
        {
            if (!Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCEP.Text)))
            {
                cepInformado = Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCEP.Text);

                AguardarProgresso.Exibir(this, "Pesquisando o CEP");
                try
                {
                    var result = Business.ApiCep.ConsultarCep(cepInformado);
                    if (result != null && result.Status == HttpStatusCode.OK)
                    {
                        cidade = CidadePais.RecuperarCidadePorCodigoIBGE(result.BeltaroCep.Ibge.Substring(2).ToInt32(), result.BeltaroCep.Uf);
                        pais = cidade?.Pais;

                        campoBairro.Text = result.BeltaroCep.Bairro;
                        campoLogradouro.Text = result.BeltaroCep.Logradourooficial;
                        campoDescricaoUF.Text = result.BeltaroCep.Uf;

                        campoPesquisaCidade.AtribuirObjeto(cidade);
                        campoPesquisaPais.AtribuirObjeto(cidade?.Pais);

                        return true;

                    }
                    else
                    {
                        if (result != null && new[] { HttpStatusCode.NotFound, HttpStatusCode.BadRequest }.Contains(result.Status))
                        {
                            limparCamposCep();
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CEP " + Util.FormatarCEP(cepInformado) + " não foi encontrado, valide os dados e tente novamente.");
                        }
                        else
                        {
                            limparCamposCep();
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Serviço indisponível no momento. Tente novamente mais tarde.");
                        }

                    }
                }
                finally
                {
                    AguardarProgresso.Ocultar();
                }
            }

            return false;
        }

        /// <summary>
        /// Queries only when the CEP digits differ from the last value queried. Marking
        /// PreviewLostKeyboardFocus handled cancels the focus change in WPF, so a false result
        /// keeps focus in the CEP field. An emptied field does not hold focus and can be left.
        /// </summary>
        private void CampoCEP_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCEP.Text).Equals(cepInformado))
            {
                e.Handled = !ConsultarCep() && !Melnorel.RenlaZa.Util.IsNullOrTrimEmpty(Melnorel.RenlaZa.Util.ObterApenasNumeros(campoCEP.Text));
            }
        }

        /// <summary>
        /// The last CEP sent to the postal-code service, or the one built by
        /// montarClienteInformado. It is reset by limparCampos.
        /// </summary>
        private string cepInformado = String.Empty;

        /// <summary>
        /// The last CNPJ queried online or sent through montarClienteInformado. It is reset by
        /// limparCampos, including after a failed lookup.
        /// </summary>
        private string cnpjInformado = string.Empty;

        /// <summary>
        /// true from construction until the idle callback queued in Window_Loaded runs. While it is
        /// true, the CNPJ button does nothing.
        /// </summary>
        private Boolean carregando = true;

    }
}
