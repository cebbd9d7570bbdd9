/*
 * Builds the customer, vehicle and closing-message blocks that go into the complementary text of a
 * sale receipt, plus a plain-text instalment summary for e-mail. The customer-data method gathers
 * its lines in a local buffer, optionally nests the vehicle block in that buffer, and appends the
 * whole buffer to the caller's text only at the end. Profile values read through LeituraPerfis and
 * Sistema flags decide which lines appear. Some computed lines (credit balance, fuel consumption)
 * are stored back on the sale so that a later reprint reuses the same text instead of
 * recalculating it. The message-block method picks one of three mutually exclusive layouts
 * (signature, legal instalment declaration, or general message) from the payment types and the
 * reprint and e-mail flags.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        #region Métodos Privados

        /// <summary>
        /// Appends the customer block to texto through ref. It takes either the registered customer
        /// or, failing that, the walk-in customer (ClienteAvulso). It then adds the optional
        /// vehicle block, the optional city/term line and the employee/shift line, and then the
        /// optional credit-balance and fuel-consumption lines. Each line goes into textoTitle
        /// first, and the block is written to texto once at the end.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosClienteVenda(ref String texto, Data.Venda venda,
                                                                      Boolean reimpressao, Boolean imprimindoComprovanteTrocaClienteVenda,
                                                                      Boolean imprimindoValePromocao, Boolean imprimirBlocoDadosVeiculo, Boolean segundaVia)
        {
            // Local accumulator for every line of this block, so the caller's text receives the
            // lines as one unit.
            String textoTitle = String.Empty;
            String buffer = String.Empty;
            // Set from the first payment that carries an instalment-credit detail with a positive
            // Id. It is used later only to decide whether the customer's term description joins
            // the city line.
            Boolean contemPgtoNotaPrazo = false;

            // Seta o valor para true caso a venda/requisição tenha pagamento parcelado no crediário (nota a prazo)
            foreach (Data.Pagamento pgto in venda.Pagamentos)
            {
                if (pgto.DetalhePgtoNotaPrazo != null && pgto.DetalhePgtoNotaPrazo.Id > 0)
                {
                    contemPgtoNotaPrazo = true;
                    break;
                }
            }

            // A registered customer with a positive Id takes precedence. The walk-in customer is
            // looked at only when this test fails.
            if (venda.Cliente != null && venda.Cliente.Id > 0)
            {
                // The name line is printed when the system is not the national-standard version,
                // or when the receipt is a reprint, an exchange voucher, a promotion voucher or a
                // second copy.
                if ((!Sistema.VersaoClientePadraoNacional || reimpressao || imprimindoComprovanteTrocaClienteVenda ||
                     imprimindoValePromocao || segundaVia))
                {
                    buffer = String.Empty;
                    // Only TipoPessoa "F" gets the honorific prefix. Legal entities ("J") and any
                    // other value print the bare identification.
                    if (venda.Cliente.TipoPessoa == "F")
                    {
                        buffer += "ILMO SR: ";
                    }
                    
                    String strIdentificacaoCliente = string.Empty;
                    // The identification is built as optional prefix characters, then a dash, then
                    // the customer code, all in parentheses. When both helper calls return
                    // nothing, the result is just "(1234) NAME". When they return "X" and "", it
                    // is "(X-1234) NAME".
                    strIdentificacaoCliente += definirCaracterModoIdentificacaoPessoa(venda.ModoIdentificacaoCliente);
                    strIdentificacaoCliente += definirCaracterIndicativoFatura(venda);
                    // The dash is added only when some prefix character exists, so there is never
                    // a leading dash before the code.
                    if (!Util.IsNullOrTrimEmpty(strIdentificacaoCliente))
                        strIdentificacaoCliente += "-";
                    strIdentificacaoCliente += venda.Cliente.Codigo.ToString();

                    strIdentificacaoCliente = "(" + strIdentificacaoCliente + ") ";
                    strIdentificacaoCliente += venda.Cliente.Nome;

                    buffer += strIdentificacaoCliente;

                    adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);

                    // Adiciona o endereço quando não for venda consumidor simplificada.
                    if (reimpressao || imprimindoComprovanteTrocaClienteVenda || imprimindoValePromocao || venda.Situacao == SituacoesVenda.Pendente ||
                        segundaVia || venda.TipoDocumentoFiscal != TiposDocumentoFiscal.VendaAVista)
                    {
                        buffer = String.Empty;

                        String enderecoClienteFatura = String.Empty;

                        // An address typed for this sale (Endereco_Consumidor) wins over the
                        // customer's registered main address. If both are missing, no address line
                        // is written.
                        if (Util.IsNullOrTrimEmpty(venda.Endereco_Consumidor))
                        {
                            if (venda.Cliente.EnderecoPrincipal != null)
                            {
                                enderecoClienteFatura = Pessoa.DefinirDescricaoEndereco(venda.Cliente.EnderecoPrincipal, false);
                            }
                        }
                        else
                        {
                            enderecoClienteFatura = venda.Endereco_Consumidor;
                        }

                        if (!Util.IsNullOrTrimEmpty(enderecoClienteFatura))
                        {
                            buffer = buffer + "ENDEREC: " + enderecoClienteFatura;

                            // The "ENDEREC: " line is wrapped to the printer's column count, and
                            // each resulting piece becomes its own receipt line.
                            IList<string> linhasTextoMensagemVendedor = Util.DividirTextoEmLinhas(buffer,
                                Business.ComunicacaoECF.ObterNumeroColunasImpressao());

                            if (!Util.IsNullOrEmpty(linhasTextoMensagemVendedor))
                            {
                                foreach (String linha in linhasTextoMensagemVendedor)
                                {
                                    adicionarLinhaTextoComplementarCupom(ref textoTitle, linha);
                                }
                            }
                        }
                    }
                }

                // The document-number line is rebuilt from empty here. This happens whether or not
                // the name block above ran, so CPF/CNPJ and IE are handled independently of it.
                buffer = String.Empty;


                // Somente adiciona o CPF/CNPJ do cliente caso seja segunda via.
                if (!Sistema.VersaoClientePadraoNacional || segundaVia)
                {
                    if (!Util.IsNullOrTrimEmpty(venda.Cliente.NumeroCPFCNPJ))
                    {
                        buffer += venda.Cliente.TipoPessoa == "F" ? "CPF: " : "CNPJ: ";
                        buffer += venda.Cliente.NumeroCPFCNPJ;
                    }
                }
                // The state registration (IE) is added for legal entities in every mode. It is
                // separated by two spaces when a CPF/CNPJ is already on the same line.
                if (venda.Cliente.TipoPessoa == "J" && !Util.IsNullOrTrimEmpty(venda.Cliente.NumeroRGIE))
                {
                    if (!Util.IsNullOrTrimEmpty(buffer))
                    {
                        buffer += "  ";
                    }
                    buffer += "IE: " + venda.Cliente.NumeroRGIE;
                }

                // Adiciona o bloco com os dados do cliente
                adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);

                // Fim da geração do bloco com os dados do cliente
            }
            else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
            {
                // Adiciona o bloco com os dados do cliente avulso

                if ((!Sistema.VersaoClientePadraoNacional || reimpressao || imprimindoComprovanteTrocaClienteVenda ||
                     imprimindoValePromocao || segundaVia))
                {
                    // The walk-in branch mirrors the registered-customer branch with these
                    // differences: there is no code/identification prefix, a null name becomes
                    // empty, and the address exists only when Logradouro is filled.
                    buffer = String.Empty;
                    if (venda.ClienteAvulso.TipoPessoa == "F")
                    {
                        buffer += "ILMO SR: ";
                    }
                    buffer += venda.ClienteAvulso.Nome ?? String.Empty;

                    adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);

                    // Adiciona o endereço quando não for venda consumidor simplificada.
                    if (reimpressao || imprimindoComprovanteTrocaClienteVenda || imprimindoValePromocao || venda.Situacao == SituacoesVenda.Pendente ||
                        segundaVia || venda.TipoDocumentoFiscal != TiposDocumentoFiscal.VendaAVista)
                    {
                        if (!Util.IsNullOrEmpty(venda.ClienteAvulso.Logradouro))
                        {
                            buffer = string.Empty;

                            // The address text comes from the walk-in customer record itself. No
                            // sale-level override is consulted here, unlike the
                            // registered-customer branch.
                            String enderecoClienteFatura = Pessoa.DefinirDescricaoEnderecoClienteAvulso(venda.ClienteAvulso, false);

                            buffer = buffer + "ENDEREC: " + enderecoClienteFatura;

                            IList<string> linhasTextoMensagemVendedor = Util.DividirTextoEmLinhas(buffer,
                                Business.ComunicacaoECF.ObterNumeroColunasImpressao());

                            if (!Util.IsNullOrEmpty(linhasTextoMensagemVendedor))
                            {
                                foreach (String linha in linhasTextoMensagemVendedor)
                                {
                                    adicionarLinhaTextoComplementarCupom(ref textoTitle, linha);
                                }
                            }
                        }
                    }
                }

                buffer = String.Empty;
                // Somente adiciona o CPF/CNPJ do cliente caso seja segunda via
                if ((!Sistema.VersaoClientePadraoNacional || segundaVia) && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.NumeroCPFCNPJ))
                {
                    buffer += venda.ClienteAvulso.TipoPessoa == "F" ? "CPF: " : "CNPJ: ";
                    buffer += venda.ClienteAvulso.NumeroCPFCNPJ;
                }

                if (venda.ClienteAvulso.TipoPessoa == "J" && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.NumeroRGIE))
                {
                    if (!Util.IsNullOrTrimEmpty(buffer))
                    {
                        buffer += "  ";
                    }
                    buffer += "IE: " + venda.ClienteAvulso.NumeroRGIE;
                }

                // Adiciona o bloco com os dados do cliente
                adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);

                // Fim da geração do bloco com os dados do cliente avulso
            }
            // The vehicle block is written into textoTitle, not into texto. This places its lines
            // between the customer lines and the city/operator lines of the same block.
            if (imprimirBlocoDadosVeiculo)
                adicionarTextoCupomBlocoDadosVeiculo(ref textoTitle, venda);

            // Se for para imprimir bloco adicional com dados do cliente...
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirCidadeUFNoCupom) == "s")
            {
                buffer = string.Empty;

                // The city comes only from the registered customer's main address, even when a
                // walk-in customer was printed above. The name is truncated to 21 characters.
                if (venda.Cliente != null && venda.Cliente.EnderecoPrincipal != null && venda.Cliente.EnderecoPrincipal.Cidade != null && !Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Cidade.Nome))
                {
                    buffer = buffer + "CID: " + venda.Cliente.EnderecoPrincipal.Cidade.Nome.SubstringEx(21);

                    // The UF code is appended after a dash unless it is empty or "EX".
                    if (!Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Cidade.UF) && venda.Cliente.EnderecoPrincipal.Cidade.UF != "EX")
                    {
                        buffer = buffer + "-" + venda.Cliente.EnderecoPrincipal.Cidade.UF;
                    }
                }

                // The customer's term description is appended only for sales paid at least partly
                // by instalment credit (see contemPgtoNotaPrazo).
                if (contemPgtoNotaPrazo && venda.Cliente != null && venda.Cliente.Prazo != null && !Util.IsNullOrTrimEmpty(venda.Cliente.Prazo.Descricao))
                {
                    if (!Util.IsNullOrTrimEmpty(buffer))
                    {
                        buffer = buffer + "  ";
                    }
                    buffer += venda.Cliente.Prazo.Descricao;
                }

                adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);

            }
            // Imprime os dados do operador logíco (Estação, Caixa e Atendente na primeira linha e funcionário na segunda linha)
            buffer = string.Empty;

            // The operator line is always printed. It starts with shift and PDV number and may
            // gain the attendant code. With Turno 2 and NumeroPDV 5 it reads "TN:2 PDV:5".
            string strLinhaOpData = "TN:" + venda.Caixa.Turno + " PDV:" + venda.Caixa.NumeroPDV;
            int codigoAtendente = 0;
            string strIdentificacaoAtendente = string.Empty;

            // Verifica se existe algum item nessa venda com atendente definido
            foreach (Data.ItemVenda item in venda.Itens)
            {
                // Only the first item in Normal situation with a named attendant is used. The loop
                // stops there, so later items' attendants are ignored.
                if (item.Situacao == SituacoesItemVenda.Normal && item.Atendente != null && !Util.IsNullOrTrimEmpty(item.Atendente.Nome))
                {
                    // Confirma a identificacao de um atendente, e já guarda o código do atendente
                    strIdentificacaoAtendente = definirCaracterModoIdentificacaoPessoa(item.Atendente.ModoIdentificacaoPessoa);
                    codigoAtendente = item.Atendente.Codigo;
                    break;
                }
            }

            // Adiciona o atendente
            if (codigoAtendente > 0)
            {
                // The attendant part is added only when that attendant's code is positive. The
                // identification character, if any, precedes the code with a dash, for example "
                // ATEND:X-17".
                strLinhaOpData = strLinhaOpData + " ATEND:" + (Util.IsNullOrTrimEmpty(strIdentificacaoAtendente) ? string.Empty : strIdentificacaoAtendente + "-")
                    + codigoAtendente.ToString();
            }

            // Agora calcula o espaço para o funcionário, baseado na largura do texto do operador lógico (ESTAÇÃO)
            string strAuxFuncionario = "FUNC: ";
            string strAux2Funcionario = " "; // Deixa 1 espaço entre a direita do nome e a esquerda da data do PDV
            // The width is taken for the non-fiscal printer layout only when printing a promotion
            // voucher while Sistema routes vouchers to that printer.
            int numeroColunasImpressao = Business.ComunicacaoECF.ObterNumeroColunasImpressao(imprimindoValePromocao && Sistema.ImprimirValeEmImpressoraNaoFiscal);
            // The room left for the employee name is the full width minus "FUNC: ", the operator
            // text and one separator space. For 48 columns and "TN:2 PDV:5" (10 chars) this gives
            // 48 - 6 - 10 - 1 = 31 characters.
            int numeroCaracteresFuncionario2Linha = numeroColunasImpressao - strAuxFuncionario.Length - strLinhaOpData.Length - strAux2Funcionario.Length;

            string nomeFuncionario;
            if (venda.FuncionarioResponsavel != null && !Util.IsNullOrTrimEmpty(venda.FuncionarioResponsavel.Nome))
            {
                nomeFuncionario = venda.FuncionarioResponsavel.Nome;
            }
            else
            {
                // Without a named responsible employee on the sale, the current responsible person
                // of the last cash register is printed instead.
                nomeFuncionario = Sistema.UltimoCaixa.ResponsavelAtual.Nome;
            }
            // The name is truncated and then right-padded to exactly the computed width, so the
            // operator text ends flush with the right margin of the line.
            strAuxFuncionario += nomeFuncionario.SubstringEx(numeroCaracteresFuncionario2Linha).PadRight(numeroCaracteresFuncionario2Linha);

            buffer = strAuxFuncionario + strAux2Funcionario + strLinhaOpData;

            // Linha do funcionário e caixa operador é impresso junto dos dados do cliente fatura
            adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer, numeroColunasImpressao);
            buffer = String.Empty;

            // Apresenta o saldo disponível de crédito das contas prazo do cliente, membro e responsavel
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirDisponibilidadeContasPrazoCliente) == "s")
            {
                // The credit-balance line is never printed on exchange or promotion vouchers.
                if (!imprimindoComprovanteTrocaClienteVenda && !imprimindoValePromocao)
                {
                    string textoRetorno = string.Empty;

                    if (reimpressao)
                    {
                        // On a reprint the text saved during the original print is reused as is.
                        // It may be empty if nothing was saved then.
                        textoRetorno = venda.TextoSaldoCredito;
                    }
                    else
                    {
                        foreach (Data.Pagamento pgto in venda.Pagamentos)
                        {
                            // Only the first payment of class PrazoCrediado is used, and only when
                            // a balance snapshot was loaded for the screen.
                            if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.PrazoCrediado && venda.SaldoCreditoPrazoApresentacaoTela != null)
                            {
                                // The remaining credit is the snapshot balance minus the net
                                // payment, each step rounded to 2 decimals. A balance of 500.00
                                // with a 120.00 payment and 20.00 change gives 500.00 - 100.00 =
                                // 400.00.
                                Double disponibilidade =
                                    Math.Round(venda.SaldoCreditoPrazoApresentacaoTela.ValorSaldo - Math.Round(pgto.Valor - pgto.ValorTroco, 2), 2);

                                String tipoEntidadeCredito = "CLIENTE";
                                // The label defaults to CLIENTE. Only ContaConveniado and
                                // ContaVeiculo change it.
                                switch (venda.SaldoCreditoPrazoApresentacaoTela.TipoEntidadeCredito)
                                {
                                    case TiposEntidadeCredito.ContaConveniado:
                                        tipoEntidadeCredito = "CONVENIADO";
                                        break;
                                    case TiposEntidadeCredito.ContaVeiculo:
                                        tipoEntidadeCredito = "VEICULO";
                                        break;
                                }

                                // The "c" format uses the current culture's currency symbol and
                                // decimal rules.
                                textoRetorno = "SALDO " + tipoEntidadeCredito + ": " + disponibilidade.ToString("c");

                                // Saving the text on the sale is what lets a reprint show the same
                                // balance without recomputing it.
                                venda.TextoSaldoCredito = textoRetorno;

                                break;
                            }
                        }
                    }

                    // When no qualifying payment exists, textoRetorno stays empty and an empty
                    // line is still passed on.
                    buffer += textoRetorno;
                    adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);
                }
            }

            buffer = String.Empty;

            // Calcula e apresenta o consumo médio do veículo
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirConsumoMedioVeiculo) == "s" &&
                    Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoConsumoMedio)).Equals(0))
            {
                if (!imprimindoComprovanteTrocaClienteVenda && !imprimindoValePromocao)
                {
                    if (reimpressao)
                    {
                        // A reprint reuses the stored consumption text instead of recomputing from
                        // the current vehicle data.
                        buffer = venda.TextoConsumoMedioVeiculo;
                        adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);
                    }
                    else if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo) && venda.Kilometragem > 0)
                    {
                        Data.ItemVenda itemCombustivel = null;

                        // Recupera o primeiro item de combustível, no caso de abastecimento
                        foreach (Data.ItemVenda item in venda.Itens)
                        {
                            // The first item with a fuel record of positive Id is the one whose
                            // quantity is used. Further fuel items are ignored.
                            if (item.Combustivel != null && item.Combustivel.Id > 0)
                            {
                                itemCombustivel = item;
                                break;
                            }
                        }

                        if (itemCombustivel != null)
                        {
                            // Without a loaded vehicle record the consumption is 0, which the
                            // range check below then rejects.
                            Double consumoMedioVeiculo = venda.Veiculo != null ? Veiculo.CalcularConsumoMedioVeiculo(venda.Veiculo, venda.Kilometragem, itemCombustivel.Quantidade) : 0;
                            // The unit defaults to "LT" when the fuel has no type with a positive
                            // Id.
                            String siglaUnidadeMedidaCombustivel = (itemCombustivel.Combustivel.Tipo != null && itemCombustivel.Combustivel.Tipo.Id > 0 ?
                                itemCombustivel.Combustivel.Tipo.SiglaUnidadeMedida : "LT");

                            // The computed value is logged before the range check, so rejected
                            // values still appear in the diagnostic log.
                            Util.GerarLog(TiposLog.Diagnostico, String.Format("Consumo médio calculado para o veículo {0}: {1:0.00} {2}",
                                (venda.Veiculo != null ? venda.Veiculo.Placa : venda.PlacaVeiculo), consumoMedioVeiculo, siglaUnidadeMedidaCombustivel));

                            // Apresenta dado de consumo medio caso esteja dentro de um intervalo para não imprimir consumo
                            // médio distorcido por decorrência de erros no preenchimento de KM e quantidade por atendente.
                            if ((consumoMedioVeiculo > 0) && (consumoMedioVeiculo <= 80))
                            {
                                // Prepara a linha de consumo médio do veículo a ser impressa no cupom
                                String textoConsumoMedioVeiculo = String.Format("QTDE ABASTECIDA: {0:0.000} {1} - MEDIA: {2:0.00} KM/{3}",
                                    itemCombustivel.Quantidade, siglaUnidadeMedidaCombustivel, consumoMedioVeiculo, siglaUnidadeMedidaCombustivel);

                                // Stored so a reprint shows the same line (see the reprint branch
                                // above).
                                venda.TextoConsumoMedioVeiculo = textoConsumoMedioVeiculo;

                                buffer += textoConsumoMedioVeiculo;
                                adicionarLinhaTextoComplementarCupom(ref textoTitle, buffer);
                            }
                        }
                    }
                }
            }

            // Everything gathered in textoTitle, including the nested vehicle block, is appended
            // to the caller's text as one block here.
            adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoTitle);
        }

        /// <summary>
        /// Appends a two-line vehicle block to texto. The first line holds plate, odometer and
        /// brand. The second holds the partner (conveniado) with driver, or the driver with fleet
        /// number.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosVeiculo(ref String texto, Data.Venda venda)
        {
            String textoBuffer = String.Empty;
            String buffer = String.Empty;

            // Adiciona o bloco com os dados do veículo

            // Detalhes

            // 1ª Linha
            // PLACA: ALPD175 KM: 65000 MARCA: FIAT STRADA
            // MARCA: APENAS SE CAMPO NÃO FOR VAZIO

            // 2ª LINHA
            // USUARIO: NOME DO MOTORISTA FROTA: FROTA 45

            // Regras

            // Se o campo não estiver preenchido, então a informação não é adicionada

            // PLACA: ALPD175 KM: 65000 MARCA: FIAT STRADA
            buffer = String.Empty;

            // Only the plate/km/brand line depends on this profile. The second line is built
            // whatever the profile says.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirVeiculoConveniadoNoCupom) == "s")
            {
                // PLACA: ALPD175
                if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo))
                {
                    // The plate is truncated to 8 characters, and the brand is truncated to 14
                    // characters below.
                    buffer = buffer + "PLACA: " + venda.PlacaVeiculo.SubstringEx(8);
                }

                // KM: 65000
                if (venda.Kilometragem > 0)
                {
                    // Each field is separated by one space only when something already precedes
                    // it, so the line never starts with a space.
                    if (buffer.Length > 0)
                    {
                        buffer += " ";
                    }

                    buffer = buffer + "KM: " + venda.Kilometragem.ToString();
                }

                // MARCA: FIAT STRADA
                if (!Util.IsNullOrTrimEmpty(venda.MarcaVeiculo))
                {
                    if (buffer.Length > 0)
                    {
                        buffer += " ";
                    }

                    buffer = buffer + "MARCA: " + venda.MarcaVeiculo.SubstringEx(14);
                }
            }

            // A null buffer is logged as the word NULL.
            Util.GerarLog(TiposLog.Diagnostico, "LogKM: Linha com os dados do veículo para impressão: " + (buffer ?? "NULL"));
            adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

            // USUARIO: NOME USUARIO / MOTORISTA FROTA: FROTA 45
            buffer = String.Empty;
            // A partner with a positive Id takes precedence over the plain driver layout.
            if (venda.Conveniado != null && venda.Conveniado.Id > 0)
            {
                if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                {
                    // With a driver, the partner name is truncated to 21 characters and the driver
                    // is appended after " / " untruncated. Without a driver, the full partner name
                    // is printed.
                    buffer = buffer + "CONVEN.: " + (venda.Conveniado.Nome ?? String.Empty).SubstringEx(21) + " / " + venda.Motorista;
                }
                else
                {
                    buffer = buffer + "CONVEN.: " + (venda.Conveniado.Nome ?? String.Empty);
                }
            }
            else if (!Util.IsNullOrTrimEmpty(venda.Motorista))
            {
                String tipoBeneficiarioTexto = "USUARIO";
                // The same driver line is labelled PILOTO instead of USUARIO when airport
                // particularities are enabled.
                if (Util.HabilitarParticularidadesAeroporto)
                {
                    tipoBeneficiarioTexto = "PILOTO";
                }

                // The driver name is truncated to 20 characters. The fleet number, truncated to
                // 10, is added only for a loaded vehicle with a non-empty number.
                buffer = buffer + tipoBeneficiarioTexto + ": " + venda.Motorista.SubstringEx(20);
                if (venda.Veiculo != null && !Util.IsNullOrTrimEmpty(venda.Veiculo.NumeroFrota))
                {
                    buffer = buffer + " FROTA: " + (venda.Veiculo.NumeroFrota ?? String.Empty).SubstringEx(10);
                }
            }

            adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

            // Both lines are gathered in textoBuffer first and appended to texto together.
            adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoBuffer);

            // Fim da geração do bloco com os dados do veículo
        }

        /// <summary>
        /// Shortcut for normal receipts: it is neither an instalment-credit receipt nor e-mail
        /// text.
        /// </summary>
        private static void adicionarTextoCupomBlocoMensagensVenda(ref String texto, Data.Venda venda, Boolean imprimindoSegundaVia)
        {
            adicionarTextoCupomBlocoMensagensVenda(ref texto, venda, imprimindoSegundaVia, false, false);
        }

        // comprovanteCrediario irá determinar se a linha de assinatura não deverá ser impressa no fim da mensagem.
        // gerandoTextoParaEnvioEmail irá determinar se a impressão ficará sem as linhas de assinaturas e se não haverá a seção de título executivo quando for um comprovante de crediário
        private static void adicionarTextoCupomBlocoMensagensVenda(ref String texto, Data.Venda venda, Boolean imprimindoSegundaVia, Boolean comprovanteCrediario, Boolean gerandoTextoParaEnvioEmail)
        {
            // Only one of three layouts is chosen below: signature
            // (imprimirAssinaturaEspacoDisponível), legal instalment declaration
            // (imprimirRequisicoesCartasFreteCrediario), or the configurable general message
            // (imprimirTextoTituloExecutivo). textoBuffer collects the chosen lines.
            String textoBuffer = String.Empty;
            String buffer = String.Empty;
            Boolean vendaContemNotaPrazo = false;
            Boolean vendaContemCartaFrete = false;
            Boolean vendaContemCrediario = false;
            int tipoMensagemSegundaVia = 0;

            // For an instalment-credit receipt the payment checks are skipped, so all three
            // payment flags stay false and the second-copy message type stays 0.
            if (!comprovanteCrediario)
            {
                // Verifica se o a venda contém pelo menos uma forma de pagamento do tipo "Requisição" (nota a prazo)
                vendaContemNotaPrazo = PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList());

                // Verifica se o a venda contém pelo menos uma forma de pagamento do tipo "Carta Frete"
                vendaContemCartaFrete = PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList());

                // Verifica se o a venda contém pelo menos uma forma de pagamento do tipo "Crediário"
                vendaContemCrediario = PDV.ContemPagamentoCrediario(venda.Pagamentos.ToList());
            }

            // Recupera o tipo de mensagem que será impressa na segunda via da venda, caso haja carta frete ou requisição
            if (vendaContemNotaPrazo)
            {
                // When a sale has both instalment-credit and freight-letter payments, the
                // instalment-credit profile value decides the message type.
                tipoMensagemSegundaVia = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoMensagemSegundaViaComRequisicoes));
            }
            else if (vendaContemCartaFrete)
            {
                tipoMensagemSegundaVia = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoMensagemSegundaViaComCartasFrete));
            }

            // In the national-standard version, type 1 is treated as type 2. A second copy there
            // gets the declaration layout instead of the signature-only layout.
            if (Sistema.VersaoClientePadraoNacional && tipoMensagemSegundaVia == 1)
            {
                // Regra finalizada em 11/06/2015 para que 1a via da Venda Nacional imprima 'TITULO EXECUTIVO'
                tipoMensagemSegundaVia = 2;
            }

            Int32 numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            Boolean imprimirAssinaturaEspacoDisponível = false;
            Boolean imprimirTextoTituloExecutivo = false;
            Boolean imprimirRequisicoesCartasFreteCrediario = false;

            // When generating e-mail text, no layout flag is set, so nothing is added and texto is
            // left unchanged.
            if (!gerandoTextoParaEnvioEmail)
            {
                if (imprimindoSegundaVia)
                {
                    // A second copy without instalment-credit or freight-letter payments, and not
                    // an instalment-credit receipt, adds nothing. A plain crediário payment alone
                    // does not count here.
                    if (!vendaContemNotaPrazo && !vendaContemCartaFrete && !comprovanteCrediario)
                    {
                        return;
                    }

                    if (comprovanteCrediario)
                        imprimirRequisicoesCartasFreteCrediario = true;
                    else
                    {
                        // On a second copy, message type 0 adds nothing, type 1 adds the signature
                        // layout, and any other value adds the declaration layout.
                        if (tipoMensagemSegundaVia == 0)
                        {
                            return;
                        }
                        else if (tipoMensagemSegundaVia == 1)
                        {
                            imprimirAssinaturaEspacoDisponível = true;
                        }
                        else
                        {
                            imprimirRequisicoesCartasFreteCrediario = true;
                        }
                    }
                }
                else if (vendaContemNotaPrazo || vendaContemCartaFrete || vendaContemCrediario)
                {
                    imprimirAssinaturaEspacoDisponível = true;
                }
                else
                {
                    imprimirTextoTituloExecutivo = true;
                }
            }

            if (imprimirAssinaturaEspacoDisponível)
            {
                // Adiciona bloco de assinatura do operador logíco

                buffer = "ASS:" + new String('_', 44);
                adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                // A configured TEF message is printed right under the signature line. An empty or
                // blank profile value adds nothing.
                String mensagemTEF = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MensagemTEFPosicionadaReimpressao);

                if (!Util.IsNullOrTrimEmpty(mensagemTEF))
                {
                    buffer = mensagemTEF;
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);
                }
            }

            if (imprimirRequisicoesCartasFreteCrediario)
            {
                // The title comes from the profile, with a built-in default. It is then stripped
                // of accents and non-printable characters and upper-cased before use in the
                // heading and in the declaration text.
                String tituloExecutivo = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TextoTituloExecutivo);
                if (Util.IsNullOrTrimEmpty(tituloExecutivo))
                {
                    tituloExecutivo = "TÍTULO EXECUTIVO";
                }

                tituloExecutivo = Util.RemoverCaracteresNaoImprimiveis(tituloExecutivo.RemoverAcentos()).ToUpper();

                // Texto sempre vazio
                buffer = "";
                adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, true);

                String strTexto = "*** " + tituloExecutivo + " ***";

                // When "*** TITLE ***" would exceed the width, the title is split into
                // 30-character pieces. Each piece is centred in 30 and framed with stars, giving
                // 38-character lines.
                if (strTexto.Length > numeroColunasImpressao)
                {
                    foreach (string buffer_ in Util.DividirTextoEmLinhas(tituloExecutivo, 30))
                    {
                        // Para que não seja gerado uma impressão passando da largura permitida para a impressora
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, "*** " + Util.CentralizarTexto(buffer_, 30) + " ***", true, false, false, numeroColunasImpressao);
                    }
                }
                else
                {
                    // Para que não seja gerado uma impressão passando da largura permitida para a impressora
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, strTexto, true, false, false, numeroColunasImpressao);
                }

                // Texto sempre vazio
                buffer = "";
                adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, true);

                // Adiciona linha com os nomees e valores dos créditos
                if (comprovanteCrediario)
                {
                    // The heading is centred in half the column count and then marked with the
                    // Expandido formatting.
                    buffer = Util.FormatarTextoImpressao(Util.CentralizarTexto("**DADOS DA PARCELA**", numeroColunasImpressao / 2), FormatacoesTextoImpressao.Expandido);
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, true);

                    // The document-type name is cut to 5 characters and right-aligned in 5, so the
                    // header keeps fixed column positions.
                    buffer = String.Format("VALOR BENS(R$)   QT.PARC  PARC.  No.{0}", Util.SubstringEx(venda.NomeTipoDocumentoFiscal, 5).PadLeft(5));
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                    // This line is added exactly as written, placeholders included. Nothing in
                    // this method substitutes values into it.
                    buffer = "{0,14:N2}{1,10:00}{2,7:00}{3,10:000000}";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                    // Texto sempre vazio
                    buffer = "";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, true);

                    buffer = "VENCIMENTO  VL.PARCELA(R$)  DOCUMENTO";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, false);

                    // The due-date/amount/document row is also added here as an unfilled format
                    // pattern, with the same widths as the rows in
                    // GerarTextoReferentePgtoCrediarioParaEnvioEmail.
                    buffer = "{4,-11:dd/MM/yyyy}{5,15:N2}{6,11}";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, false);

                    // Texto sempre vazio
                    buffer = "";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, true);
                }
                else
                {
                    buffer = String.Format("VALOR BENS(R$)  VENCIM.   No.{0} PARCELA", Util.SubstringEx(venda.NomeTipoDocumentoFiscal, 5).PadLeft(5));
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                    // The due date is based on the first instalment-credit payment's requisition.
                    // Freight letters are consulted only when no such requisition exists.
                    Data.Requisicao requisicao =
                        venda.Pagamentos.Where(p => p.DetalhePgtoNotaPrazo != null && p.DetalhePgtoNotaPrazo.Id > 0).Select(p => p.DetalhePgtoNotaPrazo.Requisicao).FirstOrDefault();

                    DateTime dataFechamentoRequisicao = DateTime.MinValue;
                    int prazoDiasFechamento = 0;
                    if (requisicao != null)
                    {
                        dataFechamentoRequisicao = requisicao.DataFechamento;
                        // DateTime.MinValue means the closing date has not been loaded yet. It is
                        // fetched and stored on the requisition so later uses skip the lookup.
                        if (dataFechamentoRequisicao == DateTime.MinValue)
                        {
                            dataFechamentoRequisicao = RecuperarDataFechamentoRequisicao(requisicao.Id);
                            requisicao.DataFechamento = dataFechamentoRequisicao;
                        }

                        // The customer's term in days is read from the requisition's own customer
                        // parameter, not from the sale's customer.
                        prazoDiasFechamento = Util.ToInt32(requisicao.Cliente.LerParametro((int)ParametrosConsumidor.PrazoDiasCliente));
                    }
                    else
                    {
                        Data.Pagamento pagamento = venda.Pagamentos.Where(p => p.DetalhePgtoCartasFrete != null && p.DetalhePgtoCartasFrete.Id > 0 &&
                            !Util.IsNullOrEmpty(p.DetalhePgtoCartasFrete.CartasFrete)).FirstOrDefault();
                        if (pagamento != null)
                        {
                            // Only the first freight letter of the first qualifying payment is
                            // used, and only when its Id is positive.
                            Data.CartaFrete cartaFrete = pagamento.DetalhePgtoCartasFrete.CartasFrete.FirstOrDefault();
                            if (cartaFrete != null && cartaFrete.Id > 0)
                            {
                                dataFechamentoRequisicao = cartaFrete.DataFechamento;
                                if (dataFechamentoRequisicao == DateTime.MinValue)
                                {
                                    dataFechamentoRequisicao = RecuperarDataFechamentoCartaFrete(cartaFrete.Id);
                                    cartaFrete.DataFechamento = dataFechamentoRequisicao;
                                }

                                prazoDiasFechamento = Util.ToInt32(cartaFrete.Cliente.LerParametro((int)ParametrosConsumidor.PrazoDiasCliente));
                            }
                        }
                    }

                    // The due date is the closing date plus the term days. If neither a
                    // requisition nor a freight letter was found, it stays DateTime.MinValue and
                    // prints as 01/01/0001.
                    dataFechamentoRequisicao = dataFechamentoRequisicao.AddDays(prazoDiasFechamento);

                    // The net total is right-aligned in 14 characters, followed by one space and
                    // the due date.
                    buffer = venda.ValorTotalLiquido.ToString("0.00").PadLeft(14, ' ');
                    buffer += " ";

                    buffer += dataFechamentoRequisicao.ToString("dd/MM/yyyy");

                    // Numbers with fewer than 9 formatted digits are padded to 9 with a trailing
                    // space. Longer ones get a leading space instead. For example, 123 becomes "
                    // 000123 ".
                    if (venda.NumeroDocumentoFiscal.ToString("000000").Length < 9)
                        buffer = buffer + venda.NumeroDocumentoFiscal.ToString("000000").PadLeft(9) + " ";
                    else
                        buffer = buffer + " " + venda.NumeroDocumentoFiscal.ToString("000000").PadLeft(9);

                    // The row always ends with UNICA, because a single instalment is assumed in
                    // this layout.
                    buffer += "  UNICA";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, false);

                    // Texto sempre vazio
                    buffer = "";
                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, true);
                }

                // Adiciona a lista de itens ao texto da mensagem padrão segunda via venda com carta frete ou requisição
                String descricaoResumidaItensVenda = String.Empty;
                // The item summary goes into the declaration only for the
                // requisition/freight-letter layout, never for an instalment-credit receipt.
                if (!comprovanteCrediario)
                {
                    descricaoResumidaItensVenda = obterDescricaoResumidaItensVenda(venda, numeroColunasImpressao);
                }

                // The declaration text is built in three parts: the debt acknowledgement, an
                // optional ", REFERENTE AO CONSUMO DE <items>," clause, and the payment and
                // collection terms ending with the title.
                String textoParteTituloExecutivo1 = "RECONHECO COMO CERTA, LIQUIDA E EXIGIVEL A DIVIDA REPRESENTADA POR ESTE, CUJO VALOR";
                if (!Util.IsNullOrTrimEmpty(descricaoResumidaItensVenda))
                {
                    textoParteTituloExecutivo1 += ", REFERENTE AO CONSUMO DE ";
                    textoParteTituloExecutivo1 += descricaoResumidaItensVenda.ToUpper();
                    textoParteTituloExecutivo1 += ",";
                }

                textoParteTituloExecutivo1 += " PAGAREI NO VENCIMENTO E NAS CONDICOES DE PAGAMENTO ACIMA. EM EVENTUAL ATRASO, " +
                    "AUTORIZO AS MEDIDAS DE COBRANCA E INCLUSAO DE MEU NOME NO BANCO DE DADOS DO SERVICO DE PROTECAO AO CREDITO, " +
                    "VALENDO O PRESENTE COMO " + tituloExecutivo;

                // Accents and non-printable characters are removed before the long text is
                // justified to the printer width. Each justified line is then added separately.
                IList<String> linhasTextoParteTitulo1 = Util.JustificarTextoLongo(Util.RemoverCaracteresNaoImprimiveis(
                    Util.RemoverAcentos(textoParteTituloExecutivo1)), numeroColunasImpressao, false);
                if (!Util.IsNullOrEmpty(linhasTextoParteTitulo1))
                {
                    foreach (String linha in linhasTextoParteTitulo1)
                    {
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, linha, false, false, false, numeroColunasImpressao);
                    }
                }

                // Texto sempre vazio
                buffer = "";
                adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, false, false, true);

                // Adiciona bloco de assinatura do cliente...
                buffer = "ASS:".PadRight(numeroColunasImpressao, '_');
                adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                buffer = String.Empty;
                // Under the signature goes the registered customer's name, or else the driver
                // truncated to 39 characters, or else an empty line.
                if (venda.Cliente != null && venda.Cliente.Id > 0)
                {
                    buffer = venda.Cliente.Nome;
                }
                else if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                {
                    buffer = venda.Motorista.SubstringEx(39);
                }
                adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer, true, false, false);
            }

            // Adiciona mensagem personalizada definida no psws, pelo cliente...
            if (imprimirTextoTituloExecutivo)
            {
                // The general message is an empty or blank profile value when not configured, and
                // then no line is added.
                String mensagemGeral = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MensagemGeralNoCupom);
                if (!Util.IsNullOrTrimEmpty(mensagemGeral))
                {
                    buffer = string.Empty;
                    // Windows and Unix line breaks are normalised before splitting. Only a message
                    // with exactly two lines is printed line by line.
                    String[] linhasTexto = mensagemGeral.Replace("\r\n", "\n").Split('\n');

                    if (linhasTexto.Length == 2)
                    {
                        buffer = linhasTexto[0];
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                        buffer = linhasTexto[1];
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);
                    }
                    else if (mensagemGeral.Length > numeroColunasImpressao)
                    {
                        buffer = mensagemGeral.Substring(0, numeroColunasImpressao);
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);

                        buffer = mensagemGeral.Substring(numeroColunasImpressao);
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);
                    }
                    else
                    {
                        buffer = mensagemGeral;
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, buffer);
                    }
                }
            }

            // The block is appended only when some line was produced. Early returns and empty
            // layouts leave texto untouched.
            if (!Util.IsNullOrTrimEmpty(textoBuffer))
            {
                adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoBuffer);
            }
        }

        #endregion

        #region Métodos Publicos

        /// <summary>
        /// Builds e-mail text for one crediário payment: the complementary receipt text, followed
        /// by the credit amount, the instalment count and one row per instalment. The payment must
        /// carry DetalhePgtoNotaPrazo with a requisition, since both are dereferenced without
        /// checks.
        /// </summary>
        public static String GerarTextoReferentePgtoCrediarioParaEnvioEmail(Data.Venda venda, Data.Pagamento pgto)
        {
            // A fixed 48 columns is used for centring the heading, independent of the connected
            // printer.
            int numeroColunas = 48;
            var textoEmail = DefinirTextoComplementarCupom(venda, false, false, false, false, false, true, true);

            var requisicao = pgto.DetalhePgtoNotaPrazo.Requisicao;

            // Blank lines separate the receipt text from the instalment summary. CRLF is used
            // throughout, matching common e-mail line endings.
            textoEmail += "\r\n\r\n\r\n";
            textoEmail += string.Format("VALOR DO CREDIÁRIO: R$ {0:0.00}\r\n", pgto.Valor);

            textoEmail += string.Format("NÚMERO DE PARCELAS: {0}\r\n\r\n\r\n", requisicao.Parcelas.Count);

            textoEmail += Util.FormatarTextoImpressao(Util.CentralizarTexto("DADOS DAS PARCELAS", numeroColunas), FormatacoesTextoImpressao.Negrito) + "\r\n\r\n";

            textoEmail += "VENCIMENTO  VL.PARCELA(R$)  DOCUMENTO\r\n";
            foreach (var parcela in requisicao.Parcelas)
            {
                // The columns match the printed layout: date left-aligned in 11, value
                // right-aligned in 15 with two decimals, and document number right-aligned in 11.
                textoEmail += String.Format("{0,-11:dd/MM/yyyy}{1,15:N2}{2,11}\r\n", parcela.DataVencimento, parcela.Valor, parcela.NumeroDocumento);
            }

            return textoEmail;
        }

        #endregion
    }
}
