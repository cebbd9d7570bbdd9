/*
 * Provides the terminal side of the sale flow. It turns a terminal identifier into the database ID
 * of its TerminalPOSTEF row and finds that terminal's most recent PreVendaTEF. For a customer's
 * tax ID, it works out how far a special price moves the total of an item or a pending fuel sale.
 * The terminal lookup shares the static ControladorPOSDTEF.Terminais cache, keyed by the trimmed
 * upper-case identifier, so each terminal is read or created in the database once per cache
 * lifetime. Both static overloads validate the CPF/CNPJ, locate the customer or partner, check the
 * PDV special-price rules, then return the rounded difference.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Net.Http;
using System.Windows.Input;
using Produto = Melnorel.RenlaZa.Data.Produto;
using Cliente = Melnorel.RenlaZa.Business.Cliente;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
using PDV = Melnorel.RenlaZa.Business.PDV;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Classe responsável pela integração entre os módulos que acontecem no POSDTEF e o projeto Melnorel.RenlaZa.POSWiFi.Business.
    /// </summary>
    public partial class InteracaoPOSDTEF
    {
        #region "Métodos"

        /// <summary>
        /// Obtém o número de cadastro do terminal POSTEF na tabela de terminais.
        /// </summary>
        /// <param name="terminal">Número do terminal</param>
        /// <returns></returns>
        private int obterNumeroTerminal(string terminal)
        {
            // -- identificamos a estação
            terminal = terminal.IsNullOrTrimEmpty() ? String.Empty : terminal.Trim().ToUpper();

            // -- caso não exista o terminal da estação em cache
            if (ControladorPOSDTEF.Terminais.ContainsKey(terminal)) // -- existe em cache
                return ControladorPOSDTEF.Terminais[terminal]; // -- retornamos o cache
            else // -- não existe em cache
            {
                // -- procuramos a configuração diretamente na tabela de configurações
                TerminalPOSTEF configuracao = Sistema.Sessao
                                            .QueryOver<TerminalPOSTEF>()
                                            .Where(x => x.Terminal == terminal)
                                            .Take(1).SingleOrDefault();

                // -- caso não exista
                if (configuracao == null)
                {
                    // -- criamos uma nova entrada
                    configuracao = new TerminalPOSTEF() { Terminal = terminal };

                    // -- salvamos
                    DAO.Salvar(configuracao);
                }

                // -- carregamos a configuração do banco de dados em cache
                ControladorPOSDTEF.Terminais.Add(terminal, configuracao.Id);

                // -- retornamos a configuração encontrada na tabela
                return configuracao.Id;
            }
        }

        /// <summary>
        /// Recupera a última pré-venda do om terminal especificado.
        /// </summary>
        /// <param name="numeroTerminal">Número do Terminal</param>
        /// <returns>Retorna a última <see cref="PreVendaTEF"/> do terminal especificado</returns>
        private PreVendaTEF obterUltimaPreVendaTEFPorTerminal(int numeroTerminal)
        {
            // The query fetches only the Id of this terminal's pre-sale with the highest Id and
            // takes that as the latest one. SingleOrDefault<int> yields 0 when the terminal has no
            // pre-sale, so the load below then runs with Id 0.
            int idUltimoRegistro = Sistema.Sessao.QueryOver<PreVendaTEF>()
                 .Where(p => p.NumeroTerminal == numeroTerminal)
                 .OrderBy(p => p.Id).Desc
                 .Select(p => p.Id)
                 .Take(1).SingleOrDefault<int>();

            // The full PreVendaTEF is loaded separately through DAO.RecuperarUnico using the Id
            // picked above; the ordered query itself returns only that single column.
            return DAO.RecuperarUnico<PreVendaTEF>(idUltimoRegistro);
        }

        #endregion

        #region "Métodos Estáticos"

        /// <summary>
        /// Calcula o valor de desconto e acréscimo do preço do produto/serviço informado na venda para o desconto especial do cliente,
        /// caso o mesmo tenha desconto.
        /// </summary>
        /// <param name="cpfCnpjCliente">CPF/CNPJ do cliente</param>
        /// <param name="produto">Produto</param>
        /// <param name="quantidade">Quantidade</param>
        /// <param name="preco">Preço</param>
        /// <param name="descontoAcrescimoPrecoEspecial">Desconto/Acréscimo</param>
        /// <param name="tiposDescontoAcrescimo">Tipo de desconto ou acréscimo</param>
        /// <param name="precoEspecialCliente">Preço especial do cliente</param>
        /// <returns>Retorna se o cliente possui desconto ou acréscimo para realizar o calculo</returns>
        public static Boolean AplicarDescontoAcrescimoClienteEspecial(
            String cpfCnpjCliente, Produto produto, Double quantidade, Double preco, out Double descontoAcrescimoPrecoEspecial,
            out TiposDescontoAcrescimo tiposDescontoAcrescimo, out Double precoEspecialCliente)
        {
            // -- variáveis de retorno
            tiposDescontoAcrescimo = TiposDescontoAcrescimo.SemDescontoAcrescimoCondicional;
            // Every out value starts in its neutral state: no conditional discount, zero
            // difference and zero special price. Each early return of false leaves them as set
            // here, so a blank or invalid CPF/CNPJ, an unknown, inactive or blocked person, or a
            // missing special price all give the caller zeros.
            descontoAcrescimoPrecoEspecial = 0;
            // A special price of 0 is also the signal, further down, that PDV.ValidarPrecoEspecial
            // found no special price for this product, which ends the method with false.
            precoEspecialCliente = 0;

            // -- caso seja informado o CPF/CNPJ
            if (!cpfCnpjCliente.IsNullOrTrimEmpty() && (Util.CNPJValido(cpfCnpjCliente) || Util.CPFValido(cpfCnpjCliente)))
            {
                // -- localizamos o cliente ou conveniado
                LocalizarEntidadeEventArgs localizarEntidade = new LocalizarEntidadeEventArgs()
                {
                    // -- CPF Informado
                    CPF_CNPJ_Informado = cpfCnpjCliente,

                    // -- tecla para consulta
                    Tecla = Key.Return,
                    Texto = cpfCnpjCliente,
                    RealizandoConsultaClientePOSTEF = true
                };

                // -- localiza o cliente 
                Cliente.LocalizarEntidade(null, localizarEntidade, false);

                // -- variável de retorno
                Pessoa pessoa = localizarEntidade.Pessoa;

                // -- caso exista o cliente
                if (pessoa != null)
                {
                    // -- caso o cliente não permita consulta no formulário de venda
                    if (pessoa.LerParametro((int)ParametrosCliente.CONSULTANDO_EM_PDV) == "s")
                    {
                        // A located customer whose CONSULTANDO_EM_PDV parameter equals exactly
                        // lowercase "s" ends the lookup with false at once. This happens before
                        // the partner check below, so no conveniador pricing is applied in that
                        // case either.
                        pessoa = null;

                        // -- retornamos falso
                        return false;
                    }
                }

                // -- caso a pessoa encontrada não seja cliente, mas sim conveniado
                if (localizarEntidade.Conveniado != null)
                    // -- utilizar o conveniador para o calculo do preço especial
                    pessoa = localizarEntidade.Conveniado.Conveniador;

                // -- caso a pessoa exista
                if (pessoa != null)
                {
                    // -- caso o cliente esteja ativo
                    if (pessoa.Ativo)
                    {
                        // -- caso o cliente possua preço especial
                        if (PDV.VerificarClientePossuiPrecoEspecial(pessoa))
                        {
                            // From here pessoa is the located customer or, whenever a conveniado
                            // was found, its conveniador, which takes precedence over the
                            // customer. The special price is requested for the product at the sale
                            // price, with no fuel. A non-zero result gives quantity times special
                            // price minus quantity times price, rounded to cents. For example, 3
                            // units at 10.00 with a special price of 9.50 give 28.50 - 30.00 =
                            // -1.50, so negative values are discounts and positive values are
                            // surcharges.
                            Boolean precoEspecialDaNotaVenda = false;

                            // -- carregamos o preço especial para o produto
                            precoEspecialCliente = PDV.ValidarPrecoEspecial(pessoa, produto, null, null, preco,
                                                                            out tiposDescontoAcrescimo, false, ref precoEspecialDaNotaVenda);

                            // -- caso exista preço especial para o cliente
                            if (precoEspecialCliente != 0)
                            {
                                // -- calculamos o total com o preço do produto
                                Double totalSemDesconto = quantidade * preco;

                                // -- calculamos o total com o preço especial do cliente
                                Double totalComDesconto = quantidade * precoEspecialCliente;

                                // -- calculamos o desconto ou acréscimo
                                // -- Atribui Arredondamento Matemático correto
                                descontoAcrescimoPrecoEspecial = Math.Round(totalComDesconto - totalSemDesconto, 2);

                                // -- retorna que existe desconto
                                return true;
                            }
                        }
                    }
                }
            }

            // -- caso o cliente não possua preço especial
            return false;
        }

        /// <summary>
        /// Calcula o valor de desconto e acréscimo do preço do produto/serviço informado na venda para o desconto especial do cliente,
        /// caso o mesmo tenha desconto.
        /// </summary>
        /// <param name="cpfCnpjCliente">CPF/CNPJ do cliente</param>
        /// <param name="abastecimentoPendente">Abastecimento Pendente</param>
        /// <param name="descontoAcrescimoPrecoEspecial">Desconto/Acréscimo</param>
        /// <param name="tiposDescontoAcrescimo">Tipo de desconto ou acréscimo</param>
        /// <param name="precoEspecialCliente">Preço especial do cliente</param>
        /// <returns>Retorna se o cliente possui desconto ou acréscimo para realizar o calculo</returns>
        public static Boolean AplicarDescontoAcrescimoClienteEspecial(
            String cpfCnpjCliente, AbastecimentoPendente abastecimentoPendente, out Double descontoAcrescimoPrecoEspecial,
            out TiposDescontoAcrescimo tiposDescontoAcrescimo, out Double precoEspecialCliente)
        {
            // -- variáveis de retorno
            tiposDescontoAcrescimo = TiposDescontoAcrescimo.SemDescontoAcrescimoCondicional;
            // These are the same neutral starting values as in the product overload; any path that
            // ends in false returns them unchanged.
            descontoAcrescimoPrecoEspecial = 0;
            // precoEspecialCliente is 0 on every false path and non-zero whenever true is
            // returned, so callers can tell from it alone whether a special price was applied.
            precoEspecialCliente = 0;

            // -- caso seja informado o CPF/CNPJ
            if (!cpfCnpjCliente.IsNullOrTrimEmpty() && (Util.CNPJValido(cpfCnpjCliente) || Util.CPFValido(cpfCnpjCliente)))
            {
                // -- localizamos o cliente ou conveniado
                LocalizarEntidadeEventArgs localizarEntidade = new LocalizarEntidadeEventArgs()
                {
                    // -- CPF Informado
                    CPF_CNPJ_Informado = cpfCnpjCliente,

                    // -- tecla para consulta
                    Tecla = Key.Return,
                    Texto = cpfCnpjCliente,
                    RealizandoConsultaClientePOSTEF = true
                };

                // -- localiza o cliente 
                Cliente.LocalizarEntidade(null, localizarEntidade, false);

                // -- variável de retorno
                Pessoa pessoa = localizarEntidade.Pessoa;

                // -- caso exista o cliente
                if (pessoa != null)
                {
                    // -- caso o cliente não permita consulta no formulário de venda
                    if (pessoa.LerParametro((int)ParametrosCliente.CONSULTANDO_EM_PDV) == "s")
                    {
                        // As in the product overload, a CONSULTANDO_EM_PDV value of "s" stops the
                        // calculation before any conveniador can be substituted for the customer.
                        pessoa = null;

                        // -- retornamos falso
                        return false;
                    }
                }

                // -- caso a pessoa encontrada não seja cliente, mas sim conveniado
                if (localizarEntidade.Conveniado != null)
                    // -- utilizar o conveniador para o calculo do preço especial
                    pessoa = localizarEntidade.Conveniado.Conveniador;

                // -- caso a pessoa exista
                if (pessoa != null)
                {
                    // -- caso o cliente esteja ativo
                    if (pessoa.Ativo)
                    {
                        // -- caso o cliente possua preço especial
                        if (PDV.VerificarClientePossuiPrecoEspecial(pessoa))
                        {
                            // For fuel, the special price is looked up with the pending sale's
                            // product, fuel and unit price. When it is non-zero, the quantity is
                            // not read from the sale. It is derived from ValorTotal and
                            // PrecoUnitario by PDV.CalcularQuantidadeUsandoTruncamentoValores. The
                            // new total is built by CacheDados.CalcularValorTotalItem using the
                            // rounding rule for real-quantity items, and the difference is taken
                            // against the recorded ValorTotal. For example, 50.00 at 5.00 per unit
                            // gives a quantity of 10; if the special total comes to 48.00, the
                            // result is -2.00.
                            Boolean precoEspecialDaNotaVenda = false;

                            // -- carregamos o preço especial para o produto
                            precoEspecialCliente = PDV.ValidarPrecoEspecial(pessoa, abastecimentoPendente.Produto, null,
                                                             abastecimentoPendente.Combustivel, abastecimentoPendente.PrecoUnitario,
                                                             out tiposDescontoAcrescimo, false, ref precoEspecialDaNotaVenda);

                            // -- caso exista preço especial para o cliente
                            if (precoEspecialCliente != 0)
                            {
                                // -- calculamos a quantidade usando o truncamento da quantidade
                                Double quantidadeCalculada = PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimentoPendente.ValorTotal,
                                                                                                            abastecimentoPendente.PrecoUnitario);

                                // -- calculamos o total com o preço especial do cliente
                                Double totalComDesconto = CacheDados.CalcularValorTotalItem(quantidadeCalculada, precoEspecialCliente,
                                    CacheDados.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemQuantidadeReal, false));

                                // -- calculamos o desconto ou acréscimo
                                // -- Atribui Arredondamento Matemático correto
                                descontoAcrescimoPrecoEspecial = Math.Round(totalComDesconto - abastecimentoPendente.ValorTotal, 2);

                                // -- retorna que existe desconto
                                return true;
                            }
                        }
                    }
                }
            }

            // -- caso o cliente não possua preço especial
            return false;
        }

        #endregion
    }
}
