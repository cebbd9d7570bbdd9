/*
 * Records the opening stock of every fuel and product once per day, triggered by the issue time of
 * a fiscal (ECF) document. RegistrarEstoquesInicioDia first checks a static date cache and then
 * the persisted PRIMEIRO_DOCUMENTO_ECF_DIA value to learn whether the day is already recorded. If
 * it is not, the method merges current tank and product stock into the start-of-day rows loaded by
 * the two Recuperar methods and saves them in batches. It may then generate the monthly PAF-ECF
 * stock XML, persist and queue the control string from
 * MontarStringControleDadosReferenciaEstoqueInicialDia, and update the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class EstoqueInicioDia
    {
		// Dia do ultimo registro dos estoques iniciais do dia
		private static DateTime dataUltimoRegistroEstoquesIniciaisDia = DateTime.MinValue;

        public static void RegistrarEstoquesInicioDia(DateTime dataHoraEmissaoDocumentoECF, Melnorel.RenlaZa.Data.ECF ecf)
        {
            bool registrarInicioDoDia = true;
            // If this process already recorded this day or a later one, nothing is read or
            // written.
            if ((dataUltimoRegistroEstoquesIniciaisDia > DateTime.MinValue) && (dataUltimoRegistroEstoquesIniciaisDia >= dataHoraEmissaoDocumentoECF.Date))
            {
                registrarInicioDoDia = false;
            }
            else
            {
                string valorInformacaoGeralSistema = Sistema.ObterInformacaoGeralSistema(Melnorel.RenlaZa.Data.Enum.InformacoesGeraisSistema.PRIMEIRO_DOCUMENTO_ECF_DIA);
                DateTime dataRegistrada;
                // The stored value must have at least 10 characters and start with a dd/MM/yyyy
                // date. This parse and the formatting in
                // MontarStringControleDadosReferenciaEstoqueInicialDia both use the current
                // culture, so the date separator matches. A blank or unparsable value leaves the
                // cache at MinValue and the day is recorded.
                if (!Util.IsNullOrTrimEmpty(valorInformacaoGeralSistema) && (valorInformacaoGeralSistema.Length >= 10) && DateTime.TryParseExact(valorInformacaoGeralSistema.Substring(0, 10), "dd/MM/yyyy", null, DateTimeStyles.None, out dataRegistrada))
                {
                    // Cached even when it is earlier than the document's day, because the month
                    // check further down compares against it.
                    dataUltimoRegistroEstoquesIniciaisDia = dataRegistrada.Date;
                    if (dataUltimoRegistroEstoquesIniciaisDia >= dataHoraEmissaoDocumentoECF.Date)
                    {
                        registrarInicioDoDia = false;
                    }
                }
            }
            if (registrarInicioDoDia)
            {
                Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando estoques");

                EstoqueTanqueCombustivel.ForcarReplicacaoAtualizacaoEstoqueCombustiveis();

                // One inner list per IdCombustivel holds that fuel's tanks; groups are never
                // empty, so First() below always has an element.
                List<List<Melnorel.RenlaZa.Data.EstoqueTanqueCombustivel>> estoquesTanquesPorCombustivel = EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis().GroupBy(estoque => new
                {
                    IdCombustivel = estoque.IdCombustivel,
                }).Select(estoquesAgrupados => estoquesAgrupados.ToList()).ToList();

                List<Melnorel.RenlaZa.Data.EstoqueProduto> estoquesProdutos = Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.EstoqueProduto>().List().ToList();

                //Grava os estoques do inicio do dia
                List<ComandoBD> comandosBD = new List<ComandoBD>();

                var estoquesCombustivelInicioDia = RecuperarTodosEstoquesCombustiveisInicioDia();
                foreach (List<Melnorel.RenlaZa.Data.EstoqueTanqueCombustivel> estoquesTanqueCombustivel in estoquesTanquesPorCombustivel)
                {
                    // Matched by fuel Id; when no row exists yet, a new one is built with a
                    // Combustivel that holds only that Id.
                    Melnorel.RenlaZa.Data.EstoqueCombustivelInicioDia estoqueCombustivelInicioDia = estoquesCombustivelInicioDia.FirstOrDefault(e => e.Combustivel.Id == estoquesTanqueCombustivel.First().IdCombustivel);
                    if (estoqueCombustivelInicioDia == null)
                    {
                        estoqueCombustivelInicioDia = new Melnorel.RenlaZa.Data.EstoqueCombustivelInicioDia
                        {
                            Combustivel = new Melnorel.RenlaZa.Data.Combustivel { Id = estoquesTanqueCombustivel.First().IdCombustivel }
                        };
                    }
                    else if ((estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dataHoraEmissaoDocumentoECF.Date) && (estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento < dataHoraEmissaoDocumentoECF))
                    {
                        // A row already stamped earlier on the same day as this document keeps
                        // that day's first stock. A row from an earlier day, or one stamped later
                        // than this document on the same day, is overwritten.
                        continue;
                    }
                    estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento = dataHoraEmissaoDocumentoECF;
                    // Sums all tanks of the fuel and rounds to 3 decimals: 1000.1234 plus 500.0005
                    // gives 1500.1239, stored as 1500.124.
                    estoqueCombustivelInicioDia.Quantidade = Math.Round(estoquesTanqueCombustivel.Sum(e => e.Quantidade), 3);
                    estoqueCombustivelInicioDia.ReplicarParaPFWin = true;

                    comandosBD.Add(new ComandoBD(estoqueCombustivelInicioDia, TipoComandoBD.InserirOuAtualizar));
                    // Each ExecutarComandosTransacionados call gets at most 50 commands; 120 fuels
                    // make calls of 50 and 50 inside the loop and a final 20 after it.
                    if (comandosBD.Count >= 50)
                    {
                        DAO.ExecutarComandosTransacionados(comandosBD);
                        comandosBD.Clear();
                    }
                }
                if (comandosBD.Count > 0)
                {
                    DAO.ExecutarComandosTransacionados(comandosBD);
                    comandosBD.Clear();
                }

                var estoquesProdutosInicioDia = RecuperarTodosEstoquesProdutosInicioDia();
                foreach (Melnorel.RenlaZa.Data.EstoqueProduto estoqueProduto in estoquesProdutos)
                {
                    // Stock rows with no product, or with a product Id of zero or less, are
                    // skipped.
                    if (estoqueProduto.Produto != null && estoqueProduto.Produto.Id > 0)
                    {
                        Melnorel.RenlaZa.Data.EstoqueProdutoInicioDia estoqueProdutoInicioDia = estoquesProdutosInicioDia.FirstOrDefault(e => e.Produto.Id == estoqueProduto.Produto.Id);
                        if (estoqueProdutoInicioDia == null)
                        {
                            estoqueProdutoInicioDia = new Melnorel.RenlaZa.Data.EstoqueProdutoInicioDia
                            {
                                Produto = estoqueProduto.Produto
                            };
                        }
                        else if ((estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dataHoraEmissaoDocumentoECF.Date) && (estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento < dataHoraEmissaoDocumentoECF))
                        {
                            continue;
                        }
                        estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento = dataHoraEmissaoDocumentoECF;
                        // Unlike fuels, the product quantity is copied as it is, with no rounding.
                        estoqueProdutoInicioDia.Quantidade = estoqueProduto.Quantidade;
                        estoqueProdutoInicioDia.ReplicarParaPFWin = true;

                        comandosBD.Add(new ComandoBD(estoqueProdutoInicioDia, TipoComandoBD.InserirOuAtualizar));
                        if (comandosBD.Count >= 50)
                        {
                            DAO.ExecutarComandosTransacionados(comandosBD);
                            comandosBD.Clear();
                        }
                    }
                }
                if (comandosBD.Count > 0)
                {
                    DAO.ExecutarComandosTransacionados(comandosBD);
                    comandosBD.Clear();
                }

                // Runs when the cached date falls in another month or year than the document,
                // which includes MinValue when no stored date was found.
                if (dataUltimoRegistroEstoquesIniciaisDia.Month != dataHoraEmissaoDocumentoECF.Month || dataUltimoRegistroEstoquesIniciaisDia.Year != dataHoraEmissaoDocumentoECF.Year)
                {
                    if (Fiscal.ER0204PAFECF)
                    {
                        // Errors from the XML generation are only logged, so the control string
                        // and cache below are still updated.
                        try
                        {
                            Fiscal.GerarXMLEstoqueMensal_PAFECF();
                        }
                        catch (Exception excGerarXMLEstoqueMensalPAFECF)
                        {
                            Util.GerarLog(TiposLog.Erros, "ERRO ao gerar o XML do estoque mensal (PAF-ECF): " + Util.GetExceptionDetails(excGerarXMLEstoqueMensalPAFECF));
                        }
                    }
                }

                if ((dataUltimoRegistroEstoquesIniciaisDia == DateTime.MinValue) || (dataUltimoRegistroEstoquesIniciaisDia.Date < dataHoraEmissaoDocumentoECF.Date) || ((dataUltimoRegistroEstoquesIniciaisDia.Date == dataHoraEmissaoDocumentoECF.Date) && (dataUltimoRegistroEstoquesIniciaisDia > dataHoraEmissaoDocumentoECF)))
                {
                    string modeloEcf = ecf.Modelo;
                    Melnorel.RenlaZa.Data.TabelaNacionalCodigosECF ecfNacional = TabelaNacionalCodigosECF.ObterDadosTabelaNacionalECFs(ecf.CodigoNacional);
                    // Uses the model description from the national ECF table, falling back to
                    // ecf.Modelo when there is no entry or its description is blank.
                    if (ecfNacional != null && !Util.IsNullOrTrimEmpty(ecfNacional.DescricaoModeloTabela))
                    {
                        modeloEcf = ecfNacional.DescricaoModeloTabela;
                    }

                    // The serial number goes through Util.SubstringEx with 20. On later runs the
                    // date check at the top parses the leading date of this string.
                    string infoControleDadosReferencia = EstoqueInicioDia.MontarStringControleDadosReferenciaEstoqueInicialDia(dataHoraEmissaoDocumentoECF, Util.SubstringEx(ecf.NumeroSerie, 20),
                        ecf.IndicadorMFAdicional, ecf.Tipo, ecf.NomeFabricante, modeloEcf);

                    Sistema.RegistrarValorInformacaoGeralSistema(Melnorel.RenlaZa.Data.Enum.InformacoesGeraisSistema.PRIMEIRO_DOCUMENTO_ECF_DIA, infoControleDadosReferencia);

                    // Queues the control value for replication, keyed by the numeric value of the
                    // enum member as text.
                    Replicacao.AdicionarTarefaFilaReplicacao(((int)Melnorel.RenlaZa.Data.Enum.InformacoesGeraisSistema.PRIMEIRO_DOCUMENTO_ECF_DIA).ToString(), "PRIMEIRO_DOC_ECF_DIA");
                }
                Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // Later calls for the same day now stop at the first check.
                dataUltimoRegistroEstoquesIniciaisDia = dataHoraEmissaoDocumentoECF.Date;
            }
        }

        /// <summary>
        /// Builds a pipe-separated string: the issue time as dd/MM/yyyy HH:mm:ss, then serial
        /// number, IndicadorMFAdicional, type, manufacturer and model, each as given; this class
        /// reads back only its first 10 characters.
        /// </summary>
        public static string MontarStringControleDadosReferenciaEstoqueInicialDia(DateTime dataHoraPrimeiraEmissaoDocumentoECF, string numeroSerieECF, 
            string indicadorMFAdicionalECF,  string tipoECF, string nomeFabricanteECF, string modeloECF)
        {
            return string.Format("{0:dd/MM/yyyy HH:mm:ss}|{1}|{2}|{3}|{4}|{5}", dataHoraPrimeiraEmissaoDocumentoECF,
                numeroSerieECF, indicadorMFAdicionalECF, tipoECF, nomeFabricanteECF, modeloECF);
        }

        public static List<Melnorel.RenlaZa.Data.EstoqueProdutoInicioDia> RecuperarTodosEstoquesProdutosInicioDia()
        {
            var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.EstoqueProdutoInicioDia>();
            // CreateAlias uses NHibernate's default inner join, so rows without a product are not
            // returned and the e.Produto.Id lookup always has a product.
            criteria.CreateAlias("this.Produto", "p");
            return criteria.List<Melnorel.RenlaZa.Data.EstoqueProdutoInicioDia>().ToList();
        }

        public static List<Melnorel.RenlaZa.Data.EstoqueCombustivelInicioDia> RecuperarTodosEstoquesCombustiveisInicioDia()
        {
            var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.EstoqueCombustivelInicioDia>();
            // The inner join on Combustivel likewise returns only rows that have a fuel.
            criteria.CreateAlias("this.Combustivel", "c");
            return criteria.List<Melnorel.RenlaZa.Data.EstoqueCombustivelInicioDia>().ToList();
        }
    }
}
