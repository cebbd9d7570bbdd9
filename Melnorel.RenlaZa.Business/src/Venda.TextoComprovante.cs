/*
 * Loads sales for reporting periods and builds the complementary text printed on sales coupons and
 * receipts. The period queries run on the shared Sistema.Sessao. They differ in whether the sale
 * has an ECF, which date field is filtered and which joins are inner or left, and each widens the
 * end date to the last millisecond of its day. The DefinirTextoComplementarCupom overloads all
 * reach the eight-argument version. That version either assembles a second-copy or receipt text
 * from header, customer, loyalty, item and message blocks, or builds the main coupon text and
 * decides from a line count whether the MensagemLeiDeOlhoNoImposto text fits. The helpers build
 * each block in a local buffer and append it to the ref string, so the order of calls sets the
 * printed order.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using FirebirdSql.Data.FirebirdClient;

using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Reports;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Type;

#endregion

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        #region Methods

        /// <summary>
        /// Returns the sales of one ECF whose DataMovimentoECF falls in the period. The end-date
        /// shift turns a midnight value into 23:59:59.999 of the same day, but a value that already
        /// has a time of 10:00 becomes 09:59:59.999 of the next day, so callers should pass dates
        /// without a time part.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasPorPeriodoECF_ParaRegistrosPAFECF(DateTime dataInicial,  DateTime dataFinal, int idECF)
        {
            // Alterando a data final para 23:59:59:99 para pegar todos os registros que sao do dia final
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // The left join keeps sales that have no DocumentoFiscal in the result, which the XML
            // variant below does not do.
            return
                 Sistema.Sessao.QueryOver<Data.Venda>()
                        .Where(v => v.ECF.Id == idECF && v.DataMovimentoECF >= dataInicial && v.DataMovimentoECF <= dataFinal)
                        .Left.JoinQueryOver<Data.DocumentoFiscal>(v => v.DocumentoFiscal).List().ToList();
        }

        /// <summary>
        /// Same period and ECF filter as the PAF-ECF variant, but drops sales whose
        /// TipoVendaNumerico is 9 or 6.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasPorPeriodoECF_ParaXMLReducaoZ(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            // Alterando a data final para 23:59:59:99 para pegar todos os registros que sao do dia final
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // JoinQueryOver without Left is an inner join, so a sale with no DocumentoFiscal is
            // excluded here.
            return
                 Sistema.Sessao.QueryOver<Data.Venda>()
                        .Where(v => v.ECF.Id == idECF
                                    && v.DataMovimentoECF >= dataInicial && v.DataMovimentoECF <= dataFinal
                                    && v.TipoVendaNumerico != 9 && v.TipoVendaNumerico != 6).JoinQueryOver<Data.DocumentoFiscal>(v => v.DocumentoFiscal).List().ToList();
        }

        /// <summary>
        /// Returns sales with no ECF, filtered on DataHoraInicioOperacaoCPU rather than
        /// DataMovimentoECF.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasNFeNFCePorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Alterando a data final para 23:59:59:99 para pegar todos os registros que sao do dia final
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // The database query only filters on the missing ECF and the period. The NFCe/NFe test
            // runs in memory after List(), so every ECF-less sale in the period that has a
            // DocumentoFiscal is loaded before being narrowed.
            return (from venda in Sistema.Sessao.QueryOver<Data.Venda>()
                                            .Where(v => v.ECF == null
                                                && v.DataHoraInicioOperacaoCPU >= dataInicial
                                                && v.DataHoraInicioOperacaoCPU <= dataFinal)
                                            .JoinQueryOver<Data.DocumentoFiscal>(v => v.DocumentoFiscal).List().ToList()
                    where venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe
                    select venda).ToList();
        }

        /// <summary>
        /// Recupera as vendas efetuadas via lancamento manual
        /// </summary>
        /// <param name="dataInicial">Data inicio do periodo a ser pesquisado</param>
        /// <param name="dataFinal">Data fim do periodo a ser pesquisado</param>
        /// <returns>Vendas lancamento Manual</returns>
        public static List<VendaLancamentoManual> RecuperarVendasLancamentoManualPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            // Alterando a data final para 23:59:59:99 para pegar todos os registros que sao do dia final
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // Filters on DataEmissao and sorts by Numero, so the list comes back in
            // document-number order.
            return (from venda in DAO.Query<VendaLancamentoManual>(Sistema.Sessao).Where(venda => venda.DataEmissao >= dataInicial && venda.DataEmissao <= dataFinal)
                    orderby venda.Numero
                    select venda).ToList();
        }
        /// <summary>
        /// Recupera as vendas efetuadas via emissão de cupons normais
        /// </summary>
        /// <param name="dataInicial">Data inicio do periodo a ser pesquisado</param>
        /// <param name="dataFinal">Data fim do periodo a ser pesquisado</param>
        public static List<Data.Venda> RecuperarVendasPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            // Alterando a data final para 23:59:59:99 para pegar todos os registros que sao do dia final
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // Called before the criteria is built, on the same session the query then uses.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Venda));
            // CreateCriteria makes inner joins, so a sale with no items is left out. The "this."
            // prefix makes both paths refer to the root Venda even though the ECF criteria is
            // chained from the Itens one.
            criteria.CreateCriteria("this.Itens", "Itens").CreateCriteria("this.ECF", "ECF");

            criteria.Add(Restrictions.Ge("this.DataMovimentoECF", dataInicial));
            criteria.Add(Restrictions.Le("this.DataMovimentoECF", dataFinal));
            criteria.Add(Restrictions.IsNotNull("this.ECF"));
            // The join with Itens yields one row per item. For example, a sale with three items
            // comes back as three rows, and this transformer collapses them into one Venda.
            criteria.SetResultTransformer(new DistinctRootEntityResultTransformer());

            return criteria.List<Data.Venda>().ToList();
        }

        /// <summary>
        /// Mirror of RecuperarVendasPorPeriodoECF for sales without an ECF: the period uses
        /// DataHoraInicioOperacaoCPU and the second inner join is on DocumentoFiscal, so a sale
        /// lacking items or a document is excluded.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasSemECFPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Alterando a data final para 23:59:59:99 para pegar todos os registros que sao do dia final
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Venda));
            criteria.CreateCriteria("this.Itens", "Itens").CreateCriteria("this.DocumentoFiscal", "DocumentoFiscal");

            criteria.Add(Restrictions.Ge("this.DataHoraInicioOperacaoCPU", dataInicial));
            criteria.Add(Restrictions.Le("this.DataHoraInicioOperacaoCPU", dataFinal));
            criteria.Add(Restrictions.IsNull("this.ECF"));
            // Needed for the same reason as above: the Itens join returns one row per item.
            criteria.SetResultTransformer(new DistinctRootEntityResultTransformer());

            return criteria.List<Data.Venda>().ToList();
        }

        /// <summary>
        /// Recupera os itens da venda de lancamento manual por venda
        /// </summary>
        /// <param name="idVendaManual">ID da venda</param>
        /// <returns>Itens de venda</returns>
        public static List<ItemVendaLancamentoManual> RecuperarItensVendaLancamentoManualPorVenda(int idVendaManual)
        {
            // Matches items by their parent's Id; an unknown id gives an empty list.
            return (from item in DAO.Query<ItemVendaLancamentoManual>(Sistema.Sessao) where item.VendaLancamentoManual.Id == idVendaManual select item).ToList();
        }

        /// <summary>
        /// Passes the legal-lines flag in the sixth position with all four document flags false, so
        /// this overload always takes the main-coupon branch.
        /// </summary>
        public static string DefinirTextoComplementarCupom(Data.Venda venda, bool obterApenasLinhasObrigatoriasPorLei)
        {
            return DefinirTextoComplementarCupom(venda, false, false, false, false, obterApenasLinhasObrigatoriasPorLei);
        }

        /// <summary>
        /// Fills obterApenasLinhasObrigatorias with false and forwards.
        /// </summary>
        public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete)
        {
            return DefinirTextoComplementarCupom(venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, false);                
        }

        /// <summary>
        /// Fills comprovanteCrediario with false and forwards.
        /// </summary>
        public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete, bool obterApenasLinhasObrigatorias)
        {
            return DefinirTextoComplementarCupom(venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, obterApenasLinhasObrigatorias, false);
        }

        /// <summary>
        /// Fills gerandoTextoParaEnvioEmail with false and forwards to the full version.
        /// </summary>
        public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete, bool obterApenasLinhasObrigatorias, bool comprovanteCrediario)
        {
            return DefinirTextoComplementarCupom(venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, obterApenasLinhasObrigatorias, comprovanteCrediario, false);
        }

        /// <summary>
        /// Builds the text in one of two branches. Any document flag selects the
        /// second-copy/receipt branch. With none set, it builds the main coupon text, where
        /// obterApenasLinhasObrigatorias limits output to the legally required lines.
        /// </summary>
        public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete, bool obterApenasLinhasObrigatorias, bool comprovanteCrediario, bool gerandoTextoParaEnvioEmail)
        {            
            string textoComplementaCupom = string.Empty;
            // A fiscal coupon counts as being emitted only when ComunicacaoECF.Console is false.
            // This value gates both profile checks below.
            bool emissaoCupomFiscal = (!ComunicacaoECF.Console);

            // Reprint, term note, freight letter, RPS or crediário receipt all take this branch.
            // Which header is printed is then chosen inside adicionarTextoCupomBlocoCabecalho2Via.
            if (reimpressao || comprovanteNotaPrazo || comprovanteCartaFrete || impressaoRPS || comprovanteCrediario)
            {
                adicionarTextoCupomBlocoCabecalho2Via(ref textoComplementaCupom, venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, comprovanteCrediario, gerandoTextoParaEnvioEmail);
                // Goes through the five-argument overload with the vehicle block on. The last
                // argument is true only for the term-note, freight-letter and crediário receipts.
                adicionarTextoCupomBlocoDadosClienteVenda(ref textoComplementaCupom, venda, reimpressao, true, (comprovanteNotaPrazo || comprovanteCartaFrete || comprovanteCrediario));
                adicionarTextoCupomBlocoCartaoFidelidade(ref textoComplementaCupom, venda, reimpressao);

                // A crediário receipt skips the item list unless the text is being prepared for
                // e-mail.
                if (!(comprovanteCrediario) || gerandoTextoParaEnvioEmail)
                {
                    AdicionarTextoCupomBlocoItensVenda(ref textoComplementaCupom, venda, reimpressao, impressaoRPS, gerandoTextoParaEnvioEmail);
                }

                // The RPS text ends after the items, with no sale messages.
                if (!(impressaoRPS))
                {
                    adicionarTextoCupomBlocoMensagensVenda(ref textoComplementaCupom, venda, true, comprovanteCrediario, gerandoTextoParaEnvioEmail);
                }
            }
            else
            {
                // The mandatory messages come first because the line count below starts from them.
                // The fuel-dispensing references and the manual-invoice reference are appended
                // next and are also counted.
                textoComplementaCupom = Fiscal.IncluirMensagensObrigatorias(textoComplementaCupom, venda);
                adicionarReferenciasAbastecimentosPAFECF(ref textoComplementaCupom, venda);
                Fiscal.IncluirReferenciaNotaFiscalManualVendaCombustivelSemAutomacao(ref textoComplementaCupom, venda);

                int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
                // Counts the printed lines the text fills at the printer's column width. The
                // result is compared later with the promotional-message line limit.
                int numeroLinhasTextoComplementarCF = Util.ObterNumeroLinhasImpressaoUsadasPorTexto(textoComplementaCupom, numeroColunasImpressao, true);

                string textoComplementarDadosVeiculo = string.Empty;

                // The vehicle block is built into its own string so it can be counted and then
                // placed after the tax message.
                adicionarTextoCupomBlocoDadosVeiculo(ref textoComplementarDadosVeiculo, venda);

                // The vehicle lines count toward the limit only when a fiscal coupon is being
                // emitted and the profile value is exactly "s".
                bool perfilTextoCupomDadosVeiculosImpressaoObrigatoria = (emissaoCupomFiscal && Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PFL_CF_IMPRESSAO_DADOS_VEICULO_OBRIGATORIO) == "s");

                if (perfilTextoCupomDadosVeiculosImpressaoObrigatoria)
                {
                    numeroLinhasTextoComplementarCF += Util.ObterNumeroLinhasImpressaoUsadasPorTexto(textoComplementarDadosVeiculo, numeroColunasImpressao, true);
                }

                /*
                 A chamada ao metodo ObterAliquotasImpostoTotalVenda eh obrigatoria. O campo MensagemLeiDeOlhoNoImposto
                 da venda deve sempre ser preenchido, mesmo quando a mensagem nao for incluida no texto
                */
                string textoLinhasMensagemLeiDeOlhoNoImposto = AliquotasImpostoTotal.ObterAliquotasImpostoTotalVenda(venda);
                // The tax message lines are always added to the count, whether or not the message
                // ends up in the text.
                numeroLinhasTextoComplementarCF += Util.ObterNumeroLinhasImpressaoUsadasPorTexto(textoLinhasMensagemLeiDeOlhoNoImposto, numeroColunasImpressao, true);

                venda.MensagemLeiDeOlhoNoImposto = textoLinhasMensagemLeiDeOlhoNoImposto;

                /* *
                 * Regra:
                 * A mensagem da Lei de Olho no Imposto eh incluida no texto complementar quando nao se emite cupom fiscal,
                 * quando o perfil de impressao do imposto pago pelo cliente nao estah habilitado, quando a quantidade de linhas
                 * nao ultrapassa o numero maximo permitido ou quando se deseja apenas as linhas obrigatorias
                 */
                if (!emissaoCupomFiscal ||
                    (Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PFL_CF_IMPRESSAO_IMPOSTO_PAGO_CLIENTE) == "n") ||
                    !(numeroLinhasTextoComplementarCF > ControleECF.NumeroMaximoLinhasMsgsPromocionaisCupom) ||
                    obterApenasLinhasObrigatorias)
                {
                    adicionarBlocoLinhasTextoComplementarCupom(ref textoComplementaCupom, textoLinhasMensagemLeiDeOlhoNoImposto);

                    // The flag is set only when the full text is built, so a call that only wants
                    // the mandatory lines leaves it unchanged.
                    if (!(obterApenasLinhasObrigatorias))
                    {
                        venda.JaIncluiuMensagemLeiDeOlhoNoImposto = true;
                    }
                }

                // In full mode the vehicle block is always appended, even when it was not counted.
                // In mandatory-only mode it is appended only when the profile makes it required.
                if ((!obterApenasLinhasObrigatorias) || (perfilTextoCupomDadosVeiculosImpressaoObrigatoria))
                {
                    adicionarBlocoLinhasTextoComplementarCupom(ref textoComplementaCupom, textoComplementarDadosVeiculo);
                }

                // Loyalty, customer and message blocks are appended after the line-count decision,
                // so they never affect whether the tax message is kept.
                if (!(obterApenasLinhasObrigatorias))
                {
                    adicionarTextoCupomBlocoCartaoFidelidade(ref textoComplementaCupom, venda, reimpressao);
                    adicionarTextoCupomBlocoDadosClienteVenda(ref textoComplementaCupom, venda, reimpressao, false, false);
                    // The three-argument call to adicionarTextoCupomBlocoMensagensVenda is used
                    // here, unlike the five-argument call in the receipt branch.
                    adicionarTextoCupomBlocoMensagensVenda(ref textoComplementaCupom, venda, false);
                }
            }

            // Remove os dois caracteres de quebra de linha ao final do texto
            if (textoComplementaCupom.EndsWith("\r\n"))
            {
                // Only one trailing CRLF pair is removed; a text ending in two pairs keeps the
                // first.
                textoComplementaCupom = textoComplementaCupom.Remove(textoComplementaCupom.Length - 2);
            }

            // Runs last in both branches, so every block, including stored loyalty text on
            // reprints, passes through it.
            textoComplementaCupom = Util.RemoverCaracteresNaoImprimiveis(textoComplementaCupom);

            return textoComplementaCupom;
        }

        /// <summary>
        /// Exactly four pairs match: ICMSAliquota with TITV_ICMS, ISSSubstituicaoTributaria with
        /// TITV_IsentoNaoIncidenteDiferenciado, ISSQN with TITV_ISSQN, and
        /// ICMSSubstituicaoTributaria with TITV_ST. Every other combination returns false.
        /// </summary>
        public static bool CompararTributacaoItemVendaTotalizarParcial(TiposTributacaoItemVenda tipoTributacaoItemVenda, TiposTotalizadorParcialReducaoZ tipoTributacaoTotalizadorParcial)
        {
            if ((tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.ICMSAliquota) && (tipoTributacaoItemVenda == TiposTributacaoItemVenda.TITV_ICMS))
            {
                return true;
            }            
            
            if ((tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.ISSSubstituicaoTributaria) && (tipoTributacaoItemVenda == TiposTributacaoItemVenda.TITV_IsentoNaoIncidenteDiferenciado))
            {
                return true;
            }            
            
            if ((tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.ISSQN) && (tipoTributacaoItemVenda == TiposTributacaoItemVenda.TITV_ISSQN))
            {
                return true;
            }
            
            if ((tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.ICMSSubstituicaoTributaria) && (tipoTributacaoItemVenda == TiposTributacaoItemVenda.TITV_ST))
            {
                return true;
            }

            return false;
        }

        

        public static string ObterTextoCupomBlocoDadosClienteVenda(Data.Venda venda)
        {
            return ObterTextoCupomBlocoDadosClienteVenda(venda, false, false);
        }

        /// <summary>
        /// Builds the customer block as a standalone string, always as a first print (reimpressao
        /// false) with the vehicle block on.
        /// </summary>
        public static string ObterTextoCupomBlocoDadosClienteVenda(Data.Venda venda, bool imprimindoComprovanteTrocaClienteVenda, bool imprimindoValePromocao)
        {
            string textoBlocoDadosClienteVenda = string.Empty;

            adicionarTextoCupomBlocoDadosClienteVenda(ref textoBlocoDadosClienteVenda, venda, false, imprimindoComprovanteTrocaClienteVenda, imprimindoValePromocao, true);

            return textoBlocoDadosClienteVenda;
        }
        
        /// <summary>
        /// Builds a receipt from explicit customer and vehicle fields rather than from a Venda. It
        /// adds one line each for name, address, documents, the optional city/term line, driver,
        /// vehicle and cashier. km and horimetro print only when above zero.
        /// </summary>
        public static string ObterTextoComprovante(Data.Cliente cliente, string motorista, string placa, int km, string marca, bool imprimirCaracterIndicativoFatura, int horimetro = 0)
        {
            string textoComplementaCupom = string.Empty;
            string dadosCliente = string.Empty;

            dadosCliente = string.Empty;

            // The "ILMO SR: " prefix is added only for TipoPessoa "F".
            if (cliente.TipoPessoa == "F")
            {
                dadosCliente += "ILMO SR: ";
            }

            string strChave = string.Empty;

            // Builds the key in parentheses. If definirCaracterIndicativoFatura returned "A" and
            // the code were 123, the line reads "(A-123) NAME"; with no indicator it reads "(123)
            // NAME".
            if (imprimirCaracterIndicativoFatura)
            {
                strChave += definirCaracterIndicativoFatura(cliente);
            }

            // The dash is added only when an indicator was produced, so a blank indicator gives
            // "(123)" with no leading dash.
            if (!Util.IsNullOrTrimEmpty(strChave))
            {
                strChave += "-";
            }

            strChave += cliente.Codigo.ToString();
            strChave = "(" + strChave + ") ";
            strChave += cliente.Nome;

            dadosCliente += strChave;

            adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);

            dadosCliente = string.Empty;

            // The address line is skipped entirely when there is no EnderecoPrincipal.
            if (cliente.EnderecoPrincipal != null)
            {
                string dadosClienteEndereco = Pessoa.DefinirDescricaoEndereco(cliente.EnderecoPrincipal, false);

                dadosCliente += "ENDEREC: " + dadosClienteEndereco;

                adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);
            }

            dadosCliente = string.Empty;

            if (!Util.IsNullOrTrimEmpty(cliente.NumeroCPFCNPJ))
            {
                // Any TipoPessoa other than "F" is labelled CNPJ.
                dadosCliente += (cliente.TipoPessoa == "F") ? "CPF: " : "CNPJ: ";
                dadosCliente += cliente.NumeroCPFCNPJ;
            }

            // The IE is printed only for TipoPessoa "J", joined to the CPF/CNPJ by two spaces when
            // that part is present.
            if ((cliente.TipoPessoa == "J") && (!Util.IsNullOrTrimEmpty(cliente.NumeroRGIE)))
            {
                if (!Util.IsNullOrTrimEmpty(dadosCliente))
                {
                    dadosCliente += "  ";
                }

                dadosCliente += "IE: " + cliente.NumeroRGIE;
            }

            adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);

            // The city and payment-term line appears only when this profile value is exactly "s".
            if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PFL_CF_ENDERECOS_NECESSARIO_IMPRESSAO) == "s")
            {
                dadosCliente = string.Empty;

                if ((cliente.EnderecoPrincipal != null) 
                    && (cliente.EnderecoPrincipal.Cidade != null)
                    && (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Cidade.Nome)))
                {
                    // SubstringEx limits the city name to 21 characters. The UF is appended after
                    // a dash unless it is empty or "EX".
                    dadosCliente += "CID: " + Util.SubstringEx(cliente.EnderecoPrincipal.Cidade.Nome, 21);

                    if (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Cidade.UF) && cliente.EnderecoPrincipal.Cidade.UF != "EX")
                    {
                        dadosCliente += "-" + cliente.EnderecoPrincipal.Cidade.UF;
                    }
                }

                // The term description is joined to the city with two spaces, or stands alone when
                // there is no city.
                if ((cliente.Prazo != null) && (!Util.IsNullOrTrimEmpty(cliente.Prazo.Descricao)))
                {
                    if (!Util.IsNullOrTrimEmpty(dadosCliente))
                    {
                        dadosCliente += "  ";
                    }

                    dadosCliente += cliente.Prazo.Descricao;
                }

                adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);
            }

            dadosCliente = string.Empty;

            if (!Util.IsNullOrTrimEmpty(motorista))
            {
                string descricaoMotorista = "USUARIO";

                // The label switches from USUARIO to PILOTO when
                // HabilitarParticularidadesAeroporto is set; the name is cut to 20 characters.
                if (Util.HabilitarParticularidadesAeroporto)
                {
                    descricaoMotorista = "PILOTO";
                }

                dadosCliente += descricaoMotorista + ": " + Util.SubstringEx(motorista, 20);

                adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);
            }

            dadosCliente = string.Empty;

            if (!Util.IsNullOrTrimEmpty(placa))
            {
                // Plate, km, hour meter and brand share one line, each joined by a single space
                // only when something precedes it. Plate is cut to 8 characters and brand to 14.
                dadosCliente += "PLACA: " + Util.SubstringEx(placa, 8);
            }

            if (km > 0)
            {
                if (dadosCliente.Length > 0)
                {
                    dadosCliente += " ";
                }

                dadosCliente += "KM: " + km.ToString();
            }

            // The hour meter, like km, prints only when greater than zero.
            if (horimetro > 0)
            {
                if (dadosCliente.Length > 0)
                {
                    dadosCliente += " ";
                }

                dadosCliente += "HORIMETRO: " + horimetro.ToString();
            }
            
            if (!Util.IsNullOrTrimEmpty(marca))
            {
                if (dadosCliente.Length > 0)
                {
                    dadosCliente += " ";
                }

                dadosCliente += "MARCA: " + Util.SubstringEx(marca, 14);
            }

            adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);

            dadosCliente = string.Empty;

            // The shift and terminal text is built first because its length sets how much room the
            // employee name gets.
            string strCaixa = "TN:" + Sistema.UltimoCaixa.Turno.ToString();
            strCaixa += " PDV:" + (Sistema.NumeroTerminal).ToString();

            string descricaoFuncionario = "FUNC: ";
            string espacoNomeTN = " ";
            
            // Available width is the column count minus "FUNC: ", the shift text and one space.
            // For example, with 48 columns and "TN:2 PDV:3" (10 characters): 48 - 6 - 10 - 1 = 31.
            int tamanhoDisponibilTexto = (ComunicacaoECF.ObterNumeroColunasImpressao() - descricaoFuncionario.Length - strCaixa.Length - espacoNomeTN.Length);

            // The name is cut and then padded to exactly that width so the shift/terminal text
            // ends at the right edge. PadRight needs a width of zero or more.
            descricaoFuncionario += Util.SubstringEx(Sistema.UltimoCaixa.ResponsavelAtual.Nome, tamanhoDisponibilTexto).PadRight(tamanhoDisponibilTexto);

            dadosCliente = descricaoFuncionario + espacoNomeTN + strCaixa;

            adicionarLinhaTextoComplementarCupom(ref textoComplementaCupom, dadosCliente);

            return textoComplementaCupom;
        }

       

        /// <summary>
        /// Chooses the header by priority: RPS first, then reprint, then the receipt types. On a
        /// reprint the payments decide the "A PRAZO" or "(FRETE)" suffix. On a first receipt the
        /// flags decide it.
        /// </summary>
        private static void adicionarTextoCupomBlocoCabecalho2Via(ref string texto, Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete, bool comprovanteCrediario, bool gerandoTextoParaEnvioEmail)
        {
            string textoVenda = string.Empty;
            string linhaTextoComplementarCupom = string.Empty;

            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            if (impressaoRPS)
            {
                linhaTextoComplementarCupom = "RECIBO PROVISORIO DE SERVICO - RPS";                
            }
            else if (reimpressao)
            {
                string descricaoTipoDocFiscal = "VENDA";
                string complementoNumeroReimpressao = string.Empty;

                // Only a CupomFiscal shows the COO, zero-padded to six digits; for example 42
                // becomes " 000042". Other document types show "(type number)", and Nenhum shows
                // nothing.
                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                {
                    descricaoTipoDocFiscal = "CUPOM FISCAL";
                    complementoNumeroReimpressao = " " + venda.NumeroCOO.ToString("000000");
                }
                else if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.Nenhum)
                {
                    complementoNumeroReimpressao = string.Format(" ({0} {1})", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal.NumeroIdentificacaoDocumento);
                }

                // The e-mail copy is labelled CÓPIA instead of REIMPRESSÃO; for example
                // "REIMPRESSÃO CUPOM FISCAL A PRAZO 000042".
                string descricaoSegundaVia = gerandoTextoParaEnvioEmail ? "CÓPIA" : "REIMPRESSÃO";

                // A term-note or crediário payment takes precedence over a freight-letter payment
                // when a sale has both.
                if (PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()) || PDV.ContemPagamentoCrediario(venda.Pagamentos.ToList()))
                {
                    linhaTextoComplementarCupom = descricaoSegundaVia + " " + descricaoTipoDocFiscal + " A PRAZO";
                }
                else if (PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()))
                {
                    linhaTextoComplementarCupom = descricaoSegundaVia + " " + descricaoTipoDocFiscal + " (FRETE)";
                }
                else
                {
                    linhaTextoComplementarCupom = descricaoSegundaVia + " " + descricaoTipoDocFiscal;
                }

                linhaTextoComplementarCupom += complementoNumeroReimpressao;
            }
            else
            {
                if (comprovanteCrediario)
                {
                    // The centered CREDIARIO title is written ahead of the REFERENTE line, which
                    // follows below.
                    linhaTextoComplementarCupom = Util.FormatarTextoImpressao(Util.CentralizarTexto("CREDIARIO", numeroColunasImpressao / 2), FormatacoesTextoImpressao.Negrito);
                    adicionarLinhaTextoComplementarCupom(ref textoVenda, linhaTextoComplementarCupom, true);
                }

                string textoTipoDocFiscal = "A VENDA";
                string complementoNumeroReimpressao = string.Empty;

                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                {
                    textoTipoDocFiscal = "AO CUPOM FISCAL";
                    complementoNumeroReimpressao = " " + venda.NumeroCOO.ToString("000000");
                }
                else if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.Nenhum)
                {
                    complementoNumeroReimpressao = string.Format(" ({0} {1})", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal.NumeroIdentificacaoDocumento);
                }

                // Result example: "REFERENTE AO CUPOM FISCAL A PRAZO 000042". The freight form has
                // two spaces before "(FRETE)".
                if (comprovanteNotaPrazo || comprovanteCrediario)
                {
                    linhaTextoComplementarCupom = "REFERENTE " + textoTipoDocFiscal + " A PRAZO";
                }
                else if (comprovanteCartaFrete)
                {
                    linhaTextoComplementarCupom = "REFERENTE " + textoTipoDocFiscal + "  (FRETE)";
                }
                else
                {
                    linhaTextoComplementarCupom = "REFERENTE " + textoTipoDocFiscal;
                }

                linhaTextoComplementarCupom += complementoNumeroReimpressao;
            }

            adicionarLinhaTextoComplementarCupom(ref textoVenda, linhaTextoComplementarCupom, true, false, false);

            // Adds an empty line that separates the header from the next block.
            linhaTextoComplementarCupom = "\r\n";
            adicionarLinhaTextoComplementarCupom(ref textoVenda, linhaTextoComplementarCupom);

            adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoVenda);
        }

        /// <summary>
        /// Writes one "#CF:" reference line per item that has a dispensing record or a nozzle, but
        /// only in the national-standard client version.
        /// </summary>
        private static void adicionarReferenciasAbastecimentosPAFECF(ref string texto, Data.Venda venda)
        {
            if (!(Sistema.VersaoClientePadraoNacional))
            {
                return;
            }

            string textoBuffer = string.Empty;

            foreach (Data.ItemVenda itemVenda in venda.Itens)
            {
                // When this mode and feature are active, cancelled items are also listed, and each
                // gets a second line with "#CF" replaced by "#CC". Otherwise only items in Normal
                // state are listed.
                if (Fiscal.ER0204PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EmitirReferenciaAbastecimentoCupom))
                {
                    string textoAbastecimentoReferencia = string.Empty;

                    // The automation record is preferred over the nozzle. An item with neither, or
                    // with ids of zero, is skipped.
                    if ((itemVenda.AbastecimentoAutomacao != null) && (itemVenda.AbastecimentoAutomacao.Id > 0))
                    {
                        textoAbastecimentoReferencia = @"#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(itemVenda.AbastecimentoAutomacao, itemVenda.Quantidade, venda.TipoVenda, itemVenda.AbastecimentoAutomacao.Finalidade);
                    }
                    else if ((itemVenda.Bico != null) && (itemVenda.Bico.Id > 0))
                    {
                        textoAbastecimentoReferencia = @"#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(itemVenda.Bico, itemVenda.Quantidade, 0, 0, venda.TipoVenda);
                    }
                    else
                    {
                        continue;
                    }

                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, textoAbastecimentoReferencia);

                    if (itemVenda.Situacao == SituacoesItemVenda.Cancelado)
                    {
                        textoAbastecimentoReferencia = textoAbastecimentoReferencia.Replace("#CF", "#CC");
                        adicionarLinhaTextoComplementarCupom(ref textoBuffer, textoAbastecimentoReferencia);
                    }
                }
                else if (itemVenda.Situacao == SituacoesItemVenda.Normal)
                {
                    string textoAbastecimentoReferencia = string.Empty;
                    
                    if ((itemVenda.AbastecimentoAutomacao != null) && (itemVenda.AbastecimentoAutomacao.Id > 0))
                    {
                        textoAbastecimentoReferencia = @"#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(itemVenda.AbastecimentoAutomacao, itemVenda.Quantidade, venda.TipoVenda, itemVenda.AbastecimentoAutomacao.Finalidade);
                    }
                    else if ((itemVenda.Bico != null) && (itemVenda.Bico.Id > 0))
                    {
                        textoAbastecimentoReferencia = @"#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(itemVenda.Bico, itemVenda.Quantidade, 0, 0, venda.TipoVenda);
                    }

                    else
                    {
                        continue;
                    }

                    adicionarLinhaTextoComplementarCupom(ref textoBuffer, textoAbastecimentoReferencia);
                }
            }

            // The buffer is appended only once, after all items, so the references stay together
            // as one block.
            adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoBuffer);
        }

        private static void adicionarTextoCupomBlocoCartaoFidelidade(ref string texto, Data.Venda venda, bool reimpressao)
        {
            string textoVenda = string.Empty;

            if (reimpressao)
            {
                // A reprint reuses the stored text instead of asking the loyalty programs again.
                textoVenda = venda.TextoCartaoFidelidade;
            }
            else
            {
                List<string> linhasTextoImpressaoCupom = GerenciadorProgramasFidelidade.ObterTextoImpressaoCupom(venda);

                if (!Util.IsNullOrEmpty(linhasTextoImpressaoCupom))
                {
                    foreach (string linhaTexto in linhasTextoImpressaoCupom)
                    {
                        adicionarLinhaTextoComplementarCupom(ref textoVenda, linhaTexto);
                    }
                }

                // The regenerated text is stored cut to 100 characters, so later reprints print at
                // most those 100 characters.
                venda.TextoCartaoFidelidade = Util.SubstringEx(textoVenda, 100);
            }

            adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoVenda);
        }

        /// <summary>
        /// This overload forwards with all five flags false.
        /// </summary>
        public static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda)
        {
            adicionarTextoCupomBlocoDadosClienteVenda(ref texto, venda, false, false, false, false, false);
        }

        /// <summary>
        /// Sets the exchange-receipt and promotion-voucher flags to false and forwards.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda, bool reimpressao, bool imprimirBlocoDadosVeiculos, bool segundaVia)
        {
            adicionarTextoCupomBlocoDadosClienteVenda(ref texto, venda, reimpressao, false, false, imprimirBlocoDadosVeiculos, segundaVia);
        }
        
        /// <summary>
        /// Fills segundaVia with false for callers that print a first copy.
        /// </summary>
        private static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda, bool reimpressao, bool imprimindoComprovanteTrocaClienteVenda, bool imprimindoValePromocao, bool imprimirBlocoDadosVeiculo)
        {
            adicionarTextoCupomBlocoDadosClienteVenda(ref texto, venda, reimpressao, imprimindoComprovanteTrocaClienteVenda, imprimindoValePromocao, imprimirBlocoDadosVeiculo, false);
        }

        #endregion
    }
}
