/*
 * Builds fiscal record lines for fueling events (type C2) and for products, services and fuels
 * (type P2), then writes lists of such lines to text files. Each line is an ordered list of typed,
 * fixed-width fields. The record builders recompute an integrity hash for each source entity and
 * compare it with the stored one; on any mismatch, one text field is marked by turning its spaces
 * into '?' and padding it with '?'. The gerarArquivo overloads all reach one five-argument version
 * that formats each field by type, joins the fields, writes the file, optionally signs it and
 * tells the user; gerarArquivoSped writes a pipe-separated variant. The two internal methods run
 * around the daily Z reduction: before it, they load the last meter readings per nozzle; after it,
 * they reload the ECF, write the record files and the XML, and run the linked procedures when a
 * pending reduction was issued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe reponsável pelas operações fiscais.
    /// </summary>
    public partial class Fiscal
    {
        #region ER0204 PAF-ECF

        #region Métodos privados

        /// <summary>
        /// Método utilizado para gerar um registro do tipo C2 para Abastecimentos
        /// que serão lançados na tabela de Abastecimentos de Automação.
        /// </summary>
        /// <param name="abastecimento">
        /// Abastecimento a ser importado.
        /// </param>
        /// <param name="itemVendaComAutomacao">
        /// Item de venda vinculado ao abastecimento.
        /// </param>
        /// <param name="cnpjEmpresa">
        /// CNPJ da empresa que realizou a venda.
        /// </param>
        /// <param name="itemVendaManualComAutomacao">
        /// Item de venda manual para NF que também será vinculado ao abastecimento.
        /// </param>
        /// <returns>
        /// Devolve o registro gerado para a tabela de Abastecimentos de Automação.
        /// </returns>
        private static LinhaArquivoFiscal gerarLinhaRegistroC2TabelaAbastecimentoAutomacao(
            AbastecimentoGenerico abastecimento,
            ItemVenda itemVendaComAutomacao,
            string cnpjEmpresa,
            ItemVendaLancamentoManual itemVendaManualComAutomacao)
        {
            // Starts true so that a fueling known only through its pending record skips the first
            // hash check; every later check runs only while the flag is still true, so a single
            // mismatch marks the whole record.
            bool producaoAutenticada = true;

            // The nozzle comes from the automation record when it exists, otherwise from the
            // pending record, so at least one of the two must be set.
            Bico bico = (abastecimento.AbastecimentoAutomacao != null) ?
                abastecimento.AbastecimentoAutomacao.Bico :
                abastecimento.AbastecimentoPendente.Bico;

            //O abastecimento pode ter vindo de uma integração antes da AUTENTICAÇÃO do executável na máquina instalada com CF Pro, logo...
            if (abastecimento.AbastecimentoAutomacao != null)
                producaoAutenticada = (GerarHashCodePAFECF(abastecimento.AbastecimentoAutomacao) == abastecimento.AbastecimentoAutomacao.HashCodePAFECF);

            // The nozzle hash is compared only if the fueling itself passed, which keeps the flag
            // false once any check has failed.
            if (producaoAutenticada)
                producaoAutenticada = (GerarHashCodePAFECF(bico) == bico.HashCodePAFECF);

            // The ECF hash counts only for fuelings issued on a fiscal coupon whose sale has a
            // persisted ECF (Id > 0); each link of the chain is null-checked before the ECF is
            // read.
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCF && itemVendaComAutomacao != null && itemVendaComAutomacao.Venda != null && itemVendaComAutomacao.Venda.ECF != null && itemVendaComAutomacao.Venda.ECF.Id > 0)
            {
                if (producaoAutenticada)
                    producaoAutenticada = (GerarHashCodePAFECF(itemVendaComAutomacao.Venda.ECF) == itemVendaComAutomacao.Venda.ECF.HashCodePAFECF);
            }

            // Fields are appended in record order and the writer joins them with no separator, so
            // the order and widths below fix the column layout of the C2 line.
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            #region Identifica registro do Arquivo

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "C2"));

            #endregion

            #region CNPJ do estabelecimento

            // Numeric fields keep only their digits in the writer, so a CNPJ stored with dots,
            // slash and dash still fills exactly 14 digits, padded on the left with '0'.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, cnpjEmpresa));

            #endregion

            #region Número sequencial da venda a que o abastecimento foi vinculado

            // The value written is the pending fueling's id, left-aligned and padded with spaces
            // to 15 characters.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, abastecimento.AbastecimentoPendenteId));

            #endregion

            #region Número do tanque

            // Tank, pump and nozzle numbers are written as 3-character text fields, padded on the
            // right with spaces.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, abastecimento.NumeroTanque));

            #endregion

            #region Número da bomba

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, abastecimento.NumeroBomba));

            #endregion

            #region Número do bico

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, abastecimento.NumeroBico));

            #endregion

            #region Descrição do combustível abastecido

            string descricaoCombustivel = abastecimento.Combustivel.Descricao;

            // Marks the record when any integrity check failed: for example, "GASOLINA COMUM" (14
            // characters) becomes "GASOLINA?COMUM??????" once the padding character below is also
            // '?'.
            if (!producaoAutenticada)
                descricaoCombustivel = descricaoCombustivel.Replace(' ', '?');

            // The last argument is the padding character, so a failed check fills the rest of the
            // 20 columns with '?' instead of spaces.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoCombustivel, (producaoAutenticada ? ' ' : '?')));

            #endregion

            #region Data do abastecimento

            // Date and time come from the same DateTime; the writer formats it as yyyyMMdd here
            // and as HHmmss in the next field.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, abastecimento.DataHoraAutomacao));

            #endregion

            #region Hora do abastecimento

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, abastecimento.DataHoraAutomacao));

            #endregion

            #region Encerrante inicial (sem vírgula e em milésimos)

            // Meter readings are scaled to thousandths and rounded to whole units, for example
            // 1523.4567 becomes 1523457 and is written left-padded with '0' to 15 digits.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, Math.Round(abastecimento.EncerranteInicial * 1000, 0)));

            #endregion

            #region Encerrante final (sem vírgula e em milésimos)

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, Math.Round(abastecimento.EncerranteFinal * 1000, 0)));

            #endregion

            #region Situação do abastecimento considerando emissão (Pendente [em branco] / Emitido CF/ Emitido CF-e / Emitido NF)

            // Default status, kept when the situation matches none of the cases below.
            string statusAbastecimentoEmitido = "PENDENTE";

            // Only a coupon-issued fueling has sub-cases; otherwise EmitidoNF gives "EMITIDA NF",
            // Aferido gives "AFERIÇÃO", and an interrupted fueling gives "EMIT CFC" only when
            // ER0204PAFECF is set and the special feature is active.
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCF)
            {
                // When ER0204PAFECF is off, a coupon-issued fueling is reported simply as "EMITIDO
                // CF".
                if (ER0204PAFECF)
                {
                    statusAbastecimentoEmitido = "EMIT CFN";

                    // Training or demonstration fuelings take "EMIT CFM" before the sale type is
                    // looked at.
                    if (abastecimento.FinalidadeAbastecimento == FinalidadesAbastecimento.TreinamentoOuDemonstracao)
                    {
                        statusAbastecimentoEmitido = "EMIT CFM";
                    }
                    else
                    {
                        // Needs a persisted sale: electronic sale types give "EMIT CFA";
                        // otherwise, a non-blank linked manual NF text gives "EMITIDA NF"; if
                        // neither applies, the status stays "EMIT CFN".
                        if (itemVendaComAutomacao != null && itemVendaComAutomacao.Venda != null && itemVendaComAutomacao.Venda.Id > 0)
                        {
                            if (itemVendaComAutomacao.Venda.TipoVenda == TiposVenda.CFe || itemVendaComAutomacao.Venda.TipoVenda == TiposVenda.CFeSAT || itemVendaComAutomacao.Venda.TipoVenda == TiposVenda.NFCe)
                                statusAbastecimentoEmitido = "EMIT CFA";
                            else
                                if (!Util.IsNullOrTrimEmpty(itemVendaComAutomacao.Venda.DadosNFManualVinculada))
                                    statusAbastecimentoEmitido = "EMITIDA NF";
                        }
                    }
                }
                else
                {
                    statusAbastecimentoEmitido = "EMITIDO CF";
                }
            }
            else
                if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoNF)
                    statusAbastecimentoEmitido = "EMITIDA NF";
                else
                    if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.Aferido)
                        statusAbastecimentoEmitido = "AFERIÇÃO";
                    else
                        if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.AbastecimentoInterrompido && ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EmitirItemAbastecimentoInterrompidoLivreFormaPagtoContaCliente))
                            statusAbastecimentoEmitido = "EMIT CFC";

            // Written as a 10-character text field, padded on the right with spaces.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, statusAbastecimentoEmitido));

            #endregion

            #region Informações de identificação do ECF (modelo, n. série, data e hora da venda) se o abastecimento foi vinculado a um ECF

            // ECF serial number, sale date and sale time are filled only for a coupon-issued
            // fueling that has a sale item.
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCF && itemVendaComAutomacao != null)
            {
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, itemVendaComAutomacao.Venda.ECF.NumeroSerie));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, itemVendaComAutomacao.Venda.DataHoraInicioOperacaoECF));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, itemVendaComAutomacao.Venda.DataHoraInicioOperacaoECF));
            }
            else
            {
                // The blanks use the Alfanumerico type on purpose: a Data or Hora field with a
                // null value would be written by the writer as today's date or the current time
                // instead of spaces.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 8, String.Empty));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 6, String.Empty));
            }

            #endregion

            #region Número físico do cupom fiscal (ECF)

            // The coupon number is taken from the automation record only when the fueling was
            // issued on a coupon; in every other case 0 is written, which the writer pads to
            // "000000000".
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCF && abastecimento.AbastecimentoAutomacao != null)
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, abastecimento.AbastecimentoAutomacao.NumeroDocumentoFiscal));
            else
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, 0));

            #endregion

            #region Número físico da nota fiscal

            // The same NumeroDocumentoFiscal property feeds this 6-digit field, but only when the
            // fueling was issued on a nota fiscal; otherwise 0 is written.
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoNF && abastecimento.AbastecimentoAutomacao != null)
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, abastecimento.AbastecimentoAutomacao.NumeroDocumentoFiscal));
            else
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, 0));

            #endregion

            #region Litragem relativa ao abastecimento que foi agrupado ao item de venda incluído no cupom fiscal ou na nota fiscal manual válida (sem vírgula e em milésimos)

            // The liters come from the coupon sale item or from the manual NF item, depending on
            // the situation; with neither, 0 is written.
            double litragem = 0;

            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCF && itemVendaComAutomacao != null)
                litragem = itemVendaComAutomacao.Quantidade;
            else
                if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoNF && itemVendaManualComAutomacao != null)
                    litragem = itemVendaManualComAutomacao.Quantidade;

            // Scaled to thousandths like the meter readings: 35.5 liters gives 35500, written as
            // "0000035500".
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 10, Math.Round(litragem * 1000, 0)));

            #endregion

            // The caller owns the returned line and passes it, with the others, to one of the file
            // writers.
            return linhaRegistro;
        }

        /// <summary>
        /// Método utilizado para gerar um registro do tipo P2 para o arquivo de Mercadorias e Serviços 
        /// a ser gerado.
        /// </summary>
        /// <param name="tipoItem">
        /// Tipo do item.
        /// </param>
        /// <param name="item">
        /// Item (produto, serviço ou combustível).
        /// </param>
        /// <param name="cnpjEmpresa">
        /// CNPJ da empresa.
        /// </param>
        /// <param name="listaPrecoSelecionada">
        /// Número da lista de preço selecionada.
        /// </param>
        /// <returns>
        /// Devolve o registro gerado para o arquivo de Mercadorias e Serviços.
        /// </returns>
        private static LinhaArquivoFiscal gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda tipoItem, Object item, string cnpjEmpresa, int listaPrecoSelecionada)
        {
            // The P2 layout is code, description, unit, IAT, IPPT, taxation letter, tax rate and
            // price, after the type marker and CNPJ.
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            #region Identifica registro do Arquivo

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "P2"));

            #endregion

            #region CNPJ da empresa

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, cnpjEmpresa));

            #endregion

            #region Código do produto/serviço/combustível

            // The 14-character code comes from Venda.ObterCodigoFiscalItem, so P2 codes match the
            // codes that method gives for the same item.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Venda.ObterCodigoFiscalItem(tipoItem, item)));

            #endregion

            #region Variáveis de controle

            string descricao, siglaUnidadeMedida, identificacaoIAT, identificacaoInteiroNao, identificacaoTributacao;
            double aliquota, preco;
            // Starts false, but each branch below sets it from that item's own hash check before
            // it is read.
            bool producaoAutenticada = false;

            #endregion

            #region Se o tipo de item que se está buscando informações for produto

            if (tipoItem == TiposEntidadeItemVenda.Produto)
            {
                // The item must really be a Produto when tipoItem says so; with a mismatch, "as"
                // yields null and the next line throws.
                Produto produto = item as Produto;

                producaoAutenticada = (GerarHashCodePAFECF(produto) == produto.HashCodePAFECF);
                descricao = produto.Descricao;
                siglaUnidadeMedida = produto.SiglaUnidadeMedida;
                identificacaoIAT = produto.IAT;
                identificacaoInteiroNao = produto.IPPT;
                // Only the first character of the tax situation code is kept, uppercased, so the
                // code must not be empty.
                identificacaoTributacao = produto.CodigoSituacaoTributaria.Substring(0, 1).ToUpper();

                aliquota = 0;

                // A rate is written only for taxed ("T") products; for example a PercentualICMS of
                // 18 becomes 1800 and fills the 4-digit field.
                if (identificacaoTributacao == "T")
                    aliquota = Math.Round(produto.PercentualICMS.GetValueOrDefault() * 100, 2);


                // Price list 1, or a missing or zero term price, selects the cash price; for
                // example a cash price of 4.99 becomes 499 cents.
                if (listaPrecoSelecionada == 1 || produto.PrecoVendaPrazo.GetValueOrDefault() <= 0)
                    preco = Math.Round(produto.PrecoVendaVista.GetValueOrDefault() * 100, 2);
                else
                    preco = Math.Round(produto.PrecoVendaPrazo.GetValueOrDefault() * 100, 2);
            }
            #endregion

            #region Se o tipo de item que se está buscando informações for serviço

            else
                if (tipoItem == TiposEntidadeItemVenda.Servico)
                {
                    Servico servico = item as Servico;

                    producaoAutenticada = (GerarHashCodePAFECF(servico) == servico.HashCodePAFECF);
                    descricao = servico.Descricao;
                    siglaUnidadeMedida = servico.SiglaUnidadeMedida;
                    identificacaoIAT = servico.IAT;
                    // Services always get "P" as their IPPT indicator.
                    identificacaoInteiroNao = "P";

                    identificacaoTributacao = servico.CodigoSituacaoTributaria.Substring(0, 1).ToUpper();

                    aliquota = 0;
                    // Services take a rate only when their taxation letter is "S", and that rate
                    // comes from the ISSQN percentage.
                    if (identificacaoTributacao == "S")
                        aliquota = Math.Round(servico.PercentualISSQNAplicavel * 100, 2);

                    // Same price-list rule as for products, but the service prices are read
                    // without GetValueOrDefault.
                    if (listaPrecoSelecionada == 1 || servico.PrecoVendaPrazo <= 0)
                        preco = Math.Round(servico.PrecoVendaVista * 100, 2);
                    else
                        preco = Math.Round(servico.PrecoVendaPrazo * 100, 2);
                }

                #endregion

                #region Se o tipo de item que se está buscando informações for combustível

                else
                {
                    // Fuels use fixed indicators: IAT "T", IPPT "T", taxation "F" and a rate of 0.
                    Combustivel combustivel = item as Combustivel;

                    descricao = combustivel.Descricao;
                    siglaUnidadeMedida = combustivel.Tipo.SiglaUnidadeMedida;
                    identificacaoIAT = "T";
                    identificacaoInteiroNao = "T";
                    identificacaoTributacao = "F";

                    aliquota = 0;

                    // The integrity chain for fuel runs fuel, then fuel type, then current price;
                    // each step is checked only if the previous one passed.
                    producaoAutenticada = (GerarHashCodePAFECF(combustivel) == combustivel.HashCodePAFECF);

                    if (producaoAutenticada)
                        producaoAutenticada = (GerarHashCodePAFECF(combustivel.Tipo) == combustivel.Tipo.HashCodePAFECF);

                    //Busca o preço vigente do combustível:
                    PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(combustivel);

                    // With no current price the price is 0 and the price hash is never checked, so
                    // only the fuel and its type decide the marking.
                    if (precoCombustivel == null)
                        preco = 0;
                    else
                    {
                        // The cash price is truncated to 2 decimals before scaling, so a price
                        // that truncates to 5.67 is written as 567 cents.
                        preco = Math.Round(Util.TruncarValor(precoCombustivel.PrecoVendaVista.GetValueOrDefault(), 2) * 100, 2);


                        if (producaoAutenticada)
                            producaoAutenticada = (GerarHashCodePAFECF(precoCombustivel) == precoCombustivel.HashCodePAFECF);
                    }
                }
                #endregion

            #region Descrição do item (produto, serviço ou combustível)

            // The description is never marked; only the unit field below shows a failed check.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, descricao));

            #endregion

            #region Unidade ou medida do item

            // Marks the unit on failure, for example "L" becomes "L?????" across the 6 columns.
            if (!producaoAutenticada)
                siglaUnidadeMedida = siglaUnidadeMedida.Replace(' ', '?');

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 6, siglaUnidadeMedida, (producaoAutenticada ? ' ' : '?')));

            #endregion

            #region Indicador IAT do item

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, identificacaoIAT));

            #endregion

            #region Indicador IPPT do item

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, identificacaoInteiroNao));

            #endregion

            #region Identificação da tributação (T = tributado / S = serviço / F = não tributado / I = isento / N = não incidente)

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, identificacaoTributacao));

            #endregion

            #region Alíquota do imposto correspondente ao item

            // The rate is written as 4 digits, padded on the left with '0'.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, aliquota));

            #endregion

            #region Preço do item, em centavos. Quando o item for um combustível, preço referente ao preço vigente de venda vista do combustível.

            // The price, already in cents, is written as 12 digits, padded on the left with '0'.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, preco));

            #endregion

            // The caller collects these lines and passes them to one of the file writers.
            return linhaRegistro;
        }

        /// <summary>
        /// Gera um arquivo para um determinado caminho, considerando uma lista de linhas, sendo que cada uma das linhas
        /// referenciadas deve conter os campos específicos a serem gravados no arquivo.
        /// </summary>
        /// <param name="linhas">
        /// Linhas do arquivo a ser gerado.
        /// </param>
        /// <param name="caminhoArquivo">
        /// Caminho do arquivo a ser gerado.
        /// </param>
        private static void gerarArquivo(List<LinhaArquivoFiscal> linhas, string caminhoArquivo)
        {
            // The shortest overload always asks for the digital signature.
            gerarArquivo(linhas, caminhoArquivo, true);
        }

        /// <summary>
        /// Gera um arquivo para um determinado caminho, considerando uma lista de linhas, sendo que cada uma das linhas
        /// referenciadas deve conter os campos específicos a serem gravados no arquivo.
        /// </summary>
        /// <param name="linhas">
        /// Linhas do arquivo a ser gerado.
        /// </param>
        /// <param name="caminhoArquivo">
        /// Caminho do arquivo a ser gerado.
        /// </param>
        /// <param name="incluirAssinaturaEAD">
        /// Indica se deve ser incluída assinatura digital EAD no arquivo.
        /// </param>
        private static void gerarArquivo(List<LinhaArquivoFiscal> linhas, string caminhoArquivo, bool incluirAssinaturaEAD)
        {
            // Uses the plain layout without pipes and shows the file location after writing.
            gerarArquivo(linhas, caminhoArquivo, incluirAssinaturaEAD, false, true);
        }

        /// <summary>
        /// Gera um arquivo para um determinado caminho, considerando uma lista de linhas, sendo que cada uma das linhas
        /// referenciadas deve conter os campos específicos a serem gravados no arquivo.
        /// </summary>
        /// <param name="linhas">
        /// Linhas do arquivo a ser gerado.
        /// </param>
        /// <param name="caminhoArquivo">
        /// Caminho do arquivo a ser gerado.
        /// </param>
        /// <param name="incluirAssinaturaEAD">
        /// Indica se deve ser incluída assinatura digital EAD no arquivo.
        /// </param>
        /// <param name="utilizaVerticalBar">
        /// Indica se deverá utilizar vertical bar (BarraVertical) antes e depois de cada conteúdo da linha no arquivo.
        /// </param>
        /// <param name="mostrarMsgLocalArquivo">
        /// Indica se deverá ser exibida mensagem com o local do arquivo gerado.
        /// </param>
        private static void gerarArquivo(List<LinhaArquivoFiscal> linhas, string caminhoArquivo, bool incluirAssinaturaEAD, bool utilizaVerticalBar, bool mostrarMsgLocalArquivo)
        {
            // Each record becomes one string whose fields are joined in the order they were added.
            List<string> arquivo = new List<string>();

            foreach (LinhaArquivoFiscal linha in linhas)
            {
                string linhaAGravar = string.Empty;

                foreach (CampoArquivoFiscal campo in linha)
                {
                    string conteudoCampoPreenchido = string.Empty;
                    // A null value becomes empty text, so it is written as padding only (or as
                    // today's date or the current time in date and time fields).
                    string conteudoCampo = campo.Valor != null ? campo.Valor.ToString() : string.Empty;

                    switch (campo.Tipo)
                    {
                        case TiposCampoArquivoFiscal.Numerico:
                            // Numeric fields keep only digits, are cut to the field width and are
                            // padded on the left with '0' unless the field sets its own padding
                            // character.
                            conteudoCampoPreenchido = Util.SubstringEx(Util.ObterApenasNumeros(conteudoCampo), campo.Tamanho).PadLeft(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? '0');

                            break;
                        case TiposCampoArquivoFiscal.Data:
                            // A value that is not a DateTime (including null) falls back to
                            // today's date.
                            DateTime dataCampo = (campo.Valor as DateTime?) ?? DateTime.Today;

                            conteudoCampoPreenchido = dataCampo.Date.ToString("yyyyMMdd");

                            break;
                        case TiposCampoArquivoFiscal.Hora:
                            // A value that is not a DateTime falls back to the current time.
                            DateTime hora = (campo.Valor as DateTime?) ?? DateTime.Now;

                            conteudoCampoPreenchido = hora.ToString("HHmmss");

                            break;
                        default:
                            // Text fields have accents removed, are cut to the field width and are
                            // padded on the right with spaces unless the field sets its own
                            // padding character.
                            conteudoCampoPreenchido = Util.SubstringEx(Util.RemoverAcentos(conteudoCampo), campo.Tamanho).PadRight(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? ' ');

                            break;
                    }

                    // With pipes, each field is wrapped on both sides, so two fields A and B give
                    // "|A||B|".
                    if (utilizaVerticalBar)
                        linhaAGravar += "|" + conteudoCampoPreenchido + "|";
                    else
                        linhaAGravar += conteudoCampoPreenchido;
                }

                arquivo.Add(linhaAGravar);
            }

            try
            {
                // WriteAllLines replaces any existing file at the path.
                File.WriteAllLines(caminhoArquivo, arquivo);

                // The signature is added only after the whole file is written; a failure in either
                // step shows the error and skips the success message.
                if (incluirAssinaturaEAD)
                    IncluirAssinaturaDigitalEAD(caminhoArquivo);
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar o arquivo.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);

                return;
            }

            // Reached only when the write and the optional signature both succeeded.
            if (mostrarMsgLocalArquivo)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado em:\r\n" + caminhoArquivo, TiposMensagem.Informacao);
        }

        /// <summary>
        /// Pipe-separated variant: each field is preceded by "|" and the line ends with "|", so
        /// fields A and B give "|A|B|"; dates are written as ddMMyyyy and numeric fields are not
        /// reduced to digits.
        /// </summary>
        private static void gerarArquivoSped(List<LinhaArquivoFiscal> linhas, string caminhoArquivo, bool incluirAssinaturaEAD)
        {
            List<string> arquivo = new List<string>();

            foreach (LinhaArquivoFiscal linha in linhas)
            {
                string linhaAGravar = string.Empty;

                foreach (CampoArquivoFiscal campo in linha)
                {
                    string conteudoCampoPreenchido = string.Empty;
                    string conteudoCampo = campo.Valor != null ? campo.Valor.ToString() : string.Empty;

                    switch (campo.Tipo)
                    {
                        case TiposCampoArquivoFiscal.Numerico:
                            // SuprimirEspacosEmBranco writes the value only cut to the field
                            // width, with no padding, so the field length can vary.
                            if (campo.SuprimirEspacosEmBranco)
                                conteudoCampoPreenchido = Util.SubstringEx(conteudoCampo, campo.Tamanho);
                            else
                                conteudoCampoPreenchido = Util.SubstringEx(conteudoCampo, campo.Tamanho).PadLeft(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? '0');

                            break;
                        case TiposCampoArquivoFiscal.Data:
                            DateTime dataCampo = (campo.Valor as DateTime?) ?? DateTime.Today;

                            conteudoCampoPreenchido = dataCampo.Date.ToString("ddMMyyyy");

                            break;
                        case TiposCampoArquivoFiscal.Hora:
                            DateTime hora = (campo.Valor as DateTime?) ?? DateTime.Now;

                            conteudoCampoPreenchido = hora.ToString("HHmmss");

                            break;
                        default:
                            if (campo.SuprimirEspacosEmBranco)
                                conteudoCampoPreenchido = Util.SubstringEx(Util.RemoverAcentos(conteudoCampo), campo.Tamanho);
                            else
                                conteudoCampoPreenchido = Util.SubstringEx(Util.RemoverAcentos(conteudoCampo), campo.Tamanho).PadRight(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? ' ');

                            break;
                    }

                    linhaAGravar += ("|" + conteudoCampoPreenchido);
                }

                // Closes the last field; with no fields at all, the line is just "|".
                linhaAGravar += "|";

                arquivo.Add(linhaAGravar);
            }

            try
            {
                File.WriteAllLines(caminhoArquivo, arquivo);

                if (incluirAssinaturaEAD)
                    IncluirAssinaturaDigitalEAD(caminhoArquivo);
            }
            catch (Exception ex)
            {
                // Errors are shown to the user, but this variant never shows a success message.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar o arquivo.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
            }
        }
        #endregion

        #region Métodos internos

        /// <summary>
        /// Procedimentos a serem executados antes da emissão da Redução Z.
        /// </summary>
        internal static void ExecutarProcedimentosLogoAntesEmissaoRZ()
        {
            //Se não for este ER, não continua...
            if (!Sistema.VersaoClientePadraoNacional)
                return;

            // The status shown here is hidden again at the end of the method.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando procedimentos anteriores à Redução Z");

            // All last meter readings per nozzle are loaded before the reduction and passed to the
            // shared procedure.
            List<UltimoEncerranteBico> ultimosEncerrantesBicos = DAO.RecuperarLista<UltimoEncerranteBico>();

            List<Int32> idsVendasGeradas;
            // A null reduction is passed because no Z reduction exists yet; the generated sale ids
            // are not used.
            executarProcedimentosVinculadosEmissaoRZ(null, out idsVendasGeradas, ultimosEncerrantesBicos);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Procedimentos a serem executados logo após a emissão da Redução Z.
        /// </summary>
        /// <param name="rz"></param>
        /// <param name="emitiuRZPendente"></param>
        /// <param name="idsVendasGeradasBaixaAbastecimentosPendentes"></param>
        /// <param name="ultimosEncerrantesBicos"></param>
        internal static void ExecutarProcedimentosLogoAposEmissaoRZ(ReducaoZ rz, bool emitiuRZPendente, out List<int> idsVendasGeradasBaixaAbastecimentosPendentes, List<UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            // The out parameter is set first so that the early return below leaves it null.
            idsVendasGeradasBaixaAbastecimentosPendentes = null;

            //Se não for este ER, não continua...
            if (!Sistema.VersaoClientePadraoNacional)
                return;

            //Chamada de método para tentar atualizar objetos que JÁ haviam sido carregados por outro cliente, quando mais de um CF Pro utiliza a mesma base de dados..
            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            // Lazy loading is forced only while the record files and the XML are generated, and it
            // is switched off again below, also when they throw.
            CacheDados.ForcarLazyLoad = true;

            bool geradoProcedimentosIniciaisPAFECF = false;
            try
            {
                // The ECF is reloaded by id so that the files are built from the current database
                // state after the session was cleared.
                rz.ECF = ECF.RecuperarPorId(rz.ECF.Id);

                // The record files are generated for every reduction, before the ER0204PAFECF
                // check below.
                GerarArquivoRegistrosPAFECF(rz);

                if ((rz != null) && ER0204PAFECF && Sistema.VersaoClientePadraoNacional)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando procedimentos posteriores à Redução Z");

                    geradoProcedimentosIniciaisPAFECF = true;
                    // Marks that the status is already shown, so it is not shown a second time
                    // below.
                    try
                    {
                        GerarXMLReducaoZ_PAFECF(rz);
                    }
                    catch (Exception ex)
                    {
                        // An XML failure is only logged, so the procedures after it still run.
                        Util.GerarLog(TiposLog.Erro, "ERRO ao gerar o XML da Redução Z (PAF-ECF): " + Util.GetExceptionDetails(ex));
                    }
                }
            }
            finally
            {
                CacheDados.ForcarLazyLoad = false;
            }


            // The linked procedures run only when a pending reduction was issued; otherwise the
            // out list stays null.
            if (emitiuRZPendente)
            {
                if (!geradoProcedimentosIniciaisPAFECF)
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando procedimentos posteriores à Redução Z");

                // These procedures fill the sale ids generated when pending fuelings are settled,
                // using the meter readings passed in.
                executarProcedimentosVinculadosEmissaoRZ(rz, out idsVendasGeradasBaixaAbastecimentosPendentes, ultimosEncerrantesBicos);
            }

            // Hides the status whichever branches ran, including when it was never shown.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        #endregion
        #endregion
    }
}
