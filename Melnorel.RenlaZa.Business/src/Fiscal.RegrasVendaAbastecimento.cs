/*
 * Applies fiscal rules to fuel sales at checkout, as static members of the partial Fiscal class
 * that read global state from Sistema, PDV and CacheDados. Sale checks build real or simulated
 * ItemVenda objects, ask ObterCFOPItemVenda for each code and compare first digits, using the
 * customer state found by ObterUFClienteVenda. Invoice text is built by adding nozzle and meter
 * markers, code prefixes or a manual-invoice reference to strings owned by the caller. Meter gaps
 * are filled by querying the open NHibernate session for recorded dispenses. Manual entries are
 * allowed only by looking at offline nozzle records and calibration counts.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business {
    public partial class Fiscal {
        #region legislação venda de múltiplos abastecimentos
        // Legislação de venda de vários abastecimentos em uma mesma nota fiscal (DECRETO Nº 47.799, DE 19 DE DEZEMBRO DE 2019)
        // https://www.fazenda.mg.gov.br/empresas/legislacao_tributaria/decretos/2019/d47799_2019.html

        // Outra: Guia Prático de EFD ICMS/IPI versão 3.1 406.

        // Para as operações de venda de combustíveis ao consumidor final (não realizadas por meio de bomba automática) em 
        // um mesmo documento fiscal (NF-e modelo 55 – Art. 902 do RICMS) ou cupom fiscal eletrônico ou, cupom fiscal 
        // (emitido até o dia 31/12/2020), por aceite de alteração do contribuinte com fulcro na Resolução CONFAZ nº 
        // 25/2020,um para cada abastecimento, deverá constar obrigatoriamente, no campo específico “Observações do 
        // fisco (Infcpl)”, texto referente ao bico, à quantidade do combustível e encerrantes inicial e final de cada 
        // abastecimento, conforme o seguinte exemplo:

        // Notas fiscais eletrônicas emitidas conforme Ajuste SINIEF 09 de 2007 = o que corresponde no caixa fácil à certificação das notas fiscais eletrônicas. 
        // Ou seja, clientes de ambiente homologado. 
        public static bool VerificarPossibilidadeVenderAbastecimentoSegundoLegislacao(Data.Venda venda, out string mensagem) {
            // mensagem starts empty, so a true result always comes back with an empty string
            // rather than null.
            mensagem = string.Empty;

            // A null sale skips every check and is accepted.
            if (venda != null) {

                // The cap applies only when NFC-e is active and the special feature flag is on;
                // otherwise any number of dispenses passes.
                if (Sistema.NFCeAtiva && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.UsarLimiteAbastecimentosPorNFCe)) {
                    // Only sold items that carry an automation dispense count, so cancelled items
                    // and fuel items with no AbastecimentoAutomacao do not use up the limit.
                    var qtd = venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Vendido && i.AbastecimentoAutomacao != default).Count();

                    // Uses >= because the check runs before another dispense is added: with a
                    // limit of 5 and 5 already on the sale, the sixth is refused.
                    if (qtd >= NumeroMaximoAbastecimentosMesmaNFCeLimitadoPorTagObsCont) {
                        mensagem = string.Format("De acordo com a legislação vigente (DECRETO Nº 47.799, DE 19 DE DEZEMBRO DE 2019, Minas Gerais) só é possível vender '{0}' abastecimentos no mesmo cupom."
                            , NumeroMaximoAbastecimentosMesmaNFCeLimitadoPorTagObsCont);
                        // The refusal is logged as an error before false is returned, so the
                        // message reaches both the caller and the log.
                        Util.GerarLog(TiposLog.Erro, mensagem);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one marker per sold fuel item in the form ##B&lt;nozzle id&gt;#EI&lt;initial
        /// meter&gt;#EF&lt;final meter&gt;##, joined by commas with no spaces. For example, nozzle
        /// 3 with meters 1234.567 and 1250.9 gives ##B3#EI1234#EF1250##. A sale with no fuel items
        /// gives an empty string.
        /// </summary>
        public static string ObterTextoDadosAbastecimentos_DadosAdicionaisNotasFiscais(Data.Venda venda) {

            List<string> abastecimentosObsCont = new List<string>();

            foreach (ItemVenda item in venda.Itens) {
                // Only sold items with a persisted fuel (Id > 0) produce a marker; products and
                // services are skipped. Every such item must have Bico set, because its Id is read
                // directly.
                if (item.Situacao == SituacoesItemVenda.Vendido && item.Combustivel != default && item.Combustivel.Id > 0) {
                    if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0) {
                        // Math.Truncate drops the fractional liters instead of rounding, so 1250.9
                        // is written as 1250.
                        abastecimentosObsCont.Add(string.Format("##B{0}#EI{1}#EF{2}##", item.Bico.Id, Math.Truncate(item.AbastecimentoAutomacao.EncerranteInicial), Math.Truncate(item.AbastecimentoAutomacao.EncerranteFinal)));
                    } else {
                        // A fuel item with no recorded automation dispense still gets a marker,
                        // with both meter readings written as zero.
                        abastecimentosObsCont.Add(string.Format("##B{0}#EI{1}#EF{2}##", item.Bico.Id, 0, 0));
                    }
                }
            }

            //chamado 23995
            return String.Join(",", abastecimentosObsCont);
        }
        #endregion

        #region PAF-ECF Arquivo Abastecimentos

        /// <summary>
        /// Loads the application info from file, or creates it when missing, and then publishes it.
        /// CacheDados.UFsPAFECF is filled from the same object that becomes
        /// Sistema.InformacoesAplicativo, so both always come from one load.
        /// </summary>
        public static void CarregarInformacoesAplicativo() {
            var info = InformacoesAplicativo.FromFile();

            if (info != null) {
                // rotina irá preencher propriedades novas com valores default
                info = VerificarVersaoSistemaInformacoesAplicativo(info);
            } else {
                // crita arquivo com informações do aplicativo
                info = CriarArquivoInformacoesAplicativo();
            }

            CacheDados.UFsPAFECF = info.UFs_PAFECF;

            Sistema.InformacoesAplicativo = info;
        }

        /// <summary>
        /// Adds a #CEST#NCM# prefix to the receipt description, but only while the setting is on.
        /// For example, CEST 123, NCM 456 and description X give #123#456#X.
        /// </summary>
        internal static void IncluirCodigosAntesDescricaoItemCupomFiscal(ItemVendaResumido itemVendido, ref string descricaoItemCupom) {
            if (Sistema.ImprimirCodigosAntesDescricaoItemCupomFiscal) {
                string CEST = string.Empty;
                string NCM = string.Empty;
                // Stays false for items that have neither a product nor a fuel, such as services,
                // and their description is left unchanged.
                bool ImpressaoCodigosTratados = false;

                // When an item has both a product and a fuel, the product is checked first and its
                // codes win.
                if (itemVendido.ItemVenda.Produto != null) {
                    ImpressaoCodigosTratados = true;
                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Produto.CodigoNCM))
                        NCM = itemVendido.ItemVenda.Produto.CodigoNCM;
                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Produto.CodigoCEST))
                        CEST = itemVendido.ItemVenda.Produto.CodigoCEST;
                } else if (itemVendido.ItemVenda.Combustivel != null) {
                    ImpressaoCodigosTratados = true;
                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Combustivel.CodigoNCM))
                        NCM = itemVendido.ItemVenda.Combustivel.CodigoNCM;
                    if (!Util.IsNullOrTrimEmpty(itemVendido.ItemVenda.Combustivel.CodigoCEST))
                        CEST = itemVendido.ItemVenda.Combustivel.CodigoCEST;
                }
                // Blank codes keep their delimiters, so an empty CEST gives ##456#X.
                if (ImpressaoCodigosTratados)
                    descricaoItemCupom = string.Format("#{0}#{1}#{2}", CEST, NCM, descricaoItemCupom);
            }
        }

        #endregion

        #region regra conflito cfops emissão nfes

        /// <summary>
        /// Overload with no candidate entity, which checks only the items already on the sale.
        /// </summary>
        internal static bool ValidarRegraCFOPsConflitantesNFe(Data.Venda venda, out string mensagemInconsistencia) => ValidarRegraCFOPsConflitantesNFe(venda, null, null, out mensagemInconsistencia);

        internal static bool ValidarRegraCFOPsConflitantesNFe(Data.Venda venda, TiposEntidadeItemVenda? tipoEntidade, object entidade, out string mensagemInconsistencia) {
            // valida regra de cfop nota fiscal multi-estado: O contribuinte saber qual CFOP é o correto para a venda nota fiscal eletrônica, perante as NOVAS NORMAS, é preciso, antes de efetuar a venda, informar a UF (Unidade Federativa) do cliente: "Estadual" ou "Interestadual". Pois os CFOP's para essas duas localidades são diferentes para uma mesma mercadoria, e caso o contribuinte confunda não poderá emitir a NFe, e ocorre um erro cujo código é 639: "Consumo incompatível CFOP".
            //Dessa forma o cliente terá que saber de antemão qual é a localidade do cliente (ou pelo menos ter uma margem de erro: caso seja nota fiscal eletrônica modelo 65, ou seja nota fiscal para consumidor final, a maioria será "Estadual")

            // frente de caixa deve trabalhar como a largura de banda, preciso saber se o cliente é de outro estado ou de dentro do estado, para compor o CFOP/CSOSN certo (utilizando tabela PIS, Impostos, PisECofinsPeriodico)... assim trabalharmos com os DESC. IMPOSTOS na própria tabela 'CFOPsPorEstado'
            // chamado <id>22965</id>

            string ufCliente = ObterUFClienteVenda(venda);

            // True for NFC-e and consumer invoices, and for ECF receipts only when
            // NFCe.PermiteAcobertarNFCe is set. This value is passed on to ObterCFOPItemVenda and
            // shapes the codes it returns.
            bool permitirAcobertarNFCe = (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidor)
                || (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalECF && NFCe.PermiteAcobertarNFCe);

            // varrer buscando as CFOPs de cada item da venda.
            List<string> codigosCFOPsPorDestinoVendaAnalisar = new List<string>();

            // foram simulados os itens abaixo
            if (entidade != null && tipoEntidade != null) {
                // The simulated item points to the sale but is never added to venda.Itens, so the
                // candidate is checked without changing the sale.
                ItemVenda itemVendaSimulado = new ItemVenda() { Venda = venda };
                // Fuel-type entities are matched in this order: Combustivel, Bico,
                // AbastecimentoPendente, AbastecimentoAutomacao. An entity of any other type
                // leaves the simulated item with no product, service or fuel.
                if (tipoEntidade.Value == TiposEntidadeItemVenda.Produto) {
                    itemVendaSimulado.Produto = (entidade as Data.Produto);
                } else if (tipoEntidade.Value == TiposEntidadeItemVenda.Servico) {
                    itemVendaSimulado.Servico = (entidade as Data.Servico);
                } else {
                    // aqui fazemos a verificação de vários itens que podem ser combustíveis ou conter a entidade combustível (como o bico, por exemplo) ou os produtos que contém o combustível (tipo o tanque)
                    if (entidade is Data.Combustivel) {
                        itemVendaSimulado.Combustivel = (entidade as Data.Combustivel);
                    } else if (entidade is Data.Bico) { // quando é abastecimento pré determinado
                        // For a nozzle, the tank's fuel is used when it has one; otherwise the
                        // tank's product is used.
                        if (((entidade as Data.Bico).Tanque.Combustivel != null))
                            itemVendaSimulado.Combustivel = (entidade as Data.Bico).Tanque.Combustivel;
                        else
                            itemVendaSimulado.Produto = (entidade as Data.Bico).Tanque.Produto;
                    } else if (entidade is AbastecimentoPendente) {
                        // For a pending dispense,
                        // Abastecimento.AbastecimentoPendenteContemCombustivel decides whether its
                        // fuel or its product is used.
                        if (Abastecimento.AbastecimentoPendenteContemCombustivel(entidade as AbastecimentoPendente))
                            itemVendaSimulado.Combustivel = (entidade as AbastecimentoPendente).Combustivel;
                        else
                            itemVendaSimulado.Produto = (entidade as AbastecimentoPendente).Produto;
                    } else if (entidade is AbastecimentoAutomacao) {
                        if (((entidade as AbastecimentoAutomacao).Combustivel != null))
                            itemVendaSimulado.Combustivel = (entidade as AbastecimentoAutomacao).Combustivel;
                        else
                            itemVendaSimulado.Produto = (entidade as AbastecimentoAutomacao).Produto;
                    }
                }
                // The second argument is true only when the customer state is known (not blank),
                // and that choice selects the in-state or out-of-state code.
                codigosCFOPsPorDestinoVendaAnalisar.Add(ObterCFOPItemVenda(itemVendaSimulado, !Util.IsNullOrTrimEmpty(ufCliente), permitirAcobertarNFCe, false));
            }
            // Existing items are evaluated with TiposDocumentoFiscal.NFe passed explicitly, while
            // the simulated item uses the shorter overload.
            foreach (ItemVenda itemVenda in venda.Itens)
                codigosCFOPsPorDestinoVendaAnalisar.Add(ObterCFOPItemVenda(itemVenda, !Util.IsNullOrTrimEmpty(ufCliente), permitirAcobertarNFCe, false, TiposDocumentoFiscal.NFe));

            // Only a mix is refused: codes that all start with 5, or all with 6, pass. One code
            // starting with 5 next to one starting with 6 fails. An empty list passes.
            if (codigosCFOPsPorDestinoVendaAnalisar.Any(c => c.StartsWith("5"))
                && codigosCFOPsPorDestinoVendaAnalisar.Any(c => c.StartsWith("6"))) {
                mensagemInconsistencia = "De acordo com a regra fiscal, não é permitido incluir combustíveis e/ou lubrificantes juntamente com outros produtos em uma NF-e destinada a um cliente de outro estado";
                return false;
            } else {
                // Success sets the message to null here, while
                // ValidarCFOPItemVendaPorTipoDocumentoFiscal leaves it as an empty string.
                mensagemInconsistencia = null;
                return true;
            }
        }

        /// <summary>
        /// Only ECF receipts are restricted; every other document type returns true at once with an
        /// empty message.
        /// </summary>
        internal static bool ValidarCFOPItemVendaPorTipoDocumentoFiscal(TiposDocumentoFiscal tipoDocumentoFiscal, Data.Venda venda, TiposEntidadeItemVenda? tipoEntidade, object entidade, out string mensagemInconsistencia) {

            bool retorno = true;
            mensagemInconsistencia = string.Empty;
            if (tipoDocumentoFiscal != TiposDocumentoFiscal.CupomFiscalECF)
                return true;

            string ufCliente = ObterUFClienteVenda(venda);

            if (entidade != null && tipoEntidade != null) {
                // When a candidate is given, only that candidate is checked, not the items already
                // on the sale.
                ItemVenda itemVenda = simularItemVenda(venda, tipoEntidade, entidade);
                // Unlike the NF-e rule, permitirAcobertarNFCe is always false here.
                string cfop = ObterCFOPItemVenda(itemVenda, !Util.IsNullOrTrimEmpty(ufCliente), false, false);
                // A blank CFOP is not judged and passes.
                if (!Util.IsNullOrTrimEmpty(cfop)) {
                    // quando é a mesma UF emite se tiver CFOP com 5, se não AVISA que não pode
                    if (!cfop.StartsWith("5")) {
                        retorno = false;
                        mensagemInconsistencia = string.Format("Item não pode ser vendido, pois não é permitido emitir {0} para venda de produtos a clientes de outro estado."
                            , tipoDocumentoFiscal.GetDescription());
                    }
                }
            } else {
                // Without a candidate, all existing items are checked and only a code starting
                // with 6 is refused. A null sale or one with no items passes.
                List<string> codigosCFOPsPorDestinoVendaAnalisar = new List<string>();
                if (venda != null && !Util.IsNullOrEmpty(venda.Itens)) {
                    foreach (ItemVenda itemVenda in venda.Itens)
                        codigosCFOPsPorDestinoVendaAnalisar.Add(ObterCFOPItemVenda(itemVenda, !Util.IsNullOrTrimEmpty(ufCliente), false, false));

                    // Se a venda tem itens que são cfop 6XXX não pode emitir o documento
                    if (codigosCFOPsPorDestinoVendaAnalisar.Any(c => c.StartsWith("6"))) {
                        retorno = false;
                        mensagemInconsistencia = string.Format("De acordo com a regra fiscal, não é permitido emitir {0} para venda de produtos a clientes de outro estado."
                            , tipoDocumentoFiscal.GetDescription());
                    }
                }
            }
            return retorno;
        }


        /// <summary>
        /// Maps the candidate entity to a simulated item with the same branching used inline by
        /// ValidarRegraCFOPsConflitantesNFe. tipoEntidade.Value is read, so the caller must pass a
        /// non-null type, as the guard at the call site ensures.
        /// </summary>
        private static ItemVenda simularItemVenda(Data.Venda venda, TiposEntidadeItemVenda? tipoEntidade, object entidade) {
            ItemVenda itemVendaSimulado = new ItemVenda() { Venda = venda };
            if (tipoEntidade.Value == TiposEntidadeItemVenda.Produto) {
                itemVendaSimulado.Produto = (entidade as Data.Produto);
            } else if (tipoEntidade.Value == TiposEntidadeItemVenda.Servico) {
                itemVendaSimulado.Servico = (entidade as Data.Servico);
            } else {
                // aqui fazemos a verificação de vários itens que podem ser combustíveis ou conter a entidade combustível (como o bico, por exemplo) ou os produtos que contém o combustível (tipo o tanque)
                if (entidade is Data.Combustivel) {
                    itemVendaSimulado.Combustivel = (entidade as Data.Combustivel);
                } else if (entidade is Data.Bico) { // quando é abastecimento pré determinado
                    if (((entidade as Data.Bico).Tanque.Combustivel != null))
                        itemVendaSimulado.Combustivel = (entidade as Data.Bico).Tanque.Combustivel;
                    else
                        itemVendaSimulado.Produto = (entidade as Data.Bico).Tanque.Produto;
                } else if (entidade is AbastecimentoPendente) {
                    if (Abastecimento.AbastecimentoPendenteContemCombustivel(entidade as AbastecimentoPendente))
                        itemVendaSimulado.Combustivel = (entidade as AbastecimentoPendente).Combustivel;
                    else
                        itemVendaSimulado.Produto = (entidade as AbastecimentoPendente).Produto;
                } else if (entidade is AbastecimentoAutomacao) {
                    if (((entidade as AbastecimentoAutomacao).Combustivel != null))
                        itemVendaSimulado.Combustivel = (entidade as AbastecimentoAutomacao).Combustivel;
                    else
                        itemVendaSimulado.Produto = (entidade as AbastecimentoAutomacao).Produto;
                }
            }

            return itemVendaSimulado;
        }

        /// <summary>
        /// Looks for the state first on the registered customer, then on the walk-in customer.
        /// Returns null when neither gives a non-blank UF, and callers read that as an in-state or
        /// unknown customer.
        /// </summary>
        internal static string ObterUFClienteVenda(Data.Venda venda) {
            if (venda != null) {
                // The registered customer must be persisted (Id > 0), must not be the preferential
                // consumer customer, and must have a main address with a city and UF. If any part
                // is missing, the walk-in customer is tried next.
                if (venda.Cliente != default && venda.Cliente.Id > 0 && !(venda.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor()
                    && venda.Cliente.EnderecoPrincipal != default && venda.Cliente.EnderecoPrincipal.Cidade != default && !Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Cidade.UF)) {
                    return venda.Cliente.EnderecoPrincipal.Cidade.UF;
                }
                // verifica se tem cliente avulso informado na venda e se a UF está preenchida
                if (venda.ClienteAvulso != default && venda.ClienteAvulso.Cidade != default && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.Cidade.UF)) {
                    return venda.ClienteAvulso.Cidade.UF;
                }
            }
            return null;
        }
        #endregion

        #region Validações de implementações PAF-ECF CotePe ICMS 04/20

        /// <summary>
        /// All three must hold: not the national-standard client version, NFC-e active, and the
        /// manual meter calculation feature enabled.
        /// </summary>
        public static bool VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao() {
            return (!Sistema.VersaoClientePadraoNacional && Sistema.NFCeAtiva &&
            VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CalcularEncerranteAbastecimentoManualSemAutomacao));
        }

        /// <summary>
        /// Adds a reference line to the caller's text. This happens only in the national-standard
        /// version, when PDV.VinculoNFManual has a number above zero, ER0204PAFECF is on and the
        /// sale is an electronic consumer invoice.
        /// </summary>
        internal static void IncluirReferenciaNotaFiscalManualVendaCombustivelSemAutomacao(ref string texto, Data.Venda venda) {
            // Nota Fiscal Emitida anteriormente
            // Referência ao número sequencial da NFe anteriormente emitida ao consumidor(CF-e SAT ou NFC-e), que é encaminhado ao fisco apenas para contabilização do valor dos abastecimentos,
            if (Sistema.VersaoClientePadraoNacional && PDV.VinculoNFManual != default && PDV.VinculoNFManual.Numero > 0) {
                if (ER0204PAFECF && venda.TipoVenda == TiposVenda.NFConsumidorEletronica) {
                    // A null series is treated as empty and surrounding spaces are removed before
                    // formatting.
                    string serie = (PDV.VinculoNFManual.Serie ?? string.Empty).Trim();
                    // A purely numeric series is zero-padded to three digits, so 7 becomes 007. A
                    // series containing any non-digit is kept as typed.
                    if (Util.ObterApenasNumeros(serie) == serie)
                        serie = Util.ToInt32(serie).ToString("000");

                    // A newline is added only when the text has content that does not already end
                    // in one, so the reference starts on its own line with no blank line before
                    // it.
                    if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith(Environment.NewLine))
                        texto = texto + Environment.NewLine;

                    // The number is padded to nine digits, so 123 becomes 000000123. The date is
                    // the register's movement date (venda.Caixa.DataMovimento) in ddMMyyyy, not
                    // the current clock.
                    texto = texto + string.Format("#NF:{0:000000000} Modelo:02 Serie:{1} Data:{2:ddMMyyyy}", PDV.VinculoNFManual.Numero, serie, venda.Caixa.DataMovimento);
                }
            }
        }

        /// <summary>
        /// Creates consumer dispenses for this nozzle that add up to saldoRemanescenteRestante
        /// liters. They are placed in meter ranges between encerranteInicialPeriodo and
        /// encerranteFinalPeriodo that no recorded dispense or maintenance already covers. The list
        /// of created dispenses is returned.
        /// </summary>
        internal static List<AbastecimentoAutomacao> CriarAbastecimentosSaldoRemanescentePAFECF(Data.Bico bico, Data.Combustivel combustivel, double precoUnitario, int idMinimoAConsiderar_AbastecimentoPendente
            , int idMaximoAConsiderar_AbastecimentoPendente, double encerranteInicialPeriodo, double encerranteFinalPeriodo, double saldoRemanescenteRestante
            , List<Data.ManutencaoBico> manutencoesBicosPeriodo) {
            /*Buscar abastecimentos que interseccionam o intervalo  considerando somente abastecimentos não descartados, 
            este intervalo de ids é calculado em amostrarAbastecimentosSaldoRemanescente e gera uma lista de 2 encerrantes ordenados*/
                        DateTime dataHoraMinima = DateTime.Now.AddDays(-5);
            // Runs on Sistema.Sessao. Dispenses on this nozzle count as occupied only if their
            // pending id lies in the given inclusive range, their FinalidadeNumerica is not 2, and
            // they are dated within five days of the local clock.
            List<AbastecimentoAutomacao> abastecimentosAutomacaoOriginais = Sistema.Sessao.QueryOver<AbastecimentoAutomacao>().
                Where(a => a.Bico == bico && a.IdAbastecimentoPendente >= idMinimoAConsiderar_AbastecimentoPendente&&
                a.IdAbastecimentoPendente<=idMaximoAConsiderar_AbastecimentoPendente && a.FinalidadeNumerica != 2 &&
                a.DataHora>= dataHoraMinima
                ).List().ToList();
            // Maintenance records on this nozzle that moved the meter forward and overlap the
            // period also count as occupied. Overlap means the record starts before the period
            // ends and ends after it starts.
            List<Data.ManutencaoBico> manutencoesBicosAEvitarConsiderar = manutencoesBicosPeriodo.
                Where(m => m.Bico.Id == bico.Id && m.EncerrantePosterior > m.EncerranteAnterior && m.EncerranteAnterior < encerranteFinalPeriodo && m.EncerrantePosterior > encerranteInicialPeriodo).ToList();

            List<IntervaloEncerrantes> intervalosEncerrantesPreenchidos = new List<IntervaloEncerrantes>();
            abastecimentosAutomacaoOriginais.ForEach(a => intervalosEncerrantesPreenchidos.Add(new IntervaloEncerrantes(a.EncerranteInicial, a.EncerranteFinal)));
            manutencoesBicosAEvitarConsiderar.ForEach(m => intervalosEncerrantesPreenchidos.Add(new IntervaloEncerrantes(m.EncerranteAnterior, m.EncerrantePosterior)));
            // Sorting by start lets one forward sweep find the gaps; the cursor moves to each
            // interval's end in turn, never back to a lower end.
            intervalosEncerrantesPreenchidos = intervalosEncerrantesPreenchidos.OrderBy(i => i.EncerranteInicial).ToList();

            List<IntervaloEncerrantes> intervalosEncerrantesNaoPreenchidosParaConsiderar = new List<IntervaloEncerrantes>();
            double encerranteMinimoRestante = encerranteInicialPeriodo;
            foreach (IntervaloEncerrantes intervalo in intervalosEncerrantesPreenchidos) {
                // A gap runs from the cursor to the next occupied start, rounded to three
                // decimals, and is kept only above 0.2 liters. For example, with the period
                // starting at 1000, and occupied ranges 1000–1010 and 1015.5–1020, the gap
                // 1010–1015.5 (5.5 L) is kept. Space after the last occupied range is not listed
                // here.
                double intervaloNaoPreenchidoDisponivel = Math.Round(intervalo.EncerranteInicial - encerranteMinimoRestante, 3);
                if (intervaloNaoPreenchidoDisponivel > 0.2)
                    intervalosEncerrantesNaoPreenchidosParaConsiderar.Add(new IntervaloEncerrantes(encerranteMinimoRestante, intervalo.EncerranteInicial));
                encerranteMinimoRestante = Math.Max(encerranteMinimoRestante, intervalo.EncerranteFinal);
            }

            List<AbastecimentoAutomacao> abastecimentosRemanescentes = new List<AbastecimentoAutomacao>();

            foreach (var intervalo in intervalosEncerrantesNaoPreenchidosParaConsiderar) {
                // The volume is capped by the remaining balance, so the last gap used may be only
                // partly filled. For example, a 5.5 L gap with 3.2 L left yields 3.2 L.
                double volumeDisponivelLitros = Math.Round(intervalo.EncerranteFinal - intervalo.EncerranteInicial, 3);

                // verificar se a volume disponível supera o volume a preencher (necessário para valores com precisão de 4 decimais Ex:29.9564)
                if (volumeDisponivelLitros > saldoRemanescenteRestante) {
                    volumeDisponivelLitros = saldoRemanescenteRestante;
                }

                // The sale value is rounded to cents.
                double novoValorVenda = Math.Round(volumeDisponivelLitros * precoUnitario, 2);

                double novaQuantidadeVendida = volumeDisponivelLitros;
                // When item totals are not rounded, the quantity is recomputed from the truncated
                // total, so quantity times price matches that total. The final meter is then start
                // plus this quantity, not the end of the gap.
                if (!Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Combustivel, false))
                    novaQuantidadeVendida = PDV.CalcularQuantidadeUsandoTruncamentoValores(Util.TruncarValor(volumeDisponivelLitros * precoUnitario, 2), precoUnitario);


                // Each created dispense starts exactly at the start of its gap.
                AbastecimentoAutomacao abastRemanescente = Abastecimento.CriarAbastecimentoAutomacao(bico, combustivel, novaQuantidadeVendida, precoUnitario, novoValorVenda
                    , intervalo.EncerranteInicial, Math.Round(intervalo.EncerranteInicial + novaQuantidadeVendida, 3), true, FinalidadesAbastecimento.Consumidor, false);

                abastecimentosRemanescentes.Add(abastRemanescente);
                // The balance drops by the quantity actually recorded, rounded to three decimals.
                // The loop stops once the balance is within 0.2 L of zero.
                saldoRemanescenteRestante = Math.Round(saldoRemanescenteRestante - novaQuantidadeVendida, 3);
                if (Math.Abs(saldoRemanescenteRestante) < 0.2) {
                    break;
                }
            }
            // Anything above 0.2 L left after the gaps becomes one dispense that ends exactly at
            // encerranteFinalPeriodo, with its start set back by its quantity. For example, 4 L
            // left with a period end of 2000 gives 1996–2000.
            if (saldoRemanescenteRestante > 0.2) {
                double novoValorVenda = Math.Round(saldoRemanescenteRestante * precoUnitario, 2);

                double novaQuantidadeVendida = saldoRemanescenteRestante;
                if (!Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Combustivel, false))
                    novaQuantidadeVendida = PDV.CalcularQuantidadeUsandoTruncamentoValores(Util.TruncarValor(saldoRemanescenteRestante * precoUnitario, 2), precoUnitario);

                AbastecimentoAutomacao abastRemanescente = Abastecimento.CriarAbastecimentoAutomacao(bico, combustivel, novaQuantidadeVendida, precoUnitario, novoValorVenda
                    , Math.Round(encerranteFinalPeriodo - novaQuantidadeVendida, 3), encerranteFinalPeriodo, true, FinalidadesAbastecimento.Consumidor, false);
                abastecimentosRemanescentes.Add(abastRemanescente);
            }
            return abastecimentosRemanescentes;
        }

        /// <summary>
        /// Returns true only when every nozzle returned by Bico.RecuperarTodos has an offline
        /// record and lost communication recently enough. For a calibration, the nozzle being used
        /// must also have fewer than three calibrations in that offline period.
        /// </summary>
        internal static bool AnalisarPermissaoInclusaoAbastecimentoManualPAFECF(bool afericao, Melnorel.RenlaZa.Data.Bico bicoAbastecimento, out string msg) {
            msg = null;
            // If there are no nozzles, the result is false and msg stays null.
            List<Data.Bico> bicosOriginalmenteNaoOffline = Bico.RecuperarTodos(false, false, false, false);
            if (Util.IsNullOrEmpty(bicosOriginalmenteNaoOffline))
                return false;

            // DateTime.Today.AddDays(-1) is midnight at the start of yesterday, so a loss of
            // communication at any time yesterday or today qualifies.
            DateTime DataMinimaBicosEmOfflineConsiderados = DateTime.Today.AddDays(-1);
            bool bicosComPossivelManutencaoRecente = true;
            var verificacoesBicos = Bico.RecuperarVerificacoesBicosOffline(TiposStatusComunicacaoBico.OFFLINE, true);
            foreach (var bico in bicosOriginalmenteNaoOffline) {
                var verificacao = verificacoesBicos.FirstOrDefault(s => s.Bico.Id == bico.Id);
                // A nozzle with no offline record makes the whole result false, with msg left
                // null.
                if (verificacao == default) {
                    bicosComPossivelManutencaoRecente = false;
                    break;
                }
                if (DataMinimaBicosEmOfflineConsiderados > verificacao.DataHoraPerdaComunicacao) {
                    bicosComPossivelManutencaoRecente = false;
                    break;
                }
                // The calibration limit is checked only when afericao is true, and only for the
                // nozzle being used.
                if (afericao && bicoAbastecimento != default && bicoAbastecimento.Id == bico.Id) {
                    // The stored count for the offline period is added to the calibration items
                    // already in PDV.AfericaoAtual for this nozzle whose dispense has Finalidade
                    // Afericao.
                    short qtdAferAtual = verificacao.QtdAfericoesPeriodo;
                    if (PDV.AfericaoAtual != default && !(Util.IsNullOrEmpty(PDV.AfericaoAtual.ItensAfericao))) {
                        qtdAferAtual += (short)PDV.AfericaoAtual.ItensAfericao.
                            Where(i => i.Bico != default && i.Bico.Id == bico.Id && i.AbastecimentoAutomacao != default && i.AbastecimentoAutomacao.Finalidade == FinalidadesAbastecimento.Afericao).Count();
                    }

                    // Three or more is refused: with 2 stored and 1 in the current batch, the next
                    // calibration is blocked. msg is set only on this path, so a caller can tell
                    // this refusal from an offline-status refusal by msg being non-null.
                    if (qtdAferAtual >= 3) {
                        msg = "Já foram registradas 3 (três) aferições nesse bico, usando dados informados manualmente, durante o período em que ele está sem comunicação. Esse é o número máximo permitido pelo regulamento fiscal.";
                        bicosComPossivelManutencaoRecente = false;
                        break;
                    }
                }
            }
            return bicosComPossivelManutencaoRecente;
        }
        #endregion
    }
}
