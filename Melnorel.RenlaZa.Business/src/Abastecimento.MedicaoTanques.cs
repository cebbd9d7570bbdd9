/*
 * Adjusts and reports fuel tank readings and settles pending pump dispensings. All methods are
 * static and share CacheDados for user prompts and for the cached list of dispensings. A tank
 * reading query can have pending volumes subtracted per tank and fuel, can be checked against
 * registered tanks by automation code, and can be printed as a fixed-width management report on
 * the fiscal printer. A leftover fuel balance is cut into receipts of random size near a
 * configured value, and each receipt can carry a descending pump meter reading. Settling an
 * attendant's dispensings reloads CacheDados.ListaAbastecimentos, so nozzle blocking by meter
 * divergence uses the latest load.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Returns the smallest IdUltimoAbastecimentoRecebidoAutomacao across the controls. LINQ
        /// Min over ints throws InvalidOperationException on an empty list, so callers must pass at
        /// least one control.
        /// </summary>
        private static int obterIdAbastecimentoPendenteMaisAntigo(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimoAbastecimentoRecebidoAutomacao);
        }

        /// <summary>
        /// Works the same way for IdUltimaManutencaoBico and has the same non-empty requirement.
        /// </summary>
        private static int obterIdManutencaoBicoMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaManutencaoBico);
        }

        /// <summary>
        /// Matches by nozzle Id, not by reference. Returns null when the nozzle has no control in
        /// the list, and the first match when several controls share the nozzle.
        /// </summary>
        private static ControleCupomRemanescentePAFECF obterControleCupomRemanescentePAFECFBico(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF, Data.Bico bico)
        {
            return controlesCupomRemanescentePAFECF.FirstOrDefault(c => c.Bico.Id == bico.Id);
        }

        /// <summary>
        /// Looks up the last meter reading by nozzle Id in the same way, and returns null when
        /// there is none.
        /// </summary>
        private static UltimoEncerranteBico obterUltimoEncerranteBico(List<UltimoEncerranteBico> ultimosEncerrantesBico, Data.Bico bico)
        {
            return ultimosEncerrantesBico.FirstOrDefault(c => c.Bico.Id == bico.Id);
        }

        #region Métodos Públicos

        /// <summary>
        /// Changes the items of consultaMedicao in place and returns the same instance. Nothing
        /// changes when there are no pending dispensings or when the user answers no.
        /// </summary>
        public static ConsultaMedicaoFisica TratarSubtracaoAbastecimentosPendentesEstoqueEscritural(ConsultaMedicaoFisica consultaMedicao)
        {
            List<AbastecimentoPendente> abastecimentosPendentes = RecuperarListaAbastecimentosPendentes(false, 0, 0, false, false);

            if (!abastecimentosPendentes.IsNullOrEmpty())
            {
                // plural sets the Portuguese word endings in the prompt: one dispensing reads
                // singular, two or more read plural.
                bool plural = abastecimentosPendentes.Count > 1;                

                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("ATENÇÃO! Existe{0} {1} abastecimento{2} pendente{2}, que ainda não baix{3} o estoque escritural pois ainda não ger{3} cupo{4} fisca{5}.\r\n\r\n" +
                                                                                         "Deseja que, no resultado desta consulta, esse{2} abastecimento{2} seja{0} subtraído{2} do estoque escritural, para garantir a fidelidade com o estoque físico?",
                                                                                          plural ? "m" : "", abastecimentosPendentes.Count, plural ? "s" : "", plural ? "aram" : "ou", plural ? "ns" : "m", plural ? "is" : "l"), TiposMensagem.Alerta, true))
                {
                    foreach (ItemConsultaMedicaoFisica icmf in consultaMedicao.Itens)
                    {
                        // Adds up the pending quantities whose nozzle feeds this item's tank and
                        // whose fuel matches the item's fuel, rounded to 3 decimals.
                        double quantidadeAbastecimentosPendentes = Math.Round(abastecimentosPendentes.Where(ap => icmf.Tanque != null && ap.Bico.Tanque.Id == icmf.Tanque.Id && ap.Combustivel.Id == icmf.Combustivel.Id).Sum(ap => ap.Quantidade), 3);

                        if (quantidadeAbastecimentosPendentes > 0)
                        {
                            // Example: Volume 5000.000 with 120.500 pending becomes 4879.500. With
                            // CapacidadeTratada 15000 the complement becomes 10120.500, so volume
                            // plus complement still equals capacity.
                            icmf.Volume = Math.Round(icmf.Volume - quantidadeAbastecimentosPendentes, 3);
                            icmf.VolumeComplementar = Math.Round(icmf.Tanque.Tipo.CapacidadeTratada - icmf.Volume, 3);
                        }
                    }
                }
            }

            return consultaMedicao;
        }

        /// <summary>
        /// Builds the whole report as text sized to the printer's column count, then sends it in
        /// one call as the stock report type.
        /// </summary>
        public static void ImprimirRelatorioGerencialConsultaMedicaoTanques(ConsultaMedicaoFisica consultaMedicaoTanques)
        {
            var numColunasSemFormatacao = ComunicacaoECF.ObterNumeroColunasImpressao();

            var relatorioGerencial = new StringBuilder();

            string tipoMedicao = string.Empty;

            // A measurement type outside these four cases leaves the title suffix empty.
            switch (consultaMedicaoTanques.TipoMedicao)
            {
                case TiposMedicaoTanque.CAPTURADA_DO_MEDIDOR:

                    tipoMedicao = "CAPTURADA DO MEDIDOR";

                    break;

                case TiposMedicaoTanque.AberturaCaixaDigitada:

                    tipoMedicao = "ABERTURA CAIXA (DIGITADA)";

                    break;

                case TiposMedicaoTanque.AberturaCaixaCapturada:

                    tipoMedicao = "ABERTURA CAIXA (CAPTURADA)";

                    break;

                case TiposMedicaoTanque.EstoqueEscritural:

                    tipoMedicao = "ESTOQUE ESCRITURAL";

                    break;
            }

            // pdv is null when NumeroPDV has no registered PDV. In that case the header shows the
            // fallback label instead of the PDV and coverage.
            var pdv = PDV.RecuperarPorId(consultaMedicaoTanques.NumeroPDV);

            //Imprime o título do relatório
            relatorioGerencial.AppendLine(Util.CentralizarTexto(string.Format("LEITURA TANQUES-{0}", tipoMedicao), numColunasSemFormatacao));

            //Imprime as informações de dados da geração da consulta medição 

            relatorioGerencial.AppendLine();
            // Printers with 48 columns or more get a four-digit year and the coverage description.
            // Narrower ones drop the coverage and use a two-digit year. Both versions are cut and
            // padded to exactly the column count.
            if (numColunasSemFormatacao >= 48)
            {
                string infosPDV;
                if (pdv != null)
                    infosPDV = string.Format("PDV:{0} COB:{1}", consultaMedicaoTanques.NumeroPDV, pdv.Cobertura.Descricao);
                else
                    infosPDV = "- LANÇADA NO PFWIN";
                relatorioGerencial.AppendLine(Util.SubstringEx(string.Format("DATA MOV. : {0:dd/MM/yyyy} TN:{1} {2}", consultaMedicaoTanques.DataMovimento, consultaMedicaoTanques.Turno, infosPDV), numColunasSemFormatacao).PadRight(numColunasSemFormatacao));
            }
            else
            {
                string infosPDV;
                if (pdv != null)
                    infosPDV = string.Format("PDV:{0}", consultaMedicaoTanques.NumeroPDV);
                else
                    infosPDV = "- PFWIN";
                relatorioGerencial.AppendLine(Util.SubstringEx(string.Format("DATA MOV: {0:dd/MM/yy} TN:{1} {2}", consultaMedicaoTanques.DataMovimento, consultaMedicaoTanques.Turno, infosPDV), numColunasSemFormatacao).PadRight(numColunasSemFormatacao));
            }
            // DataHoraTerminoLeitura is the time the reading finished. The print time is added
            // separately at the end.
            relatorioGerencial.AppendLine(Util.SubstringEx(string.Format("ESTOQUE EM: {0:dd/MM/yyyy} as {0:HH:mm}", consultaMedicaoTanques.DataHoraTerminoLeitura), numColunasSemFormatacao).PadRight(numColunasSemFormatacao));

            //Imprime o cabeçalho dos dados da consulta medição

            relatorioGerencial.AppendLine(new string('=', numColunasSemFormatacao));
            // The 11-character label, numColunas-37 spaces and a 26-character tail fill exactly
            // one line, so at least 37 columns are assumed. At 48 columns the gap is 11 spaces.
            relatorioGerencial.AppendLine("COMBUSTIVEL" + new string(' ', numColunasSemFormatacao - 37) + "TQ   VOLUME  COMPLEM.   % ");
            relatorioGerencial.AppendLine(new string('=', numColunasSemFormatacao));

            //Imprime os itens da consulta medição
            int tamanhoMaximoExibicaoDescricaoCombustivel = numColunasSemFormatacao - 28;

            // Each row has the description padded to columns minus 28, then the tank Id in 3,
            // volume and complement in 8 each, and the percentage in 5, with four separating
            // spaces: (n-28) + 24 + 4 = n. At 48 columns the description gets 20 characters.
            foreach (ItemConsultaMedicaoFisica item in ordenarItensConsultaMedicaoTanques(consultaMedicaoTanques))
            {
                double volumeTotal = item.Volume + item.VolumeComplementar;
                // Shows how full the tank is, taking volume plus complement as full capacity. For
                // example, 4879.5 out of 15000 prints 32.5.
                double porcentagem = item.Volume * 100 / volumeTotal;

                relatorioGerencial.AppendLine(Util.SubstringEx(string.Format("{0} {1} {2} {3} {4}",
                                                                                       Util.SubstringEx(item.Combustivel.Descricao, tamanhoMaximoExibicaoDescricaoCombustivel).PadRight(tamanhoMaximoExibicaoDescricaoCombustivel),
                                                                                       item.Tanque.Id.ToString().PadLeft(3),
                                                                                       item.Volume.ToString("0.0").PadLeft(8),
                                                                                       item.VolumeComplementar.ToString("0.0").PadLeft(8),
                                                                                       porcentagem.ToString("0.0").PadLeft(5)), numColunasSemFormatacao).PadRight(numColunasSemFormatacao));
            }

            relatorioGerencial.AppendLine();
            // The print time comes from the local clock when the report text is built.
            relatorioGerencial.AppendLine(string.Format("RELAT. IMPRESSO EM: {0:dd/MM/yyyy} as {0:HH:mm}", DateTime.Now));


            //Imprime o relatório
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, relatorioGerencial.ToString());
        }

        /// <summary>
        /// Leaves out items without a tank, so the report never reads a null Tanque, and sorts the
        /// rest by tank Id. Because it returns a non-generic IEnumerable, the caller's foreach
        /// casts each element.
        /// </summary>
        private static IEnumerable ordenarItensConsultaMedicaoTanques(ConsultaMedicaoFisica consultaMedicaoTanques)
        {
            return consultaMedicaoTanques.Itens.Where(i => i.Tanque != null).OrderBy(i => i.Tanque.Id);
        }

        /// <summary>
        /// Checks readings and registered tanks against each other in both directions by
        /// CodigoAutomacao. It shows one combined message, and only when something is missing.
        /// existeTanqueValido ends true if any tank or reading found its match in either pass.
        /// </summary>
        public static void AlertarMedicoesTanquesInvalidos(ConsultaMedicaoFisica consultaMedicaoTanques, List<Tanque> tanques, TiposMedicaoTanque tipoMedicao, out bool existeTanqueValido)
        {
            existeTanqueValido = false;

            // A null list means the check runs against all tanks returned by
            // Combustivel.RecuperarTodosTanques.
            if (tanques == null)
                tanques = Combustivel.RecuperarTodosTanques(true, true, true);

            string strMensagem = string.Empty;

            bool tanquesSemMedicao = false;
            bool medicaoSemTanques = false;

            foreach (Tanque tanque in tanques)
            {
                var itemConsultaMedicaoTanque = consultaMedicaoTanques.Itens.FirstOrDefault(m => m.CodigoAutomacao == tanque.CodigoAutomacao);

                // A tank without an automation code is always listed as missing a reading.
                if (itemConsultaMedicaoTanque == null || tanque.CodigoAutomacao == null)
                {
                    // The heading is written once, at the first missing tank. Its wording depends
                    // on whether the measurement was captured from the gauge or came from stock.
                    if (!tanquesSemMedicao)
                    {
                        if (tipoMedicao == TiposMedicaoTanque.CAPTURADA_DO_MEDIDOR || tipoMedicao == TiposMedicaoTanque.AberturaCaixaCapturada)
                            strMensagem += "Nenhuma medição foi encontrada para o(s) seguinte(s) tanque(s):";
                        else
                            strMensagem += "Não foi encontrado estoque para o(s) seguinte(s) tanque(s):";
                        tanquesSemMedicao = true;
                    }

                    strMensagem += string.Format("\n{0} - {1}", tanque.Codigo, tanque.Combustivel.Descricao);
                }
                else
                    existeTanqueValido = true;
            }

            // The second pass lists readings whose automation code matches no tank in the list.
            foreach (ItemConsultaMedicaoFisica itemConsultaMedicaoTanque in consultaMedicaoTanques.Itens)
            {
                var tanque = tanques.FirstOrDefault(t => t.CodigoAutomacao == itemConsultaMedicaoTanque.CodigoAutomacao);

                if (tanque == null)
                {
                    if (!medicaoSemTanques)
                    {
                        // Adds a blank line before this group only when the tank group was written
                        // first.
                        if (!strMensagem.IsNullOrEmpty())
                            strMensagem += "\n\n";
                        strMensagem += "Nenhum tanque foi encontrado com o(s) código(s) de automação abaixo:";
                        medicaoSemTanques = true;
                    }

                    strMensagem += string.Format("\nCód. Automação {0}", itemConsultaMedicaoTanque.CodigoAutomacao);
                }
                else
                    existeTanqueValido = true;
            }

            if (!strMensagem.IsNullOrEmpty())
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(strMensagem);
        }

        /// <summary>
        /// Splits the leftover balance into receipt quantities close to the quantity that the
        /// configured value limit buys at the unit price, then turns them into sale items. Example:
        /// limit 100, price 5 and percentage 10 give a base of 20.000, a low bound of 18.000 and a
        /// high bound of 22.000.
        /// </summary>
        private static List<ItemVendaResumido> dividirCuponsSaldoRemanescenteCombustivel(ItemVendaResumido itemSaldoRemanescente, double encerranteFinalBico)
        {
            double quantidadeRestante = itemSaldoRemanescente.Quantidade;
            double qtdTotalUtilizadaEmitirCupons = quantidadeRestante;

            double valorLimiteCupomPFW = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorLimiteGeracaoCupomFiscalSaldoRemanscentePFWin));
            List<double> vetorQuantidadesCuponsEmissaoDesmembrada = new List<double>();
            double quantidadeUtilizadaEmitirCupons = 0;
            int indiceUltimoCupom = int.MinValue;
            // The base quantity is the profile's value limit divided by the unit price, to 3
            // decimals.
            double limiteMinCupomRandomicoPassoUmMenosZero = Math.Round(valorLimiteCupomPFW / itemSaldoRemanescente.PrecoUnitario, 3);
            double percentualMaxMinCupomRandomico = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PercentualLimiteMaxMinCupomRandomicoGeracaoCupomFiscalSaldoRemanscentePFWin));
            double fatorPercentualMaxMinCupomRandomico = Math.Round(percentualMaxMinCupomRandomico / 100, 2);

            // The band runs from the base minus the percentage to the base plus it. The factor
            // itself is rounded to 2 decimals first.
            double quantidadeLimiteCupomRandomicoComPercentualSubtraido = Math.Round(limiteMinCupomRandomicoPassoUmMenosZero * (1 - fatorPercentualMaxMinCupomRandomico), 3);
            double quantidadeLimiteCupomRandomicoComPercentualSomado = Math.Round(limiteMinCupomRandomicoPassoUmMenosZero * (1 + fatorPercentualMaxMinCupomRandomico), 3);

            // Seeded from the clock, so the split can differ from run to run.
            Random geradorRandomico = new Random();
            // The loop ends only through the break after a step sets quebrarLoop. Each random step
            // uses up at least the low bound.
            do
            {
                bool quebrarLoop = false;
                double quantidadeGerarCupomPassoAtual = 0;

                // A remainder inside the band becomes the final receipt as it is.
                if (quantidadeRestante >= quantidadeLimiteCupomRandomicoComPercentualSubtraido && quantidadeRestante <= quantidadeLimiteCupomRandomicoComPercentualSomado)
                {
                    quantidadeGerarCupomPassoAtual = quantidadeRestante;
                    quebrarLoop = true;
                }
                else if (quantidadeRestante < quantidadeLimiteCupomRandomicoComPercentualSubtraido)
                {
                    // A remainder below the band is merged into the last receipt. Example: last
                    // 21.000 plus remainder 17.000 gives 38.000. That is above 22.000 and halves
                    // to 19.000, which is at least 18.000, so 20.000 becomes a new receipt and the
                    // last one keeps 18.000.
                    if (indiceUltimoCupom >= 0)
                    {
                        vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] = Math.Round(vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] + quantidadeRestante, 3);

                        if (vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] > quantidadeLimiteCupomRandomicoComPercentualSomado && ((Math.Round(vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] / 2, 3)) >= quantidadeLimiteCupomRandomicoComPercentualSubtraido))
                        {
                            quantidadeGerarCupomPassoAtual = Math.Round(vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] / 2, 3);
                            quantidadeGerarCupomPassoAtual = quantidadeGerarCupomPassoAtual + 1;
                            vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] = Math.Round(vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] - quantidadeGerarCupomPassoAtual, 3);
                        }

                        // When VerificarNecessidadeArredondarValorTotalItem returns false, the
                        // merged quantity is worked out again from its value at the unit price,
                        // truncated to cents.
                        if (!Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ABASTECIMENTO))
                            vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] = PDV.CalcularQuantidadeUsandoTruncamentoValores(Util.TruncarValor(vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] * itemSaldoRemanescente.PrecoUnitario, 2), itemSaldoRemanescente.PrecoUnitario);

                        quebrarLoop = true;
                    }
                    else
                    {
                        // If there is no receipt yet, the whole balance is below the band, so it
                        // goes out as a single receipt.
                        quantidadeGerarCupomPassoAtual = quantidadeRestante;
                        quebrarLoop = true;
                    }
                }
                else
                {
                    // Draws evenly inside the low-to-high band, rounded to 3 decimals. For
                    // example, a draw of 0.5 gives 20.000 in the 18 to 22 band.
                    quantidadeGerarCupomPassoAtual = Math.Round((geradorRandomico.NextDouble() * (quantidadeLimiteCupomRandomicoComPercentualSomado - quantidadeLimiteCupomRandomicoComPercentualSubtraido)) + quantidadeLimiteCupomRandomicoComPercentualSubtraido, 3);
                }

                if (quantidadeGerarCupomPassoAtual > 0)
                {
                    // The value is truncated to cents, not rounded.
                    double valorGerarCupomPassoAtual = Util.TruncarValor(quantidadeGerarCupomPassoAtual * itemSaldoRemanescente.PrecoUnitario, 2);

                    // When VerificarNecessidadeArredondarValorTotalItem returns false, the quantity
                    // is first worked out again from the truncated value.
                    if (!Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ABASTECIMENTO))
                        quantidadeGerarCupomPassoAtual = PDV.CalcularQuantidadeUsandoTruncamentoValores(valorGerarCupomPassoAtual, itemSaldoRemanescente.PrecoUnitario);

                    vetorQuantidadesCuponsEmissaoDesmembrada.Add(quantidadeGerarCupomPassoAtual);
                    indiceUltimoCupom = vetorQuantidadesCuponsEmissaoDesmembrada.Count - 1;
                    vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom] = quantidadeGerarCupomPassoAtual;
                }

                if (quebrarLoop)
                    break;

                // The remainder is recalculated each pass as the original balance minus the
                // running total, both rounded to 3 decimals.
                quantidadeUtilizadaEmitirCupons = Math.Round(quantidadeUtilizadaEmitirCupons + quantidadeGerarCupomPassoAtual, 3);

                quantidadeRestante = Math.Round(qtdTotalUtilizadaEmitirCupons - quantidadeUtilizadaEmitirCupons, 3);

                if (indiceUltimoCupom < 0 || quantidadeGerarCupomPassoAtual <= vetorQuantidadesCuponsEmissaoDesmembrada[indiceUltimoCupom])
                    indiceUltimoCupom = vetorQuantidadesCuponsEmissaoDesmembrada.Count - 1;
            } while (true);

            // Meter readings are attached only when NFC-e is active and the
            // NaoImprimirEncerranteCupom special function is off.
            var emitirEncerrante = Sistema.NFCeAtiva && !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NaoImprimirEncerranteCupom);
            var encerranteBico = encerranteFinalBico;
            var itensSaldoRestante = new List<ItemVendaResumido>();
            // Each quantity becomes a new ItemVenda that copies the fuel, nozzle and unit price
            // from the balance item.
            foreach (var quantidade in vetorQuantidadesCuponsEmissaoDesmembrada)
            {
                var itemVendaSaldoRestanteEncerrante = new ItemVendaResumido(new ItemVenda()
                {
                    Quantidade = quantidade,
                    Combustivel = itemSaldoRemanescente.ItemVenda.Combustivel,
                    Bico = itemSaldoRemanescente.ItemVenda.Bico,
                    PrecoUnitario = itemSaldoRemanescente.ItemVenda.PrecoUnitario,
                });

                if (emitirEncerrante)
                {
                    itemVendaSaldoRestanteEncerrante.ItemVenda.EncerranteAbastecimentoSemAutomacao = new EncerranteAbastecimentoSemAutomacao()
                    {
                        EncerranteFinal = encerranteBico,
                        ItemVenda = itemVendaSaldoRestanteEncerrante.ItemVenda
                    };

                    // Receipts get descending readings. With a final reading of 1000.500 and
                    // receipts of 18.000 and 20.000, the first gets 1000.500 and the second
                    // 982.500, rounded to the nozzle's NumeroCasasDecimaisEncerrante.
                    encerranteBico = Math.Round(itemVendaSaldoRestanteEncerrante.ItemVenda.EncerranteAbastecimentoSemAutomacao.EncerranteFinal - quantidade, itemSaldoRemanescente.ItemVenda.Bico.NumeroCasasDecimaisEncerrante);
                    // If the subtraction would go below zero, this receipt's final reading becomes
                    // its own quantity and later receipts start from 0.
                    if (encerranteBico < 0)
                    {
                        itemVendaSaldoRestanteEncerrante.ItemVenda.EncerranteAbastecimentoSemAutomacao.EncerranteFinal = quantidade;
                        encerranteBico = 0;
                    }
                }

                itensSaldoRestante.Add(itemVendaSaldoRestanteEncerrante);
            }

            return itensSaldoRestante;
        }

        /// <summary>
        /// Passes the quantity to PDV.AcertarQuantidadeConformeCalculoPFWin. Logs the nozzle number
        /// and the new quantity only when the value changed.
        /// </summary>
        private static double acertarQtdSaldoRemanescenteConformeCalculoPFWin(double qtd, double precoUnitario, int numeroBico)
        {
            var quantidadeCorrigida = PDV.AcertarQuantidadeConformeCalculoPFWin(qtd, precoUnitario, TiposEntidadeItemVenda.ABASTECIMENTO);

            if (quantidadeCorrigida != qtd)
                Util.GerarLog(TiposLog.Padrao, string.Format("Bico: {0} - Saldo Remanescente ajustado conforme cálculo PFWin: {1}", numeroBico, quantidadeCorrigida));

            return quantidadeCorrigida;
        }

        #endregion

        /// <summary>
        /// Does nothing when pump automation is not in use.
        /// </summary>
        public static void LiberarAbastecimentosReservadosIndevidamenteParaPreContas()
        {
            if (!Sistema.UtilizaAutomacaoBombas)
                return;

            // Sets status, PDV and sale to 0 on rows in status 1 whose PDV Id lies strictly
            // between 2000 and 3000. It skips any dispensing linked through
            // abastecimento_automacao to an item in status 1 of a pre-bill in status 0 that has a
            // ficha_pre_conta whose status is not 0.
            string strUPDATE = string.Format(@"
                UPDATE ABASTECIMENTO_PENDENTE
                SET SITUACAO = 0, PDV_ID = 0, VENDA_ID = 0
                WHERE
                situacao = 1
                and pdv_id > 2000
                and pdv_id < 3000
                and abastecimento_pendente_ID NOT IN
                (
                select
                aa.abast_pendente_id
                from abastecimento_automacao aa
                inner join item_pre_conta ipc on (ipc.abastecimento_automacao_id = aa.abastecimento_automacao_id and ipc.situacao = 1)
                inner join pre_conta pc on (ipc.pre_conta_id = pc.pre_conta_id and pc.situacao = 0)
                inner join ficha_pre_conta fpc on (pc.pre_conta_id = fpc.pre_conta_id and fpc.situacao <> 0)
                )");

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Padrao, "Liberando abastecimentos pendentes reservados indevidamente para pré contas");

            // linhasAfetadas is used only in the log line.
            var linhasAfetadas = DAO.ExecutarSQL(strUPDATE);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Padrao, "Concluiu liberação dos abastecimentos pendentes reservados indevidamente para pré contas. Linhas afetadas: " + linhasAfetadas);
        }

        /// <summary>
        /// Returns the input list unchanged when no nozzle is blocked. Otherwise it returns a new
        /// list without the dispensings on blocked nozzles.
        /// </summary>
        public static List<AbastecimentoPendente> FiltrarAbastecimentosBicosSemDivergenciaEncerrante(List<AbastecimentoPendente> abastecimentos)
        {
            var idsBicosBloqueados = ObterNumerosBicosBloqueadosPorDivergenciaEncerrante();

            if (!idsBicosBloqueados.IsNullOrEmpty())
                abastecimentos = abastecimentos.Where(a => !idsBicosBloqueados.Contains(a.Bico.Id)).ToList();

            return abastecimentos;
        }

        /// <summary>
        /// Always returns a new list. When nothing is blocked it holds every input nozzle.
        /// </summary>
        public static List<Data.Bico> FiltrarBicosSemDivergenciaEncerrante(List<Data.Bico> bicos)
        {
            List<int> idsBicosBloqueados = ObterNumerosBicosBloqueadosPorDivergenciaEncerrante();

            var bicosDesbloqueados = bicos.Where(b => !idsBicosBloqueados.Contains(b.Id)).ToList();

            return bicosDesbloqueados;
        }

        /// <summary>
        /// Returns the distinct Bico.Id values of cached dispensings flagged with
        /// DivergenciaEncerranteDetectada. It reads CacheDados.ListaAbastecimentos as last loaded,
        /// and a null or empty cache blocks nothing.
        /// </summary>
        public static List<int> ObterNumerosBicosBloqueadosPorDivergenciaEncerrante()
        {
            var idsBicosBloqueados = new List<int>();

            if (!CacheDados.ListaAbastecimentos.IsNullOrEmpty())
                idsBicosBloqueados = CacheDados.ListaAbastecimentos.Where(a => a.DivergenciaEncerranteDetectada).Select(a => a.Bico.Id).Distinct().ToList();

            return idsBicosBloqueados;
        }

        /// <summary>
        /// Settles the attendant's pending dispensings in repeated passes and collects the sales
        /// created in vendasCriadas. Returns true when it stops because nothing, or nothing for
        /// this attendant, is pending. Returns false when the user declines, automatic settling is
        /// running, preparation leaves nothing, or settling fails.
        /// </summary>
        internal static bool BaixarAbastecimentosPendentesFuncionario(Data.Funcionario funcionario, out List<Data.Venda> vendasCriadas, bool limparSessao)
        {
            vendasCriadas = new List<Data.Venda>();

            bool resultBool = false;
            bool avisadoUsuario = false;
            bool ocorreuErrosNoProcesso = false;

            do
            {
                // Each pass starts as unsuccessful, so the loop repeats only when this pass
                // settled a batch.
                resultBool = false;

                // Replaces the shared cache, which
                // ObterNumerosBicosBloqueadosPorDivergenciaEncerrante then reads.
                CacheDados.ListaAbastecimentos = RecuperarListaAbastecimentosPendentes(true, 0, 0, false, false, limparSessao);

                if (CacheDados.ListaAbastecimentos.IsNullOrEmpty())
                {
                    ocorreuErrosNoProcesso = true;
                    break;
                }

                var abastecimentosCalcularBaixa = CacheDados.ListaAbastecimentos;

                // Dispensings on nozzles with meter divergence are left out only when the
                // BaixarAbastecimentosPendentesCaixa special function is active.
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BaixarAbastecimentosPendentesCaixa))
                    abastecimentosCalcularBaixa = Abastecimento.FiltrarAbastecimentosBicosSemDivergenciaEncerrante(abastecimentosCalcularBaixa);

                var abastecimentos = abastecimentosCalcularBaixa.Where(a => a.Funcionario != null && a.Funcionario.Id == funcionario.Id).ToList();

                if (abastecimentos.IsNullOrEmpty())
                {
                    ocorreuErrosNoProcesso = true;
                    break;
                }

                string strMotivoNaoGerarBaixa;

                // The confirmation is asked only on the first pass. Later passes go on without
                // asking.
                if (!avisadoUsuario)
                {
                    bool plural = abastecimentos.Count > 1;
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("ATENÇÃO! Existe{2} {0} abastecimento{1} pendente{1} vinculado{1} a este funcionário. Para emitir o relatório, ele{1} ser{3} baixado{1} (vendido{1}) agora.\r\n\r\nDeseja realmente baixar esse{1} abastecimento{1} agora e emitir o relatório?", abastecimentos.Count, plural ? "s" : string.Empty, plural ? "m" : string.Empty, plural ? "ão" : "á"), TiposMensagem.Pergunta))
                    {
                        ocorreuErrosNoProcesso = false;
                        break;
                    }

                    avisadoUsuario = true;
                }

                // Checked on every pass after confirmation, so automatic settling that starts
                // between passes stops the loop.
                if (BaixandoAutomaticamenteAbastecimento)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível baixar os abastecimentos pendentes agora, por favor, tente novamente daqui a alguns instantes");
                    ocorreuErrosNoProcesso = false;
                    break;
                }

                // Preparation may drop dispensings and give a reason in strMotivoNaoGerarBaixa,
                // which is passed on to the settling call.
                abastecimentos = PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentos, null, out strMotivoNaoGerarBaixa, true).Cast<AbastecimentoPendente>().ToList();

                if (!abastecimentos.IsNullOrEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Baixando abastecimentos pendentes do funcionário");
                    ResultadoMetodo resultteste = ExecutarBaixaAutomaticaAbastecimentos(abastecimentos, strMotivoNaoGerarBaixa);

                    if (resultteste.Sucesso)
                    {
                        // Only a Venda result is collected. A successful pass with any other
                        // result still continues the loop.
                        if (resultteste.Resultado != null && resultteste.Resultado is Data.Venda)
                            vendasCriadas.Add(resultteste.Resultado as Data.Venda);

                        resultBool = true;
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Padrao, "Ocorreu um erro ao realizar a baixa automatica dos abastecimentos pendentes do funcionário: " + (resultteste.Mensagem.IsNullOrTrimEmpty() ? "Sem mensagem" : resultteste.Mensagem));
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível concluir a baixa dos abastecimentos pendentes do funcionário, portanto o relatório não poderá ser emitido.", TiposMensagem.Erro);
                        ocorreuErrosNoProcesso = false;
                        break;
                    }
                }
            } while (resultBool);

            // Runs on every exit, even when the status was never shown.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return ocorreuErrosNoProcesso;
        }
    }
}
