/*
 * Drives pre-accounts (PreConta) held on numbered cards: a card is tied to a sale, its items are
 * posted into PDV.VendaAtual, items move between cards, the card is released, and conference and
 * open-account texts go to the ECF gerencial report. A second strand exchanges files with an
 * external integrator chosen by setting 1 or 2: clients go out as XML and products as fixed-width
 * text, while incoming OS text files are parsed into PreContaExterna objects. An OS file is named
 * .txt while pending, .pda<n> while one PDA holds it, Processados\*.PC<id> once sold, and moves to
 * Excluidos when discarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Reflection;
using NHibernate;
using NHibernate.Transform;
using NHibernate.SqlCommand;
using Iesi.Collections;
using Iesi.Collections.Generic;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Holds only static members; the state they share lives in Sistema (session, terminal, last
    /// cash register), PDV (current sale, card being edited) and CacheDados, plus two private
    /// static fields used as process-wide caches.
    /// </summary>
    public class PreConta
    {
        public static DelegateMetodoBotao3TelaListagem MetodoExcluirPreContaExterna;

        #region Métodos específicos serviços externos de geração de pré contas

        /// <summary>
        /// Scans the configured integrator folder and parses each pending OS file into a PreConta
        /// wrapped in a PreContaExterna, without moving any file; claiming and moving happen later
        /// in ImportarPreContaServicoIntegradorExterno. The result is never null: an unset or
        /// missing folder yields an empty list, and a file that throws while being read or parsed
        /// is logged and left out while the remaining files are still processed.
        /// </summary>
        private static IList<PreContaExterna> recuperarOSAbertasServicoPreContas()
        {
            IList<PreContaExterna> osAbertas = new List<PreContaExterna>();

            string pastaIntegracaoServicoPreContas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioISLT_OS_AbertasServicoPreContas);
            // A blank folder setting is logged only when extra logging is on, whereas a configured
            // folder that does not exist is always logged.
            if (Util.IsNullOrTrimEmpty(pastaIntegracaoServicoPreContas))
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, String.Format("ATENÇÃO: Foi abortada a importação de OS do {0} pois não foi configurada a pasta de importação dos arquivos nesta máquina",
                        ObterNomeServicoIntegradorExterno()));
                return osAbertas;
            }
            else
                if (!Directory.Exists(pastaIntegracaoServicoPreContas))
                {
                    Util.GerarLog(TiposLog.Info, String.Format("ATENÇÃO: Foi abortada a importação de OS do {0} pois não foi encontrada a pasta de importação dos arquivos - " + pastaIntegracaoServicoPreContas,
                        ObterNomeServicoIntegradorExterno()));
                    return osAbertas;
                }

            string pastaOSProcessadas = Path.Combine(pastaIntegracaoServicoPreContas, "Processados");

            DirectoryInfo diretorio = new DirectoryInfo(pastaIntegracaoServicoPreContas);

            // Only top-level *.txt names containing "os" in any case are read, so files already
            // claimed by a PDA (renamed to .pda<n>) or moved into the Processados and Excluidos
            // subfolders are not listed again.
            FileInfo[] arquivos = diretorio.GetFiles("*.txt").Where(a => a.Name.ToLower().Contains("os")).ToArray();
            foreach (FileInfo infoArquivo in arquivos)
            {
                try
                {
                    // The system default code page is used unless the active integrator setting
                    // maps to the second integrator, whose files are read as UTF-8. The setting is
                    // read again for every file.
                    Encoding encodingSelecionado = Encoding.Default;
                    if (obterTipoServicoIntegradorExternoPreContas() == IntegradoresPreConta.CheckApp)
                        encodingSelecionado = Encoding.UTF8;

                    // The reader is disposed on every path out of this block, including the
                    // continue taken for a bad OS number.
                    using (StreamReader leitor = new StreamReader(infoArquivo.FullName, encodingSelecionado))
                    {
                        // The OS number is the text between the first "os" in the lowercased name
                        // and the next dot. For os57.txt the name becomes .57.txt, the split gives
                        // "", "57" and "txt", and element 1 is 57. A number that converts to zero
                        // or less skips the file without any log.
                        string numeroOSGerada = infoArquivo.Name.ToLower().Replace("os", ".").Split('.')[1];
                        if (Util.ToInt32(numeroOSGerada) <= 0)
                            continue;

                        String linha = null;
                        Data.PreConta preConta = new Data.PreConta();
                        StringBuilder avisoProcessam = null;
                        int qtdProdutoNaoEncontrados = 0;

                        string cpfFuncionario = null;
                        PreContaExterna preContaExterna;
                        // Each line is split on '#' and its first field selects the record: "c" is
                        // the header and "o" an item; any other line is ignored. Because the
                        // header sets the employee CPF used for item attendants, items that come
                        // before the header get no attendant.
                        while ((linha = leitor.ReadLine()) != null)
                        {
                            string[] dados = linha.Split('#');

                            if (dados[0].ToLower() == "c")
                            {
                                // The start time defaults to now and is replaced only when the
                                // first 14 characters of the file name parse exactly as
                                // yyyyMMddHHmmss.
                                preConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                                DateTime dataHora = DateTime.MinValue;
                                if (infoArquivo.Name.Length >= 14 && DateTime.TryParseExact(infoArquivo.Name.Substring(0, 14), "yyyyMMddHHmmss",
                                    CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out dataHora))
                                {
                                    preConta.DataHoraInicioOperacaoCPU = dataHora;
                                }

                                // For names of 20 or more characters, the text after the
                                // 14-character timestamp is taken as the plate once hyphens,
                                // "os<number>" and ".txt" are removed. A tail of ABC-1234os57.txt
                                // becomes ABC1234, and it is kept only if ValidarPlacaVeiculo
                                // accepts it.
                                if (infoArquivo.Name.Length >= 20)
                                {
                                    string sufixoPlacaVeiculo = infoArquivo.Name.ToLower().Substring(14).Replace("-", "")
                                        .Replace("os" + numeroOSGerada, "").Replace(".txt", "").ToUpper();

                                    if (Util.ValidarPlacaVeiculo(sufixoPlacaVeiculo))
                                        preConta.PlacaVeiculo = sufixoPlacaVeiculo;
                                }

                                // Header fields by position: 1 name (cut to 40), 2 address (80), 5
                                // kilometrage, 8 consumer CPF/CNPJ (14), 9 employee CPF (14) and
                                // 10 subtotal discount. A header with fewer than 11 fields throws,
                                // and the catch at the end drops the whole file.
                                preConta.NomeConsumidor = Util.SubstringEx(dados[1].Trim(), 40);
                                preConta.Endereco_Consumidor = Util.SubstringEx(dados[2].Trim(), 80);
                                preConta.Kilometragem = Util.ToInt32(dados[5].Trim());
                                string cpfCliente = dados[7].Trim();
                                string cpfCnpjConsumidor = Util.SubstringEx(dados[8].Trim(), 14);
                                // The client is looked up only when the document validates as a
                                // CPF or CNPJ; otherwise the pre-account keeps neither a client
                                // nor a document.
                                if (!Util.IsNullOrEmpty(cpfCnpjConsumidor)
                                    && (Util.CPFValido(cpfCnpjConsumidor) || Util.CNPJValido(cpfCnpjConsumidor)))
                                {
                                    preConta.CPF_CNPJ_Consumidor = cpfCnpjConsumidor;
                                    preConta.Cliente = Cliente.RecuperarPorCPF_CNPJ(preConta.CPF_CNPJ_Consumidor);
                                }
                                cpfFuncionario = Util.SubstringEx(dados[9].Trim(), 14);
                                preConta.ValorDescontoSubtotal = Util.ToDouble(dados[10].Trim());
                                // Money and quantity fields arrive in hundredths: a field of 1250
                                // becomes 12.50 after the division and rounding to two places.
                                preConta.ValorDescontoSubtotal = Math.Round(preConta.ValorDescontoSubtotal / 100, 2);
                            }
                            else if (dados[0].ToLower() == "o")
                            {
                                ItemPreConta itemPreConta = new ItemPreConta();
                                itemPreConta.IntegradorPreConta = obterTipoServicoIntegradorExternoPreContas();
                                // Item numbers count only accepted items, so a rejected product
                                // leaves no gap. OrigemPreContaExterna joins OS number and item
                                // number with '|', for example 57|3, and
                                // ObterNumerosPreContasExternas later reads the part before the
                                // bar.
                                itemPreConta.NumeroItem = (short)(preConta.Itens.Count + 1);
                                itemPreConta.OrigemPreContaExterna = String.Format("{0}|{1}", numeroOSGerada, itemPreConta.NumeroItem);
                                // Item fields by position: 3 quantity, 4 unit price, 6 discount or
                                // surcharge, 7 share of the subtotal discount and 8 total, each
                                // divided by 100 and rounded to two places, so a quantity of 150
                                // becomes 1.5; field 9 equal to "c" marks the item as cancelled.
                                itemPreConta.Quantidade = Util.ToDouble(dados[3].Trim());
                                itemPreConta.Quantidade = Math.Round(itemPreConta.Quantidade / 100, 2);
                                itemPreConta.PrecoUnitario = Util.ToDouble(dados[4].Trim());
                                itemPreConta.PrecoUnitario = Math.Round(itemPreConta.PrecoUnitario / 100, 2);
                                itemPreConta.ValorDescontoAcrescimo = Util.ToDouble(dados[6].Trim());
                                itemPreConta.ValorDescontoAcrescimo = Math.Round(itemPreConta.ValorDescontoAcrescimo / 100, 2);
                                itemPreConta.ValorRateadoDescontoAcrescimoSubtotal = Util.ToDouble(dados[7].Trim());
                                itemPreConta.ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemPreConta.ValorRateadoDescontoAcrescimoSubtotal / 100, 2);
                                itemPreConta.ValorTotal = Util.ToDouble(dados[8].Trim());
                                itemPreConta.ValorTotal = Math.Round(itemPreConta.ValorTotal / 100, 2);
                                itemPreConta.Situacao = (dados[9].Trim().ToLower() == "c" ? SituacoesItemVenda.Cancelado : SituacoesItemVenda.Ativo);

                                // The attendant comes from the header's employee CPF and is set
                                // only when that value validates as a CPF.
                                if (!Util.IsNullOrTrimEmpty(cpfFuncionario) && Util.CPFValido(cpfFuncionario))
                                    itemPreConta.Atendente = Funcionario.RecuperarPorCPF(cpfFuncionario);

                                // The product code is tried first as a barcode and then as a
                                // numeric product id, the same two forms
                                // ExportarProdutosParaServicoPreContas writes out.
                                string codigoProduto = Util.SubstringEx(dados[2].Trim(), 20);
                                if (!Util.IsNullOrEmpty(codigoProduto))
                                {
                                    itemPreConta.Produto = Produto.RecuperarPorCodigoBarras(codigoProduto);
                                    if (itemPreConta.Produto == null)
                                    {
                                        int idProduto = Util.ToInt32(codigoProduto);
                                        if (idProduto > 0)
                                            itemPreConta.Produto = Produto.RecuperarPorId(idProduto);
                                    }
                                }

                                // A missing, unsaved or inactive product rejects the item. The
                                // warning header is created once per file; every rejection is
                                // counted, but only the first three codes are listed in the note.
                                if (itemPreConta.Produto == null || itemPreConta.Produto.Id == 0 || !itemPreConta.Produto.Ativo)
                                {
                                    if (avisoProcessam == null)
                                    {
                                        avisoProcessam = new StringBuilder();
                                        avisoProcessam.AppendLine(String.Format("ATENÇÃO! O(s) seguinte(s) produto(s) constam no orçamento recebido do {0}, mas não foram encontrados no sistema, portanto foram rejeitados.",
                                            ObterNomeServicoIntegradorExterno()));
                                        avisoProcessam.AppendLine();
                                    }
                                    qtdProdutoNaoEncontrados++;
                                    if (qtdProdutoNaoEncontrados <= 3)
                                        avisoProcessam.AppendLine(String.Format("Código no {0}: {1}", ObterNomeServicoIntegradorExterno(), codigoProduto));
                                }
                                else
                                {
                                    itemPreConta.PreConta = preConta;
                                    preConta.Itens.Add(itemPreConta);

                                    // The net total is recomputed from all active items after each
                                    // accepted one, so cancelled items never count. Active items
                                    // of 10.00 and 5.50 plus a cancelled 3.00 give 15.50.
                                    if (!Util.IsNullOrEmpty(preConta.Itens))
                                        preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo).Sum(p => p.ValorTotal), 2);

                                    // When the stock-location setting is "s", the item records the
                                    // stock location found for its product and attendant. The
                                    // looked-up row is then evicted, so the session stops tracking
                                    // it.
                                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Estoque_APP_Consiguir_Efetuar_Baixa_Independente_De_Local_De_Estoque) == "s")
                                    {
                                        EstoqueProdutoLocal estoqueLocaisProduto = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemPreConta.Produto, itemPreConta.Atendente);
                                        if (estoqueLocaisProduto != null && estoqueLocaisProduto.Id > 0)
                                        {
                                            if (estoqueLocaisProduto.LocalEstoque != null && estoqueLocaisProduto.LocalEstoque.Id > 0)
                                                itemPreConta.IdLocalEstoque = estoqueLocaisProduto.LocalEstoque.Id;

                                            Sistema.Sessao.Evict(estoqueLocaisProduto);
                                        }
                                    }
                                }
                            }
                        }

                        // The rejection note goes into Observacao with a closing line saying
                        // whether nothing or only the found items were imported. A file whose
                        // items were all rejected still yields a PreContaExterna with no items.
                        if (avisoProcessam != null)
                        {
                            avisoProcessam.AppendLine();
                            if (preConta.Itens == null || preConta.Itens.Count == 0)
                                avisoProcessam.AppendLine("Nenhum produto desse orçamento foi importado!");
                            else
                                avisoProcessam.AppendLine("Apenas os itens encontrados foram importados.");

                            preConta.Observacao = avisoProcessam.ToString();
                        }

                        // The full path is kept as the origin; the later import, delete and undo
                        // steps rename, move or remove the file through it.
                        preContaExterna = new PreContaExterna(preConta, obterTipoServicoIntegradorExternoPreContas(), infoArquivo.FullName, numeroOSGerada);
                        osAbertas.Add(preContaExterna);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged at Info level with the file path and exception details,
                    // and the loop goes on with the next file.
                    Util.GerarLog(TiposLog.Info, String.Format("ERRO - Erro ao tentar importar Pré Conta gerada pelo {0} ({1}) - {2}",
                        ObterNomeServicoIntegradorExterno(), infoArquivo.FullName, Util.GetExceptionDetails(ex)));
                }
            }

            return osAbertas;
        }

        /// <summary>
        /// Maps the integrator setting to the enum: 1 and 2 select the two integrators and any
        /// other value gives Nenhum. The setting is read on every call, so a change takes effect
        /// without restarting.
        /// </summary>
        private static IntegradoresPreConta obterTipoServicoIntegradorExternoPreContas()
        {
            IntegradoresPreConta tipoServico;
            int tipoIntegradorExternoPreConta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_QualServicoEstaAtivo));
            if (tipoIntegradorExternoPreConta == 1)
                tipoServico = IntegradoresPreConta.Inforlub;
            else if (tipoIntegradorExternoPreConta == 2)
                tipoServico = IntegradoresPreConta.CheckApp;
            else
                tipoServico = IntegradoresPreConta.Nenhum;

            return tipoServico;
        }

        #region Exportar clientes e produtos

        /// <summary>
        /// Writes every client returned by Cliente.RecuperarTodosParaServicoPreContas into one
        /// CLI&lt;yyyyMMddHHmmss&gt;.XML file in the data folder, after deleting earlier CLI*.XML
        /// files there. Every outcome is reported to the user; any exception is logged and shown
        /// rather than thrown to the caller.
        /// </summary>
        public static void ExportarClientesParaServicoPreContas()
        {
            try
            {
                string diretorioIntegracaoServicoPreContas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioDADOS_ArquivoExportacaoClientesETabelaPrecosAPPExterno_Diretorio_Dados);
                if (Util.IsNullOrTrimEmpty(diretorioIntegracaoServicoPreContas))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível fazer a exportação de clientes, pois não foi configurada nesta máquina a pasta de exportação de dados para o " + ObterNomeServicoIntegradorExterno(), TiposMensagem.Erro);
                    return;
                }

                StringBuilder erros = new StringBuilder();

                string prefixoArquivo = "CLI";
                string nomeArquivoFinal = prefixoArquivo + DateTime.Now.ToString("yyyyMMddHHmmss") + ".XML";
                int qtdRegistrosExportados = 0;
                if (Directory.Exists(diretorioIntegracaoServicoPreContas))
                {
                    // Old exports are deleted before the new one is built, and a file that cannot
                    // be deleted is skipped silently. If no clients are found afterwards, the
                    // folder is left with no client file at all.
                    string[] arquivos = Directory.GetFiles(diretorioIntegracaoServicoPreContas, prefixoArquivo + "*.XML");
                    foreach (string arquivo in arquivos)
                    {
                        try
                        {
                            File.Delete(arquivo);
                        }
                        catch { }
                    }
                }
                else
                    Directory.CreateDirectory(diretorioIntegracaoServicoPreContas);

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando clientes");
                List<Data.Cliente> clientes = Cliente.RecuperarTodosParaServicoPreContas();
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (Util.IsNullOrEmpty(clientes))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum cliente ativo", TiposMensagem.Aviso);
                    return;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo de exportação de clientes para o " + ObterNomeServicoIntegradorExterno());
                // If an exception is thrown after this point, the writer is closed and the partial
                // file is deleted before the error reaches the outer catch.
                System.Xml.XmlTextWriter xmlEscrita = new System.Xml.XmlTextWriter(Path.Combine(diretorioIntegracaoServicoPreContas, nomeArquivoFinal), Encoding.UTF8);
                try
                {

                xmlEscrita.Formatting = System.Xml.Formatting.Indented;

                xmlEscrita.WriteStartDocument();
                // The document is a table element holding one row per client, and each row writes
                // only the elements whose data exists.
                xmlEscrita.WriteStartElement("table");

                foreach (Data.Cliente cliente in clientes)
                {
                    xmlEscrita.WriteStartElement("row");

                    xmlEscrita.WriteElementString("NM_CONSUMIDOR", Util.SubstringEx(cliente.Nome, 50));
                    xmlEscrita.WriteElementString("FL_TIPO_PESSOA", cliente.TipoPessoa);

                    if (cliente.Fisica != null)
                    {
                        // Sex and the birthday elements are written only for clients that have a
                        // Fisica record.
                        xmlEscrita.WriteElementString("FL_SEXO", cliente.Fisica.Sexo);
                    }

                    // One phone of each type is taken, the first with type 1, 2 and 3
                    // respectively, and they are written in the order fixed, mobile, commercial.
                    Telefone telefoneFixo = cliente.Telefones.FirstOrDefault(t => t.TipoTelefone == 1);
                    Telefone telefoneComercial = cliente.Telefones.FirstOrDefault(t => t.TipoTelefone == 2);
                    Telefone telefoneCelular = cliente.Telefones.FirstOrDefault(t => t.TipoTelefone == 3);

                    if (telefoneFixo != null)
                    {
                        xmlEscrita.WriteElementString("DS_TELEFONE_FIXO", telefoneFixo.NumeroTelefone);
                    }
                    if (telefoneCelular != null)
                    {
                        xmlEscrita.WriteElementString("DS_TELEFONE_CELULAR", telefoneCelular.NumeroTelefone);
                    }
                    if (telefoneComercial != null)
                    {
                        xmlEscrita.WriteElementString("DS_TELEFONE_COMERCIAL", telefoneComercial.NumeroTelefone);
                    }

                    Email email = cliente.Emails.FirstOrDefault();
                    if (email != null)
                    {
                        xmlEscrita.WriteElementString("DS_EMAIL", Util.SubstringEx(email.EnderecoEmail, 40));
                    }

                    if (cliente.Fisica != null)
                    {
                        // A missing birth date falls back to DateTime.MinValue through
                        // GetValueOrDefault, which writes day 1 and month 1.
                        xmlEscrita.WriteElementString("NR_DIA_ANIVERSARIO", cliente.Fisica.DataNascimento.GetValueOrDefault().Day.ToString());
                        xmlEscrita.WriteElementString("NR_MES_ANIVERSARIO", cliente.Fisica.DataNascimento.GetValueOrDefault().Month.ToString());
                    }

                    // A CPF/CNPJ gets type 1 or 2 by which validator accepts it; if neither does,
                    // NR_DOCUMENTO is still written with no type. RG/IE is used only when CPF/CNPJ
                    // is empty, with type 3 for TipoPessoa J and 5 otherwise.
                    if (!Util.IsNullOrEmpty(cliente.NumeroCPFCNPJ))
                    {
                        if (Util.CPFValido(cliente.NumeroCPFCNPJ))
                        {
                            xmlEscrita.WriteElementString("ID_TIPO_DOCUMENTO", "1");
                        }
                        else if (Util.CNPJValido(cliente.NumeroCPFCNPJ))
                        {
                            xmlEscrita.WriteElementString("ID_TIPO_DOCUMENTO", "2");
                        }
                        xmlEscrita.WriteElementString("NR_DOCUMENTO", Util.SubstringEx(cliente.NumeroCPFCNPJ, 40));
                    }
                    else if (!Util.IsNullOrEmpty(cliente.NumeroRGIE))
                    {
                        if (cliente.TipoPessoa == "J")
                            xmlEscrita.WriteElementString("ID_TIPO_DOCUMENTO", "3");
                        else
                            xmlEscrita.WriteElementString("ID_TIPO_DOCUMENTO", "5");
                        xmlEscrita.WriteElementString("NR_DOCUMENTO", Util.SubstringEx(cliente.NumeroRGIE, 40));
                    }

                    if (cliente.EnderecoPrincipal != null)
                    {
                        // Address parts are cut to the lengths shown; city and state appear only
                        // when a city is linked, and country only when that city has one.
                        xmlEscrita.WriteElementString("DS_ENDERECO", Util.SubstringEx(cliente.EnderecoPrincipal.Logradouro, 40));
                        xmlEscrita.WriteElementString("NR_ENDERECO", Util.SubstringEx(cliente.EnderecoPrincipal.Numero, 6));
                        xmlEscrita.WriteElementString("DS_COMPLEMENTO_ENDERECO", Util.SubstringEx(cliente.EnderecoPrincipal.Complemento, 40));
                        xmlEscrita.WriteElementString("NM_BAIRRO", Util.SubstringEx(cliente.EnderecoPrincipal.Bairro, 40));
                        if (cliente.EnderecoPrincipal.Cidade != null)
                        {
                            xmlEscrita.WriteElementString("NM_CIDADE", Util.SubstringEx(cliente.EnderecoPrincipal.Cidade.Nome, 95));
                            xmlEscrita.WriteElementString("NM_ESTADO", cliente.EnderecoPrincipal.Cidade.UF);
                            if (cliente.EnderecoPrincipal.Cidade.Pais != null)
                                xmlEscrita.WriteElementString("NM_PAIS", Util.SubstringEx(cliente.EnderecoPrincipal.Cidade.Pais.Nome, 40));
                        }
                        xmlEscrita.WriteElementString("NR_CEP", Util.SubstringEx(cliente.EnderecoPrincipal.CEP.ToString(), 14));
                    }

                    xmlEscrita.WriteEndElement();
                    qtdRegistrosExportados++;
                }

                xmlEscrita.WriteEndElement();
                xmlEscrita.Close();
                }
                catch
                {
                    xmlEscrita.Close();
                    File.Delete(Path.Combine(diretorioIntegracaoServicoPreContas, nomeArquivoFinal));
                    throw;
                }

                // The plural suffix is added only when more than one client was written.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O arquivo de exportação de clientes para o {2} foi gerado, contendo {0} cliente{1}",
                    qtdRegistrosExportados, (qtdRegistrosExportados > 1 ? "s" : String.Empty), ObterNomeServicoIntegradorExterno()), TiposMensagem.Aviso);
            }
            catch (Exception e)
            {
                string avisoErro = String.Format("Não foi possível gerar o arquivo de exportação de clientes para o {0}.\r\n\r\nDetalhes: {1}", ObterNomeServicoIntegradorExterno(), Util.GetExceptionDetails(e));
                Util.GerarLog(TiposLog.Info, "ERRO: " + avisoErro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(avisoErro, TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Builds a fixed-width text file of all products in memory and writes it in one step, so
        /// an exception while building leaves no new file even though earlier exports were already
        /// deleted. The name is &lt;yyyyMMddHHmmss&gt;T.txt; with exportarSomentePromocionais false
        /// here, the suffix is always T and the cleanup always runs.
        /// </summary>
        public static void ExportarProdutosParaServicoPreContas()
        {
            try
            {
                string diretorioIntegracaoServicoPreContas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioDADOS_ArquivoExportacaoClientesETabelaPrecosAPPExterno_Diretorio_Dados);
                if (Util.IsNullOrTrimEmpty(diretorioIntegracaoServicoPreContas))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível fazer a exportação de produtos, pois não foi configurada nesta máquina a pasta de exportação de dados para o " + ObterNomeServicoIntegradorExterno(), TiposMensagem.Erro);
                    return;
                }

                int qtdRegistrosExportados = 0;
                bool exportarSomentePromocionais = false;

                StringBuilder linhasArquivo = new StringBuilder();

                string nomeArquivoFinal = DateTime.Now.ToString("yyyyMMddHHmmss") + (exportarSomentePromocionais ? "P" : "T") + ".txt";
                if (Directory.Exists(diretorioIntegracaoServicoPreContas))
                {
                    if (!exportarSomentePromocionais)
                    {
                        // The pattern 20*.txt matches earlier exports, whose names start with the
                        // timestamp; files that cannot be deleted are skipped.
                        string[] arquivos = Directory.GetFiles(diretorioIntegracaoServicoPreContas, "20*.txt");
                        foreach (string arquivo in arquivos)
                        {
                            try
                            {
                                File.Delete(arquivo);
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    Directory.CreateDirectory(diretorioIntegracaoServicoPreContas);
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando produtos");
                List<Data.Produto> produtos = Produto.RecuperarTodos("Id", true);
                if (Util.IsNullOrEmpty(produtos))
                {
                    // The processing status shown earlier is hidden on this path.
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram encontrados produtos ativos");
                    return;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo de exportação de produtos para o " + ObterNomeServicoIntegradorExterno());
                foreach (Data.Produto produto in produtos)
                {
                    // Each line reads P#code#description#unit#price#, with code padded to 20,
                    // description to 50 and unit to 20. PadRight only pads, so a longer value
                    // widens its field instead of being cut.
                    string linhaArquivo = "P#";
                    // The code is the first barcode when present and not blank, otherwise the
                    // product id, matching the barcode-then-id lookup used when OS files are read
                    // back.
                    string codigoProduto = (Util.IsNullOrEmpty(produto.CodigosBarras) || Util.IsNullOrTrimEmpty(produto.CodigosBarras.First().CodigoBarra)) ?
                        produto.Id.ToString() : produto.CodigosBarras.First().CodigoBarra;
                    linhaArquivo += (codigoProduto.PadRight(20, ' ') + "#");
                    linhaArquivo += (produto.Descricao.PadRight(50, ' ') + "#");
                    linhaArquivo += (produto.SiglaUnidadeMedida.PadRight(20, ' ') + "#");
                    // The cash price goes out in hundredths, zero-padded to nine digits: 12.5
                    // rounds to 12.50, times 100 gives 1250, written as 000001250.
                    linhaArquivo += (Math.Round(Math.Round(produto.PrecoVendaVista.GetValueOrDefault(), 2) * 100, 2).ToString().PadLeft(9, '0')
                        + "#");

                    linhasArquivo.AppendLine(linhaArquivo);
                    qtdRegistrosExportados++;
                }

                File.WriteAllText(Path.Combine(diretorioIntegracaoServicoPreContas, nomeArquivoFinal), linhasArquivo.ToString());
                
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O arquivo de exportação de produtos para o {2} foi gerado, contendo {0} produto{1}",
                    qtdRegistrosExportados, (qtdRegistrosExportados > 1 ? "s" : String.Empty), ObterNomeServicoIntegradorExterno()), TiposMensagem.Aviso);
            }
            catch (Exception e)
            {
                string avisoErro = String.Format("Não foi possível gerar o arquivo de exportação de produtos para o {0}.\r\n\r\nDetalhes: {1}", ObterNomeServicoIntegradorExterno(), Util.GetExceptionDetails(e));
                Util.GerarLog(TiposLog.Info, "ERRO: " + avisoErro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(avisoErro, TiposMensagem.Erro);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Rewrites, in place, a command list built for sale objects so it targets pre-account
        /// tables: each command whose object is exactly a Venda gets a converted PreConta, and each
        /// exactly an ItemVenda gets an ItemPreConta. A dictionary keyed by sale id makes the
        /// header and all its items share one PreConta instance whatever order the commands arrive
        /// in. The same list is returned.
        /// </summary>
        internal static List<ComandoBD> ConverterComandosDAOVendaParaPreConta(List<ComandoBD> comandos)
        {
            Dictionary<int, Data.PreConta> cachePreContas = new Dictionary<int, Data.PreConta>();
            foreach (ComandoBD comando in comandos)
            {
                if (comando.Objeto.GetType() == typeof(Data.Venda))
                {
                    int idVenda = (comando.Objeto as Data.Venda).Id;

                    if (cachePreContas.ContainsKey(idVenda))
                        comando.Objeto = cachePreContas[idVenda];
                    else
                    {
                        comando.Objeto = Util.ConverterTipoObjeto<Data.PreConta>(comando.Objeto);
                        cachePreContas.Add(idVenda, comando.Objeto as Data.PreConta);
                    }
                }
                else if (comando.Objeto.GetType() == typeof(ItemVenda))
                {
                    ItemVenda item = comando.Objeto as ItemVenda;
                    // An item with no sale is converted, but its PreConta link is left as the
                    // converter set it.
                    int idVenda = (item.Venda != null ? item.Venda.Id : 0);

                    comando.Objeto = Util.ConverterTipoObjeto<ItemPreConta>(comando.Objeto);
                    if (idVenda > 0)
                    {
                        // When an item's command comes before its sale's command, the PreConta is
                        // built from the item's sale and cached, so the later Venda command picks
                        // up that same instance.
                        if (cachePreContas.ContainsKey(idVenda))
                            (comando.Objeto as ItemPreConta).PreConta = cachePreContas[idVenda];
                        else
                        {
                            (comando.Objeto as ItemPreConta).PreConta = Util.ConverterTipoObjeto<Data.PreConta>(item.Venda);
                            cachePreContas.Add(idVenda, (comando.Objeto as ItemPreConta).PreConta);
                        }
                    }
                }
            }
            return comandos;
        }

        /// <summary>
        /// Loads one card by id with its pre-account through a left outer join, so a card with no
        /// pre-account still comes back.
        /// </summary>
        public static Data.FichaPreConta RecuperarFicha(int numFicha)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .Add(NHibernate.Criterion.Restrictions.IdEq(numFicha))
                .CreateAlias("this.PreConta", "PreConta", JoinType.LeftOuterJoin);

            Data.FichaPreConta ficha = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, criteria, 7);
            return ficha;
        }

        public static PDA RecuperarPDAPorId(int numeroPDA)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(PDA));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(numeroPDA));
            criteria.SetMaxResults(1);
            PDA pda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PDA>(Sistema.Sessao, criteria, 3);
            return pda;
        }

        /// <summary>
        /// Posts every item of the card's pre-account into PDV.VendaAtual, creating the sale if
        /// none exists. The card is first saved as Baixando under this terminal and set as
        /// PDV.FichaEmEdicao; each item is converted, priced, validated and sold, and an item that
        /// fails a check is skipped with a message. Returns true when at least one item was sold,
        /// leaving the card as Baixando; otherwise the card is saved back as EmAberto with terminal
        /// 0.
        /// </summary>
        public static bool EfetivarVendaPreConta(Data.FichaPreConta ficha)
        {
            if (PDV.VendaAtual == null)
                PDV.VendaAtual = new Data.Venda();

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Info, "Vai iniciar baixa da ficha " + ficha.Id);

            // Saved before any item is sold, so the card is recorded as held by this terminal for
            // the whole loop.
            ficha.Situacao = SituacoesFichaPreConta.Baixando;
            ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
            DAO.Salvar(ficha);
            PDV.FichaEmEdicao = ficha;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Info, "Marcou ficha como 'Baixando'");

            bool primeiroItemBaixado = false;
            foreach (ItemPreConta item in ficha.PreConta.Itens)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Baixando itens da pré conta");

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Vai baixar item " + item.NumeroItem);

                ItemVenda itemVenda = Util.ConverterTipoObjeto<ItemVenda>(item);
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Converteu item " + item.NumeroItem);

                // The sale item keeps the id of its pre-account source and whether it was
                // cancelled there; cancelled items are still sold and are then cancelled further
                // down.
                itemVenda.IdItemPreContaOrigem = item.Id;
                itemVenda.ItemCanceladoNaPreConta = (item.Situacao == SituacoesItemVenda.Cancelado);
                bool temPrecoEspecial = false;
                TiposDescontoAcrescimo tipoDescAcrescPrecoEspecial = TiposDescontoAcrescimo.Nenhum;
                // A special price is looked up only when the sale has a client or a special-price
                // client with an id, and it is applied only when it is positive and not flagged as
                // a discount price.
                if ((PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0) || (PDV.VendaAtual.ClientePrecoEspecial != null && PDV.VendaAtual.ClientePrecoEspecial.Id > 0))
                {
                    bool usarPrecoDesconto = false;
                    double precoEspecial = PDV.ValidarPrecoEspecial(PDV.ObterClientePrecoEspecial(PDV.VendaAtual, PDV.VendaAtual.Cliente),
                        itemVenda.Produto, itemVenda.Servico, itemVenda.Combustivel, itemVenda.PrecoUnitario, out tipoDescAcrescPrecoEspecial, false, ref usarPrecoDesconto);

                    if (!usarPrecoDesconto && precoEspecial > 0)
                    {
                        itemVenda.PrecoEspecial = precoEspecial;
                        temPrecoEspecial = true;
                    }
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Verificou preço especial");

                // The entity type follows a fixed priority: an automation fueling, then a nozzle,
                // then a service, and the product by default.
                TiposEntidadeItemVenda tipoEntidadeItemVenda = TiposEntidadeItemVenda.Produto;
                object entidade = itemVenda.Produto;
                double custoCombustivelAbastecimento = 0;
                if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
                {
                    tipoEntidadeItemVenda = TiposEntidadeItemVenda.ABASTECIMENTO;
                    entidade = new AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
                }
                else if (itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                {
                    tipoEntidadeItemVenda = TiposEntidadeItemVenda.Bico;
                    entidade = itemVenda.Bico;
                }
                else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                {
                    tipoEntidadeItemVenda = TiposEntidadeItemVenda.Servico;
                    entidade = itemVenda.Servico;
                }

                // For fuel, the current price row supplies the cost passed to the unit price
                // check; with no current price the item is skipped. The message reads the nozzle
                // from itemVenda.Bico.
                if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                {
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Info, "Vai consultar preço vigente do combustível " + itemVenda.Combustivel.Id);

                    PrecoCombustivel precoVigenteCombustivel = Combustivel.RecuperarPrecoVigente(itemVenda.Combustivel);

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Info, "Consultou preço vigente do combustível " + itemVenda.Combustivel.Id);

                    if (precoVigenteCombustivel == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nNão será possível efetivar a venda deste abastecimento" +
                            ", pois não foi encontrado preço vigente para o combustível", itemVenda.Bico.BicoFormatado, itemVenda.Combustivel.Descricao), TiposMensagem.Erro);
                        continue;
                    }
                    custoCombustivelAbastecimento = precoVigenteCombustivel.PrecoCusto.GetValueOrDefault();
                }

                string aviso;
                // Each check below returns its message through aviso; a blank message skips the
                // item with nothing shown.
                if (!PDV.ValidarEntidadeItemVenda(tipoEntidadeItemVenda, entidade, itemVenda.ModoIdentificacaoEntidadeItemVenda, out aviso))
                {
                    if (!Util.IsNullOrTrimEmpty(aviso))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(aviso);
                    continue;
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Fazendo validações do item - 1");

                // The unit price check uses the special price when one was applied, otherwise the
                // list price.
                if (!PDV.ValidarPrecoUnitarioItemVenda(tipoEntidadeItemVenda, entidade, itemVenda.PrecoEspecial > 0 ? itemVenda.PrecoEspecial : itemVenda.PrecoUnitario, custoCombustivelAbastecimento, out aviso))
                {
                    if (!Util.IsNullOrTrimEmpty(aviso))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(aviso);
                    continue;
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Fazendo validações do item - 2");

                if (!PDV.ValidarQuantidadeItemVenda(tipoEntidadeItemVenda, entidade, itemVenda.Quantidade, true, out aviso))
                {
                    if (!Util.IsNullOrTrimEmpty(aviso))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(aviso);
                    continue;
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Fazendo validações do item - 3");

                // With a special price, the total is recomputed at that price and the gap to the
                // total at the list price, made positive, becomes ValorDescontoAcrescimo with the
                // type returned by ValidarPrecoEspecial. If the two totals come out as 20.00 and
                // 18.00, the item records 2.00.
                if (temPrecoEspecial)
                {
                    double totalItemCalculadoComPrecoEspecial = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade));
                    double totalDescAcresc = Math.Round(Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade)) - totalItemCalculadoComPrecoEspecial, 2);
                    if (totalDescAcresc < 0)
                        totalDescAcresc = totalDescAcresc * -1;
                    itemVenda.ValorDescontoAcrescimo = totalDescAcresc;
                    itemVenda.TipoDescontoAcrescimo = tipoDescAcrescPrecoEspecial;
                    itemVenda.ValorTotal = totalItemCalculadoComPrecoEspecial;
                }
                if (!PDV.ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, itemVenda.ValorTotal, out aviso))
                {
                    if (!Util.IsNullOrTrimEmpty(aviso))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(aviso);
                    continue;
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Fazendo validações do item - 4");

                Venda.TratarProgramaFidelidadeInicioVenda();

                // Sells the item as a cash sale of origin ECF on the last open cash register.
                ResultadoMetodo retEfetivaVenda = PDV.VenderItem(new ItemVendaResumido(itemVenda), true, TiposVenda.Pagamento_A_Vista, TiposOrigemVenda.ECF, Sistema.UltimoCaixa);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Executou venda do item");

                if (retEfetivaVenda.Sucesso)
                {
                    primeiroItemBaixado = true;
                    if (EventoApresentarPainelItensVendidos != null)
                        EventoApresentarPainelItensVendidos();

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Info, "Atualizou painel de itens vendidos");

                    //item cancelado logo após a venda
                    if (itemVenda.Situacao == SituacoesItemVenda.Cancelado)
                    {
                        // The item just sold is taken as the last entry of the sale's items; its
                        // number is cancelled in the PDV first and then in the sale record, and if
                        // the PDV refuses, the user is asked to cancel it by hand.
                        short numeroItemVenda = PDV.VendaAtual.Itens.ElementAt(PDV.VendaAtual.Itens.Count - 1).NumeroItem;
                        if (PDV.CancelarItem(numeroItemVenda))
                        {
                            Venda.CancelarItem(PDV.VendaAtual, numeroItemVenda);
                            if (EventoApresentarPainelItensVendidos != null)
                                EventoApresentarPainelItensVendidos();
                        }
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nNão foi possível cancelar a venda do item acima. Favor cancelá-lo manualmente!", itemVenda.CodigoFiscal, itemVenda.DescricaoItem), TiposMensagem.Erro);
                    }
                }
                else if (itemVenda.Situacao == SituacoesItemVenda.Ativo)
                {
                    // A failed sale is reported only for active items; a cancelled item that could
                    // not be sold is dropped without a message.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nNão foi possível efetivar a venda do item acima.\r\n\r\nDetalhes: {2}",
                        itemVenda.CodigoFiscal, itemVenda.DescricaoItem, retEfetivaVenda.Mensagem), TiposMensagem.Erro);
                }
            }

            // The card is listed on the sale only once the sale has started, whatever the
            // individual item results were.
            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
                PDV.VendaAtual.FichasBaixadasNestaVenda.Add(ficha);

            // FichaEmEdicao is cleared on every path, before the outcome decides the card's
            // status.
            PDV.FichaEmEdicao = null;

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (!primeiroItemBaixado)
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Terminou baixa da ficha (NÃO imprimiu itens no cupom)");

                ficha.Situacao = SituacoesFichaPreConta.EmAberto;
                ficha.NumeroTerminalEditando = 0;
                DAO.Salvar(ficha);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: Nenhum item dessa ficha pôde ser baixado, portanto a ficha continua em aberto!", TiposMensagem.Informacao);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Ficha marcada como 'Em Aberto'");
            }
            else
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Terminou baixa da ficha (imprimiu itens no cupom)");
            }

            return primeiroItemBaixado;
        }

        /// <summary>
        /// Raised with no arguments after each sold item and after each immediate cancellation, so
        /// subscribers can refresh the list of sold items; callers check it for null before each
        /// raise.
        /// </summary>
        public static event DelegateEventoApresentarPainelItensVendidos EventoApresentarPainelItensVendidos;
        public delegate void DelegateEventoApresentarPainelItensVendidos();

        /// <summary>
        /// Persists the sale as a new or updated pre-account and ties the card to it as EmUso for
        /// this terminal, in one transaction on a freshly cleared session. Does nothing when either
        /// argument is null. On failure the transaction is rolled back and the exception rethrown
        /// after being written to the console.
        /// </summary>
        internal static void RegistrarInicioPreConta(Data.FichaPreConta ficha, Data.Venda venda)
        {
            if (ficha == null || venda == null)
                return;

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            // The transaction opened here is committed by FinalizarUsoTransacao(true) or rolled
            // back by FinalizarUsoTransacao(false) in the catch.
            DAO.ObterTransacao(Sistema.Sessao);
            try
            {
                Data.PreConta preConta = Util.ConverterTipoObjeto<Data.PreConta>(venda);

                ComandoBD comando = new ComandoBD(preConta, TipoComandoBD.InserirOuAtualizar);
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, comando);

                ficha.PreConta = preConta;
                ficha.Situacao = SituacoesFichaPreConta.EmUso;
                ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
                comando = new ComandoBD(ficha, TipoComandoBD.Atualizar);
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, comando);

                // The fiscal change-control record is updated inside the same transaction, before
                // the commit.
                Fiscal.AtualizarControleAlteracaoDados(Sistema.Sessao);

                DAO.FinalizarUsoTransacao(true);
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
                
                // With lazy loading on, the saved pre-account is detached from the session after
                // the commit.
                if (DAO.LazyLoad)
                    Sistema.Sessao.Evict(preConta);

                // Copying the generated id back makes the sale and pre-account share an id;
                // DesfazerBaixaPreContaExterna searches processed files by venda.Id, while
                // ImportarPreContaServicoIntegradorExterno names them after the pre-account id.
                venda.Id = preConta.Id;
            }
            catch (Exception e)
            {
                Console.WriteLine(Util.GetExceptionDetails(e));
                DAO.FinalizarUsoTransacao(false);
                throw e;
            }
        }

        /// <summary>
        /// Frees a card: status Disponivel with terminal 0, its pre-account marked
        /// TotalmenteCancelada and unlinked, and every transfer record pointing at it as
        /// destination deleted, all in one transaction. The pre-account's update command holds the
        /// object itself, so clearing ficha.PreConta afterwards does not stop it being saved.
        /// </summary>
        public static void LiberarFicha(Data.FichaPreConta ficha)
        {
            List<ComandoBD> comandosBDTransf = new List<ComandoBD>();
            ficha.Situacao = SituacoesFichaPreConta.Disponivel;
            ficha.NumeroTerminalEditando = 0;
            if (ficha.PreConta != null)
            {
                ficha.PreConta.Situacao = SituacoesVenda.TotalmenteCancelada;
                comandosBDTransf.Add(new ComandoBD(ficha.PreConta, TipoComandoBD.Atualizar));
                ficha.PreConta = null;
            }
            comandosBDTransf.Add(new ComandoBD(ficha, TipoComandoBD.Atualizar));
            PrepararExclusaoTransferenciasItensParaFicha(ficha, ref comandosBDTransf);
            DAO.ExecutarComandosTransacionados(comandosBDTransf);
        }

        /// <summary>
        /// Appends a delete command for each transfer whose destination is the card; with none, the
        /// list is left as it was.
        /// </summary>
        public static void PrepararExclusaoTransferenciasItensParaFicha(Data.FichaPreConta ficha, ref List<ComandoBD> comandosBD)
        {
            List<TransferenciaItensEntrePreContas> transferenciasDestino = Sistema.Sessao.CreateCriteria<TransferenciaItensEntrePreContas>().Add(NHibernate.Criterion.Restrictions.Eq("IdFichaDestino", ficha.Id)).List<TransferenciaItensEntrePreContas>().ToList();
            if (Util.IsNullOrEmpty(transferenciasDestino))
                return;
            foreach (TransferenciaItensEntrePreContas transferencia in transferenciasDestino)
                comandosBD.Add(new ComandoBD(transferencia, TipoComandoBD.Excluir));
        }

        #region Verificar permissão

        /// <summary>
        /// Runs the PDA entry checks in order and stops at the first failure: terminal number from
        /// 1 to 20, terminal licence, the named permission, and an open cash register after
        /// refreshing the last one. The licence failure shows no message from here.
        /// </summary>
        public static bool VerificarPermissaoAcessoPDA()
        {
            if (Sistema.NumeroTerminalPDA <= 0 || Sistema.NumeroTerminalPDA > 20)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do terminal PDA não foi configurado corretamente.\r\nExecute o assistente de configuração e informe um número válido.", TiposMensagem.Erro);
                return false;
            }

            if (!Sistema.ValidarLicencaUsoTerminal())
                return false;

            if (!Seguranca.TemPermissao("1.1.2"))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Sistema.UsuarioAtual.Login + "\r\n\r\nEsse usuário não tem permissão de acesso ao PDA", TiposMensagem.Erro);
                return false;
            }

            AtualizarDadosUltimoCaixaAberto();
            if (Sistema.UltimoCaixa == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível entrar no PDA enquanto não houver nenhum caixa aberto no PDV", TiposMensagem.Aviso);
                return false;
            }
            return true;
        }

        /// <summary>
        /// False when no PDA terminals are licensed. In the national client version only the single
        /// company id tested here passes.
        /// </summary>
        public static bool VerificarPermissaoGeracaoPreContasSaldoRemanescenteProdutos()
        {
            if (Sistema.Registro.QuantidadeTerminaisPDALicenciados <= 0)
                return false;

            if (Sistema.VersaoClientePadraoNacional && Sistema.Registro.IdEmpresa != 6496)
                return false;

            return true;
        }

        #endregion

        /// <summary>
        /// Restores a card's earlier status only while this terminal still holds it: in the PDA app
        /// the card must be EmUso, elsewhere Baixando, and in both cases NumeroTerminalEditando
        /// must be this terminal. A card taken over by another terminal or already moved on is left
        /// untouched. The terminal number is written again rather than cleared.
        /// </summary>
        public static void RetornarSituacaoFicha(Data.FichaPreConta ficha, SituacoesFichaPreConta situacaoAnteriorFicha)
        {
            if ((CacheDados.ExecutandoAplicativoPDA && ficha.Situacao == SituacoesFichaPreConta.EmUso && ficha.NumeroTerminalEditando == Sistema.NumeroTerminal)
                || (!CacheDados.ExecutandoAplicativoPDA && ficha.Situacao == SituacoesFichaPreConta.Baixando && ficha.NumeroTerminalEditando == Sistema.NumeroTerminal))
            {
                ficha.Situacao = situacaoAnteriorFicha;
                ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
                DAO.Salvar(ficha);
            }
        }

        /// <summary>
        /// Loads open cards with the raw SQL query on a cleared session, turns them into generic
        /// list entries and returns them newest first. With extra logging on, the elapsed time is
        /// logged in seconds with three decimals.
        /// </summary>
        public static List<LancamentoGenerico> RecuperarFichasPreContaAbertas()
        {
            DateTime inicio = DateTime.Now;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando fichas abertas");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            List<Data.FichaPreConta> fichas = recuperarFichasPreContaAbertasSelectDireto();

            ListaLancamentosGenericos lancamentos = new ListaLancamentosGenericos();
            lancamentos.AdicionarListaFichasPreConta(fichas);
            List<LancamentoGenerico> listaFicha = lancamentos.OrderByDescending(l => l.DataHora).ToList();

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            DateTime fim = DateTime.Now;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Info, "Acionada tela de consulta de fichas abertas. Tempo de recuperação dos dados (em segundos): " + (fim - inicio).TotalSeconds.ToString("0.000"));

            return listaFicha;
        }

        private static List<Data.FichaPreConta> recuperarFichasPreContaAbertasSelectDireto()
        {
            // Selects each pre-account joined to a card whose status is EmAberto or EmUso, with
            // optional client, conveniado and walk-in client. The enum values are formatted into
            // the SQL as numbers. The mapping below reads columns by position, so reordering this
            // select list breaks it.
            string sqlFichasConsumoAbertas = String.Format(@"
                select
	                v.dat_hor_inicio_pre_conta_cpu,
	                v.situacao situacaoPreConta,
	                v.val_total_liquido,
	                cli.codigo as codigoCliente,
	                cli.nome as nomeCliente,
	                conv.codigo as codigoConveniado,
	                conv.nome as nomeConveniado,
	                v.placa,
	                v.marca,
	                v.pre_conta_id,
	                cli.pessoa_id as clienteId,
	                conv.pessoa_id as conveniadoId,
	                cliAv.cliente_avulso_id,
	                cliAv.nome as nomeCliAv,
	                v.Motorista,
	                v.KM,
	                f.ficha_pre_conta_id,
	                f.codigo_barras,
	                f.situacao,
	                f.RESERVADA_INTEGR_EXTERNO,
	                v.OBSERVACAO,
	                v.NUM_DOCUMENTO_INTEGRADOR,
	                f.RESERVADA_SALDO_REMANESC
                from pre_conta v
                inner join ficha_pre_conta f on (f.pre_conta_id = v.pre_conta_id and (f.situacao = {0} OR f.situacao = {1}))
                left join pessoa cli on v.pessoa_id = cli.pessoa_id
                left join pessoa conv on v.conveniado_id = conv.pessoa_id
                left join cliente_avulso cliAv on cliAv.cliente_avulso_id = v.cliente_avulso_id
                ", (short)SituacoesFichaPreConta.EmAberto, (short)SituacoesFichaPreConta.EmUso);


            IList conResult = Sistema.Sessao.CreateSQLQuery(sqlFichasConsumoAbertas).List();

            List<Data.FichaPreConta> fichasConsumoAbertas = new List<Data.FichaPreConta>();
            foreach (object[] registro in conResult)
            {
                Data.PreConta preConta = new Data.PreConta();
                // Values are read with 'as' casts, so a column whose provider type differs from
                // the expected one yields null and then 0 instead of an error; a status returned
                // as int rather than short, for example, would read as 0.
                preConta.DataHoraInicioOperacaoCPU = (registro[0] as DateTime?).GetValueOrDefault();
                preConta.SituacaoNumerica = (registro[1] as short?).GetValueOrDefault();
                preConta.ValorTotalLiquido = (registro[2] as double?).GetValueOrDefault();

                // Related entities are created as bare objects carrying only id, code and name,
                // and only when the id column is positive.
                int idCliente = (registro[10] as int?).GetValueOrDefault();
                if (idCliente > 0)
                {
                    preConta.Cliente = new Data.Cliente() { Id = idCliente };
                    preConta.Cliente.Codigo = (registro[3] as int?).GetValueOrDefault();
                    preConta.Cliente.Nome = registro[4] as String;
                }

                int idConveniado = (registro[11] as int?).GetValueOrDefault();
                if (idConveniado > 0)
                {
                    preConta.Conveniado = new Conveniado() { Id = idConveniado };
                    preConta.Conveniado.Codigo = (registro[5] as int?).GetValueOrDefault();
                    preConta.Conveniado.Nome = registro[6] as String;
                }

                preConta.PlacaVeiculo = registro[7] as String;
                preConta.MarcaVeiculo = registro[8] as String;
                preConta.Motorista = registro[14] as String;
                preConta.Kilometragem = (registro[15] as int?).GetValueOrDefault();
                preConta.Id = (registro[9] as int?).GetValueOrDefault();

                int idClienteAvulso = (registro[12] as int?).GetValueOrDefault();
                if (idClienteAvulso > 0)
                {
                    preConta.ClienteAvulso = new ClienteAvulso();
                    preConta.ClienteAvulso.Id = idClienteAvulso;
                    preConta.ClienteAvulso.Nome = registro[13] as String;
                }

                Data.FichaPreConta ficha = new Data.FichaPreConta();
                ficha.Id = (registro[16] as int?).GetValueOrDefault();
                ficha.CodigoBarras = registro[17] as String;
                ficha.SituacaoNumerica = (registro[18] as short?).GetValueOrDefault();
                // The reserved-for-remaining-balance flag is true only when the column equals 1.
                ficha.ReservadaParaSaldoRemanescente = (registro[22] as short?).GetValueOrDefault() == 1;
                ficha.PreConta = preConta;
                ficha.PreConta.Observacao = registro[20] as String;

                fichasConsumoAbertas.Add(ficha);
            }
            return fichasConsumoAbertas;
        }

        /// <summary>
        /// Loads a pre-account's items with raw SQL, building bare product, service and fuel
        /// objects from the joined columns, and returns them in an ordered set. The query has no
        /// ORDER BY, so the set keeps whatever order the database returns.
        /// </summary>
        public static OrderedSet<ItemPreConta> RecuperarItensPreContaSelectDireto(int idPreConta)
        {
            string sqlItensPreConta = String.Format(@"
                select
                iv.numero_item,
                iv.produto_id,
                p.descricao as descrProd,
                p.und_venda as UnidMedProd,
                iv.servico_id,
                s.descricao as descrServ,
                iv.combustivel_id,
                c.descricao as descrComb,
                tc.tipo_combustivel_id,
                tc.und_medida as UnidMedTipoComb,
                iv.qtde,
                iv.prc_unitario,
                iv.tipo_desc_acres,
                iv.val_desc_acres_total,
                iv.val_total,
                iv.situacao,
                iv.item_pre_conta_id,
                iv.origem_pre_conta_externa,
                iv.val_iss_retido
                from
                item_pre_conta iv
                left join produto p on iv.produto_id = p.produto_id
                left join servico s on iv.servico_id = s.servico_id
                left join combustivel c on iv.combustivel_id = c.combustivel_id
                left join tipo_combustivel tc on c.tipo_combustivel_id = tc.tipo_combustivel_id
                where iv.pre_conta_id = " + idPreConta.ToString());

            IList conResult = Sistema.Sessao.CreateSQLQuery(sqlItensPreConta).List();

            OrderedSet<ItemPreConta> itensConta = new OrderedSet<ItemPreConta>();

            foreach (object[] registro in conResult)
            {
                ItemPreConta item = new ItemPreConta();
                // Unlike the card query, this mapping uses direct nullable casts, which throw
                // InvalidCastException when the provider returns another numeric type for a
                // column.
                item.NumeroItem = ((short?)registro[0]).GetValueOrDefault();
                int idProduto = ((int?)registro[1]).GetValueOrDefault();
                if (idProduto > 0)
                {
                    item.Produto = new Data.Produto() { Id = idProduto };
                    item.Produto.Descricao = registro[2] as String;
                    item.Produto.UnidadeVenda = (int?)registro[3];
                }

                int idServico = ((int?)registro[4]).GetValueOrDefault();
                if (idServico > 0)
                {
                    item.Servico = new Servico() { Id = idServico };
                    item.Servico.Descricao = registro[5] as String;
                }

                int idCombustivel = ((int?)registro[6]).GetValueOrDefault();
                if (idCombustivel > 0)
                {
                    item.Combustivel = new Data.Combustivel() { Id = idCombustivel };
                    item.Combustivel.Descricao = registro[7] as String;
                    int idTipo = ((int?)registro[8]).GetValueOrDefault();
                    if (idTipo > 0)
                    {
                        item.Combustivel.Tipo = new TipoCombustivel() { Id = idTipo };
                        item.Combustivel.Tipo.Descricao = registro[9] as String;
                    }
                }

                item.Quantidade = ((double?)registro[10]).GetValueOrDefault();
                item.PrecoUnitario = ((double?)registro[11]).GetValueOrDefault();
                // The discount type is cast straight from the stored short to the enum, with 0
                // when the column is null.
                item.TipoDescontoAcrescimo = (TiposDescontoAcrescimo)((short?)registro[12]).GetValueOrDefault();
                item.ValorDescontoAcrescimo = ((double?)registro[13]).GetValueOrDefault();
                item.ValorTotal = ((double?)registro[14]).GetValueOrDefault();
                item.SituacaoNumerica = ((short?)registro[15]).GetValueOrDefault();
                item.Id = ((int?)registro[16]).GetValueOrDefault();
                item.OrigemPreContaExterna = registro[17] as String;
                item.ValorISSRetido = ((double?)registro[18]).GetValueOrDefault();

                itensConta.Add(item);
            }
            return itensConta;
        }

        /// <summary>
        /// Returns the display name for integrator setting 1 or 2, or a generic description for any
        /// other value; the setting is read on each call, and the result is used in the user
        /// messages and logs of this class.
        /// </summary>
        public static String ObterNomeServicoIntegradorExterno()
        {
            string descricaoServico = "externo de geração de pré contas";
            int tipoIntegradorExternoPreConta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_QualServicoEstaAtivo));
            if (tipoIntegradorExternoPreConta == 1)
                descricaoServico = "Inforlub";
            else if (tipoIntegradorExternoPreConta == 2)
                descricaoServico = "CheckApp";

            return descricaoServico;
        }

        #region Transferência de Itens Entre Ficha/Pré-conta

        /// <summary>
        /// Resets reserved stock to zero for every product that no active item of an EmEdicao
        /// pre-account on a non-Disponivel card still uses. When the stock-location setting is "s",
        /// a second statement does the same per stock location, matching the item's location.
        /// Affected row counts are logged when extra logging is on.
        /// </summary>
        public static void LiberarEstoquesReservadosIndevidamenteParaPreContas()
        {
            // The subquery lists products still used by such items. Its produto_id is not null
            // filter keeps NULL out of the NOT IN list, because one NULL there would make NOT IN
            // match no rows and release nothing.
            string sql = String.Format(@"
                UPDATE ESTOQUE_PRODUTO ep
                SET ep.quantidade_reservada = 0
                WHERE
                ep.quantidade_reservada <> 0.000
                and ep.produto_id NOT IN
                (
                select
                distinct
                ipc.produto_id
                from item_pre_conta ipc
                inner join pre_conta pc on (ipc.pre_conta_id = pc.pre_conta_id and pc.situacao = {0})
                inner join ficha_pre_conta fpc on (pc.pre_conta_id = fpc.pre_conta_id and fpc.situacao <> {1})
                where ipc.produto_id is not null
                and ipc.situacao = {2}
                )",
                (short)SituacoesVenda.EmEdicao, (short)SituacoesFichaPreConta.Disponivel, (short)SituacoesItemVenda.Ativo
            );

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Info, "Liberando estoques de produtos reservados indevidamente para pré contas (estoque geral)");

            // The returned count of affected rows is used only in the log line below.
            int linhasAfetadas = DAO.ExecutarSQL(sql);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Info, "Concluiu liberação de estoques de produtos reservados indevidamente para pré contas (estoque geral). Linhas afetadas: " + linhasAfetadas);

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Estoque_APP_Consiguir_Efetuar_Baixa_Independente_De_Local_De_Estoque) == "s")
            {
                string sql_LocEstProdPorTerminalEAtendente = String.Format(@"
                UPDATE local_estoque_produto lep
                SET lep.qtde_reservada = 0
                WHERE
                lep.qtde_reservada <> 0.000
                and lep.produto_id NOT IN
                (
                select
                distinct
                ipc.produto_id
                from item_pre_conta ipc
                inner join pre_conta pc on (ipc.pre_conta_id = pc.pre_conta_id and pc.situacao = {0})
                inner join ficha_pre_conta fpc on (pc.pre_conta_id = fpc.pre_conta_id and fpc.situacao <> {1})
                where ipc.produto_id is not null
                and ipc.situacao = {2}
                and ipc.local_estoque_id = lep.local_estoque_id
                )",
                    (short)SituacoesVenda.EmEdicao, (short)SituacoesFichaPreConta.Disponivel, (short)SituacoesItemVenda.Ativo
                );

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Liberando estoques de produtos reservados indevidamente para pré contas (local de estoque)");

                linhasAfetadas = DAO.ExecutarSQL(sql_LocEstProdPorTerminalEAtendente);
                
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, "Concluiu liberação de estoques de produtos reservados indevidamente para pré contas (local de estoque). Linhas afetadas: " + linhasAfetadas);
            }
        }

        /// <summary>
        /// In the PDA app, frees cards held by this terminal, orphaned stock reservations and
        /// fueling reservations; elsewhere only the cards, and only when any cards are registered.
        /// </summary>
        public static void LiberarReservasIndevidasParaPreContas()
        {
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Liberando reservas das pré contas");

                FichaPreConta.LiberarFichasPresasAEsteTerminal();
                LiberarEstoquesReservadosIndevidamenteParaPreContas();
                Abastecimento.LiberarAbastecimentosReservadosIndevidamenteParaPreContas();

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            else
            {
                if (Sistema.ExistemFichasCadastradas)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Liberando reservas das pré contas");
                    FichaPreConta.LiberarFichasPresasAEsteTerminal();

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }
        }

        /// <summary>
        /// int.MinValue marks that the cash register table has never been counted, which forces the
        /// first refresh.
        /// </summary>
        static int qtdLinhasTabelaCaixaUltimaVerificacao = int.MinValue;
        /// <summary>
        /// Reloads Sistema.UltimoCaixa only when none is loaded, on the first call, or when the
        /// cash register table has gained rows since the last count; otherwise it costs one count
        /// query. With a stored count of 10, a count of 11 reloads and a count of 10 does not.
        /// </summary>
        public static void AtualizarDadosUltimoCaixaAberto()
        {
            bool atualizar = false;
            int qtdLinhasTabelaCaixa = 0;
            if (Sistema.UltimoCaixa == null || qtdLinhasTabelaCaixaUltimaVerificacao < 0)
            {
                atualizar = true;
            }
            else
            {
                qtdLinhasTabelaCaixa = Caixa.ObterQtdLinhasTabelaCaixa();
                if (qtdLinhasTabelaCaixa > qtdLinhasTabelaCaixaUltimaVerificacao)
                    atualizar = true;
            }

            if (atualizar)
            {
                Sistema.UltimoCaixa = Caixa.RecuperarUltimoCaixa(Sistema.Sessao);
                // On the forced paths the count has not been taken yet, so it is read after the
                // reload to set the baseline.
                if (qtdLinhasTabelaCaixa <= 0)
                    qtdLinhasTabelaCaixa = Caixa.ObterQtdLinhasTabelaCaixa();
                qtdLinhasTabelaCaixaUltimaVerificacao = qtdLinhasTabelaCaixa;
            }
        }

        /// <summary>
        /// Moves selected active items from one card to another through a chain of prompts: source
        /// card, item grid, destination card. temItensEAvisouQueNaoTemItens stays true while the
        /// flow may continue and turns false on any cancel, empty selection, same card or blocked
        /// item, after which nothing is written. All database changes run in one transaction at the
        /// end, and both cards get their earlier status back on every path.
        /// </summary>
        public static void TransferirItensEntrePreContas()
        {
            RetornoComunicacaoUsuario retCU = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Transferência de Itens Entre Contas",
                "Número da conta (ficha) de origem", 1, 20, true, false, null, (int)TiposSolicitacaoDado.Texto);
            if (retCU.Resultado != TiposRetornoComunicacaoUsuario.OK)
                return;

            SituacoesFichaPreConta situacaoAnteriorFichaOrigem;
            // The out parameter receives the card's status before this call, which
            // RetornarSituacaoFicha restores at the end.
            Data.FichaPreConta fichaOrigem = FichaPreConta.RecuperarValidarFicha(retCU.Conteudo as string, true, out situacaoAnteriorFichaOrigem);
            if (fichaOrigem == null)
                return;

            Data.FichaPreConta fichaDestino = null;
            SituacoesFichaPreConta situacaoAnteriorFichaDestino = SituacoesFichaPreConta.EmAberto;

            bool temItensEAvisouQueNaoTemItens = true;
            List<ItemPreConta> itensDisponiveis = new List<ItemPreConta>();

            // Only active items are offered; a card with none shows a message and ends the flow.
            if (fichaOrigem.PreConta != null && !Util.IsNullOrEmpty(fichaOrigem.PreConta.Itens))
            {
                foreach (ItemPreConta itemPreConta in fichaOrigem.PreConta.Itens)
                {
                    if (itemPreConta.Situacao == SituacoesItemVenda.Ativo)
                        itensDisponiveis.Add(itemPreConta);
                }
            }

            if (itensDisponiveis.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Conta {0}\r\n\r\nEssa conta não possui itens válidos que possam ser transferidos.", fichaOrigem.Id), TiposMensagem.Informacao);
                temItensEAvisouQueNaoTemItens = false;
            }

            List<ItemPreConta> itensTransferir = null;
            if (temItensEAvisouQueNaoTemItens)
            {
                List<ColunaGridSelecao> colunasGridSelecao = new List<ColunaGridSelecao>();
                colunasGridSelecao.Add(new ColunaGridSelecao("NumeroItem", "#", 25, TiposCampoPesquisa.Numerico));
                colunasGridSelecao.Add(new ColunaGridSelecao("CodigoFiscal", "Código", 70, TiposCampoPesquisa.Numerico));
                colunasGridSelecao.Add(new ColunaGridSelecao("DescricaoItem", "Descrição", 280, TiposCampoPesquisa.Texto));
                colunasGridSelecao.Add(new ColunaGridSelecao("Quantidade", "Qtd", 60, TiposCampoPesquisa.Numerico, 3));

                retCU = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Transferência de Itens Entre Contas", colunasGridSelecao, itensDisponiveis,
                    String.Format("Conta {0}\r\nSelecione os itens a serem transferidos para outra conta", fichaOrigem.Id), true);

                // The grid returns the chosen rows as IList<object>, which are cast back to items.
                if (retCU.Resultado == TiposRetornoComunicacaoUsuario.OK)
                    itensTransferir = (retCU.Conteudo as IList<object>).Cast<ItemPreConta>().ToList();
                else
                    temItensEAvisouQueNaoTemItens = false;
            }

            // An OK with nothing chosen ends the flow like a cancel, with its own message.
            if (temItensEAvisouQueNaoTemItens && Util.IsNullOrEmpty(itensTransferir))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum item foi selecionado para a transferência", TiposMensagem.Informacao);
                temItensEAvisouQueNaoTemItens = false;
            }

            if (temItensEAvisouQueNaoTemItens)
            {
                retCU = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Transferência de Itens Entre Contas",
                    "Número da conta (ficha) de destino", 1, 20, true, false, null, (int)TiposSolicitacaoDado.Texto);
                if (retCU.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    fichaDestino = FichaPreConta.RecuperarValidarFicha(retCU.Conteudo as string, true, out situacaoAnteriorFichaDestino);

                    if (fichaDestino == null)
                        temItensEAvisouQueNaoTemItens = false;
                    else if (fichaOrigem.Id == fichaDestino.Id)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A conta de destino não pode ser a mesma conta de origem", TiposMensagem.Aviso);
                        temItensEAvisouQueNaoTemItens = false;
                    }
                }
                else
                    temItensEAvisouQueNaoTemItens = false;
            }

            if (temItensEAvisouQueNaoTemItens)
            {
                List<ComandoBD> comandosBDTransf = new List<ComandoBD>();

                foreach (ItemPreConta itemTransferir in itensTransferir)
                {
                    // An item with a special price may only go to a card whose pre-account belongs
                    // to the same client as the source; when the source has no client the rule
                    // does not apply. One blocked item ends the transfer before any command runs,
                    // with singular or plural wording by selection size.
                    if (itemTransferir.PrecoEspecial > 0 && fichaOrigem.PreConta.Cliente != null && fichaOrigem.PreConta.Cliente.Id > 0 &&
                        (fichaDestino.PreConta == null || fichaDestino.PreConta.Cliente == null || fichaDestino.PreConta.Cliente.Id != fichaOrigem.PreConta.Cliente.Id))
                    {
                        if (itensTransferir.Count > 1)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Pelo menos um dos itens selecionados possui um preço especial, portanto só pode ser transferido para outra conta do mesmo cliente.\r\n\r\nA transferência dos itens não foi realizada!", TiposMensagem.Informacao);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O item selecionado possui um preço especial, portanto só pode ser transferido para outra conta do mesmo cliente.\r\n\r\nA transferência não foi realizada!", TiposMensagem.Informacao);

                        temItensEAvisouQueNaoTemItens = false;
                        break;
                    }

                    fichaOrigem.PreConta.Itens.Remove(itemTransferir);
                    // Both totals move by the item's ValorTotal and are rounded to two places: a
                    // source of 50.00 losing an item of 12.30 drops to 37.70.
                    fichaOrigem.PreConta.ValorTotalLiquido = Math.Round(fichaOrigem.PreConta.ValorTotalLiquido - itemTransferir.ValorTotal, 2);
                    // The first source card is kept, so an item moved twice still reports where it
                    // started.
                    if (itemTransferir.IdFichaOrigemTransferencia <= 0)
                        itemTransferir.IdFichaOrigemTransferencia = fichaOrigem.Id;

                    // A destination card with no pre-account gets a new one in EmEdicao with the
                    // source's responsible employee, and the card becomes EmAberto; this happens
                    // once, since later items find the pre-account already set.
                    if (fichaDestino.PreConta == null)
                    {
                        fichaDestino.PreConta = new Data.PreConta();
                        fichaDestino.PreConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                        fichaDestino.PreConta.Situacao = SituacoesVenda.EmEdicao;
                        fichaDestino.PreConta.FuncionarioResponsavel = fichaOrigem.PreConta.FuncionarioResponsavel;
                        fichaDestino.Situacao = SituacoesFichaPreConta.EmAberto;

                        comandosBDTransf.Add(new ComandoBD(fichaDestino, TipoComandoBD.Atualizar));
                    }

                    itemTransferir.PreConta = fichaDestino.PreConta;
                    // Numbering continues after the destination's highest item number, so moved
                    // items are numbered from the end.
                    itemTransferir.NumeroItem = (short)(fichaDestino.PreConta.Itens.Select(i => (int)i.NumeroItem).DefaultIfEmpty(0).Max() + 1);
                    fichaDestino.PreConta.Itens.Add(itemTransferir);
                    fichaDestino.PreConta.ValorTotalLiquido = Math.Round(fichaDestino.PreConta.ValorTotalLiquido + itemTransferir.ValorTotal, 2);

                    comandosBDTransf.Add(new ComandoBD(itemTransferir, TipoComandoBD.Atualizar));

                    TransferenciaItensEntrePreContas transferencia = new TransferenciaItensEntrePreContas();
                    transferencia.IdFichaOrigem = fichaOrigem.Id;
                    transferencia.IdFichaDestino = fichaDestino.Id;
                    transferencia.ItemTransferido = itemTransferir;
                    transferencia.DataHoraTransferencia = DateTime.Now;
                    // Each move is logged as a transfer record, which the transfer report reads
                    // and LiberarFicha deletes.
                    comandosBDTransf.Add(new ComandoBD(transferencia, TipoComandoBD.Inserir));
                }

                // Only a loop that finished without a blocked item reaches the database.
                if (temItensEAvisouQueNaoTemItens)
                {
                    //copia data hora da fichaOrigem pra fichaDestino se a data dela for anterior
                    if (fichaOrigem.PreConta.DataHoraInicioOperacaoCPU < fichaDestino.PreConta.DataHoraInicioOperacaoCPU)
                        fichaDestino.PreConta.DataHoraInicioOperacaoCPU = fichaOrigem.PreConta.DataHoraInicioOperacaoCPU;

                    comandosBDTransf.Add(new ComandoBD(fichaOrigem.PreConta, TipoComandoBD.Atualizar));
                    // The destination uses InserirOuAtualizar because its pre-account may have
                    // been created in this call.
                    comandosBDTransf.Add(new ComandoBD(fichaDestino.PreConta, TipoComandoBD.InserirOuAtualizar));

                    DAO.ExecutarComandosTransacionados(comandosBDTransf);

                    // In the national client version each moved item is then saved again with a
                    // hash computed from its new state, outside the transaction.
                    if (Sistema.VersaoClientePadraoNacional)
                        foreach (ItemPreConta itemPreConta in itensTransferir)
                        {
                            itemPreConta.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemPreConta);
                            DAO.Salvar(itemPreConta);
                        }
                }
            }

            // Runs on every path, including cancellation, so a card taken by RecuperarValidarFicha
            // is handed back.
            RetornarSituacaoFicha(fichaOrigem, situacaoAnteriorFichaOrigem);

            if (fichaDestino != null)
                RetornarSituacaoFicha(fichaDestino, situacaoAnteriorFichaDestino);

            if (temItensEAvisouQueNaoTemItens)
            {
                // True means more than one item, which picks the plural wording.
                bool temUmItem = itensTransferir.Count > 1 ? true : false;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("A transferência do{0} ite{1} foi realizada.", temUmItem ? "s" : String.Empty, temUmItem ? "ns" : "m"), TiposMensagem.Aviso);
            }
        }

        /// <summary>
        /// Returns the transfer records whose destination is a currently open card, oldest first.
        /// </summary>
        public static List<TransferenciaItensEntrePreContas> RecuperarTransferenciasItensParaPreContasAindaAbertas()
        {
            List<Data.FichaPreConta> fichasConsumoAbertas = recuperarFichasPreContaAbertasSelectDireto();

            List<TransferenciaItensEntrePreContas> transferencias = Sistema.Sessao.CreateCriteria<TransferenciaItensEntrePreContas>().Add(NHibernate.Criterion.Restrictions.In("IdFichaDestino", fichasConsumoAbertas.Select(f => f.Id).ToList())).AddOrder(new NHibernate.Criterion.Order("DataHoraTransferencia", true)).List<TransferenciaItensEntrePreContas>().ToList<TransferenciaItensEntrePreContas>();

            return transferencias;
        }

        /// <summary>
        /// Prints one line per transfer into an open card on the ECF gerencial report, or shows a
        /// message when there are none.
        /// </summary>
        public static void ImprimirRelatorioGerencialTransferenciasItensEntreContas()
        {
            List<TransferenciaItensEntrePreContas> transferencias = RecuperarTransferenciasItensParaPreContasAindaAbertas();
            if (Util.IsNullOrEmpty(transferencias))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum item foi transferido para as contas atualmente abertas", TiposMensagem.Aviso);
                return;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de transferência de itens");
            // The printer's column count drives every width in this report.
            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sb = new StringBuilder();
            string textoFicha = "Conta";
            sb.AppendLine(String.Format("{0}   {0}", textoFicha.PadRight(5)));
            // The header pads between Produto and Qtd with columns minus 32 spaces to line up with
            // the rows below.
            sb.AppendLine(String.Format("Origem  Dest. Produto{0}Qtd   Preço", new String(' ', numeroColunasImpressao - 32)));
            foreach (TransferenciaItensEntrePreContas transferencia in transferencias)
            {
                bool combustivel = (transferencia.ItemTransferido.Combustivel != null && transferencia.ItemTransferido.Combustivel.Id > 0);

                string descrItem = String.Format("{0}-{1}", transferencia.ItemTransferido.CodigoFiscal, transferencia.ItemTransferido.DescricaoItem);
                // Fuel or fractional quantities use three decimals and others the plain number;
                // the text is cut to 7 and padded to at least 3. Prices use three decimals for
                // fuel or more than two decimal places, otherwise two, padded to 7.
                string qtdItem = Util.SubstringEx(combustivel || transferencia.ItemTransferido.Quantidade != Util.TruncarValor(transferencia.ItemTransferido.Quantidade, 0)
                    ? transferencia.ItemTransferido.Quantidade.ToString("0.000") : transferencia.ItemTransferido.Quantidade.ToString(), 7).PadLeft(3);
                string precoItem = Util.SubstringEx(combustivel || transferencia.ItemTransferido.PrecoUnitario != Util.TruncarValor(transferencia.ItemTransferido.PrecoUnitario, 2)
                    ? transferencia.ItemTransferido.PrecoUnitario.ToString("0.000") : transferencia.ItemTransferido.PrecoUnitario.ToString("0.00"), 7).PadLeft(7);
                // Each row is origin (6), destination (6), description, quantity and price joined
                // by four spaces, 23 fixed characters plus description and quantity, so the
                // description gets what is left. At 48 columns with a quantity of "  2" it gets 22
                // characters.
                int qtdMaximaEspacosDescrItem = numeroColunasImpressao - 23 - qtdItem.Length;
                sb.AppendLine(Util.SubstringEx(String.Format("{0} {1} {2} {3} {4}", Util.SubstringEx(transferencia.IdFichaOrigem.ToString(), 6).PadLeft(6), Util.SubstringEx(transferencia.IdFichaDestino.ToString(), 6).PadLeft(6), Util.SubstringEx(descrItem, qtdMaximaEspacosDescrItem).PadRight(qtdMaximaEspacosDescrItem), qtdItem, precoItem), numeroColunasImpressao, true));
            }

            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTransferenciaItensEntreContas, sb.ToString());
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        #endregion

        /// <summary>
        /// Prints all open cards that have a saved pre-account with items, oldest first, as one
        /// gerencial report built from the compact conference text; nothing is printed when no card
        /// qualifies.
        /// </summary>
        public static void ImprimirRelatorioGerencialContasAbertas()
        {
            List<Data.FichaPreConta> fichasConsumoAbertas = FichaPreConta.RecuperarFichasConsumoAberto();
            if (Util.IsNullOrEmpty(fichasConsumoAbertas))
                return;

            fichasConsumoAbertas = fichasConsumoAbertas.Where(f => f.PreConta != null && f.PreConta.Id > 0).ToList();
            if (Util.IsNullOrEmpty(fichasConsumoAbertas))
                return;

            fichasConsumoAbertas = ordenarFichasPorDataHoraAbertura(fichasConsumoAbertas);

            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            string textoCrForaDoLooping = String.Empty;

            foreach (Data.FichaPreConta fichaAberta in fichasConsumoAbertas)
            {
                if (fichaAberta.PreConta != null && !Util.IsNullOrEmpty(fichaAberta.PreConta.Itens))
                {
                    // The blank-line separator goes only between card blocks, never before the
                    // first.
                    if (!Util.IsNullOrTrimEmpty(textoCrForaDoLooping))
                        textoCrForaDoLooping += "\r\n\r\n";

                    textoCrForaDoLooping += gerarTextoRelatorioConferenciaConta(fichaAberta, true);
                }
            }

            if (Util.IsNullOrTrimEmpty(textoCrForaDoLooping))
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de contas abertas");

            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialContasAbertas, textoCrForaDoLooping);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        private static List<Data.FichaPreConta> ordenarFichasPorDataHoraAbertura(List<Data.FichaPreConta> fichas)
        {
            // Orders by pre-account start time, oldest first; every card passed here must have a
            // pre-account.
            return fichas.OrderBy(f => f.PreConta.DataHoraInicioOperacaoCPU).ToList();
        }

        /// <summary>
        /// Prints the full conference text for one card; when the print succeeds, the last ECF
        /// document saved is recorded on the pre-account and saved. An empty text prints nothing.
        /// </summary>
        public static void ImprimirRelatorioConferenciaConta(Data.FichaPreConta fichaPreConta)
        {
            string textoCrForaDoLooping = gerarTextoRelatorioConferenciaConta(fichaPreConta, false);

            if (!Util.IsNullOrTrimEmpty(textoCrForaDoLooping))
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo conferência de conta");

                if (ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialConferenciaConta, textoCrForaDoLooping))
                {
                    fichaPreConta.PreConta.RelatorioConferenciaPreConta = Sistema.UltimoRegistroDocumentoECFSalvo;
                    DAO.Salvar(fichaPreConta.PreConta);
                }

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Builds a card's conference text only when the card has a pre-account in EmEdicao,
        /// returning an empty string otherwise. The full form adds banners, app version, attendant,
        /// note, terminal and id; the compact form for the open-accounts report keeps only card and
        /// date.
        /// </summary>
        private static string gerarTextoRelatorioConferenciaConta(Data.FichaPreConta fichaPreConta, bool textoParaRelatorioContasAbertas)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbProt;

            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            // The description column starts at columns minus 31, the width taken by the other
            // fields of an item line.
            int tamanhoInicialTextoLinhaComum = numeroColunasImpressao - 31;
            int tamanhoDescricaoItemAtual;
            int tamanhoQtdeUnMedida = 3;
            int tamanhoTextoInteiroItemAtual;
            string valorQtdeStr, valorPrecoStr, linhaTransferenciaStr = "";
            double totalItensNaConta = 0, valoresDescontosExibidos = 0, valoresAcrescimosExibidos = 0;
            if (fichaPreConta != null && fichaPreConta.PreConta != null && fichaPreConta.PreConta.Situacao == SituacoesVenda.EmEdicao)
            {
                if (!textoParaRelatorioContasAbertas)
                {
                    sb.AppendLine(Util.CentralizarTexto("AGUARDE A EMISSAO DO CUPOM FISCAL", numeroColunasImpressao));
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto("FECHAMENTO DE CONTA", numeroColunasImpressao));
                    sb.AppendLine(Util.CentralizarTexto("== EXTRATO PARA SIMPLES CONFERENCIA ==", numeroColunasImpressao));
                }
                sb.AppendLine(new String('-', numeroColunasImpressao));
                if (textoParaRelatorioContasAbertas)
                {
                    sb.AppendLine(Util.FormatarTextoImpressao("Conta: " + fichaPreConta.Id, FormatacoesTextoImpressao.EspacamentoDuplo));
                    sb.AppendLine(fichaPreConta.PreConta.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy HH:mm  "));
                }
                else
                {
                    sb.AppendLine(String.Format("{0} v. {1}", Util.ApplicationName, Sistema.Versao.ToString(3)));
                    Data.Funcionario atendenteResponsavelPreConta = ObterAtendenteResponsavelPreConta(fichaPreConta.PreConta);
                    if (atendenteResponsavelPreConta != null)
                        sb.AppendLine(Util.SubstringEx("Atendente: " + atendenteResponsavelPreConta.Codigo + "-" + atendenteResponsavelPreConta.Nome, numeroColunasImpressao));
                    sb.AppendLine(Util.FormatarTextoImpressao("Conta: " + fichaPreConta.Id, FormatacoesTextoImpressao.EspacamentoDuplo));
                    if(!Util.IsNullOrTrimEmpty(fichaPreConta.PreConta.ObservacaoPreConta))
                        sb.AppendLine("Obs: " + fichaPreConta.PreConta.ObservacaoPreConta);
                    sb.Append(fichaPreConta.PreConta.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy HH:mm") + "  ");
                    if (CacheDados.ExecutandoAplicativoPDA)
                        sb.Append("PDA: " + Sistema.PDA.Id).Append("  ");
                    else
                    {
                        sb.Append("PDV: " + Sistema.PDV.Id).Append("  ");
                        // Outside the PDA app the turn is read from Sistema.UltimoCaixa.
                        sb.Append("TN: " + Sistema.UltimoCaixa.Turno).Append("  ");
                    }
                    sb.AppendLine("ID: " + fichaPreConta.PreConta.Id);
                }
                sb.AppendLine(new String('-', numeroColunasImpressao));
                sb.Append(("Codigo").PadRight(7));
                sb.Append(("Descricao").PadRight(tamanhoInicialTextoLinhaComum));
                sb.Append(("Qtd").PadLeft(4));
                sb.Append(("Un").PadLeft(3));
                sb.Append(("Unit R$").PadLeft(8));
                sb.AppendLine(("Total R$").PadLeft(9));

                foreach (ItemPreConta itemPreVenda in fichaPreConta.PreConta.Itens)
                {
                    // Nozzle and fueling items show quantity and price with three decimals and
                    // allow up to seven quantity characters; other items allow three and show the
                    // price with two.
                    if (itemPreVenda.TipoEntidade == TiposEntidadeItemVenda.Bico || itemPreVenda.TipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO)
                    {
                        tamanhoTextoInteiroItemAtual = 7;
                        valorQtdeStr = String.Format("{0:0.000}", itemPreVenda.Quantidade);
                        valorPrecoStr = String.Format("{0:0.000}", itemPreVenda.PrecoUnitario);
                    }
                    else
                    {
                        tamanhoTextoInteiroItemAtual = tamanhoQtdeUnMedida;
                        valorQtdeStr = itemPreVenda.Quantidade.ToString();
                        valorPrecoStr = String.Format("{0:0.00}", itemPreVenda.PrecoUnitario);
                    }

                    valorQtdeStr = Util.SubstringEx(valorQtdeStr, tamanhoTextoInteiroItemAtual).PadLeft(tamanhoQtdeUnMedida);

                    // The description shrinks by whatever the quantity takes beyond three
                    // characters. At 48 columns the base is 17; a fuel quantity of 12.345, six
                    // characters, leaves 14.
                    tamanhoDescricaoItemAtual = tamanhoInicialTextoLinhaComum + tamanhoQtdeUnMedida - valorQtdeStr.Length;
                    sb.Append(itemPreVenda.CodigoFiscal.PadLeft(6)).Append(" ");
                    sb.Append(Util.SubstringEx(itemPreVenda.DescricaoItem, tamanhoDescricaoItemAtual).PadRight(tamanhoDescricaoItemAtual)).Append(" ");
                    sb.Append(valorQtdeStr).Append(" ");
                    sb.Append(itemPreVenda.SiglaUnidadeMedida.PadRight(2)).Append(" ");
                    sb.Append(valorPrecoStr.PadLeft(7)).Append(" ");
                    linhaTransferenciaStr = String.Empty;
                    // An item moved from another card gets a right-aligned line naming that source
                    // card.
                    if (itemPreVenda.IdFichaOrigemTransferencia != 0)
                        linhaTransferenciaStr = ("Transf. da Conta " + itemPreVenda.IdFichaOrigemTransferencia.ToString()).PadLeft(numeroColunasImpressao);

                    // Active items add their value before adjustment to the items total: a
                    // discounted item totalling 18.00 with 2.00 off adds 20.00, and a surcharged
                    // item has its surcharge subtracted. The discount or surcharge prints on its
                    // own line below, with the item total.
                    if (itemPreVenda.Situacao == SituacoesItemVenda.Ativo)
                    {
                        if (itemPreVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum)
                        {
                            sb.AppendLine(String.Format("{0:0.00}", itemPreVenda.ValorTotal).PadLeft(8));
                            totalItensNaConta = Math.Round(totalItensNaConta + itemPreVenda.ValorTotal, 2);
                        }
                        else
                        {
                            sb.AppendLine();
                            if (itemPreVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                            {
                                sb.AppendLine((String.Format("Desconto: " + String.Format("{0:0.00}", itemPreVenda.ValorDescontoAcrescimoComSinal).PadLeft(8))
                                    + String.Format("{0:0.00}", itemPreVenda.ValorTotal).PadLeft(9)).PadLeft(numeroColunasImpressao));
                                valoresDescontosExibidos = Math.Round(valoresDescontosExibidos + itemPreVenda.ValorDescontoAcrescimo, 2);
                                totalItensNaConta = Math.Round(totalItensNaConta + (itemPreVenda.ValorTotal + itemPreVenda.ValorDescontoAcrescimo), 2);
                            }
                            else
                                if (itemPreVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                {
                                    sb.AppendLine((String.Format("Acrescimo: " + String.Format("{0:0.00}", itemPreVenda.ValorDescontoAcrescimoComSinal).PadLeft(8))
                                        + String.Format("{0:0.00}", itemPreVenda.ValorTotal).PadLeft(9)).PadLeft(numeroColunasImpressao));
                                    valoresAcrescimosExibidos = Math.Round(valoresAcrescimosExibidos + itemPreVenda.ValorDescontoAcrescimo, 2);
                                    totalItensNaConta = Math.Round(totalItensNaConta + (itemPreVenda.ValorTotal - itemPreVenda.ValorDescontoAcrescimo), 2);
                                }
                        }
                        if (!Util.IsNullOrEmpty(linhaTransferenciaStr))
                            sb.AppendLine(linhaTransferenciaStr);
                        if (itemPreVenda.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum || !Util.IsNullOrEmpty(linhaTransferenciaStr))
                            sb.AppendLine();
                    }
                    else
                    {
                        // Cancelled items show their value on the item line and a protocol line
                        // with it negated, and add nothing to the items total.
                        sb.AppendLine(String.Format("{0:0.00}", itemPreVenda.ValorTotal).PadLeft(8));
                        if (!Util.IsNullOrEmpty(linhaTransferenciaStr))
                            sb.AppendLine(linhaTransferenciaStr);
                        sbProt = new StringBuilder();
                        sbProt.Append("Item cancelado: ");
                        sbProt.Append(itemPreVenda.CodigoFiscal).Append(" - ");
                        sbProt.Append(Util.SubstringEx(itemPreVenda.DescricaoItem, tamanhoDescricaoItemAtual).PadRight(tamanhoDescricaoItemAtual)).Append(" ");
                        sbProt.Append("-" + String.Format("{0:0.00}", itemPreVenda.ValorTotal));
                        sb.AppendLine(sbProt.ToString().PadLeft(numeroColunasImpressao));
                        sb.AppendLine();
                    }
                }

                sb.AppendLine("TOTAIS ----------".PadLeft(numeroColunasImpressao));
                // The surcharge and discount totals print only when positive, with the + and -
                // signs supplied by the format strings.
                sb.AppendLine(("Itens: " + String.Format("{0:0.00}", totalItensNaConta).PadLeft(10)).PadLeft(numeroColunasImpressao));
                if (valoresAcrescimosExibidos > 0)
                    sb.AppendLine(("Acrescimos: " + String.Format("{0:+0.00}", valoresAcrescimosExibidos).PadLeft(10)).PadLeft(numeroColunasImpressao));
                if (valoresDescontosExibidos > 0)
                    sb.AppendLine(("Descontos: " + String.Format("{0:-0.00}", valoresDescontosExibidos).PadLeft(10)).PadLeft(numeroColunasImpressao));
                sb.AppendLine("----------".PadLeft(numeroColunasImpressao));
                // The account total is the stored ValorTotalLiquido, not a sum of the printed
                // lines.
                sb.AppendLine(("Total Conta: " + String.Format("{0:0.00}", fichaPreConta.PreConta.ValorTotalLiquido).PadLeft(10)).PadLeft(numeroColunasImpressao));
                if (!textoParaRelatorioContasAbertas)
                {
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto("AGUARDE A EMISSAO DO CUPOM FISCAL", numeroColunasImpressao));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the attendant of the lowest-numbered item that has one with a positive id, or
        /// null when there is none or the pre-account is null.
        /// </summary>
        public static Data.Funcionario ObterAtendenteResponsavelPreConta(Data.PreConta preConta)
        {
            if (preConta != null)
            {
                ItemPreConta firstItemComAtendente = preConta.Itens.OrderBy(i => i.NumeroItem).FirstOrDefault(i => i.Atendente != null && i.Atendente.Id > 0);
                if (firstItemComAtendente != null)
                    return firstItemComAtendente.Atendente;
            }
            return null;
        }

        /// <summary>
        /// Set only after a full pass succeeds, so a failed check runs again on the next call.
        /// </summary>
        static bool validouEquivalenciaPropriedadesPreContaVenda = false;
        /// <summary>
        /// Checks by reflection that each PreConta property has a same-typed counterpart in Venda
        /// and each ItemPreConta property one in ItemVenda, the pairs converted with
        /// Util.ConverterTipoObjeto in this class. The only tolerated gaps are properties typed
        /// ISet&lt;ItemPreConta&gt; on PreConta and typed PreConta on ItemPreConta; any other gap
        /// throws, naming the property.
        /// </summary>
        public static void ValidarEquivalenciaPropriedadesPreContaVenda()
        {
            if (validouEquivalenciaPropriedadesPreContaVenda)
                return;

            List<PropertyInfo> propriedadesSemEquivalenteMesmoTipo = null;
            Util.ValidarEquivalenciaPropriedades(typeof(Data.PreConta), typeof(Data.Venda), ref propriedadesSemEquivalenteMesmoTipo);
            if (!Util.IsNullOrEmpty(propriedadesSemEquivalenteMesmoTipo))
            {
                foreach (PropertyInfo prop in propriedadesSemEquivalenteMesmoTipo)
                {
                    if (prop.PropertyType != typeof(Iesi.Collections.Generic.ISet<ItemPreConta>))
                        throw new Exception("Não foi encontrada na classe 'Venda' a propriedade equivalente à propriedade '" + prop.Name + "' da classe 'PreConta'");
                }
            }

            propriedadesSemEquivalenteMesmoTipo = null;
            Util.ValidarEquivalenciaPropriedades(typeof(ItemPreConta), typeof(ItemVenda), ref propriedadesSemEquivalenteMesmoTipo);
            if (!Util.IsNullOrEmpty(propriedadesSemEquivalenteMesmoTipo))
            {
                foreach (PropertyInfo prop in propriedadesSemEquivalenteMesmoTipo)
                {
                    if (prop.PropertyType != typeof(Data.PreConta))
                        throw new Exception("Não foi encontrada na classe 'ItemVenda' a propriedade equivalente à propriedade '" + prop.Name + "' da classe 'ItemPreConta'");
                }
            }

            validouEquivalenciaPropriedadesPreContaVenda = true;
        }

        /// <summary>
        /// Replaces the card's pre-account items with converted copies of the sale's items, each
        /// linked to that pre-account, and returns the same card. The card must already have a
        /// pre-account.
        /// </summary>
        public static Data.FichaPreConta RecuperarItensPreContaFromVenda(Data.Venda venda, Data.FichaPreConta fichaPreConta)
        {
            Iesi.Collections.Generic.ISet<ItemPreConta> itensPreConta = new OrderedSet<ItemPreConta>();
            foreach (ItemVenda item in venda.Itens)
            {
                itensPreConta.Add(Util.ConverterTipoObjeto<ItemPreConta>(item));
                itensPreConta.Last().PreConta = fichaPreConta.PreConta;
            }
            fichaPreConta.PreConta.Itens = itensPreConta;
            return fichaPreConta;
        }

        /// <summary>
        /// Scans for OS files only when the integrator setting is 1 or 2; otherwise returns an
        /// empty list, never null.
        /// </summary>
        public static IList<PreContaExterna> RecuperarPreContasAbertasServicoIntegradorExterno()
        {
            IList<PreContaExterna> preContasAbertasIntegradorServicoExterno = null;
            int tipoIntegradorExternoPreConta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_QualServicoEstaAtivo));
            if (tipoIntegradorExternoPreConta == 1 || tipoIntegradorExternoPreConta == 2)
                preContasAbertasIntegradorServicoExterno = recuperarOSAbertasServicoPreContas();
            else
                preContasAbertasIntegradorServicoExterno = new List<PreContaExterna>();

            return preContasAbertasIntegradorServicoExterno;
        }

        /// <summary>
        /// Brings one parsed OS into PDV.VendaAtual. A client on the OS must match the sale's
        /// client or is applied through AlterarClientePreConta; the plate fills an empty one. The
        /// OS file is claimed by renaming it to .pda&lt;PDA id&gt;, and a missing file means
        /// another PDA claimed it. Active items are validated and sold, failures being collected in
        /// the message while the result stays successful; with at least one sale the file moves to
        /// Processados, otherwise it is renamed back to .txt to be offered again.
        /// </summary>
        public static ResultadoMetodo ImportarPreContaServicoIntegradorExterno(PreContaExterna preContaExterna)
        {
            ResultadoMetodo retMetodo = new ResultadoMetodo(true);
            ResultadoMetodo retMetodoTemp = null;
            int totalItensVendidosNestaOS = 0;
            string caminhoNovoCaminhoArquivoImportado = "";

            Data.PreConta preConta = preContaExterna.PreConta;

            //cliente
            if (preConta.Cliente != null && preConta.Cliente.Id > 0)
            {
                // A sale that already has a client accepts only an OS for that same client.
                if (PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0)
                {
                    if (preConta.Cliente != null && preConta.Cliente.Id > 0 && preConta.Cliente.Id != PDV.VendaAtual.Cliente.Id)
                        return new ResultadoMetodo(false, "Não é possível importar esta pré-conta, pois ela está vinculada a outro cliente.");
                }
                else
                {
                    retMetodoTemp = AlterarClientePreConta(new DadosIdentificacaoClienteConveniadoVeiculo() { Cliente = preConta.Cliente as Data.Cliente });
                    if (!retMetodoTemp.Sucesso)
                        return retMetodoTemp;
                }
            }

            //placa
            if (!Util.IsNullOrTrimEmpty(preConta.PlacaVeiculo) && Util.ValidarPlacaVeiculo(preConta.PlacaVeiculo) && Util.IsNullOrTrimEmpty(PDV.VendaAtual.PlacaVeiculo))
                PDV.VendaAtual.PlacaVeiculo = preConta.PlacaVeiculo;

            //mover arquivo de importação
            if (preContaExterna.IntegradorPreConta == IntegradoresPreConta.Inforlub ||
                preContaExterna.IntegradorPreConta == IntegradoresPreConta.CheckApp)
            {
                string nomeArquivoOriginal = preContaExterna.Origem.ToString();
                if (File.Exists(nomeArquivoOriginal))
                {
                    // The rename acts as the claim: a file renamed to os57.pda3 no longer matches
                    // *.txt for other scanners.
                    caminhoNovoCaminhoArquivoImportado = nomeArquivoOriginal.Replace(".txt", ".pda" + Sistema.PDA.Id);
                    File.Move(nomeArquivoOriginal, caminhoNovoCaminhoArquivoImportado);
                }
                else
                    return new ResultadoMetodo(false, String.Format("OS {0} já importada ou em edição por outro PDA.", ObterNomeServicoIntegradorExterno()));
            }

            //itens
            foreach (ItemPreConta item in preConta.Itens)
            {
                // Items cancelled in the OS are not brought into the sale.
                if (item.Situacao == SituacoesItemVenda.Cancelado)
                    continue;

                ItemVenda itemVenda = Util.ConverterTipoObjeto<ItemVenda>(item);
                retMetodoTemp = Venda.ValidarItemVenda(itemVenda);

                if (retMetodoTemp.Sucesso)
                {
                    retMetodoTemp = PDV.VenderItem(new ItemVendaResumido(itemVenda));
                    if (retMetodoTemp.Sucesso)
                    {
                        totalItensVendidosNestaOS++;
                    }
                    else
                    {
                        // Sale failures start on a new line, and validation failures follow a
                        // blank line once the message has text.
                        retMetodo.Mensagem += String.Concat("\r\n", retMetodoTemp.Mensagem);
                    }
                }
                else
                {
                    if (!Util.IsNullOrEmpty(retMetodo.Mensagem))
                        retMetodo.Mensagem += "\r\n\r\n" + retMetodoTemp.Mensagem;
                    else
                        retMetodo.Mensagem += retMetodoTemp.Mensagem;
                }
            }

            if (totalItensVendidosNestaOS > 0)
            {
                //todos itens encontrados foram importados, OK. independente de ter outros itens não encontrados, finaliza aqui esse trabalho
                if (preContaExterna.IntegradorPreConta == IntegradoresPreConta.Inforlub ||
                    preContaExterna.IntegradorPreConta == IntegradoresPreConta.CheckApp)
                {
                    try
                    {

                    string caminhoPastaProcessados = Path.Combine(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioISLT_OS_AbertasServicoPreContas), "Processados");
                    // The file name is the text after the last backslash of the claimed path.
                    string nomeArquivo = caminhoNovoCaminhoArquivoImportado.Split('\\')[caminhoNovoCaminhoArquivoImportado.Split('\\').Length - 1];
                    if (!Directory.Exists(caminhoPastaProcessados))
                        Directory.CreateDirectory(caminhoPastaProcessados);
                        // The processed copy swaps the .pda suffix for .PC<id of the edited card's
                        // pre-account>, the suffix defazerBaixaPreContaExternaServicoPreContas
                        // searches for; it is a copy with overwrite followed by delete, with
                        // errors only logged.
                        File.Copy(caminhoNovoCaminhoArquivoImportado, Path.Combine(caminhoPastaProcessados, nomeArquivo.Replace(".pda" + Sistema.PDA.Id, ".PC" + PDV.FichaEmEdicao.PreConta.Id)), true);
                        File.Delete(caminhoNovoCaminhoArquivoImportado);

                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Info, String.Format("ERRO - Erro ao tentar mover arquivo processado do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), caminhoNovoCaminhoArquivoImportado, Util.GetExceptionDetails(e)));
                    }
                }
            }
            else
            {
                //nenhum item encontrado foi vendido. pra esse caso independente de ter ou não itens não encontrados, 
                //rejeita o arquivo de OS (muda o nome devolta pra .txt)
                if (preContaExterna.IntegradorPreConta == IntegradoresPreConta.Inforlub ||
                    preContaExterna.IntegradorPreConta == IntegradoresPreConta.CheckApp)
                {
                    string nomeArquivoOriginal = preContaExterna.Origem.ToString();
                    // The name goes back to .txt only if the claimed file still exists.
                    if (File.Exists(caminhoNovoCaminhoArquivoImportado))
                        File.Move(caminhoNovoCaminhoArquivoImportado, nomeArquivoOriginal);
                }
            }

            return retMetodo;
        }

        /// <summary>
        /// Puts an undone sale's OS files back into the pending folder. Items from either
        /// integrator add the sale id under their integrator, once per item, and each group is
        /// passed on; repeated ids find nothing after the first pass because the files have already
        /// moved. The search uses venda.Id, which equals the pre-account id after
        /// RegistrarInicioPreConta.
        /// </summary>
        public static void DesfazerBaixaPreContaExterna(Data.Venda venda)
        {
            IDictionary<IntegradoresPreConta, IList<int>> dicFornecedorListaPreContas = new Dictionary<IntegradoresPreConta, IList<int>>();
            foreach (ItemVenda item in venda.Itens)
            {
                if (item.IntegradorPreConta == IntegradoresPreConta.Inforlub ||
                    item.IntegradorPreConta == IntegradoresPreConta.CheckApp)
                {
                    if (dicFornecedorListaPreContas.ContainsKey(item.IntegradorPreConta))
                        dicFornecedorListaPreContas[item.IntegradorPreConta].Add(venda.Id);
                    else
                        dicFornecedorListaPreContas.Add(item.IntegradorPreConta, new List<int>(new int[] { venda.Id }));
                }
            }

            foreach (KeyValuePair<IntegradoresPreConta, IList<int>> par in dicFornecedorListaPreContas)
            {
                if (par.Key == IntegradoresPreConta.Inforlub ||
                    par.Key == IntegradoresPreConta.CheckApp)
                {
                    defazerBaixaPreContaExternaServicoPreContas(par.Value);
                }
            }
        }

        /// <summary>
        /// For each id, copies every Processados file ending in .PC&lt;id&gt; whose name contains
        /// "os" back to the main folder with .txt in place of the suffix, then deletes the
        /// processed copy: os57.PC12 returns as os57.txt. A file that fails is logged and the rest
        /// continue.
        /// </summary>
        private static void defazerBaixaPreContaExternaServicoPreContas(IList<int> preContaIds)
        {
            string diretorioIntegracaoServicoPreContas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioISLT_OS_AbertasServicoPreContas);
            DirectoryInfo pastaProcessados = new DirectoryInfo(Path.Combine(diretorioIntegracaoServicoPreContas, "Processados"));
            string strPreContaId = String.Empty;
            foreach (int preContaId in preContaIds)
            {
                strPreContaId = ".PC" + preContaId;
                FileInfo[] arquivosOs = pastaProcessados.GetFiles("*" + strPreContaId).Where(a => a.Name.ToLower().Contains("os")).ToArray();
                foreach (FileInfo infoArquivo in arquivosOs)
                {
                    try
                    {
                        File.Copy(infoArquivo.FullName, Path.Combine(diretorioIntegracaoServicoPreContas, infoArquivo.Name.Replace(strPreContaId, ".txt")), true);
                        File.Delete(infoArquivo.FullName);
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Info, String.Format("ERRO - Erro ao tentar mover arquivo processado do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), infoArquivo.FullName, Util.GetExceptionDetails(e)));
                    }
                }
            }
        }

        /// <summary>
        /// In the PDA app with an integrator set, returns OS files this terminal had claimed, found
        /// by the .pda&lt;terminal number&gt; suffix, to .txt so they are offered again. A folder
        /// that cannot be listed fails the call; a file that cannot be renamed is logged and
        /// skipped.
        /// </summary>
        public static ResultadoMetodo RetornarPreContaExternaEmProcessamentoParaSituacaoPendente()
        {
            ResultadoMetodo retMetodo = new ResultadoMetodo(true);

            if (!CacheDados.ExecutandoAplicativoPDA)
                return retMetodo;

            int tipoIntegradorExternoPreConta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_QualServicoEstaAtivo));
            // Setting 0 means no integrator, so there is nothing to return to pending.
            if (tipoIntegradorExternoPreConta == 0)
                return retMetodo;

            retMetodo = verificarDiretorioServicoPreContas();
            if (!retMetodo.Sucesso)
                return retMetodo;

            IDictionary<IntegradoresPreConta, IList<int>> dicFornecedorListaPreContas = new Dictionary<IntegradoresPreConta, IList<int>>();
            string diretorioIntegracaoServicoPreContas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioISLT_OS_AbertasServicoPreContas);
            string strNumTerminal;
            DirectoryInfo diretorio = new DirectoryInfo(diretorioIntegracaoServicoPreContas);
            
            strNumTerminal = ".pda" + Sistema.NumeroTerminal;
            FileInfo[] arquivos = null;
            try
            {
                arquivos = diretorio.GetFiles("*" + strNumTerminal).Where(a => a.Name.ToLower().Contains("os")).ToArray();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Info, String.Format("ATENÇÃO: Erro ao procurar arquivos de OS do {0} - {1}", ObterNomeServicoIntegradorExterno(), ex.Message));
                return new ResultadoMetodo(false, String.Format("Problemas com o acesso ao diretório de importação de OS do {0}.", ObterNomeServicoIntegradorExterno()));
            }
            if (arquivos != null)
            {
                foreach (FileInfo arquivo in arquivos)
                {
                    try
                    {
                        File.Move(arquivo.FullName, arquivo.FullName.Replace(strNumTerminal, ".txt"));
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Info, String.Format("ERRO - Erro ao tentar renomear arquivo em processamento do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), arquivo.FullName, Util.GetExceptionDetails(e)));
                    }
                }
            }

            return retMetodo;
        }

        /// <summary>
        /// Collects the distinct OS numbers from the part before '|' in each item's origin and
        /// sorts them: origins 57|1, 57|2 and 60|1 give 57 and 60. Empty for a null pre-account or
        /// one without items.
        /// </summary>
        public static List<int> ObterNumerosPreContasExternas(Data.PreConta preConta)
        {
            List<int> numerosPreContasExternas = new List<int>();
            if (preConta == null || Util.IsNullOrEmpty(preConta.Itens))
                return numerosPreContasExternas;

            string[] arrayDadosOrigem;
            foreach (ItemPreConta itemPreVenda in preConta.Itens)
            {
                if (!Util.IsNullOrEmpty(itemPreVenda.OrigemPreContaExterna))
                    arrayDadosOrigem = itemPreVenda.OrigemPreContaExterna.Split('|');
                else
                    continue;

                if (arrayDadosOrigem.Length == 0)
                    continue;

                if (!numerosPreContasExternas.Contains(Util.ToInt32(arrayDadosOrigem[0])))
                    numerosPreContasExternas.Add(Util.ToInt32(arrayDadosOrigem[0]));
            }
            numerosPreContasExternas.Sort();

            return numerosPreContasExternas;
        }

        /// <summary>
        /// Moves the OS file into the Excluidos subfolder by copy with overwrite and delete,
        /// returning true only when both steps ran; other integrator types return false, and an
        /// error is logged and also returns false.
        /// </summary>
        public static bool ExcluirPreContaExterna(PreContaExterna preContaExterna)
        {
            bool excluidoNoSistema = false;

            try
            {
                if (preContaExterna.IntegradorPreConta == IntegradoresPreConta.Inforlub ||
                    preContaExterna.IntegradorPreConta == IntegradoresPreConta.CheckApp)
                {
                    string caminhoPastaExcluidos = Path.Combine(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioISLT_OS_AbertasServicoPreContas), "Excluidos");
                    if (!Directory.Exists(caminhoPastaExcluidos))
                        Directory.CreateDirectory(caminhoPastaExcluidos);
                    string caminhAqDeOrigem = preContaExterna.Origem as String;
                    string nomeArquivo = caminhAqDeOrigem.Split('\\').Last();
                    File.Copy(caminhAqDeOrigem, Path.Combine(caminhoPastaExcluidos, nomeArquivo), true);
                    File.Delete(caminhAqDeOrigem);
                    excluidoNoSistema = true;
                }
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Info, String.Format("ERRO - Erro ao tentar excluir o arquivo do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), preContaExterna.Origem as String, Util.GetExceptionDetails(e)));
            }
            return excluidoNoSistema;
        }

        /// <summary>
        /// Applies the same folder checks used before scanning, but returns a failed result
        /// carrying the message instead of an empty list.
        /// </summary>
        private static ResultadoMetodo verificarDiretorioServicoPreContas()
        {
            ResultadoMetodo retMetodo = new ResultadoMetodo(true);
            string avisoErro = String.Empty;

            string diretorio = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExternoPreContas_DiretorioISLT_OS_AbertasServicoPreContas);
            if (Util.IsNullOrTrimEmpty(diretorio))
            {
                avisoErro = String.Format("Não foi configurada a pasta de importação dos arquivos do {0} nesta máquina.", ObterNomeServicoIntegradorExterno());
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Info, avisoErro);
                return new ResultadoMetodo(false, avisoErro);
            }
            else
                if (!Directory.Exists(diretorio))
                {
                    avisoErro = String.Format("Não foi encontrada a pasta de importação dos arquivos do {0} - {1}", ObterNomeServicoIntegradorExterno(), diretorio);
                    Util.GerarLog(TiposLog.Info, avisoErro);
                    return new ResultadoMetodo(false, avisoErro);
                }

            return retMetodo;
        }

        /// <summary>
        /// The discount percentage is 1 minus new over original, times 100, rounded to two places:
        /// 20.00 reduced to 17.00 gives 15.00%. Exceeding the configured whole-number limit fails;
        /// reaching it exactly goes on to the authorizer's permission check.
        /// </summary>
        public static ResultadoMetodo ValidarDescontoItemPreContaExterna(double precoUnitarioOriginal, double novoPrecoUnitario, Data.Usuario usuarioAutorizador)
        {
            ResultadoMetodo retMetodo = new ResultadoMetodo(true);
            int percentualMaxDescontoConcedidoPDA = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PDA_NumeroMaximoPorcentoDescontoConcedido));
            double percentualDescontoConcedido = Math.Round((1 - (novoPrecoUnitario / precoUnitarioOriginal)) * 100, 2);
            if (percentualDescontoConcedido > percentualMaxDescontoConcedidoPDA)
                return new ResultadoMetodo(false, String.Format("Desconto concedido ({0:0.00}%) excede o limite permitido ({1:0.00}%).", percentualDescontoConcedido, percentualMaxDescontoConcedidoPDA));
            return Usuario.ValidarPermissaoPapel_E_UsuarioLogado(usuarioAutorizador, PerfisLogicos.PDA_Conceder_Desconto);
        }

        /// <summary>
        /// Applies a new client, conveniado and vehicle identification to PDV.VendaAtual and
        /// reprices its items. A scratch sale carrying the new identification and the current items
        /// validates each item's entity first, and the first failure returns its message before
        /// anything changes. Item updates and the sale are written in one transaction.
        /// </summary>
        public static ResultadoMetodo AlterarClientePreConta(DadosIdentificacaoClienteConveniadoVeiculo dadosIdentificacaoClienteConveniadoVeiculo)
        {
            Data.Venda venda = new Data.Venda();
            venda.ValorTotalLiquido = PDV.VendaAtual.ValorTotalLiquido;
            venda.ClientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial;
            venda.Cliente = dadosIdentificacaoClienteConveniadoVeiculo.Cliente;
            venda.Conveniado = dadosIdentificacaoClienteConveniadoVeiculo.Conveniado;
            venda.Veiculo = dadosIdentificacaoClienteConveniadoVeiculo.Veiculo;
            venda.PlacaVeiculo = dadosIdentificacaoClienteConveniadoVeiculo.Placa;
            venda.MarcaVeiculo = dadosIdentificacaoClienteConveniadoVeiculo.Marca;
            venda.Motorista = dadosIdentificacaoClienteConveniadoVeiculo.Motorista;
            venda.Kilometragem = dadosIdentificacaoClienteConveniadoVeiculo.KM;
            venda.Itens = PDV.VendaAtual.Itens;

            bool encontrouErroValidacao = false;
            string mensagem = null;

            foreach (ItemVenda itemVenda in venda.Itens)
            {
                object entidade = null;
                if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Bico)
                {
                    // Each entity is reloaded by id according to the item's type; a fueling uses
                    // its pending record when one exists, otherwise a new wrapper around the
                    // automation data.
                    entidade = DAO.RecuperarUnico<Bico>(itemVenda.Bico.Id);
                }
                else if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO)
                {
                    if (itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                        entidade = DAO.RecuperarUnico<AbastecimentoPendente>(itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    if (entidade == null)
                        entidade = new AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
                }
                else if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    entidade = DAO.RecuperarUnico<Data.Produto>(itemVenda.Produto.Id);
                }
                else if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    entidade = DAO.RecuperarUnico<Servico>(itemVenda.Servico.Id);
                }

                if (!PDV.ValidarEntidadeItemVenda(itemVenda.TipoEntidade, entidade, ModosIdentificacaoEntidadeItemVenda.Nenhum, out mensagem, venda))
                {
                    encontrouErroValidacao = true;
                    break;
                }
            }

            if (encontrouErroValidacao)
                return new ResultadoMetodo(false, mensagem);

            List<ComandoBD> comandosBD = new List<ComandoBD>();

            double precoOriginal = 0;
            double precoListaPrecoEspecial = 0;
            TiposDescontoAcrescimo tipoDescAcrescPrecoEspecial = TiposDescontoAcrescimo.Nenhum;
            bool descontoMaiorQuePadrao = false;
            double totalVenda = 0;
            foreach (ItemVenda item in PDV.VendaAtual.Itens)
            {
                precoOriginal = item.PrecoUnitario;
                precoListaPrecoEspecial = 0;
                descontoMaiorQuePadrao = false;
                // The new special-price client wins; without one, the new client is used for the
                // price lookup.
                Data.Cliente clientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial;
                if (clientePrecoEspecial == null || clientePrecoEspecial.Id <= 0)
                    clientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.Cliente;
                if (clientePrecoEspecial != null && clientePrecoEspecial.Id > 0)
                    precoListaPrecoEspecial = PDV.ValidarPrecoEspecial(clientePrecoEspecial, item.Produto, item.Servico, item.Combustivel, precoOriginal, out tipoDescAcrescPrecoEspecial, false, ref descontoMaiorQuePadrao);
                // A special price flagged as a larger discount than standard goes only into
                // PrecoFaturamento; in any other case that field is cleared.
                if (precoListaPrecoEspecial > 0 && descontoMaiorQuePadrao)
                {
                    item.PrecoFaturamento = precoListaPrecoEspecial;
                }
                else
                {
                    item.PrecoFaturamento = 0;
                }
                // Otherwise a special price replaces the unit price through a signed adjustment of
                // the price gap times quantity: unit 10.00, special 9.00 and quantity 3 give a
                // 3.00 discount.
                if (precoListaPrecoEspecial > 0 && !descontoMaiorQuePadrao)
                {
                    item.PrecoEspecial = precoListaPrecoEspecial;
                    if (item.PrecoEspecial > item.PrecoUnitario)
                    {
                        item.ValorDescontoAcrescimo = Math.Round((item.PrecoEspecial - item.PrecoUnitario) * item.Quantidade, 2);
                        item.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Acrescimo;
                    }
                    else
                    {
                        item.ValorDescontoAcrescimo = Math.Round((item.PrecoUnitario - item.PrecoEspecial) * item.Quantidade, 2);
                        item.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                    }

                    item.ValorTotal = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade));
                }
                else
                {
                    // With no new special price, the check uses the sale's current identification,
                    // not yet overwritten, and clears any special price it would have given,
                    // recomputing the total at the unit price.
                    Pessoa clientePrecoEspecialVendaAtual = PDV.ObterClientePrecoEspecial(PDV.VendaAtual, PDV.VendaAtual.Cliente);
                    if (clientePrecoEspecialVendaAtual != null && clientePrecoEspecialVendaAtual.Id > 0)
                    {
                        precoListaPrecoEspecial = PDV.ValidarPrecoEspecial(clientePrecoEspecialVendaAtual, item.Produto, item.Servico, item.Combustivel, precoOriginal, out tipoDescAcrescPrecoEspecial, false, ref descontoMaiorQuePadrao);
                        if (precoListaPrecoEspecial > 0 && !descontoMaiorQuePadrao)
                        {
                            item.PrecoEspecial = 0;
                            item.ValorDescontoAcrescimo = 0;
                            item.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
                            item.ValorTotal = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade));
                        }
                    }
                }

                // The new sale total sums every item's final ValorTotal, whether or not the item
                // was repriced.
                totalVenda = Math.Round(totalVenda + item.ValorTotal, 2);

                comandosBD.Add(new ComandoBD(item, TipoComandoBD.Atualizar));
            }
            // The net total is rebuilt from the repriced items before the identification is copied
            // onto the sale.
            PDV.VendaAtual.ValorTotalLiquido = totalVenda;
            PDV.VendaAtual.ClientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial;
            PDV.VendaAtual.Cliente = dadosIdentificacaoClienteConveniadoVeiculo.Cliente;
            PDV.VendaAtual.Conveniado = dadosIdentificacaoClienteConveniadoVeiculo.Conveniado;
            PDV.VendaAtual.Veiculo = dadosIdentificacaoClienteConveniadoVeiculo.Veiculo;
            PDV.VendaAtual.PlacaVeiculo = dadosIdentificacaoClienteConveniadoVeiculo.Placa;
            PDV.VendaAtual.MarcaVeiculo = dadosIdentificacaoClienteConveniadoVeiculo.Marca;
            PDV.VendaAtual.Motorista = dadosIdentificacaoClienteConveniadoVeiculo.Motorista;
            PDV.VendaAtual.Kilometragem = dadosIdentificacaoClienteConveniadoVeiculo.KM;
            // The coupon consumer gets the new client's document, name and address, or is cleared
            // when there is no client.
            if (dadosIdentificacaoClienteConveniadoVeiculo.Cliente != null && dadosIdentificacaoClienteConveniadoVeiculo.Cliente.Id > 0)
                PDV.AtribuirIdentificacaoConsumidorCupom(dadosIdentificacaoClienteConveniadoVeiculo.Cliente.NumeroCPFCNPJ, dadosIdentificacaoClienteConveniadoVeiculo.Cliente.Nome, dadosIdentificacaoClienteConveniadoVeiculo.Cliente.EnderecoPrincipal);
            else
                PDV.AtribuirIdentificacaoConsumidorCupom(null, null, null);

            comandosBD.Add(new ComandoBD(PDV.VendaAtual, TipoComandoBD.InserirOuAtualizar));
            DAO.ExecutarComandosTransacionados(comandosBD);
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Uses two queries, the item by id and then its pre-account by id; returns null when the
        /// item does not exist.
        /// </summary>
        public static Data.PreConta RecuperarPreContaPorItemPreContaId(int itemPreContaId)
        {
            ItemPreConta itemPreConta = Sistema.Sessao.CreateCriteria<ItemPreConta>().Add(
                NHibernate.Criterion.Restrictions.IdEq(itemPreContaId)).SetMaxResults(1).UniqueResult<ItemPreConta>();

            Data.PreConta preConta = null;
            if (itemPreConta != null)
                preConta = Sistema.Sessao.CreateCriteria<Data.PreConta>().Add(NHibernate.Criterion.Restrictions.IdEq(itemPreConta.PreConta.Id)).SetMaxResults(1).UniqueResult<Data.PreConta>();

            return preConta;
        }

        /// <summary>
        /// Counts the PDA rows flagged as active.
        /// </summary>
        internal static int RecuperarQtdPDAsCadastradosAtivos()
        {
            return Sistema.Sessao.QueryOver<PDA>().Where(p => p.Ativo).RowCount();
        }
    }
}
