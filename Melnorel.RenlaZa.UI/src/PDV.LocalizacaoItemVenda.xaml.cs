/*
 * Turns what the cashier typed, or picked in a search window, into exactly one nozzle, product,
 * service or combo, then prices it and hands it to the sale or to the pump calibration. Enter
 * tries tab cards and pump-automation commands first, then
 * Business.PDV.IdentificarEntidadeItemVenda, with a product-description search as the fallback. F2
 * opens a search loop that can switch between products, services and nozzles, and any other key
 * opens the combo search. All three paths fill the same local variables, and a shared tail
 * validates the entity, quantity and unit price, works out special or customer-term prices, and
 * calls AtribuirItemVenda or AtribuirItemAfericao on TelaPDV before a final step that depends on
 * the entity kind. Every refusal shows a message and returns early, usually after putting TelaPDV
 * back to waiting for an item.
 */
using CrystalDecisions.CrystalReports.Engine;
using Fluent;
using Hardcodet.Wpf.TaskbarNotification;
using AMS.Profile;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FichaPreConta = Melnorel.RenlaZa.Data.FichaPreConta;
namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Janela do PDV - Ponto de Venda.
    /// </summary>
    public partial class PDV : BaseWindow
    {
        /// <summary>
        /// Runs for every key the sale panel reports: e.Tecla chooses the path and e.Texto carries
        /// the typed text.
        /// </summary>
        private void PainelVenda_LocalizarEntidadeItemVenda(object sender, LocalizarProdutoEventArgs e)
        {
            #region variáveis

            // Defaults to Bico with every entity variable null. If a search window ends with
            // nothing chosen, the tail finds no entity and does nothing, because both of its
            // branches need a non-null entity.
            TiposEntidadeItemVenda tipoEntidade = TiposEntidadeItemVenda.Bico;
            // Holds the quantity given with the identified text. A value of 0 means no quantity
            // was given, and the end of the method then asks for a quantity or a value instead of
            // selling at once.
            double quantidade = 0;
            Data.Bico bico = null;
            Data.Produto produto = null;
            Data.Servico servico = null;
            Data.ComboMix combo = null;
            // Left unassigned here because every path below sets it before the tail reads it.
            ModosIdentificacaoEntidadeItemVenda modoIdentificacao;
            // Becomes false on the F2 path, or when identification returns false for it. While it
            // is false, the tail reloads the product or service by Id before validating it.
            bool textoEnterEhPadrao = true;

            #endregion

            // The text is trimmed and uppercased once, so every test below sees uppercase text,
            // and the '-f' and '-c' commands have to lower it again to match.
            if (e != null && !Util.IsNullOrTrimEmpty(e.Texto))
                e.Texto = e.Texto.Trim().ToUpper();

            // During calibration only Enter is accepted. F2 and the combo search are refused
            // because calibration takes nothing but a nozzle.
            if (e.Tecla != Key.Return && this.TelaPDV.Situacao == SituacoesTelaPDV.Afericao)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A pesquisa está desativada para a operação de Aferição",
                                                                   TiposMensagem.Atencao);
                return;
            }
            else if (e.Tecla == Key.Return || e.Tecla == Key.Return)
            {
                //Identifica a Entidade: Produto, Bico, Serviço ou Combomix...
                if (!CacheDados.ExecutandoAplicativoPDA && Sistema.ExistemFichasCadastradas)
                {
                    // The text is treated as a tab card in three cases: it starts with '/' and has
                    // more after it; it is at least as long as the configured card barcode length,
                    // when that length is positive; or RFID reading is on and it is exactly 16
                    // characters long. Example: with a configured length of 8, a 13-digit product
                    // barcode is also tried as a card first, and it reaches product lookup only
                    // when no card matches it.
                    if (e.Texto.StartsWith("/") &&
                        e.Texto.Length > 1
                        ||
                        ((e.Texto.Trim().Length >= Sistema.TamanhoCodigoBarrasFichas &&
                          Sistema.TamanhoCodigoBarrasFichas > 0
                         )
                          ||
                          (Sistema.UtilizaLeitorRFID &&
                           e.Texto.Trim().Length == 16
                           )
                        )
                       )
                    {
                        // A '/' prefix makes the text card-only: the method returns after the card
                        // handling whether or not a card was found, so '/...' never reaches
                        // product lookup.
                        bool reconhecidoParaIgnorar = e.Texto.StartsWith("/");

                        FichaPreConta fichaEncontrada = this.tratarBaixaFichaPreConta(e.Texto, reconhecidoParaIgnorar);
                        // Without the prefix, a text that matches no card goes on to the pump
                        // commands and to item identification below.
                        if (fichaEncontrada != null ||
                            reconhecidoParaIgnorar
                        )
                        {
                            return;
                        }
                    }
                }


                // Pump commands are tested in this order: '-' for all supplies, then exact '-f'
                // before any text starting with '-f', and exact '-c' before any text starting with
                // '-c'. The order matters because the StartsWith tests would also match the bare
                // commands.
                if (Sistema.UtilizaAutomacaoBombas &&
                    e.Texto == "-"
                )
                {
                    this.TelaPDV.SolicitarSelecaoAbastecimentosTodos();
                    return;
                }
                else if (Sistema.UtilizaAutomacaoBombas &&
                         e.Texto.ToLower() == "-f"
                )
                {
                    this.TelaPDV.SolicitarSelecaoAbastecimentosPorFuncionario();
                    return;
                }
                else if (Sistema.UtilizaAutomacaoBombas &&
                         e.Texto.ToLower().StartsWith("-f")
                )
                {
                    // Everything after the first two characters becomes the employee code.
                    // Example: 'F12' typed after the dash is lowered to '-f12', which gives code
                    // 12.
                    string codigo = e.Texto.ToLower().Trim();
                    if (codigo.Length > 2)
                    {
                        int idFuncionario = Util.ToInt32(codigo.Substring(2));
                        // When the code part is not positive, none of the branches below return,
                        // so the text goes on into normal item identification.
                        if (idFuncionario > 0)
                        {
                            // An unknown employee code stops here with a message and is not tried
                            // as an item.
                            Data.Funcionario funcionario = Business.Funcionario.RecuperarPorCodigo(idFuncionario);
                            if (funcionario == null)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Funcionário não encontrado.");
                                return;
                            }
                            else
                            {
                                this.TelaPDV.SolicitarSelecaoAbastecimentosPorFuncionario(funcionario);
                                return;
                            }
                        }
                    }
                }
                else if (Sistema.UtilizaAutomacaoBombas &&
                         e.Texto.ToLower() == "-c"
                )
                {
                    this.TelaPDV.SolicitarSelecaoAbastecimentosPorClienteConveniado();
                    return;
                }
                else if (Sistema.UtilizaAutomacaoBombas &&
                         e.Texto.ToLower().StartsWith("-c")
                )
                {
                    // Parsed the same way as the employee command: '-C305' gives person code 305.
                    string codigo = e.Texto.ToLower().Trim();
                    if (codigo.Length > 2)
                    {
                        int idPessoa = Util.ToInt32(codigo.Substring(2));
                        if (idPessoa > 0)
                        {
                            Data.Pessoa pessoa = Business.Pessoa.RecuperarPorCodigo(idPessoa);
                            if (pessoa == null)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente/Conveniado não encontrado.");
                                return;
                            }
                            else
                            {
                                // Only a person classed as Cliente or Conveniado is accepted. Any
                                // other class is refused with the person's code and name and the
                                // class name from ObterNomeClassePessoa.
                                ClassesPessoa classePessoa = Business.Pessoa.ObterClassePessoa(pessoa);
                                if (classePessoa != ClassesPessoa.Cliente &&
                                    classePessoa != ClassesPessoa.Conveniado
                                )
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nVocê selecionou um {2}.\r\nPor favor, selecione um cliente ou conveniado.",
                                                                                                      pessoa.Codigo,
                                                                                                      pessoa.Nome,
                                                                                                      Business.Pessoa.ObterNomeClassePessoa(classePessoa, true)
                                                                                                     )
                                                                                       , TiposMensagem.Atencao
                                                                                       );
                                    return;
                                }
                                else
                                {
                                    this.TelaPDV.SolicitarSelecaoAbastecimentosPorClienteConveniado(pessoa);
                                    return;
                                }
                            }
                        }
                    }
                }


                // Central identification. It returns a list whose element type follows the entity
                // kind: combo, nozzle and service lists are cast directly below, while product
                // lists may hold several element types. Through out parameters it also gives the
                // entity kind, a quantity parsed from the text, the identification mode and the
                // textoEnterEhPadrao flag.
                object listaEntidades = Business.PDV.IdentificarEntidadeItemVenda(e.Texto,
                                                                         out tipoEntidade,
                                                                         out quantidade,
                                                                         out modoIdentificacao,
                                                                         out textoEnterEhPadrao
                                                                        );

                // Calibration takes only nozzles, so a product, service or combo identified while
                // calibrating is refused. This check comes before the not-found check, so the
                // refusal appears even when nothing matched.
                if (this.TelaPDV.Situacao == SituacoesTelaPDV.Afericao &&
                    (tipoEntidade == TiposEntidadeItemVenda.Servico ||
                    tipoEntidade == TiposEntidadeItemVenda.Produto ||
                    tipoEntidade == TiposEntidadeItemVenda.Combo)
                )
                {
                    string entidade = "";
                    switch (tipoEntidade)
                    {
                        case TiposEntidadeItemVenda.Produto:
                            entidade = "produto";
                            break;
                        case TiposEntidadeItemVenda.Servico:
                            entidade = "serviço";
                            break;
                        case TiposEntidadeItemVenda.Combo:
                            entidade = "combo";
                            break;
                    }
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("Não é possível informar " + entidade + " durante aferição. \nPor favor informe um bico válido.", TiposMensagem.Nenhuma, "Aferição");
                    return;
                }

                // A null result, an empty list and a list whose first element is null are all
                // treated as not found.
                if (listaEntidades == null ||
                    Util.IsNullOrEmpty(listaEntidades as System.Collections.IList) ||
                    (listaEntidades as System.Collections.IList)[0] == null
                   )
                {
                    //Não encontrou localmente. 
                    if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                    {
                        // Only products get a second try: a search by the typed description. It
                        // also switches the mode to DescricaoProduto, so even a single hit from
                        // that search is shown in the selection list below.
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando produtos");
                        listaEntidades = Business.Produto.RecuperarDadosProdutosConsulta(100, e.Texto);
                        modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.DescricaoProduto;
                    }

                    if (listaEntidades == null ||
                        Util.IsNullOrEmpty(listaEntidades as System.Collections.IList) ||
                        (listaEntidades as System.Collections.IList)[0] == null
                       )
                    {
                        // The message names the entity kind. BicoFora is reported as Bico, and any
                        // kind not listed here falls back to Produto.
                        string entidade = "Produto";
                        if (tipoEntidade == TiposEntidadeItemVenda.Bico ||
                            tipoEntidade == TiposEntidadeItemVenda.BicoFora
                           )
                            entidade = "Bico";
                        else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                            entidade = "Serviço";
                        else if (tipoEntidade == TiposEntidadeItemVenda.Combo)
                            entidade = "Combo";

                        if (tipoEntidade != TiposEntidadeItemVenda.Combo)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("{0} não encontrado.", entidade), TiposMensagem.Nenhuma);
                        }
                        else
                        {
                            // Combos get their own not-located message, the same one shown later
                            // when a combo's promotion dates do not cover the current time.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Código do Combo Mix não localizado!", TiposMensagem.Nenhuma);
                        }
                        this.TelaPDV.PainelVenda.AguardarProdutoVenda(false);
                        return;
                    }
                }

                if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    System.Collections.IList listaEntidadesAux = (listaEntidades as System.Collections.IList);
                    // A single hit found by anything other than description search is taken
                    // directly. Several hits, or any hit from the description search, go through a
                    // selection list.
                    if (listaEntidadesAux.Count == 1 && modoIdentificacao != ModosIdentificacaoEntidadeItemVenda.DescricaoProduto)
                    {
                        // GetType() compares exact runtime types, so an element whose type is a
                        // subclass of Produto, such as an NHibernate lazy-loading proxy, fails
                        // both tests and is converted by DAO.UnproxyTree.
                        if (listaEntidadesAux[0].GetType() == typeof(Data.Produto))
                            produto = (Data.Produto)listaEntidadesAux[0];
                        else if (listaEntidadesAux[0].GetType() == typeof(DadosProdutoConsulta))
                            produto = Business.Produto.RecuperarPorId(((DadosProdutoConsulta)listaEntidadesAux[0]).Id);
                        else
                        {
                            produto = DAO.UnproxyTree<Data.Produto>(listaEntidadesAux[0]);
                        }
                    }
                    else
                    {
                        // The optional columns come from the ConfigPesquisaProdutos profile, a
                        // list split on ';' or ','. Each token is trimmed and uppercased, so ' est
                        // ; ncm' turns on EST and NCM. The tokens used are EST, UN, ST, NCM, CEST
                        // and PN1.
                        string[] colunasProduto = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigPesquisaProdutos).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        List<string> lstColunasProduto = new List<string>();
                        foreach (string item in colunasProduto)
                            lstColunasProduto.Add(item.ToUpper().Trim());

                        IList<ColunaListagem> colunas = new List<ColunaListagem>();
                        // The code, description and cash-price columns are always shown, whatever
                        // the profile says.
                        colunas.Add(new ColunaListagem() { Descricao = "Código", Propriedade = "Id", LarguraMinima = 60, TipoCampo = TiposCampoPesquisa.Numerico });
                        colunas.Add(new ColunaListagem() { Descricao = "Descrição", Propriedade = "Descricao", LarguraMinima = 300 });
                        if (lstColunasProduto.Contains("EST")) colunas.Add(new ColunaListagem() { Descricao = "Estoque", Propriedade = "EstoqueAtualColunaGrid", LarguraMinima = 60, TipoCampo = TiposCampoPesquisa.Numerico });
                        // In the VersaoClientePadraoNacional version, the unit and ST columns are
                        // always shown and IAT and IPPT are added. The NCM and CEST tests read as
                        // (national version and ER0206PAFECF) or token, so outside that pairing
                        // they depend only on the profile.
                        if (Sistema.VersaoClientePadraoNacional || lstColunasProduto.Contains("UN")) colunas.Add(new ColunaListagem() { Descricao = "Un.", Propriedade = "SiglaUnidadeMedida", LarguraMinima = 30 });
                        if (Sistema.VersaoClientePadraoNacional || lstColunasProduto.Contains("ST")) colunas.Add(new ColunaListagem() { Descricao = "ST", Propriedade = "CodigoSituacaoTributaria", LarguraMinima = 45 });
                        if (Sistema.VersaoClientePadraoNacional)
                        {
                            colunas.Add(new ColunaListagem() { Descricao = "IAT", Propriedade = "IAT", LarguraMinima = 22 });
                            colunas.Add(new ColunaListagem() { Descricao = "IPPT", Propriedade = "IPPT", LarguraMinima = 30 });
                        }
                        if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF || lstColunasProduto.Contains("NCM")) colunas.Add(new ColunaListagem() { Descricao = "NCM", Propriedade = "CodigoNCM", LarguraMinima = 35, TipoCampo = TiposCampoPesquisa.Numerico });
                        if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF || lstColunasProduto.Contains("CEST")) colunas.Add(new ColunaListagem() { Descricao = "CEST", Propriedade = "CodigoCEST", LarguraMinima = 35, TipoCampo = TiposCampoPesquisa.Numerico });
                        if (lstColunasProduto.Contains("PN1")) colunas.Add(new ColunaListagem() { Descricao = "Tipo Produto Nível 1", Propriedade = "DescricaoTipoProdutoNivel1", LarguraMinima = 150 });
                        colunas.Add(new ColunaListagem() { Descricao = "À Vista(R$)", Propriedade = "PrecoVendaVista", LarguraMinima = 65, TipoCampo = TiposCampoPesquisa.Decimal });

                        // Selecionar returns the chosen element, or null when nothing is chosen. A
                        // null choice leaves produto null, and the tail then does nothing.
                        Listagem l = new Listagem("Produtos", false, string.Empty, BotoesMensagem.OKCancelar);
                        // The element type is judged from the first element only. A chosen
                        // consultation row is reloaded by Id as a full Produto.
                        if (listaEntidadesAux[0].GetType() == typeof(Data.Produto))
                        {
                            produto = (Data.Produto)l.Selecionar(listaEntidadesAux, colunas);
                        }
                        else
                        {
                            DadosProdutoConsulta produtoConsulta = (DadosProdutoConsulta)l.Selecionar(listaEntidadesAux, colunas);
                            if (produtoConsulta != null)
                                produto = Business.Produto.RecuperarPorId(produtoConsulta.Id);
                        }
                    }
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Combo)
                {
                    // The first element is taken as the match. The not-found check above has
                    // already ensured the list exists and that its first element is not null.
                    combo = (listaEntidades as List<Data.ComboMix>)[0];
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Bico ||
                         tipoEntidade == TiposEntidadeItemVenda.BicoFora
                        )
                {
                    bico = (listaEntidades as List<Data.Bico>)[0];
                    // During calibration, a nozzle whose fuel type has Id 4 is refused, with the
                    // message naming GNV. A tank with no fuel skips this test.
                    if (bico.Tanque.Combustivel != null &&
                        bico.Tanque.Combustivel.Tipo.Id == 4 &&
                        this.TelaPDV.Situacao == Data.Enum.SituacoesTelaPDV.Afericao
                       )
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A aferição não é permitida para combustíveis do tipo GNV", TiposMensagem.Nenhuma, "Aferição");
                        return;
                    }
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    servico = (listaEntidades as List<Data.Servico>)[0];
                }

                // The chosen entity is already held in its own variable, so the list returned by
                // identification can be emptied and dropped here without losing the selection.
                if (listaEntidades != null &&
                    listaEntidades is System.Collections.IList
                   )
                {
                    (listaEntidades as System.Collections.IList).Clear();
                    listaEntidades = null;
                }
            }
            else if (e.Tecla == Key.F2)
            {
                //Correção 2022-01-10 - Evitar de reidentificar a entidade.
                textoEnterEhPadrao = false;

                // Becomes true when the search window closes on another search criterion, which
                // reopens the loop with that option.
                bool mostrarNovamenteJanela = false;
                // Services are loaded once, and the same list is reused if the loop comes back to
                // the services option.
                IList<Data.Servico> lstServicosPesquisa = null;
                string[] colunasProduto = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigPesquisaProdutos).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> lstColunasProduto = new List<string>();
                foreach (string item in colunasProduto)
                    lstColunasProduto.Add(item.ToUpper().Trim());


                // The criteria offered in the search window. The op_ values 0 to 3 below follow
                // the order of these entries, and the nozzle entry is added only when at least one
                // main-window nozzle exists.
                List<string> camposPesquisa = new List<string>() {"Nome Produto (Preço à vista)",
                                                                            "Descrição abreviada",
                                                                            "Serviços"};
                if (Business.Bico.ObterQuantidadeBicos(true) > 0)
                    camposPesquisa.Add("Bicos / Preços Combustíveis");


                // Option codes derived from op_Preco: 0 is products at cash price, 1 is
                // abbreviated description, 2 is services and 3 is nozzles. op_PrecoPrazo is 99 and
                // selects the term-price title and column.
                int op_Preco = 0;
                int op_PrecoPrazo = op_Preco + 99;
                int op_Descricao = op_Preco + 1;
                int op_Servico = op_Preco + 2;
                int op_Bico = op_Preco + 3;


                // The window always opens first on products at cash price.
                int opcaoInicial = op_Preco;
                do
                {
                    Melnorel.RenlaZa.Util.GerarLog(TiposLog.Debug, "Começou carregamento da tela de pesquisa de produtos/serviços");
                    string titulo = "Produtos (Preço à vista)";
                    mostrarNovamenteJanela = false;
                    Pesquisa p;
                    IList<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
                    // Every option starts with the code column. The description column and all
                    // later columns depend on the option.
                    colunas.Add(new ColunaResultadoPesquisa("Id", "Código",
                                                            60, TiposCampoPesquisa.Numerico,
                                                            null, false, true, System.Windows.HorizontalAlignment.Right));
                    if (opcaoInicial == op_Descricao)
                    {
                        titulo = "Produtos (Descrição abreviada)";
                        colunas.Add(new ColunaResultadoPesquisa("DescricaoAbreviada", "Descrição Abreviada", 200, TiposCampoPesquisa.Texto, null, true, true, System.Windows.HorizontalAlignment.Left));
                    }
                    else if (opcaoInicial == op_Bico)
                    {
                        titulo = "Bicos";
                        colunas.Add(new ColunaResultadoPesquisa("DescricaoCombustivel", "Descrição", 300, TiposCampoPesquisa.Texto, null, true, true, System.Windows.HorizontalAlignment.Left));
                    }
                    else
                        colunas.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 300, TiposCampoPesquisa.Texto, null, true, true, System.Windows.HorizontalAlignment.Left));

                    // The stock, unit, IPPT, NCM, CEST and level-1 product type columns apply only
                    // to product options. ST and IAT are left out only for nozzles, and services
                    // get their own level-1 service type column instead.
                    if (opcaoInicial != op_Servico && opcaoInicial != op_Bico)
                    {
                        if (lstColunasProduto.Contains("EST")) colunas.Add(new ColunaResultadoPesquisa("EstoqueAtualColunaGrid", "Estoq", 40, TiposCampoPesquisa.Numerico, string.Empty, false, true, System.Windows.HorizontalAlignment.Right));
                        if (Sistema.VersaoClientePadraoNacional || lstColunasProduto.Contains("UN")) colunas.Add(new ColunaResultadoPesquisa("SiglaUnidadeMedida", "Un.", 28, TiposCampoPesquisa.Texto, null, false, true, System.Windows.HorizontalAlignment.Left));
                    }
                    if ((Sistema.VersaoClientePadraoNacional || lstColunasProduto.Contains("ST")) && opcaoInicial != op_Bico)
                        colunas.Add(new ColunaResultadoPesquisa("CodigoSituacaoTributaria", "ST", 42, TiposCampoPesquisa.Texto, null, false, true, System.Windows.HorizontalAlignment.Left));
                    if (Sistema.VersaoClientePadraoNacional && opcaoInicial != op_Bico) colunas.Add(new ColunaResultadoPesquisa("IAT", "IAT", 22, TiposCampoPesquisa.Texto, null, false, true, System.Windows.HorizontalAlignment.Left));

                    if (opcaoInicial != op_Servico && opcaoInicial != op_Bico)
                    {
                        if (Sistema.VersaoClientePadraoNacional) colunas.Add(new ColunaResultadoPesquisa("IPPT", "IPPT", 28, TiposCampoPesquisa.Texto, null, false, true, System.Windows.HorizontalAlignment.Left));
                        if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF || lstColunasProduto.Contains("NCM")) colunas.Add(new ColunaResultadoPesquisa("CodigoNCM", "NCM", 58, TiposCampoPesquisa.Numerico, string.Empty, false, true, System.Windows.HorizontalAlignment.Right));
                        if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF || lstColunasProduto.Contains("CEST")) colunas.Add(new ColunaResultadoPesquisa("CodigoCEST", "CEST", 58, TiposCampoPesquisa.Numerico, string.Empty, false, true, System.Windows.HorizontalAlignment.Right));
                        if (lstColunasProduto.Contains("PN1")) colunas.Add(new ColunaResultadoPesquisa("DescricaoTipoProdutoNivel1", "Tipo Produto Nível 1", 120, TiposCampoPesquisa.Texto, null, true, true, System.Windows.HorizontalAlignment.Left));
                    }
                    else if (opcaoInicial == op_Servico)
                        colunas.Add(new ColunaResultadoPesquisa("DescricaoTipoServicoNivel1", "Tipo Serviço Nível 1", 120, TiposCampoPesquisa.Texto, null, true, true, System.Windows.HorizontalAlignment.Left));
                    // The last column holds the price: the term price for option 99, the service
                    // price, the nozzle's current price together with its price-type column, or
                    // the cash price in every other case.
                    if (opcaoInicial == op_PrecoPrazo) { titulo = "Produtos (Preço a prazo)"; colunas.Add(new ColunaResultadoPesquisa("PrecoVendaPrazo", "A Prazo(R$)", 66, TiposCampoPesquisa.Decimal, null, false, true, HorizontalAlignment.Right)); }
                    else if (opcaoInicial == op_Servico) { titulo = "Serviços"; colunas.Add(new ColunaResultadoPesquisa("PrecoVendaVista", "Preço(R$)", 62, TiposCampoPesquisa.Decimal, null, false, true, System.Windows.HorizontalAlignment.Right)); }
                    else if (opcaoInicial == op_Bico)
                    {
                        colunas.Add(new ColunaResultadoPesquisa("DescricaoTipoVenda", "Tipo Preço", 50, TiposCampoPesquisa.Texto, null, false, true, System.Windows.HorizontalAlignment.Left));
                        colunas.Add(new ColunaResultadoPesquisa("PrecoVigente", "Preço(R$)", 62, TiposCampoPesquisa.Decimal, null, false, true, System.Windows.HorizontalAlignment.Right, 3));
                    }
                    else colunas.Add(new ColunaResultadoPesquisa("PrecoVendaVista", "À Vista(R$)", 62, TiposCampoPesquisa.Decimal, null, false, true, System.Windows.HorizontalAlignment.Right));
                    System.Collections.IList listaEntidades = null;

                    if (opcaoInicial == op_Servico)
                    {
                        AguardarProgresso.Exibir(this, "Pesquisando serviços");
                        // The services list is loaded on the first visit to this option and reused
                        // on any later one.
                        if (lstServicosPesquisa == null)
                        {
                            //Uma vez pesquisado, não pesquisa novamente.
                            lstServicosPesquisa = Business.Servico.RecuperarTodos("Descricao");
                        }
                        listaEntidades = (System.Collections.IList)lstServicosPesquisa;
                    }
                    else if (opcaoInicial == op_Preco ||
                             opcaoInicial == op_PrecoPrazo ||
                             opcaoInicial == op_Descricao
                            )
                    {
                        AguardarProgresso.Exibir(this, "Pesquisando produtos");
                        List<DadosProdutoConsulta> listaProdutos = Business.Produto.RecuperarDadosProdutosConsulta();
                        listaEntidades = listaProdutos;
                    }
                    else
                    {
                        AguardarProgresso.Exibir(this, "Pesquisando bicos");
                        // Only active nozzles shown in the main window are listed.
                        List<Data.Bico> listaBicos = Business.Bico.RecuperarTodos(false, true);

                        foreach (Data.Bico bicoListagem in listaBicos)
                        {
                            //Atualizar os preços dos bicos da listagem para o preço vigente.
                            if (bicoListagem.Tanque != null)
                            {
                                Data.PrecoCombustivel precoVigente = Business.Combustivel.RecuperarPrecoVigente(bicoListagem.Tanque.Combustivel);
                                // Uses the same ObterPrecoUnitario call as the pricing step
                                // further down, so the price listed for a nozzle matches its unit
                                // price before any special price. A nozzle without a tank keeps
                                // the value it had.
                                bicoListagem.PrecoVigente = bicoListagem.ObterPrecoUnitario(precoVigente);
                            }
                        }

                        listaEntidades = listaBicos;
                    }

                    p = new Pesquisa(titulo,
                             colunas,
                             listaEntidades,
                             null,
                             1,
                             camposPesquisa
                            );


                    p.PermitirLarguraMaximaTela = true;
                    // Executar returns true once an item has been selected. A chosen nozzle or
                    // product row is reloaded by Id so the tail works with a complete entity,
                    // while a chosen service is used as listed.
                    if (p.Executar(string.Empty))
                    {
                        if (opcaoInicial == op_Servico)
                            servico = (Data.Servico)p.ItemSelecionado;
                        else if (opcaoInicial == op_Bico)
                        {
                            bico = (Data.Bico)p.ItemSelecionado;
                            bico = Business.Bico.RecuperarPorId(bico.Id);
                        }
                        else
                            produto = Business.Produto.RecuperarPorId(((DadosProdutoConsulta)p.ItemSelecionado).Id);
                    }
                    else
                    {
                        // After Executar returns false, OpcaoPesquisaPorOutroCriterio gives the
                        // option to reopen with, and -1 ends the loop with nothing selected.
                        opcaoInicial = p.OpcaoPesquisaPorOutroCriterio;
                        if (opcaoInicial > -1)
                            mostrarNovamenteJanela = true;
                    }
                } while (mostrarNovamenteJanela);
                // The entity kind follows from which variable the search filled. If nothing was
                // filled, the kind stays Bico with no entity, and the tail does nothing.
                if (produto != null) tipoEntidade = TiposEntidadeItemVenda.Produto;
                else if (servico != null) tipoEntidade = TiposEntidadeItemVenda.Servico;
                else if (bico != null)
                {
                    // With pump automation, outside the national version a nozzle flagged BicoFora
                    // is sold directly as Bico, and every other nozzle becomes BicoFora and opens
                    // supply selection in the tail. Without pump automation a nozzle is always
                    // Bico.
                    if (Sistema.UtilizaAutomacaoBombas)
                    {
                        if (!Sistema.VersaoClientePadraoNacional && bico.BicoFora)
                            tipoEntidade = TiposEntidadeItemVenda.Bico;
                        else
                            tipoEntidade = TiposEntidadeItemVenda.BicoFora;
                    }
                    else
                        tipoEntidade = TiposEntidadeItemVenda.Bico;
                }

                // Marks the item as picked in the generic search screen. This mode is what the
                // validators and AtribuirItemVenda receive.
                modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.TelaPesquisaGenerica;
            }
            else
            {
                // This mode survives only when no combo is chosen, because the identification call
                // below overwrites it through its out parameter.
                modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.TelaPesquisaGenerica;

                Data.ComboMix comboSelecionado = this.consultaCombo();
                if (comboSelecionado != null)
                {

                    // The chosen combo goes through the same identification as a typed combo code,
                    // as 'C' followed by its Id (combo 15 becomes 'C15'). It is therefore loaded,
                    // and its quantity and mode set, exactly as if the code had been typed.
                    object listaEntidades = Business.PDV.IdentificarEntidadeItemVenda(string.Format("C{0}", comboSelecionado.Id),
                                                                               out tipoEntidade,
                                                                               out quantidade,
                                                                               out modoIdentificacao,
                                                                               out textoEnterEhPadrao
                                                                              );
                    combo = (listaEntidades as List<Data.ComboMix>)[0];
                }
            }

            if (tipoEntidade == TiposEntidadeItemVenda.Combo)
            {
                // The promotion dates are checked against the server time from
                // obterDataHoraServidorPFWin. A missing start date becomes DateTime.MinValue and
                // never blocks the combo. A missing end date also becomes MinValue, which is
                // earlier than now, so the combo is reported as not located.
                DateTime agora = obterDataHoraServidorPFWin();
                if (combo.DataInicioPromocao.GetValueOrDefault() > agora ||
                    combo.DataFinalPromocao.GetValueOrDefault() < agora)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Código do Combo Mix não localizado!", TiposMensagem.Nenhuma);
                    return;
                }
                // When VerificaCoberturaComboMix returns false, the panel goes back to waiting for
                // a product and the combo is dropped.
                if (!this.VerificaCoberturaComboMix(combo))
                {
                    this.TelaPDV.PainelVenda.AguardarProdutoVenda(false);
                    return;
                }
                // Item quantities are reset every time a combo is used: items in variable groups
                // start at 0 so the group window can fill them, and items in fixed groups take the
                // group's quantity. This changes the combo entity itself, so it must run before
                // the group window and before combo pricing, which both read Quantidade.
                foreach (ComboGrupo grupoAlteracao in combo.Grupos)
                {
                    foreach (ComboGrupoItem itemAlteracao in grupoAlteracao.Itens)
                    {
                        if (grupoAlteracao.GrupoVariavel)
                            itemAlteracao.Quantidade = 0;
                        else
                            itemAlteracao.Quantidade = grupoAlteracao.Quantidade;

                    }
                }
                // Only a combo with at least one variable group opens PesquisaGrupoComboMix.
                // Leaving that window without confirming drops the combo.
                if ((from p in combo.Grupos where p.GrupoVariavel == true select p).Count() > 0)
                {
                    PesquisaGrupoComboMix pesquisa = new PesquisaGrupoComboMix(combo);
                    pesquisa.PermitirLarguraMaximaTela = true;
                    if (!pesquisa.Executar())
                    {
                        return;
                    }

                }
                // A group's price may not exceed the cash-price value of its chosen items.
                // Example: items of 2 × 5.00 are worth 10.00, so a group price of 12.00 is refused
                // and 9.00 passes. A product with no cash price counts as 0.
                foreach (ComboGrupo grupoValida in combo.Grupos)
                {
                    double valorItemGrupo = grupoValida.Itens.Sum(s => s.Quantidade * s.Produto.PrecoVendaVista.GetValueOrDefault());
                    if (valorItemGrupo < grupoValida.Valor)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("O valor total do grupo " + grupoValida.Descricao + " não pode ser superior ao valor dos itens", TiposMensagem.Nenhuma);
                        return;
                    }
                }
            }


            // A BicoFora nozzle does not become a sale item here. Instead, the screen switches to
            // choosing that nozzle's pump supplies.
            if (tipoEntidade == TiposEntidadeItemVenda.BicoFora && bico != null)
            {
                this.TelaPDV.ModoSelecaoAbastecimentosBico(bico);
            }
            else if (produto != null || servico != null || bico != null || combo != null)
            {
                // When textoEnterEhPadrao is false, the product, or otherwise the service, is
                // reloaded by Id before validation.
                if (produto != null && !textoEnterEhPadrao)
                    produto = Business.Produto.RecuperarPorId(produto.Id);
                else if (servico != null && !textoEnterEhPadrao)
                    servico = Business.Servico.RecuperarPorId(servico.Id);
                string mensagemValidacao = string.Empty;
                // The entity passed is the first non-null of product, service, nozzle and combo.
                // When validation fails, the message is shown only if it is not blank, and the
                // screen goes back to waiting for a calibration item or a sale item.
                if (!Business.PDV.ValidarEntidadeItemVenda(tipoEntidade,
                                                    produto != null ? (object)produto :
                                                        servico != null ? (object)servico :
                                                            bico != null ? (object)bico :
                                                                (object)combo,
                                                    modoIdentificacao,
                                                    out mensagemValidacao,
                                                    out bool apresentarMensagemProcessamento))
                {
                    if (!Util.IsNullOrTrimEmpty(mensagemValidacao))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemValidacao);
                    if (this.TelaPDV.Situacao == Data.Enum.SituacoesTelaPDV.Afericao)
                    {
                        this.TelaPDV.ModoAguardandoItemAfericao();
                    }
                    else
                        this.TelaPDV.ModoAguardandoItemVenda(true);
                    return;
                }

                //Etiqueta de balança: a quantidade é obtida a partir do valor total impresso na etiqueta.
                if (modoIdentificacao == Data.Enum.ModosIdentificacaoEntidadeItemVenda.CodigoEtiqueta2)
                {
                    // For a CodigoEtiqueta2 label, the five characters starting at index 7 of the
                    // text hold the label total in cents. Example: '01990' gives 19.90, and at a
                    // cash price of 39.80 the quantity becomes 0.500.
                    double valorTotalEtiqueta = Util.ToDouble(e.Texto.Substring(7, 5));
                    if (valorTotalEtiqueta < 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("Não foi possível obter o valor total do produto pesado. O código da etiqueta pode estar incorreto.", TiposMensagem.Nenhuma);
                        return;
                    }
                    // The total is rounded to two decimals and the quantity to three, so the
                    // quantity keeps the precision of a weight.
                    valorTotalEtiqueta = Math.Round(valorTotalEtiqueta / 100, 2);
                    //Converter para 3 casas decimais
                    quantidade = Math.Round(valorTotalEtiqueta / produto.PrecoVendaVista.GetValueOrDefault(), 3);
                }

                // A quantity from identification or from the label is validated and placed on the
                // panel now. With 0, the quantity is asked for at the end instead.
                if (quantidade > 0)
                {
                    // From here on, the entity passed to validation and to the sale is the first
                    // non-null of nozzle, product, service and combo.
                    if (!Business.PDV.ValidarQuantidadeItemVenda(tipoEntidade,
                                                                 bico != null ? (object)bico :
                                                                     produto != null ? (object)produto :
                                                                         servico != null ? (object)servico :
                                                                             (object)combo,
                                                                 quantidade, false, out mensagemValidacao))
                    {
                        if (!Util.IsNullOrTrimEmpty(mensagemValidacao))
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemValidacao, TiposMensagem.Nenhuma);
                        this.TelaPDV.ModoAguardandoItemVenda(false);
                        return;
                    }
                    this.TelaPDV.PainelVenda.AlterarQuantidade(quantidade);
                }

                // precoUnitario holds the list price, precoDiferenciado a replacement price (cost,
                // special or term price), and precoOriginal the reference price when a special
                // price is applied as a discount. For each of these, 0 means not set.
                double precoUnitario = 0;
                double precoCusto = 0;
                double precoCusto3CasasDecimais = 0;
                double precoDiferenciado = 0;
                double precoOriginal = 0;
                TiposDescontoAcrescimo tipoDescontoAcrescimo = default(TiposDescontoAcrescimo);
                bool precoEspecialComoDesconto = false;
                double percentualICMS = 0;

                // A fuel nozzle is priced from the fuel's current price record. A missing record,
                // or a cash price of 0 or less, blocks the sale.
                if (bico != null && bico.Tanque.Combustivel != null)
                {
                    int idCombustivel = bico.Tanque.Combustivel.Id;
                    Data.PrecoCombustivel precoVigente = Business.Combustivel.RecuperarPrecoVigente(bico.Tanque.Combustivel);
                    if (precoVigente == null || precoVigente.PrecoVendaVista.GetValueOrDefault() <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(bico.Tanque.Combustivel.Descricao + "\r\n\r\nNão há um preço de venda vigente para esse combustível, portanto ele não pode ser vendido.", TiposMensagem.Nenhuma);
                        return;
                    }
                    percentualICMS = precoVigente.PercentualICMS.GetValueOrDefault();
                    precoCusto = precoVigente.PrecoCusto.GetValueOrDefault();
                    precoCusto3CasasDecimais = precoVigente.PrecoCusto3CasasDecimais;
                    // The nozzle's ObterPrecoUnitario turns the current fuel price into its unit
                    // price. The ICMS rate and both cost figures come from the same price record.
                    precoUnitario = bico.ObterPrecoUnitario(precoVigente);
                    // Loss and own-consumption records take the 3-decimal cost as the replacement
                    // price and skip special prices. A sale with DescontoApp99 set also skips
                    // special prices.
                    if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                    {
                        precoDiferenciado = precoCusto3CasasDecimais;
                    }
                    else if (Business.PDV.VendaAtual.DescontoApp99 == null)
                    {
                        // Special prices are looked up only when the sale has a client, or a
                        // special-price client, with a positive Id.
                        if ((Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0) ||
                            (Business.PDV.VendaAtual.ClientePrecoEspecial != null && ((Data.Pessoa)Business.PDV.VendaAtual.ClientePrecoEspecial).Id > 0))
                        {
                            // ValidarPrecoEspecial returns the special price and sets
                            // precoEspecialComoDesconto to say how it is applied. As a
                            // replacement, the returned value moves to precoDiferenciado and
                            // precoOriginal is cleared. As a discount, precoOriginal keeps the
                            // returned value, or the unit price when 0 was returned. Example: a
                            // unit price of 6.00 with a special price of 5.80 as a replacement
                            // gives precoDiferenciado 5.80 and precoOriginal 0.
                            precoOriginal = Business.PDV.ValidarPrecoEspecial(Business.PDV.ObterClientePrecoEspecial(Business.PDV.VendaAtual, Business.PDV.VendaAtual.Cliente),
                                                                              null, null, bico.Tanque.Combustivel, precoUnitario,
                                                                              out tipoDescontoAcrescimo, false, ref precoEspecialComoDesconto);
                            if (!precoEspecialComoDesconto)
                            {
                                precoDiferenciado = precoOriginal;
                                precoOriginal = 0;
                            }
                            else if (precoOriginal == 0)
                                precoOriginal = precoUnitario;
                        }
                    }
                    // The fuel is loaded again from the Id saved at the start of this branch and
                    // placed back on the nozzle's tank after pricing.
                    bico.Tanque.Combustivel = Business.Combustivel.RecuperarPorId(idCombustivel);
                }
                else if (produto != null || (bico != null && bico.Tanque.Produto != null))
                {
                    // This branch also prices nozzles whose tank holds a product instead of a
                    // fuel. The product for such a nozzle is loaded by Id.
                    if (produto == null && bico != null && bico.Tanque.Produto != null && bico.Tanque.Produto.Id > 0)
                        produto = Business.Produto.RecuperarPorId(bico.Tanque.Produto.Id);
                    // When the level-1 type description is empty, ProdutoNivel1 is reloaded by its
                    // Id.
                    if (Util.IsNullOrEmpty(produto.DescricaoTipoProdutoNivel1))
                        produto.ProdutoNivel1 = Business.Produto.RecuperarProdutoNivel1PorId(produto.ProdutoNivel1.Id);
                    precoUnitario = produto.PrecoVendaVista.GetValueOrDefault();
                    if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                    {
                        precoDiferenciado = produto.PrecoCusto3CasasDecimais;
                    }
                    else if (Business.PDV.VendaAtual.DescontoApp99 == null)
                    {
                        if ((Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0) ||
                            (Business.PDV.VendaAtual.ClientePrecoEspecial != null && ((Data.Pessoa)Business.PDV.VendaAtual.ClientePrecoEspecial).Id > 0))
                        {
                            precoOriginal = Business.PDV.ValidarPrecoEspecial(Business.PDV.ObterClientePrecoEspecial(Business.PDV.VendaAtual, Business.PDV.VendaAtual.Cliente),
                                                                              produto, null, null, precoUnitario,
                                                                              out tipoDescontoAcrescimo, false, ref precoEspecialComoDesconto);
                            if (!precoEspecialComoDesconto)
                            {
                                precoDiferenciado = precoOriginal;
                                precoOriginal = 0;
                            }
                            else if (precoOriginal == 0)
                                precoOriginal = precoUnitario;
                        }
                        // Customer-term pricing is a fallback. It runs only when no special or
                        // replacement price was set and the client from ObterClientePrecoEspecial
                        // has a Prazo. The client's price then replaces the list price if the two
                        // differ. Example: a list price of 10.00 and a client price of 10.50 give
                        // precoDiferenciado 10.50, while a client price of 10.00 leaves it at 0.
                        Data.Pessoa clientePrecoEspecial = Business.PDV.ObterClientePrecoEspecial(Business.PDV.VendaAtual, Business.PDV.VendaAtual.Cliente);
                        if (precoOriginal == 0 && precoDiferenciado == 0 &&
                            clientePrecoEspecial != null && clientePrecoEspecial.Id > 0 &&
                            clientePrecoEspecial.Prazo != null && clientePrecoEspecial.Prazo.Id > 0)
                        {
                            double precoCliente = Business.Venda.ObterPrecoProdutoServicoParaCliente(clientePrecoEspecial, produto, null);
                            if (precoCliente != precoUnitario)
                                precoDiferenciado = precoCliente;
                        }
                    }
                }
                else if (servico != null)
                {
                    // Services follow the product rules, with two differences: there is no loss or
                    // own-consumption price, and the term-price fallback below sits outside the
                    // DescontoApp99 check, so it runs for those sales too.
                    precoUnitario = servico.PrecoVendaVista;
                    if (Business.PDV.VendaAtual.DescontoApp99 == null)
                    {
                        if ((Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0) ||
                            (Business.PDV.VendaAtual.ClientePrecoEspecial != null && ((Data.Pessoa)Business.PDV.VendaAtual.ClientePrecoEspecial).Id > 0))
                        {
                            precoOriginal = Business.PDV.ValidarPrecoEspecial(Business.PDV.ObterClientePrecoEspecial(Business.PDV.VendaAtual, Business.PDV.VendaAtual.Cliente),
                                                                              null, servico, null, precoUnitario,
                                                                              out tipoDescontoAcrescimo, false, ref precoEspecialComoDesconto);
                            if (!precoEspecialComoDesconto)
                            {
                                precoDiferenciado = precoOriginal;
                                precoOriginal = 0;
                            }
                            else if (precoOriginal == 0)
                                precoOriginal = precoUnitario;
                        }
                    }
                    Data.Pessoa clientePrecoEspecial = Business.PDV.ObterClientePrecoEspecial(Business.PDV.VendaAtual, Business.PDV.VendaAtual.Cliente);
                    if (precoOriginal == 0 && precoDiferenciado == 0 &&
                        clientePrecoEspecial != null && clientePrecoEspecial.Id > 0 &&
                        clientePrecoEspecial.Prazo != null && clientePrecoEspecial.Prazo.Id > 0)
                    {
                        double precoCliente = Business.Venda.ObterPrecoProdutoServicoParaCliente(clientePrecoEspecial, null, servico);
                        if (precoCliente != precoUnitario)
                            precoDiferenciado = precoCliente;
                    }
                }
                else if (combo != null)
                {
                    // A combo's unit price is the sum of its group prices, and precoOriginal is
                    // the cash-price value of the chosen items, which the panel shows as the
                    // original price. Example: groups at 8.00 and 4.00 give 12.00, and items worth
                    // 9.00 and 5.00 give 14.00.
                    precoUnitario = combo.Grupos.Sum(grupoCombo => grupoCombo.Valor);
                    precoOriginal = 0;
                    foreach (ComboGrupo grupoPreco in combo.Grupos)
                    {
                        foreach (ComboGrupoItem itemPreco in grupoPreco.Itens)
                        {
                            if (itemPreco.Quantidade > 0)
                                precoOriginal += itemPreco.Produto.PrecoVendaVista.GetValueOrDefault() * itemPreco.Quantidade;
                        }
                    }
                    this.TelaPDV.PainelVenda.AlterarPrecoUnitarioOriginal(precoOriginal);
                }

                TipoInconsistencia tipoInconsistencia = TipoInconsistencia.Erro;
                // The cost passed here is 0 for everything except fuel. An Erro message is shown
                // and the item is dropped. An Alerta asks yes or no and continues on yes. A blank
                // message always drops the item.
                if (!Business.PDV.ValidarPrecoUnitarioItemVenda(tipoEntidade,
                                                                bico != null ? (object)bico :
                                                                    produto != null ? (object)produto :
                                                                        servico != null ? (object)servico :
                                                                            (object)combo,
                                                                precoUnitario, precoCusto, out mensagemValidacao, out tipoInconsistencia))
                {
                    bool prosseguir = false;
                    if (!Util.IsNullOrTrimEmpty(mensagemValidacao))
                    {
                        if (tipoInconsistencia == TipoInconsistencia.Erro)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemValidacao, TiposMensagem.Nenhuma);
                        else if (tipoInconsistencia == TipoInconsistencia.Alerta)
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemValidacao, TiposMensagem.Nenhuma, false))
                                prosseguir = true;
                        }
                    }
                    if (!prosseguir)
                    {
                        if (this.TelaPDV.Situacao == Data.Enum.SituacoesTelaPDV.Afericao)
                        {
                            this.TelaPDV.ModoAguardandoItemAfericao();
                            return;
                        }
                        this.TelaPDV.ModoAguardandoItemVenda(true);
                        return;
                    }
                }

                // Calibration records only the nozzle, quantity and unit price. A sale records the
                // full pricing result together with the discount or surcharge currently entered on
                // the panel.
                if (this.TelaPDV.Situacao == Data.Enum.SituacoesTelaPDV.Afericao)
                    this.TelaPDV.AtribuirItemAfericao(tipoEntidade, bico, quantidade, precoUnitario);
                else
                    this.TelaPDV.AtribuirItemVenda(tipoEntidade,
                                                   bico != null ? (object)bico :
                                                       produto != null ? (object)produto :
                                                           servico != null ? (object)servico :
                                                               (object)combo,
                                                   quantidade,
                                                   precoUnitario,
                                                   precoCusto3CasasDecimais,
                                                   tipoDescontoAcrescimo,
                                                   this.TelaPDV.PainelVenda.ValorDescontoAcrescimoItem,
                                                   null,
                                                   precoDiferenciado,
                                                   precoOriginal,
                                                   modoIdentificacao,
                                                   percentualICMS);

                if (tipoEntidade == Data.Enum.TiposEntidadeItemVenda.Produto)
                {
                    // A fractional product reads its weight from the scale when this profile flag
                    // is 's'. Scale labels are excluded because they already supplied the
                    // quantity. A failed reading shows its message, if any, and stops here.
                    if (produto.QuantidadeFracionada &&
                        LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.UtilizaBalancaNaIdentificacaoDaQuantidadeDeProdutos) == "s" &&
                        modoIdentificacao != ModosIdentificacaoEntidadeItemVenda.CodigoEtiqueta2)
                    {
                        resultado = Business.Produto.AcionarLeituraPesoBalanca();
                        if (!resultado.Sucesso)
                        {
                            if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(resultado.Mensagem, TiposMensagem.Nenhuma);
                            return;
                        }
                        // A reading that gives no double result becomes quantity 0.
                        quantidade = (resultado.Resultado as double?).GetValueOrDefault();
                        this.TelaPDV.PainelVenda.AlterarQuantidade(quantidade);
                    }
                    // The product is sold at once when AlterarPrecoUnitarioProduto(PrecoEspecial)
                    // returns false and either a quantity exists or the item came from a barcode
                    // with the total-value label profile on. In every other case the screen asks
                    // for the quantity.
                    if ((quantidade > 0 ||
                          (modoIdentificacao == ModosIdentificacaoEntidadeItemVenda.CodigoBarras &&
                           LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.CalcularQuantidadeProdutoPorValorEmEtiquetaIdentificacaoTotalHabilitado) == "s"
                          )
                        ) &&
                        !Business.PDV.AlterarPrecoUnitarioProduto(this.TelaPDV.PainelVenda.PrecoEspecial)
                       )
                    {
                        // A barcode read that arrives here with no quantity defaults to 1 unit.
                        if (quantidade <= 0)
                        {
                            quantidade = 1;
                            this.TelaPDV.PainelVenda.AlterarQuantidade(quantidade);
                        }
                        // The quantity and then the total value are checked before venderItem. The
                        // value check gets precoDiferenciado when it is positive and the list
                        // price otherwise: with a list price of 4.00 and a replacement price of
                        // 3.50, it gets 3.50.
                        if (!Business.PDV.ValidarQuantidadeItemVenda(Data.Enum.TiposEntidadeItemVenda.Produto, produto, quantidade, false, out mensagemValidacao))
                        {
                            if (!Util.IsNullOrTrimEmpty(mensagemValidacao))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemValidacao, TiposMensagem.Nenhuma);
                            return;
                        }
                        else if (!Business.PDV.ValidarValorTotalItemVenda(Data.Enum.TiposEntidadeItemVenda.Produto, produto, quantidade, precoDiferenciado > 0 ? precoDiferenciado : precoUnitario, out mensagemValidacao))
                        {
                            if (!Util.IsNullOrTrimEmpty(mensagemValidacao))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemValidacao, TiposMensagem.Nenhuma);
                            return;
                        }
                        this.venderItem(tipoEntidade, produto, precoOriginal, modoIdentificacao);
                    }
                    else
                    {
                        this.TelaPDV.ModoAlteracaoQuantidade();
                    }
                }
                else if (tipoEntidade == Data.Enum.TiposEntidadeItemVenda.Combo)
                {
                    // A combo with a quantity is sold at once; a combo without one asks for the
                    // quantity first.
                    if (quantidade > 0)
                    {
                        this.venderItem(tipoEntidade, combo, precoOriginal, modoIdentificacao);
                    }
                    else
                    {
                        this.TelaPDV.ModoAlteracaoQuantidade();
                    }
                }
                else if (tipoEntidade == Data.Enum.TiposEntidadeItemVenda.Servico)
                    this.TelaPDV.ModoAlteracaoQuantidade();
                else if (tipoEntidade == Data.Enum.TiposEntidadeItemVenda.Bico)
                {
                    // A nozzle with a quantity is finished by raising InformouDadosItem as if that
                    // quantity had just been typed, carrying the unit price and the 3-decimal
                    // cost. A nozzle without a quantity asks for the item's total value instead.
                    if (quantidade > 0)
                        this.PainelVenda_InformouDadosItem(this, new InformouDadosItemEventArgs()
                        {
                            DadoItemInformado = CamposItemVenda.Quantidade,
                            TipoEntidadeItemVenda = tipoEntidade,
                            ModoIdentificacao = modoIdentificacao,
                            EntidadeItemVenda = bico,
                            PrecoUnitarioOriginal = precoUnitario,
                            PrecoCusto = precoCusto3CasasDecimais,
                            Quantidade = quantidade
                        });
                    else
                        this.TelaPDV.ModoAlteracaoValorTotalItem();
                }
            }
        }
    }
}
