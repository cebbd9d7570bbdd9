/*
 * Builds the complementary text blocks of a sale receipt and appends them to a caller-owned string
 * passed by reference. The client block prints the buyer's identification, address and tax ids. It
 * then adds the vehicle lines, the city and payment term, a shift, terminal, attendant and
 * operator line, the credit balance and the average fuel consumption. Each block first collects
 * its lines in a local string through adicionarLinhaTextoComplementarCupom and then hands them to
 * adicionarBlocoLinhasTextoComplementarCupom in one step. The message block prints signature
 * lines, the debt-acknowledgment text or the configurable consumer message, depending on how the
 * sale was paid and on whether a second copy is being printed. Balance and consumption text
 * computed on a first print is stored on the sale, so a later reprint repeats those values instead
 * of recomputing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Shortcut for callers that are not printing an exchange voucher or a promotional voucher;
        /// it forwards the remaining flags unchanged to the seven-argument overload.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda,
            bool reimpressao, bool imprimirBlocoDadosVeiculos, bool segundaVia)
        {
            adicionarTextoCupomBlocoDadosClienteVenda(ref texto, venda, reimpressao, false, false, 
                imprimirBlocoDadosVeiculos, segundaVia);
        }

        private static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda,
            bool reimpressao, bool imprimindoComprovanteTrocaClienteVenda, bool imprimindoValePromocao, 
            bool imprimirBlocoDadosVeiculo)
        {
            adicionarTextoCupomBlocoDadosClienteVenda(ref texto, venda, reimpressao,
                imprimindoComprovanteTrocaClienteVenda, imprimindoValePromocao, imprimirBlocoDadosVeiculo, false);
        }

        /// <summary>
        /// Main client-data builder; every output line goes into the local linhas and is added to
        /// texto only once, at the end.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda,
            bool reimpressao, bool imprimindoComprovanteTrocaClienteVenda, bool imprimindoValePromocao,
            bool imprimirBlocoDadosVeiculo, bool segundaVia)
        {
            // Accumulates all lines of this block; the vehicle block writes into this same string,
            // so its lines sit between the client lines and the shift line.
            var linhas = string.Empty;
            string stMensagem = string.Empty;

            var informarDadosClienteDocumentofiscal =
                DocumentoFiscal.InformarDadosClienteNoDocumentoFiscal(venda);

            // True when at least one payment carries a saved term-sale detail (Id > 0); it later
            // decides whether the client's payment-term description is printed.
            var pagoCrediarioPrazo = false;
            
            //verifica a forma de pagamento foi o crediario 
            foreach (var pag in venda.Pagamentos)
            {
                if (pag.DetalhePgtoNotaPrazo != null && pag.DetalhePgtoNotaPrazo.Id > 0)
                {
                    pagoCrediarioPrazo = true;
                    break;
                }
            }

            // The buyer's name, address and tax ids are printed only when DocumentoFiscal decides
            // the fiscal document must carry client data; the vehicle, operator, balance and
            // consumption lines below are printed in either case.
            if (informarDadosClienteDocumentofiscal)
            {
                #region imprimir dados cliente da venda

                // Registered clients come first, but a client that
                // ValidarClientePreferencialConsumidor flags is skipped and no loose (avulso)
                // buyer is tried in its place, because the else-if is only reached when this whole
                // test fails.
                if (venda.Cliente != null && venda.Cliente.Id > 0 &&
                    !(venda.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor())
                {
                    // In the national standard-client version the name and address lines are left
                    // out on a normal first print; they still appear on reprints, exchange
                    // vouchers, promotional vouchers and second copies.
                    if (!Sistema.VersaoClientePadraoNacional || reimpressao ||
                        imprimindoComprovanteTrocaClienteVenda ||
                        imprimindoValePromocao || segundaVia)
                    {
                        #region linha 02 - identific. e nome

                        stMensagem = string.Empty;

                        if (venda.Cliente.TipoPessoa == "F")
                            stMensagem += "ILMO SR: ";
                        string strCodigo = string.Empty;
                        // The code prefix is made of one character from the identification mode
                        // plus one from the invoice indicator; a dash separates it from the
                        // numeric code only when either character exists.
                        strCodigo += definirCaracterModoIdentificacaoPessoa(venda.ModoIdentificacaoCliente);

                        strCodigo +=
                            definirCaracterIndicativoFatura(venda);


                        if (!Util.IsNullOrTrimEmpty(strCodigo))
                            strCodigo += "-";
                        strCodigo += venda.Cliente.Codigo.ToString();
                        // Example: with both helper characters empty, client code 123 and name
                        // JOSE, a natural person (TipoPessoa "F") prints "ILMO SR: (123) JOSE".
                        strCodigo = "(" + strCodigo + ") ";
                        strCodigo += venda.Cliente.Nome;
                        stMensagem += strCodigo;

                        adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);

                        #endregion

                        #region linha 03 - endereco

                        // The address is suppressed only on a first print of an NFC-e sale that is
                        // not yet concluded; any reprint or voucher flag, a concluded sale or
                        // another document type lets it through.
                        if (reimpressao || imprimindoComprovanteTrocaClienteVenda ||
                            imprimindoValePromocao
                            || venda.Situacao ==
                            SituacoesVenda.Concluida
                            || segundaVia
                            || venda.TipoDocumentoFiscal !=
                            TiposDocumentoFiscal.NotaFiscalConsumidorEletronica)
                        {
                            stMensagem = string.Empty;

                            string enderecoCliente =
                                string.Empty;

                            // An address typed for this sale (Endereco_Consumidor) takes
                            // precedence over the client's registered main address.
                            if (Util.IsNullOrTrimEmpty(venda.Endereco_Consumidor))
                            {
                                if (venda.Cliente.EnderecoPrincipal !=
                                    null)
                                    enderecoCliente =
                                        Pessoa.DefinirDescricaoEndereco(venda.Cliente.EnderecoPrincipal, false);
                            }
                            else
                            {
                                enderecoCliente = venda.Endereco_Consumidor;
                            }

                            if (!Util.IsNullOrTrimEmpty(enderecoCliente))
                            {
                                stMensagem = stMensagem + "ENDEREC: " +
                                             enderecoCliente;

                                // The labelled address is wrapped to the printer column count so
                                // each piece fits on its own receipt line.
                                IList<string> linhasEndereco =
                                    Util.DividirTextoEmLinhas(stMensagem,
                                        ComunicacaoECF.ObterNumeroColunasImpressao());

                                if (!Util.IsNullOrEmpty(linhasEndereco))
                                {
                                    foreach (string endereco in linhasEndereco)
                                    {
                                        adicionarLinhaTextoComplementarCupom(ref linhas,
                                            endereco);
                                    }
                                }
                            }
                        }

                                #endregion
                    }

                    #region linha 04 - CNPJ/CPF

                    stMensagem = string.Empty;

                    // CPF or CNPJ is printed outside the national version, or on a second copy;
                    // the label follows TipoPessoa, so anything other than "F" gets "CNPJ: ".
                    if ((!Sistema.VersaoClientePadraoNacional || segundaVia) &&
                        !Util.IsNullOrTrimEmpty(venda.Cliente.NumeroCPFCNPJ))
                    {
                        stMensagem += venda.Cliente.TipoPessoa == "F" ? "CPF: " : "CNPJ: ";
                        stMensagem += venda.Cliente.NumeroCPFCNPJ;
                    }

                    // The state registration (IE) is printed only for legal persons ("J"), and it
                    // follows the document number after two spaces when that number is present.
                    if (venda.Cliente.TipoPessoa == "J" && !Util.IsNullOrTrimEmpty(venda.Cliente.NumeroRGIE))
                    {
                        if (!Util.IsNullOrTrimEmpty(stMensagem))
                            stMensagem += "  ";

                        stMensagem += "IE: " + venda.Cliente.NumeroRGIE;
                    }

                    adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);

                    #endregion
                }
                else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
                {
                    if (!Sistema.VersaoClientePadraoNacional || reimpressao ||
                        imprimindoComprovanteTrocaClienteVenda ||
                        imprimindoValePromocao || segundaVia)
                    {
                        #region linha 02 - identific. e nome

                        stMensagem = string.Empty;
                        if (venda.ClienteAvulso.TipoPessoa == "F")
                            stMensagem += "ILMO SR: ";
                        // A null name is replaced by an empty string so the line is still built.
                        stMensagem += venda.ClienteAvulso.Nome ?? string.Empty;

                        adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);

                        #endregion

                        #region linha 03 - endereco

                        if (reimpressao || imprimindoComprovanteTrocaClienteVenda ||
                            imprimindoValePromocao
                            || venda.Situacao ==
                            SituacoesVenda.Concluida || segundaVia ||
                            venda.TipoDocumentoFiscal !=
                            TiposDocumentoFiscal.NotaFiscalConsumidorEletronica)
                        {
                            // A loose buyer's address line is produced only when a street
                            // (Logradouro) was entered.
                            if (!Util.IsNullOrEmpty(venda.ClienteAvulso.Logradouro))
                            {
                                stMensagem = string.Empty;
                                string enderecoCliente =
                                    Pessoa.DefinirDescricaoEnderecoClienteAvulso(venda.ClienteAvulso, false);

                                stMensagem = stMensagem + "ENDEREC: " + enderecoCliente;

                                IList<string> linhasEndereco =
                                    Util.DividirTextoEmLinhas(stMensagem,
                                        ComunicacaoECF.ObterNumeroColunasImpressao());

                                if (!Util.IsNullOrEmpty(linhasEndereco))
                                {
                                    foreach (string endereco in linhasEndereco)
                                    {
                                        adicionarLinhaTextoComplementarCupom(ref linhas,
                                            endereco);
                                    }
                                }
                            }
                        }

                                #endregion
                    }

                    #region linha 04 - CNPJ/CPF

                    stMensagem = string.Empty;

                    // Same CPF/CNPJ and IE rules as for registered clients, applied to the loose
                    // buyer's own fields.
                    if ((!Sistema.VersaoClientePadraoNacional || segundaVia) &&
                        !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.NumeroCPFCNPJ))
                    {
                        stMensagem += venda.ClienteAvulso.TipoPessoa == "F" ? "CPF: " : "CNPJ: ";
                        stMensagem += venda.ClienteAvulso.NumeroCPFCNPJ;
                    }

                    if (venda.ClienteAvulso.TipoPessoa == "J" &&
                        !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.NumeroRGIE))
                    {
                        if (!Util.IsNullOrTrimEmpty(stMensagem))
                            stMensagem += "  ";

                        stMensagem += "IE: " + venda.ClienteAvulso.NumeroRGIE;
                    }

                    adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);

                    #endregion
                }

                #endregion
            }

            // The vehicle block runs even when no client data was printed.
            if (imprimirBlocoDadosVeiculo)
                adicionarTextoCupomBlocoDadosVeiculo(ref linhas, venda);

            #region Cidade/prazo

            // City and payment-term line, enabled by a profile whose value must be exactly "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirJuridicaMunicipioNoTicketDaFatura) == "s")
            {
                stMensagem = string.Empty;
                if (venda.Cliente != null && venda.Cliente.EnderecoPrincipal != null
                                          && venda.Cliente.EnderecoPrincipal.Cidade != null
                                          && !Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Cidade.Nome))
                {
                    // The city name is cut by Util.SubstringEx at 21 characters so the state and
                    // term still fit on the line.
                    stMensagem = stMensagem + "CID: " +
                                 Util.SubstringEx(venda.Cliente.EnderecoPrincipal.Cidade.Nome,
                                     21);

                    // The state code is appended after a dash unless it is empty or "EX".
                    if (!Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Cidade.UF) &&
                        venda.Cliente.EnderecoPrincipal.Cidade
                                .UF != "EX")
                        stMensagem = stMensagem + "-" +
                                     venda.Cliente.EnderecoPrincipal.Cidade.UF;
                }

                // The term description is added only when the sale was paid through a term-sale
                // detail (see pagoCrediarioPrazo) and the client has a term with a description.
                if (pagoCrediarioPrazo && venda.Cliente != null && venda.Cliente.Prazo != null
                                       && !Util.IsNullOrTrimEmpty(venda.Cliente.Prazo.Descricao))
                {
                    if (!Util.IsNullOrTrimEmpty(stMensagem))
                        stMensagem += "  ";

                    stMensagem += venda.Cliente.Prazo.Descricao;
                }

                adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);
            }

            #endregion

            #region cx/pdv

            stMensagem = string.Empty;

            // Example: shift 1 on terminal 2 gives "TN:1 PDV:2"; this suffix closes the operator
            // line.
            string cxPDV = "TN:" + venda.Caixa.Turno + " PDV:" + venda.Caixa.NumeroPDV;

            var codigoAtendente = 0;

            var tipoPessoaAtendente = string.Empty;

            // The attendant is taken from the first active item that has an attendant with a name;
            // later items are ignored.
            foreach (var itemVenda in venda.Itens)
            {
                if (itemVenda.Situacao == SituacoesItemVenda.Ativo && itemVenda.Atendente != null
                                                                   &&
                                                                   !Util.IsNullOrTrimEmpty(itemVenda.Atendente.Nome))
                {
                    tipoPessoaAtendente =
                        definirCaracterModoIdentificacaoPessoa(itemVenda.Atendente
                            .ModoIdentificacaoPessoa);
                    codigoAtendente = itemVenda.Atendente.Codigo;
                    break;
                }
            }

            // A code of 0 means no such item was found, so no ATEND tag is added.
            if (codigoAtendente > 0)
                cxPDV = cxPDV + " ATEND:" + (Util.IsNullOrTrimEmpty(tipoPessoaAtendente)
                            ? string.Empty
                            : tipoPessoaAtendente + "-") +
                        codigoAtendente.ToString();

            // In the POS Wi-Fi app the sale's own attending employee is appended as an additional
            // ATEND tag.
            if (CacheDados.ExecutandoAplicativoPOSWiFi && venda.FuncionarioAtendente.Id > 0)
                cxPDV += " ATEND:" + venda.FuncionarioAtendente.Codigo;

            #endregion

            stMensagem = "FUNC: ";
            var separador = " ";
            Data.CaixaResponsavel caixaResponsavel = null;
            Data.Funcionario funcionario = null;

            // The width depends on whether a promotional voucher is going to the non-fiscal
            // printer, since that printer can report a different column count.
            var numeroColunasImpressao =
                ComunicacaoECF.ObterNumeroColunasImpressao(imprimindoValePromocao &&
                                                           Sistema.ImprimirValeEmImpressoraNaoFiscal);
            // Columns left for the operator name. Example: 48 columns, "FUNC: " (6), "TN:1 PDV:2"
            // (10) and a one-space separator give 48 - 6 - 10 - 1 = 31.
            var qtdCaracteres = numeroColunasImpressao - stMensagem.Length - cxPDV.Length -
                                separador.Length;

            string nomeOperador;

            // In the POS Wi-Fi app the operator is the employee of the most recent
            // cash-responsible record by DataHoraEntradaCPU, and it overwrites
            // FuncionarioResponsavel on the sale.
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                caixaResponsavel = Sistema.Sessao.QueryOver<Data.CaixaResponsavel>()
                    .OrderBy(d => d.DataHoraEntradaCPU)
                    .Desc.Take(1)
                    .SingleOrDefault();
                venda.FuncionarioResponsavel = caixaResponsavel.Funcionario;
            }

            if (venda.FuncionarioResponsavel != null
                && !Util.IsNullOrTrimEmpty(venda.FuncionarioResponsavel.Nome))
            {
                nomeOperador = venda.FuncionarioResponsavel.Nome;
            }
            else
            {
                // When the assigned employee has no name loaded, the app reloads that employee by
                // id; outside the app the current responsible of Sistema.UltimoCaixa is used.
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    funcionario = Sistema.Sessao.QueryOver<Data.Funcionario>()
                        .Where(d => d.Id == caixaResponsavel.Funcionario.Id)
                        .Take(1)
                        .SingleOrDefault();
                    nomeOperador = funcionario.Nome;
                }
                else
                {
                    nomeOperador = Sistema.UltimoCaixa.ResponsavelAtual.Nome;
                }
            }

            // The name is limited with Util.SubstringEx and right-padded to qtdCaracteres, so the
            // shift/terminal suffix always starts in the same column.
            stMensagem += Util.SubstringEx(nomeOperador, qtdCaracteres).PadRight(qtdCaracteres);

            stMensagem = stMensagem + separador + cxPDV;

            // The explicit column count is passed because the line was sized for the possibly
            // different voucher printer width.
            adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem, numeroColunasImpressao);

            #region Saldo credito

            stMensagem = string.Empty;

            // The credit-balance line needs its profile set to "s" and is never printed on
            // exchange or promotional vouchers.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirValoresSaldoCreditoNoTicketDaFatura) ==
                "s" && !imprimindoComprovanteTrocaClienteVenda && !imprimindoValePromocao)
            {
                string textoSaldoCredito = string.Empty;

                // A reprint repeats the text saved on the first print, so it shows the balance as
                // it was when the sale was made.
                if (reimpressao)
                {
                    textoSaldoCredito = venda.TextoSaldoCredito;
                }
                else
                {
                    foreach (var pagamento in venda.Pagamentos)
                    {
                        // Only the first credit-operation payment counts; payments are skipped
                        // while there is no balance snapshot taken from the screen.
                        if (pagamento.FormaPagamento.Classe == ClassesFormaPagamento.OperacaoCredito)
                        {
                            if (venda.SaldoCreditoPrazoApresentacaoTela == null)
                            {
                                continue;
                            }

                            // Balance left after this sale: snapshot balance minus the net paid
                            // (value minus change), both rounded to cents. Example: 500.00 -
                            // (120.00 - 0.00) = 380.00.
                            var valorSaldoUtilizado =
                                Math.Round(
                                    venda.SaldoCreditoPrazoApresentacaoTela.ValorSaldo -
                                    Math.Round(pagamento.Valor - pagamento.ValorTroco, 2),
                                    2);

                            // The label names the credit holder: CLIENTE by default, CONVENIADO or
                            // VEICULO for those entity types.
                            var tipoCredito = "CLIENTE";
                            switch (venda.SaldoCreditoPrazoApresentacaoTela.TipoEntidadeCredito)
                            {
                                case TiposEntidadeCredito.Conveniado:
                                    tipoCredito = "CONVENIADO";
                                    break;
                                case TiposEntidadeCredito.PlacaVeiculo:
                                    tipoCredito = "VEICULO";
                                    break;
                            }

                            // "c" formats with the current culture's currency settings.
                            textoSaldoCredito = "SALDO " + tipoCredito + ": " + valorSaldoUtilizado.ToString("c");
                            // Saved on the sale so a later reprint can print the same text.
                            venda.TextoSaldoCredito = textoSaldoCredito;
                            break;
                        }
                    }
                }

                stMensagem += textoSaldoCredito;

                adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);
            }

            #endregion

            #region Consumo medio veiculo

            stMensagem = string.Empty;

            // Consumption is printed only with its profile set to "s", the OpcoesVendas profile
            // equal to 0 and when no voucher is being printed.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirConsumoMedioNoTicketDaFatura) == "s" &&
                Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OpcoesVendas)) == 0 &&
                !imprimindoComprovanteTrocaClienteVenda && !imprimindoValePromocao)
            {
                if (reimpressao)
                {
                    // A reprint repeats the stored consumption text without recomputing it.
                    stMensagem = venda.TextoConsumoMedioVeiculo;
                    adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);
                }
                else
                {
                    // Computing a new average needs a plate and an odometer reading above zero.
                    if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo) && venda.Kilometragem > 0)
                    {
                        Data.ItemVenda itemCombustivel = null;
                        var quantidadeCombustivelAtual = 0d;

                        // Quantities of all non-cancelled fuel items are added together;
                        // itemCombustivel ends up as the last such item and only supplies the unit
                        // of measure.
                        foreach (var itemVenda in venda.Itens)
                        {
                            if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0 &&
                                !itemVenda.Cancelado)
                            {
                                itemCombustivel = itemVenda;
                                quantidadeCombustivelAtual += itemVenda.Quantidade;
                            }
                        }

                        if (itemCombustivel != null)
                        {
                            var consumoMedio = venda.Veiculo == null ? 0 : Veiculo.CalcularConsumoMedioVeiculo(venda.Veiculo,
                                venda.Kilometragem, quantidadeCombustivelAtual);
                            // The unit comes from the fuel type's abbreviation and falls back to
                            // "LT" when no type is linked.
                            var unidadeMedida = itemCombustivel.Combustivel.Tipo != null &&
                                                itemCombustivel.Combustivel.Tipo.Id > 0
                                ? itemCombustivel.Combustivel.Tipo.SiglaUnidadeMedida
                                : "LT";
                            Util.GerarLog(TiposLog.Informacao,
                                string.Format("Consumo médio calculado para o veículo {0}: {1:0.00} {2}",
                                    venda.PlacaVeiculo, consumoMedio, unidadeMedida));

                            // Averages outside the range (0, 80] are logged but not printed.
                            // Example: 40.000 LT over a 480 km reading difference gives 12.00,
                            // which is printed.
                            if (consumoMedio > 0 && consumoMedio <= 80)
                            {
                                var textoImpressao = string.Format(
                                    "QTDE ABASTECIDA: {0:0.000} {1} - MEDIA: {2:0.00} KM/{3}",
                                    quantidadeCombustivelAtual, unidadeMedida, consumoMedio, unidadeMedida);
                                // Saved on the sale for reprints, just like the balance text.
                                venda.TextoConsumoMedioVeiculo = textoImpressao;
                                stMensagem += textoImpressao;
                                adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);
                            }
                        }
                    }
                }
            }

            #endregion

            // The whole block reaches the receipt text only here, after all lines are built.
            adicionarBlocoLinhasTextoComplementarCupom(ref texto, linhas);

            // In the POS Wi-Fi app the same lines are also appended to the current sale's
            // MensagemLeiDeOlhoNoImposto.
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                PDV.VendaAtual.MensagemLeiDeOlhoNoImposto += linhas;
        }

        /// <summary>
        /// Builds the two vehicle/driver lines into a local buffer and appends them to texto as one
        /// block.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosVeiculo(ref string texto, Data.Venda venda)
        {
            var linhas = string.Empty;
            string stMensagem = string.Empty;

            #region linha 04 - placa + Km + KmRod + marca + modelo

            stMensagem = string.Empty;
            // Plate, odometer, hour meter and brand are printed only with the vehicle profile set
            // to "s"; each item is separated from the one before it by a single space.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirDadosVeiculoNoTicketDaFatura) == "s")
            {
                if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo))
                    stMensagem = stMensagem + "PLACA: " + Util.SubstringEx(venda.PlacaVeiculo, 8);

                if (venda.Kilometragem > 0)
                {
                    if (stMensagem.Length > 0) stMensagem += " ";

                    stMensagem = stMensagem + "KM: " + venda.Kilometragem;
                }

                if (venda.Horimetro > 0)
                {
                    if (stMensagem.Length > 0) stMensagem += " ";

                    stMensagem = stMensagem + "HORIMETRO: " + venda.Horimetro;
                }

                if (!Util.IsNullOrTrimEmpty(venda.MarcaVeiculo))
                {
                    if (stMensagem.Length > 0)
                        stMensagem += " ";

                    stMensagem = stMensagem + "MARCA: " + Util.SubstringEx(venda.MarcaVeiculo, 14);
                }
            }

            adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);

            #endregion

            #region linha 05 - conveniado/motorista

            stMensagem = string.Empty;

            // With a linked conveniado the line shows its name, cut at 21 characters when a driver
            // is also shown; the full name is used when no driver was entered.
            if (venda.Conveniado != null && venda.Conveniado.Id > 0)
            {
                if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                    stMensagem += "CONVEN.: " + Util.SubstringEx(venda.Conveniado.Nome, 21) + " / " +
                                  venda.Motorista;
                else
                    stMensagem += "CONVEN.: " + venda.Conveniado.Nome;
            }
            else
            {
                if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                {
                    // Without a conveniado the driver line is labelled USUARIO, or PILOTO when the
                    // airport particularities are enabled, and the fleet number is added when the
                    // vehicle has one.
                    string tituloMotorista = "USUARIO";

                    if (Util.HabilitarParticularidadesAeroporto)
                        tituloMotorista = "PILOTO";

                    stMensagem = stMensagem + tituloMotorista + ": " + Util.SubstringEx(venda.Motorista, 20);

                    if (venda.Veiculo != null && !Util.IsNullOrTrimEmpty(venda.Veiculo.NumeroFrota))
                        stMensagem = stMensagem + " FROTA: " +
                                     Util.SubstringEx(venda.Veiculo.NumeroFrota, 10);
                }
            }

            adicionarLinhaTextoComplementarCupom(ref linhas, stMensagem);

            #endregion

            adicionarBlocoLinhasTextoComplementarCupom(ref texto, linhas);
        }

        /// <summary>
        /// Shortcut for the usual receipt, which is neither an installment voucher nor text for
        /// e-mail.
        /// </summary>
        private static void adicionarTextoCupomBlocoMensagensVenda(ref string texto, Data.Venda venda,
            bool imprimindoSegundaVia)
        {
            adicionarTextoCupomBlocoMensagensVenda(ref texto, venda, imprimindoSegundaVia, false, false);
        }

        /// <summary>
        /// Adicionar o texto na última venda efetuada, de acordo com os pagamentos da mesma.
        /// </summary>
        private static void adicionarTextoCupomBlocoMensagensVenda(ref string texto, Data.Venda venda,
            bool imprimindoSegundaVia, bool comprovanteCrediario, bool gerandoTextoParaEnvioEmail)
        {
            string linhas = string.Empty;
            string mensagem = string.Empty;
            // Payment-type flags used to choose between signature, executive-title and
            // informative-message output; on an installment voucher they all stay false.
            var ehPagamentoNotaPrazo =
                false;
            var ehCartaFrete = false;
            var ehCrediario = false;

            if (!comprovanteCrediario)
            {
                ehPagamentoNotaPrazo =
                    PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList());
                ehCartaFrete =
                    PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList());
                ehCrediario = PDV.ContemPagamentoCrediario(venda.Pagamentos.ToList());
            }

            /* 
             * 0=sem obrigatoriedade de imprimir comprovante na segunda via
             * 1=imprimir mensagem do perfil 43 e espaco para <assinatura>
             * 2=imprimir mensagem dos títulos executivos (XXXtítulo-executivo) 
             *  */
            int perfil183 = 0;

            //crediario
            if (ehPagamentoNotaPrazo)
                perfil183 =
                    Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos
                        .SegundaViaComprovanteDePagamentoSeraImpressoAssinaturaDoClienteEmBranco));
            //carta frete
            else if (ehCartaFrete)
                perfil183 =
                    Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos
                        .SegundaViaCartaFreteSeraImpressoTitulosExecutivos));

            // In the national standard-client version option 1 is promoted to 2, so a second copy
            // prints the executive-title text instead of a blank signature.
            if (Sistema.VersaoClientePadraoNacional && perfil183 == 1)
                perfil183 = 2;

            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            bool imprimirAssinaturaEmBranco = false;
            bool imprimirTituloExecutivo = false;

            /*
             * PON-1373: Retirar a exibição das mensagens do Perfil 40, quando a venda é crediário.  
             */
            bool podeImprimirMensagemPerfil40 = false;

            // When text is generated for e-mail none of the three print flags is set, so this
            // method adds nothing to texto.
            if (!gerandoTextoParaEnvioEmail)
            {
                if (imprimindoSegundaVia)
                {
                    // A second copy returns early with no output unless the sale has a term-sale
                    // or freight-voucher payment or this is an installment voucher.
                    if (!ehPagamentoNotaPrazo && !ehCartaFrete && !comprovanteCrediario)
                        return;

                    // Installment vouchers always get the executive-title text; otherwise profile
                    // 183 chooses nothing (0), a blank signature (1) or the executive title (any
                    // other value).
                    if (comprovanteCrediario)
                    {
                        imprimirTituloExecutivo = true;
                    }
                    else
                    {
                        if (perfil183 == 0)
                            return;

                        if (perfil183 == 1)
                            imprimirAssinaturaEmBranco = true;
                        else
                            imprimirTituloExecutivo = true;
                    }
                }
                else
                {
                    // On a first print any term-sale, freight-voucher or installment payment asks
                    // for a signature; only sales without those payments can print the profile-40
                    // message.
                    if (ehPagamentoNotaPrazo | ehCartaFrete | ehCrediario)
                        imprimirAssinaturaEmBranco = true;
                    else
                        podeImprimirMensagemPerfil40 = true;
                }
            }

            //titulo / parcela
            if (imprimirAssinaturaEmBranco)
            {
                // "ASS: " plus 43 underscores makes a 48-character signature line.
                mensagem = "ASS: " + new string('_', 43);

                adicionarLinhaTextoComplementarCupom(ref linhas,
                    mensagem);

                // The configured text printed under the signature line is optional and is skipped
                // when empty.
                string mensagemPerfil43 = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos
                    .ParametrizarTextoDoEspacoParaAssinaturaDoClienteNoCupomNaoFiscal);

                if (!Util.IsNullOrTrimEmpty(mensagemPerfil43))
                {
                    mensagem = mensagemPerfil43;

                    adicionarLinhaTextoComplementarCupom(ref linhas, mensagem);
                }
            }

            if (imprimirTituloExecutivo)
            {
                // The title name comes from profile 320, defaults to "TÍTULO EXECUTIVO", and is
                // stripped of accents and non-printable characters and upper-cased before
                // printing.
                string mensagemPerfil320 = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos
                    .MensagemJustificativaTituloExecutivoNaNegociacao);

                if (Util.IsNullOrTrimEmpty(mensagemPerfil320))
                    mensagemPerfil320 = "TÍTULO EXECUTIVO";

                mensagemPerfil320 = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(mensagemPerfil320))
                    .ToUpper();

                mensagem = string.Empty;
                adicionarLinhaTextoComplementarCupom(ref linhas, mensagem, false, false, true);

                string tamanhoMensagemPerfil320 = "*** " + mensagemPerfil320 + " ***";

                // When "*** title ***" is wider than the printer, the title is split into
                // 30-character pieces, each centred and framed, giving 38-character lines.
                // Example: with 40 columns any title longer than 32 characters is split.
                if (tamanhoMensagemPerfil320.Length > numeroColunasImpressao)
                {
                    List<string> linhasMensagemPerfil320 = Util.DividirTextoEmLinhas(mensagemPerfil320, 30);

                    foreach (var item in linhasMensagemPerfil320)
                        adicionarLinhaTextoComplementarCupom(ref linhas,
                            "*** " + Util.CentralizarTexto(item, 30) + " ***", true, false, false,
                            numeroColunasImpressao);
                }
                else
                    adicionarLinhaTextoComplementarCupom(ref linhas, tamanhoMensagemPerfil320, true, false, false,
                        numeroColunasImpressao);

                mensagem = string.Empty;
                adicionarLinhaTextoComplementarCupom(ref linhas, mensagem, false, false, true);

                // Installment voucher: bold "DADOS DA PARCELA" header centred in half the width,
                // followed by the column headings.
                if (comprovanteCrediario)
                {
                    mensagem =
                        Util.FormatarTextoImpressao(
                            Util.CentralizarTexto("**DADOS DA PARCELA**", numeroColunasImpressao / 2),
                            FormatacoesTextoImpressao.Negrito);

                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        mensagem, true);

                    mensagem = string.Format("VALOR BENS(R$)   QT.PARC  PARC.  No.{0}",
                        Util.SubstringEx(venda.NomeTipoDocumentoFiscal, 5)
                            .PadLeft(5));
                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        mensagem);

                    mensagem = "{0,14:N2}{1,10:00}{2,7:00}{3,10:000000}";
                    adicionarLinhaTextoComplementarCupom(ref linhas, mensagem);

                    mensagem = string.Empty;
                    adicionarLinhaTextoComplementarCupom(ref linhas, mensagem, false, false, true);

                    mensagem = "VENCIMENTO  VL.PARCELA(R$)  DOCUMENTO";
                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        mensagem, false, false, false);

                    mensagem = "{4,-11:dd/MM/yyyy}{5,15:N2}{6,11}";
                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        mensagem, false, false, false);

                    mensagem = string.Empty;
                    adicionarLinhaTextoComplementarCupom(ref linhas, mensagem, false, false, true);
                }
                else
                {
                    mensagem = string.Format("VALOR BENS(R$)  VENCIM.   No.{0} PARCELA",
                        Util.SubstringEx(venda.NomeTipoDocumentoFiscal, 5).PadLeft(5));

                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        mensagem);

                    // The due date comes from the requisition of the first term-sale payment; when
                    // there is none, the first freight voucher of the first payment that has one
                    // is used instead.
                    Data.Requisicao requisicao =
                        venda.Pagamentos
                            .Where(p => p.DetalhePgtoNotaPrazo != null &&
                                        p.DetalhePgtoNotaPrazo.Id > 0)
                            .Select(p => p.DetalhePgtoNotaPrazo.Requisicao)
                            .FirstOrDefault();

                    DateTime dataVencimento = DateTime.MinValue;
                    int diasParaVencimento = 0;

                    if (requisicao != null)
                    {
                        dataVencimento = requisicao.DataFechamento;

                        // A closing date still at DateTime.MinValue is read by
                        // RecuperarDataFechamentoRequisicao and written back onto the entity, so
                        // later reads reuse it.
                        if (dataVencimento == DateTime.MinValue)
                        {
                            dataVencimento = RecuperarDataFechamentoRequisicao(requisicao.Id);
                            requisicao.DataFechamento = dataVencimento;
                        }

                        // The client's DiasParaVencer parameter sets how many days after the
                        // closing date the debt is due.
                        diasParaVencimento =
                            Util.ToInt32(requisicao.Cliente.LerParametro((int) TiposParametroPessoa.DiasParaVencer));
                    }
                    else
                    {
                        Data.Pagamento pagamento = venda.Pagamentos.Where(p => p.DetalhePgtoCartasFrete != null &&
                                                                          p.DetalhePgtoCartasFrete.Id > 0 &&
                                                                          !Util.IsNullOrEmpty(p.DetalhePgtoCartasFrete
                                                                              .CartasFrete)).FirstOrDefault();

                        if (pagamento != null)
                        {
                            var cartaFrete =
                                pagamento.DetalhePgtoCartasFrete.CartasFrete.FirstOrDefault();  //agora cada titulo é para cada carta frete

                            if (cartaFrete != null && cartaFrete.Id > 0)
                            {
                                dataVencimento = cartaFrete.DataFechamento;

                                if (dataVencimento == DateTime.MinValue)
                                {
                                    // Same lazy loading of the closing date as for requisitions,
                                    // here through RecuperarDataFechamentoCartaFrete.
                                    dataVencimento = RecuperarDataFechamentoCartaFrete(cartaFrete.Id);
                                    cartaFrete.DataFechamento = dataVencimento;
                                }

                                diasParaVencimento =
                                    Util.ToInt32(cartaFrete.Cliente.LerParametro((int) TiposParametroPessoa
                                        .DiasParaVencer));
                            }
                        }
                    }

                    // Due date = closing date plus the client's days. Example: closing on day 10
                    // with 30 days gives day 40 counted from the same start; with neither source
                    // found the date stays at DateTime.MinValue.
                    dataVencimento = dataVencimento.AddDays(diasParaVencimento);

                    // The net total is right-aligned in 14 characters. Example: 1234.5 becomes "
                    // 1234.50 ", followed by the due date.
                    mensagem = venda.ValorTotalLiquido.ToString("0.00").PadLeft(14, ' ') + " ";
                    mensagem += dataVencimento.ToString("dd/MM/yyyy");

                    // The document number is zero-padded to six digits and then left-padded to
                    // nine. Example: 42 becomes "   000042".
                    string numeroDocumento = venda.NumeroDocumentoFiscal.ToString("000000");

                    if (numeroDocumento.Length < 9)
                        mensagem = mensagem + venda.NumeroDocumentoFiscal.ToString("000000").PadLeft(9) + " ";
                    else
                        mensagem = mensagem + " " + venda.NumeroDocumentoFiscal.ToString("000000").PadLeft(9);

                    // The whole amount is shown as a single installment.
                    mensagem += "  UNICA";

                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        mensagem, false, false, false);

                    mensagem = string.Empty;
                    adicionarLinhaTextoComplementarCupom(ref linhas, mensagem, false, false, true);
                }

                string textoDescricaoItensVenda = string.Empty;

                // The short item description is only built for a sale receipt; installment
                // vouchers leave it out of the debt text.
                if (!comprovanteCrediario)
                    textoDescricaoItensVenda = obterDescricaoResumidaItensVenda(venda, numeroColunasImpressao);

                // Debt-acknowledgment paragraph; the item description is inserted only when one
                // exists, and the text ends with the same title name printed in the framed header.
                string textoFinal =
                    "RECONHECO COMO CERTA, LIQUIDA E EXIGIVEL A DIVIDA REPRESENTADA POR ESTE, CUJO VALOR";

                if (!Util.IsNullOrTrimEmpty(textoDescricaoItensVenda))
                {
                    textoFinal += ", REFERENTE AO CONSUMO DE ";
                    textoFinal += textoDescricaoItensVenda.ToUpper();
                    textoFinal += ",";
                }

                textoFinal += " PAGAREI NO VENCIMENTO E NAS CONDICOES DE PAGAMENTO ACIMA. " +
                              "EM EVENTUAL ATRASO, AUTORIZO AS MEDIDAS DE COBRANCA E INCLUSAO DE MEU NOME NO BANCO DE DADOS DO SERVICO DE PROTECAO AO CREDITO, VALENDO O PRESENTE COMO " +
                              mensagemPerfil320;

                // The paragraph is stripped of accents and non-printable characters, then
                // justified to the printer width, and each resulting line is added separately.
                List<string> linhasTextoLongo =
                    Util.JustificarTextoLongo(
                        Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(textoFinal)),
                        numeroColunasImpressao, false);

                foreach (var item in linhasTextoLongo)
                    adicionarLinhaTextoComplementarCupom(ref linhas,
                        item, false, false, false, numeroColunasImpressao);

                mensagem = string.Empty;
                adicionarLinhaTextoComplementarCupom(ref linhas, mensagem, false, false, true);

                // The signature line fills the full printer width: "ASS:" followed by underscores.
                mensagem = "ASS:".PadRight(numeroColunasImpressao, '_');
                adicionarLinhaTextoComplementarCupom(ref linhas,
                    mensagem);

                mensagem = string.Empty;

                // Under the signature goes the registered client's name or, without one, the
                // driver cut at 39 characters; otherwise an empty line is added.
                if (venda.Cliente != null && venda.Cliente.Id > 0)
                {
                    mensagem = venda.Cliente.Nome;
                }
                else
                {
                    if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                        mensagem = Util.SubstringEx(venda.Motorista, 39);
                }

                adicionarLinhaTextoComplementarCupom(ref linhas,
                    mensagem, true, false);
            }

            //perfil40
            if (podeImprimirMensagemPerfil40)
            {
                // Profile-40 informative message, printed only on a first print of sales without
                // term, freight-voucher or installment payments.
                string perfil40 = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos
                    .ParametrizarTextoAMensagemInformativaAoConsumidorDoCupomNaoFiscal);

                if (!Util.IsNullOrTrimEmpty(perfil40))
                {
                    mensagem = string.Empty;

                    // CRLF is first normalised to LF, so exactly one line break in the profile
                    // text gives two receipt lines printed as typed.
                    var quebraTexto = perfil40.Replace("\r\n", "\n").Split('\n');

                    if (quebraTexto.Length == 2)
                    {
                        mensagem = quebraTexto[0];

                        adicionarLinhaTextoComplementarCupom(ref linhas,
                            mensagem);

                        mensagem = quebraTexto[1];

                        adicionarLinhaTextoComplementarCupom(ref linhas,
                            mensagem);
                    }
                    else
                    {
                        // Other texts longer than the printer width are split once at the column
                        // count. Example: 60 characters at 48 columns become 48 plus 12.
                        if (perfil40.Length > numeroColunasImpressao)
                        {
                            mensagem = perfil40.Substring(0,
                                numeroColunasImpressao);
                            adicionarLinhaTextoComplementarCupom(ref linhas,
                                mensagem);

                            mensagem = perfil40.Substring(numeroColunasImpressao);
                            adicionarLinhaTextoComplementarCupom(ref linhas,
                                mensagem);
                        }
                        else
                        {
                            mensagem = perfil40;
                            adicionarLinhaTextoComplementarCupom(ref linhas,
                                mensagem);
                        }
                    }
                }
            }

            // Nothing is appended when no option produced any line, which includes the early-exit
            // cases and e-mail generation.
            if (!Util.IsNullOrTrimEmpty(linhas))
                adicionarBlocoLinhasTextoComplementarCupom(ref texto, linhas);
        }
    }
}
