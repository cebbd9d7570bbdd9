/*
 * Holds static fiscal rules for the point of sale. Per-UF rules come from one cached definition,
 * looked up in Sistema.InformacoesAplicativo by the registered UF with a "Padrao" entry as
 * fallback. Every per-UF check reads that cache and returns a fixed default when the definition is
 * missing. ObterCFOPItemVenda builds a CFOP from the kind of item, the customer's UF compared with
 * the registered UF, the document type and a profile loaded lazily through NHibernate. The ICMS
 * methods compute retained ST values from purchases of the last 40 days, the effective ICMS and
 * the exempted ICMS, and the exempted value is also written back onto the item.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Cache for obterTipoLocalDestinoOperacaoNFeDestinatarioOutraUF. The value Nenhum means
        /// the profile has not been loaded yet, so setting the field back to Nenhum makes the next
        /// call read the profile again.
        /// </summary>
        public static TipoLocalDestinoOperacaoNFeDestinatarioOutraUF tipoLocalDestinoOperacaoNFeDestinarioOutraUF;

        #region Definições por UF
        /// <summary>
        /// Single shared cache used by every per-UF check below; it holds one definition for the
        /// whole process.
        /// </summary>
        private static DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF;

        /// <summary>
        /// Resolves the per-UF definition and stores it in the cache. It first takes an entry
        /// whose UF matches ignoring case and surrounding spaces, and otherwise the entry named
        /// "Padrao". Once the cache holds a value, that value is returned while later calls pass
        /// the same UF or a blank one; another UF searches again. If the list is missing, uf is
        /// blank or neither entry exists, the method returns null and caches nothing, so the next
        /// call searches again.
        /// </summary>
        private static DefinicaoDocumentosFiscaisPermitidosPorUF obterDocumentosFiscaisPermitidosPorUF(string uf)
        {
            if (definicaoDocumentosFiscaisPermitidosPorUF == null ||
                (!Util.IsNullOrTrimEmpty(uf) && definicaoDocumentosFiscaisPermitidosPorUF.UF.ToUpper().Trim() != uf.ToUpper().Trim()))
            {
                if (Sistema.InformacoesAplicativo == null || Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF == null || Util.IsNullOrTrimEmpty(uf))
                    return null;

                definicaoDocumentosFiscaisPermitidosPorUF = Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF.FirstOrDefault(c => c.UF.ToUpper().Trim() == uf.ToUpper().Trim());
                if (definicaoDocumentosFiscaisPermitidosPorUF == null)
                    definicaoDocumentosFiscaisPermitidosPorUF = Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF.FirstOrDefault(c => c.UF == "Padrao");
            }
            return definicaoDocumentosFiscaisPermitidosPorUF;
        }

        /// <summary>
        /// Returns the sale amount from which CPF or CNPJ is required. The default is 10000 for SAT
        /// and double.MaxValue for every other type, so those types never require identification
        /// because of the amount.
        /// </summary>
        public static double ObterValorMinimoExigenciaIdentificacaoCPFouCNPJ(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            double valorMinimo = double.MaxValue;
            if (tipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                valorMinimo = 10000d;

            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            // A UF definition that has a main document list and a positive minimum replaces the
            // default for every document type, not only NFC-e. For example, a configured 200 is
            // returned for SAT as well.
            if (criterioUF == null || criterioUF.DocumentosFiscaisPermitidos_Principal == null)
                return valorMinimo;
            else if (criterioUF.ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ > 0d)
                return criterioUF.ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ;
            else
                return valorMinimo;
        }

        /// <summary>
        /// Falls back to SemIdentificacao when there is no UF definition or it lists no main
        /// documents. Otherwise it returns the UF's configured level unchanged.
        /// </summary>
        public static NivelIdentificacaoConsumidor ObterNivelIdentificacaoConsumidorNFCeAcimaValorLimiteSemDestinatario()
        {
            NivelIdentificacaoConsumidor nivelIdentificacaoConsumidor = NivelIdentificacaoConsumidor.SemIdentificacao;

            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            if (criterioUF == null || criterioUF.DocumentosFiscaisPermitidos_Principal == null)
                return nivelIdentificacaoConsumidor;
            else
                return criterioUF.NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario;
        }

        /// <summary>
        /// Without a UF definition or a main document list no document may be issued. Otherwise the
        /// type must appear in that list.
        /// </summary>
        public static bool VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            if (criterioUF == null || criterioUF.DocumentosFiscaisPermitidos_Principal == null)
                return false;
            else
                return criterioUF.DocumentosFiscaisPermitidos_Principal.Contains(tipoDocumentoFiscal);
        }

        /// <summary>
        /// Printing is required by default, so true is returned when no UF definition exists.
        /// Unlike the other checks, this one does not look at the main document list.
        /// </summary>
        public static bool VerificarObrigatoriedadeImpressaoDanfeNFCe()
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            if (criterioUF == null)
                return true;
            else
                return criterioUF.ImpressaoDanfeNFCeObrigatoria;
        }

        /// <summary>
        /// Follows the same rule as VerificarPermissaoGeracaoDocumentoFiscal but checks the
        /// contingency list. No definition or no list means no contingency document is allowed.
        /// </summary>
        public static bool VerificarPermissaoGeracaoDocumentoFiscalContingencia(TiposDocumentoFiscalContingencia tipoDocumentoFiscalContingencia)
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            if (criterioUF == null || criterioUF.DocumentosFiscaisPermitidos_Contingencia == null)
                return false;
            else
                return criterioUF.DocumentosFiscaisPermitidos_Contingencia.Contains(tipoDocumentoFiscalContingencia);
        }

        public static TiposDocumentoFiscal ObterTipoDocumentoFiscalPadraoUF()
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            // Only CUPOMFISCALECF, NFCE and SAT are accepted as the default type. Any other
            // configured value, or a missing definition, yields CUPOMFISCALECF.
            if (criterioUF == null || (criterioUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.CupomFiscalECF && criterioUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.NFCe && criterioUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.SAT))
                return TiposDocumentoFiscal.CupomFiscalECF;
            else
                return criterioUF.DocumentoFiscalPadrao;
        }

        /// <summary>
        /// PAF-ECF can be required only for UFs contained in UFs_PAFECF. For such a UF it is
        /// required when the UF has no main document list or when every listed document is
        /// CUPOMFISCALECF. For example, [CUPOMFISCALECF] gives true and [CUPOMFISCALECF, NFCE]
        /// gives false.
        /// </summary>
        public static bool VerificarPAFECFObrigatorioUF(string uf)
        {
            if (Sistema.InformacoesAplicativo == null || Util.IsNullOrEmpty(Sistema.InformacoesAplicativo.UFs_PAFECF))
                return false;

            if (!Sistema.InformacoesAplicativo.UFs_PAFECF.Contains(uf))
                return false;
            else
            {
                // This lookup goes through the shared cache with the uf given here and resolves
                // the definition for that uf.
                DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(uf);
                if (criterioUF == null || Util.IsNullOrEmpty(criterioUF.DocumentosFiscaisPermitidos_Principal))
                    return true;
                else
                    return !criterioUF.DocumentosFiscaisPermitidos_Principal.Any(d => d != TiposDocumentoFiscal.CupomFiscalECF);   // Se não possuir operação de Cupom Fiscal Eletrônico, então o emitente deve estar credenciado junto à SEFAZ
            }
        }

        /// <summary>
        /// With EmitirNFCePeloMIDe set, the answer comes from ComunicacaoMID. Otherwise it comes
        /// from the UF definition's flag, and without a definition identification is not required.
        /// </summary>
        public static bool VerificarObrigatoriedadeIdentificacaoConsumidorEmissaoNFCeContingencia()
        {
            bool exigiraIdentificacaoConsumidor = false;
            if (Sistema.EmitirNFCePeloMIDe)
            {
                /*
                       A lista de UFs que exige a identificação do consumidor na emissão de NFC-e em contingência OFFLINE, conforme estipulado no
                       Manual de Especificações da SEFAZ A NFC-e, está listado no parametro fixo GERADFECONTIGENCIAIDTPCOMFLAG (atualmente este parametro contém AC|CE|ES|PB|RJ|RN|RS|TO), e verificado pelo MID.
                       Se houver alteração no Manual da SEFAZ, e atualizada essa listagem de UFs, atualizar o parametro fixo no MID!
                 */
                exigiraIdentificacaoConsumidor = ComunicacaoMID.VerificarUFExigeIdentificacaoConsumidorEmissaoNFCeContingencia();
            }
            else
            {
                DefinicaoDocumentosFiscaisPermitidosPorUF documentosFiscaisPermitidos = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
                if (documentosFiscaisPermitidos != null)
                    exigiraIdentificacaoConsumidor = documentosFiscaisPermitidos.ExigirIdentificacaoConsumidorEmissaoNFCeContingencia;
            }
            return exigiraIdentificacaoConsumidor;
        }

        #endregion

        #region Configurações SEFAZ
        /// <summary>
        /// Builds the list of UF-specific endpoints for sending PAF-ECF XMLs. Each entry has
        /// separate production and homologation addresses, each with the date from which it
        /// applies; only SC is listed.
        /// </summary>
        private static List<ConfiguracaoURLEnvioXMLsPAFECF> criarConfiguracaoURLsEnvioXMLsPAFECF()
        {
            List<ConfiguracaoURLEnvioXMLsPAFECF> lstURLsEnvio = new List<ConfiguracaoURLEnvioXMLsPAFECF>();
            lstURLsEnvio.Add(new ConfiguracaoURLEnvioXMLsPAFECF()
            {
                UF = "SC",
                URLWebServiceEnvioXMLs_Producao = "http://webservices.sef.sc.gov.br/wsDfeSiv/Recepcao.asmx",
                DataInicioEnvioArquivosParaWebServiceProducao = new DateTime(2018, 1, 8),
                URLWebServiceEnvioXMLs_Homologacao = "http://webservices.sathomologa.sef.sc.gov.br/wsDfeSiv/Recepcao.asmx",
                DataInicioEnvioArquivosParaWebServiceHomologacao = new DateTime(2017, 9, 20)
            }
            );
            return lstURLsEnvio;
        }
        #endregion

        #region Credenciamento
        /// <summary>
        /// Builds the PAF-ECF credential number for each UF. The numbers are kept as strings so
        /// that leading zeros survive, and their lengths differ from UF to UF.
        /// </summary>
        private static List<ControleNumeroCredenciamentoPAFECF> criarControleNumerosCredenciamentoPAFECFPorUF()
        {
            List<ControleNumeroCredenciamentoPAFECF> listaNumeroCredenciamento = new List<ControleNumeroCredenciamentoPAFECF>();
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "CE",
                NumeroCredenciamentoPAFECFNaSefaz = "5398"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "ES",
                NumeroCredenciamentoPAFECFNaSefaz = "0132010"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "MS",
                NumeroCredenciamentoPAFECFNaSefaz = "28371"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "MG",
                NumeroCredenciamentoPAFECFNaSefaz = "004545"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "PR",
                NumeroCredenciamentoPAFECFNaSefaz = "73052"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "PE",
                NumeroCredenciamentoPAFECFNaSefaz = "3003"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "RJ",
                NumeroCredenciamentoPAFECFNaSefaz = "65144"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "SC",
                NumeroCredenciamentoPAFECFNaSefaz = "1706900008334"
            }
            );
            return listaNumeroCredenciamento;
        }
        #endregion

        #region Regras de Tributação

        /// <summary>
        /// Passes TiposDocumentoFiscal.Nenhum, which the main overload always treats as an internal
        /// sale. The result therefore always starts with 5, for example "5102" for a plain product,
        /// or "5.102" with incluirPonto.
        /// </summary>
        public static string ObterCFOPItemVenda(ItemVenda itemVenda, bool informouUFCliente, bool notaAcobertamento, bool incluirPonto)
        {
            return ObterCFOPItemVenda(itemVenda, informouUFCliente, notaAcobertamento, incluirPonto, TiposDocumentoFiscal.Nenhum);
        }

        /// <summary>
        /// Regras de CFOP conforme Ato COTEPE/PTN 09/2008
        /// </summary>
        /// <param name="itemVenda"></param>
        /// <param name="informouUFCliente"></param>
        /// <returns></returns>
        public static string ObterCFOPItemVenda(ItemVenda itemVenda, bool informouUFCliente, bool notaAcobertamento, bool incluirPonto, TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            string cfop = string.Empty;
            bool identificouClienteOutraUF = false;
            // Holds the CFOP read from the profile for interstate fuel on NFC-e. When the item
            // stays interstate, this value is returned verbatim, with no 5 or 6 prefix and no dot.
            string cfopCombustivelSubstituicaoTributariaSemDebito = string.Empty;
            if (informouUFCliente)
            {
                string ufCliente = string.Empty;
                // The customer UF comes from a registered customer (Id > 0, not the preferential
                // consumer, with a city on the main address), or else from the walk-in customer's
                // city. Without either, ufCliente stays empty and the sale counts as same-UF.
                if (itemVenda.Venda.Cliente != null && itemVenda.Venda.Cliente.Id > 0 && !((itemVenda.Venda.Cliente as Cliente)).ValidarClientePreferencialConsumidor() && itemVenda.Venda.Cliente.EnderecoPrincipal != null && itemVenda.Venda.Cliente.EnderecoPrincipal.Cidade != null)
                    ufCliente = itemVenda.Venda.Cliente.EnderecoPrincipal.Cidade.UF;
                else if (itemVenda.Venda.ClienteAvulso != null && itemVenda.Venda.ClienteAvulso.Cidade != null)
                    ufCliente = itemVenda.Venda.ClienteAvulso.Cidade.UF;

                // The sale is interstate only when both UFs are non-blank and differ, ignoring
                // case and surrounding spaces.
                identificouClienteOutraUF = !Util.IsNullOrTrimEmpty(Sistema.Registro.UF) && !Util.IsNullOrTrimEmpty(ufCliente) && Sistema.Registro.UF.ToLower().Trim() != ufCliente.ToLower().Trim();
                if (identificouClienteOutraUF)
                {
                    /*
                    O perfil TIPOLOCALDESTINOOPERACAONFEDESTINOUTRAUF será usado somente se a operação for feita para NFE.
                    */
                    if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                    {
                        // For NF-e, a destination of EstabelecimentoContribuinte keeps the
                        // operation internal (prefix 5) even when the customer is in another UF.
                        if (obterTipoLocalDestinoOperacaoNFeDestinatarioOutraUF() == TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.EstabelecimentoContribuinte)
                            identificouClienteOutraUF = false;
                    }
                    // Para venda de combustível para empresa de outra UF, usar o CFOP especifico (definido em perfil lógico) se a configuração para tal estiver ativa
                    if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    {
                        // On NFC-e only fuel items can stay interstate, and only when the profile
                        // holds a non-zero number. Otherwise the flag is cleared and the item gets
                        // a code with prefix 5.
                        if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                        {
                            cfopCombustivelSubstituicaoTributariaSemDebito = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarCFOPEspecificoProdutoSubstituicaoTributariaSemDebitoParaVendaInterestaduals);
                            if (Util.IsNullOrTrimEmpty(cfopCombustivelSubstituicaoTributariaSemDebito) || Util.ToInt32(cfopCombustivelSubstituicaoTributariaSemDebito) == 0)
                            {
                                cfopCombustivelSubstituicaoTributariaSemDebito = string.Empty;
                                identificouClienteOutraUF = false;
                            }
                        }
                        else
                        {
                            identificouClienteOutraUF = false;
                        }
                    }
                    // With no document type the sale is always treated as internal. SAT, ECF and
                    // other types keep the interstate flag.
                    if (tipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum)
                    {
                        identificouClienteOutraUF = false;
                    }
                }
            }

            // Se o item de venda atual for combustivel, e a UF do cliente pertencer a outra UF, usar o CFOP específico definido no perfil
            if (identificouClienteOutraUF && tipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
            {
                // Reaching this point means NFC-e, interstate and fuel, so the profile CFOP
                // becomes the whole result and the block below is skipped.
                if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                {
                    cfop = cfopCombustivelSubstituicaoTributariaSemDebito;
                }
                else
                {
                    identificouClienteOutraUF = false;
                }
            }

            // Builds a three-digit code and then adds the prefix. The checks run in this order:
            // cover note, then fuel, service and product. An item that is none of these returns an
            // empty string with no prefix.
            if (Util.IsNullOrTrimEmpty(cfop))
            {
                if (notaAcobertamento)
                    cfop = "929";
                else
                {
                    if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                    {
                        if (!Util.IsNullOrTrimEmpty(cfopCombustivelSubstituicaoTributariaSemDebito) && Util.ToInt32(cfopCombustivelSubstituicaoTributariaSemDebito) > 0)
                        {
                            cfop = cfopCombustivelSubstituicaoTributariaSemDebito;
                            return cfop;
                        }
                        else
                            cfop = "656";
                    }
                    else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                        cfop = "933";
                    else if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
                    {
                        // A product with the fuel tax code, or an ST product whose level-1 group
                        // is a lubricant, gets the same code as fuel. Other ST products get 405
                        // when internal and 404 when interstate, and everything else gets 102.
                        if (itemVenda.Produto.CT.Equals(Util.GetId(TiposCodigoTributacao.Combustiveis)) || VerificarCTProdutoNivel1Lubrificante(itemVenda.Produto))
                            cfop = "656";
                        else if (itemVenda.Produto.CT == ((int)TiposCodigoTributacao.SubstituicaoTributaria))
                        {
                            if (!identificouClienteOutraUF)
                                cfop = "405";
                            else
                                cfop = "404";
                        }
                        else
                            cfop = "102";
                    }
                    else
                        return string.Empty;
                }


                // Example: an ST product sold on SAT to another UF gives "6" + "404" = "6404", or
                // "6.404" with incluirPonto. A cover note also gets the prefix, for example
                // "5929".
                string indicadorCFOP = identificouClienteOutraUF ? "6" : "5";

                // An interstate 656 is rewritten as 5667, so the fuel code never carries prefix 6
                // on this path.
                if (indicadorCFOP == "6" && cfop == "656")
                {
                    indicadorCFOP = "5";
                    cfop = "667";
                }
                cfop = indicadorCFOP + (incluirPonto ? "." : string.Empty) + cfop;
            }
            return cfop;
        }


        /// <summary>
        /// Reads the profile once and caches the result in the public field. A missing profile, or
        /// any value other than EstabelecimentoContribuinte's number, maps to OutroDestinatario, so
        /// the cache never returns to Nenhum on its own.
        /// </summary>
        private static TipoLocalDestinoOperacaoNFeDestinatarioOutraUF obterTipoLocalDestinoOperacaoNFeDestinatarioOutraUF()
        {
            if (tipoLocalDestinoOperacaoNFeDestinarioOutraUF == TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.Nenhum)
            {
                PerfilEmpresa perfilOperacaoEntreUFs = Sistema.Sessao.QueryOver<PerfilEmpresa>().Where(p => p.PerfilId == (int)PerfisLogicos.TipoLocalDestinoOperacaoNFeDestinoOutraUF).SingleOrDefault();
                if (perfilOperacaoEntreUFs == null)
                    tipoLocalDestinoOperacaoNFeDestinarioOutraUF = TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.OutroDestinatario;
                else
                    tipoLocalDestinoOperacaoNFeDestinarioOutraUF = Util.ToInt32(perfilOperacaoEntreUFs.Valor) == (int)TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.EstabelecimentoContribuinte ? TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.EstabelecimentoContribuinte : TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.OutroDestinatario;
            }

            return tipoLocalDestinoOperacaoNFeDestinarioOutraUF;
        }

        /// <summary>
        /// Regras de Substituição Tributária por Retenção conforme Convênio ICMS 110/2016
        /// </summary>
        /// <param name="iv"></param>
        /// <returns></returns>
        internal static bool CalcularValoresICMSSTRetidosAnteriormente(ItemVenda iv, out double valorBaseCalculoICMSSTRetido, out double aliquotaConsumidorFinal, out double valorICMSSTRetido,
            out double valorBaseCalculoFCPSTRetido, out double aliquotaFCPSTRetido, out double valorFCPSTRetido, out double valorICMSSubstituto)
        {
            // PTN 007: Busca todos os itens de compra com este combustível (ou produto), com data de entrada entre hoje e 40 dias atrás
            // Faz o somatório da (quantidade comprada * preço de retenção do item de compra)
            // Tira a media valor total comprado pela quantidade total -> gerando as variáveis "valorBaseCalculoICMSSTRetido" e "valorBaseCalculoFCPSTRetido"
            // Pega soma do "ICMS proprio" "ICMS ST" de cada item de compra, faz média ponderada por quantidade e multipica pela quantidade de venda -> gerando variável "valorICMSSubstituto"
            // Consumidor final = soma de "ICMS + FCP atuais de substituição tributária do ItemVenda" -> gerando variaveis "aliquotaConsumidorFinal" e "aliquotaFCPSTRetido"

            Compra compraAlias = null;

            IList<ItemCompra> lstComprasAnteriores;
            double somatorioQuantidade = 0d, somatorioPrecoRetencaoVezesQuantidade = 0d, mediaPrecoRetencao = 0d, variacao = 0d;
            double somatorioICMSProprio = 0d, somatorioICMSSubstituto = 0d, somatorioValorICMS = 0d, mediaVariacaoBCICMSST = 0d;
            // All outputs start at zero, so when no purchases fall in the window every value is 0.
            valorBaseCalculoICMSSTRetido = 0d; aliquotaConsumidorFinal = 0d; valorICMSSTRetido = 0d;
            valorBaseCalculoFCPSTRetido = 0d; aliquotaFCPSTRetido = 0d; valorFCPSTRetido = 0d;
            valorICMSSubstituto = 0d;

            // The window starts 40 days before today's midnight, and purchases whose DataMovimento
            // is at or after that point are included. Fuel items are matched by Combustivel and
            // all others by Produto, so a non-fuel item needs a Produto.
            DateTime dataInicialParaCalcularMedia = DateTime.Today.AddDays(-40);
            if (iv.Combustivel != null)
            {
                lstComprasAnteriores = Sistema.Sessao.QueryOver<ItemCompra>()
                                    .JoinAlias(i => i.Compra, () => compraAlias)
                                    .Where(i => i.Combustivel.Id == iv.Combustivel.Id)
                                    .And(() => compraAlias.DataMovimento >= dataInicialParaCalcularMedia)
                                    .List();
            }
            else
            {
                lstComprasAnteriores = Sistema.Sessao.QueryOver<ItemCompra>()
                                    .JoinAlias(i => i.Compra, () => compraAlias)
                                    .Where(i => i.Produto.Id == iv.Produto.Id)
                                    .And(() => compraAlias.DataMovimento >= dataInicialParaCalcularMedia)
                                    .List();
            }

            #region Parcela 1: "Média Ponderada do Preço de Retenção"
            if (!Util.IsNullOrEmpty(lstComprasAnteriores))
            {
                // Example: purchases of 100 units at PrecoRetencao 5.00 and 300 units at 5.40 give
                // 2120 / 400 = 5.30 as the base. This base is a per-unit value and is not
                // multiplied by the quantity sold.
                somatorioQuantidade = lstComprasAnteriores.Sum(i => i.Quantidade);
                somatorioPrecoRetencaoVezesQuantidade = lstComprasAnteriores.Sum(i => i.Quantidade * i.PrecoRetencao);
                mediaPrecoRetencao = Math.Round(somatorioPrecoRetencaoVezesQuantidade / somatorioQuantidade, 2);
                valorBaseCalculoICMSSTRetido = mediaPrecoRetencao;
                // With PercentualImposto 18 and FCP 2 the final-consumer rate is 20, so the
                // retained ICMS-ST is 5.30 × 20 / 100 = 1.06.
                aliquotaConsumidorFinal = Math.Round(iv.PercentualImposto + iv.PercentualFCP.GetValueOrDefault(), 2);
                valorICMSSTRetido = Math.Round((valorBaseCalculoICMSSTRetido * aliquotaConsumidorFinal / 100d), 2);

                // Mesma base de calculo do ICMS ST
                valorBaseCalculoFCPSTRetido = mediaPrecoRetencao;
                // The FCP part uses the same base with the FCP rate alone: 5.30 × 2 / 100 = 0.106,
                // rounded to 0.11.
                aliquotaFCPSTRetido = iv.PercentualFCP.GetValueOrDefault();
                valorFCPSTRetido = Math.Round((valorBaseCalculoICMSSTRetido * aliquotaFCPSTRetido / 100), 2);
                #endregion

                #region Parcela 2: "Variação entre a Parcela 1 e o Total (ICMSProprio+ICMSST) dos valores relativos ao ICMS-ST nas aquisições anteriores"
                // Sums own ICMS and ICMS-ST over all purchases, spreads the total per purchased
                // unit and then scales it by the quantity sold. Totals of 60 and 40 over 400 units
                // give 0.25 per unit, and 10 units sold give 2.50.
                somatorioICMSProprio = lstComprasAnteriores.Sum(i => i.ValorICMS);
                somatorioICMSSubstituto = lstComprasAnteriores.Sum(i => i.ValorICMSSubstituto);
                if (somatorioQuantidade > 0)
                    mediaVariacaoBCICMSST = (somatorioICMSProprio + somatorioICMSSubstituto) / somatorioQuantidade;

                valorICMSSubstituto = Math.Round(mediaVariacaoBCICMSST * iv.Quantidade, 2);
                #endregion
            }

            // Always returns true, so callers get the results only through the out values.
            return true;
        }

        /// <summary>
        /// Regras de ICMS Efetivo conforme Convênio ICMS 110/2016
        /// </summary>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static bool CalcularValoresICMSEfetivo(ItemVenda iv, out double percentualReducaoBaseCalculoEfetivo, out double valorBaseCalculoEfetivo, out double aliquotaICMSEfetiva, out double valorICMSEfetivo)
        {
            // Missing percentages count as zero. With no reduction the full ValorTotal is the
            // base; otherwise the kept fraction is first rounded to two decimals. Example: total
            // 200 with reduction 40 gives 200 × 0.60 = 120.00, and a rate of 18 gives 21.60.
            // Always returns true.
            aliquotaICMSEfetiva = iv.PercentualICMSEfetivo.GetValueOrDefault();
            percentualReducaoBaseCalculoEfetivo = iv.PercentualReducaoICMSEfetivo.GetValueOrDefault();
            if (percentualReducaoBaseCalculoEfetivo == 0d)
                valorBaseCalculoEfetivo = iv.ValorTotal;
            else
                valorBaseCalculoEfetivo = Math.Round(iv.ValorTotal * Math.Round((100 - percentualReducaoBaseCalculoEfetivo) / 100d, 2), 2);
            valorICMSEfetivo = Math.Round(valorBaseCalculoEfetivo * aliquotaICMSEfetiva / 100d, 2);

            return true;
        }

        /// <summary>
        /// Unlike CalcularValoresICMSEfetivo, the kept fraction is not rounded on its own; only the
        /// result is rounded. Example: 200 with a reduction of 25 gives 150.00.
        /// </summary>
        public static double CalcularBaseCalculoICMSReduzida(double baseCalculoSemReducao, double percentualReducaoBaseCalculo)
        {
            return Math.Round(baseCalculoSemReducao * (100d - percentualReducaoBaseCalculo) / 100d, 2);
        }

        /// <summary>
        /// The rate is applied as a fraction without rounding; only the result is rounded to two
        /// decimals. A rate of 12.5 on a base of 100 therefore yields 12.50.
        /// </summary>
        public static double CalcularValorICMS(double valorBaseCalculo, double percentualICMS)
        {
            return Math.Round(valorBaseCalculo * percentualICMS / 100d, 2);
        }

        /// <summary>
        /// Returns null unless GerarTagsICMSDesoneradoNFCe allows the tags and the item is Normal,
        /// has a product with a benefit code, has a saved exemption reason and has a positive
        /// exempted ICMS rate. When a value is computed it is also stored in
        /// itemVenda.ValorICMSDesonerado; otherwise the item is left untouched.
        /// </summary>
        public static double? CalcularValoresICMSDesoneradoItemVenda(ItemVenda itemVenda)
        {
            double? valorICMSDesonerado = null;

            if (GerarTagsICMSDesoneradoNFCe())
            {
                if (itemVenda.Situacao == SituacoesItemVenda.Normal && itemVenda.Produto != null && !Util.IsNullOrTrimEmpty(itemVenda.Produto.CodigoBeneficioFiscal) &&
                    itemVenda.MotivoDesoneracaoICMS != null && itemVenda.MotivoDesoneracaoICMS.Id > 0 && itemVenda.PercentualICMSDesonerado.GetValueOrDefault() > 0)
                {
                    TiposTributacaoItemVenda tipoTributacao = itemVenda.TipoTributacao;
                    switch (tipoTributacao)
                    {
                        // Reduced-base items are computed only when the own-reduction percentage
                        // is positive. RJ uses its own formula and every other UF uses the default
                        // below.
                        case TiposTributacaoItemVenda.TributadoReducaoBaseCalculo:
                            if (itemVenda.PercentualReducaoBaseICMSDesoneradoProprio.GetValueOrDefault() > 0)
                            {
                                switch (Sistema.ObterUFRegistro())
                                {
                                    case "RJ":
                                        // Foi necessária a criação de uma validação aqui para Rio de Janeiro, pois a fórmula para Rio de Janeiro divergia da fórmula para o resto do Brasil (Mesmo parametrizando o CST e o CSOSN igual a 20 o verificador ainda sim acusava erro nesse caso)
                                        double baseCalculoRioDeJaneiro = itemVenda.ValorTotal;
                                        // Example: total 100 with exempted ICMS 18 plus FCP 2
                                        // gives 0.20, and a reduction of 50 gives 0.50. The result
                                        // is 100 × (1 − 0.20 × 0.50) / (1 − 0.20) − 100 = 112.50 −
                                        // 100 = 12.50.
                                        double aliquotaDesoneradoRio = (itemVenda.PercentualICMSDesonerado.GetValueOrDefault() + itemVenda.PercentualFCPDesonerado.GetValueOrDefault()) / 100;
                                        double aliquotaDesoneradoRioDeJaneiro = itemVenda.PercentualReducaoBaseICMSDesoneradoProprio.GetValueOrDefault() / 100;
                                        valorICMSDesonerado = Math.Round(baseCalculoRioDeJaneiro * (1 - (aliquotaDesoneradoRio * (1 - aliquotaDesoneradoRioDeJaneiro))) / (1 - aliquotaDesoneradoRio) - baseCalculoRioDeJaneiro, 2);
                                        break;
                                    default:
                                        // Default formula: full-rate ICMS on the whole total minus
                                        // the item's own rate on the base reduced by
                                        // PercentualReducaoICMS. Example: total 100, exempted
                                        // ICMS+FCP 20, reduction 50 and PercentualImposto 12 give
                                        // 20.00 − 6.00 = 14.00.
                                        double valorBaseCalculoDesonerado = itemVenda.ValorTotal;
                                        double baseCalculoDesonradoReduzida = CalcularBaseCalculoICMSReduzida(valorBaseCalculoDesonerado, itemVenda.PercentualReducaoICMS.GetValueOrDefault());
                                        double ValorNormalDesonerado = CalcularValorICMS(valorBaseCalculoDesonerado, itemVenda.PercentualICMSDesonerado.GetValueOrDefault() + itemVenda.PercentualFCPDesonerado.GetValueOrDefault());
                                        double valorDesoneradoFinal = CalcularValorICMS(baseCalculoDesonradoReduzida, itemVenda.PercentualImposto);
                                        valorICMSDesonerado = Math.Round(ValorNormalDesonerado - valorDesoneradoFinal, 2);
                                        break;
                                }
                                itemVenda.ValorICMSDesonerado = valorICMSDesonerado;
                            }
                            break;
                        case TiposTributacaoItemVenda.Substituicao:
                        case TiposTributacaoItemVenda.SubstituicaoReducaoBaseCalculo:
                            // Plain substitution is computed only outside RJ, while substitution
                            // with a reduced base is computed in every UF. The total is grossed up
                            // by the rate: 100 / (1 − 0.20) × 0.20 = 25.00. Any other tributation
                            // type returns null.
                            if ((itemVenda.TipoTributacao == TiposTributacaoItemVenda.Substituicao && Sistema.ObterUFRegistro() != "RJ") || itemVenda.TipoTributacao == TiposTributacaoItemVenda.SubstituicaoReducaoBaseCalculo)
                            {
                                double baseCalculoSubstituto = itemVenda.ValorTotal;
                                double aliquotaDesoneradoSubstituto = (itemVenda.PercentualICMSDesonerado.GetValueOrDefault() + itemVenda.PercentualFCPDesonerado.GetValueOrDefault()) / 100;
                                valorICMSDesonerado = Math.Round(baseCalculoSubstituto / (1 - aliquotaDesoneradoSubstituto) * aliquotaDesoneradoSubstituto, 2);
                                itemVenda.ValorICMSDesonerado = valorICMSDesonerado;
                            }
                            break;
                    }
                }
            }
            return valorICMSDesonerado;
        }

        /// <summary>
        /// True only for an ST tax code whose level-1 group is flagged Lubrificante; a product
        /// without a level-1 group gives false. ObterCFOPItemVenda uses this to give lubricants the
        /// fuel code.
        /// </summary>
        public static bool VerificarCTProdutoNivel1Lubrificante(Produto produto)
        {
            return produto.CT.Equals(Util.GetId(TiposCodigoTributacao.SubstituicaoTributaria)) && (produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Lubrificante);
        }

        public static bool VerificarSeProdutoEhGLP(Produto produto)
        {
            // A null ANP code is treated as empty and so never matches, and spaces around the
            // stored code are ignored.
            string codigoANP = (produto.CodigoANP ?? string.Empty).Trim();
            return codigoANP == "210203001";
        }
        #endregion

        /// <summary>
        /// Returns false when no special permissions are configured.
        /// </summary>
        public static bool VerificarPermissaoEspecial(string func)
        {
            if (Util.IsNullOrTrimEmpty(Sistema.InformacoesAplicativo.PermissoesEspeciais))
                return false;

            // Looks for the token |func#serial|, where serial is the PDV registration number
            // reduced to digits and left-padded with zeros to 14 characters. Example: func "ADA"
            // and number "12.345" produce "|ADA#00000000012345|". The surrounding pipes keep one
            // entry from matching inside another.
            string regra = string.Format("|{0}#{1}|", func, Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv).PadLeft(14, '0'));
            return Sistema.InformacoesAplicativo.PermissoesEspeciais.Contains(regra);
        }

        /// <summary>
        /// Returns a fixed rule string in the same pipe-delimited func#14-digit format that
        /// VerificarPermissaoEspecial searches.
        /// </summary>
        private static string criarRegrasPermissoesEspeciais()
        {
            string regras = "|ADA#11111111000111|ADA#22222222000122|ADA#33333333000133|ADA#44444444000144|ADA#55555555000155|ADA#66666666000166|ADA#77777777000177|";

            return regras;
        }
    }
}
