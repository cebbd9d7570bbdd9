/*
 * Works out nozzle-level quantities, tank stock and receipt splits for fuel dispensing
 * (abastecimento). Small helpers sum calibrations, maintenance meter changes and pending dispenses
 * for one Bico, each inside an id window taken from ControleCupomRemanescentePAFECF records. Other
 * methods can subtract pending dispenses from a tank measurement query, print that query as a
 * management report on the fiscal printer, and warn about tanks and readings whose automation
 * codes do not match. dividirCuponsSaldoRemanescenteCombustivel splits a leftover balance into
 * several receipt quantities within a band derived from profiles and price. The rest frees pending
 * dispenses through SQL and filters out nozzles flagged in the cached dispense list for meter
 * divergence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Request;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Only calibrations newer than the given id count, so the boundary id itself is excluded.
        /// Example: with id 7, calibrations 7, 8 and 9 of 2.5 L each give 5.000.
        /// </summary>
        private static double obterQuantidadeBicoAferidaDesdeUltimoCupomRemanescente(List<ItemAfericao> afericoes, Bico bico, int idUltimaAfericaoConsideradaNoCupomRemanescenteAnterior)
        {
            return Math.Round(afericoes.Where(ia => ia.Bico.Id == bico.Id && ia.Afericao.Id > idUltimaAfericaoConsideradaNoCupomRemanescenteAnterior).Sum(ia => ia.Quantidade), 3);
        }

        /// <summary>
        /// Each maintenance adds its own EncerrantePosterior minus EncerranteAnterior, rounded to 3
        /// decimals before summing and again after. A reading that went down gives a negative delta
        /// and lowers the total.
        /// </summary>
        private static double obterVariacaoManutencoesBicoDesdeUltimoCupomRemanescente(List<ManutencaoBico> manutencoes, Bico bico, int idUltimaManutencaoBicoConsideradaNoCupomRemanescenteAnterior)
        {
            return Math.Round(manutencoes.Where(m => m.Bico.Id == bico.Id && m.Id > idUltimaManutencaoBicoConsideradaNoCupomRemanescenteAnterior).Sum(m => Math.Round(m.EncerrantePosterior - m.EncerranteAnterior, 3)), 3);
        }

        /// <summary>
        /// The id window is open at the start and closed at the end: with inicial 10 and final 15,
        /// ids 11 to 15 are summed. When Fiscal.ER0204PAFECF is set, rows whose FinalidadeNumerica
        /// is 2 are left out as well; otherwise every row in the window counts.
        /// </summary>
        private static double obterTotalAbastecimentosPendentesPorBicoEPeriodo(List<AbastecimentoPendente> abastecimentosPendentes, Bico bico, int idAbastecimentoPendenteInicial, int idAbastecimentoPendenteFinal)
        {
            if (Fiscal.ER0204PAFECF)
                return Math.Round(abastecimentosPendentes.Where(a => a.Bico.Id == bico.Id && a.Id > idAbastecimentoPendenteInicial && a.Id <= idAbastecimentoPendenteFinal && a.FinalidadeNumerica != 2).Sum(a => a.Quantidade), 3);
            else
                return Math.Round(abastecimentosPendentes.Where(a => a.Bico.Id == bico.Id && a.Id > idAbastecimentoPendenteInicial && !(a.Id > idAbastecimentoPendenteFinal)).Sum(a => a.Quantidade), 3);
        }

        /// <summary>
        /// This and the four methods below return the smallest id of one field across all controls,
        /// so the window starts at the oldest point of any nozzle. The list must not be empty,
        /// since Min on an empty int sequence throws InvalidOperationException.
        /// </summary>
        private static int obterIdVendaCupomFiscalMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaVendaCupomFiscal);
        }

        private static int obterIdVendaLancamentoManualMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaVendaLancamentoManual);
        }

        private static int obterIdAfericaoMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaAfericao);
        }

        private static int obterIdAbastecimentoPendenteMaisAntigo(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimoAbastecimentoRecebidoAutomacao);
        }

        private static int obterIdManutencaoBicoMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaManutencaoBico);
        }

        /// <summary>
        /// Returns null when no control exists for this Bico id, so callers must handle a nozzle
        /// that has no previous remaining-balance receipt.
        /// </summary>
        private static ControleCupomRemanescentePAFECF obterControleCupomRemanescentePAFECFBico(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF, Bico bico)
        {
            return controlesCupomRemanescentePAFECF.FirstOrDefault(c => c.Bico.Id == bico.Id);
        }

        /// <summary>
        /// Like the control lookup above, this yields null for a Bico with no stored last reading.
        /// </summary>
        private static UltimoEncerranteBico obterUltimoEncerranteBico(List<UltimoEncerranteBico> ultimosEncerrantesBico, Bico bico)
        {
            return ultimosEncerrantesBico.FirstOrDefault(c => c.Bico.Id == bico.Id);
        }

        /// <summary>
        /// The same ConsultaMedicaoFisica is changed in place and returned. Nothing changes when
        /// there are no pending dispenses or when the user answers no.
        /// </summary>
        public static ConsultaMedicaoFisica TratarSubtracaoAbastecimentosPendentesEstoqueEscritural(ConsultaMedicaoFisica consultaMedicao)
        {
            List<AbastecimentoPendente> aps = RecuperarListaAbastecimentosPendentes(false, 0, 0, false, false);
            if (!Util.IsNullOrEmpty(aps))
            {
                bool temMaisDeUmAbastecimentoPendente = aps.Count > 1;
                // Each ternary picks the singular or plural Portuguese form from the count, so the
                // question agrees in number with the dispenses found. The call's result is true
                // only when the user answers yes.
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Existe" + (temMaisDeUmAbastecimentoPendente ? "m" : "") + " " + aps.Count + " abastecimento" + (temMaisDeUmAbastecimentoPendente ? "s" : "") + " pendente" + (temMaisDeUmAbastecimentoPendente ? "s" : "") + @", que ainda não baix" + (temMaisDeUmAbastecimentoPendente ? "aram" : "ou") + " o estoque escritural pois ainda não ger" + (temMaisDeUmAbastecimentoPendente ? "aram" : "ou") + " cupo" + (temMaisDeUmAbastecimentoPendente ? "ns" : "m") + " fisca" + (temMaisDeUmAbastecimentoPendente ? "is" : "l") + ".\r\n\r\nDeseja que, no resultado desta consulta, esse" + (temMaisDeUmAbastecimentoPendente ? "s" : "") + " abastecimento" + (temMaisDeUmAbastecimentoPendente ? "s" : "") + " seja" + (temMaisDeUmAbastecimentoPendente ? "m" : "") + " subtraído" + (temMaisDeUmAbastecimentoPendente ? "s" : "") + " do estoque escritural, para garantir a fidelidade com o estoque físico?", TiposMensagem.Pergunta, true))
                {
                    foreach (ItemConsultaMedicaoFisica icmf in consultaMedicao.Itens)
                    {
                        // Pending dispenses are matched to an item by both the tank of their Bico
                        // and the fuel. The null check inside the lambda makes the sum 0 for items
                        // with no tank, so those items skip the block below that dereferences
                        // Tanque.
                        double qtdTotalPendenteTanque = Math.Round(aps.Where(ap => icmf.Tanque != null && ap.Bico.Tanque.Id == icmf.Tanque.Id && ap.Combustivel.Id == icmf.Combustivel.Id).Sum(ap => ap.Quantidade), 3);
                        if (qtdTotalPendenteTanque > 0)
                        {
                            // Example: Volume 5000.0 with 120.5 pending becomes 4879.5. With
                            // CapacidadeTratada 15000 the complement is recomputed as 10120.5, so
                            // volume plus complement still equals capacity.
                            icmf.Volume = Math.Round(icmf.Volume - qtdTotalPendenteTanque, 3);
                            icmf.VolumeComplementar = Math.Round(icmf.Tanque.Tipo.CapacidadeTratada - icmf.Volume, 3);
                        }
                    }
                }
            }

            return consultaMedicao;
        }

        public static void ImprimirRelatorioGerencialConsultaMedicaoTanques(ConsultaMedicaoFisica consultaMedicaoTanques)
        {
            // The printer's column count sets the whole layout: header widths, the name column and
            // the padding of each line.
            int numeroColunasImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder sb = new StringBuilder();
            string tipoMedicao = string.Empty;
            // A TipoMedicao with no case here leaves the label empty, and the title prints as
            // "LEITURA TANQUES-".
            switch (consultaMedicaoTanques.TipoMedicao)
            {
                case TiposMedicaoTanque.Capturada:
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

            string identificacaoPDV;
            // When no PDV is found for NumeroPDV, the header shows the PFWIN text instead of PDV
            // details.
            PDV pdvMedicao = PDV.RecuperarPorId(consultaMedicaoTanques.NumeroPDV);

            sb.AppendLine(Util.CentralizarTexto(string.Format("LEITURA TANQUES-{0}", tipoMedicao), numeroColunasImpressora));
            sb.AppendLine();
            // Printers with 48 or more columns get a four-digit year and the coverage description.
            // Narrower ones get a two-digit year and only the PDV number.
            if (numeroColunasImpressora >= 48)
            {
                if (pdvMedicao != null)
                    identificacaoPDV = string.Format("PDV:{0} COB:{1}", consultaMedicaoTanques.NumeroPDV, pdvMedicao.Cobertura.Descricao);
                else
                    identificacaoPDV = "- LANÇADA NO PFWIN";
                // Each line is cut with Util.SubstringEx at the column count and padded to it, so
                // every printed row has the same width.
                sb.AppendLine(Util.SubstringEx(string.Format("DATA MOV. : {0:dd/MM/yyyy} TN:{1} {2}", consultaMedicaoTanques.DataMovimento, consultaMedicaoTanques.Turno, identificacaoPDV), numeroColunasImpressora).PadRight(numeroColunasImpressora));
            }
            else
            {
                if (pdvMedicao != null)
                    identificacaoPDV = string.Format("PDV:{0}", consultaMedicaoTanques.NumeroPDV);
                else
                    identificacaoPDV = "- PFWIN";
                sb.AppendLine(Util.SubstringEx(string.Format("DATA MOV: {0:dd/MM/yy} TN:{1} {2}", consultaMedicaoTanques.DataMovimento, consultaMedicaoTanques.Turno, identificacaoPDV), numeroColunasImpressora).PadRight(numeroColunasImpressora));
            }
            sb.AppendLine(Util.SubstringEx(string.Format("ESTOQUE EM: {0:dd/MM/yyyy} as {0:HH:mm}", consultaMedicaoTanques.DataHoraTerminoLeitura), numeroColunasImpressora).PadRight(numeroColunasImpressora));
            sb.AppendLine(new string('=', numeroColunasImpressora));
            // The widths add up to the column count: 11 characters for the title, n-37 spaces and
            // a 26-character tail. At 48 columns that leaves 11 spaces.
            sb.AppendLine("COMBUSTIVEL" + new string(' ', numeroColunasImpressora - 37) + "TQ   VOLUME  COMPLEM.   % ");
            sb.AppendLine(new string('=', numeroColunasImpressora));
            // Data rows are the name column plus 28 fixed characters (TQ 3, two values of 8,
            // percent 5, four separators), so at 48 columns the fuel name gets 20 characters.
            int larguraColunaNomeCombustivel = numeroColunasImpressora - 28;
            // Items with no tank are left out and the rest print in tank id order.
            foreach (ItemConsultaMedicaoFisica modelo in ordenarItensConsultaMedicaoTanques(consultaMedicaoTanques))
            {
                double totalVolume = modelo.Volume + modelo.VolumeComplementar;
                // Example: 4879.5 in a 15000 total prints 32.5. If volume and complement are both
                // 0, this double division yields NaN and does not throw.
                double porcentoVolume = (modelo.Volume * 100) / totalVolume;
                sb.AppendLine(Util.SubstringEx(string.Format("{0} {1} {2} {3} {4}", Util.SubstringEx(modelo.Combustivel.Descricao, larguraColunaNomeCombustivel).PadRight(larguraColunaNomeCombustivel), modelo.Tanque.Id.ToString().PadLeft(3), modelo.Volume.ToString("0.0").PadLeft(8), modelo.VolumeComplementar.ToString("0.0").PadLeft(8), porcentoVolume.ToString("0.0").PadLeft(5)), numeroColunasImpressora).PadRight(numeroColunasImpressora));
            }
            sb.AppendLine();
            sb.AppendLine(string.Format("RELAT. IMPRESSO EM: {0:dd/MM/yyyy} as {0:HH:mm}", DateTime.Now));

            // The text goes out as one management report of the stock type configured in Fiscal.
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, sb.ToString());
        }

        /// <summary>
        /// The result is a non-generic IEnumerable, so the foreach above casts each element to
        /// ItemConsultaMedicaoFisica.
        /// </summary>
        private static System.Collections.IEnumerable ordenarItensConsultaMedicaoTanques(ConsultaMedicaoFisica consultaMedicaoTanques)
        {
            return consultaMedicaoTanques.Itens.Where(i => i.Tanque != null).OrderBy(i => i.Tanque.Id);
        }

        /// <summary>
        /// Checks in two directions: tanks with no matching reading, then readings with no matching
        /// tank, both matched by CodigoAutomacao. existeTanqueValido ends true if either pass finds
        /// any match.
        /// </summary>
        public static void AlertarMedicoesTanquesInvalidos(ConsultaMedicaoFisica consultaMedicaoTanques, List<Tanque> tanques, TiposMedicaoTanque tipoMedicao, out bool existeTanqueValido)
        {
            existeTanqueValido = false;
            // When the caller passes no list, every tank is loaded.
            if (tanques == null)
                tanques = Combustivel.RecuperarTodosTanques(true, true, true);
            string msg = string.Empty;
            bool msgAdicionada = false;
            bool msgTanqueValidoAdicionada = false;
            foreach (Tanque tanque in tanques)
            {
                // A tank is reported when no item shares its automation code or when that code is
                // null. A null-code tank is therefore reported even if some item also has a null
                // code.
                if (consultaMedicaoTanques.Itens.FirstOrDefault(m => m.CodigoAutomacao == tanque.CodigoAutomacao) == null || tanque.CodigoAutomacao == null)
                {
                    if (!msgAdicionada)
                    {
                        // Captured measurement types say no reading was found. Typed and
                        // book-stock types say no stock was found.
                        if (tipoMedicao == TiposMedicaoTanque.Capturada || tipoMedicao == TiposMedicaoTanque.AberturaCaixaCapturada)
                            msg += "Nenhuma medição foi encontrada para o(s) seguinte(s) tanque(s):";
                        else
                            msg += "Não foi encontrado estoque para o(s) seguinte(s) tanque(s):";
                        msgAdicionada = true;
                    }
                    msg += string.Format("\n{0} - {1}", tanque.Codigo, tanque.Combustivel.Descricao);
                }
                else
                    existeTanqueValido = true;
            }

            // The second section is separated from the first by a blank line only when the first
            // has text.
            foreach (ItemConsultaMedicaoFisica itemConsultaMedicaoTanque in consultaMedicaoTanques.Itens)
            {
                if (tanques.FirstOrDefault(t => t.CodigoAutomacao == itemConsultaMedicaoTanque.CodigoAutomacao) == null)
                {
                    if (!msgTanqueValidoAdicionada)
                    {
                        if (!Util.IsNullOrEmpty(msg))
                            msg += "\n\n";
                        msg += "Nenhum tanque foi encontrado com o(s) código(s) de automação abaixo:";
                        msgTanqueValidoAdicionada = true;
                    }
                    msg += string.Format("\nCód. Automação {0}", itemConsultaMedicaoTanque.CodigoAutomacao);
                }
                else
                    existeTanqueValido = true;
            }

            // Both sections are shown together in a single message, and only when something was
            // found.
            if (!Util.IsNullOrEmpty(msg))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg);
        }

        /// <summary>
        /// Splits a leftover quantity into several receipt quantities, each near a litre value
        /// derived from a profile amount and the unit price. A saldo of zero or less produces no
        /// quantities and returns an empty list.
        /// </summary>
        private static List<ItemVendaResumido> dividirCuponsSaldoRemanescenteCombustivel(ItemVendaResumido itemSaldoRemanescente, double encerranteFinalBico)
        {
            double saldo = itemSaldoRemanescente.Quantidade;
            double restanteQuantidade = saldo;
            double valorMaximoMultiplicandoSalmaoLote = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoMultiplicacaoSalmaoLote));

            List<double> quantidades = new List<double>();
            double qtdAcumulada = 0;
            int idxCupomMenorValor = int.MinValue;

            // Money divided by price gives litres. Example: profile 200 and price 5.00 give 40 L.
            // With a 10% variation the band is 36 to 44 L.
            double valorMaximoParaQuebraCupomEmReais = Math.Round(valorMaximoMultiplicandoSalmaoLote / itemSaldoRemanescente.PrecoUnitario, 3);
            // The percent is turned into a fraction and rounded to 2 decimals, so 3.70 becomes
            // 0.04, which widens the band slightly.
            double perfilPorcentagemLimiteVariacao = Math.Round(Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PorcentagemLimiteVariacao)) / 100, 2);
            double quantidadeMinimaParaQuebraCupom = Math.Round(valorMaximoParaQuebraCupomEmReais * (1 - perfilPorcentagemLimiteVariacao), 3);
            double quantidadeMaximaParaQuebraCupom = Math.Round(valorMaximoParaQuebraCupomEmReais * (1 + perfilPorcentagemLimiteVariacao), 3);
            Random random = new Random();

            // Each pass either ends the split (cupomSalvo) or draws a random quantity inside the
            // band and repeats with what remains. Example: saldo 100, band 36-44, draws 40 then 38
            // leave 22. That 22 is below the minimum and is merged into the smallest, 38, giving
            // 60.
            do
            {
                bool cupomSalvo = false;
                //Definir qtd de quebra de acordo com regras
                double qtdLitrosCupom = 0;

                //SE O VALOR FOR (VALOR CASADO X ACEITAVEL (3,30 a 5,40 = 3,70%)) Valor remanescene é aceitavel:
                if (restanteQuantidade >= quantidadeMinimaParaQuebraCupom && restanteQuantidade <= quantidadeMaximaParaQuebraCupom)
                {
                    // A remainder already inside the band becomes the last receipt as it is.
                    qtdLitrosCupom = restanteQuantidade;
                    cupomSalvo = true;
                }
                //SE O VALOR ESTIVER ABAIZO DO VALOR MINIMO:
                else if (restanteQuantidade < quantidadeMinimaParaQuebraCupom)
                {
                    //Se não tiver lista sob em lista:
                    if (idxCupomMenorValor < 0)
                    {
                        // This is reached only when the whole saldo is below the minimum, so it
                        // becomes a single receipt.
                        qtdLitrosCupom = restanteQuantidade;
                        cupomSalvo = true;
                    }
                    //Senão adiciona no ultimo menor valor da lista:
                    else
                    {
                        // The leftover is merged into the smallest receipt so far instead of
                        // forming a receipt below the minimum.
                        quantidades[idxCupomMenorValor] = Math.Round(quantidades[idxCupomMenorValor] + restanteQuantidade, 3);
                        if (quantidades[idxCupomMenorValor] > quantidadeMaximaParaQuebraCupom)
                        {
                            // The merged receipt is split only if half still reaches the minimum.
                            // Example: 80 with minimum 36 gives a new receipt of 41 and leaves 39.
                            // Otherwise, as with 60, it stays above the maximum.
                            if (Math.Round(quantidades[idxCupomMenorValor] / 2, 3) >= quantidadeMinimaParaQuebraCupom)
                            {
                                qtdLitrosCupom = Math.Round(quantidades[idxCupomMenorValor] / 2, 3);
                                qtdLitrosCupom = qtdLitrosCupom + 1;
                                quantidades[idxCupomMenorValor] = Math.Round(quantidades[idxCupomMenorValor] - qtdLitrosCupom, 3);
                            }
                        }

                        // The merged value changed, so it goes through the PFWin adjustment again.
                        quantidades[idxCupomMenorValor] = acertarQtdSaldoRemanescenteConformeCalculoPFWin(quantidades[idxCupomMenorValor], itemSaldoRemanescente.PrecoUnitario, itemSaldoRemanescente.ItemVenda.Bico.Id);

                        cupomSalvo = true;
                    }
                }
                //SE O VALOR ESTIVER ACIMA DO VALOR MAXIMO, SORTEAR:
                else
                {
                    // This draw is uniform from the minimum up to (not including) the maximum,
                    // rounded to 3 decimals.
                    qtdLitrosCupom = Math.Round(random.NextDouble() * (quantidadeMaximaParaQuebraCupom - quantidadeMinimaParaQuebraCupom) + quantidadeMinimaParaQuebraCupom, 3);
                }

                // A zero quantity is never added, such as the merge branch without a split.
                if (qtdLitrosCupom > 0)
                {
                    // The adjusted value, not the raw draw, is stored and added to qtdAcumulada,
                    // so the remainder follows what will actually be issued.
                    qtdLitrosCupom = acertarQtdSaldoRemanescenteConformeCalculoPFWin(qtdLitrosCupom, itemSaldoRemanescente.PrecoUnitario, itemSaldoRemanescente.ItemVenda.Bico.Id);
                    quantidades.Add(qtdLitrosCupom);
                }

                //Salvar cupom:
                if (cupomSalvo)
                    break;

                //Recupera o que já foi quebrado
                qtdAcumulada = Math.Round(qtdAcumulada + qtdLitrosCupom, 3);

                //recuperar o que falta 
                restanteQuantidade = Math.Round(saldo - qtdAcumulada, 3);

                // This tracks the smallest random receipt so far. With <= a tie moves it to the
                // newer entry. Entries added in the finishing pass are never tracked because the
                // loop has already exited.
                if (idxCupomMenorValor < 0 || qtdLitrosCupom <= quantidades[idxCupomMenorValor])
                {
                    idxCupomMenorValor = quantidades.Count - 1;
                }
            } while (true);

            // Per-receipt meter readings are built only when NFCe is active and the
            // NFCEImpressoraVirtual special feature is off.
            bool gerarEncerranteSemAutomacao = Sistema.NFCeAtiva && !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFCEImpressoraVirtual);
            double restanteEncerranteFinalBico = encerranteFinalBico;
            List<ItemVendaResumido> itens = new List<ItemVendaResumido>();
            foreach (double quantidade in quantidades)
            {
                ItemVendaResumido novoItemVenda = new ItemVendaResumido(new ItemVenda() { Quantidade = quantidade, Combustivel = itemSaldoRemanescente.ItemVenda.Combustivel, Bico = itemSaldoRemanescente.ItemVenda.Bico, PrecoUnitario = itemSaldoRemanescente.ItemVenda.PrecoUnitario });
                if (gerarEncerranteSemAutomacao == true)
                {
                    EncerranteAbastecimentoSemAutomacao newEncerrante = new EncerranteAbastecimentoSemAutomacao();
                    newEncerrante.EncerranteFinal = restanteEncerranteFinalBico;
                    newEncerrante.ItemVenda = novoItemVenda.ItemVenda;
                    novoItemVenda.ItemVenda.EncerranteAbastecimentoSemAutomacao = newEncerrante;
                    // Readings run backwards from the nozzle's final reading, each receipt
                    // starting where the previous one began. Example: final 12345.678 with 40, 38
                    // and 60 gives finals 12345.678, 12305.678 and 12267.678.
                    restanteEncerranteFinalBico = Math.Round(newEncerrante.EncerranteFinal - quantidade, itemSaldoRemanescente.ItemVenda.Bico.NumeroCasasDecimaisEncerrante);
                    // When the running reading would drop below zero, this receipt's final becomes
                    // its own quantity and later receipts get 0.
                    if (restanteEncerranteFinalBico < 0)
                    {
                        newEncerrante.EncerranteFinal = quantidade;
                        restanteEncerranteFinalBico = 0;
                    }
                }
                itens.Add(novoItemVenda);
            }

            return itens;
        }

        /// <summary>
        /// numeroBico is used only in the log text. The log line is written only when the PFWin
        /// calculation changed the quantity.
        /// </summary>
        private static double acertarQtdSaldoRemanescenteConformeCalculoPFWin(double qtd, double precoUnitario, int numeroBico)
        {
            double qtdSaldoRemanescenteAjustadaSeNecessario = PDV.AcertarQuantidadeConformeCalculoPFWin(qtd, precoUnitario, TiposEntidadeItemVenda.ABASTECIMENTO);
            if (qtdSaldoRemanescenteAjustadaSeNecessario != qtd)
                Util.GerarLog(TiposLog.Informacao, string.Format("Bico: {0} - Saldo Remanescente ajustado conforme cálculo PFWin: {1}", numeroBico, qtdSaldoRemanescenteAjustadaSeNecessario));
            return qtdSaldoRemanescenteAjustadaSeNecessario;
        }

        public static void LiberarAbastecimentosReservadosIndevidamenteParaPreContas()
        {
            // Without pump automation there are no reserved dispenses to free, so nothing runs.
            if (!Sistema.UtilizaAutomacaoBombas) return;

            #region comando sql
            // Rows in situacao 1 with pdv_id strictly between 2000 and 3000 are reset to situacao
            // 0 with PDV_ID and VENDA_ID zeroed. Rows kept are those reached through
            // abastecimento_automacao by an item_pre_conta with situacao 1, whose pre_conta has
            // situacao 0 and whose ficha has situacao other than 0.
            string strSQL = String.Format(@"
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
            #endregion

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Liberando abastecimentos pendentes reservados indevidamente para pré contas");
            // The affected row count is used only in the optional log below.
            int rowsAffected = DAO.ExecutarSQL(strSQL);
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Concluiu liberação dos abastecimentos pendentes reservados indevidamente para pré contas. Linhas afetadas: " + rowsAffected.ToString());
        }

        /// <summary>
        /// With no blocked nozzles the same list instance comes back unchanged. Otherwise a new
        /// filtered list is returned.
        /// </summary>
        public static List<AbastecimentoPendente> FiltrarAbastecimentosBicosSemDivergenciaEncerrante(List<AbastecimentoPendente> abastecimentos)
        {
            List<int> idsBicosBloqueados = ObterNumerosBicosBloqueadosPorDivergenciaEncerrante();
            if (!Util.IsNullOrEmpty(idsBicosBloqueados))
                abastecimentos = abastecimentos.Where(a => !idsBicosBloqueados.Contains(a.Bico.Id)).ToList();
            return abastecimentos;
        }

        /// <summary>
        /// This always builds a new list, even when no nozzle is blocked.
        /// </summary>
        public static List<Bico> FiltrarBicosSemDivergenciaEncerrante(List<Bico> bicos)
        {
            List<int> idsBicosBloqueados = ObterNumerosBicosBloqueadosPorDivergenciaEncerrante();
            return bicos.Where(b => !idsBicosBloqueados.Contains(b.Id)).ToList();
        }

        /// <summary>
        /// Blocked nozzles come only from the cached dispense list: the distinct Bico ids of
        /// entries with DivergenciaEncerranteDetectada. A null or empty cache gives an empty list,
        /// which blocks nothing.
        /// </summary>
        public static List<int> ObterNumerosBicosBloqueadosPorDivergenciaEncerrante()
        {
            List<int> idsBicosBloqueados = new List<int>();
            if (!Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos))
            {
                idsBicosBloqueados = CacheDados.ListaAbastecimentos.Where(a => a.DivergenciaEncerranteDetectada).Select(a => a.Bico.Id).Distinct().ToList();
            }
            return idsBicosBloqueados;
        }
    }
}
