using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para TelaTransferenciaLocalEstoque.xaml
    /// </summary>
    public partial class TelaTransferenciaLocalEstoque : UserControl
    {
        //
        //Membros privados - Início
        //

        //Resumos de movimentações do estoque a serem transferidos
        private List<EstoqueProdutoLocalResumoTurno> listaResumosEstoque;

        //Modo da operação da tela
        private ModosOperacaoTelaTransferenciaEstoque modoOperacaoTela = ModosOperacaoTelaTransferenciaEstoque.ApenasTransferencia;

        //Objeto que guarda o tratamento de evento de mudança de linha do grid de transferências
        private FocusedRowChangedEventHandler focusedRowChangedEventHandler = null;

        //Objeto combo que está com seu popup aberto
        private ComboBoxEdit comboBoxTipoOperacaoFocado = null;

        //Objeto que guarda o tratamento de evento de fechamento do combo de tipo de operação
        private ClosePopupEventHandler tratamentoEventoFechamentoComboBox = null;

        //
        //Membros privados - Fim
        //

        #region Construtor

        //Construtor
        public TelaTransferenciaLocalEstoque()
        {
            InitializeComponent();

            // The handler is kept in a field so that the same instance can be detached and
            // re-attached around the arrow-key row moves in the counted-quantity column. A new
            // delegate instance there would not be removed by -=.
            focusedRowChangedEventHandler = new FocusedRowChangedEventHandler(tableViewTransferencias_FocusedRowChanged);
            tableViewTransferencias.FocusedRowChanged += focusedRowChangedEventHandler;
        }

        #endregion Construtor

        //
        //Propriedades públicas - Inicio
        //

        public BotoesOKCancelar BarraBotoesOKCancelar
        {
            get
            {
                return this.botoesOKCancelar;
            }
        }

        //
        //Propriedades públicas - Fim
        //

        //
        //Métodos públicos - Início
        //

        public void IniciarOperacao(List<EstoqueProdutoLocalResumoTurno> _listaResumosEstoque, ModosOperacaoTelaTransferenciaEstoque _modoOperacaoTela)
        {
            modoOperacaoTela = _modoOperacaoTela;
            listaResumosEstoque = _listaResumosEstoque;

            // Transfer-only mode hides the count columns. The other mode shows them so the
            // operator can enter physical counts for the leftover-balance receipts.
            if (modoOperacaoTela == ModosOperacaoTelaTransferenciaEstoque.ApenasTransferencia)
            {
                textBlockInstrucao.Text = string.Format("Data de Movimento: {0:dd/MM/yyyy} - Turno: {1}\r\n" +
                                                        "Confira a movimentação do estoque neste turno, e informe ou corrija as quantidades transferidas entre o depósito e a cobertura/prateleira.",
                                                        Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno);

                colQtdContada.Visible = false;
                colQtdSaldoRemanescente.Visible = false;
            }
            else
            {
                textBlockInstrucao.Text = string.Format("Data de Movimento: {0:dd/MM/yyyy} - Turno: {1}\r\n" +
                                                        "Confira a movimentação do estoque neste turno, e informe ou corrija as quantidades transferidas entre o depósito e a cobertura/prateleira.\r\n" +
                                                        "Informe também a contagem física dos produtos, para emissão do(s) cupom(ns) de saldo remanescente.",
                                                        Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno);

                colQtdContada.Visible = true;
                colQtdSaldoRemanescente.Visible = true;
            }

            // The list is bound before focus is set, so row 0 exists when editing starts.
            gridTransferencias.ItemsSource = listaResumosEstoque;
            // Editing starts on the first row's transfer quantity, so the operator can type
            // straight away.
            modoInicioOperacao();
        }

        //Retorna se todas as transferências informadas nos itens são elegíveis para gravação no estoque (se a nova qtd atual calculada não for negativa, por exemplo)
        public bool ValidarTransferenciasInformadas()
        {
            //Dicionário que assimila os registros de produtos com tipo de operação uma ENTRADA informada com o saldo no depósito resultante desta operação
            IDictionary<EstoqueProdutoLocalResumoTurno, double> dicItensDepositoNegativos = new Dictionary<EstoqueProdutoLocalResumoTurno, double>();

            //
            //Garantem que o focus saia da ultima edição do grid, caso o operador não tenha usado a tecla TAB ou ENTER para validar a última linha editada
            //

            if (this.tableViewTransferencias.ActiveEditor != null)
                this.tableViewTransferencias.PostEditor();
            //**FIM** Garantem que o focus saia da ultima edição do grid, caso o operador não tenha usado a tecla TAB ou ENTER para validar a última linha editada

            //Recupera a lista de transferências lançadas na tela
            List<EstoqueProdutoLocalResumoTurno> listaTransferenciaItens = this.ObterTransferenciasLancadas();

            //Recupera o estoque atual dos produtos
            List<EstoqueProduto> listaEstoqueProdutos = null;
            // The stock query runs only when there are changed rows. With none, the list stays
            // null and the storeroom check below is skipped for every row.
            if (!Util.IsNullOrEmpty(listaTransferenciaItens))
                listaEstoqueProdutos = Business.Produto.ConsultarEstoqueAtual((from i in listaTransferenciaItens select i.Produto.Id).ToList());

            //Checa as validações de todas as linhas com alterações lançadas na tela
            foreach (EstoqueProdutoLocalResumoTurno itemEstoqueProdutoLocalResumo in listaTransferenciaItens)
            {
                //Checa se o operador informou a quantidade, mas não o tipo da transferência
                if (itemEstoqueProdutoLocalResumo.DadosTransferenciaAlterados && !itemEstoqueProdutoLocalResumo.TipoOperacaoDigitadoGrid.HasValue)
                {
                    // Validation stops at the first row with a quantity but no type. Focus goes to
                    // that row's Tipo cell so the operator can fix it.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o tipo de cada transferência.\r\n\r\nEntrada: Transferência do depósito para a cobertura/prateleira\r\nSaída: Transferência da cobertura/prateleira para o depósito");
                    this.tableViewTransferencias.FocusedColumn = this.colTipo;
                    this.tableViewTransferencias.FocusedRowHandle = itemEstoqueProdutoLocalResumo.IndiceNaLista;
                    this.tableViewTransferencias.ShowEditor();

                    return false;
                }

                //Checa se a nova quantidade atual calculada do item ficaria negativa
                if (itemEstoqueProdutoLocalResumo.NovaQtdAtualCalculada < 0)
                {
                    // A negative calculated current quantity is never accepted, whatever the
                    // profile permission says. Focus returns to the transfer quantity of that row.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(@"O estoque atual de nenhum produto pode ficar negativo (menor que zero)");

                    this.tableViewTransferencias.FocusedColumn = this.colTransferencias;
                    this.tableViewTransferencias.FocusedRowHandle = itemEstoqueProdutoLocalResumo.IndiceNaLista;
                    this.tableViewTransferencias.ShowEditor();
                    return false;
                }

                //Caso seja uma operação de entrada (transferência do depósito para a cobertura/prateleira) tem que checar se a qtd da transferência é menor ou igual a quantidade atual no depósito
                if (listaEstoqueProdutos != null && itemEstoqueProdutoLocalResumo.TipoOperacaoDigitadoGrid == TiposOperacaoTransferenciaLocalEstoque.Entrada)
                {
                    //Recupera o estoque atual deste item
                    EstoqueProduto estoqueAtualProduto = (from e in listaEstoqueProdutos where e.Produto.Id == itemEstoqueProdutoLocalResumo.Produto.Id select e).FirstOrDefault();
                    if (estoqueAtualProduto != null)
                    {
                        //Recupera o estoque disponível deste item
                        double qtdEstoqueDisponivel = Math.Round(estoqueAtualProduto.QuantidadeRealDisponivel - itemEstoqueProdutoLocalResumo.QtdAtualRecuperadaBD, 3);

                        //Se a diferença transferida entre esta e a anterior for menor que o estoque do item descontada a quantidade recuperada do BD...
                        if (qtdEstoqueDisponivel < itemEstoqueProdutoLocalResumo.QtdDiferencaTransferenciaAlterada)
                        {
                            //Inclui o item na lista de itens com saldo no depósito negativo detectado
                            double qtdItemMaximaTransferidaNesteTurno = Math.Round(qtdEstoqueDisponivel + itemEstoqueProdutoLocalResumo.QtdTransferidaRecuperadaBDRelativa, 3);
                            // Each changed row is visited once, so each key is added once. The
                            // stored value is the per-shift maximum shown in the warning grid.
                            dicItensDepositoNegativos.Add(itemEstoqueProdutoLocalResumo, qtdItemMaximaTransferidaNesteTurno);
                        }
                    }
                }
            }

            //Apresenta a listagem de produtos com saldo no depósito negativo
            if (dicItensDepositoNegativos.Count > 0)
            {
                bool avisoAceito = false;
                RetornoComunicacaoUsuario retornoGridTransferencias;

                //Configura as colunas da mensagem informativa do grid
                List<ColunaGridSelecao> colunasMensagemGrid = new List<ColunaGridSelecao>();
                // The field names given here must match the property names of
                // ItemTransferenciaEstoqueDepositoNegativo, or the informative grid shows empty
                // columns.
                colunasMensagemGrid.Add(new ColunaGridSelecao("Id", "Código", 20, TiposCampoPesquisa.Numero, 0));
                colunasMensagemGrid.Add(new ColunaGridSelecao("Descricao", "Descrição", 50, TiposCampoPesquisa.Texto, 0));
                colunasMensagemGrid.Add(new ColunaGridSelecao("QtdMaximaTransferenciaNesteTurno", "Quantidade máxima", 20, TiposCampoPesquisa.Numero, 3));

                //Adiciona os itens a serem apresentados no dicionário
                IList itensTransferenciaDepositoNegativo = new ArrayList();
                foreach (KeyValuePair<EstoqueProdutoLocalResumoTurno, double> kvp in dicItensDepositoNegativos)
                    itensTransferenciaDepositoNegativo.Add(new ItemTransferenciaEstoqueDepositoNegativo()
                    {
                        //Para exibição, preenche só os dados necessários para o resumo
                        Id = kvp.Key.Produto.Id,
                        Descricao = kvp.Key.Produto.Descricao,
                        QtdMaximaTransferenciaNesteTurno = kvp.Value
                    });

                //Verifica se usuário tem a exceção de permissão na conferência de estoque do depósito em tempo real
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExcecaoPermissaoEstoqueInsuficienteEmDeposito).ToLower() == "s")
                {
                    //Solicita um "aceito" para permitir que seja feita a transferência com estoque negativo para o depósito
                    retornoGridTransferencias = CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Transferência de Estoque",
                                                                                                        colunasMensagemGrid,
                                                                                                        itensTransferenciaDepositoNegativo,
                                                                                                        "Os produtos abaixo não têm estoque suficiente no depósito para realizar a transferência informada.\r\n\r\n" +
                                                                                                        "Veja abaixo a quantidade máxima para transferência (entrada) neste turno de cada item.\r\n\r\n" +
                                                                                                        "Deseja prosseguir com a transferência?",
                                                                                                        Data.Enum.BotoesMensagem.SimNao);
                    // Only a "Sim" answer accepts the shortfall. In the OK-only branch below,
                    // avisoAceito stays false, so without the profile exception the check always
                    // fails.
                    avisoAceito = retornoGridTransferencias.Resultado == TiposRetornoComunicacaoUsuario.Sim;
                }
                else
                {
                    retornoGridTransferencias = CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Transferência de Estoque",
                                                                                                        colunasMensagemGrid,
                                                                                                        itensTransferenciaDepositoNegativo,
                                                                                                        "Os produtos abaixo não têm estoque suficiente no depósito para realizar a transferência informada.\r\n\r\n" +
                                                                                                        "Veja abaixo a quantidade máxima para transferência (entrada) neste turno de cada item.",
                                                                                                        Data.Enum.BotoesMensagem.OK);
                }

                if (!avisoAceito)
                {
                    //
                    //Direciona para edição da primeira transferência atigindo um estoque negativo no depósito
                    //
                    this.tableViewTransferencias.FocusedColumn = this.colTransferencias;
                    // Focus goes to the row of the first entry in the shortfall dictionary so the
                    // operator can lower that transfer.
                    this.tableViewTransferencias.FocusedRowHandle = dicItensDepositoNegativos.First().Key.IndiceNaLista;
                    this.tableViewTransferencias.ShowEditor();

                    return false;
                }
            }

            // True means no changed row lacks a type, none goes negative, and any storeroom
            // shortfall was accepted.
            return true;
        }

        //Retorna todos os resumos de movimentações do estoque a serem transferidos
        public List<EstoqueProdutoLocalResumoTurno> ObterTodosItens()
        {
            return this.listaResumosEstoque;
        }

        //Retorna a lista de resumos de movimentações de transferências digitadas na tela
        public List<EstoqueProdutoLocalResumoTurno> ObterTransferenciasLancadas()
        {
            List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas = new List<EstoqueProdutoLocalResumoTurno>();

            foreach (EstoqueProdutoLocalResumoTurno itemEstoqueProdutoLocalResumo in this.listaResumosEstoque)
            {
                // Only rows whose transfer data changed are returned. Unchanged rows are not
                // validated or saved as transfers.
                if (itemEstoqueProdutoLocalResumo.DadosTransferenciaAlterados)
                    listaTransferenciasLancadas.Add(itemEstoqueProdutoLocalResumo);
            }

            return listaTransferenciasLancadas;
        }

        //Retorna a lista de resumos de movimentações de estoques que tenham saldo remanescente
        public List<EstoqueProdutoLocalResumoTurno> ObterItensComSaldoRemanescentePositivo()
        {
            List<EstoqueProdutoLocalResumoTurno> listaItensComSaldoRemanescente = new List<EstoqueProdutoLocalResumoTurno>();

            foreach (EstoqueProdutoLocalResumoTurno itemEstoqueProdutoLocalResumo in this.listaResumosEstoque)
            {
                // Zero and negative balances are excluded, so only positive balances produce
                // leftover-balance receipts.
                if (itemEstoqueProdutoLocalResumo.QtdSaldoRemanescente > 0)
                    listaItensComSaldoRemanescente.Add(itemEstoqueProdutoLocalResumo);
            }

            return listaItensComSaldoRemanescente;
        }

        //Valida os saldos remanescentes digitados na tela (se os produto têm preço de venda definido, se os saldos somados na cobertura/prateleira não ultrapassam o máximo permitido na BD de regras
        public bool ValidarSaldosRemanescentes()
        {
            //
            //Garantem que o focus saia da ultima edição do grid, caso o operador não tenha usado a tecla TAB ou ENTER para validar a última linha editada
            //

            if (this.tableViewTransferencias.ActiveEditor != null)
                this.tableViewTransferencias.PostEditor();

            //Recupera o valor máximo para transferências de saldos remanescentes para o depósito central
            double valorMaximoTransferenciaSaldoRemanescente = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoTransferenciaSaldoRemanescente));

            //Recupera o valor máximo do total dos saldos remanescentes de todos os produtos
            double valorMaximoTotalSaldoRemanescente = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoTotalCuponsSaldoRemanescenteProdutos));

            //Valor que será apurado do total dos saldos remanescentes de todos os itens a serem transferidos para a cobertura/prateleira
            double somaValoresSaldoRemanescenteCalculados = 0;

            //Contadores de saldos remanescentes zerados e negativos
            int zerados = 0, negativos = 0;

            //Checa as validações de todas as linhas lançadas na tela
            foreach (EstoqueProdutoLocalResumoTurno itemEstoqueProdutoLocalResumo in this.ObterTodosItens())
            {
                //Checa se o operador informou o saldo remanescente como negativo
                if (itemEstoqueProdutoLocalResumo.QtdSaldoRemanescente < 0)
                    //Incrementa o contador de saldos remanescentes negativos
                    negativos++;

                //Checa se o saldo remanescente está zerado ou negativo
                if (itemEstoqueProdutoLocalResumo.QtdSaldoRemanescente <= 0)
                    //Continua com o próximo registro
                    continue;

                //Checa se o produto está sem preço de venda
                if (itemEstoqueProdutoLocalResumo.Produto.PrecoVendaVista.GetValueOrDefault() <= 0)
                {
                    // A positive remaining balance needs a sale price, because its value is price
                    // times quantity. A missing price is treated as 0 and blocks the check.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse produto não tem um preço de venda definido, portanto não é possível tratar seu saldo remanescente.", itemEstoqueProdutoLocalResumo.Produto.Id, itemEstoqueProdutoLocalResumo.Produto.Descricao));
                    this.tableViewTransferencias.FocusedColumn = this.colQtdContada;
                    this.tableViewTransferencias.FocusedRowHandle = itemEstoqueProdutoLocalResumo.IndiceNaLista;
                    this.tableViewTransferencias.ShowEditor();

                    return false;
                }

                //Checa se o valor do saldo remanescente deste produto excede o valor máximo permitido para cada item
                double valorTotalSaldoRemanescenteItem = Math.Round(itemEstoqueProdutoLocalResumo.Produto.PrecoVendaVista.GetValueOrDefault() * itemEstoqueProdutoLocalResumo.QtdSaldoRemanescente, 2);
                // The value of each item is price times remaining balance, rounded to 2 decimals.
                // For example, 2.50 x 3.333 = 8.3325, which becomes 8.33. This value is checked
                // against the per-item limit read from the profile.
                if (valorTotalSaldoRemanescenteItem > valorMaximoTransferenciaSaldoRemanescente)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nO valor do saldo remanescente desse produto ({2:c}) ultrapassa o valor máximo permitido ({3:c}).",
                                                                                     itemEstoqueProdutoLocalResumo.Produto.Id, itemEstoqueProdutoLocalResumo.Produto.Descricao, valorTotalSaldoRemanescenteItem, valorMaximoTransferenciaSaldoRemanescente));
                    this.tableViewTransferencias.FocusedColumn = this.colQtdContada;
                    this.tableViewTransferencias.FocusedRowHandle = itemEstoqueProdutoLocalResumo.IndiceNaLista;
                    this.tableViewTransferencias.ShowEditor();

                    return false;
                }

                //Incrementa o valor somatório do total de todos os saldos remanescentes
                somaValoresSaldoRemanescenteCalculados = Math.Round(somaValoresSaldoRemanescenteCalculados + valorTotalSaldoRemanescenteItem, 2);

                //Incrementa o contador de contagens zeradas
                if (itemEstoqueProdutoLocalResumo.QtdContadaDigitadaGrid == 0)
                    zerados++;
            }

            //
            //Caso a soma dos valores de todos os saldos remanescentes calculados ultrapassem o limite máximo permitido...
            //
            if (somaValoresSaldoRemanescenteCalculados > valorMaximoTotalSaldoRemanescente)
            {
                //
                //Caso o operador não tenha obtido autorização para a conferência do saldo remanescente acima do limite máximo...
                //
                if (!verificarAutorizacaoSaldoRemanescenteAcimaLimiteMaximo(somaValoresSaldoRemanescenteCalculados, valorMaximoTotalSaldoRemanescente))
                {
                    //Retorna que as transferências não estão validadas para o chamador, que deverá ficar na tela corrente aguardando correções nas informações das transferências na tela de Transferências com Saldo Remanescente
                    this.tableViewTransferencias.FocusedColumn = this.colQtdContada;
                    // When the total limit is exceeded, no single row is at fault, so focus goes
                    // to the counted quantity of the first row.
                    this.tableViewTransferencias.FocusedRowHandle = 0;
                    this.tableViewTransferencias.ShowEditor();

                    return false;
                }
            }

            //
            //Caso tenha existido itens com contagem zerada, avisa o operador
            //
            if (zerados > 0)
            {
                // The confirmations run only after the limit checks pass. Answering "No" to either
                // confirmation keeps the operator on the screen without moving focus.
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("ATENÇÃO! A contagem de {0} produto{1} está zerada.\r\n\r\nConfirma realmente essas contagens?", zerados, zerados > 1 ? "s" : string.Empty), TiposMensagem.Pergunta))
                    return false;
            }

            //
            //Caso tenha existido itens com saldo remanescente negativo, avisa o operador
            //
            if (negativos > 0)
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("ATENÇÃO! O saldo remanescente de {0} produto{1} está negativo.\r\n\r\nConfirma realmente essas contagens?", negativos, negativos > 1 ? "s" : string.Empty), TiposMensagem.Pergunta))
                    return false;
            }

            return true;
        }

        #region Métodos provisórios até abstrair o UsuarioDTO

        /// <summary>
        /// Returns true only when a supervisor authenticates. The authorization is written to the
        /// audit trail before returning, so every accepted over-limit total leaves a record.
        /// </summary>
        private bool verificarAutorizacaoSaldoRemanescenteAcimaLimiteMaximo(double somaValoresSaldoRemanescenteCalculados, double valorMaximoSaldoRemanescenteTotal)
        {
            //Apresenta a mensagem de aviso e pergunta se o operador deseja obter autorização de um supervisor
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("O valor total dos saldos remanescentes dos produtos ({0:c}) ultrapassa o valor máximo permitido ({1:c}).\r\n\r\n" +
                                                                                      "Deseja obter autorização de um usuário supervisor para confirmar esse saldo?",
                                                                                      somaValoresSaldoRemanescenteCalculados, valorMaximoSaldoRemanescenteTotal), TiposMensagem.Pergunta))
                return false;
            else
            {
                //Efetua a solicitação de autenticação de supervisor e recupera o usuário
                Data.Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Saldo remanescente de produtos da cobertura/prateleira acima do valor máximo permitido", PapeisUsuario.Supervisor);
                // A null user means no supervisor released the operation, which counts as no
                // authorization.
                if (usuario == null)
                    return false;

                //Registra a ocorrência na trilha de auditoria
                Auditoria.Registrar("Autorizada a emissão de cupons (ou geração de pré contas) de saldo remanescente de produtos da cobertura/prateleira com valor acima do limite máximo permitido", OperacoesTrilhaAuditoria.AutorizacaoGerente, usuario.Id);

                return true;
            }
        }
        #endregion Métodos provisórios até abstrair o UsuarioDTO

        //Inicia o processo de edição da transferência da linha selecionada
        public void IniciarEdicaoLinhaSelecionada()
        {
            // The editor opens on the row that already has focus. Callers set the row before
            // calling this.
            this.tableViewTransferencias.FocusedColumn = this.colTransferencias;
            this.tableViewTransferencias.ShowEditor();
        }

        //Método que intercepta pressionamentos de teclas antes deles serem retornados para o chamador, para validações que impeçam o fechamento da janela
        //(por exemplo, o pressionamento da tecla ESC com o popup de tipo de operação da lista de transferências aberta)
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            //Se o popup do combobox de tipo de operação está aberto...
            if (e.Key == Key.Escape && comboBoxTipoOperacaoFocado != null && comboBoxTipoOperacaoFocado.IsPopupOpen)
            {
                // Marking the key handled stops Escape from reaching the button bar, where it
                // would act on the screen instead of only closing the popup.
                e.Handled = true;
                // The close handler is detached before ClosePopup so that closing with Escape does
                // not run the navigation in comboBoxTipoOperacaoFocado_PopupClosed.
                comboBoxTipoOperacaoFocado.PopupClosed -= tratamentoEventoFechamentoComboBox;
                comboBoxTipoOperacaoFocado.ClosePopup();
            }
            else
                //Deixa a barra de botões de controle da tela tratar o pressionamento da tecla
                this.botoesOKCancelar.TratarTeclaAtalho(e);
        }
        //
        //Métodos públicos - Fim
        //

        //
        //Métodos privados - Início
        //
        #region Métodos privados

        //Ajusta o foco do grid para a quantidade de transferência do primeiro item a ser digitado
        private void modoInicioOperacao()
        {
            this.tableViewTransferencias.FocusedRowHandle = 0;
            this.IniciarEdicaoLinhaSelecionada();
        }
        #endregion Métodos privados

        //
        //Métodos privados - Fim
        //
        #region Eventos

        //Trata a seleção da combo de tipo de transferência por todos os métodos disponíveis (clique e teclado)
        private void tableViewTransferencias_ShownEditor(object sender, EditorEventArgs e)
        {
            //Se a coluna não for o Tipo, segue direto para seleção do texto que está no grid
            if (e.Column.Name != "colTipo")
            {
                // Selecting the whole text means typing replaces the cell value instead of
                // appending to it.
                e.Editor.SelectAll();
            }
            else
            {
                /*
                 * Abre o popup (lista) da combo de tipo de operação automaticamente
                 */

                //Recupera o objeto combo que o grid abriu em edição
                comboBoxTipoOperacaoFocado = e.Editor as ComboBoxEdit;

                //Cria o tratamento de evento de fechamento do combo, caso ainda não tenha sido inicializado
                if (tratamentoEventoFechamentoComboBox == null)
                    tratamentoEventoFechamentoComboBox = new ClosePopupEventHandler(comboBoxTipoOperacaoFocado_PopupClosed);

                //Seleciona o primeiro item da lista caso ainda não tenha sido feita uma seleção
                if (comboBoxTipoOperacaoFocado.SelectedIndex < 0)
                    comboBoxTipoOperacaoFocado.SelectedIndex = 0;

                //Adiciona o evento à combo, para tratar o comportamento de fechamento da lista de transferências, sem concluir o grid caso o modo da tela seja o de envio de itens com saldo remanescente
                comboBoxTipoOperacaoFocado.PopupClosed += tratamentoEventoFechamentoComboBox;

                //Apresenta a lista da combo
                comboBoxTipoOperacaoFocado.ShowPopup();
            }
        }

        //
        //Métodos para tratamento de eventos de fechamento do combo de tipo de operação da transferência
        //

        //Método que trata o fechamento da lista suspensa de itens de tipo de operação na coluna Tipo do grid de transferências
        private void comboBoxTipoOperacaoFocado_PopupClosed(object sender, ClosePopupEventArgs e)
        {
            // The handler is detached first so that each popup opening triggers the navigation
            // below at most once.
            if (comboBoxTipoOperacaoFocado != null)
                comboBoxTipoOperacaoFocado.PopupClosed -= tratamentoEventoFechamentoComboBox;

            //Ignora caso o combobox tenha sido fechado sem item selecionado
            if (comboBoxTipoOperacaoFocado.SelectedIndex < 0)
                return;

            //
            //Caso esta tela seja para transferências sem saldo remanescente...
            //  - Fecha o editor e direciona para a próxima linha se não for a última, caso contrário foca a barra de botões da tela
            if (modoOperacaoTela == ModosOperacaoTelaTransferenciaEstoque.ApenasTransferencia)
            {
                this.tableViewTransferencias.CloseEditor();

                // On every row but the last, focus moves to the next row. After the last row it
                // goes to the OK button so the operator can confirm.
                if (this.tableViewTransferencias.FocusedRowHandle < this.listaResumosEstoque.Count - 1)
                    this.tableViewTransferencias.MoveNextRow();
                else
                    this.botoesOKCancelar.ButtonOKSetFocus();
            }
            else
                //
                //Caso seja a tela de itens com saldo remanescente, foca a coluna de quantidade contada para edição
                //
                this.editarColunaQtdContada();
        }

        //
        //Métodos de tratamento de navegação pelo teclado
        //
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //Ignora caso a tela não esteja com o focus
            if (!this.tableViewTransferencias.IsKeyboardFocusWithin)
                return;

            /*
             *
             * Mudança de sequência do foco entre as colunas da grid
             *
             */

            //Trata a confirmação da edição na coluna de transferências
            if(this.tableViewTransferencias.FocusedColumn != null &&
               this.tableViewTransferencias.FocusedColumn.Name == "colTransferencias")
            {
                //Caso seja a edição da coluna de quantidade, e o operador tenha usado as teclas ENTER, TAB ou RIGHT para efetuar a confirmação da transferência, continua a tratar a transferência
                if( (e.Key == Key.Return || e.Key == Key.Tab) ||
                    (e.Key == Key.Right) )
                {
                    //Valida a edição que foi efetuada pelo operador
                    if (tableViewTransferencias.ActiveEditor != null)
                        tableViewTransferencias.PostEditor();

                    //
                    //Caso o registro não tenha quantidade transferida, apenas avança para a próxima linha
                    //
                    if ( (this.tableViewTransferencias.FocusedRowData.Row as EstoqueProdutoLocalResumoTurno).QtdTransferidaDigitadaGrid == 0)
                    {
                        //Limpa o tipo de operação para esse registro
                        (this.tableViewTransferencias.FocusedRowData.Row as EstoqueProdutoLocalResumoTurno).TipoOperacaoDigitadoGrid = null;
                        // A zero quantity means there is no transfer, so the type is cleared both
                        // in the row and in the Tipo cell.
                        this.gridTransferencias.SetFocusedRowCellValue(this.colTipo, string.Empty);

                        // Marking the key handled stops the grid's own navigation, which would
                        // otherwise move focus into the Tipo column.
                        e.Handled = true;

                        //Avança o foco para a próxima linha
                        if (modoOperacaoTela == ModosOperacaoTelaTransferenciaEstoque.ApenasTransferencia)
                            this.tableViewTransferencias.MoveNextRow();
                        else
                            //
                            //Caso seja a tela de itens com saldo remanescente, foca a coluna de quantidade contada para edição
                            //
                            this.editarColunaQtdContada();
                    }
                    else
                        //Caso o registro não tenha a informação da transferência alterada, não passa pela coluna de tipo
                        if (!(this.tableViewTransferencias.FocusedRowData.Row as EstoqueProdutoLocalResumoTurno).DadosTransferenciaAlterados)
                    {
                        // Rows with no change skip the Tipo column entirely, so the type is asked
                        // for only when a transfer was entered.
                        e.Handled = true;

                        //Só avança o foco caso seja um registro sem movimento de transferência
                        if (modoOperacaoTela == ModosOperacaoTelaTransferenciaEstoque.ApenasTransferencia)
                            this.tableViewTransferencias.MoveNextRow();
                        else
                            //
                            //Caso seja a tela de itens com saldo remanescente, foca a coluna de quantidade contada para edição
                            //
                            this.editarColunaQtdContada();
                    }
                }
            }
                /*
                 *
                 * Mudança de tipo de operação na edição do combo da coluna "Tipo" na listagem de transferências
                 *
                 */
            else if (this.tableViewTransferencias.FocusedColumn != null &&
                     this.tableViewTransferencias.FocusedColumn.FieldName == "DescricaoTipo")
            {
                // An empty value means no type change was detected for this key press.
                string valorNovo = string.Empty;

                //Pressionamento das teclas e -> SELECIONA ENTRADA, s -> SELECIONA SAÍDA
                if (e.KeyboardDevice.Modifiers == ModifierKeys.None && e.Key == Key.E)
                    valorNovo = this.comboBoxItemEntrada.Content.ToString();
                else
                    if (e.KeyboardDevice.Modifiers == ModifierKeys.None && e.Key == Key.S)
                    valorNovo = this.comboBoxItemSaida.Content.ToString();
                else
                        /*
                         * Pressionamento da tecla ENTER com trava na coluna do tipo de operação
                         */

                        //Caso o operador tenha pressionado ENTER...
                        if (e.KeyboardDevice.Modifiers == ModifierKeys.None && (e.Key == Key.Tab || e.Key == Key.Return))
                    {
                        //Retorna o tipo de operação que já está no combo na linha em edição, caso nada tenha mudado no combo
                        if (this.comboBoxItemEntrada.IsSelected)
                            valorNovo = this.comboBoxItemEntrada.Content.ToString();
                        else
                            if (this.comboBoxItemSaida.IsSelected)
                            valorNovo = this.comboBoxItemSaida.Content.ToString();
                        else
                        {
                            //Trava a navegação da TAB caso o registro seja sobre uma transferência alterada, para o operador poder editar a coluna Tipo a qualquer tempo
                            if ((this.tableViewTransferencias.FocusedRowData.Row as EstoqueProdutoLocalResumoTurno).DadosTransferenciaAlterados)
                                e.Handled = true;
                        }
                    }

                //Se foi detectada alguma modificação no valor da coluna de tipo de operação
                if (!Util.IsNullOrTrimEmpty(valorNovo))
                {
                    // The key is consumed so the letter is not typed into the combo. The value is
                    // written straight into the row's DescricaoTipo cell.
                    e.Handled = true;
                    this.gridTransferencias.SetCellValue(this.tableViewTransferencias.FocusedRowHandle,
                                                         "DescricaoTipo", valorNovo);

                    //Fecha a caixa de combinação com a mudança feita pelo operador, caso ela exista
                    if (this.comboBoxTipoOperacaoFocado != null)
                    {
                        // Index 0 is Entrada and index 1 is Saída, matching the order of the items
                        // in the XAML.
                        comboBoxTipoOperacaoFocado.SelectedIndex = valorNovo.StartsWith("E") ? 0 : 1;
                        comboBoxTipoOperacaoFocado.ClosePopup();
                    }
                }
            }
                /*
                 * Tratamento de seta para cima e para baixo para navegar na coluna de quantidade contada na tela de itens com saldo remanescente
                 */
            else if (this.tableViewTransferencias.FocusedColumn != null &&
                     this.tableViewTransferencias.FocusedColumn.Name == "colQtdContada")
            {
                // Up and Down move between rows while staying in the counted-quantity column. They
                // work only with no modifier held.
                if((e.Key == Key.Up || e.Key == Key.Down) &&
                   e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    //Checa se a seta pressionada foi para CIMA
                    if (e.Key == Key.Up)
                    {
                        // On the first row Up is not marked handled, so the grid applies its own
                        // behaviour.
                        if (this.tableViewTransferencias.FocusedRowHandle > 0)
                        {
                            // The row-change handler is detached for this move because it would
                            // reopen the editor in the transfers column. Up/Down in the
                            // counted-quantity column would then lose that column.
                            this.tableViewTransferencias.FocusedRowChanged -= focusedRowChangedEventHandler;
                            this.tableViewTransferencias.FocusedRowHandle = this.tableViewTransferencias.FocusedRowHandle - 1;
                            e.Handled = true;
                            this.tableViewTransferencias.FocusedRowChanged += focusedRowChangedEventHandler;
                        }
                    }
                    else
                    {
                        // On the last row Down is not marked handled, so the grid applies its own
                        // behaviour.
                        if (this.tableViewTransferencias.FocusedRowHandle < this.listaResumosEstoque.Count - 1)
                        {
                            this.tableViewTransferencias.FocusedRowChanged -= focusedRowChangedEventHandler;
                            this.tableViewTransferencias.FocusedRowHandle = this.tableViewTransferencias.FocusedRowHandle + 1;
                            e.Handled = true;
                            this.tableViewTransferencias.FocusedRowChanged += focusedRowChangedEventHandler;
                        }
                    }
                }
                else
                    //Processa a tecla de atalho para a seta da esquerda ou SHIFT+TAB, para voltar para a coluna de transferências
                    if(e.Key == Key.Left && e.KeyboardDevice.Modifiers == ModifierKeys.None ||
                       (e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.Shift))
                {
                    // Left or Shift+Tab goes back to the transfers column of the same row.
                    this.tableViewTransferencias.FocusedColumn = this.colTransferencias;
                    e.Handled = true;
                }
            }
        }

        //Trata a mudança de linha com um delegate para garantir que o editor estará focado na coluna de transferências assim que a mudança de linha ocorrer
        private void tableViewTransferencias_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // The deferral runs at ApplicationIdle so that the grid finishes its own row-change
            // handling first. The transfers editor opens only if no editor is already active, so
            // an editor the operator opened on purpose is not taken over.
            this.tableViewTransferencias.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                                                new Action(() =>
                                                                           {
                                                                               if (this.tableViewTransferencias.ActiveEditor == null)
                                                                                   IniciarEdicaoLinhaSelecionada();
                                                                           }));
        }

        //Foca a coluna de quantidade contada para edição
        private void editarColunaQtdContada()
        {
            //Seleciona a coluna de quantidade contada e abre a edição do campo
            this.tableViewTransferencias.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                this.tableViewTransferencias.FocusedColumn = this.colQtdContada;
                this.tableViewTransferencias.ShowEditor();
            }));
        }

        #endregion Eventos
    }

    #region classes auxiliares

    //Classe utilizada para apresentar os itens a serem transferidos com dados que estão consolidados no sistema e utilizados na transferência de estoque
    public class ItemTransferenciaEstoqueDepositoNegativo
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public double QtdMaximaTransferenciaNesteTurno { get; set; }
    }

    #endregion classes auxiliares
}
