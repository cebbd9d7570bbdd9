/*
 * Holds fiscal rules used while sales and fuel records are built. They tag coupon item
 * descriptions with CEST and NCM codes, check that a sale's CFOPs (plus an optional candidate
 * item) do not mix in-state "5" codes with out-of-state "6" codes, find the client's state, and
 * append a manual-invoice reference line. They also create manual fuelings for meter ranges no
 * record covers and decide whether keyboard-entered fuelings are allowed. The CFOP checks share
 * one flow: ObterUFClienteVenda supplies the state, a candidate entity is wrapped in a temporary
 * ItemVenda, and each CFOP is classified by its first digit. Results depend on the Sistema and PDV
 * settings read at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region Códigos do grupo de produto antes da descrição do item no cupom fiscal
        /// <summary>
        /// Rewrites descriptionItemCupom in place only when the system setting is on and the item
        /// has a product or a fuel; otherwise the description is left untouched.
        /// </summary>
        internal static void IncluirCodigosAntesDescricaoItemCupomFiscal(ItemVendaResumido itemVendido, ref string descricaoItemCupom)
        {
            if (Sistema.ImprimirCodigosAntesDescricaoItemCupomFiscal)
            {
                string codigoCest = string.Empty;
                string codigoNCM = string.Empty;
                bool imprimirDadosFiscaisItem = false;

                // A product takes precedence over a fuel. Codes that are null or blank stay empty,
                // but the prefix is still written.
                if (itemVendido.ItemVenda.Produto != null)
                {
                    imprimirDadosFiscaisItem = true;

                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Produto.CodigoNCM))
                        codigoNCM = itemVendido.ItemVenda.Produto.CodigoNCM;
                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Produto.CodigoCEST))
                        codigoCest = itemVendido.ItemVenda.Produto.CodigoCEST;
                }
                else if (itemVendido.ItemVenda.Combustivel != null)
                {
                    imprimirDadosFiscaisItem = true;

                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Combustivel.CodigoNCM))
                        codigoNCM = itemVendido.ItemVenda.Combustivel.CodigoNCM;
                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Combustivel.CodigoCEST))
                        codigoCest = itemVendido.ItemVenda.Combustivel.CodigoCEST;
                }

                if (imprimirDadosFiscaisItem)
                {
                    // With CEST "111", NCM "222" and description "OLEO", the result is
                    // "#111#222#OLEO". With both codes missing it becomes "###OLEO".
                    descricaoItemCupom = string.Format("#{0}#{1}#{2}", codigoCest, codigoNCM, descricaoItemCupom);
                }
            }
        }
        #endregion

        #region Validação de CFOPs na emissão de NF-e
        /// <summary>
        /// Checks only the items already in the sale, with no candidate item.
        /// </summary>
        internal static bool ValidarRegraCFOPsConflitantesNFe(Venda venda, out string mensagemInconsistencia)
        {
            return ValidarRegraCFOPsConflitantesNFe(venda, null, null, out mensagemInconsistencia);
        }

        /// <summary>
        /// Returns false with a message when the CFOPs of the sale's items, plus the candidate
        /// entity if one is given, include both a code starting with "5" and one starting with "6".
        /// Otherwise it returns true with a null message.
        /// </summary>
        internal static bool ValidarRegraCFOPsConflitantesNFe(Venda venda, TiposEntidadeItemVenda? tipoEntidade, object entidade, out string mensagemInconsistencia)
        {
            //Incluido NFC-e ao validar a emissão de NF-e, pois o TEF deve estar instalado para realização de vendas para outros estados, mesmo que não seja emitido NFC-e
            // portanto caso o TEF esteja ativo, sai o CFOP de consumidor não presente e vale a regra de NFC-e.

            string ufCliente = ObterUFClienteVenda(venda);
            // This flag is passed to ObterCFOPItemVenda. It is true for NF-e, for standalone NF-e,
            // and for NFC-e only when NFCe.PermiteAcobertarNFCe is set.
            bool tefInstalado = venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFeAvulsa || (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && NFCe.PermiteAcobertarNFCe);

            //Caso seja chamado com parâmetros, querendo validar o comportamento do CFOP ao adicionar determinado item na venda
            //usa a lista abaixo para validar o item com os demais itens, e caso a entidade seja um Combustível deve verificar se
            //o CFOP que será sai  com base no comportamento tefInstalado.
            List<string> listaCfop = new List<string>();

            // The candidate is mapped to a temporary item the same way simularItemVenda does it.
            // Produto and Servico are chosen by tipoEntidade; any other type is recognised by the
            // entity's runtime type. An unrecognised entity leaves the item with no entity
            // reference.
            if (entidade != null && tipoEntidade != null)
            {
                ItemVenda itemVenda = new ItemVenda { Venda = venda };
                if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    itemVenda.Produto = entidade as Produto;
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    itemVenda.Servico = entidade as Servico;
                }
                else if (entidade is Combustivel)
                {
                    itemVenda.Combustivel = entidade as Combustivel;
                }
                else if (entidade is Bico)
                {
                    // A nozzle resolves to the fuel of its tank.
                    itemVenda.Combustivel = (entidade as Bico).Tanque.Combustivel;
                }
                else if (entidade is AbastecimentoPendente)
                {
                    itemVenda.Combustivel = (entidade as AbastecimentoPendente).Combustivel;
                }
                else if (entidade is AbastecimentoAutomacao)
                {
                    itemVenda.Combustivel = (entidade as AbastecimentoAutomacao).Combustivel;
                }
                // The second argument tells ObterCFOPItemVenda whether a client state was found. A
                // null or blank UF passes false.
                listaCfop.Add(ObterCFOPItemVenda(itemVenda, !Util.IsNullOrTrimEmpty(ufCliente) , tefInstalado, false));
            }

            // Existing items are evaluated with the same flags as the candidate, so a candidate
            // "6..." next to an existing "5..." item is rejected. A sale whose codes are all
            // "6..." or all "5..." passes.
            foreach (ItemVenda item in venda.Itens)
            {
                listaCfop.Add(ObterCFOPItemVenda(item, !Util.IsNullOrTrimEmpty(ufCliente), tefInstalado, false));
            }

            // Regra 1 - Primeira regra onde o movimento de item dentro do grupo e fora do grupo é para uma mesma unidade da federação
            //          ou o cliente é consumidor final, portanto dentro do mesmo estado
            if(listaCfop.Any(c => c.StartsWith("5")))
            {
                //Regra 2 - Ao encontrar um CFOP de emissão em outro estado, deve-se verificar se todos os itens são CFOPs Internos.
                //          Se sim, tudo está certo pq são para a mesma UF do cliente, se não, restringe a venda.
                if (listaCfop.Any(c => c.StartsWith("6")))
                {
                    //Se o cfop retornado no item for de outro estado, a venda será restringida à este único item, rejeitando a inclusão do outro item.
                    mensagemInconsistencia = "De acordo com a regra fiscal, não é permitido incluir combustíveis e/ou lubrificantes juntamente com outros produtos em uma NF-e destinada a um cliente de outro estado";
                    return false;
                }
            }

            // Success reports a null message, unlike ValidarCFOPItemVendaPorTipoDocumentoFiscal,
            // which reports string.Empty.
            mensagemInconsistencia = null;
            return true;
        }

        //Valida se o CFOP do(s) item(s) que está(ão) sendo incluído(s) na Venda de acordo com o tipo do documento atual
        //Pode receber o cupomFiscal atual já com itens incluídos, ou um item de entidade, para as situações de
        //incluir itens no cupomFiscal
        //Porém caso estes dois parãmetros sejam nulos, orienta-se a validar os itens do cupom fiscal atual.
        internal static bool ValidarCFOPItemVendaPorTipoDocumentoFiscal(Data.Enum.TiposDocumentoFiscal tipoDocumentoFiscal, Venda venda, TiposEntidadeItemVenda? tipoEntidade, object entidade, out string mensagemInconsistencia)
        {
            // Starts as allowed with an empty message. Any document type other than NFC-e returns
            // here unchanged.
            bool excecaoFiscal = true;
            mensagemInconsistencia = string.Empty;

            if (tipoDocumentoFiscal != TiposDocumentoFiscal.NFCe)
            {
                return true;
            }

            string ufCliente = ObterUFClienteVenda(venda);

            if (entidade != null && tipoEntidade != null)
            {
                // The CFOP is computed with the TEF flag forced to false, whatever the document
                // type.
                string cfopItemVenda = ObterCFOPItemVenda(simularItemVenda(venda, tipoEntidade, entidade), !Util.IsNullOrTrimEmpty(ufCliente), false, false);

                if (!Util.IsNullOrTrimEmpty(cfopItemVenda))
                {
                    // For a candidate, any non-blank CFOP that does not start with "5" is
                    // rejected, not only "6..." codes. A blank CFOP is accepted.
                    if (!cfopItemVenda.StartsWith("5"))
                    {
                        excecaoFiscal = false;
                        mensagemInconsistencia = string.Format("Item não pode ser vendido, pois não é permitido emitir {0} para venda de produtos a clientes de outro estado.", Util.GetDescription(tipoDocumentoFiscal));
                    }
                }
            }
            else
            {
                // With no candidate, the sale's own items are checked. A null sale or an empty
                // item list returns true.
                List<string> cfops = new List<string>();

                if (venda != null && !Util.IsNullOrEmpty(venda.Itens))
                {
                    foreach (ItemVenda item in venda.Itens)
                    {
                        cfops.Add(ObterCFOPItemVenda(item, !Util.IsNullOrTrimEmpty(ufCliente), false, false));
                    }

                    // Here only codes starting with "6" reject the sale, so "5" and other prefixes
                    // pass.
                    if (cfops.Any(c => c.StartsWith("6")))
                    {
                        excecaoFiscal = false;
                        mensagemInconsistencia = string.Format("De acordo com a regra fiscal, não é permitido emitir {0} para venda de produtos a clientes de outro estado.", Util.GetDescription(tipoDocumentoFiscal));
                    }
                }
            }

            return excecaoFiscal;
        }

        /// <summary>
        /// Builds an unsaved ItemVenda tied to the sale with one entity reference set. tipoEntidade
        /// must be non-null, because .Value throws otherwise; both callers check it first.
        /// </summary>
        private static ItemVenda simularItemVenda(Venda venda, TiposEntidadeItemVenda? tipoEntidade, object entidade)
        {
            ItemVenda itemVenda = new ItemVenda { Venda = venda };
            if (tipoEntidade.Value == TiposEntidadeItemVenda.Produto)
            {
                itemVenda.Produto = entidade as Produto;
            }
            else if (tipoEntidade.Value == TiposEntidadeItemVenda.Servico)
            {
                itemVenda.Servico = entidade as Servico;
            }
            else if (entidade is Combustivel)
            {
                itemVenda.Combustivel = entidade as Combustivel;
            }
            else if (entidade is Bico)
            {
                // A nozzle resolves to its tank's fuel; a nozzle without a tank would throw here.
                itemVenda.Combustivel = (entidade as Bico).Tanque.Combustivel;
            }
            else if (entidade is AbastecimentoPendente)
            {
                itemVenda.Combustivel = (entidade as AbastecimentoPendente).Combustivel;
            }
            else if (entidade is AbastecimentoAutomacao)
            {
                itemVenda.Combustivel = (entidade as AbastecimentoAutomacao).Combustivel;
            }

            return itemVenda;
        }

        /// <summary>
        /// Returns a state code, or null when neither source yields a non-blank UF.
        /// </summary>
        internal static string ObterUFClienteVenda(Venda venda)
        {
            if (venda != null)
            {
                // A registered client is used only when it has an Id above zero, is not treated as
                // the preferential consumer, and has a main address with a city and a non-blank
                // UF. Failing any of these falls through to the walk-in client.
                if (venda.Cliente != null && venda.Cliente.Id > 0  && !(venda.Cliente as Cliente).ValidarClientePreferencialConsumidor() && venda.Cliente.EnderecoPrincipal != null && venda.Cliente.EnderecoPrincipal.Cidade != null && !Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Cidade.UF))
                {
                    return venda.Cliente.EnderecoPrincipal.Cidade.UF;
                }
                else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Cidade != null && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.Cidade.UF))
                {
                    // The walk-in client's city UF is the fallback.
                    return venda.ClienteAvulso.Cidade.UF;
                }
            }

            return null;
        }
        #endregion

        #region Cálculo do encerrante em abastecimentos sem automação
        /// <summary>
        /// True only when the national-standard version is off, NFC-e is active, and the special
        /// feature for sending sales with a closed register is enabled.
        /// </summary>
        public static bool VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao()
        {
            return !Sistema.VersaoClientePadraoNacional && Sistema.NFCeAtiva && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EnviarVendasComCaixaFechadoParaAutorizacao);
        }
        #endregion

        #region Indicação da NF manual correspondente a venda de combustível por troca de produto manual
        /// <summary>
        /// Appends a reference line to texto only under the national-standard version and only when
        /// a manual invoice with a number above zero is linked, ER0204PAFECF is set, and the sale
        /// is a manual product exchange.
        /// </summary>
        internal static void IncluirReferenciaNotaFiscalManualVendaCombustivelSemAutomacao(ref string texto, Venda venda)
        {
            if (Sistema.VersaoClientePadraoNacional)
            {
                //Existindo Nota Fiscal manual aguardandoo, a mesma deve ser vinculada (Apontada a referência) na Venda em Andamento
                if (PDV.VinculoNFManual != null && PDV.VinculoNFManual.Numero > 0 && ER0204PAFECF && venda.TipoVenda == TiposVenda.TrocaProdutoManual)
                {
                    string serieNotaReferenciada = (PDV.VinculoNFManual.Serie ?? string.Empty).Trim();
                    // An all-digit series is zero-padded to three digits, so "7" becomes "007". A
                    // series with letters, such as "A1", is kept as typed after trimming.
                    if (Util.ObterApenasNumeros(serieNotaReferenciada) == serieNotaReferenciada)
                    {
                        serieNotaReferenciada = Util.ToInt32(serieNotaReferenciada).ToString("000");
                    }

                    // Non-empty text that does not already end in CRLF gets one, so the reference
                    // starts on its own line.
                    if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\r\n"))
                    {
                        texto += "\r\n";
                    }

                    // The invoice number is padded to nine digits, so 1234 becomes "000001234".
                    // The date is the register's movement date written as day, month and
                    // four-digit year with no separators.
                    texto += string.Format("#NF:{0:000000000} Modelo:02 Serie:{1} Data:{2:ddMMyyyy}", PDV.VinculoNFManual.Numero, serieNotaReferenciada, venda.Caixa.DataMovimento);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds unsaved manual fuelings for the nozzle that absorb saldoRemanescenteRestante
        /// litres. They first fill meter gaps that no recorded fueling or maintenance covers, and
        /// any balance left is placed at the end of the period.
        /// </summary>
        internal static List<AbastecimentoAutomacao> CriarAbastecimentosSaldoRemanescentePAFECF(Bico bico, Combustivel combustivel, double precoUnitario, int idMinimoAConsiderar_AbastecimentoPendente, int idMaximoAConsiderar_AbastecimentoPendente, double encerranteInicialPeriodo, double encerranteFinalPeriodo, double saldoRemanescenteRestante, List<ManutencaoBico> manutencoesBicosPeriodo)
        {
            DateTime agora = DateTime.Now;
            // Only automation fuelings from the last five days are read, within the given
            // pending-fueling Id range and with FinalidadeNumerica other than 2.
            DateTime dataHoraMinima = agora.AddDays(-5);
            List<AbastecimentoAutomacao> abastecimentosPeriodo = Sistema.Sessao.QueryOver<AbastecimentoAutomacao>()
                                                                            .Where(a => a.Bico == bico && a.IdAbastecimentoPendente >= idMinimoAConsiderar_AbastecimentoPendente && a.IdAbastecimentoPendente <= idMaximoAConsiderar_AbastecimentoPendente && a.FinalidadeNumerica != 2 && a.DataHora >= dataHoraMinima)
                                                                            .List().ToList();


            // Keeps maintenances of this nozzle with a forward meter range that overlaps the
            // period's open range.
            List<ManutencaoBico> manutencoesBicos = manutencoesBicosPeriodo.Where(m => m.Bico.Id == bico.Id && m.EncerrantePosterior > m.EncerranteAnterior && m.EncerranteAnterior < encerranteFinalPeriodo && m.EncerrantePosterior > encerranteInicialPeriodo).ToList();

            List<IntervaloEncerrantes> intervalosEncerrantesPreenchidos = new List<IntervaloEncerrantes>();
            abastecimentosPeriodo.ForEach(a => { intervalosEncerrantesPreenchidos.Add(new IntervaloEncerrantes(a.EncerranteInicial, a.EncerranteFinal)); });
            manutencoesBicos.ForEach(m => { intervalosEncerrantesPreenchidos.Add(new IntervaloEncerrantes(m.EncerranteAnterior, m.EncerrantePosterior)); });

            // Fuelings and maintenances are merged into one list of covered ranges sorted by
            // start, so gaps can be found in a single pass.
            intervalosEncerrantesPreenchidos = intervalosEncerrantesPreenchidos.OrderBy(i => i.EncerranteInicial).ToList();

            List<IntervaloEncerrantes> intervalosParaPreenchimentoComAbastecimentoManual = new List<IntervaloEncerrantes>();
            // A gap counts only when it exceeds 0.2 after rounding to three decimals. The stretch
            // after the last covered range is never a gap here; the final block handles it.
            double encerranteInicialIntervalo = encerranteInicialPeriodo;
            foreach (IntervaloEncerrantes intervalo in intervalosEncerrantesPreenchidos)
            {
                if (Math.Round(intervalo.EncerranteInicial - encerranteInicialIntervalo, 3) > 0.2)
                {
                    intervalosParaPreenchimentoComAbastecimentoManual.Add(new IntervaloEncerrantes(encerranteInicialIntervalo, intervalo.EncerranteInicial));
                }

                // The next gap starts where this range ends. Ranges are only sorted by start, so
                // an overlapping range whose end is lower than a previous end keeps the cursor
                // where it is.
                encerranteInicialIntervalo = Math.Max(encerranteInicialIntervalo, intervalo.EncerranteFinal);
            }

            List<AbastecimentoAutomacao> abastecimentosPendentesManuais = new List<AbastecimentoAutomacao>();
            foreach (IntervaloEncerrantes intervalo in intervalosParaPreenchimentoComAbastecimentoManual)
            {
                // Each gap is capped at the remaining balance. Its value uses the capped quantity,
                // while its end meter and the balance use the quantity returned by
                // AcertarQuantidadeConformeCalculoPFWin.
                double quantidadeTotal = Math.Round(intervalo.EncerranteFinal - intervalo.EncerranteInicial, 3);
                if (quantidadeTotal > saldoRemanescenteRestante)
                {
                    quantidadeTotal = saldoRemanescenteRestante;
                }
                double valorTotal = Math.Round(quantidadeTotal * precoUnitario, 2);
                double quantidadeAcertadaComTruncamento = PDV.AcertarQuantidadeConformeCalculoPFWin(quantidadeTotal, precoUnitario, TiposEntidadeItemVenda.Combustivel);
                AbastecimentoAutomacao abastecimentoManual = Abastecimento.CriarAbastecimentoAutomacao(bico, combustivel, quantidadeAcertadaComTruncamento, precoUnitario, valorTotal, intervalo.EncerranteInicial, Math.Round(intervalo.EncerranteInicial + quantidadeAcertadaComTruncamento, 3), true, FinalidadesAbastecimento.Abastecimento, false);
                abastecimentosPendentesManuais.Add(abastecimentoManual);

                // Filling stops once the remaining balance is within 0.2 of zero.
                saldoRemanescenteRestante = Math.Round(saldoRemanescenteRestante - quantidadeAcertadaComTruncamento, 3);
                if (Math.Abs(saldoRemanescenteRestante) < 0.2)
                {
                    break;
                }
            }

            // For example, a period of 1000 to 1100 with covered ranges [1000,1030] and
            // [1050,1080] and a balance of 35 gives the gap 1030–1050. That gap takes 20, if the
            // adjustment keeps 20, and the remaining 15 becomes a fueling from 1085 to 1100. With
            // no covered ranges at all, the whole balance goes here.
            if (saldoRemanescenteRestante > 0.2)
            {
                double valorTotalSaldoRemanescente = Math.Round(saldoRemanescenteRestante * precoUnitario, 2);
                double quantidadeSaldoRemanescenteAcertadaComTruncamento = PDV.AcertarQuantidadeConformeCalculoPFWin(saldoRemanescenteRestante, precoUnitario, TiposEntidadeItemVenda.Combustivel);
                AbastecimentoAutomacao abastecimentoSaldoRemanescente = Abastecimento.CriarAbastecimentoAutomacao(bico, combustivel, quantidadeSaldoRemanescenteAcertadaComTruncamento, precoUnitario, valorTotalSaldoRemanescente, Math.Round(encerranteFinalPeriodo - quantidadeSaldoRemanescenteAcertadaComTruncamento, 3), encerranteFinalPeriodo, true, FinalidadesAbastecimento.Abastecimento, false);
                abastecimentosPendentesManuais.Add(abastecimentoSaldoRemanescente);
            }

            return abastecimentosPendentesManuais;
        }

        #region Validação para inclusão de aferição e abastecimento manual

        /// <summary>
        /// Decides whether fuelings or calibrations may be typed in by hand. Every registered
        /// nozzle must have a recent offline check, so one nozzle without a check blocks manual
        /// entry for all of them.
        /// </summary>
        internal static bool AnalisarPermissaoInclusaoAbastecimentoManualPAFECF(bool afericao, Bico bicoAbastecimento, out string msg)
        {
            msg = null;

            List<Bico> listaBicos = Bico.RecuperarTodos(false, false, false, false);

            // With no nozzles, entry is refused and msg stays null.
            if (Util.IsNullOrEmpty(listaBicos))
            {
                return false; // retorna false
            }

            // This is midnight at the start of yesterday. A check whose loss time is earlier than
            // that blocks entry, while a loss yesterday morning or today passes.
            DateTime ontem = DateTime.Today.AddDays(-1);
            bool permitirLancamentoViaTeclado = true;

            List<VerificacaoBicoOffline> verificacoesBicosOffline = Bico.RecuperarVerificacoesBicosOffline(TiposStatusComunicacaoBico.Indefinido, true);

            foreach (Bico bico in listaBicos)
            {
                VerificacaoBicoOffline verificacaoBico = verificacoesBicosOffline.FirstOrDefault(s => s.Bico.Id == bico.Id);
                if (verificacaoBico == null || verificacaoBico.DataHoraPerdaComunicacao < ontem)
                {
                    //É proibido entradas manuais sem que tenha persistido no banco a verificação de bico offline,
                    //bem como, o registro do bico offline e depois a retomada de comunicação de todos os bicos devia ter ocorrido no dia de ontem para trás
                    permitirLancamentoViaTeclado = false;
                    // This refusal leaves msg null, so callers get no text for it.
                    break;
                }
                //Aqui digita uma aferição

                if (afericao && bicoAbastecimento != null && bicoAbastecimento.Id == bico.Id)
                {
                    // The limit applies only to the nozzle being calibrated. Calibrations already
                    // counted for the period are added to keyboard calibrations for this nozzle in
                    // the calibration still in progress.
                    short qtdAfericoesUsuarioManualPeriodoAntesDestravar = verificacaoBico.QtdAfericoesPeriodo;
                    if (PDV.AfericaoAtual != null && !Util.IsNullOrEmpty(PDV.AfericaoAtual.ItensAfericao))
                    {
                        qtdAfericoesUsuarioManualPeriodoAntesDestravar += (short)PDV.AfericaoAtual.ItensAfericao.Where(i => i.Bico != null && i.Bico.Id == bico.Id && i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.Finalidade == FinalidadesAbastecimento.AfericaoTeclado).Count();
                    }

                    // Three or more refuse entry, so two saved plus one pending already reach the
                    // limit.
                    if (qtdAfericoesUsuarioManualPeriodoAntesDestravar >= 3)
                    {
                        msg = "Já foram registradas 3 (três) aferições nesse bico, usando dados informados manualmente, durante o período em que ele está sem comunicação. Esse é o número máximo permitido pelo regulamento fiscal.";
                        permitirLancamentoViaTeclado = false;
                        break;
                    }
                }
            }

            return permitirLancamentoViaTeclado;
        }
        #endregion
    }
}
