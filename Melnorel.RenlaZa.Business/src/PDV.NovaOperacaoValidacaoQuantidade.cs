/*
 * Keeps the fuel station sale in progress in static state and provides the steps around it:
 * resetting everything for a new operation, starting a gauging, recording vehicle data on the
 * current sale, running a QR payment and validating an item's quantity before it joins the sale.
 * IniciarNovaOperacao replaces the current sale and drops every pending payment set, fiscal
 * document choice and edited ticket, so it must run before a new sale is built. The quantity check
 * first expands the entity into a list of stock units to check (the item itself, kit components or
 * combo items). It then applies range, decimal, configured maximum, customer cap, tank capacity
 * and stock checks in that order, stopping at the first failure with a message. A successful check
 * is remembered for five seconds, so an identical re-check of the same next item returns at once,
 * and the overloads without a sale argument work on VendaAtual.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using BD = System.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Executa regras de mais alto nível para uma venda de posto (PDV).
    /// Mantém o estado de venda em andamento.
    /// </summary>
    public static partial class PDV
    {
        #region Métodos

        /// <summary>
        /// Realiza a transacao no QRBeltaro
        /// </summary>
        /// <param name="cooCupom">Coo do cupom fiscal</param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="venda">Venda que será concluida</param>
        /// <param name="valor">Valor da venda</param>
        /// <param name="transacaoRealizada"></param>
        /// <returns></returns>
        private static bool realizarTransacaoQRBeltaro(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoQRBeltaro transacaoRealizada)
        {
            // Cleared first so that a failed transaction leaves the caller's ref argument null
            // rather than holding a value from an earlier call.
            transacaoRealizada = null;
            // The QR transaction set is created on the first QR payment of the operation with that
            // call's coupon number and time; later calls reuse it and ignore their own cooCupom
            // and dataHoraOperacao until IniciarNovaOperacao sets it back to null.
            if (ConjuntoTransacoesQRBeltaro == null)
                ConjuntoTransacoesQRBeltaro = QrBeltaro.IniciarConjuntoTransacoesQRBeltaro(cooCupom, dataHoraOperacao);

            // Runs the payment for the given amount against the shared set; the returned
            // ResultadoMetodo carries both the success flag and the transaction object.
            ResultadoMetodo rm = QrBeltaro.RealizarTransacaoQRBeltaro(ConjuntoTransacoesQRBeltaro, valor, FuncoesTEF.Desconhecida, venda, String.Empty);

            // transacaoRealizada is filled only on success, and the as cast yields null for any
            // result that is not a TransacaoQRBeltaro.
            if (rm.Sucesso)
                transacaoRealizada = rm.Resultado as TransacaoQRBeltaro;

            // The on-screen message is cleared whether the transaction succeeded or failed.
            CacheDados.ComunicacaoUsuario.LimparMensagemTela();

            return rm.Sucesso;
        }

        /// <summary>
        /// Inicia venda na memória do aplicativo, se esta ainda não estiver iniciada.
        /// </summary>
        public static void IniciarNovaOperacao()
        {
            // The default overload also clears the lazily loaded data access session.
            IniciarNovaOperacao(true);
        }

        /// <summary>
        /// Resets all static sale state for the next operation. The flag only decides whether
        /// Sistema.Sessao is cleared when lazy loading is on; DAO.LimparSessaoAcessoBancoDados runs
        /// in every case.
        /// </summary>
        public static void IniciarNovaOperacao(bool limparSessaoAcessoBancoDados)
        {
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLogProcessoCFWin();

            // With false, entities loaded earlier stay attached to the session across the reset.
            if (DAO.LazyLoad && limparSessaoAcessoBancoDados)
                Sistema.Sessao.Clear();

            // The ECF is reactivated only when running the PDV application.
            if (CacheDados.ExecutandoAplicativoPDV)
            {
                ComunicacaoECF.ReativarECF();
            }

            DAO.LimparSessaoAcessoBancoDados();

            // A fresh Venda and ItemVenda are created so that no data from the previous sale
            // carries over, and the attendance number restarts at 1.
            VendaAtual = new Data.Venda();
            ReceitaAtual = null;
            QuitacaoAtual = null;
            TrocaFormasPgtoAtual = null;
            DadosProximoItemVenda = new ItemVenda();
            ControleValoresAutorizadosParaTroco = new ControleValoresAutorizadosParaTroco();
            VinculoNFManual = null;
            NumeroAtendimentoAtual = 1;
            ConjuntoTransacoesDTEF = null;
            ConjuntoTransacoesAuttar = null;
            // Setting the QR set to null makes the next realizarTransacaoQRBeltaro start a new set
            // with the next coupon's data.
            ConjuntoTransacoesQRBeltaro = null;
            RegistrandoOperacaoPerdaOuConsumoProprio = false;
            PerdaConsumoProprioAtual = null;
            // The CliSiTef set is kept only when its last transaction is a bank-agent one (5501),
            // so that pending request survives the reset. With transactions [sale, bank agent] it
            // is kept; with [sale], an empty list or a null set it ends up null.
            bool nulificarConjuntoCliSiTef = true;

            if (ConjuntoTransacoesCliSiTef != null && !Util.IsNullOrEmpty(ConjuntoTransacoesCliSiTef.Transacoes))
            {
                if ((int)ConjuntoTransacoesCliSiTef.Transacoes.Last().TipoTransacao == tipoTransacaoCorrespondenteBancarioCliSiTef)
                    nulificarConjuntoCliSiTef = false;
            }

            if (nulificarConjuntoCliSiTef)
                ConjuntoTransacoesCliSiTef = null;

            // In the PDA application, a ticket being edited that never received a PreConta is
            // released before FichaEmEdicao is dropped. A ticket that already has a PreConta is
            // only dropped.
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                Data.FichaPreConta ficha = FichaEmEdicao;
                if (ficha != null && ficha.PreConta == null)
                    PreConta.LiberarFicha(ficha);
            }

            FichaEmEdicao = null;
            QtdItensValidosPreContaAntesEdicao = 0;

            ComunicacaoECF.CompletarDadosECF();

            // This flag is per operation, so the attendant identification must happen again for
            // each new sale.
            Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada = false;

            //Inicializa o tipo de documento fiscal conforme o documento ativo
            if (Sistema.NFCeAtiva)
            {
                // NFCe takes precedence over SAT when both are active, and the cupom fiscal is
                // used when neither is. The print model selection returns to its default at every
                // new operation.
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFCe;
                NFCe.RetornarSelecaoModeloImpressaoDanfeParaModeloPadrao();
            }
            else if (Sistema.SATAtivo)
            {
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.SAT;
                ComunicacaoSAT.RetornarSelecaoModeloImpressaoExtratoParaModeloPadrao();
                ComunicacaoSAT.TratarAtualizacaoSATSEFAZ(false);
            }
            else
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.CupomFiscal;

            // The list is cleared in place rather than replaced, so any holder of the same list
            // instance also sees it empty.
            if (ListaItensGrid != null)
                ListaItensGrid.Clear();

            // The dialed TEF pending control file is removed at each new operation unless
            // TratamentoOriginalPendenciaTEFDiscado is set. Any failure to delete it is swallowed
            // so that the reset still completes.
            if (!Sistema.TratamentoOriginalPendenciaTEFDiscado && File.Exists(Path.Combine(Util.PastaExecutavel, TEF.NomeArquivoControlePendenciaTEFDiscado)))
            {
                try
                {
                    File.Delete(Path.Combine(Util.PastaExecutavel, TEF.NomeArquivoControlePendenciaTEFDiscado));
                }
                catch (Exception)
                { }
            }

            //Não inicia uma nova venda caso a fila de impressão do PDV não esteja em situação válida.
            if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
            {
                // The print queue is re-read by Id so the check uses the stored state rather than
                // the cached object. When the queue is not in a valid state, cash entry is aborted
                // and closure is requested through the event with false.
                Sistema.FilaImpressoesDocumentosPDV = DAO.RecuperarUnico<FilaImpressao>(Sistema.FilaImpressoesDocumentosPDV.Id);

                if (!GerenciadorTarefas.VerificarSituacaoFilaImpressaoPDV())
                {
                    Sistema.AbortarEntradaCaixa = true;
                    EventoSolicitacaoEncerramento.Invoke(false);
                }
            }

            //Atualização dos parâmetros da licença
            LicenseServer.VerificarLicenseServer();
        }

        /// <summary>
        /// Inicia medição caso esta ainda não esteja iniciada.
        /// </summary>
        public static void IniciarAfericao()
        {
            // Each call builds a new list and a new Afericao, so any gauging in progress is
            // discarded.
            ListaAfericaoGrid = new List<ItemAfericaoGrid>();
            AfericaoAtual = new Data.Afericao();
            ListaAfericaoGrid.Clear();
        }

        /// <summary>
        /// Atribui de acordo com dados informados a classe Venda.
        /// </summary>
        public static void AtribuirDadosInformadosVeiculo(String placa, String marca, String nomeCondutor, Int32 km, Int32 horimetro)
        {
            // This overload always saves the sale when it has already started.
            AtribuirDadosInformadosVeiculo(placa, marca, nomeCondutor, km, horimetro, true);
        }

        /// <summary>
        /// Atribui de acordo com dados informados a classe Venda.
        /// </summary>
        public static void AtribuirDadosInformadosVeiculo(String placa, String marca, String nomeCondutor, Int32 km, Int32 horimetro, Boolean salvarVenda)
        {
            // When no sale exists yet, one is created so the vehicle data has somewhere to live.
            if (VendaAtual == null)
                VendaAtual = new Data.Venda();

            VendaAtual.PlacaVeiculo = placa;
            VendaAtual.MarcaVeiculo = marca;
            VendaAtual.Motorista = nomeCondutor;
            VendaAtual.Kilometragem = km;
            VendaAtual.Horimetro = horimetro;

            // The sale is persisted only when it has already started and salvarVenda is true;
            // otherwise the values stay only on the in-memory object.
            if (VendaAtual.Iniciada && salvarVenda)
                DAO.Salvar(VendaAtual);
        }

        /// <summary>
        /// Valida a quantidade conforme o tipo do autorizador.
        /// </summary>
        public static Boolean ValidarQuantidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, Object entidade, Double quantidade, Boolean itemEstoqueJaReservado, out String mensagemInconsistencia)
        {
            // Validates against VendaAtual, which also feeds the five-second repeat shortcut and
            // the customer fuel cap.
            return ValidarQuantidadeItemVenda(tipoEntidade, entidade, quantidade, itemEstoqueJaReservado, out mensagemInconsistencia, VendaAtual);
        }

        /// <summary>
        /// Valida a quantidade conforme o tipo do autorizador.
        /// </summary>
        public static Boolean ValidarQuantidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, Object entidade, Double quantidade, Boolean itemEstoqueJaReservado, out String mensagemInconsistencia, Data.Venda venda)
        {
            // These defaults stay in effect for the fuel branches unless overwritten.
            // tipoGenericoItemVenda only appears in the trace log written when a quantity above
            // the configured maximum is confirmed.
            String siglaUnidadeMedida = "UN";
            String descricaoItemVenda = String.Empty;
            String tipoGenericoItemVenda = "abastecimento";
            mensagemInconsistencia = String.Empty;
            Int32 codigoItemVenda = 0;

            // Each typed variable receives the entity only when tipoEntidade matches it, so at
            // most one of them starts out non-null.
            Data.Produto produto = (tipoEntidade == TiposEntidadeItemVenda.ProdutoAvulso ? entidade as Data.Produto : null);
            Data.ComboMix combo = (tipoEntidade == TiposEntidadeItemVenda.ComboMix ? entidade as Data.ComboMix : null);
            Data.Servico servico = (tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null);
            Data.Bico bico = (tipoEntidade == TiposEntidadeItemVenda.Bico ? entidade as Data.Bico : null);
            AbastecimentoPendente abastecimentoPendente = (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente ? entidade as AbastecimentoPendente : null);
            Data.Combustivel combustivel = null;

            // For a nozzle, the tank's fuel takes priority. A tank holding a product instead sets
            // produto, so validation follows the product rules; pending fuelings are resolved the
            // same way.
            if (tipoEntidade == TiposEntidadeItemVenda.Bico)
            {
                if (bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0)
                    combustivel = bico.Tanque.Combustivel;
                else if (bico.Tanque.Produto != null && bico.Tanque.Produto.Id > 0)
                    produto = bico.Tanque.Produto;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
            {
                if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimentoPendente))
                    combustivel = abastecimentoPendente.Combustivel;
                else if (Abastecimento.AbastecimentoPendenteContemProduto(abastecimentoPendente))
                    produto = abastecimentoPendente.Produto;
            }

            // Each entry is one stock unit to check, carrying its own quantity, unit and
            // description.
            IList<DadosEntidadeValidar> lstDadosEntidadeValidar = new List<DadosEntidadeValidar>();

            if (produto != null)
            {
                tipoGenericoItemVenda = "produto";
                descricaoItemVenda = produto.Descricao;
                codigoItemVenda = produto.Id;
                siglaUnidadeMedida = produto.SiglaUnidadeMedida;

                // For a kit, each component is added with the sold quantity multiplied by its
                // component quantity. For example, 3 kits with a component quantity of 2 means 6
                // units of that component are checked, while the kit itself is never added.
                if (produto.TipoKitProdutos != TiposKitProdutos.NaoUtilizado && produto.QuantidadeComponentes > 0)
                {
                    List<Componente> lstComponente = Produto.RecuperarComponentes(entidade as Data.Produto);

                    if (!Util.IsNullOrEmpty(lstComponente))
                    {
                        foreach (Componente componente in lstComponente)
                        {
                            lstDadosEntidadeValidar.Add(new DadosEntidadeValidar(componente.ProdutoComponente, tipoEntidade, componente.ProdutoComponente.Id,
                                componente.ProdutoComponente.Descricao, componente.ProdutoComponente.SiglaUnidadeMedida, quantidade * componente.Quantidade));
                        }
                    }
                }
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                tipoGenericoItemVenda = "serviço";
                descricaoItemVenda = (entidade as Data.Servico).Descricao;
                codigoItemVenda = (entidade as Data.Servico).Id;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Bico)
            {
                // Description, ID and unit for a nozzle come from the tank's fuel and its type.
                descricaoItemVenda = (entidade as Data.Bico).Tanque.Combustivel.Descricao;
                codigoItemVenda = (entidade as Data.Bico).Tanque.Combustivel.Id;
                siglaUnidadeMedida = (entidade as Data.Bico).Tanque.Combustivel.Tipo.SiglaUnidadeMedida;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
            {
                descricaoItemVenda = (entidade as AbastecimentoPendente).Combustivel.Descricao;
                codigoItemVenda = (entidade as AbastecimentoPendente).Combustivel.Id;
                siglaUnidadeMedida = (entidade as AbastecimentoPendente).Combustivel.Tipo.SiglaUnidadeMedida;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.ComboMix)
            {
                // Every group item with a positive quantity is added as a ProdutoAvulso with its
                // quantity multiplied, so 2 combos with an item quantity of 1.5 check 3 units.
                // produto is reset after each item, so it is null after the loop.
                tipoGenericoItemVenda = "combo";
                descricaoItemVenda = combo.Descricao;
                codigoItemVenda = combo.Id;
                siglaUnidadeMedida = "UN";

                foreach (ComboGrupo grupo in combo.Grupos)
                {
                    foreach (ComboGrupoItem item in grupo.Itens)
                    {
                        if (item.Quantidade > 0)
                        {
                            produto = item.Produto;
                            lstDadosEntidadeValidar.Add(new DadosEntidadeValidar(produto, TiposEntidadeItemVenda.ProdutoAvulso, item.Produto.Id, produto.Descricao, produto.SiglaUnidadeMedida, quantidade * item.Quantidade));
                            produto = null;
                        }
                    }
                }
            }

            // Adds the entity itself when it is neither a product nor a combo (service, fuel), or
            // when it is a product whose components were not listed above. A product resolved from
            // a tank or pending fueling is added as a ProdutoAvulso with its product object.
            if ((produto == null && combo == null) || (produto != null && lstDadosEntidadeValidar.Count == 0))
            {
                lstDadosEntidadeValidar.Add(
                    new DadosEntidadeValidar(produto != null ? produto : entidade, produto != null ? TiposEntidadeItemVenda.ProdutoAvulso : tipoEntidade, codigoItemVenda, descricaoItemVenda, siglaUnidadeMedida, quantidade)
                );
            }

            //Verifica se o mesmo item para a validação já foi validado anteriormente. Se sim, então ele já está apto para inclusão na venda, não precisa revalidar,
            //evitando o consumo de um tempo extra de processamento do autorizador.
            if (venda != null && dadosUltimoItemVendaValidado.TipoEntidade == tipoEntidade && dadosUltimoItemVendaValidado.IdEntidade == codigoItemVenda
                && dadosUltimoItemVendaValidado.NumeroItem == venda.Itens.Count + 1 && dadosUltimoItemVendaValidado.QuantidadeValidada == quantidade
                && dadosUltimoItemVendaValidado.IdVenda == venda.Id && DateTime.Now.Subtract(dadosUltimoItemVendaValidado.HoraValidacao).TotalSeconds < 5) //Esse intervalo está como "por garantia, apenas". Aumentar, caso necessário.
            {
                // The shortcut needs the same entity type, id, next item number (Itens.Count + 1),
                // quantity and sale id, all within 5 seconds of the last success. It skips every
                // check below, including range and stock. For example, item 4 of sale 120
                // validated at 2 units passes instantly if re-checked 3 seconds later, but not
                // once item 4 is added, since the item number then becomes 5.
                return true;
            }
            if (quantidade <= 0) //Quantidade 0 não é válida.
            {
                mensagemInconsistencia = "A quantidade deve ser maior que 0 (zero)";
                // The message is never empty here, so this always logs when running the POS WiFi
                // application; every failure below follows the same pattern.
                if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                }
                return false;
            }
            else if (quantidade > 9999.999) //10 mil no limite.
            {
                // The upper bound is 9999.999, so 9999.999 passes and 10000 fails. Nozzles get a
                // message that includes the fuel units.
                if (tipoEntidade == TiposEntidadeItemVenda.Bico)
                    mensagemInconsistencia = "A quantidade do combustível deve ser menor que 10000 (dez mil) LT/M3";
                else
                    mensagemInconsistencia = "A quantidade deve ser menor que 10000 (dez mil)";
                if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                }
                return false;
            }

            // The quantity is compared with itself truncated to zero decimals, so only quantities
            // with a fractional part enter this block.
            if (quantidade > Util.TruncarValor(quantidade, 0)) //Se quantidade possui alguma parte fracionária.
            {
                // Because && binds tighter than ||, any service with a fractional quantity fails,
                // while a product fails only when QuantidadeFracionada is false. Combos and fuels
                // pass this rule.
                if (servico != null || produto != null && !produto.QuantidadeFracionada)
                {
                    mensagemInconsistencia = String.Format("{0} - {1}\r\n\r\nA quantidade desse {2} deve ser inteira (não pode conter casas decimais).", codigoItemVenda, descricaoItemVenda,
                        produto != null ? "produto" : "serviço");
                    if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                    }
                    return false;
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Bico && quantidade > Util.TruncarValor(quantidade, 3)) //Não inclui TiposEntidadeItemVenda.AbastecimentoPendente para quem não desejar a digitação de um abastecimento feito como se fosse via bico (podendo ser ignorado pelo atendente sua digitação e o mesmo simplesmente e corretamente registrar um produto de litragem fracionada no caixa).
                {
                    // Only the nozzle path limits fuel to three decimals. Pending fuelings and
                    // fractional products reach the later checks unchanged.
                    mensagemInconsistencia = String.Format("A quantidade do combustível deve conter no máximo 3 (três) casas decimais.");
                    if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                    }
                    return false;
                }
            }

            // The configured maximum applies only to products, services and combos, and not on the
            // POS WiFi application; a value of 0 disables it. With a maximum of 50 and a quantity
            // of 60 the user is asked to confirm. Declining returns false with an empty message,
            // while confirming writes a trace log and continues.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi && (produto != null || servico != null || combo != null))
            {
                Int32 qtdMaxProdServ = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeMaximaProdServ));
                if (qtdMaxProdServ > 0 && quantidade > qtdMaxProdServ)
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Confirma a quantidade informada ({0} {1})?", quantidade, siglaUnidadeMedida), TiposMensagem.Question))
                        return false;

                    Util.GerarLog(TiposLog.Trace, String.Format("Foi confirmada pelo usuário a venda de {0} {1} do {2} com ID {3}", quantidade, siglaUnidadeMedida, tipoGenericoItemVenda, codigoItemVenda));
                }
            }

            // For agricultural machine sales with a customer, fuel is capped by customer parameter
            // 96 rounded to three decimals. With a cap of 200 and 150 already in the sale, adding
            // 60 gives 210 and is rejected, while adding 50 gives exactly 200 and is allowed.
            if (venda != null && venda.AbastecendoMaquinaAgricola && venda.Cliente != null && (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente || tipoEntidade == TiposEntidadeItemVenda.Bico))
            {
                Double qtdMaxRestrita = Math.Round(Util.ToDouble(venda.Cliente.LerParametro(96)), 3);
                Double qtdTotalCombustivelVenda = Venda.ObterQuantidadeTotalCombustiveisVenda(venda);

                if (Math.Round(qtdTotalCombustivelVenda + quantidade, 3) > qtdMaxRestrita)
                {
                    mensagemInconsistencia = String.Format("A quantidade máxima de combustíveis permitida nesta venda é de {0:#,###.###} litro(s), para o enchimento de galões ou abastecimento de máquinas, pois não foi informada a placa de um veículo cadastrado.", qtdMaxRestrita);
                    if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                    }
                    return false;
                }
            }

            // Each stock unit is checked in order, and the first failure returns false with its
            // message.
            foreach (DadosEntidadeValidar d in lstDadosEntidadeValidar)
            {
                // When the product is flagged for insufficient stock checks and both shelf
                // profiles are "s", the stock location is looked up for the attendant of
                // DadosProximoItemVenda. If one is found, stock is checked there regardless of the
                // general stock settings.
                Boolean reservarEstoqueProdutoPrateleira = false;

                if (d.TipoEntidade == TiposEntidadeItemVenda.ProdutoAvulso && d.Produto.VerificarEstoqueInsuficiente &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LerLocalEstoqueReferenteProdutoAtendente) == "s" &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlarProdutosEmPrateleiras) == "s")
                {
                    d.EstoqueProdutoLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(d.Produto, DadosProximoItemVenda != null ? DadosProximoItemVenda.Atendente : null);

                    if (d.EstoqueProdutoLocal != null)
                        reservarEstoqueProdutoPrateleira = true;
                }

                // Without a shelf location, fuel is checked when its profile is "s", PafEcfGeral
                // is set or the UF is "MS". Products are checked when flagged with
                // ModoControleEstoque "s" or under PafEcfGeral; services and combos are never
                // checked.
                if (!reservarEstoqueProdutoPrateleira)
                {
                    Boolean verificarEstoque = false;

                    if (d.TipoEntidade == TiposEntidadeItemVenda.Bico || d.TipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
                        verificarEstoque = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VerificarEstoqueCombustiveis) == "s" || CacheDados.PafEcfGeral || Sistema.Registro.UF == "MS";
                    else if (d.TipoEntidade == TiposEntidadeItemVenda.ProdutoAvulso)
                        verificarEstoque = (d.Produto.VerificarEstoqueInsuficiente && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModoControleEstoque) == "s") || CacheDados.PafEcfGeral;

                    if (!verificarEstoque)
                        continue; //Não verifica o estoque desse item pela configuração parametrizada do perfil lógico correspondente.
                }

                if (d.TipoEntidade == TiposEntidadeItemVenda.Bico && d.Bico != null && d.Bico.Tanque.Combustivel.Tipo.Id == (Int32)TiposCombustiveis.Outros)
                    continue; //Não verifica o estoque desse combustível, pois ele está desagrupado do mix e é um combustível "vendido mais caro" que os outros simplesmente
                if (d.TipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente && d.AbastecimentoPendente != null && d.AbastecimentoPendente.Combustivel.Tipo.Id == (Int32)TiposCombustiveis.Outros)
                    continue; //Não verifica o estoque desse combustível, pois ele está desagrupado do mix e é um combustível "vendido mais caro" que os outros simplesmente

                //Validação do estoque do tanque de combustível dentro da sua capacidade
                Data.Bico bicoAtual = (d.Bico ?? (d.AbastecimentoPendente != null ? d.AbastecimentoPendente.Bico : null));

                // The nozzle comes from the entry itself or from the pending fueling. The tank
                // capacity check runs only for UF "MS" or PafEcfGeral, reloading the nozzle by id
                // when its tank navigation is incomplete or when on POS WiFi.
                if ((Sistema.Registro.UF == "MS" || CacheDados.PafEcfGeral) && bicoAtual != null)
                {
                    if (bicoAtual.Tanque == null || bicoAtual.Tanque.Tipo == null || bicoAtual.Tanque.Combustivel == null || CacheDados.ExecutandoAplicativoPOSWiFi)
                        bicoAtual = Bico.RecuperarPorId(bicoAtual.Id); //Navigation de bicos x tanques x tipo x combustivel

                    Double dbl1 = 0;
                    Double dbl2 = 0;

                    // The two out values are the current stock and the tank capacity, used only to
                    // build the message.
                    if (!EstoqueTanqueCombustivel.ValidarEstoqueDentroLimiteTanque(bicoAtual, out dbl1, out dbl2))
                    {
                        mensagemInconsistencia = String.Format("Tanque {0} - {1}\r\n\r\nO estoque de combustível desse tanque está superior à sua capacidade.\r\nPor favor, resolva essa inconsistência.\r\n\r\nEstoque atual: {2}\r\nCapacidade do tanque: {3}",
                                                                    bicoAtual.Tanque.Id, bicoAtual.Tanque.Combustivel.Descricao, dbl1.ToString() + " " + d.SiglaUnidadeMedida, dbl2.ToString() + " " + d.SiglaUnidadeMedida);
                        if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                        }
                        return false;
                    }
                }

                Double estoqueAtual = 0;

                // Availability takes the reservation flag and any shelf location into account, and
                // estoqueAtual is filled for the message.
                if (!Venda.ValidarDisponibilidadeEstoque(d.TipoEntidade, d.Entidade, d.IdEntidade, d.Quantidade, venda, bicoAtual, d.AbastecimentoPendente, itemEstoqueJaReservado, d.EstoqueProdutoLocal, out estoqueAtual))
                {
                    String localEstoque = String.Empty;

                    if (d.EstoqueProdutoLocal != null)
                    {
                        localEstoque = " na prateleira/cobertura ";

                        if (d.EstoqueProdutoLocal.LocalEstoque != null && d.EstoqueProdutoLocal.LocalEstoque.Descricao != null)
                            localEstoque += d.EstoqueProdutoLocal.LocalEstoque.Descricao;
                    }

                    // For products, the current stock line is shown only when the ControlarEstoque
                    // profile contains "EST", and a null profile hides it. Fuels always show it.
                    Boolean exibirTextoEstoqueAtual = true;

                    if (d.TipoEntidade == TiposEntidadeItemVenda.ProdutoAvulso)
                    {
                        String combinacaoPerfis = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlarEstoque);

                        if (combinacaoPerfis == null || !combinacaoPerfis.Contains("EST"))
                            exibirTextoEstoqueAtual = false;
                    }

                    mensagemInconsistencia = d.IdEntidade + " - " + d.Descricao + "\r\n\r\nSaldo em estoque insuficiente" + localEstoque + (exibirTextoEstoqueAtual ? "\r\nEstoque atual: " + estoqueAtual.ToString() + " " + d.SiglaUnidadeMedida : String.Empty); ;
                    if (CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(mensagemInconsistencia))
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/ValidarQuantidadeItemVenda - " + mensagemInconsistencia);
                    }
                    return false;
                }
            }

            // Records this success for the repeat shortcut. With a null sale both ids are 0, but
            // the shortcut requires a sale, so such a record never matches.
            dadosUltimoItemVendaValidado.TipoEntidade = tipoEntidade;
            dadosUltimoItemVendaValidado.IdEntidade = codigoItemVenda;
            dadosUltimoItemVendaValidado.IdVenda = venda != null ? venda.Id : 0;
            dadosUltimoItemVendaValidado.NumeroItem = venda != null ? venda.Itens.Count + 1 : 0;
            dadosUltimoItemVendaValidado.QuantidadeValidada = quantidade;
            dadosUltimoItemVendaValidado.HoraValidacao = DateTime.Now;

            return true;
        }

        /// <summary>
        /// Valida o preço conforme o tipo do autorizador.
        /// </summary>
        public static Boolean ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda tipoEntidade, Object entidade, Double precoUnitario, Double precoCustoCombustivel, out String mensagemInconsistencia, out TipoInconsistencia tipoInconsistencia)
        {
            // Validates against VendaAtual and returns the inconsistency type to the caller.
            return ValidarPrecoUnitarioItemVenda(tipoEntidade, entidade, precoUnitario, precoCustoCombustivel, out mensagemInconsistencia, VendaAtual, out tipoInconsistencia);
        }

        /// <summary>
        /// Valida o preço conforme o tipo do autorizador.
        /// </summary>
        public static Boolean ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda tipoEntidade, Object entidade, Double precoUnitario, Double precoCustoCombustivel, out String mensagemInconsistencia, Data.Venda venda)
        {
            // The out argument overwrites this initial value, and the resulting type is discarded;
            // only the flag and the message reach the caller.
            TipoInconsistencia tipoInconsistencia = TipoInconsistencia.ConsistenciaPrecoProdutoAVendaMenorQueCustoReposicao;
            return ValidarPrecoUnitarioItemVenda(tipoEntidade, entidade, precoUnitario, precoCustoCombustivel, out mensagemInconsistencia, venda, out tipoInconsistencia);
        }

        #endregion Métodos
    }
}
