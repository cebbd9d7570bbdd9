/*
 * Validates the quantity and the unit price that a PDV item is about to be launched with,
 * returning false with an explanatory message at the first rule broken. Quantity validation first
 * resolves the entity's description, id and unit, expanding a kit into its components. It then
 * checks bounds, decimals, a user confirmation threshold, a per-sale fuel ceiling and finally
 * stock for each entity to validate. A successful quantity check is recorded in shared state, so
 * an identical request for the same sale and item position within five seconds returns true at
 * once. The short price overload supplies VendaAtual as the sale and delegates to the full one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe para manipular os dados do PDV.
    /// </summary>
    public static partial class PDV
    {
        #region Métodos Estáticos

        /// <summary>
        /// Verifica se a quantidade informada está de acordo com as regras para lançamento no PDV, inclusive quanto à disponibilidade em estoque.
        /// </summary>
        /// <param name="tipoEntidade">Tipo da entidade do item de venda.</param>
        /// <param name="entidade">Referência para a entidade do item de venda.</param>
        /// <param name="quantidade">Quantidade do item.</param>
        /// <param name="itemEstoqueJaReservado">True para indicar que o estoque do item já foi reservado.</param>
        /// <param name="mensagemInconsistencia">Mensagem de inconsistência, caso encontrado.</param>
        /// <param name="venda">Venda na qual o item será inserido.</param>
        /// <returns>True para indicar que a quantidade do item é válida.</returns>
        public static bool ValidarQuantidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double quantidade, bool itemEstoqueJaReservado, out string mensagemInconsistencia, Data.Venda venda)
        {
            // These are defaults for the branches below that don't override them: bicos and
            // pending fuelings keep "abastecimento" as the type description, and services keep
            // "UN" as the unit.
            string siglaUnidadeMedida = "UN";
            string descricao = string.Empty;
            string descricaoTipoEntidade = "abastecimento";
            mensagemInconsistencia = string.Empty;
            int idEntidade = 0;

            // produto is null for any other entity type, and later code reads it only when
            // tipoEntidade is Produto.
            Data.Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            // Holds one entry per entity whose stock must be checked, which is either the
            // components of a kit or the item itself.
            IList<DadosEntidadeValidar> entidadesValidar = new List<DadosEntidadeValidar>();

            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                descricaoTipoEntidade = "produto";
                descricao = produto.Descricao;
                idEntidade = produto.Id;
                siglaUnidadeMedida = produto.SiglaUnidadeMedida;

                // Em um kit, são validados os componentes no lugar do próprio produto
                if (produto.TipoKitProdutos != TiposKitProdutos.Nenhum && produto.QuantidadeComponentes > 0)
                {
                    List<Data.Componente> componentes = Produto.RecuperarComponentes(produto);
                    // If no components come back, the list stays empty and the product itself is
                    // validated further down.
                    if (!Util.IsNullOrEmpty(componentes))
                    {
                        foreach (Data.Componente componente in componentes)
                        {
                            Data.Produto produtoComponente = componente.ProdutoComponente;
                            // Each component's quantity is scaled by the item quantity; for
                            // example, 3 kits of a component used 2 per kit gives 6 to validate
                            // for that component.
                            entidadesValidar.Add(new DadosEntidadeValidar(produtoComponente, tipoEntidade, produtoComponente.Id, produtoComponente.Descricao, produtoComponente.SiglaUnidadeMedida, quantidade * componente.Quantidade));
                        }
                    }
                }
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                Data.Servico servico = entidade as Data.Servico;
                descricaoTipoEntidade = "serviço";
                descricao = servico.Descricao;
                idEntidade = servico.Id;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Bico)
            {
                // For a bico, the identity, description and unit come from the fuel of its tank,
                // so idEntidade is the fuel's id rather than the bico's.
                Data.Bico bicoEntidade = entidade as Data.Bico;
                descricao = bicoEntidade.Tanque.Combustivel.Descricao;
                idEntidade = bicoEntidade.Tanque.Combustivel.Id;
                siglaUnidadeMedida = bicoEntidade.Tanque.Combustivel.Tipo.SiglaUnidadeMedida;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
            {
                // A pending fueling likewise takes its identity, description and unit from its
                // fuel, read directly from the fueling.
                Data.AbastecimentoPendente abastecimentoPendente = entidade as Data.AbastecimentoPendente;
                descricao = abastecimentoPendente.Combustivel.Descricao;
                idEntidade = abastecimentoPendente.Combustivel.Id;
                siglaUnidadeMedida = abastecimentoPendente.Combustivel.Tipo.SiglaUnidadeMedida;
            }

            // A product whose components were listed above validates only those components. Every
            // other entity, including a kit with no components, validates itself with the quantity
            // as given.
            if (tipoEntidade != TiposEntidadeItemVenda.Produto || entidadesValidar.Count == 0)
                entidadesValidar.Add(new DadosEntidadeValidar(entidade, tipoEntidade, idEntidade, descricao, siglaUnidadeMedida, quantidade));

            // O mesmo item validado há menos de 5 segundos não é validado novamente
            if (venda != null
                && dadosUltimoItemVendaValidado.TipoEntidade == tipoEntidade
                && dadosUltimoItemVendaValidado.IdEntidade == idEntidade
                && dadosUltimoItemVendaValidado.NumeroItem == venda.Itens.Count + 1
                && dadosUltimoItemVendaValidado.QuantidadeValidada == quantidade
                && dadosUltimoItemVendaValidado.IdVenda == venda.Id
                && DateTime.Now.Subtract(dadosUltimoItemVendaValidado.HoraValidacao).TotalSeconds < 5)
            {
                // This skips every remaining check, stock included. The item position compared is
                // venda.Itens.Count + 1, the item about to be added, so once that item is added
                // the count moves and the shortcut stops matching. Without a sale the shortcut is
                // never taken.
                return true;
            }

            // The range checks run after the shortcut; the upper bound is 9999.999, so 10000 fails
            // while 9999.999 passes.
            if (quantidade <= 0)
            {
                mensagemInconsistencia = "A quantidade deve ser maior que 0 (zero)";
                return false;
            }
            else if (quantidade > 9999.999)
            {
                mensagemInconsistencia = tipoEntidade == TiposEntidadeItemVenda.Bico ? "A quantidade do combustível deve ser menor que 10000 (dez mil) LT/M3" : "A quantidade deve ser menor que 10000 (dez mil)";
                return false;
            }

            // A fractional part is detected by comparing the value with itself truncated to zero
            // decimals; for example, 2.5 > 2 counts as fractional, while 2.0 does not.
            if (quantidade > Util.TruncarValor(quantidade, 0))
            {
                // Services always, and products without QuantidadeFracionada, must be whole;
                // pending fuelings and fractional products accept any decimals here.
                if (tipoEntidade == TiposEntidadeItemVenda.Servico || (tipoEntidade == TiposEntidadeItemVenda.Produto && !produto.QuantidadeFracionada))
                {
                    mensagemInconsistencia = string.Format("{0} - {1}\r\n\r\nA quantidade desse {2} deve ser inteira (não pode conter casas decimais).", idEntidade, descricao, tipoEntidade == TiposEntidadeItemVenda.Produto ? "produto" : "serviço");
                    return false;
                }

                // For bicos, 10.1234 truncated to 3 places is 10.123, which is smaller, so it is
                // rejected; 10.123 passes.
                if (tipoEntidade == TiposEntidadeItemVenda.Bico && quantidade > Util.TruncarValor(quantidade, 3))
                {
                    mensagemInconsistencia = "A quantidade do combustível deve conter no máximo 3 (três) casas decimais.";
                    return false;
                }
            }

            if (tipoEntidade == TiposEntidadeItemVenda.Produto || tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                // The profile value is converted to an int, and zero disables the confirmation
                // altogether.
                int quantidadeMaximaSemConfirmacao = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeMaximaSemConfirmacao));
                if (quantidadeMaximaSemConfirmacao > 0 && quantidade > quantidadeMaximaSemConfirmacao)
                {
                    // Declining returns false with mensagemInconsistencia still empty, so the
                    // caller receives no message for this case; a confirmed quantity is logged.
                    if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Confirma a quantidade informada ({0} {1})?", quantidade, siglaUnidadeMedida), TiposMensagem.Pergunta))
                        return false;

                    Util.GerarLog(TiposLog.Informacao, string.Format("Foi confirmada pelo usuário a venda de {0} {1} do {2} com ID {3}", quantidade, siglaUnidadeMedida, descricaoTipoEntidade, idEntidade));
                }
            }

            if (venda != null && venda.AbastecendoMaquinaAgricola && venda.Cliente != null
                && (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente || tipoEntidade == TiposEntidadeItemVenda.Bico))
            {
                // The ceiling is client parameter 96, rounded to 3 decimals, and it applies only
                // to fuel items in a sale flagged for agricultural machines that has a client.
                double quantidadeMaximaCombustiveis = Math.Round(Util.ToDouble(venda.Cliente.LerParametro(96)), 3);
                // The fuel already in the sale is added to the new quantity; for example, a
                // ceiling of 200 with 150 already sold and 60 requested gives 210, which is
                // rejected. Rounding both sides to 3 places keeps floating-point noise from
                // deciding the boundary.
                if (Math.Round(Venda.ObterQuantidadeTotalCombustiveisVenda(venda) + quantidade, 3) > quantidadeMaximaCombustiveis)
                {
                    mensagemInconsistencia = string.Format("A quantidade máxima de combustíveis permitida nesta venda é de {0:#,###.###} litro(s), para o enchimento de galões ou abastecimento de máquinas, pois não foi informada a placa de um veículo cadastrado.", quantidadeMaximaCombustiveis);
                    return false;
                }
            }

            // Each entity is checked in turn and the first failure returns, so a kit fails if any
            // one component lacks stock.
            foreach (DadosEntidadeValidar dados in entidadesValidar)
            {
                bool verificarEstoque = false;

                // Estoque controlado por local (prateleira/cobertura) do atendente
                if (dados.TipoEntidade == TiposEntidadeItemVenda.Produto
                    && dados.Produto.VerificarEstoqueInsuficiente
                    && Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarLocaisEstoque) == "s"
                    && Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VerificarEstoqueLocalAtendente) == "s")
                {
                    // The stock location is looked up for the attendant of DadosProximoItemVenda,
                    // or with a null attendant when there is no next-item data. When a location is
                    // found, the stock check is forced on and that location is passed to the
                    // availability check.
                    dados.EstoqueProdutoLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(dados.Produto, DadosProximoItemVenda != null ? DadosProximoItemVenda.Atendente : null);
                    if (dados.EstoqueProdutoLocal != null)
                        verificarEstoque = true;
                }

                if (!verificarEstoque)
                {
                    bool combustivel = dados.TipoEntidade == TiposEntidadeItemVenda.Bico || dados.TipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente;

                    // Otherwise, fuel is checked when the fuel-stock profile is "s", when
                    // PafEcfGeral is set, or when Sistema.Registro.UF is "MS". Products are
                    // checked when flagged and the product-stock profile is "s", or whenever
                    // PafEcfGeral is set. Services never reach a stock check.
                    verificarEstoque = (combustivel && (Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VerificarEstoqueCombustiveis) == "s" || Data.CacheDados.PafEcfGeral || Sistema.Registro.UF == "MS"))
                        || (dados.TipoEntidade == TiposEntidadeItemVenda.Produto && ((dados.Produto.VerificarEstoqueInsuficiente && Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VerificarEstoqueProdutos) == "s") || Data.CacheDados.PafEcfGeral));
                }

                if (!verificarEstoque)
                    continue;

                // Fuels whose type id is 4 skip the stock checks entirely.
                bool combustivelTipoSemEstoque = (dados.TipoEntidade == TiposEntidadeItemVenda.Bico && dados.Bico != null && dados.Bico.Tanque.Combustivel.Tipo.Id == 4)
                    || (dados.TipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente && dados.AbastecimentoPendente != null && dados.AbastecimentoPendente.Combustivel.Tipo.Id == 4);

                if (combustivelTipoSemEstoque)
                    continue;

                // The bico comes either from the entity or from the pending fueling, and it stays
                // null for products.
                Data.Bico bico = dados.Bico ?? (dados.AbastecimentoPendente != null ? dados.AbastecimentoPendente.Bico : null);

                // Under PafEcfGeral or UF "MS", the tank's stock must not already exceed its
                // capacity before any quantity is validated against it.
                if ((Data.CacheDados.PafEcfGeral || Sistema.Registro.UF == "MS") && bico != null)
                {
                    // The bico is reloaded by id when its tank, tank type or fuel isn't loaded,
                    // because the capacity check and the message below read them.
                    if (bico.Tanque == null || bico.Tanque.Tipo == null || bico.Tanque.Combustivel == null)
                        bico = Bico.RecuperarPorId(bico.Id);

                    double estoqueAtualTanque = 0;
                    double capacidadeTanque = 0;
                    if (!EstoqueTanqueCombustivel.ValidarEstoqueDentroLimiteTanque(bico, out estoqueAtualTanque, out capacidadeTanque))
                    {
                        mensagemInconsistencia = string.Format("Tanque {0} - {1}\r\n\r\nO estoque de combustível desse tanque está superior à sua capacidade.\r\nPor favor, resolva essa inconsistência.\r\n\r\nEstoque atual: {2}\r\nCapacidade do tanque: {3}",
                            bico.Tanque.Id, bico.Tanque.Combustivel.Descricao, estoqueAtualTanque + " " + dados.SiglaUnidadeMedida, capacidadeTanque + " " + dados.SiglaUnidadeMedida);
                        return false;
                    }
                }

                double estoqueAtual;
                // The reservation flag and the attendant's location are passed through, and
                // estoqueAtual receives the balance that is reported back for the message.
                if (!Venda.ValidarDisponibilidadeEstoque(dados.TipoEntidade, dados.Entidade, dados.IdEntidade, dados.Quantidade, venda, bico, dados.AbastecimentoPendente, itemEstoqueJaReservado, dados.EstoqueProdutoLocal, out estoqueAtual))
                {
                    string descricaoLocalEstoque = string.Empty;
                    if (dados.EstoqueProdutoLocal != null)
                    {
                        // When a shelf location was used, the message names it, adding its
                        // description when one is present.
                        descricaoLocalEstoque = " na prateleira/cobertura ";
                        if (dados.EstoqueProdutoLocal.LocalEstoque != null && dados.EstoqueProdutoLocal.LocalEstoque.Descricao != null)
                            descricaoLocalEstoque += dados.EstoqueProdutoLocal.LocalEstoque.Descricao;
                    }

                    bool exibirEstoqueAtual = true;
                    if (dados.TipoEntidade == TiposEntidadeItemVenda.Produto)
                    {
                        // For products, the current balance is shown only when the profile of
                        // displayed product information contains "EST"; for fuels it is always
                        // shown.
                        string informacoesExibidas = Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.InformacoesExibidasProduto);
                        if (informacoesExibidas == null || !informacoesExibidas.Contains("EST"))
                            exibirEstoqueAtual = false;
                    }

                    // The message is built from the entity being checked, so for a kit it names
                    // the failing component rather than the kit.
                    mensagemInconsistencia = dados.IdEntidade + " - " + dados.Descricao + "\r\n\r\nSaldo em estoque insuficiente" + descricaoLocalEstoque
                        + (exibirEstoqueAtual ? "\r\nEstoque atual: " + estoqueAtual + " " + dados.SiglaUnidadeMedida : string.Empty);
                    return false;
                }
            }

            // The request is recorded only on full success, keyed by the item itself rather than
            // its components, so that the shortcut above can match a repeat. IdVenda and
            // NumeroItem are 0 without a sale, but the shortcut requires a sale anyway.
            dadosUltimoItemVendaValidado.TipoEntidade = tipoEntidade;
            dadosUltimoItemVendaValidado.IdEntidade = idEntidade;
            dadosUltimoItemVendaValidado.IdVenda = venda != null ? venda.Id : 0;
            dadosUltimoItemVendaValidado.NumeroItem = venda != null ? venda.Itens.Count + 1 : 0;
            dadosUltimoItemVendaValidado.QuantidadeValidada = quantidade;
            dadosUltimoItemVendaValidado.HoraValidacao = DateTime.Now;

            return true;
        }

        /// <summary>
        /// Verifica se o preço unitário informado está de acordo com as regras para lançamento no PDV.
        /// </summary>
        /// <param name="tipoEntidade">Tipo da entidade do item de venda.</param>
        /// <param name="entidade">Referência para a entidade do item de venda.</param>
        /// <param name="precoUnitario">Preço unitário do item.</param>
        /// <param name="precoCustoCombustivel">Preço de custo do combustível (somente se a entidade for um bico).</param>
        /// <param name="mensagemInconsistencia">Mensagem de inconsistência, caso encontrado.</param>
        /// <returns>True para indicar que o preço do item é válido.</returns>
        public static bool ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double precoUnitario, double precoCustoCombustivel, out string mensagemInconsistencia)
        {
            // VendaAtual is always used as the sale, so this overload can't target any other sale.
            return ValidarPrecoUnitarioItemVenda(tipoEntidade, entidade, precoUnitario, precoCustoCombustivel, out mensagemInconsistencia, VendaAtual);
        }

        /// <summary>
        /// Verifica se o preço unitário informado está de acordo com as regras para lançamento no PDV.
        /// </summary>
        /// <param name="tipoEntidade">Tipo da entidade do item de venda.</param>
        /// <param name="entidade">Referência para a entidade do item de venda.</param>
        /// <param name="precoUnitario">Preço unitário do item.</param>
        /// <param name="precoCustoCombustivel">Preço de custo do combustível (somente se a entidade for um bico).</param>
        /// <param name="mensagemInconsistencia">Mensagem de inconsistência, caso encontrado.</param>
        /// <param name="venda">Referência para a venda.</param>
        /// <returns>True para indicar que o preço do item é válido.</returns>
        public static bool ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double precoUnitario, double precoCustoCombustivel, out string mensagemInconsistencia, Data.Venda venda)
        {
            mensagemInconsistencia = string.Empty;
            
            // Each cast yields null unless tipoEntidade matches, so for a pending fueling all
            // three stay null.
            Data.Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            Data.Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null;
            Data.Bico bico = tipoEntidade == TiposEntidadeItemVenda.Bico ? entidade as Data.Bico : null;

            int idEntidade = 0;
            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                idEntidade = produto.Id;
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                idEntidade = servico.Id;
            else if (tipoEntidade == TiposEntidadeItemVenda.Bico)
                idEntidade = bico.Tanque.Combustivel.Id;

            // Zero and negative prices fail; when RegistrandoOperacaoPerdaOuConsumoProprio is set,
            // the message names the cost price instead of the unit price.
            if (precoUnitario <= 0)
            {
                mensagemInconsistencia = RegistrandoOperacaoPerdaOuConsumoProprio ? "O preço de custo deve ser maior que zero" : "O preço unitário deve ser maior que zero";
                return false;
            }
            else if (precoUnitario > 9999.999)
            {
                // The limit of 10000 is formatted with "c", which uses the current culture's
                // currency format.
                mensagemInconsistencia = string.Format("O preço unitário deve ser menor que {0} (dez mil reais)", 10000.ToString("c"));
                return false;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Bico || tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
            {
                // Only fuel items are compared with precoCustoCombustivel, and a price equal to
                // the cost passes; for products and services that parameter is ignored.
                if (precoUnitario < precoCustoCombustivel)
                {
                    mensagemInconsistencia = "O preço de venda do combustível não pode ser menor que seu preço de custo";
                    return false;
                }
            }

            return true;
        }

        #endregion Métodos Estáticos
    }
}
