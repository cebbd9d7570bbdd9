/*
 * Builds the fuel, lubricant and GLP details and the monophasic ICMS values for each invoice item,
 * sends requests to the middleware through MIDeClient, and maps its replies onto NFCe records.
 * Inicializar hands MIDeClient its base URL and sets the shared layout flag, which otherwise stays
 * at its default of true. The flag decides whether GLP items are recognized and whether a DANFE
 * query URL is registered. A middleware status code goes through lazily loaded code lists to get a
 * situation, and that situation drives the authorization, number-usage and send fields. Any
 * returned XML is copied to every backup folder.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.MID;
using Melnorel.RenlaZa.SAT;
using Newtonsoft.Json;
using System.Data;
using System.Linq;
using System.IO;
using System.Text;
using Melnorel.RenlaZa.ECF;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public static partial class ComunicacaoMID
    {
        /// <summary>
        /// Starts true and is replaced by the profile value in Inicializar or by
        /// InformarUsoVersaoLayout400. While it is true, GLP products get their gas percentages and
        /// starting value, and Inicializar skips registering the DANFE query URL.
        /// </summary>
        internal static bool versaoLayout400 = true;
        /// <summary>
        /// Cache for ObterURLConsultaDanfePorChaveAcesso. It stays empty until an emitter returns a
        /// non-blank URL, so the middleware is asked again on every call until then.
        /// </summary>
        private static string urlConsultaDanfePorChaveAcesso = string.Empty;
        private static string mensagemNt2023 = "ICMS monofásico sobre combustíveis cobrado anteriormente conforme Convênio ICMS 199/2022;";
        private static string CST_CSOSN = "";

        /// <summary>
        /// Normalizes the configured middleware URL, passes it to MIDeClient and then reads the
        /// layout flag. A blank profile value falls back to the local default address.
        /// </summary>
        public static void Inicializar()
        {
            var urlMID = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.URLMID).Trim();
            if (Util.IsNullOrTrimEmpty(urlMID))
                urlMID = "http://localhost:8089/";
            else
            {
                if (!(urlMID.StartsWith("http://") || urlMID.StartsWith("https://")))
                    urlMID = "http://" + urlMID;
                if (urlMID.StartsWith("https://"))
                    urlMID = urlMID.Replace("https://", "http://");
                if (!urlMID.EndsWith("/"))
                    urlMID += "/";
            }
            MIDeClient.Inicializar(urlMID);
            // Only a profile value that converts to exactly 1 turns the flag on. Blank or any
            // other number turns it off, which overrides the true default.
            versaoLayout400 = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarVersaoLayout400MID)) == 1;

            // Under the other layout, the URL is taken from the first emitter and stored as
            // general system information, but only when it is not blank.
            if (!versaoLayout400)
            {
                var urlConsultaDanfePorChave = ObterURLConsultaDanfePorChaveAcesso();
                if (!urlConsultaDanfePorChave.IsNullOrTrimEmpty())
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.URLConsultaDanfePorChaveAcesso, urlConsultaDanfePorChave);
            }
        }

        /// <summary>
        /// Sets the layout flag directly without reading the profile. A later Inicializar call
        /// overwrites it again.
        /// </summary>
        internal static void InformarUsoVersaoLayout400(bool usarVersaoLayout400)
        {
            versaoLayout400 = usarVersaoLayout400;
        }

        #region MIDe

        /// <summary>
        /// Generates the JSON outside an authorization request: number and series are passed as
        /// zero, contingency is off, the send protocol is discarded and the emission time is the
        /// current moment.
        /// </summary>
        public static string GerarJsonMIDe(Data.Venda venda, ref string textoComplementar, ref string textoFisco, TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            string protocoloEnvio;
            return gerarJsonMIDe(venda, ref textoComplementar, ref textoFisco, 0, 0, tipoDocumentoFiscal, false, out protocoloEnvio, DateTime.Now);
        }

        /// <summary>
        /// Monta o JSON da NFC-e que o MID-e Client recebe em NFCe/Autoriza (mesmos nomes do JSON que a parte MID monta
        /// para o SAT: ItemNFCeList, PagNFCeList, IDCons, infCpl...), a partir dos itens ativos e dos pagamentos da venda.
        /// Os dados de abastecimento (e a mensagem montada com eles) e o ICMS monofásico (CST 61) entram por item; o texto
        /// complementar e o do fisco recebem o que for acrescentado. Devolve em protocoloEnvio o protocolo do envio.
        /// </summary>
        private static string gerarJsonMIDe(Data.Venda venda, ref string textoComplementar, ref string textoFisco, long numeroNota, short serieNota, TiposDocumentoFiscal tipoDocumentoFiscal, bool emitirEmContingencia, out string protocoloEnvio, DateTime dataHoraEmissao)
        {
            protocoloEnvio = MIDeClient.GerarProtocolo(Sistema.NumeroTerminal);

            dynamic json = new System.Dynamic.ExpandoObject();
            json.Protocolo = protocoloEnvio;
            json.tipoemissao = emitirEmContingencia ? "9" : "1";
            json.devolvexml = true;
            json.numerocaixa = Sistema.NumeroTerminal.ToString();
            json.CNPJ = MIDeClient.ObterCNPJContribuinteParaMIDe(tipoDocumentoFiscal);
            json.cUF = Estado.GetEstadoPorSigla(Sistema.Registro.UF).Codigo.ToString();
            json.tpAmb = Sistema.AmbienteNFCe == TiposAmbienteNFCe.Producao ? "1" : "2";
            json.nNF = numeroNota;
            json.serie = serieNota;
            json.dhEmi = dataHoraEmissao.ToString("yyyy-MM-ddTHH:mm:sszzz");

            // CPF (11 dígitos) ou CNPJ (14 dígitos) do consumidor, como no JSON do SAT: TipoIDCons 1 ou 2.
            string documentoConsumidor = Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor ?? string.Empty);
            if (documentoConsumidor.Length == 11 || documentoConsumidor.Length == 14)
            {
                json.TipoIDCons = documentoConsumidor.Length == 11 ? 1 : 2;
                json.IDCons = documentoConsumidor;
            }
            if (!Util.IsNullOrTrimEmpty(venda.NomeConsumidor))
                json.xNome = venda.NomeConsumidor;

            venda.MensagemInformacoesAbastecimentos = null;
            IList<object> obsContList = new List<object>();
            var itens = new List<object>();
            bool contemMonofasico = false;
            int nItem = 0;
            foreach (ItemVenda iv in venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo).OrderBy(i => i.NumeroItem))
            {
                nItem++;
                dynamic objItem = new System.Dynamic.ExpandoObject();
                bool combustivel = iv.Combustivel != null && iv.Combustivel.Id > 0;
                double descontoAcrescimo = (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? -iv.ValorDescontoAcrescimo : iv.ValorDescontoAcrescimo) + iv.ValorRateadoDescontoAcrescimoSubtotal;

                objItem.nItem = nItem;
                objItem.cProd = iv.CodigoFiscal;
                objItem.xProd = Util.RemoverAcentos(Util.SubstringEx((combustivel && !Util.IsNullOrTrimEmpty(iv.Combustivel.DescricaoANP)) ? iv.Combustivel.DescricaoANP : iv.DescricaoItem, 120));
                objItem.NCM = Util.SubstringEx(Util.ObterApenasNumeros((combustivel ? iv.Combustivel.CodigoNCM : iv.Produto?.CodigoNCM) ?? string.Empty), 8);
                objItem.CFOP = Util.ToInt32(Util.SubstringEx(Fiscal.ObterCFOPItemVenda(iv, documentoConsumidor.Length > 0, false, false), 4));
                objItem.uCom = Util.RemoverAcentos(Util.SubstringEx(iv.SiglaUnidadeMedida, 6));
                objItem.qCom = iv.Quantidade;
                objItem.vUnCom = iv.PrecoUnitario;
                objItem.vDesc = descontoAcrescimo < 0 ? Math.Round(-descontoAcrescimo, 2) : 0d;
                objItem.vOutro = descontoAcrescimo > 0 ? Math.Round(descontoAcrescimo, 2) : 0d;
                objItem.CST_CSOSN = Util.IsNullOrTrimEmpty(iv.CST) ? "00" : iv.CST;
                objItem.pICMS = iv.PercentualImposto;

                string cest = combustivel ? iv.Combustivel.CodigoCEST : iv.Produto?.CodigoCEST;
                if (!Util.IsNullOrTrimEmpty(cest))
                    objItem.CEST = cest;

                preencherInformacoesEspecificasCombustivel_JsonNFCe(ref objItem, iv, ref obsContList);

                // ICMS monofásico sobre combustíveis (CST 61): valores retidos conforme o cadastro do código ANP.
                if (((string)objItem.CST_CSOSN).EndsWith("61") && !Util.IsNullOrTrimEmpty(iv.CodigoANP))
                {
                    CombustivelSujeitoTribMonofasica combTribMonofasica = Sistema.Sessao.QueryOver<CombustivelSujeitoTribMonofasica>().Where(c => c.CodigoANP == iv.CodigoANP).Take(1).SingleOrDefault();
                    if (combTribMonofasica != null)
                    {
                        PreencheImpostoCst61ObjItem(objItem, iv, combTribMonofasica);
                        contemMonofasico = true;
                    }
                }

                itens.Add(objItem);
            }
            json.ItemNFCeList = itens;
            json.vDesc = 0d;
            json.vOutro = 0d;

            if (obsContList.Count > 0)
                json.ObsContList = obsContList;

            json.PagNFCeList = venda.Pagamentos.Select(p => (object)new { tPag = ((int)Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal(p)).ToString("00"), vPag = Math.Round(p.Valor, 2) }).ToList();

            if (contemMonofasico && !(textoFisco ?? string.Empty).Contains(mensagemNt2023))
                textoFisco = (Util.IsNullOrTrimEmpty(textoFisco) ? string.Empty : textoFisco + " ") + mensagemNt2023;

            if (!Util.IsNullOrTrimEmpty(venda.MensagemInformacoesAbastecimentos))
                textoComplementar = (Util.IsNullOrTrimEmpty(textoComplementar) ? string.Empty : textoComplementar + "\r\n") + venda.MensagemInformacoesAbastecimentos;

            if (!Util.IsNullOrTrimEmpty(textoComplementar))
                json.infCpl = Util.SubstringEx(textoComplementar, 5000);
            if (!Util.IsNullOrTrimEmpty(textoFisco))
                json.infAdFisco = Util.SubstringEx(textoFisco, 2000);

            return Util.ToJson((object)json);
        }

        /// <summary>
        /// Writes the retained monophasic ICMS values to both the sale item entity and the JSON
        /// item so the two stay equal: the base quantity, the ad rem rate and the resulting tax
        /// value.
        /// </summary>
        private static void PreencheImpostoCst61ObjItem(dynamic objItem, ItemVenda itemVenda, CombustivelSujeitoTribMonofasica combTribMonofasica)
        {
            double valArround;

            if ((itemVenda.Produto != null) && (itemVenda.Produto.Id > 0))
            {
                // For a product, the base is the tributary quantity per unit times the units sold,
                // rounded to two places. For example, 13 per unit and 2 units give 26.00.
                valArround = Math.Round(QuantidadeTributariaVendaProduto(itemVenda) * itemVenda.Quantidade, 2);
                itemVenda.qBCMonoRet = valArround;
                objItem.qBCMonoRet = valArround;
            }
            else if ((itemVenda.Combustivel != null) && (itemVenda.Combustivel.Id > 0))
            {
                // For a fuel item, the quantity sold is itself the base, rounded to two places.
                valArround = Math.Round(itemVenda.Quantidade, 2);
                itemVenda.qBCMonoRet = valArround;
                objItem.qBCMonoRet = valArround;
            }

            // The rate always comes from the monophasic record, whichever branch ran above.
            valArround = (double)combTribMonofasica.AliquotaICMS;
            itemVenda.adRemICMSRet = valArround;
            objItem.adRemICMSRet = valArround;

            // Reads both factors back from the JSON item and rounds the product to two places. For
            // example, a base of 26.00 and a rate of 1.5 give a tax of 39.00.
            valArround = Math.Round(objItem.adRemICMSRet * objItem.qBCMonoRet, 2); //vICMSMonoRet = qBCMonoRet * adRemICMSRet
            itemVenda.vICMSMonoRet = valArround;
            objItem.vICMSMonoRet = valArround;
        }

        /// <summary>
        /// Creates the per-origin monophasic records for a sale item only once. It queues one
        /// insert per importer/producer entry plus an update of the item and runs them all in one
        /// transaction.
        /// </summary>
        private static void PreencheItemNf(IList<CombustivelImportadorProdutor> combustivelImportadorProdutorList, ItemVenda itemVenda)
        {
            var commandList = new List<ComandoBD>(1);

            //verifica se ja existe ItemNfCombSujTribMono para esse item, senao, cria na base e
            //adiciona na coleção de ItemVenda.
            bool existeItemNfCombSujTribMono = VerificaSeExisteItemNfCombSujTribMono(itemVenda);

            // When a record already exists, nothing is written, so calling this again for the same
            // item adds no duplicates. An empty origin list still produces the item update.
            if (existeItemNfCombSujTribMono == false)
            {
                //ItemNfCombSujTribMono
                foreach (var combustivelImportadorProdutor in combustivelImportadorProdutorList)
                {
                    ItemNfCombSujTribMono itemNfCombSujTribMono = new ItemNfCombSujTribMono();
                    itemNfCombSujTribMono.IndicadorImportacaoNumerico = combustivelImportadorProdutor.IndicadorImportacaoNumerico;
                    itemNfCombSujTribMono.perUfOrigComb = combustivelImportadorProdutor.PerOriginario;
                    // The state abbreviation is looked up and stored as its numeric code, narrowed
                    // to short.
                    itemNfCombSujTribMono.UF = (short)Estado.GetEstadoPorSigla(combustivelImportadorProdutor.UF).Codigo;

                    itemNfCombSujTribMono.ItemVenda = itemVenda;
                    commandList.Add(new ComandoBD(itemNfCombSujTribMono, TipoComandoBD.Insert));

                    // Keeps the item's in-memory collection in step with the rows being inserted.
                    itemVenda.ItensNfCombSujTribMono.Add(itemNfCombSujTribMono);
                }

                //itemVenda
                commandList.Add(new ComandoBD(itemVenda, TipoComandoBD.Update));

                if (commandList.Count > 0)
                    DAO.ExecutarComandosTransacionados(commandList);
                commandList.Clear();
            }
        }

        /// <summary>
        /// Returns zero when the product has no tributary quantity, which makes both the base and
        /// the tax computed from it zero.
        /// </summary>
        private static double QuantidadeTributariaVendaProduto(ItemVenda itemVenda)
        {
            if (itemVenda.Produto.QuantidadeTributariaVenda.HasValue) return (double)itemVenda.Produto.QuantidadeTributariaVenda.Value;
            else return 0d;
        }

        /// <summary>
        /// Looks for any monophasic record linked to the item. Take(1) limits the query so
        /// SingleOrDefault gives null or one row even when several rows exist.
        /// </summary>
        private static bool VerificaSeExisteItemNfCombSujTribMono(ItemVenda itemVenda)
        {
            var existe = false;

            var itemNfCombSujTribMono = Sistema.Sessao.QueryOver<ItemNfCombSujTribMono>()
                .Where(i => i.ItemVenda == itemVenda).Take(1).SingleOrDefault();

            if (itemNfCombSujTribMono != null) existe = true;


            return existe;
        }

        /// <summary>
        /// Preenche dados de combustível (ou lubrificante) conforme exigido no leiaute do MID.
        /// </summary>
        public static void preencherInformacoesEspecificasCombustivel_JsonNFCe(ref dynamic objItem, ItemVenda iv, ref IList<object> obsContList)
        {
            // The branch below puts lubricant or GLP first: an item that is also a fuel still gets
            // only the lubricant/GLP data. Only items that are neither receive pump and meter
            // data.
            bool isCombustivel = ((iv.Combustivel != null) && (iv.Combustivel.Id > 0));
            bool isLubrificante = (iv.Produto != null) && (iv.Produto.Id > 0) && (Fiscal.VerificarCTProdutoNivel1Lubrificante(iv.Produto));
            // GLP is recognized only while versaoLayout400 is set. Otherwise, a GLP product that
            // is neither a fuel nor a lubricant returns early with nothing added.
            var isGlp = (versaoLayout400 && iv.Produto != null && Fiscal.VerificarSeProdutoEhGLP(iv.Produto));

            if (!isCombustivel && !isLubrificante && !isGlp) return; // Caso o item da venda não seja um combustível, lubrificante ou GLP não adiciona as informações

            //UF Consumo
            var UFConsumo = Sistema.Registro.UF.ToUpper().Trim();

            var cProdANP = string.Empty;
            var descANP = string.Empty;
            var nBico = string.Empty;
            var nBomba = string.Empty;
            var nTanque = string.Empty;
            var vEncIni = string.Empty;
            var vEncFin = string.Empty;
            // Lubricants and GLP send only the ANP code and its description, which is looked up
            // after the branches; they get no pump, tank or meter fields.
            if (isLubrificante || isGlp)
            {
                //Código ANP
                cProdANP = iv.CodigoANP ?? string.Empty;

                if (isGlp)
                {   // pPGLP - Percentual de GLP derivado do petróleo no produto GLP - NÃO DEVE SER INFORMADO SE O PRODUTO NÃO FOR GLP
                    double vPart;
                    // The starting value divides the JSON unit price by the tributary quantity per
                    // unit when that is positive, and by the quantity sold otherwise. For example,
                    // a unit price of 100.00 with 13 per unit gives 7.69.
                    if (iv.Produto.QuantidadeTributariaVenda > 0)
                    {
                        vPart = Math.Round(objItem.vUnCom / iv.Produto.QuantidadeTributariaVenda.GetValueOrDefault(), 2);
                    }
                    else
                    {
                        vPart = Math.Round(objItem.vUnCom / iv.Quantidade, 2);
                    }

                    //pGLP
                    objItem.pGLP = iv.Produto.PercentualGLP_pGLP.GetValueOrDefault();

                    //pGNn - Percentual de Gás Natural Nacional - GLGNn
                    objItem.pGNn = iv.Produto.PercentualGLP_pGNn.GetValueOrDefault();

                    //pGNi - Percentual de Gás Natural Importado - GLGNi
                    objItem.pGNi = iv.Produto.PercentualGLP_pGNi.GetValueOrDefault();

                    //vPart - ValorPartida - informar o valor de partida para o rateio - ICMS monofásico
                    objItem.vPart = vPart;
                }
            }
            else
            {
                //Código ANP
                cProdANP = iv.CodigoANP ?? string.Empty;

                bool pegarDadosAbastecimento = false;

                // Only the exact lowercase value s sets this flag. When it is set, the pump block
                // is skipped, every pump and meter field is blanked below, and none of them is set
                // on the JSON item.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.removerTagCompradeAbastecimento) == "s")
                    pegarDadosAbastecimento = true;

                if (!pegarDadosAbastecimento)
                {
                    //Bico
                    nBico = iv.Bico.Id.ToString();
                    //Bomba
                    nBomba = ((iv.Bico.Bomba != null && iv.Bico.Bomba.Id > 0) ? iv.Bico.Bomba.Id.ToString() : string.Empty);
                    //Tanque
                    nTanque = iv.Bico.Tanque.Id.ToString();

                    //Verificar se | A nota é "sem automaçăo" ou  NoFluxo = SemPreco 
                    if ((iv.AbastecimentoAutomacao == null || iv.AbastecimentoAutomacao.Id <= 0)
                        && (Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao() || iv.Venda.TipoVenda == TiposVenda.SemPreco))
                    {
                        // Loads the manual reading record for the item from the session when none
                        // is attached yet. Take(1) keeps SingleOrDefault to at most one row.
                        if (iv.EncerranteAbastecimentoSemAutomacao == null || iv.EncerranteAbastecimentoSemAutomacao.Id <= 0)
                            iv.EncerranteAbastecimentoSemAutomacao = Sistema.Sessao.QueryOver<EncerranteAbastecimentoSemAutomacao>().Where(e => e.ItemVenda.Id == iv.Id).Take(1).SingleOrDefault();

                        var vEncFinConvertido = iv.EncerranteAbastecimentoSemAutomacao != null && iv.EncerranteAbastecimentoSemAutomacao.Id > 0 ? iv.EncerranteAbastecimentoSemAutomacao.EncerranteFinal : (double)0.0;

                        // The initial reading is the final reading minus the quantity, rounded to
                        // three places. For example, a final reading of 1234.567 and a quantity of
                        // 20.5 give 1214.067. A zero final reading makes both readings the literal
                        // 0.
                        var vEncIniConvertido = vEncFinConvertido > 0 ? Math.Round(vEncFinConvertido - iv.Quantidade, 3) : (double)0.0;

                        vEncIni = vEncIniConvertido > 0 ? Util.ToString(vEncIniConvertido, "0.000", '.') : "0";
                        vEncFin = vEncFinConvertido > 0 ? Util.ToString(vEncFinConvertido, "0.000", '.') : "0";

                    }
                    else
                    {

                        // With an automation fill, both readings are formatted to three decimals
                        // with a dot. Without one, both are the literal 0.
                        vEncIni = ((iv.AbastecimentoAutomacao != null && iv.AbastecimentoAutomacao.Id > 0) ?
                            Util.ToString(iv.AbastecimentoAutomacao.EncerranteInicial, "0.000", '.') : "0");

                        vEncFin = ((iv.AbastecimentoAutomacao != null && iv.AbastecimentoAutomacao.Id > 0) ?
                        Util.ToString(iv.AbastecimentoAutomacao.EncerranteFinal, "0.000", '.') : "0");
                    }
                }

                if (pegarDadosAbastecimento)
                {
                    // Keeps the fields empty so the rollover handling, the additional message and
                    // the observation entries below are all skipped.
                    nBico = string.Empty;
                    nBomba = string.Empty;
                    nTanque = string.Empty;
                    vEncIni = string.Empty;
                    vEncFin = string.Empty;
                }
                else
                {
                    // trata os casos em que a contagem encerrante do motor passa de 999.999 e volta para 0. Caso o 
                    // inicio do abastecimento seja maior que o fim do abastecimento, então faz a soma do valor complementar
                    // ao máximo possível.
                    Abastecimento.TratarEncerrantesViradaContador(vEncIni, ref vEncFin);

                    // Mensagem complementar
                    NFCe.MontarMensagemInformacoesAbastecimento(iv.Venda, nBico, nBomba, nTanque, vEncIni, vEncFin);

                    // With this special feature active, the five pump and meter values are also
                    // added as observation entries to the list passed in by reference.
                    if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BriroNia))
                    {
                        obsContList.Add(new { xCampo = "nBico", xTexto = nBico });
                        obsContList.Add(new { xCampo = "nBomba", xTexto = nBomba });
                        obsContList.Add(new { xCampo = "nTanque", xTexto = nTanque });
                        obsContList.Add(new { xCampo = "vEncIni", xTexto = vEncIni });
                        obsContList.Add(new { xCampo = "vEncFin", xTexto = vEncFin });
                    }
                }
            }
            //Descrição ANP
            descANP = Fiscal.ObterDescricaoANP(cProdANP);



            Util.GerarLog(TiposLog.MIDe, string.Format("Incluindo dados do combustível (ou lubrificante) => Cod.ANP:{0},Desc.ANP:{1},UFConsumo:{2},Bico:{3},Bomba:{4},Tanque:{5},EncIni:{6},EncFin:{7}",
                cProdANP, descANP, UFConsumo, nBico, nBomba, nTanque, vEncIni, vEncFin), TiposLogComunicacao.MIDe);

            // Each field is set on the dynamic item only when it is non-blank, so absent values
            // are not set at all rather than set as empty strings. Meter readings are forced to
            // use a dot as the decimal separator.
            if (!cProdANP.IsNullOrTrimEmpty()) objItem.cProdANP = cProdANP;
            if (!descANP.IsNullOrTrimEmpty()) objItem.descANP = descANP;
            if (!UFConsumo.IsNullOrTrimEmpty()) objItem.UFCons = UFConsumo;
            if (!nBico.IsNullOrTrimEmpty()) objItem.nBico = nBico;
            if (!nBomba.IsNullOrTrimEmpty()) objItem.nBomba = nBomba;
            if (!nTanque.IsNullOrTrimEmpty()) objItem.nTanque = nTanque;
            if (!vEncIni.IsNullOrTrimEmpty()) objItem.vEncIni = vEncIni.Replace(',', '.');
            if (!vEncFin.IsNullOrTrimEmpty()) objItem.vEncFin = vEncFin.Replace(',', '.');
        }

        /// <summary>
        /// Acessa servidor MIDe visando cancelar uma NFC-e.
        /// </summary>
        public static bool CancelarNFCe(Data.NFCe nfce, out string codigoSituacao, out string msgErro)
        {
            // On failure, the error text comes from the client and the status code stays null. On
            // success, only cStat is exposed.
            msgErro = null;
            codigoSituacao = null;

            RetornoMIDe retornoMIDe;
            if (!MIDeClient.CancelarNFCe(nfce, out retornoMIDe, out msgErro))
                return false;
            else
            {
                codigoSituacao = retornoMIDe.cStat;
                return true;
            }
        }

        /// <summary>
        /// Acessa servidor MIDe visando inutilizar a numeraçăo de uma NFC-e.
        /// </summary>
        public static bool InutilizarNumeroNFCe(Data.NFCe nfce, string justificativa, out string codigoSituacao, out string descricaoMotivo, out string protocoloSefaz, out string msgErro)
        {
            // Returns the server's status code, reason and protocol only when the client call
            // succeeds; otherwise all outputs are null.
            msgErro = null;
            codigoSituacao = null;
            descricaoMotivo = null;
            protocoloSefaz = null;

            RetornoMIDe retornoMIDe;
            if (!MIDeClient.InutilizarNumeroNFCe(nfce, justificativa, out retornoMIDe, out msgErro))
                return false;
            else
            {
                codigoSituacao = retornoMIDe.cStat;
                descricaoMotivo = retornoMIDe.xMotivo;
                protocoloSefaz = retornoMIDe.nProt;
                return true;
            }
        }

        /// <summary>
        /// Acessa servidor MIDe visando obter os dados de uma NFC-e dos dados de sua chave de acesso.
        /// </summary>
        public static bool ConsultarSituacaoNFCe(Data.NFCe nfce, out string codigoSituacao, out string protocoloSefaz, out string descricaoMotivo, out DateTime dataHoraAutenticacao, out string msgErro, out string xml)
        {
            // The authentication time defaults to DateTime.MinValue when the query fails. On
            // success, it is the middleware's return time.
            codigoSituacao = null;
            protocoloSefaz = null;
            descricaoMotivo = null;
            xml = null;
            dataHoraAutenticacao = DateTime.MinValue;

            RetornoMIDe retornoMIDe;
            if (!MIDeClient.ConsultarSituacaoNFCe(nfce, out retornoMIDe, out msgErro))
                return false;
            else
            {
                codigoSituacao = retornoMIDe.cStat;
                protocoloSefaz = retornoMIDe.nProt;
                descricaoMotivo = retornoMIDe.xMotivo;
                xml = retornoMIDe.Xml;
                dataHoraAutenticacao = (DateTime)retornoMIDe.dhRetorno;
                return true;
            }
        }

        /// <summary>
        /// Acessa servidor MIDe visando obter os dados de uma NFC-e  dos dados de sua chave de acesso , pode informar se traz o XML.
        /// </summary>
        public static bool ConsultarSituacaoNFCe(Data.NFCe nfce, out string codigoSituacao, out string protocoloSefaz, out string descricaoMotivo, out DateTime dataHoraAutenticacao, out RetornoMIDe retornoMIDe, out string msgErro, out string xml, bool devolvexml)
        {
            // Maps the reply the same way as the overload above, but also hands back the raw
            // RetornoMIDe and passes devolvexml on to the client.
            codigoSituacao = null;
            protocoloSefaz = null;
            descricaoMotivo = null;
            xml = null;
            dataHoraAutenticacao = DateTime.MinValue;

            if (!MIDeClient.ConsultarSituacaoNFCe(nfce, out retornoMIDe, out msgErro, devolvexml))
                return false;
            else
            {
                codigoSituacao = retornoMIDe.cStat;
                protocoloSefaz = retornoMIDe.nProt;
                descricaoMotivo = retornoMIDe.xMotivo;
                xml = retornoMIDe.Xml;
                dataHoraAutenticacao = (DateTime)retornoMIDe.dhRetorno;
                return true;
            }
        }

        /// <summary>
        /// Gera arquivo Json da nota e envia ao servidor MIDe. A resposta desse servidor, caso exista, retorna um objeto NFCe contendo os dados referentes ao retorno desse servidor.
        /// </summary>
        public static Data.NFCe SolicitarAutorizacaoNFCe(Data.Venda venda, ref string textoComplementar, ref string textoFisco, short serieNota, long numeroNota, bool emitirNFCeEmContingencia, out string msgErro, TiposDocumentoFiscal tipoDocumento, DateTime dataHoraEmissao)
        {
            // These log lines run only when ExecutandoAplicativoPOSWiFi is set and do not affect
            // the result.
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.gravaLogSmartPos($"Gerando Json Mide");

            // The JSON is built first with the real number, series, contingency flag and emission
            // time. Its send protocol is kept for the returned NFCe.
            var jsonSempreGerada = gerarJsonMIDe(venda, ref textoComplementar, ref textoFisco, numeroNota, serieNota, tipoDocumento, emitirNFCeEmContingencia, out var protocoloEnvioMIDe, dataHoraEmissao);
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.gravaLogSmartPos($"JSON: {jsonSempreGerada}");

            Data.NFCe nfceRetorno = null;
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.gravaLogSmartPos($"Solicitando autorização Documento Fiscal");

            // The result stays null when the client call fails. chamouSefaz separates a reply that
            // must be parsed from one that is recorded as an unsent, returned number.
            if (MIDeClient.SolicitarAutorizacaoDocumentoFiscal(out var retornoMIDe, out _, out msgErro, jsonSempreGerada, tipoDocumento, out var chamouSefaz))
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos($"Documento fiscal OK");
                nfceRetorno = new Data.NFCe();
                if (chamouSefaz)
                    nfceRetorno = extrairDadosNFCeRetornoMIDe(nfceRetorno, true, retornoMIDe, out msgErro);
                else
                    nfceRetorno = preencherNFCeNaoEnviada(nfceRetorno);
                // Null here means the reply had no access key. msgErro then carries the server's
                // reason, and no fields are copied and no backup is made.
                if (nfceRetorno != null)
                {
                    nfceRetorno.ProtocoloEnvioMIDe = protocoloEnvioMIDe;
                    nfceRetorno.IdVendaOrigem = venda.Id;
                    nfceRetorno.Numero = numeroNota;
                    nfceRetorno.NumeroIdentificacaoDocumento = nfceRetorno.Numero;
                    nfceRetorno.Serie = serieNota.ToString();
                    nfceRetorno.NumeroTerminalEmissor = Sistema.NumeroTerminal;
                    nfceRetorno.ValorTotalLiquido = venda.ValorTotalLiquido;
                    nfceRetorno.DataHoraEmissao = dataHoraEmissao;
                    nfceRetorno.DataHoraCPUEncerramento = DateTime.Now;
                    nfceRetorno.XML = retornoMIDe.Xml;
                    // Only a final situation with a protocol gets the message code, the message
                    // text (cut to 200 characters) and the receipt time, all read from tags in the
                    // returned XML.
                    if (nfceRetorno.TipoSituacao == TiposSituacaoNFCe.Definitiva
                        && !Util.IsNullOrTrimEmpty(nfceRetorno.ProtocoloAutorizacaoGeracao))
                    {
                        var xml = retornoMIDe.Xml;
                        nfceRetorno.CodigoMensagemSEFAZ = Util.ToInt32(Util.ObterValorTag(xml, "cMsg"));
                        nfceRetorno.MensagemSEFAZ = Util.SubstringEx(Util.ObterValorTag(xml, "xMsg"), 200);
                        nfceRetorno.DataHoraAutorizacao = Util.ToDateTime(Util.ObterValorTag(xml, "dhRecbto"));
                    }

                    // The backup runs for every non-null result, including unsent and pending
                    // ones. It writes nothing when the reply has no XML.
                    fazerBackupXMLMIDe(retornoMIDe);
                }
            }
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.gravaLogSmartPos($"Retornando NFCe");
            return nfceRetorno;
        }

        /// <summary>
        /// Marks a number the middleware did not send: normal situation, no authorization
        /// treatment, number cancelled/not authorized and returned, send not requested.
        /// </summary>
        private static Data.NFCe preencherNFCeNaoEnviada(Data.NFCe nfce)
        {
            nfce.TipoSituacao = TiposSituacaoNFCe.Normal;
            nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.SemTratamento;
            nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.CanceladoNaoAutorizado;
            nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.Devolvido;
            nfce.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.NaoSolicitado;
            return nfce;
        }

        /// <summary>
        /// Maps a middleware reply onto the NFCe. A reply with no access key returns null.
        /// Otherwise, the status code picks one of three situations, each of which sets the
        /// authorization, number-usage and number-treatment fields.
        /// </summary>
        public static Data.NFCe extrairDadosNFCeRetornoMIDe(Data.NFCe nfce, bool emitindoNota, RetornoMIDe retornoMIDe, out string msgErro)
        {
            msgErro = null;
            nfce.ChaveAcesso = retornoMIDe.chNFe;
            if (Util.IsNullOrTrimEmpty(nfce.ChaveAcesso))
            {
                msgErro = retornoMIDe.xMotivo;
                return null;
            }
            else
            {
                string codigoSituacao = retornoMIDe.cStat;
                nfce.TipoSituacao = definirTipoSituacaoNFCe(codigoSituacao);
                nfce.ProtocoloAutorizacaoGeracao = retornoMIDe.nProt;
                nfce.DataHoraAutenticacao = (DateTime)retornoMIDe.dhRetorno;

                if (nfce.TipoSituacao == TiposSituacaoNFCe.Definitiva)
                {
                    // A final situation without a protocol is treated as a rejection. The number
                    // stays allocated, and the server's reason becomes both msgErro and the stored
                    // rejection text.
                    if (Util.IsNullOrTrimEmpty(nfce.ProtocoloAutorizacaoGeracao))
                    {
                        nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.RejeicaoComInformacaoProtocoloNaoExiste;
                        nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.ProcessingWithRejectionNumberNotInformed;
                        nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumberAllocated;
                        msgErro = retornoMIDe.xMotivo;
                        nfce.DescricaoMotivoRejeicao = msgErro;
                    }
                    else
                    {
                        nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.AutorizadoComInformacaoProtocolo;
                        nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.Used;
                        nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.Devolvido;
                    }

                    // The send situation is only changed while emitting; status queries leave it
                    // as it was.
                    if (emitindoNota)
                        nfce.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.ResultadoEnviadoSefaz;
                }
                else if (nfce.TipoSituacao == TiposSituacaoNFCe.Normal)
                {
                    nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.SemTratamento;
                    nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.Used;
                    nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.Devolvido;

                    if (emitindoNota)
                        nfce.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.ResultadoNaoEnviadoSefazPorErro;
                }
                else if (nfce.TipoSituacao == TiposSituacaoNFCe.Indefinida)
                {
                    nfce.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.SemTratamento;
                    nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.NumeroAlocadoNaSefaz;
                    nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumberAllocated;

                    if (emitindoNota)
                        nfce.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.ResultadoNaoEnviadoSefazPorErro;
                }
                // Only purely numeric codes are stored as integers. For example, 100 is stored,
                // while M0014 leaves the field unchanged.
                if (emitindoNota && Util.ObterApenasNumeros(codigoSituacao) == codigoSituacao)
                    nfce.CodigoRetornoSefazGeracao = Util.ToInt32(codigoSituacao);

                // Estava gerando rejeição na BD pois o tamanho do campo é 300, e na SEFAZ esse campo é aceito com 1000
                nfce.DescricaoMotivoRejeicao = Util.SubstringEx(nfce.DescricaoMotivoRejeicao, 300);

                return nfce;
            }
        }

        /// <summary>
        /// Loads the code lists on first use. Numeric codes are then normalized so leading zeros
        /// still match, turning 0100 into 100; codes with letters are compared as given.
        /// </summary>
        private static TiposSituacaoNFCe definirTipoSituacaoNFCe(string codigoSituacao)
        {
            if (!listasCodigosRetornoMIDeCarregadas)
                carregarListasRetornoMIDe();

            if (Util.ObterApenasNumeros(codigoSituacao) == codigoSituacao)
                codigoSituacao = Util.ToInt32(codigoSituacao).ToString();

            // The lists are checked in the order final, pending, indefinite. A code found in none
            // of them falls through to the default below.
            if (codigosRetornoMIDeIndicativosSituacaoFinal.Contains(codigoSituacao))
                return TiposSituacaoNFCe.Definitiva;
            else if (codigosRetornoMIDeIndicativosSituacaoPendente.Contains(codigoSituacao))
                return TiposSituacaoNFCe.Normal;
            else if (codigosRetornoMIDeIndicativosSituacaoIndefinida.Contains(codigoSituacao))
                return TiposSituacaoNFCe.Indefinida;
            else
                return TiposSituacaoNFCe.Definitiva; // caso a situaçăo năo tenha sido identificada, vai considerar a NFC-e 
                                                     // como tendo sido processada em definitivo
        }

        /// <summary>
        /// Filled once, on first use, by carregarListasRetornoMIDe. The flag is set only after all
        /// three lists exist.
        /// </summary>
        private static List<string> codigosRetornoMIDeIndicativosSituacaoFinal = null;
        private static List<string> codigosRetornoMIDeIndicativosSituacaoPendente = null;
        private static List<string> codigosRetornoMIDeIndicativosSituacaoIndefinida = null;
        private static bool listasCodigosRetornoMIDeCarregadas = false;
        private static void carregarListasRetornoMIDe()
        {
            codigosRetornoMIDeIndicativosSituacaoFinal = new List<string>() { "100", "150" };

            codigosRetornoMIDeIndicativosSituacaoPendente = new List<string>() {
                "M0014", // Rejeiçăo: Requisiçăo de retorno em processamento
                "M0015", // Rejeiçăo: Requisiçăo de consulta năo recebida na central
                "M0018", // Rejeiçăo: Requisiçăo de envio năo recebida na central
                "M0019", // Rejeiçăo: Uma requisiçăo está sendo executada
                "M0034", // Erro na Comunicaçăo
                "MC015", // Falha na comunicaçăo com a Sefaz
            };

            codigosRetornoMIDeIndicativosSituacaoIndefinida = new List<string>() {
                "M0020", // Rejeiçăo: Falha no processamento da sua requisiçăo
                "M9999", // Rejeiçăo:9999 - Erros năo documentados encontrados no servidor
            };

            listasCodigosRetornoMIDeCarregadas = true;

        }

        /// <summary>
        /// Writes the returned XML to each configured backup folder, under a year/month/day
        /// subfolder taken from the return time, in a file named from the access key. It returns
        /// the first path written.
        /// </summary>
        private static string fazerBackupXMLMIDe(RetornoMIDe retornoMIDe)
        {
            if (Util.IsNullOrTrimEmpty(retornoMIDe.Xml))
                return string.Empty;

            bool funcionou = true;

            var nomeArq = "NFe" + retornoMIDe.chNFe + ".xml";

            var subpasta = Util.ObterCaminhoDiretorioAnoMesDia(retornoMIDe.dhRetorno);

            var dirs = DocumentoFiscal.ObterDiretoriosParaBackup(TiposDocumentoFiscal.NFCe);

            var caminhoArq = "";

            var caminhoArqBackup = string.Empty;
            // A failure in one folder is logged and the loop goes on to the others. The user gets
            // a single warning after the loop if any folder failed. With no folders configured,
            // the result is empty and no warning appears.
            foreach (var dir in dirs)
            {
                caminhoArq = Path.Combine(dir, subpasta);
                try
                {
                    if (!Directory.Exists(caminhoArq)) Directory.CreateDirectory(caminhoArq);
                    caminhoArq = Path.Combine(caminhoArq, nomeArq);

                    File.WriteAllText(caminhoArq, retornoMIDe.Xml, Encoding.UTF8);
                    // Keeps the first successful path; later folders do not replace it.
                    if (Util.IsNullOrTrimEmpty(caminhoArqBackup)) caminhoArqBackup = caminhoArq;
                }
                catch (Exception exc)
                {
                    var mensErro = $"ERRO ao tentar fazer o backup do arquivo referente a esta NFC-e (Chave Acesso={retornoMIDe.chNFe}): {Util.GetExceptionDetails(exc)}";
                    Util.GerarLog(TiposLog.MIDe, mensErro);
                    funcionou = false;
                }
            }
            if (!funcionou)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um erro ao tentar fazer o backup dos arquivos referentes a esta NFC-e!\r\n\r\nEntre em contato com o suporte técnico!", TiposMensagem.Aviso);

            return caminhoArqBackup;
        }
        #endregion

        #region Métodos públicos

        /// <summary>
        /// Retorna a URL para consulta da DANFE NFC-e total a partir da chave de acesso da NFC-e.
        /// </summary>
        public static string ObterURLConsultaDanfePorChaveAcesso()
        {
            // Returns the cached value when present. Otherwise it asks the middleware for its
            // emitters and caches the trimmed URL of the first one.
            if (!urlConsultaDanfePorChaveAcesso.IsNullOrTrimEmpty())
                return urlConsultaDanfePorChaveAcesso;

            var emissores = MIDeClient.GetEmissores();
            if (!emissores.IsNullOrEmpty())
                urlConsultaDanfePorChaveAcesso = emissores.First().URLConsultaDanfePorChaveAcesso.Trim();

            return urlConsultaDanfePorChaveAcesso;
        }

        /// <summary>
        /// Obtem o tipo de emissão de NFC-e, conforme MIDe.
        /// </summary>
        public static TipoEmissaoNFCe ObterTipoEmissaoNFCeMID()
        {
            // Online when the middleware reports online NFC-e emission, and offline in every other
            // case.
            if (MIDeClient.VerificarMIDNFCeEmissaoOnline())
                return TipoEmissaoNFCe.OnLine;
            else
                return TipoEmissaoNFCe.OffLine;
        }

        /// <summary>
        /// Verifica se a UF atual exige identificaçăo do consumidor na emissăo de NFC-e em contingência.
        /// </summary>
        public static bool VerificarUFExigeIdentificacaoConsumidorEmissaoNFCeContingencia()
        {
            // Delegates straight to the client with no local caching.
            return MIDeClient.VerificarUFExigeIdentificacaoConsumidorEmissaoNFCeContingencia();
        }

        #endregion
    }
}
