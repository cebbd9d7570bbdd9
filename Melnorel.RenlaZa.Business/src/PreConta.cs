/*
 * Static business logic for pré-contas, the open tabs kept on numbered fichas. It reads work-order
 * text files dropped by an external integrator into a configured folder and turns them into
 * PreContaExterna objects, and exports customer XML and product text files for that integrator. It
 * converts tabs and their items to and from Venda and ItemVenda by property copying, and sells a
 * ficha's items into PDV.VendaAtual with price, quantity and total checks. Imported files move by
 * renaming: pending *.txt, claimed .pda<id>, Processados …PC<tab id> once sold, Excluidos once
 * deleted, and back to .txt on undo or when no item sold. Methods share Sistema.Sessao and the
 * static PDV.VendaAtual and PDV.FichaEmEdicao, so a ficha is marked as edited by this terminal
 * before its items are sold and is released afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NHibernate.Criterion;
using System.IO;
using System.Reflection;
using System.Xml;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.SqlCommand;
using Iesi.Collections.Generic;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    // Guarda os métodos pertinentes a manipulação das Pré-Contas
    public class PreConta
    {
        /// <summary>
        /// Row count of the caixa table seen by the last check in AtualizarDadosUltimoCaixaAberto.
        /// It starts at int.MinValue, so the first call sees a negative value and always reloads
        /// the last caixa from the database. After that it only grows when a later count is higher.
        /// </summary>
        private static int qtdLinhasTabelaCaixaUltimaVerificacao = -2147483648;
        /// <summary>
        /// Set to true once ValidarEquivalenciaPropriedadesPreContaVenda finishes without throwing,
        /// so the reflection comparison is done at most once per process after a pass. A failing
        /// check throws before this is set, so the next call runs the comparison again.
        /// </summary>
        private static bool validouEquivalenciaPropriedadesPreContaVenda = false;
        public static Data.Interfaces.DelegateMetodoBotao3TelaListagem MetodoExcluirPreContaExterna;

        #region PreConta Externa

        /// <summary>
        /// Parses every *.txt file in the import folder whose lowered name contains "os" into a
        /// PreConta wrapped in a PreContaExterna. Each line is split on '#': a line whose first
        /// field is c fills the header, and each o line becomes an ItemPreConta. Money and quantity
        /// fields arrive as whole numbers in hundredths and are divided by 100. An unset or missing
        /// folder returns an empty list. A failure inside one file is logged and the loop moves on
        /// to the next file, so one bad file never hides the others.
        /// </summary>
        private static IList<PreContaExterna> recuperarOSAbertasServicoPreContas()
        {
            IList<PreContaExterna> retorno = new List<PreContaExterna>();

            // The folder comes from a per-machine generic profile setting, so each terminal can
            // point at its own import folder or have none.
            string caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Importacao_PreContas_Externas);

            // An unset folder is logged only when GerarLogsAdicionais is on. A folder that is
            // configured but does not exist is always logged below.
            if(caminho.IsNullOrTrimEmpty())
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, String.Format("ATENÇÃO: Foi abortada a importação de OS do {0} pois não foi configurada a pasta de importação dos arquivos nesta máquina", ObterNomeServicoIntegradorExterno()));

                return retorno;
            }
            if (!Directory.Exists(caminho))
            {
                Util.GerarLog(TiposLog.Erro, String.Format("ATENÇÃO: Foi abortada a importação de OS do {0} pois não foi encontrada a pasta de importação dos arquivos - " + caminho, ObterNomeServicoIntegradorExterno()));
                return retorno;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(caminho);

            // The name is lowered before the match, so "OS", "Os" and "os" all qualify, wherever
            // they appear in the name.
            FileInfo[] infoArquivos = dirInfo.GetFiles("*.txt").Where(a => a.Name.ToLower().Contains("os")).ToArray();
            foreach (FileInfo info in infoArquivos)
            {
                try
                {
                    // Files from the integrator mapped from setting value 2 are read as UTF-8.
                    // Every other integrator uses Encoding.Default, which on .NET Framework is the
                    // machine's ANSI code page. Reading with the wrong encoding would garble
                    // accented names and addresses.
                    Encoding encodingOS = Encoding.Default;
                    if (obterTipoServicoIntegradorExternoPreContas() == IntegradoresPreConta.Car360)
                        encodingOS = Encoding.UTF8; 

                    using (StreamReader reader = new StreamReader(info.FullName, encodingOS))
                    {
                        // The OS number is the text between the first "os" and the next dot: "os"
                        // is replaced by a dot and the name is split on dots. Example: "xos42.txt"
                        // becomes "x.42.txt", which splits into x, 42 and txt, so element 1 is
                        // "42". The same number is used later to strip "os<number>" when reading
                        // the plate.
                        string[] partesNomeOSAux = info.Name.ToLower().Replace("os", ".").Split('.');
                        string numeroOS = partesNomeOSAux[1];

                        // Files whose extracted number does not convert to a value above zero are
                        // passed over silently and produce no PreContaExterna.
                        if (Util.ToInt32(numeroOS) > 0)
                        {
                            string linha;
                            Data.PreConta preConta = new Data.PreConta();
                            // Created on the first rejected product only. It stays null when every
                            // product is found, and that is how the warning text is left out of
                            // Observacao.
                            StringBuilder sbProdutosNaoEncontrados = null;
                            int qtdProdutoNaoEncontrado = 0;

                            string cpfVendedor, numeroCPF_Consumidor;
                            
                            // Filled from the header and then applied as Atendente to every
                            // following item line. A c line must come before the o lines for the
                            // items to get an attendant.
                            string cpfFuncionario = null;

                            while ((linha = reader.ReadLine()) != null)
                            {
                                // Fields are read by fixed position with no length check, so each
                                // line layout must carry at least as many '#' fields as the
                                // indexes used below.
                                string[] vet = linha.Split('#');
                                if (vet[0].ToLower() == "c")
                                {
                                    //Cabeçalho
                                    preConta.DataHoraInicioOperacaoCPU = DateTime.Now;

                                    // TryParseExact leaves MinValue here on failure, but the value
                                    // is only copied into the tab when parsing succeeds.
                                    DateTime dataHoraAux = DateTime.MinValue;
                                    // When the first 14 characters of the file name parse as
                                    // yyyyMMddHHmmss, they replace the import time as the tab's
                                    // start time. Otherwise DateTime.Now, set just above, stays.
                                    if((info.Name.Length >= 14) && (DateTime.TryParseExact(info.Name.Substring(0, 14), "yyyyMMddHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHoraAux)))
                                        preConta.DataHoraInicioOperacaoCPU = dataHoraAux;

                                    if (info.Name.Length >= 20)
                                    {
                                        // Takes everything after the 14 timestamp characters,
                                        // removes hyphens, the "os<number>" part and ".txt", and
                                        // uppercases the rest. The result is used as the vehicle
                                        // plate only if ValidarPlacaVeiculo accepts it. Example: a
                                        // name made of 14 digits followed by "abc1234-os42.txt"
                                        // leaves "ABC1234". The length of at least 20 keeps
                                        // Substring(14) from running past the end of a short name.
                                        string possivelPlaca = info.Name.ToLower().Substring(14).Replace("-", "").Replace("os"+ numeroOS, "").Replace(".txt", "").ToUpper();
                                        if (possivelPlaca.ValidarPlacaVeiculo())
                                            preConta.PlacaVeiculo = possivelPlaca;
                                    }

                                    // Header layout by position: 1 customer name cut to 40, 2
                                    // address cut to 80, 5 mileage, 7 seller CPF, 8 customer
                                    // CPF/CNPJ cut to 14, 9 employee CPF cut to 14, and 10
                                    // subtotal discount in hundredths. Fields 3, 4 and 6 are not
                                    // read.
                                    preConta.NomeConsumidor = vet[1].Trim().SubstringEx(40);
                                    preConta.Endereco_Consumidor = vet[2].Trim().SubstringEx(80);
                                    // Mileage is taken as an integer through the ToInt32
                                    // extension, without the divide-by-100 rule that applies to
                                    // money fields.
                                    preConta.Kilometragem = vet[5].Trim().ToInt32();
                                    cpfVendedor = vet[7].Trim();
                                    numeroCPF_Consumidor = vet[8].Trim().SubstringEx(14);
                                    // The document is stored and the customer is looked up only
                                    // when the value passes the CPF or the CNPJ check. Otherwise
                                    // the tab keeps no customer and no document, and
                                    // ImportarPreContaServicoIntegradorExterno later has no
                                    // customer to reconcile.
                                    if (!numeroCPF_Consumidor.IsNullOrEmpty() && (numeroCPF_Consumidor.CPFValido() || numeroCPF_Consumidor.CNPJValido()))
                                    {
                                        preConta.CPF_CNPJ_Consumidor = numeroCPF_Consumidor;
                                        preConta.Cliente = Cliente.RecuperarPorCPF_CNPJ(preConta.CPF_CNPJ_Consumidor);
                                    }

                                    // The employee CPF read here is only used later, for each
                                    // item, and only if it is a valid CPF.
                                    cpfFuncionario = vet[9].Trim().SubstringEx(14);
                                    preConta.ValorDescontoSubtotal = vet[10].Trim().ToDouble();
                                    // Example: a raw field of 1550 becomes a subtotal discount of
                                    // 15.50.
                                    preConta.ValorDescontoSubtotal = Math.Round(preConta.ValorDescontoSubtotal / 100, 2);
                                }
                                else if (vet[0].ToLower() == "o")
                                {
                                    //Produtos
                                    ItemPreConta itemPreConta = new ItemPreConta();

                                    // Each item records which integrator it came from.
                                    // DesfazerBaixaPreContaExterna later uses this to find the
                                    // files to restore after the items have become sale items.
                                    itemPreConta.IntegradorPreConta = obterTipoServicoIntegradorExternoPreContas();
                                    // Items are numbered 1, 2, 3… in the order they are accepted.
                                    // Rejected products are never added, so they take no number
                                    // and the numbering has no gaps.
                                    itemPreConta.NumeroItem = (short)(preConta.Itens.Count + 1);
                                    // Source key in the form "<OS number>|<item number>", for
                                    // example "42|3". ObterNumerosPreContasExternas splits it on
                                    // '|' to list the OS numbers behind a tab.
                                    itemPreConta.OrigemPreContaExterna = string.Format("{0}|{1}", numeroOS, itemPreConta.NumeroItem);
                                    // Item layout by position: 2 product code, 3 quantity, 4 unit
                                    // price, 6 item discount or surcharge, 7 share of the subtotal
                                    // discount, 8 total, 9 status. All numeric fields are in
                                    // hundredths, so a raw 250 becomes 2.50.
                                    itemPreConta.Quantidade = vet[3].Trim().ToDouble();
                                    itemPreConta.Quantidade = Math.Round(itemPreConta.Quantidade / 100, 2);
                                    itemPreConta.PrecoUnitario = vet[4].Trim().ToDouble();
                                    itemPreConta.PrecoUnitario = Math.Round(itemPreConta.PrecoUnitario / 100, 2);
                                    itemPreConta.ValorDescontoAcrescimo = vet[6].Trim().ToDouble();
                                    itemPreConta.ValorDescontoAcrescimo = Math.Round(itemPreConta.ValorDescontoAcrescimo / 100, 2);
                                    itemPreConta.ValorRateadoDescontoAcrescimoSubtotal = vet[7].Trim().ToDouble();
                                    itemPreConta.ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemPreConta.ValorRateadoDescontoAcrescimoSubtotal / 100, 2);
                                    itemPreConta.ValorTotal = vet[8].Trim().ToDouble();
                                    itemPreConta.ValorTotal = Math.Round(itemPreConta.ValorTotal / 100, 2);
                                    // Only status c marks the item Cancelado. Any other value,
                                    // including an empty field, makes it Ativo.
                                    itemPreConta.Situacao = (vet[9].Trim().ToLower() == "c") ? SituacoesItemVenda.Cancelado : SituacoesItemVenda.Ativo;

                                    // The employee is searched only for a non-blank, valid CPF.
                                    // Otherwise the item has no attendant, and no stock location
                                    // can be chosen for that attendant below.
                                    if(!cpfFuncionario.IsNullOrTrimEmpty() && cpfFuncionario.CPFValido())
                                        itemPreConta.Atendente = Funcionario.RecuperarPorCPF(cpfFuncionario);

                                    // The code is cut to 20 characters, the same width
                                    // ExportarProdutosParaServicoPreContas pads codes to.
                                    string codigoProduto = vet[2].Trim().SubstringEx(20);
                                    if (!Util.IsNullOrEmpty(codigoProduto))
                                    {
                                        // Lookup tries the code as a barcode first. It falls back
                                        // to reading it as a product id only when it converts to a
                                        // positive integer. This mirrors the export, which sends
                                        // the first barcode or else the id.
                                        itemPreConta.Produto = Produto.RecuperarPorCodigoBarras(codigoProduto);
                                        if (itemPreConta.Produto == null)
                                        {
                                            int produtoId = Util.ToInt32(codigoProduto);
                                            if (produtoId > 0)
                                                itemPreConta.Produto = Produto.RecuperarPorId(produtoId);
                                        }
                                    }

                                    // Products that are missing, have id 0 or are inactive are
                                    // rejected. They are never attached to the tab and only show
                                    // up in the warning text.
                                    if (itemPreConta.Produto == null || itemPreConta.Produto.Id == 0 || !itemPreConta.Produto.Ativo)
                                    {
                                        if (sbProdutosNaoEncontrados == null)
                                        {
                                            sbProdutosNaoEncontrados = new StringBuilder();
                                            // The heading is added once, together with a blank
                                            // line, on the first rejection.
                                            sbProdutosNaoEncontrados.AppendLine(string.Format("ATENÇÃO! O(s) seguinte(s) produto(s) constam no orçamento recebido do {0}, mas não foram encontrados no sistema, portanto foram rejeitados.", ObterNomeServicoIntegradorExterno()));
                                            sbProdutosNaoEncontrados.AppendLine();
                                        }
                                        qtdProdutoNaoEncontrado++;
                                        // Every rejection is counted, but only the first three
                                        // codes are listed, which keeps the observation short for
                                        // large orders.
                                        if (qtdProdutoNaoEncontrado <= 3)
                                            sbProdutosNaoEncontrados.AppendLine(String.Format("Código no {0}: {1}", ObterNomeServicoIntegradorExterno(), codigoProduto));
                                    }
                                    else
                                    {
                                        itemPreConta.PreConta = preConta;
                                        preConta.Itens.Add(itemPreConta);
                                        // The net total is rebuilt from scratch over active items
                                        // after each accepted one, so cancelled lines never count.
                                        // Example: active items of 10.00 and 5.50 plus a cancelled
                                        // 3.00 give 15.50.
                                        if (!preConta.Itens.IsNullOrEmpty())
                                            preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo).Sum(p => p.ValorTotal), 2);

                                        //o PAA agora vai efetivar a Venda da OS de fato, e por isso precisa preencher o Local de Estoque do Item da Preconta para poder reservar corretamente o estoque de produtos no momento da efetivação da Venda + Liquidação
                                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Controle_De_Estoque_De_Produtos_Por_Local) == "s")
                                        {
                                            //Carrega o estoque do produto do atendente
                                            EstoqueProdutoLocal estoqueProdutoLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemPreConta.Produto, itemPreConta.Atendente);
                                            
                                            // The stock location id is copied only when both the
                                            // EstoqueProdutoLocal and its LocalEstoque are loaded
                                            // with positive ids. Otherwise IdLocalEstoque keeps
                                            // its default.
                                            if (estoqueProdutoLocal != null && estoqueProdutoLocal.Id > 0)
                                            {
                                                if (estoqueProdutoLocal.LocalEstoque != null && estoqueProdutoLocal.LocalEstoque.Id > 0)
                                                    itemPreConta.IdLocalEstoque = estoqueProdutoLocal.LocalEstoque.Id;

                                                // Evicting detaches the stock record from the shared
                                                // Sistema.Sessao, so later flushes on that session
                                                // do not track or write it.
                                                Sistema.Sessao.Evict(estoqueProdutoLocal);
                                            }
                                        }
                                    }
                                }
                            }

                            // The rejection report becomes the tab's Observacao and is closed with
                            // a line saying whether nothing or only part of the order was
                            // imported.
                            if (sbProdutosNaoEncontrados != null)
                            {
                                sbProdutosNaoEncontrados.AppendLine();

                                if (preConta.Itens == null || preConta.Itens.Count == 0)
                                    sbProdutosNaoEncontrados.AppendLine("Nenhum produto desse orçamento foi importado!");
                                else
                                    sbProdutosNaoEncontrados.AppendLine("Apenas os itens encontrados foram importados.");

                                preConta.Observacao = sbProdutosNaoEncontrados.ToString();
                            }

                            // A PreContaExterna is returned even when every item was rejected, so
                            // the OS still shows up with its Observacao. The file's full path is
                            // kept as Origem, which import and delete later use to claim or move
                            // the file.
                            PreContaExterna preContaExterna = new PreContaExterna(preConta, obterTipoServicoIntegradorExternoPreContas(), info.FullName, numeroOS);
                            retorno.Add(preContaExterna);
                        }

                        reader.Close();
                    }
                }
                catch (Exception e)
                {
                    // The exception details and the file path are logged. The file stays in place
                    // and is read again on the next scan.
                    Util.GerarLog(TiposLog.Erro, String.Format("ERRO - Erro ao tentar importar Pré Conta gerada pelo {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), info.FullName, Util.GetExceptionDetails(e)));
                }
            }

            return retorno;
        }

        /// <summary>
        /// Maps the integrator setting to the enum: 1 and 2 map to the two file-based integrators,
        /// and any other value maps to Nenhum.
        /// </summary>
        private static IntegradoresPreConta obterTipoServicoIntegradorExternoPreContas()
        {
            int valorPerfilGenerico = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreContas_ExternasIntegradoras_Importar_Exportar_Clientes_Produtos_Preços).ToInt32();

            if (valorPerfilGenerico == 1)
                return IntegradoresPreConta.Inforlub;
            else if (valorPerfilGenerico == 2)
                return IntegradoresPreConta.Car360;
            else
                return IntegradoresPreConta.Nenhum;
        }

        /// <summary>
        /// Gera o arquivo XML com a lista de clientes a ser enviado para o serviço de pré contas configurado
        /// </summary>
        public static void ExportarClientesParaServicoPreContas()
        {
            // Writes the customer list as an indented UTF-8 XML file named CLI<yyyyMMddHHmmss>.XML
            // in the export folder. Earlier CLI*.XML files are deleted first, so normally only the
            // newest export remains. Each customer becomes a row element inside a table root.
            // Every outcome, including exceptions, is reported to the user through
            // ComunicacaoUsuario and logged, never thrown to the caller.
            try
            {
                // Uses the export folder setting, which is separate from the import folder read by
                // recuperarOSAbertasServicoPreContas.
                String caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Exportacao_Dados_PreContas_Externas);

                if (caminho.IsNullOrTrimEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não é possível fazer a exportação de clientes, pois não foi configurada nesta máquina a pasta de exportação de dados para o {0}", ObterNomeServicoIntegradorExterno()), TiposMensagem.Erro);
                    return;
                }

                // The timestamp to the second makes each export name distinct. The CLI prefix is
                // what the clean-up pattern below matches.
                String nomeArquivo = "CLI" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".XML";

                #region Apaga arquivos anteriores

                // A missing folder is created instead of being treated as an error, unlike on the
                // import side.
                if (Directory.Exists(caminho))
                {
                    String[] arquivos = Directory.GetFiles(caminho, "CLI*.XML");

                    foreach (String arquivo in arquivos)
                    {
                        try
                        {
                            // Delete failures are swallowed, so a file locked by the integrator
                            // does not stop the new export. A stale file may then stay beside the
                            // new one.
                            File.Delete(arquivo);
                        } catch { }
                    }
                }
                else
                    Directory.CreateDirectory(caminho);

                #endregion
                
                int qtdClientes = 0;

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando clientes");
                // The customer query shows its own status message and hides it before the empty
                // check, so the message box below is not shown over a status panel.
                List<Data.Cliente> clientes = Cliente.RecuperarTodosParaServicoPreContas();
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (clientes.IsNullOrEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum cliente ativo", TiposMensagem.Alerta);
                    return;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo de exportação de clientes para o " + ObterNomeServicoIntegradorExterno());

                // The file is created before any row is written; a crash partway closes the
                // writer and deletes the truncated file before the error reaches the outer catch.
                XmlTextWriter writer = new XmlTextWriter(Path.Combine(caminho, nomeArquivo), Encoding.UTF8);
                try
                {
                writer.Formatting = Formatting.Indented;

                writer.WriteStartDocument();

                writer.WriteStartElement("table");

                foreach (Data.Cliente cliente in clientes)
                {
                    writer.WriteStartElement("row");

                    // Field widths are capped with SubstringEx: name 50, e-mail 40, street,
                    // complement and district 40, number 6, city 95, country 40, CEP 14, document
                    // 40.
                    writer.WriteElementString("NM_CONSUMIDOR", cliente.Nome.SubstringEx(50));
                    writer.WriteElementString("FL_TIPO_PESSOA", cliente.TipoPessoa);

                    // Sex and birthday are written only for natural persons, meaning customers
                    // with a Fisica record.
                    if (cliente.Fisica != null)
                        writer.WriteElementString("FL_SEXO", cliente.Fisica.Sexo);

                    // Only the first phone of each type (fixed, commercial, mobile) is exported.
                    // Further numbers of the same type are dropped.
                    Telefone telefoneFixo = cliente.Telefones.FirstOrDefault(t => t.TipoTelefone == (Int16)TipoTelefoneFone.Fixo);
                    Telefone telefoneComercial = cliente.Telefones.FirstOrDefault(t => t.TipoTelefone == (Int16)TipoTelefoneFone.Comercial);
                    Telefone telefoneCelular = cliente.Telefones.FirstOrDefault(t => t.TipoTelefone == (Int16)TipoTelefoneFone.Celular);

                    if (telefoneFixo != null)
                        writer.WriteElementString("DS_TELEFONE_FIXO", telefoneFixo.NumeroTelefone);

                    if (telefoneCelular != null)
                        writer.WriteElementString("DS_TELEFONE_CELULAR", telefoneCelular.NumeroTelefone);

                    if (telefoneComercial != null)
                        writer.WriteElementString("DS_TELEFONE_COMERCIAL", telefoneComercial.NumeroTelefone);

                    // Only the first e-mail of the customer is exported, cut to 40 characters.
                    Email email = cliente.Emails.FirstOrDefault();
                    if (email != null)
                        writer.WriteElementString("DS_EMAIL", email.EnderecoEmail.SubstringEx(40));

                    if (cliente.Fisica != null)
                    {
                        // A natural person without a birth date goes through GetValueOrDefault to
                        // DateTime.MinValue, so both the day and the month are written as 1.
                        writer.WriteElementString("NR_DIA_ANIVERSARIO", cliente.Fisica.DataNascimento.GetValueOrDefault().Day.ToString());
                        writer.WriteElementString("NR_MES_ANIVERSARIO", cliente.Fisica.DataNascimento.GetValueOrDefault().Month.ToString());
                    }

                    // Document type codes written: 1 for a valid CPF and 2 for a valid CNPJ. A
                    // number that fails both checks still writes NR_DOCUMENTO, but with no
                    // ID_TIPO_DOCUMENTO. Without a CPF/CNPJ, the RG/IE is used, typed 3 for
                    // TipoPessoa "J" and 5 for anything else.
                    if (!cliente.NumeroCPFCNPJ.IsNullOrEmpty())
                    {
                        if (cliente.NumeroCPFCNPJ.CPFValido())
                            writer.WriteElementString("ID_TIPO_DOCUMENTO", "1");
                        else if (cliente.NumeroCPFCNPJ.CNPJValido())
                            writer.WriteElementString("ID_TIPO_DOCUMENTO", "2");

                        writer.WriteElementString("NR_DOCUMENTO", cliente.NumeroCPFCNPJ.SubstringEx(40));
                    }
                    else if (!cliente.NumeroRGIE.IsNullOrEmpty())
                    {
                        if (cliente.TipoPessoa == "J")
                            writer.WriteElementString("ID_TIPO_DOCUMENTO", "3");
                        else
                            writer.WriteElementString("ID_TIPO_DOCUMENTO", "5");

                        writer.WriteElementString("NR_DOCUMENTO", cliente.NumeroRGIE.SubstringEx(40));
                    }

                    // The address block is written only when a main address exists. City, state
                    // and country are added only as deep as the linked objects exist.
                    if (cliente.EnderecoPrincipal != null)
                    {
                        writer.WriteElementString("DS_ENDERECO", cliente.EnderecoPrincipal.Logradouro.SubstringEx(40));
                        writer.WriteElementString("NR_ENDERECO", cliente.EnderecoPrincipal.Numero.SubstringEx(6));
                        writer.WriteElementString("DS_COMPLEMENTO_ENDERECO", cliente.EnderecoPrincipal.Complemento.SubstringEx(40));
                        writer.WriteElementString("NM_BAIRRO", cliente.EnderecoPrincipal.Bairro.SubstringEx(40));

                        if (cliente.EnderecoPrincipal.Cidade != null)
                        {
                            writer.WriteElementString("NM_CIDADE", cliente.EnderecoPrincipal.Cidade.Nome.SubstringEx(95));
                            writer.WriteElementString("NM_ESTADO", cliente.EnderecoPrincipal.Cidade.UF);

                            if (cliente.EnderecoPrincipal.Cidade.Pais != null)
                                writer.WriteElementString("NM_PAIS", cliente.EnderecoPrincipal.Cidade.Pais.Nome.SubstringEx(40));
                        }

                        // CEP is turned into text before being cut to 14 characters, so it works
                        // whatever numeric type the property has.
                        writer.WriteElementString("NR_CEP", cliente.EnderecoPrincipal.CEP.ToString().SubstringEx(14));
                    }

                    writer.WriteEndElement();

                    qtdClientes++;
                }

                // Closes the table root. Close below then flushes and releases the file.
                writer.WriteEndElement();

                writer.Close();
                }
                catch
                {
                    writer.Close();
                    File.Delete(Path.Combine(caminho, nomeArquivo));
                    throw;
                }

                // The plural "s" is added only when more than one customer was written.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O arquivo de exportação de clientes para o {2} foi gerado, contendo {0} cliente{1}", qtdClientes, (qtdClientes > 1) ? "s" : String.Empty, ObterNomeServicoIntegradorExterno()), TiposMensagem.Alerta);
            }
            catch (Exception e)
            {
                string erroMensagem = String.Format("Não foi possível gerar o arquivo de exportação de clientes para o {0}.\r\n\r\nDetalhes: {1}", ObterNomeServicoIntegradorExterno(), Util.GetExceptionDetails(e));
                Util.GerarLog(TiposLog.Erro, "ERRO: " + erroMensagem);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(erroMensagem, TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Gera o arquivo de produtos a ser enviado para o serviço de pré contas configurado
        /// </summary>
        public static void ExportarProdutosParaServicoPreContas()
        {
            // Writes every product returned by Produto.RecuperarTodos, ordered by Id, as one
            // fixed-layout '#'-separated text line into <yyyyMMddHHmmss>T.txt in the export
            // folder. Earlier 20*.txt files are deleted first. Errors are logged and shown to the
            // user, never thrown.
            try
            {
                String caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Exportacao_Dados_PreContas_Externas);

                if (caminho.IsNullOrTrimEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível fazer a exportação de produtos, pois não foi configurada nesta máquina a pasta de exportação de dados para o " + ObterNomeServicoIntegradorExterno(), TiposMensagem.Erro);
                    return;
                }

                int numeroProdutos = 0;
                // Set to false and never changed in this method, so the name always ends in T and
                // previous 20*.txt files are always deleted.
                bool exportarPrecosOutroPDV = false;

                StringBuilder sb = new StringBuilder();

                // The file name starts with the four-digit year, which is why the clean-up pattern
                // is 20*.txt.
                String nomeArquivo = DateTime.Now.ToString("yyyyMMddHHmmss") + (exportarPrecosOutroPDV ? "P" : "T") + ".txt";

                #region Apaga arquivos anteriores

                // Like the customer export, a missing folder is created, and files that cannot be
                // deleted are passed over silently.
                if (Directory.Exists(caminho))
                {
                    if (!exportarPrecosOutroPDV)
                    {
                        String[] arquivos = Directory.GetFiles(caminho, "20*.txt");

                        foreach (String arquivo in arquivos)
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
                    Directory.CreateDirectory(caminho);

                #endregion

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando produtos");
                List<Data.Produto> produtos = Produto.RecuperarTodos("Id", true);

                if (produtos.IsNullOrEmpty())
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram encontrados produtos ativos");
                    return;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo de exportação de produtos para o " + ObterNomeServicoIntegradorExterno());

                // Each product yields exactly one line, and numeroProdutos counts the lines
                // written.
                foreach (Data.Produto produto in produtos)
                {
                    string linhaProduto = "P#";
                    // The exported code is the first barcode when there is one and it is not
                    // blank; otherwise it is the product id. The import looks codes up the same
                    // way, barcode first and then id, so exported codes can be matched back.
                    string codigoFiscalProduto = !produto.CodigosBarras.IsNullOrEmpty() && !produto.CodigosBarras.First().CodigoBarra.IsNullOrTrimEmpty()
                        ? produto.CodigosBarras.First().CodigoBarra : produto.Id.ToString();

                    // Line layout: "P#", code padded to 20, description padded to 50, unit symbol
                    // padded to 20, and the price in hundredths left-padded with zeros to 9, each
                    // field ending in '#'. PadRight never cuts, so a longer description widens its
                    // field and shifts the rest of the line.
                    linhaProduto += codigoFiscalProduto.PadRight(20, ' ') + "#";
                    linhaProduto += produto.Descricao.PadRight(50, ' ') + "#";
                    linhaProduto += produto.SiglaUnidadeMedida.PadRight(20, ' ') + "#";
                    // The price is rounded to cents and scaled to hundredths. Example: 12.5
                    // becomes 1250, written as 000001250.
                    string preco = (Math.Round(Math.Round(produto.PrecoVendaVista.GetValueOrDefault(), 2) * 100, 2)).ToString();
                    linhaProduto += preco.PadLeft(9, '0') + "#";

                    sb.AppendLine(linhaProduto);
                    numeroProdutos++;
                }

                // The whole file is built in memory and written in one call, so a failure while
                // building leaves no partial file.
                File.WriteAllText(Path.Combine(caminho, nomeArquivo), sb.ToString());

                // The plural "s" is added only when more than one product was written.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O arquivo de exportação de produtos para o {2} foi gerado, contendo {0} produto{1}", numeroProdutos, (numeroProdutos > 1) ? "s" : String.Empty, ObterNomeServicoIntegradorExterno()), TiposMensagem.Alerta);
            }
            catch (Exception e)
            {
                string erroMensagem = String.Format("Não foi possível gerar o arquivo de exportação de produtos para o {0}.\r\n\r\nDetalhes: {1}", ObterNomeServicoIntegradorExterno(), Util.GetExceptionDetails(e));
                Util.GerarLog(TiposLog.Erro, "ERRO: " + erroMensagem);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(erroMensagem, TiposMensagem.Erro);
            }
        }

        #endregion PreConta Externa

        /// <summary>
        /// Builds a Venda from the PreConta with Util.ConverterTipoObjeto, then converts each item
        /// to an ItemVenda pointing back at the new Venda and adds it to the Venda's items.
        /// ValidarEquivalenciaPropriedadesPreContaVenda checks that the two class pairs keep
        /// matching properties, which is what this copying relies on.
        /// </summary>
        public static Data.Venda ConverterParaVenda(Data.PreConta preConta)
        {
            Data.Venda venda = Util.ConverterTipoObjeto<Data.Venda>(preConta);
            foreach (ItemPreConta itemPreConta in preConta.Itens)
            {
                ItemVenda itemVenda = Util.ConverterTipoObjeto<ItemVenda>(itemPreConta);
                itemVenda.Venda = venda;
                venda.Itens.Add(itemVenda);
            }
            return venda;
        }

        /// <summary>
        /// Método para conversão dos comandos do DAO de itens de Venda para ItensPreConta para recuperar do banco remoto (PAA e SmartPOS)
        /// via SOAP
        /// </summary>
        internal static List<ComandoBD> ConverterComandosDAOVendaParaPreConta(List<ComandoBD> comandos)
        {
            // Keeps one converted PreConta per Venda id, so every command for the same sale,
            // whether it carries the sale or one of its items, ends up pointing to a single
            // PreConta instance.
            var dicionario = new Dictionary<int, Data.PreConta>();

            foreach (var comando in comandos)
            {
                // Compares exact types, so subclasses of Venda or ItemVenda, and commands carrying
                // any other object, are left as they are.
                if (comando.Objeto.GetType() == typeof(Data.Venda))
                {
                    // A repeated Venda command reuses the PreConta already converted for that id
                    // instead of creating a second one.
                    int idVenda = (comando.Objeto as Data.Venda).Id;
                    if (dicionario.ContainsKey(idVenda))
                        comando.Objeto = dicionario[idVenda];
                    else
                    {
                        comando.Objeto = Util.ConverterTipoObjeto<Data.PreConta>(comando.Objeto);
                        dicionario.Add(idVenda, comando.Objeto as Data.PreConta);
                    }
                }
                else if (comando.Objeto.GetType() == typeof(ItemVenda))
                {
                    var itemVenda = comando.Objeto as ItemVenda;
                    // Items whose Venda is null get id 0. They are converted but left with no
                    // parent PreConta.
                    int idVenda = itemVenda.Venda != null ? itemVenda.Venda.Id : 0;

                    comando.Objeto = Util.ConverterTipoObjeto<ItemPreConta>(comando.Objeto);
                    if (idVenda > 0)
                    {
                        // When the sale was not seen yet, its PreConta is converted from the
                        // item's own Venda and cached, so a later command for that sale reuses it.
                        if (dicionario.ContainsKey(idVenda))
                            (comando.Objeto as ItemPreConta).PreConta = dicionario[idVenda];
                        else
                        {
                            (comando.Objeto as ItemPreConta).PreConta = Util.ConverterTipoObjeto<Data.PreConta>(itemVenda.Venda);
                            dicionario.Add(idVenda, (comando.Objeto as ItemPreConta).PreConta);
                        }
                    }
                }
            }

            // Returns the same list, with each command's object replaced in place.
            return comandos;
        }

        public static Data.FichaPreConta RecuperarFicha(int numFicha)
        {
            // Loads the ficha by id with its PreConta joined by a left outer join, so a ficha that
            // has no tab is still returned, with PreConta null.
            var query = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>().Add(NHibernate.Criterion.Restrictions.IdEq(numFicha)).CreateAlias("this.PreConta", "PreConta", JoinType.LeftOuterJoin);

            var ficha = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, query, 7);

            return ficha;
        }


        /// <summary>
        /// Loads one PDA by id, capped to a single row, through the same DAO unproxy helper used
        /// for fichas.
        /// </summary>
        public static PDA RecuperarPDAPorId(int numeroPDA)
        {
            var crit = Sistema.Sessao.CreateCriteria<PDA>();
            crit.Add(NHibernate.Criterion.Restrictions.IdEq(numeroPDA)); crit.SetMaxResults(1);
           
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PDA>(Sistema.Sessao, crit, 3);
        }

        #region Efetivar Venda Pre Conta

        public delegate void DelegateEventoApresentarPainelItensVendidos();

        /// <summary>
        /// Raised after each item is sold, and again after a cancelled item is removed, so a screen
        /// can refresh its list of sold items. It is null-checked before use, so having no
        /// subscriber is fine.
        /// </summary>
        public static event DelegateEventoApresentarPainelItensVendidos EventoApresentarPainelItensVendidos;

        /// <summary>
        /// Sells the active items of a ficha's tab one by one into PDV.VendaAtual. The ficha is
        /// first saved as Baixando by this terminal and set as PDV.FichaEmEdicao. Each item is
        /// converted to ItemVenda, repriced for the customer's special price, and checked for
        /// entity, unit price, quantity and total before PDV.VenderItem. Under PAA a failed check
        /// with a message returns false at once, with mensagemErro set; otherwise the message is
        /// shown and that item is skipped. Returns true when at least one item sold; if none did,
        /// the ficha goes back to Aberta_Selecionada.
        /// </summary>
        public static bool EfetivarVendaPreConta(Data.FichaPreConta ficha, out string mensagemErro, out bool erroValidarEntidadeItemVenda)
        {
            CacheDados.gravaLogPaa("Efetivando a venda da preConta");

            // Both out parameters start cleared, so a run without any check failure returns an
            // empty message and false.
            erroValidarEntidadeItemVenda = false;
            mensagemErro = "";

            //Inicializa a venda atual do PDV, na qual os itens serão salvos
            if (PDV.VendaAtual == null)
                PDV.VendaAtual = new Data.Venda();

            // The tab's special-price customer is copied onto the sale before the loop, so the
            // special-price lookup below sees it for every item.
            if (ficha.PreConta.ClientePrecoEspecial != null)
                PDV.VendaAtual.ClientePrecoEspecial = ficha.PreConta.ClientePrecoEspecial;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Vai iniciar baixa da ficha " + ficha.Id);

            //Marca a ficha como estando sendo usada por VenderPreConta
            ficha.Situacao = SituacoesFichaPreConta.Baixando;
            // The terminal number stored here is what RetornarSituacaoFicha compares with
            // Sistema.NumeroTerminal to tell that this terminal holds the ficha.
            ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
            // The ficha is saved before any item is sold, so other terminals see it as taken while
            // the loop runs.
            DAO.Salvar(ficha);
            PDV.FichaEmEdicao = ficha;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Marcou ficha como 'Baixando'");

            // Turns true on the first item VenderItem accepts. It decides both the return value
            // and whether the ficha goes back to open at the end.
            bool efetivouAoMenosUmItem = false;

            //Adiciona os itens da ficha na Venda e vende um a um
            foreach (ItemPreConta itemPreConta in ficha.PreConta.Itens.Where(x => x.Situacao == SituacoesItemVenda.Ativo).ToList())
            {
                // The status panel is shown only outside PAA, where there is a user interface to
                // show it.
                if(!CacheDados.ExecutandoAplicativoPAA)
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Baixando itens da pré conta");
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Vai baixar item " + itemPreConta.NumeroItem);
                //Transforma a instância de itemPreConta em uma itemVenda
                ItemVenda itemVenda = Util.ConverterTipoObjeto<ItemVenda>(itemPreConta);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Converteu item " + itemPreConta.NumeroItem);
                itemVenda.IdItemPreContaOrigem = itemPreConta.Id;
                // Copies the cancelled flag from the tab item. The loop only goes over active
                // items, so here it reflects the Ativo filter above.
                itemVenda.ItemCanceladoNaPreConta = itemPreConta.Situacao == SituacoesItemVenda.Cancelado;

                #region Preço especial

                // Set only when a special price is applied to this item. It later switches on the
                // discount/surcharge recalculation.
                bool precoEspecial = false;
                TiposDescontoAcrescimo tipo = TiposDescontoAcrescimo.Nenhum;

                // The special price applies when the sale has a customer or a special-price
                // customer with a positive id. ObterClientePrecoEspecial decides which of the two
                // is used.
                if ((PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0) || (PDV.VendaAtual.ClientePrecoEspecial != null && PDV.VendaAtual.ClientePrecoEspecial.Id > 0))
                {
                    bool valorTransferDesconto = false; //variável alterada no método abaixo pela referência passada como parâmetro
                    double novoPreco = PDV.ValidarPrecoEspecial(PDV.ObterClientePrecoEspecial(PDV.VendaAtual, PDV.VendaAtual.Cliente), itemVenda.Produto, itemVenda.Servico, itemVenda.Combustivel, itemVenda.PrecoUnitario, out tipo, false, ref valorTransferDesconto);

                    // A price returned with valorTransferDesconto set is not applied as a unit
                    // price here. Only a positive price without that flag becomes PrecoEspecial.
                    if (!valorTransferDesconto && novoPreco > 0)
                    {
                        itemVenda.PrecoEspecial = novoPreco;
                        precoEspecial = true;
                    }
                }
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Verificou preço especial");
                #endregion
                #region Venda do item
                //Instancia uma entidade (pode ser produto, serviço, bico ou abastecimento do PDV para ser usada na validaçao)
                TiposEntidadeItemVenda tipoEntidade = TiposEntidadeItemVenda.Produto;
                // Order of choice for the entity: a pending automation fuelling first, then a
                // nozzle (Bico), then a service. A product is the default when none of these has a
                // positive id.
                object entidade = itemVenda.Produto;
                double custo = 0;
                // The automation fuelling is wrapped in a new AbastecimentoPendente, because the
                // checks take that type rather than the fuelling itself.
                if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
                {
                    tipoEntidade = TiposEntidadeItemVenda.Abastecimento_Automacao_Comercial;
                    entidade = new AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
                }
                else if (itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                {
                    tipoEntidade = TiposEntidadeItemVenda.Bico;
                    entidade = itemVenda.Bico;
                }
                else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                {
                    tipoEntidade = TiposEntidadeItemVenda.Servico;
                    entidade = itemVenda.Servico;
                }

                // Fuel items need a current fuel price, and its cost is passed to the unit-price
                // check. When no current price exists, a message is shown and the item is skipped
                // with continue. For other items the cost stays 0.
                if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                {
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Vai consultar preço vigente do combustível " + itemVenda.Combustivel.Id);
                    //Recupera o preço vigente do combustível
                    PrecoCombustivel preco = Combustivel.RecuperarPrecoVigente(itemVenda.Combustivel);
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Consultou preço vigente do combustível " + itemVenda.Combustivel.Id);
                    if (preco == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}"
                            + "\r\n\r\nNão será possível efetivar a venda deste abastecimento, pois não foi encontrado preço vigente para o combustível", itemVenda.Bico.BicoFormatado, itemVenda.Combustivel.Descricao), TiposMensagem.Erro);
                        continue;
                    }
                    else
                        custo = preco.PrecoCusto.GetValueOrDefault();
                }
                // The sale type starts as NaoFiscal. Tabs from GestaoPatio, GestaoPatioDelivery or
                // IntegradorValeAlimentacao switch both this local value and
                // PDV.VendaAtual.TipoVenda to NaoFiscalEntregaFutura, and the local value is what
                // is passed to VenderItem.
                TiposVenda tipoVenda = TiposVenda.NaoFiscal;
                if(ficha.PreConta.IntegradorPreConta == IntegradoresPreConta.GestaoPatio || ficha.PreConta.IntegradorPreConta == IntegradoresPreConta.GestaoPatioDelivery)
                {
                    if (ficha.PreConta.IntegradorPreConta == IntegradoresPreConta.GestaoPatioDelivery)
                    {
                        // Delivery tabs also stamp the intermediary CNPJ, the company id at the
                        // intermediary and the intermediary flag on the sale. These are taken from
                        // the sale's own IntegradorPreConta.
                        PDV.VendaAtual.CNPJIntermediador = GerenciadorDelivery.ObterCNPJDelivery(PDV.VendaAtual.IntegradorPreConta);
                        PDV.VendaAtual.IdEmpresaNoIntermediador = GerenciadorDelivery.ObterIdEmpresaDelivery(PDV.VendaAtual.IntegradorPreConta);
                        PDV.VendaAtual.IndicadorIntermediador = true;
                    }
                    PDV.VendaAtual.TipoVenda = TiposVenda.NaoFiscalEntregaFutura;
                    tipoVenda = TiposVenda.NaoFiscalEntregaFutura;
                }
                //Caso a venda seja liquidação de vale alimentação seta o tipo de venda para Ent. Futura.
                if (ficha.PreConta.IntegradorPreConta == IntegradoresPreConta.IntegradorValeAlimentacao)
                {
                    PDV.VendaAtual.TipoVenda = TiposVenda.NaoFiscalEntregaFutura;
                    tipoVenda = TiposVenda.NaoFiscalEntregaFutura;
                }

                //Quando o item da pré conta não tem produto associado no PAA, valida como abastecimento pendente
                if (CacheDados.ExecutandoAplicativoPAA && itemPreConta.Produto == null)
                {
                    tipoEntidade = TiposEntidadeItemVenda.Abastecimento_Automacao_Comercial;
                    entidade = itemPreConta.AbastecimentoPendente;
                }

                //Faz as validações necessárias do item
                string mensagemErroValidacao;
                // erroValidarEntidadeItemVenda is overwritten for each item checked, so the caller
                // sees the flag from the last item that reached this check.
                if (!PDV.ValidarEntidadeItemVenda(tipoEntidade, entidade, itemVenda.ModoIdentificacaoEntidadeItemVenda, out mensagemErroValidacao, out erroValidarEntidadeItemVenda))
                {
                    // A failed check with an empty message skips the item quietly, in every
                    // application.
                    if (!mensagemErroValidacao.IsNullOrTrimEmpty())
                    {
                        // Under PAA the whole call returns at the first failing check that has a
                        // message. Remaining items are not tried, and the ficha keeps the Baixando
                        // state set above.
                        if(CacheDados.ExecutandoAplicativoPAA)
                        {
                            mensagemErro = mensagemErroValidacao;
                            return false;
                        }
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErroValidacao);
                    }
                }
                else
                {
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Fazendo validações do item - 1");

                    TipoInconsistencia tipoMensagem = TipoInconsistencia.Erro;
                    // The unit-price check uses the special price when one was applied, or the tab
                    // price otherwise, together with the fuel cost (0 for non-fuel items).
                    if (!PDV.ValidarPrecoUnitarioItemVenda(tipoEntidade, entidade, itemVenda.PrecoEspecial > 0 ? itemVenda.PrecoEspecial : itemVenda.PrecoUnitario, custo, out mensagemErroValidacao, out tipoMensagem))
                    {
                        // A price warning (Aviso) can be accepted: always under PAA, and elsewhere
                        // only when the user answers yes. An error, or an empty message, leaves
                        // aceitarPreco false and the item is skipped.
                        bool aceitarPreco = false;
                        if (!mensagemErroValidacao.IsNullOrTrimEmpty())
                        {
                            if (tipoMensagem == TipoInconsistencia.Erro)
                            {
                                if (CacheDados.ExecutandoAplicativoPAA)
                                {
                                    mensagemErro = mensagemErroValidacao;
                                    return false;
                                }
                                else
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErroValidacao);
                            }
                            else if (tipoMensagem == TipoInconsistencia.Aviso)
                            {
                                if (CacheDados.ExecutandoAplicativoPAA || CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                                    mensagemErroValidacao, TiposMensagem.Information, false))
                                    aceitarPreco = true;
                            }
                        }

                        if (!aceitarPreco)
                        {
                            continue;
                        }
                    }

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Fazendo validações do item - 2");

                    // A quantity failure skips the item, or under PAA returns false when there is
                    // a message.
                    if (!PDV.ValidarQuantidadeItemVenda(tipoEntidade, entidade, itemVenda.Quantidade, true, out mensagemErroValidacao))
                    {
                        if (!mensagemErroValidacao.IsNullOrTrimEmpty())
                        {
                            if (CacheDados.ExecutandoAplicativoPAA)
                            {
                                mensagemErro = mensagemErroValidacao;
                                return false;
                            }
                            else
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErroValidacao);  
                        }
                    }
                    else
                    {
                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Erro, "Fazendo validações do item - 3");

                        //Calcula o valor de desconto/acréscimo, caso o item tenha entrado com preço especial
                        if (precoEspecial)
                        {
                            //Preenche o Valor de Desconto do Item
                            double valorTotalItemPrecoEspecial = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade, itemVenda.AditivoReagente));
                            double valorTotalItemPrecoNormal = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade, itemVenda.AditivoReagente));
                            double diferenca = Math.Round(valorTotalItemPrecoNormal - valorTotalItemPrecoEspecial, 2);
                            // The sign is dropped, so the direction of the adjustment is carried
                            // only by TipoDescontoAcrescimo.
                            if (diferenca < 0)
                                diferenca *= -1;
                            itemVenda.ValorDescontoAcrescimo = diferenca;
                            itemVenda.TipoDescontoAcrescimo = tipo;
                            itemVenda.ValorTotal = valorTotalItemPrecoNormal;
                        }

                        // The total check runs after the special-price recalculation, so it sees
                        // the normal-price total set above.
                        if (!PDV.ValidarValorTotalItemVenda(tipoEntidade, entidade, itemVenda.ValorTotal, out mensagemErroValidacao))
                        {
                            if (!mensagemErroValidacao.IsNullOrTrimEmpty())
                            {
                                if (CacheDados.ExecutandoAplicativoPAA)
                                {
                                    mensagemErro = mensagemErroValidacao;
                                    return false;
                                }
                                else
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErroValidacao);
                            }
                        }
                        else
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Erro, "Fazendo validações do item - 4");

                            // Called before every VenderItem, so once for each item that passes
                            // all checks.
                            Venda.TratarProgramaFidelidadeInicioVenda();

                            ItemVendaResumido itemVendaResumido = new ItemVendaResumido(itemVenda);
                            //Realiza a venda do item de fato, salvando-o e imprimindo no cupom
                            ResultadoMetodo retorno = PDV.VenderItem(itemVendaResumido, true, tipoVenda, TiposOrigemVenda.PreContaExterna, Sistema.UltimoCaixa, CacheDados.ExecutandoAplicativoPOSWiFi);
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Erro, "Executou venda do item");

                            if (retorno.Sucesso)
                            {
                                // Any successful item is enough for the ficha to stay out of the
                                // open state at the end.
                                efetivouAoMenosUmItem = true;
                                //Adiciona o item no painel
                                if (EventoApresentarPainelItensVendidos != null)
                                    EventoApresentarPainelItensVendidos();
                                if (Sistema.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Erro, "Atualizou painel de itens vendidos");
                                //Se o item ainda estiver cancelado o cancela
                                if (itemVenda.Situacao == SituacoesItemVenda.Cancelado)
                                {
                                    //Busca o número do último item vendido
                                    short numeroItemCancelado = PDV.VendaAtual.Itens.ElementAt(PDV.VendaAtual.Itens.Count - 1).NumeroItem;
                                    //Marca o item como cancelado
                                    if (PDV.CancelarItem(numeroItemCancelado))
                                    {
                                        //Remove o item cancelado da interface e do objeto VendaAtual
                                        Venda.CancelarItem(PDV.VendaAtual, numeroItemCancelado);
                                        //Adiciona o item no painel
                                        if (EventoApresentarPainelItensVendidos != null)
                                            EventoApresentarPainelItensVendidos();
                                    }
                                }
                            }
                            else
                            {
                                //Caso seja um item com cancelamento a mensagem de venda não deve ser apresentada
                                if(itemVenda.Situacao == SituacoesItemVenda.Ativo)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format(
                                        "{0} - {1}" +
                                        "\r\n\r\nNão foi possível efetivar a venda do item acima." +
                                        "\r\n\r\nDetalhes: {2}",
                                        itemVenda.CodigoFiscal, itemVenda.DescricaoItem, retorno.Mensagem), TiposMensagem.Erro);
                            }
                        }
                    }
                }
                #endregion
            }

            // The ficha is added to FichasBaixadasNestaVenda only when the sale has actually
            // started, so a sale where nothing was sold carries no ficha.
            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
            {
                PDV.VendaAtual.FichasBaixadasNestaVenda.Add(ficha);
            }

            // The editing marker is cleared on both outcomes. After a success the ficha itself is
            // left in the Baixando state.
            PDV.FichaEmEdicao = null;
            // The status panel is hidden in every application except the POS WiFi one.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (!efetivouAoMenosUmItem)
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos("Não vendeu item da ficha");
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Terminou baixa da ficha (NÃO imprimiu itens no cupom)");
                //Não efetivou a venda de nenhum item: marca a ficha como aberta novamente
                ficha.Situacao = SituacoesFichaPreConta.Aberta_Selecionada;

                ficha.NumeroTerminalEditando = 0;
                // Zero means no terminal holds the ficha.
                DAO.Salvar(ficha);

                // Under PAA the notice is only logged; elsewhere it is shown to the user.
                if (CacheDados.ExecutandoAplicativoPAA)
                    Util.GerarLog(TiposLog.Erro, "ATENÇÃO: Nenhum item dessa ficha pôde ser baixado, portanto a ficha continua em aberto!");
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: Nenhum item dessa ficha pôde ser baixado, portanto a ficha continua em aberto!", TiposMensagem.Information);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Ficha marcada como 'Em Aberto'");
            }
            else
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Terminou baixa da ficha (imprimiu itens no cupom)");
                //Efetivou a venda de pelo menos um item, não faz nada, pois depois que ele emitir o cupom o banco o põe como efetivado
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos +": SmartPOS/PreConta/EfetivarVendaPreConta - Terminou a baixa da ficha");
            }
            CacheDados.gravaLogPaa("Venda da preConta realizada");
            return efetivouAoMenosUmItem;
        }

        #endregion
        
        /// <summary>
        /// Saves the current sale as a PreConta and attaches it to the ficha, marked
        /// Aberta_Em_Edicao by this terminal, in one transaction. The PreConta's id is then copied
        /// back to venda.Id so later saves reach the same row. A null ficha or sale makes the call
        /// do nothing. On failure the transaction is closed without commit and the exception is
        /// thrown again.
        /// </summary>
        internal static void RegistrarInicioPreConta(Data.FichaPreConta ficha, Data.Venda venda)
        {
            if (ficha == null || venda == null)
                return;

            // The session is cleared before the transaction opens, so objects left over from
            // earlier work are not written along with these two commands.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            DAO.ObterTransacao(Sistema.Sessao);
           
            try
            {
                Data.PreConta preConta = Util.ConverterTipoObjeto<Data.PreConta>(venda);
                ComandoBD comando = new ComandoBD(preConta, TipoComandoBD.UpdateEInsertSeNaoAfetouRegistro);
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, comando);

                // The ficha points at the PreConta just written, so the ficha update stores its
                // id.
                ficha.PreConta = preConta;
                ficha.Situacao = SituacoesFichaPreConta.Aberta_Em_Edicao;
                ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
                comando = new ComandoBD(ficha, TipoComandoBD.Update);
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, comando);

                // Updates the data-change control within the same transaction, before the commit.
                Fiscal.AtualizarControleAlteracaoDados(Sistema.Sessao);

                DAO.FinalizarUsoTransacao(true);
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
                if(DAO.LazyLoad)
                    Sistema.Sessao.Evict(preConta);
                // The sale takes the tab's id after commit, which ties the in-memory sale to the
                // tab row.
                venda.Id = preConta.Id;
            }
            catch (Exception e)
            {
                string erro = Util.GetExceptionDetails(e);
                Console.WriteLine(erro);
                DAO.FinalizarUsoTransacao(false);
                throw (e);
            }
        }

        /// <summary>
        /// Puts a ficha back to Aberta_Disponivel with no editing terminal, marks its PreConta as
        /// Finalizada and detaches it from the ficha. Transfer records that name this ficha as
        /// destination are deleted. Everything runs in one transaction.
        /// </summary>
        public static void LiberarFicha(Data.FichaPreConta ficha)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            ficha.Situacao = SituacoesFichaPreConta.Aberta_Disponivel;
            ficha.NumeroTerminalEditando = 0;

            //Marca a pré conta dessa ficha como finalizada
            if (ficha.PreConta != null)
            {
                // The tab update is queued while the ficha still refers to the tab, so the
                // Finalizada state reaches the database before the link is cleared.
                ficha.PreConta.Situacao = SituacoesVenda.Finalizada;
                comandos.Add(new ComandoBD(ficha.PreConta, TipoComandoBD.Update));
                ficha.PreConta = null;
            }
            comandos.Add(new ComandoBD(ficha, TipoComandoBD.Update));

            // Transfers into this ficha are removed as well.
            // RecuperarTransferenciasItensParaPreContasAindaAbertas filters only by destination
            // ficha, so a new tab later opened on the same ficha would otherwise list the old
            // transfers.
            PrepararExclusaoTransferenciasItensParaFicha(ficha, ref comandos);

            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Adds a Delete command for every TransferenciaItensEntrePreContas whose IdFichaDestino is
        /// this ficha, and adds nothing when there are none. Transfers where this ficha is only the
        /// origin are kept. The caller runs the commands.
        /// </summary>
        public static void PrepararExclusaoTransferenciasItensParaFicha(Data.FichaPreConta ficha, ref List<ComandoBD> comandosBD)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<TransferenciaItensEntrePreContas>().Add(NHibernate.Criterion.Restrictions.Eq("IdFichaDestino", ficha.Id));
            List<TransferenciaItensEntrePreContas> transferencias = crit.List<TransferenciaItensEntrePreContas>().ToList();

            if (transferencias.IsNullOrEmpty())
                return;

            foreach (TransferenciaItensEntrePreContas transferencia in transferencias)
            {
                comandosBD.Add(new ComandoBD(transferencia, TipoComandoBD.Delete));
            }
        }

        public static bool VerificarPermissaoAcessoPDA()
        {
            // Checks stop at the first failure, in this order: PDA terminal number from 1 to 20,
            // terminal licence, permission "1.1.2", and an open caixa after refreshing
            // Sistema.UltimoCaixa. Each failure except the licence check shows its own message
            // here.
            if (Sistema.NumeroTerminalPDA <= 0 || Sistema.NumeroTerminalPDA > 20)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do terminal PDA não foi configurado corretamente.\r\nExecute o assistente de configuração e informe um número válido.", TiposMensagem.Erro);
                return false;
            }

            // Se o Terminal ou o Número do terminal não estiver licenciado acusa erro
            if (!Sistema.ValidarLicencaUsoTerminal())
                return false;

            // Se o usuário não tiver permissão acusa erro.
            if (!Seguranca.TemPermissao("1.1.2"))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Sistema.UsuarioAtual.Login + "\r\n\r\nEsse usuário não tem permissão de acesso ao PDA", TiposMensagem.Erro);
                return false;
            }

            //Recupera o último Caixa do banco
            AtualizarDadosUltimoCaixaAberto();

            //Caso não exista nenhum caixa aberto acusa erro pois só pode entrar no PDA após se abrir o PDV
            if (Sistema.UltimoCaixa == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível entrar no PDA enquanto não houver nenhum caixa aberto no PDV", TiposMensagem.Alerta);
                return false;
            }
            return true;
        }

        public static bool VerificarPermissaoGeracaoPreContasSaldoRemanescenteProdutos()
        {
            // Allowed only when at least one PDA terminal is licensed. On the national standard
            // client version it is further limited to a single registered company id.
            if (!(Sistema.Registro.QuantidadeTerminaisPDALicenciados > 0))
                return false;

            //Verifica se é a empresa habilitada para este recurso (e não está em duplo login com outros clientes)
            if (Sistema.VersaoClientePadraoNacional && !(Sistema.Registro.IdEmpresa == 6496))
                return false;
            
            return true;
        }

        public static void RetornarSituacaoFicha(Data.FichaPreConta ficha, SituacoesFichaPreConta situacaoAnteriorFicha)
        {
            // Restores a ficha's previous state only while this terminal still holds it. Under the
            // PDA app the ficha must be Aberta_Em_Edicao; elsewhere it must be Baixando. In both
            // cases NumeroTerminalEditando must equal this terminal. A ficha that another terminal
            // took, or that has already changed state, is left as it is.
            if ((CacheDados.ExecutandoAplicativoPDA && ficha.Situacao == SituacoesFichaPreConta.Aberta_Em_Edicao && ficha.NumeroTerminalEditando == Sistema.NumeroTerminal) ||
                (!CacheDados.ExecutandoAplicativoPDA && ficha.Situacao == SituacoesFichaPreConta.Baixando && ficha.NumeroTerminalEditando == Sistema.NumeroTerminal))
            {
                ficha.Situacao = situacaoAnteriorFicha;
                // The terminal number is written back unchanged, so the restored ficha still names
                // this terminal.
                ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
                DAO.Salvar(ficha);
            }
        }

        public static List<LancamentoGenerico> RecuperarFichasPreContaAbertas()
        {
            // The parameterless overload lists ordinary fichas, not delivery ones.
            return RecuperarFichasPreContaAbertas(false);
        }

        /// <summary>
        /// Returns open fichas as LancamentoGenerico items, newest first. With delivery set, it
        /// lists fichas reserved for an external integrator (shown as pending orders); otherwise it
        /// lists ordinary fichas. The status message changes to match.
        /// </summary>
        public static List<LancamentoGenerico> RecuperarFichasPreContaAbertas(bool delivery)
        {
            DateTime inicio = DateTime.Now;

            string msgProcesso = "Recuperando fichas abertas";
            if (delivery)
                msgProcesso = "Recuperando pedidos pendentes";

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(msgProcesso);

            // The session is cleared first, so no cached entities are mixed with the rows read by
            // the direct query.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            List<Data.FichaPreConta> fichasPreConta = recuperarFichasPreContaAbertasSelectDireto(delivery);

            ListaLancamentosGenericos lista = new ListaLancamentosGenericos();
            lista.AdicionarListaFichasPreConta(fichasPreConta);

            // Sorted by DataHora descending after conversion, because the SQL has no ORDER BY.
            List<LancamentoGenerico> ret = lista.OrderByDescending(l => l.DataHora).ToList();

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            DateTime fim = DateTime.Now;

            // With extra logging on, the elapsed time of the query and conversion is logged with
            // millisecond precision.
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Acionada tela de consulta de fichas abertas. Tempo de recuperação dos dados (em segundos): " + (fim - inicio).TotalSeconds.ToString("0.000"));

            return ret;
        }

        private static List<Data.FichaPreConta> recuperarFichasPreContaAbertasSelectDireto()
        {
            // Defaults to ordinary fichas, the ones not reserved for an external integrator.
            return recuperarFichasPreContaAbertasSelectDireto(false);
        }

        //Busca diretamente nas tabelas, com um único SELECT o mais simples possível)
        private static List<Data.FichaPreConta> recuperarFichasPreContaAbertasSelectDireto(bool delivery)
        {
            // Reads open fichas and their tabs with one raw SQL query. It builds detached
            // FichaPreConta and PreConta objects holding only the fields the listing needs;
            // Cliente, Conveniado and ClienteAvulso are stubs with id, code and name. Fichas with
            // situacao 1 or 2 qualify, and RESERVADA_INTEGR_EXTERNO is 1 for delivery and 0
            // otherwise. The inner join leaves out fichas that have no tab.
            string tipoFicha = string.Empty;
            if(delivery)
                tipoFicha = "and f.RESERVADA_INTEGR_EXTERNO = 1";
            else
                tipoFicha = "and f.RESERVADA_INTEGR_EXTERNO = 0";

            // The filter is inserted into the join condition through placeholder {0}, so the ficha
            // restriction applies before the left joins.
            string sql = string.Format(@"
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
                f.RESERVADA_SALDO_REMANESC,
                v.INTEGRADOR_PRE_CONTA
                from pre_conta v
                inner join ficha_pre_conta f on (f.pre_conta_id = v.pre_conta_id and (f.situacao = 1 OR f.situacao = 2) {0})
                left join pessoa cli on v.pessoa_id = cli.pessoa_id
                left join pessoa conv on v.conveniado_id = conv.pessoa_id
                left join cliente_avulso cliAv on cliAv.cliente_avulso_id = v.cliente_avulso_id
                ", tipoFicha);

            var query = Sistema.Sessao.CreateSQLQuery(sql);

            // Each row comes back as an object array whose positions follow the select list.
            var retorno = query.List();

            List<Data.FichaPreConta> fichasPreConta = new List<Data.FichaPreConta>();

            // Positions: 0 start time, 1 tab situation, 2 net total, 3 and 4 customer code and
            // name, 5 and 6 conveniado code and name, 7 plate, 8 brand, 9 tab id, 10 and 11 their
            // pessoa ids, 12 and 13 walk-in customer, 14 driver, 15 km, 16 to 19 ficha id,
            // barcode, situation and integrator reservation, 20 observation, 21 integrator
            // document, 22 remnant reservation, 23 integrator. Any change to the select list must
            // shift these indexes.
            foreach (object[] linha in retorno)
            {
                Data.PreConta preConta = new Data.PreConta();
                // Each value is cast with "as" and GetValueOrDefault, so a NULL, or a value boxed
                // as a different CLR type, reads as the default value instead of raising an error.
                preConta.DataHoraInicioOperacaoCPU = (linha[0] as DateTime?).GetValueOrDefault();
                preConta.SituacaoNumerica = (linha[1] as short?).GetValueOrDefault();
                preConta.ValorTotalLiquido = (linha[2] as double?).GetValueOrDefault();

                // Column 10 is the customer's pessoa_id and becomes the stub's Id. Column 3 is the
                // display code.
                int codigoCliente = (linha[10] as int?).GetValueOrDefault();
                if (codigoCliente > 0)
                {
                    preConta.Cliente = new Data.Cliente { Id = codigoCliente };
                    preConta.Cliente.Codigo = (linha[3] as int?).GetValueOrDefault();
                    preConta.Cliente.Nome = linha[4] as string;
                }

                // Column 11 is the conveniado's pessoa_id. The stub is created only when it is
                // positive.
                int codigoConveniado = (linha[11] as int?).GetValueOrDefault();
                if (codigoConveniado > 0)
                {
                    preConta.Conveniado = new Data.Conveniado { Id = codigoConveniado };
                    preConta.Conveniado.Codigo = (linha[5] as int?).GetValueOrDefault();
                    preConta.Conveniado.Nome = linha[6] as string;
                }

                preConta.PlacaVeiculo = linha[7] as string;
                preConta.MarcaVeiculo = linha[8] as string;
                preConta.Motorista = linha[14] as string;
                preConta.Kilometragem = (linha[15] as int?).GetValueOrDefault();

                // The tab id comes from column 9. The ficha id comes separately from column 16.
                preConta.Id = (linha[9] as int?).GetValueOrDefault();

                // A walk-in customer is filled only when its id is positive, the same way as the
                // other stubs.
                int codigoClienteAvulso = (linha[12] as int?).GetValueOrDefault();
                if (codigoClienteAvulso > 0)
                {
                    preConta.ClienteAvulso = new Data.ClienteAvulso { Id = codigoClienteAvulso };
                    preConta.ClienteAvulso.Nome = linha[13] as string;
                }

                Data.FichaPreConta ficha = new Data.FichaPreConta();
                ficha.Id = (linha[16] as int?).GetValueOrDefault();

                ficha.CodigoBarras = linha[17] as string;

                ficha.SituacaoNumerica = (linha[18] as short?).GetValueOrDefault();
                // Stored as 1/0. Only exactly 1 counts as true, so NULL and 0 both read as false.
                ficha.ReservadaParaIntegradorExterno = (linha[19] as short?).GetValueOrDefault() == 1;
                ficha.ReservadaParaSaldoRemanescente = (linha[22] as short?).GetValueOrDefault() == 1;

                // The observation and integrator are set after the ficha links to the tab, so they
                // end up on the same PreConta instance.
                ficha.PreConta = preConta;
                ficha.PreConta.Observacao = linha[20] as string;
                ficha.PreConta.IntegradorPreContaNumerico = (linha[23] as short?).GetValueOrDefault();

                fichasPreConta.Add(ficha);
            }

            return fichasPreConta;
        }

        /// <summary>
        /// Loads one tab's items with a raw SQL query, building stub Produto, Servico and
        /// Combustivel (with Tipo) objects that carry an id and text. Columns are read by position
        /// in select order. The query has no ORDER BY, so the OrderedSet keeps whatever order the
        /// database returns.
        /// </summary>
        public static OrderedSet<ItemPreConta> RecuperarItensPreContaSelectDireto(int idPreConta)
        {
            string sql = string.Format(@"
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
                where iv.pre_conta_id = " + idPreConta);

            // Runs on the shared Sistema.Sessao without clearing it first.
            var query = Sistema.Sessao.CreateSQLQuery(sql);

            var retorno = query.List();

            OrderedSet<ItemPreConta> itensPreConta = new OrderedSet<ItemPreConta>();

            foreach (object[] linha in retorno)
            {
                ItemPreConta itemPreConta = new ItemPreConta();
                // The item number is read as a short to match the NumeroItem type. A value boxed
                // as a different type reads as 0.
                itemPreConta.NumeroItem = (linha[0] as short?).GetValueOrDefault();
                int codigoProduto = (linha[1] as int?).GetValueOrDefault();
                if (codigoProduto > 0)
                {
                    itemPreConta.Produto = new Data.Produto { Id = codigoProduto };
                    itemPreConta.Produto.Descricao = linha[2] as string;
                    // Column 3 is und_venda and is stored as a nullable UnidadeVenda.
                    itemPreConta.Produto.UnidadeVenda = linha[3] as int?;
                }

                int codigoServico = (linha[4] as int?).GetValueOrDefault();
                if (codigoServico > 0)
                {
                    itemPreConta.Servico = new Data.Servico { Id = codigoServico };
                    itemPreConta.Servico.Descricao = linha[5] as string;
                }

                // The fuel type stub is built only when the item has a fuel and the fuel has a
                // positive type id.
                int codigoCombustivel = (linha[6] as int?).GetValueOrDefault();
                if (codigoCombustivel > 0)
                {
                    itemPreConta.Combustivel = new Data.Combustivel { Id = codigoCombustivel };
                    itemPreConta.Combustivel.Descricao = linha[7] as string;

                    int codigoTipoCombustivel = (linha[8] as int?).GetValueOrDefault();
                    if (codigoTipoCombustivel > 0)
                    {
                        itemPreConta.Combustivel.Tipo = new TipoCombustivel { Id = codigoTipoCombustivel };
                        itemPreConta.Combustivel.Tipo.Descricao = linha[9] as string;
                    }
                }

                // Quantity, price and totals default to 0 when NULL.
                itemPreConta.Quantidade = (linha[10] as double?).GetValueOrDefault();
                itemPreConta.PrecoUnitario = (linha[11] as double?).GetValueOrDefault();
                // The stored short is cast directly to TiposDescontoAcrescimo, so a NULL becomes
                // the enum value for 0.
                itemPreConta.TipoDescontoAcrescimo = (TiposDescontoAcrescimo)(linha[12] as short?).GetValueOrDefault();
                itemPreConta.ValorDescontoAcrescimo = (linha[13] as double?).GetValueOrDefault();
                itemPreConta.ValorTotal = (linha[14] as double?).GetValueOrDefault();
                itemPreConta.SituacaoNumerica = (linha[15] as short?).GetValueOrDefault();
                itemPreConta.Id = (linha[16] as int?).GetValueOrDefault();

                // The "<OS>|<item>" origin key is kept, so ObterNumerosPreContasExternas can work
                // on tabs loaded this way.
                itemPreConta.OrigemPreContaExterna = linha[17] as string;
                itemPreConta.ValorISSRetido = (linha[18] as double?).GetValueOrDefault();

                itensPreConta.Add(itemPreConta);
            }

            return itensPreConta;
        }

        /// <summary>
        /// Returns the integrator name used in messages: setting values 1 and 2 each map to a fixed
        /// name, and any other value to a generic phrase. Every call reads the setting again.
        /// </summary>
        public static string ObterNomeServicoIntegradorExterno()
        {
            switch (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreContas_ExternasIntegradoras_Importar_Exportar_Clientes_Produtos_Preços).ToInt32())
            {
                case 1:
                    return "Inforlub";
                case 2:
                    return "Beltaro Car360";
            }

            return "externo de geração de pré contas";
        }

        /// <summary>
        /// Sets to zero the reserved quantity on general stock rows whose product is not on any
        /// active item (situacao 1) of a tab with situacao 0 attached to a ficha with non-zero
        /// situacao. When per-location stock control is on, the same is done for location stock,
        /// also matching local_estoque_id. Rows still reserved by open tabs keep their full
        /// reservation; the others are reset to 0, not recalculated.
        /// </summary>
        public static void LiberarEstoquesReservadosIndevidamenteParaPreContas()
        {
            // The NOT IN list contains only non-null product ids, because the where clause
            // excludes NULL ones.
            string comandoLimparEstoquesReservados = @"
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
                inner join pre_conta pc on (ipc.pre_conta_id = pc.pre_conta_id and pc.situacao = 0)
                inner join ficha_pre_conta fpc on (pc.pre_conta_id = fpc.pre_conta_id and fpc.situacao <> 0)
                where ipc.produto_id is not null
                and ipc.situacao = 1
                )";
                    
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Liberando estoques de produtos reservados indevidamente para pré contas (estoque geral)");
            // The affected row count is only logged, not returned.
            int linhasAfetadas = DAO.ExecutarSQL(comandoLimparEstoquesReservados);
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Concluiu liberação de estoques de produtos reservados indevidamente para pré contas (estoque geral). Linhas afetadas: " + linhasAfetadas);

            // Location stock is cleared only when the setting reads exactly "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Controle_De_Estoque_De_Produtos_Por_Local) == "s")
            {
                // Unlike the general update, the subquery is tied to the outer row's location, so
                // a product reserved at one location still has its reservation cleared at the
                // others.
                comandoLimparEstoquesReservados = @"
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
                inner join pre_conta pc on (ipc.pre_conta_id = pc.pre_conta_id and pc.situacao = 0)
                inner join ficha_pre_conta fpc on (pc.pre_conta_id = fpc.pre_conta_id and fpc.situacao <> 0)
                where ipc.produto_id is not null
                and ipc.situacao = 1
                and ipc.local_estoque_id = lep.local_estoque_id
                )";
                  
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Liberando estoques de produtos reservados indevidamente para pré contas (local de estoque)");
                linhasAfetadas = DAO.ExecutarSQL(comandoLimparEstoquesReservados);
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, "Concluiu liberação de estoques de produtos reservados indevidamente para pré contas (local de estoque). Linhas afetadas: " + linhasAfetadas);
            }
        }

        /// <summary>
        /// Under the PDA app it releases fichas held by this terminal, stale stock reservations and
        /// stale fuelling reservations, in that order. Other applications release only held fichas,
        /// and only when fichas are registered. The status panel is shown only while this work
        /// runs.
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
        /// Método que recupera o último caixa do banco de dados se for necessário (caso esteja nula ou a quantidade de linhas no banco de dados for maior que a última verificação)
        /// </summary>
        public static void AtualizarDadosUltimoCaixaAberto()
        {
            // Reloads Sistema.UltimoCaixa only when needed: when none is loaded, on the first
            // call, or when the caixa table has more rows than at the last check. Example: the
            // last check saw 40 rows and there are now 41, so a caixa was added and the last one
            // is fetched again; with still 40 rows, only the count query runs.
            bool buscarCaixaNoBanco = false;
            int qtdLinhasTabelaCaixa = 0;

            //Caso a variável com o Caixa do PDV esteja nula força a recuperação do banco
            if (Sistema.UltimoCaixa == null || qtdLinhasTabelaCaixaUltimaVerificacao < 0)
            {
                buscarCaixaNoBanco = true;
            }
            else
            {
                //Senão verifica se existem mais caixas gravados no banco (tabela caixa) em relação ao número de linhas da última verificação
                qtdLinhasTabelaCaixa = Caixa.ObterQtdLinhasTabelaCaixa();
                // Only growth triggers a reload. An equal or smaller count keeps the cached caixa.
                if (qtdLinhasTabelaCaixa > qtdLinhasTabelaCaixaUltimaVerificacao)
                {
                    buscarCaixaNoBanco = true;
                }
            }
            

            //Caso tenha que recuperar do banco:
            if (buscarCaixaNoBanco)
            {
                //Recupera o último caixa do banco
                Sistema.UltimoCaixa = Caixa.RecuperarUltimoCaixa(Sistema.Sessao);

                //Caso não tenha recuperado a quantidade de linhas recalcula
                if (qtdLinhasTabelaCaixa <= 0)
                    qtdLinhasTabelaCaixa = Caixa.ObterQtdLinhasTabelaCaixa();

                //Atualiza contador de número de linhas encontradas na última verificação
                qtdLinhasTabelaCaixaUltimaVerificacao = qtdLinhasTabelaCaixa;
            }
        }

        /// <summary>
        /// Moves selected active items from one ficha's tab to another, step by step with the user.
        /// It asks for the origin, lets the user pick items, asks for the destination, then moves
        /// the items. A destination without a tab gets a new one, and a transfer record is written
        /// per item, all in one transaction. Items with a special price may only go to a tab of the
        /// same customer. Every exit after the origin is loaded still gives both fichas back their
        /// previous states.
        /// </summary>
        public static void TransferirItensEntrePreContas()
        {
            RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Transferência de Itens Entre Contas", "Número da conta (ficha) de origem", 1, 20, true, false, null);

            if (ret.Resultado != TiposRetornoComunicacaoUsuario.OK)
                return;

            SituacoesFichaPreConta situacaoAnteriorFicha;
            // RecuperarValidarFicha reports the state the ficha had before it was taken. That
            // state is passed to RetornarSituacaoFicha at the end. A null ficha ends the flow
            // before anything is changed.
            Data.FichaPreConta fichaOrigem = FichaPreConta.RecuperarValidarFicha(ret.Conteudo as string, true, out situacaoAnteriorFicha);
            if (fichaOrigem == null)
                return;

            Data.FichaPreConta fichaDestino = null;
            // Starts as Aberta_Selecionada, so RetornarSituacaoFicha has a value even if the
            // destination prompt is never answered.
            SituacoesFichaPreConta situacaoAnteriorFichaDestino = SituacoesFichaPreConta.Aberta_Selecionada;

            // Cleared by any cancel or failed check. Later steps test it instead of returning, so
            // the state restore at the end always runs.
            bool continuar = true;

            // Only active items are offered. Cancelled ones stay on the origin tab.
            List<ItemPreConta> itensValidosFichaOrigem = new List<ItemPreConta>();

            if (fichaOrigem.PreConta != null && !Util.IsNullOrEmpty(fichaOrigem.PreConta.Itens))
            {
                foreach (ItemPreConta itemVenda in fichaOrigem.PreConta.Itens)
                {
                    if (itemVenda.Situacao == SituacoesItemVenda.Ativo)
                        itensValidosFichaOrigem.Add(itemVenda);
                }
            }

            if (itensValidosFichaOrigem.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Conta {0}"
                    + "\r\n\r\nEssa conta não possui itens válidos que possam ser transferidos.", fichaOrigem.Id), TiposMensagem.Information);
                continuar = false;
            }

            List<ItemPreConta> itensTransferidos = null;
            if (continuar)
            {
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                colunas.Add(new ColunaGridSelecao("NumeroItem", "#", 25, TiposCampoPesquisa.Inteiro));
                colunas.Add(new ColunaGridSelecao("CodigoFiscal", "Código", 70, TiposCampoPesquisa.Inteiro));
                colunas.Add(new ColunaGridSelecao("DescricaoItem", "Descrição", 280, TiposCampoPesquisa.Referencia));
                colunas.Add(new ColunaGridSelecao("Quantidade", "Qtd", 60, TiposCampoPesquisa.Inteiro, (int)Alinhamentos.DireitaCentro));

                // The grid allows several items to be chosen (last argument true). Cancelling it
                // ends the flow.
                ret = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(
                    "Transferência de Itens Entre Contas", colunas,
                    itensValidosFichaOrigem, string.Format("Conta {0}" + "\r\nSelecione os itens a serem transferidos para outra conta", fichaOrigem.Id), true);

                if (ret.Resultado == TiposRetornoComunicacaoUsuario.OK)
                    itensTransferidos = (ret.Conteudo as IList<object>).Cast<ItemPreConta>().ToList();
                else
                    continuar = false;
            }

            if (continuar)
            {
                // Confirming the grid with nothing selected is treated as a cancel, with its own
                // message.
                if (Util.IsNullOrEmpty(itensTransferidos))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum item foi selecionado para a transferência", TiposMensagem.Information);
                    continuar = false;
                }
            }

            if (continuar)
            {
                ret = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Transferência de Itens Entre Contas", "Número da conta (ficha) de destino", 1, 20, true, false, null);
                if (ret.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    // The destination is checked and taken the same way as the origin. Choosing
                    // the origin ficha again is refused below.
                    fichaDestino = FichaPreConta.RecuperarValidarFicha(ret.Conteudo as string, true, out situacaoAnteriorFichaDestino);
                    if (fichaDestino == null)
                        continuar = false;
                    else if (fichaOrigem.Id == fichaDestino.Id)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A conta de destino não pode ser a mesma conta de origem", TiposMensagem.Alerta);
                        continuar = false;
                    }
                }
                else
                    continuar = false;
            }

            if (continuar)
            {
                // Commands are only collected here and run together at the end, so a refusal in
                // the loop writes nothing.
                List<ComandoBD> comandosBD = new List<ComandoBD>();
                foreach (ItemPreConta itemPreConta in itensTransferidos)
                {
                    // The special-price rule is checked for each item inside the moving loop. On
                    // the first item that breaks it, the loop ends with continuar false and no
                    // command is executed. A special-priced item may move only when the
                    // destination tab exists and has the same customer id as the origin.
                    if (itemPreConta.PrecoEspecial > 0 && fichaOrigem.PreConta.Cliente != null && fichaOrigem.PreConta.Cliente.Id > 0)
                    {
                        if (fichaDestino.PreConta == null || fichaDestino.PreConta.Cliente == null || fichaDestino.PreConta.Cliente.Id != fichaOrigem.PreConta.Cliente.Id)
                        {
                            if(itensTransferidos.Count > 1)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Pelo menos um dos itens selecionados possui um preço especial, portanto só pode ser transferido para outra conta do mesmo cliente." +
                                    "\r\n\r\nA transferência dos itens não foi realizada!", TiposMensagem.Information);
                            else
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O item selecionado possui um preço especial, portanto só pode ser transferido para outra conta do mesmo cliente." +
                                    "\r\n\r\nA transferência não foi realizada!", TiposMensagem.Information);
                            continuar = false;
                            break;
                        }

                    }

                    // Removes the item from the origin tab and lowers its total by the item total.
                    // Example: 30.00 minus an item of 7.50 leaves 22.50.
                    fichaOrigem.PreConta.Itens.Remove(itemPreConta);
                    fichaOrigem.PreConta.ValorTotalLiquido = Math.Round(fichaOrigem.PreConta.ValorTotalLiquido - itemPreConta.ValorTotal, 2);

                    // Only the first origin is recorded, so an item moved a second time still
                    // reports the ficha it first came from on the conference report.
                    if (itemPreConta.IdFichaOrigemTransferencia <= 0)
                        itemPreConta.IdFichaOrigemTransferencia = fichaOrigem.Id;

                    // A destination without a tab gets a new open tab, started now, with the
                    // origin's responsible employee. The ficha is also marked Aberta_Selecionada
                    // and queued for update.
                    if (fichaDestino.PreConta == null)
                    {
                        fichaDestino.PreConta = new Data.PreConta();
                        fichaDestino.PreConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                        fichaDestino.PreConta.Situacao = SituacoesVenda.Aberta;
                        fichaDestino.PreConta.FuncionarioResponsavel = fichaOrigem.PreConta.FuncionarioResponsavel;
                        fichaDestino.Situacao = SituacoesFichaPreConta.Aberta_Selecionada;
                        comandosBD.Add(new ComandoBD(fichaDestino, TipoComandoBD.Update));
                    }
                    // Pointing the item at the destination tab is what moves it in the database
                    // when the item update runs.
                    itemPreConta.PreConta = fichaDestino.PreConta;
                    //Gera novo número de item pois o banco não manteria o mesmo número por ter uma restrição de unicidade
                    itemPreConta.NumeroItem = (short)(itemPreConta.PreConta.Itens.Select(i => (int)i.NumeroItem).DefaultIfEmpty(0).Max() + 1);
                    
                    // Example: a destination tab whose highest item number is 3 gives the moved
                    // item number 4 before it is added.
                    fichaDestino.PreConta.Itens.Add(itemPreConta);
                    fichaDestino.PreConta.ValorTotalLiquido = Math.Round(fichaDestino.PreConta.ValorTotalLiquido + itemPreConta.ValorTotal,2);
                    // The destination total is raised by the same rounded amount taken from the
                    // origin, so the two tabs together keep the same total.
                    comandosBD.Add(new ComandoBD(itemPreConta, TipoComandoBD.Update));

                    // One transfer record per moved item, with origin, destination and time. The
                    // transfer report is built from these records.
                    TransferenciaItensEntrePreContas transferencia = new TransferenciaItensEntrePreContas();
                    transferencia.IdFichaOrigem = fichaOrigem.Id;
                    transferencia.IdFichaDestino = fichaDestino.Id;
                    transferencia.ItemTransferido = itemPreConta;
                    transferencia.DataHoraTransferencia = DateTime.Now;
                    comandosBD.Add(new ComandoBD(transferencia, TipoComandoBD.Insert));
                }

                if (continuar)
                {
                    // The destination keeps the earlier of the two start times, so a merged tab
                    // sorts by its older part.
                    if (fichaOrigem.PreConta.DataHoraInicioOperacaoCPU < fichaDestino.PreConta.DataHoraInicioOperacaoCPU)
                        fichaDestino.PreConta.DataHoraInicioOperacaoCPU = fichaOrigem.PreConta.DataHoraInicioOperacaoCPU;

                    comandosBD.Add(new ComandoBD(fichaOrigem.PreConta, TipoComandoBD.Update));
                    comandosBD.Add(new ComandoBD(fichaDestino.PreConta, TipoComandoBD.UpdateEInsertSeNaoAfetouRegistro));

                    // Commands run in the order queued: destination ficha, items, transfers,
                    // origin tab, destination tab.
                    DAO.ExecutarComandosTransacionados(comandosBD);
                    // On the national standard version each moved item gets a new PAF-ECF hash and
                    // is saved again, after the transaction, since its tab and number changed.
                    if (Sistema.VersaoClientePadraoNacional)
                    {
                        foreach (ItemPreConta itemPreConta in itensTransferidos)
                        {
                            itemPreConta.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemPreConta);
                            DAO.Salvar(itemPreConta);
                        }
                    }
                }
            }

            RetornarSituacaoFicha(fichaOrigem, situacaoAnteriorFicha);
            // The destination's state is restored only if a destination ficha was actually loaded.
            if(fichaDestino != null)
                RetornarSituacaoFicha(fichaDestino, situacaoAnteriorFichaDestino);

            if(continuar)
            {
                // Picks "os itens" or "o item" for the success message.
                bool plural = itensTransferidos.Count > 1;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A transferência do{0} ite{1} foi realizada.",
                    (plural) ? "s" : string.Empty, (plural) ? "ns" : "m"), TiposMensagem.Alerta);
            }
        }

        /// <summary>
        /// Recupera as transferências de itens entre pré-contas que envolvam pré-contas ainda não baixadas/canceladas
        /// </summary>
        public static List<TransferenciaItensEntrePreContas> RecuperarTransferenciasItensParaPreContasAindaAbertas()
        {
            // Lists transfers whose destination ficha is open right now, ordinary fichas only,
            // oldest first.
            List<Data.FichaPreConta> fichasAbertas = recuperarFichasPreContaAbertasSelectDireto();

            ICriteria crit = Sistema.Sessao.CreateCriteria<TransferenciaItensEntrePreContas>()
            .Add(NHibernate.Criterion.Restrictions.In("IdFichaDestino", fichasAbertas.Select(f => f.Id).ToList())).
            AddOrder(new Order("DataHoraTransferencia", true));

            return crit.List<TransferenciaItensEntrePreContas>().ToList();
        }

        /// <summary>
        /// Prints one line per transfer: origin and destination ficha (6 characters each), code and
        /// description cut to fit, quantity and unit price. The line width is the one reported by
        /// the ECF printer. Does nothing but show a notice when no transfer exists.
        /// </summary>
        public static void ImprimirRelatorioGerencialTransferenciasItensEntreContas()
        {
            List<TransferenciaItensEntrePreContas> transferencias = RecuperarTransferenciasItensParaPreContasAindaAbertas();
            if (Util.IsNullOrEmpty(transferencias))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum item foi transferido para as contas atualmente abertas", TiposMensagem.Alerta);
                return;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de transferência de itens");

            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder sb = new StringBuilder();

            string conta = "Conta";

            // First header line, labelling the two ficha columns "Conta".
            sb.AppendLine(String.Format("{0}   {0}", conta.PadRight(5)));

            // The gap before "Qtd" is numeroColunas minus 32 spaces. Example: a 48-column printer
            // gives 16.
            sb.AppendLine(String.Format("Origem  Dest. Produto{0}Qtd   Preço",
                new String(' ', numeroColunas - 32)));

            foreach (TransferenciaItensEntrePreContas transf in transferencias)
            {
                // Fuel quantities and prices always show three decimals. Other quantities show
                // three only when they have a fraction, and other prices only when they have more
                // than two decimals.
                bool mostrarTrêsCasasDecimaisQtd = transf.ItemTransferido.Combustivel != null && transf.ItemTransferido.Combustivel.Id > 0;
                string descrProduto = string.Format("{0}-{1}", transf.ItemTransferido.CodigoFiscal, transf.ItemTransferido.DescricaoItem);
                string qtdStr = ((mostrarTrêsCasasDecimaisQtd || transf.ItemTransferido.Quantidade != Util.TruncarValor(transf.ItemTransferido.Quantidade, 0))
                    ? transf.ItemTransferido.Quantidade.ToString("0.000")
                    : transf.ItemTransferido.Quantidade.ToString()).SubstringEx(7).PadLeft(3);
                string precStr = ((mostrarTrêsCasasDecimaisQtd || transf.ItemTransferido.PrecoUnitario != Util.TruncarValor(transf.ItemTransferido.PrecoUnitario, 2))
                    ? transf.ItemTransferido.PrecoUnitario.ToString("0.000")
                    : transf.ItemTransferido.PrecoUnitario.ToString("0.00")).SubstringEx(7).PadLeft(7);

                // The description width is numeroColunas minus 23 minus the length of the quantity
                // text. Example: 48 columns with a 3-character quantity leave 22, and
                // 6+1+6+1+22+1+3+1+7 fills exactly 48.
                int tamMaximoDescrProduto = numeroColunas - 23 - qtdStr.Length;

                // The whole line is cut to numeroColunas as a last limit, for when a longer
                // quantity or price pushes past the width.
                sb.AppendLine((string.Format("{0} {1} {2} {3} {4}",
                    transf.IdFichaOrigem.ToString().SubstringEx(6).PadLeft(6),
                    transf.IdFichaDestino.ToString().SubstringEx(6).PadLeft(6),
                    descrProduto.SubstringEx(tamMaximoDescrProduto).PadRight(tamMaximoDescrProduto),
                    qtdStr, precStr)).SubstringEx(numeroColunas, true));
            }
            // Sent as a management report of the type for transfers between tabs.
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTransferenciaItensEntreContas, sb.ToString());
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        public static void ImprimirRelatorioGerencialContasAbertas()
        {
            // Fichas without a saved tab are dropped, so only tabs that exist in the database are
            // printed.
            List<Data.FichaPreConta> fichasPreConta = FichaPreConta.RecuperarFichasConsumoAberto();
            if(Util.IsNullOrEmpty(fichasPreConta)) return;

            fichasPreConta = fichasPreConta.Where(f => f.PreConta != null && f.PreConta.Id > 0).ToList();
            if(Util.IsNullOrEmpty(fichasPreConta)) return;
            
            // The oldest tab is printed first.
            fichasPreConta = ordenarFichasPorDataHoraAbertura(fichasPreConta);

            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            string textoRelatorio = String.Empty;
            
            foreach (Data.FichaPreConta item in fichasPreConta)
            {
                // Tabs without items are left out of the report.
                if ((item.PreConta == null) || (Util.IsNullOrEmpty(item.PreConta.Itens)))
                    continue;

                // A blank line separates consecutive tabs. Nothing is added before the first one.
                if (!textoRelatorio.IsNullOrTrimEmpty())
                    textoRelatorio += "\r\n\r\n";

                textoRelatorio += gerarTextoRelatorioConferenciaConta(item, true);
            }

            // When every tab came back empty, for example because none is in the Aberta state,
            // nothing is printed.
            if (textoRelatorio.IsNullOrTrimEmpty())
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de contas abertas");
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialContasAbertas, textoRelatorio);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        private static List<Data.FichaPreConta> ordenarFichasPorDataHoraAbertura(List<Data.FichaPreConta> fichas)
        {
            // Sorts by the tab's start time. Every ficha reaching here has a tab, because of the
            // filter in the caller.
            return fichas.OrderBy(f => f.PreConta.DataHoraInicioOperacaoCPU).ToList();
        }

        public static void ImprimirRelatorioConferenciaConta(Data.FichaPreConta fichaPreConta)
        {
            // Builds the full form of the text, with the wait banner, attendant and terminal line.
            string textoRelatorio = gerarTextoRelatorioConferenciaConta(fichaPreConta, false);

            if (!textoRelatorio.IsNullOrTrimEmpty())
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo conferência de conta");
                // The report is printed with the account-conference report type.
                bool sucesso = ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialConferenciaConta, textoRelatorio);
                if (sucesso)
                {
                    // After a successful print, the tab stores the last saved ECF document as its
                    // conference record and is saved. A failed print leaves the tab unchanged.
                    fichaPreConta.PreConta.RelatorioConferenciaPreConta = Sistema.UltimoRegistroDocumentoECFSalvo;
                    DAO.Salvar(fichaPreConta.PreConta);
                }
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Builds the conference text for a tab in the Aberta state. Any other tab, or none at all,
        /// gives an empty string, which callers treat as nothing to print. The short form used in
        /// the open-accounts report leaves out the wait banner, attendant, observation and terminal
        /// line. Each item line shows code, description, quantity, unit and unit price. The total
        /// goes on the same line when there is no adjustment, and on a following line with the
        /// discount or surcharge otherwise.
        /// </summary>
        private static string gerarTextoRelatorioConferenciaConta(Data.FichaPreConta fichaPreConta, bool textoParaRelatorioContasAbertas)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2;
            
            bool produtoFlutuante = false;
            char separadorCaracteres = ' ';

            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            // The description column gets what remains after 31 fixed characters for code,
            // quantity, unit and both prices. Example: 48 columns leave 17.
            int colunaDescricao = numeroColunas - 31;

            // The width normally given to the quantity. The description absorbs any quantity text
            // longer than this.
            const int tamanhoMaximoQuantidade = 3;
            int tamanhoMaximoPadrao;
            string sufixoQtds;

            string unidadeMedidaProduto = "";
            double totalProdutos = 0;
            double totalDescontos = 0;
            double totalAcrescimos = 0;

            if (fichaPreConta != null && fichaPreConta.PreConta != null && fichaPreConta.PreConta.Situacao == SituacoesVenda.Aberta)
            {
                if (!textoParaRelatorioContasAbertas)
                {
                    sb.AppendLine(Util.CentralizarTexto("AGUARDE A EMISSAO DO CUPOM FISCAL", numeroColunas));
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto("FECHAMENTO DE CONTA", numeroColunas));
                    sb.AppendLine(Util.CentralizarTexto("== EXTRATO PARA SIMPLES CONFERENCIA ==", numeroColunas));
                }

                sb.AppendLine(new String('-', numeroColunas));
                
                if (textoParaRelatorioContasAbertas)
                {
                    sb.AppendLine(Util.FormatarTextoImpressao("Conta: " + fichaPreConta.Id, FormatacoesTextoImpressao.Expandido));
                    sb.AppendLine(fichaPreConta.PreConta.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy HH:mm  "));
                }
                else
                {
                    sb.AppendLine(string.Format("{0} v. {1}", Util.ApplicationName, Sistema.Versao.ToString(3)));
                    // The attendant printed is the one from the lowest-numbered item that has one.
                    // No line is printed when no item has an attendant.
                    Data.Funcionario funcionarioResponsavel = ObterAtendenteResponsavelPreConta(fichaPreConta.PreConta);
                    if (funcionarioResponsavel != null)
                        sb.AppendLine((("Atendente: " + funcionarioResponsavel.Codigo + "-" + funcionarioResponsavel.Nome).SubstringEx(numeroColunas)));
                    sb.AppendLine(Util.FormatarTextoImpressao("Conta: " + fichaPreConta.Id, FormatacoesTextoImpressao.Expandido));
                    if (!fichaPreConta.PreConta.ObservacaoPreConta.IsNullOrTrimEmpty())
                        sb.AppendLine("Obs: " + fichaPreConta.PreConta.ObservacaoPreConta);
                    // Start time, terminal and tab id share one line. The PDA app prints the PDA
                    // id; other apps print the PDV id and the shift of the last caixa.
                    sb.Append(fichaPreConta.PreConta.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy HH:mm  "));
                    if (CacheDados.ExecutandoAplicativoPDA)
                        sb.Append("PDA: " + Sistema.PDA.Id).Append("  ");
                    else
                    {
                        sb.Append("PDV: " + Sistema.PDV.Id).Append("  ");
                        sb.Append("TN: " + Sistema.UltimoCaixa.Turno).Append("  ");
                    }
                    sb.AppendLine("ID: " + fichaPreConta.PreConta.Id);
                }
                sb.AppendLine(new String('-', numeroColunas));
                
                sb.Append("Codigo".PadRight(7));
                sb.Append("Descricao".PadRight(colunaDescricao));
                sb.Append("Qtd".PadLeft(4));
                sb.Append("Un".PadLeft(3));
                sb.Append("Unit R$".PadLeft(8)); 
                sb.AppendLine("Total R$".PadLeft(9));

                String textoAuxFolhaPapel;

                // Every item is listed, cancelled ones included. Cancelled items are kept out of
                // the totals below.
                foreach (ItemPreConta itemPreConta in fichaPreConta.PreConta.Itens)
                {
                    // Fuel sold from a nozzle or through automation is treated as floating:
                    // quantity and price use three decimals and the quantity may take up to 7
                    // characters. Other items show the quantity as it is, capped at 3, and the
                    // price with two decimals.
                    produtoFlutuante = itemPreConta.TipoEntidade == TiposEntidadeItemVenda.Abastecimento_Automacao_Comercial
                                       || itemPreConta.TipoEntidade == TiposEntidadeItemVenda.Bico;

                    if (produtoFlutuante)
                    {
                        tamanhoMaximoPadrao = 7;
                        sufixoQtds = string.Format("{0:0.000}", itemPreConta.Quantidade);
                        textoAuxFolhaPapel = String.Format("{0:0.000}", itemPreConta.PrecoUnitario);
                    }
                    else
                    {
                        tamanhoMaximoPadrao = tamanhoMaximoQuantidade;
                        sufixoQtds = itemPreConta.Quantidade.ToString();
                        textoAuxFolhaPapel = String.Format("{0:0.00}", itemPreConta.PrecoUnitario);
                    }

                    // The quantity text is cut to its cap and then padded to at least 3. The
                    // description gives up any width beyond 3, so the row length stays the same.
                    // Example: a floating quantity of 12.345 (6 characters) takes 3 characters
                    // from the description.
                    sufixoQtds = sufixoQtds.SubstringEx(tamanhoMaximoPadrao).PadLeft(tamanhoMaximoQuantidade);

                    int maximoCaracteresDescricaoItem = colunaDescricao + tamanhoMaximoQuantidade - sufixoQtds.Length;

                    sb.Append(itemPreConta.CodigoFiscal.PadLeft(6)).Append(separadorCaracteres);
                    sb.Append((itemPreConta.DescricaoItem).SubstringEx(maximoCaracteresDescricaoItem).PadRight(maximoCaracteresDescricaoItem)).Append(separadorCaracteres);
                    sb.Append(sufixoQtds).Append(separadorCaracteres);
                    sb.Append(itemPreConta.SiglaUnidadeMedida.PadRight(2)).Append(separadorCaracteres);
                    sb.Append(textoAuxFolhaPapel.PadLeft(7)).Append(separadorCaracteres);

                    //Imprime linha indicando quando o item veio de alguma transferência
                    unidadeMedidaProduto = string.Empty;
                    // Items moved from another ficha get an extra right-aligned line naming the
                    // origin ficha. That text is held in unidadeMedidaProduto.
                    if (itemPreConta.IdFichaOrigemTransferencia != 0)
                    {
                        unidadeMedidaProduto = ("Transf. da Conta " + itemPreConta.IdFichaOrigemTransferencia).PadLeft(numeroColunas);
                    }

                    //Imprime linha com o valor total do item e um resumo de descontos/acréscimos se for o caso
                    if (itemPreConta.Situacao == SituacoesItemVenda.Ativo)
                    {
                        // Items without an adjustment end their line with the total and add it
                        // directly to totalProdutos.
                        if (itemPreConta.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum)
                        {
                            sb.AppendLine(String.Format("{0:0.00}", itemPreConta.ValorTotal).PadLeft(8));

                            totalProdutos = Math.Round(totalProdutos + itemPreConta.ValorTotal, 2);
                        }
                        else
                        {
                            // Ends the item line, so the adjustment and total go on their own
                            // right-aligned line.
                            sb.AppendLine();

                            switch (itemPreConta.TipoDescontoAcrescimo)
                            {
                                case TiposDescontoAcrescimo.Desconto:
                                    sb.AppendLine(("Desconto: " + String.Format("{0:0.00}", itemPreConta.ValorDescontoAcrescimoComSinal).PadLeft(8)
                                        + String.Format("{0:0.00}", itemPreConta.ValorTotal).PadLeft(9)).PadLeft(numeroColunas));
                                    // The gross value is rebuilt as total plus discount, or total
                                    // minus surcharge, so "Itens" shows the value before
                                    // adjustments. Example: a total of 18.00 with a 2.00 discount
                                    // adds 20.00 to items and 2.00 to discounts.
                                    totalDescontos = Math.Round(totalDescontos + itemPreConta.ValorDescontoAcrescimo, 2);
                                    totalProdutos = Math.Round(totalProdutos + (itemPreConta.ValorTotal + itemPreConta.ValorDescontoAcrescimo), 2);
                                    break;
                                case TiposDescontoAcrescimo.Acrescimo:
                                    sb.AppendLine(("Acrescimo: " + String.Format("{0:0.00}", itemPreConta.ValorDescontoAcrescimoComSinal).PadLeft(8)
                                        + String.Format("{0:0.00}", itemPreConta.ValorTotal).PadLeft(9)).PadLeft(numeroColunas));
                                    totalAcrescimos = Math.Round(totalAcrescimos + itemPreConta.ValorDescontoAcrescimo, 2);
                                    totalProdutos = Math.Round(totalProdutos + (itemPreConta.ValorTotal - itemPreConta.ValorDescontoAcrescimo), 2);
                                    break;
                            }
                        }

                        if (!unidadeMedidaProduto.IsNullOrEmpty())
                        {
                            sb.AppendLine(unidadeMedidaProduto);
                        }
                        // A blank line follows an item only when extra lines were printed for it,
                        // so simple items stay packed together.
                        if(itemPreConta.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum || !unidadeMedidaProduto.IsNullOrEmpty())
                        {
                            //Pula uma linha para separar um item do outro
                            sb.AppendLine();
                        }
                    }
                    else //Item cancelado, não soma no total e imprime linha indicando que o item foi cancelado
                    {
                        // Cancelled items print their total but add nothing to the sums. Then
                        // comes an "Item cancelado" line showing the value as negative.
                        sb.AppendLine(String.Format("{0:0.00}", itemPreConta.ValorTotal).PadLeft(8));
                        if (!unidadeMedidaProduto.IsNullOrEmpty())
                        {
                            sb.AppendLine(unidadeMedidaProduto);
                        }
                        sb2 = new StringBuilder();
                        sb2.Append("Item cancelado: ");
                        sb2.Append(itemPreConta.CodigoFiscal).Append(" - ");
                        sb2.Append(itemPreConta.DescricaoItem.SubstringEx(maximoCaracteresDescricaoItem).PadRight(maximoCaracteresDescricaoItem)).Append(separadorCaracteres);
                        sb2.Append("-" + String.Format("{0:0.00}", itemPreConta.ValorTotal));
                        sb.AppendLine(sb2.ToString().PadLeft(numeroColunas));
                        sb.AppendLine();
                    }
                }

                //Imprime totais da venda
                sb.AppendLine("TOTAIS ----------".PadLeft(numeroColunas));
                // "Itens" is the gross sum. Acréscimos and Descontos appear only when they are
                // above zero.
                sb.AppendLine(("Itens: " + String.Format("{0:0.00}", totalProdutos).PadLeft(10)).PadLeft(numeroColunas));
                if (totalAcrescimos > 0)
                {
                    sb.AppendLine(("Acrescimos: " + String.Format("{0:+0.00}", totalAcrescimos).PadLeft(10)).PadLeft(numeroColunas));
                }
                if (totalDescontos > 0)
                {
                    sb.AppendLine(("Descontos: " + String.Format("{0:-0.00}", totalDescontos).PadLeft(10)).PadLeft(numeroColunas));
                }
                sb.AppendLine("----------".PadLeft(numeroColunas));
                // "Total Conta" is the tab's stored ValorTotalLiquido, not a value worked out from
                // the sums above.
                sb.AppendLine(("Total Conta: " + String.Format("{0:0.00}", fichaPreConta.PreConta.ValorTotalLiquido).PadLeft(10)).PadLeft(numeroColunas));
                
                // Only the full form repeats the wait banner at the bottom.
                if (!textoParaRelatorioContasAbertas)
                {
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto("AGUARDE A EMISSAO DO CUPOM FISCAL", numeroColunas));
                }
            }

            return sb.ToString();
        }

        public static Data.Funcionario ObterAtendenteResponsavelPreConta(Data.PreConta preConta)
        {
            if (preConta != null)
            {
                // Items are sorted by number, and the first one with an attendant whose id is
                // positive wins. Returns null for a null tab or when no item has an attendant.
                ItemPreConta itemOrdenadoComAtendente = preConta.Itens.OrderBy(i => i.NumeroItem).FirstOrDefault(i => i.Atendente != null && i.Atendente.Id > 0);
                if (itemOrdenadoComAtendente != null)
                    return itemOrdenadoComAtendente.Atendente;
            }
            return null;
        }

        /// <summary>
        /// A finalidade deste método é garantir que todas as propriedades da PreConta refletem a Venda
        /// Ele verifica se não foi adicionada nenhuma propriedade na classe Venda, que não esteja presente na classe PreConta
        /// </summary>
        public static void ValidarEquivalenciaPropriedadesPreContaVenda()
        {
            // Compares the properties of PreConta with those of Venda, and of ItemPreConta with
            // those of ItemVenda, through Util.ValidarEquivalenciaPropriedades. It throws, naming
            // the first property on the PreConta side that has no counterpart. Mismatches are
            // allowed only for a property typed ISet<ItemPreConta> on the tab and one typed
            // Data.PreConta on the item. The call returns at once after a previous success.
            if (validouEquivalenciaPropriedadesPreContaVenda)
                return;

            List<PropertyInfo> listaPropriedades = null;
            Util.ValidarEquivalenciaPropriedades(typeof(Data.PreConta), typeof(Data.Venda), ref listaPropriedades);
            if (!Util.IsNullOrEmpty(listaPropriedades))
            {
                foreach (PropertyInfo pInfo in listaPropriedades)
                {
                    //Para a lista de itens apenas serve se não existir a propriedade correspondente que esconda a "Situação" dos itens cancelados
                    if (pInfo.PropertyType != typeof(Iesi.Collections.Generic.ISet<ItemPreConta>))
                        throw new Exception("Não foi encontrada na classe 'Venda' a propriedade equivalente à propriedade '" + pInfo.Name + "' da classe 'PreConta'");
                }
            }

            // The list is reset so the item comparison reports only its own mismatches.
            listaPropriedades = null;
            Util.ValidarEquivalenciaPropriedades(typeof(ItemPreConta), typeof(ItemVenda), ref listaPropriedades);
            if (!Util.IsNullOrEmpty(listaPropriedades))
            {
                foreach (PropertyInfo pInfo in listaPropriedades)
                {
                    //Para a referência cruzada para a PreConta/Venda apenas serve se não existir a propriedade correspondente que esconda a "Situação" dos itens cancelados
                    if (pInfo.PropertyType != typeof(Data.PreConta))
                        throw new Exception("Não foi encontrada na classe 'ItemVenda' a propriedade equivalente à propriedade '" + pInfo.Name + "' da classe 'ItemPreConta'");
                }
            }

            // Set only after both comparisons pass.
            validouEquivalenciaPropriedadesPreContaVenda = true;
        }

        /// <summary>
        /// Replaces the ficha's tab items with copies of the sale's items, each pointing back at
        /// that tab, and returns the same ficha object. fichaPreConta.PreConta must not be null.
        /// </summary>
        public static Data.FichaPreConta RecuperarItensPreContaFromVenda(Data.Venda venda, Data.FichaPreConta fichaPreConta)
        {
            Iesi.Collections.Generic.ISet<ItemPreConta> itensPreConta = new OrderedSet<ItemPreConta>();
            foreach (ItemVenda itemVenda in venda.Itens)
            {
                itensPreConta.Add(Util.ConverterTipoObjeto<ItemPreConta>(itemVenda));
                // OrderedSet keeps insertion order, so Last() is the copy just added, and its
                // parent is set before the next copy.
                itensPreConta.Last().PreConta = fichaPreConta.PreConta;
            }
            // The whole collection is replaced rather than merged, so items that existed only on
            // the tab are dropped.
            fichaPreConta.PreConta.Itens = itensPreConta;
            return fichaPreConta;
        }

        public static IList<PreContaExterna> RecuperarPreContasAbertasServicoIntegradorExterno()
        {
            IList<PreContaExterna> retorno = null;

            // Only setting values 1 and 2 read OS files. Any other value returns an empty list,
            // never null.
            int tipoServicoIntegradorExterno = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreContas_ExternasIntegradoras_Importar_Exportar_Clientes_Produtos_Preços));
            switch (tipoServicoIntegradorExterno)
            {
                case 1:
                case 2:
                    retorno = recuperarOSAbertasServicoPreContas();
                    break;
                default:
                    retorno = new List<PreContaExterna>();
                    break;
            }

            return retorno;
        }

        /// <summary>
        /// Adds an external OS's items to the current sale. First the customer is reconciled: a tab
        /// tied to another customer is refused, and when the sale has no customer the tab's
        /// customer is set through AlterarClientePreConta. For the file integrators the file is
        /// then claimed by renaming .txt to .pda&lt;PDA id&gt;. Each item is checked and sold,
        /// errors are collected as text, and the file goes to Processados when at least one item
        /// sold, or back to .txt when none did. The result stays successful either way; item
        /// failures only appear in its Mensagem.
        /// </summary>
        public static ResultadoMetodo ImportarPreContaServicoIntegradorExterno(PreContaExterna preContaExterna)
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);
            ResultadoMetodo retornoComunicacao = null;

            int qtdItensImportados = 0;
            string caminhoProcessar = "";

            Data.PreConta preConta = preContaExterna.PreConta;

            if (preConta.Cliente != null && preConta.Cliente.Id > 0)
            {
                if (PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0)
                {
                    // Refuses only when both the tab and the sale carry positive but different
                    // customer ids. Nothing has been changed yet at this point.
                    if (preConta.Cliente != null && preConta.Cliente.Id > 0 && preConta.Cliente.Id != PDV.VendaAtual.Cliente.Id)
                        return new ResultadoMetodo(false, "Não é possível importar esta pré-conta, pois ela está vinculada a outro cliente.");
                }
                else
                {
                    // The customer is applied through AlterarClientePreConta, which also
                    // revalidates and reprices the sale's current items. If it fails, the import
                    // stops before the file is claimed.
                    DadosIdentificacaoClienteConveniadoVeiculo dadosIdentificacaoClienteConveniadoVeiculo = new DadosIdentificacaoClienteConveniadoVeiculo();
                    dadosIdentificacaoClienteConveniadoVeiculo.Cliente = preConta.Cliente as Data.Cliente;

                    retornoComunicacao = AlterarClientePreConta(dadosIdentificacaoClienteConveniadoVeiculo);
                    if (!retornoComunicacao.Sucesso)
                        return retornoComunicacao;
                }
            }

            // The plate is copied only when the sale has none yet and the tab's plate passes
            // validation.
            if (!preConta.PlacaVeiculo.IsNullOrTrimEmpty() && preConta.PlacaVeiculo.ValidarPlacaVeiculo() && PDV.VendaAtual.PlacaVeiculo.IsNullOrTrimEmpty())
                PDV.VendaAtual.PlacaVeiculo = preConta.PlacaVeiculo;

            switch (preContaExterna.IntegradorPreConta)
            {
                case IntegradoresPreConta.Inforlub:
                case IntegradoresPreConta.Car360:
                    //Move arquivo e o coloca na lista para processamento
                    string origem = preContaExterna.Origem.ToString();

                    // The rename is the claim on the file. If another terminal already renamed it,
                    // the file no longer exists here and the import is refused. Example:
                    // "os42.txt" taken by PDA 3 becomes "os42.pda3".
                    if (File.Exists(origem))
                    {
                        caminhoProcessar = origem.Replace(".txt", ".pda" + Sistema.PDA.Id);
                        File.Move(origem, caminhoProcessar);
                    }
                    else
                    {
                        return new ResultadoMetodo(false, String.Format("OS {0} já importada ou em edição por outro PDA.", ObterNomeServicoIntegradorExterno()));
                    }
                    break;
            }

            // Items are sold in tab order, one by one. A failing item does not stop the rest.
            foreach (ItemPreConta itemServico in preConta.Itens)
            {
                if (itemServico.Situacao == SituacoesItemVenda.Cancelado)
                    continue;

                ItemVenda itemVenda = Util.ConverterTipoObjeto<ItemVenda>(itemServico);
                //Faz validações
                retornoComunicacao = Venda.ValidarItemVenda(itemVenda);
                // Validation errors are separated by a blank line. Sale errors below are appended
                // with a single line break.
                if (retornoComunicacao.Sucesso)
                {
                    ItemVendaResumido itemVendaResumo = new ItemVendaResumido(itemVenda);
                    //Insere item na venda
                    retornoComunicacao = PDV.VenderItem(itemVendaResumo);

                    if (retornoComunicacao.Sucesso)
                        qtdItensImportados++;
                    else
                        //Caso dê algum problema junta os erros
                        retorno.Mensagem += "\r\n" + retornoComunicacao.Mensagem;
                }
                else
                {
                    //Caso dê algum problema junta os erros
                    if(!retorno.Mensagem.IsNullOrEmpty())
                        retorno.Mensagem += "\r\n\r\n";
                    retorno.Mensagem += retornoComunicacao.Mensagem;
                }
            }

            //Caso tenha dado algum problema (nenhum item importado) remove o nome do PDA no final do arquivo
            if (qtdItensImportados > 0)
            {
                // Processed files are moved only after at least one item sold. Errors while moving
                // are logged and do not change the result.
                switch (preContaExterna.IntegradorPreConta)
                {
                    case IntegradoresPreConta.Inforlub:
                    case IntegradoresPreConta.Car360:
                        try
                        {
                            //Move o arquivo processado para subpasta Processados
                            string diretorioArquivos = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Importacao_PreContas_Externas);
                            string caminhoProcessados = Path.Combine(diretorioArquivos, "Processados");
                            // The file name is the last backslash-separated part of the claimed
                            // path.
                            string nomeProcessado = caminhoProcessar.Split('\\')[caminhoProcessar.Split('\\').Length - 1];

                            if (!Directory.Exists(caminhoProcessados))
                                Directory.CreateDirectory(caminhoProcessados);

                            // The processed name swaps .pda<id> for .PC<tab id> of the ficha being
                            // edited, which is how defazerBaixaPreContaExternaServicoPreContas
                            // finds it again. Example: "os42.pda3" for tab 870 becomes
                            // "os42.PC870". PDV.FichaEmEdicao and its PreConta must be set. An
                            // existing copy is overwritten.
                            File.Copy(caminhoProcessar, Path.Combine(caminhoProcessados, nomeProcessado.Replace(".pda" + Sistema.PDA.Id, ".PC" + PDV.FichaEmEdicao.PreConta.Id)), true);
                            File.Delete(caminhoProcessar);
                        }
                        catch (Exception e)
                        {
                            Util.GerarLog(TiposLog.Erro, String.Format("ERRO - Erro ao tentar mover arquivo processado do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), caminhoProcessar, Util.GetExceptionDetails(e)));
                        }
                        break;
                }
            }
            else
            {
                // With nothing sold, the claimed file is renamed back to its original .txt path,
                // so it shows up again for any terminal.
                switch (preContaExterna.IntegradorPreConta)
                {
                    case IntegradoresPreConta.Inforlub:
                    case IntegradoresPreConta.Car360:
                        //Devolve o arquivo para a pasta de origem para ficar disponível para outro terminal tentar
                        string caminhoNaoProcessar = preContaExterna.Origem.ToString();
                        if (File.Exists(caminhoProcessar))
                            File.Move(caminhoProcessar, caminhoNaoProcessar);
                        break;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Groups the sale's items by file integrator and, for each group, moves the sale's
        /// processed OS files back into the import folder. The sale id is added once per item, so
        /// the list may hold repeats; later passes find no files, since the first pass already
        /// moved them.
        /// </summary>
        public static void DesfazerBaixaPreContaExterna(Data.Venda venda)
        {
            IDictionary<IntegradoresPreConta, IList<int>> importadosViaArquivosPorIntegrador = new Dictionary<IntegradoresPreConta, IList<int>>();

            foreach (ItemVenda item in venda.Itens)
            {
                switch (item.IntegradorPreConta)
                {
                    case IntegradoresPreConta.Inforlub:
                    case IntegradoresPreConta.Car360:
                        if (importadosViaArquivosPorIntegrador.ContainsKey(item.IntegradorPreConta))
                            importadosViaArquivosPorIntegrador[item.IntegradorPreConta].Add(venda.Id);
                        else
                            importadosViaArquivosPorIntegrador.Add(item.IntegradorPreConta, new List<int>() { venda.Id });
                        break;
                }
            }

            foreach (KeyValuePair<IntegradoresPreConta, IList<int>> kvPreContaPorDiretorio in importadosViaArquivosPorIntegrador)
            {
                switch (kvPreContaPorDiretorio.Key)
                {
                    case IntegradoresPreConta.Inforlub:
                    case IntegradoresPreConta.Car360:
                        defazerBaixaPreContaExternaServicoPreContas(kvPreContaPorDiretorio.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// For each tab id, looks in Processados for files ending in .PC&lt;id&gt; whose lowered
        /// name contains "os". Each is copied back as .txt into the import folder, overwriting any
        /// file there, and the processed copy is deleted. Example: "os42.PC870" returns as
        /// "os42.txt". Errors are logged one file at a time.
        /// </summary>
        private static void defazerBaixaPreContaExternaServicoPreContas(IList<int> preContaIds)
        {
            string caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Importacao_PreContas_Externas);

            string caminhoProcessados = Path.Combine(caminho, "Processados");
            // The Processados folder is used as it is. Unlike the import, it is not created here
            // when missing.
            DirectoryInfo dirInfo = new DirectoryInfo(caminhoProcessados);

            FileInfo[] infoArquivos = null;
            string sufixoNumeroFicha = string.Empty;
            foreach (int idPreConta in preContaIds)
            {
                sufixoNumeroFicha = ".PC" + idPreConta;
                infoArquivos = dirInfo.GetFiles("*" + sufixoNumeroFicha).Where(a => a.Name.ToLower().Contains("os")).ToArray();
                foreach (FileInfo info in infoArquivos)
                {
                    try
                    {
                        // Copy-then-delete rather than move, so an existing file of the same name
                        // in the import folder is overwritten instead of causing an error.
                        File.Copy(info.FullName, Path.Combine(caminho, info.Name.Replace(sufixoNumeroFicha, ".txt")), true);
                        File.Delete(info.FullName);
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Erro, String.Format("ERRO - Erro ao tentar mover arquivo processado do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), info.FullName, Util.GetExceptionDetails(e)));
                    }
                }
            }
        }

        /// <summary>
        /// On the PDA app with an integrator configured, renames every OS file this terminal
        /// claimed (ending .pda&lt;terminal number&gt;) back to .txt, so those files are pending
        /// again for any terminal. Returns failure only when the folder is unset, missing or cannot
        /// be listed. Rename errors are only logged.
        /// </summary>
        public static ResultadoMetodo RetornarPreContaExternaEmProcessamentoParaSituacaoPendente()
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);

            // Other applications never claim files, so they return success straight away.
            if (!CacheDados.ExecutandoAplicativoPDA)
                return retorno;

            int tipoServicoIntegradorExterno = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreContas_ExternasIntegradoras_Importar_Exportar_Clientes_Produtos_Preços));
            if (tipoServicoIntegradorExterno == 0)
                return retorno;

            // Folder problems are returned as a failed result, with the message built by
            // verificarDiretorioServicoPreContas.
            retorno = verificarDiretorioServicoPreContas();
            if (!retorno.Sucesso)
                return retorno;

            string caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Importacao_PreContas_Externas);

            DirectoryInfo dirInfo = new DirectoryInfo(caminho);
            string pdaId = ".pda" + Sistema.NumeroTerminal;

            FileInfo[] infoArquivos = null;
            try
            {
                // Listing errors are caught separately, so an unreachable network folder gives a
                // clear message instead of an exception.
                infoArquivos = dirInfo.GetFiles("*" + pdaId).Where(a => a.Name.ToLower().Contains("os")).ToArray();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Erro, String.Format("ATENÇÃO: Erro ao procurar arquivos de OS do {0} - {1}", ObterNomeServicoIntegradorExterno(), e.Message));
                return new ResultadoMetodo(false, String.Format("Problemas com o acesso ao diretório de importação de OS do {0}.", ObterNomeServicoIntegradorExterno()));
            }

            if (infoArquivos != null)
            {
                foreach (FileInfo info in infoArquivos)
                {
                    try
                    {
                        // Replaces only the .pda<id> suffix, restoring the name the file had
                        // before it was claimed.
                        File.Move(info.FullName, info.FullName.Replace(pdaId, ".txt"));
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Erro, String.Format("ERRO - Erro ao tentar renomear arquivo em processamento do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), info.FullName, Util.GetExceptionDetails(e)));
                    }
                }
            }
            return retorno;
        }

        /// <summary>
        /// Collects the distinct OS numbers found in the items' OrigemPreContaExterna (the text
        /// before the first '|'), sorted in ascending order. Returns an empty list for a null tab
        /// or one without items. Example: items "42|1", "42|2" and "57|1" give 42 and 57.
        /// </summary>
        public static List<int> ObterNumerosPreContasExternas(Data.PreConta preConta)
        {
            List<int> numerosPreContaExterna = new List<int>();
                
            if (preConta == null || Util.IsNullOrEmpty(preConta.Itens))
                return numerosPreContaExterna;

            string[] propriedadesOrigemPreContaExterna;
            foreach (ItemPreConta item in preConta.Itens)
            {
                if (!Util.IsNullOrEmpty(item.OrigemPreContaExterna))
                {
                    propriedadesOrigemPreContaExterna = item.OrigemPreContaExterna.Split('|');
                    // Duplicates are skipped by checking the list before adding. A part that does
                    // not convert is added as whatever ToInt32 returns for it.
                    if (propriedadesOrigemPreContaExterna.Length > 0 && !numerosPreContaExterna.Contains(Util.ToInt32(propriedadesOrigemPreContaExterna[0])))
                        numerosPreContaExterna.Add(Util.ToInt32(propriedadesOrigemPreContaExterna[0]));
                }
            }
            numerosPreContaExterna.Sort();
            return numerosPreContaExterna;
        }

        /// <summary>
        /// For the file integrators, copies the OS file into an Excluidos subfolder, overwriting
        /// any older copy, and deletes it from the import folder; true is returned only then. Any
        /// other integrator, or any file error (which is logged), gives false.
        /// </summary>
        public static bool ExcluirPreContaExterna(PreContaExterna preContaExterna)
        {
            bool excluiu = false;
            try
            {
                switch (preContaExterna.IntegradorPreConta)
                {
                    case IntegradoresPreConta.Inforlub:
                    case IntegradoresPreConta.Car360:
                        //Move o arquivo para a subpasta Excluidos
                        string caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Importacao_PreContas_Externas);
                        string caminhoExcluidos = Path.Combine(caminho, "Excluidos");
                        if (!Directory.Exists(caminhoExcluidos))
                            Directory.CreateDirectory(caminhoExcluidos);

                        string caminhoOrigem = preContaExterna.Origem as string;
                        // The file name is the last backslash-separated part of the stored origin
                        // path.
                        string nomeArquivoOrigem = caminhoOrigem.Split('\\').Last();
                        File.Copy(caminhoOrigem, Path.Combine(caminhoExcluidos, nomeArquivoOrigem), true);
                        File.Delete(caminhoOrigem);
                        excluiu = true;
                        break;
                }
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Erro, String.Format("ERRO - Erro ao tentar excluir o arquivo do {0} ({1}) - {2}", ObterNomeServicoIntegradorExterno(), preContaExterna.Origem as string, Util.GetExceptionDetails(e)));
            }
            return excluiu;
        }

        /// <summary>
        /// Checks that the import folder is configured and exists. It returns a failed result with
        /// a message in either case. A missing folder is always logged; an unset one is logged only
        /// with extra logging on.
        /// </summary>
        private static ResultadoMetodo verificarDiretorioServicoPreContas()
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);
            string caminhoNaoProcessar = string.Empty;
            string caminho = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Caminho_Diretorio_Importacao_PreContas_Externas);
            
            if (caminho.IsNullOrTrimEmpty())
            {
                caminhoNaoProcessar = string.Format("Não foi configurada a pasta de importação dos arquivos do {0} nesta máquina.", ObterNomeServicoIntegradorExterno());
                
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Erro, caminhoNaoProcessar);

                return new ResultadoMetodo(false, caminhoNaoProcessar);

            }
            else if (!Directory.Exists(caminho))
            {
                caminhoNaoProcessar = string.Format("Não foi encontrada a pasta de importação dos arquivos do {0} - {1}", ObterNomeServicoIntegradorExterno(), caminho);
                Util.GerarLog(TiposLog.Erro, caminhoNaoProcessar);
                return new ResultadoMetodo(false, caminhoNaoProcessar);
            }
            return retorno;
        }

        /// <summary>
        /// Works out the discount percentage from the two unit prices and rejects it when it is
        /// above the configured administrator limit. Within the limit, the decision goes to the
        /// role check on the authorizing user. Example: 50.00 cut to 45.00 is 10.00%, rejected with
        /// a limit of 8. A higher new price gives a negative percentage, so the limit is never
        /// exceeded.
        /// </summary>
        public static ResultadoMetodo ValidarDescontoItemPreContaExterna(double precoUnitarioOriginal, double novoPrecoUnitario, Data.Usuario usuarioAutorizador)
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);

            // The limit is read as a whole-number percentage.
            int descontoLimite = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreConta_Desconto_Limite_Administrador));
            double percentualDesconto = Math.Round((1 - (novoPrecoUnitario / precoUnitarioOriginal)) * 100, 2);

            if (percentualDesconto > descontoLimite)
            {
                retorno = new ResultadoMetodo(false, string.Format("Desconto concedido ({0:0.00}%) excede o limite permitido ({1:0.00}%).", percentualDesconto, descontoLimite));
                return retorno;
            }

            retorno = Usuario.ValidarPermissaoPapel_E_UsuarioLogado(usuarioAutorizador, PerfisLogicos.PreConta_Desconto_Liberado_Administrador);
            return retorno;
        }

        /// <summary>
        /// Changes the customer, conveniado, vehicle and related data of PDV.VendaAtual. First
        /// every current item is checked again against a temporary Venda carrying the new data,
        /// stopping at the first failure. Then each item is repriced for the new customer's special
        /// price, or has the previous customer's special price removed. The net total is
        /// recalculated, the data is copied onto the sale, the consumer identification for the
        /// receipt is set, and items and sale are saved in one transaction.
        /// </summary>
        public static ResultadoMetodo AlterarClientePreConta(DadosIdentificacaoClienteConveniadoVeiculo dadosIdentificacaoClienteConveniadoVeiculo)
        {
            // A temporary Venda carries the new customer and vehicle data together with the
            // current items. It is used only to check those items against the new data before
            // PDV.VendaAtual is touched.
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
            venda.Horimetro = dadosIdentificacaoClienteConveniadoVeiculo.Horimetro;
            venda.Itens = PDV.VendaAtual.Itens; // Enquanto não definir mais validações na alteração cliente pré conta, deixar itens da preconta atual.
            
            //Validações necessárias antes de realizar o procedimento (se falhar em alguma retorna a mensagem de erro)
            bool deuErro = false;
            string msgErro = null;
            foreach (var item in venda.Itens)
            {
                //Pega a entidade (bico, serviço, produto ou abastecimento automação pendente)
                object entidade = null;
                // Each item's entity is reloaded from the database by id. For a pending fuelling
                // with no stored record, one is built from the automation fuelling.
                if (item.TipoEntidade == TiposEntidadeItemVenda.Bico)
                    entidade = DAO.RecuperarUnico<Data.Bico>(item.Bico.Id);
                else if (item.TipoEntidade == TiposEntidadeItemVenda.Abastecimento_Automacao_Comercial)
                {
                    if (item.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                        entidade = DAO.RecuperarUnico<AbastecimentoPendente>(item.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    if (entidade == null)
                        entidade = new AbastecimentoPendente(item.AbastecimentoAutomacao);
                }
                else if (item.TipoEntidade == TiposEntidadeItemVenda.Produto)
                    entidade = DAO.RecuperarUnico<Data.Produto>(item.Produto.Id);
                else if (item.TipoEntidade == TiposEntidadeItemVenda.Servico)
                    entidade = DAO.RecuperarUnico<Data.Servico>(item.Servico.Id);

                //Por fim faz as validações
                bool temPrecoCompra;
                // The check stops at the first failing item and returns its message. No item has
                // been changed at that point.
                if (!PDV.ValidarEntidadeItemVenda(item.TipoEntidade, entidade, ModosIdentificacaoEntidadeItemVenda.CodigoBarras, out msgErro, venda, out temPrecoCompra))
                {
                    deuErro = true;
                    break;
                }
            }

            if (deuErro)
                return new ResultadoMetodo(false, msgErro);

            List<ComandoBD> comandos = new List<ComandoBD>();

            //Precos especiais
            double preco = 0;
            double precoEspecial = 0;
            TiposDescontoAcrescimo tipoDescontoAcrescimoAuxiliar = TiposDescontoAcrescimo.Nenhum;
            bool valorTransferDesconto = false;

            double valorTotalLiquido = 0;
            foreach (ItemVenda item in PDV.VendaAtual.Itens)
            {
                preco = item.PrecoUnitario;
                precoEspecial = 0;
                valorTransferDesconto = false;

                // The new special-price customer is used first. The plain customer is used when
                // there is none or it has no positive id.
                Data.Cliente clientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial;
                if (clientePrecoEspecial == null || clientePrecoEspecial.Id <= 0)
                    clientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.Cliente;

                if (clientePrecoEspecial != null && clientePrecoEspecial.Id > 0)
                    precoEspecial = PDV.ValidarPrecoEspecial(clientePrecoEspecial, item.Produto, item.Servico, item.Combustivel, preco, out tipoDescontoAcrescimoAuxiliar, false, ref valorTransferDesconto);

                // A special price returned with valorTransferDesconto set is stored only as
                // PrecoFaturamento. In every other case PrecoFaturamento is reset to 0.
                if (precoEspecial > 0 && valorTransferDesconto)
                    item.PrecoFaturamento = precoEspecial;
                else
                    item.PrecoFaturamento = 0;

                if (precoEspecial > 0 && !valorTransferDesconto)
                {
                    item.PrecoEspecial = precoEspecial;
                    // The adjustment is the unit difference times the quantity. Example: price
                    // 10.00, special 9.00 and quantity 3 give a 3.00 discount, and the total is
                    // recalculated at the special price.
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
                    item.ValorTotal = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente));
                }
                else
                {
                    //Remove o preço especial que o cliente anterior possuía
                    Data.Pessoa clientePrecoEspecialAnterior = PDV.ObterClientePrecoEspecial(PDV.VendaAtual, PDV.VendaAtual.Cliente);
                    // This runs before VendaAtual's customer fields are replaced below, so
                    // ObterClientePrecoEspecial still sees the previous customer. Its special
                    // price, if it had one, is removed and the total goes back to the normal unit
                    // price.
                    if (clientePrecoEspecialAnterior != null && clientePrecoEspecialAnterior.Id > 0)
                    {
                        precoEspecial = PDV.ValidarPrecoEspecial(clientePrecoEspecialAnterior, item.Produto, item.Servico, item.Combustivel, preco, out tipoDescontoAcrescimoAuxiliar, false, ref valorTransferDesconto);
                        if (precoEspecial > 0 && !valorTransferDesconto)
                        {
                            item.PrecoEspecial = 0;
                            item.ValorDescontoAcrescimo = 0;
                            item.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
                            item.ValorTotal = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente));
                        }
                    }
                }
                // The net total is summed from each item's final total, rounded to cents at every
                // step.
                valorTotalLiquido = Math.Round(valorTotalLiquido + item.ValorTotal, 2);
                comandos.Add(new ComandoBD(item, TipoComandoBD.Update));
            }

            PDV.VendaAtual.ValorTotalLiquido = valorTotalLiquido;

            // Identification fields are copied only after every item has been repriced, so the
            // loop above worked against the old customer.
            PDV.VendaAtual.ClientePrecoEspecial = dadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial;
            PDV.VendaAtual.Cliente = dadosIdentificacaoClienteConveniadoVeiculo.Cliente;
            PDV.VendaAtual.Conveniado = dadosIdentificacaoClienteConveniadoVeiculo.Conveniado;
            PDV.VendaAtual.Veiculo = dadosIdentificacaoClienteConveniadoVeiculo.Veiculo;
            PDV.VendaAtual.PlacaVeiculo = dadosIdentificacaoClienteConveniadoVeiculo.Placa;
            PDV.VendaAtual.MarcaVeiculo = dadosIdentificacaoClienteConveniadoVeiculo.Marca;
            PDV.VendaAtual.Motorista = dadosIdentificacaoClienteConveniadoVeiculo.Motorista;
            PDV.VendaAtual.Kilometragem = dadosIdentificacaoClienteConveniadoVeiculo.KM;
            PDV.VendaAtual.Horimetro = dadosIdentificacaoClienteConveniadoVeiculo.Horimetro;

            // A customer with a positive id fills the receipt consumer identification. Otherwise
            // the identification is cleared.
            if (dadosIdentificacaoClienteConveniadoVeiculo.Cliente != null && dadosIdentificacaoClienteConveniadoVeiculo.Cliente.Id > 0)
                PDV.AtribuirIdentificacaoConsumidorCupom(dadosIdentificacaoClienteConveniadoVeiculo.Cliente.NumeroCPFCNPJ, dadosIdentificacaoClienteConveniadoVeiculo.Cliente.Nome, dadosIdentificacaoClienteConveniadoVeiculo.Cliente.EnderecoPrincipal);
            else
                PDV.AtribuirIdentificacaoConsumidorCupom(null, null, null);

            // The sale is queued after its items, with the command type used for both new and
            // already saved sales.
            comandos.Add(new ComandoBD(PDV.VendaAtual, TipoComandoBD.UpdateEInsertSeNaoAfetouRegistro));

            //Envia tudo em transação
            DAO.ExecutarComandosTransacionados(comandos);

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Uses two queries: the item by id, then its tab by the item's PreConta id. Returns null
        /// when the item does not exist.
        /// </summary>
        public static Data.PreConta RecuperarPreContaPorItemPreContaId(int itemPreContaId)
        {
            var query = Sistema.Sessao.CreateCriteria<ItemPreConta>()
                  .Add(NHibernate.Criterion.Restrictions.IdEq(itemPreContaId)).SetMaxResults(1);
            ItemPreConta itemPreConta = query.UniqueResult<ItemPreConta>();

            Data.PreConta preConta = null;
            if (itemPreConta != null)
            {
                query = Sistema.Sessao.CreateCriteria<Data.PreConta>()
                  .Add(NHibernate.Criterion.Restrictions.IdEq(itemPreConta.PreConta.Id)).SetMaxResults(1);

                preConta = query.UniqueResult<Data.PreConta>();
            }

            return preConta;
        }

        /// <summary>
        /// Recupera a quantidade PDAs cadastradas ativas (tem que recuperar da tabela PDA, pq não carrega nada em Cache quando o sistema está em uso)
        /// </summary>
        internal static int RecuperarQtdPDAsCadastradosAtivos()
        {
            // Counts active PDAs directly in the database.
            return Sistema.Sessao.QueryOver<PDA>().Where(p => p.Ativo).RowCount();
        }

        public static Data.PreConta RecuperarPreContaPorAbastecimentoPendente(int abastecimentoId)
        {
            //Criteria para buscar a PreConta pelo AbastecimentoPendente
            IQueryOver<ItemPreConta, ItemPreConta> query = Sistema.Sessao.QueryOver<ItemPreConta>()
                .Where(x => x.AbastecimentoPendente.Id == abastecimentoId);
            // Only one tab item may point at a given pending fuelling. NHibernate's
            // SingleOrDefault throws when more than one row matches.
            ItemPreConta itemPreConta = query.SingleOrDefault<ItemPreConta>();

            Data.PreConta preConta = null;
            if (itemPreConta != null)
            {
                var criteria = Sistema.Sessao.CreateCriteria<Data.PreConta>()
                  .Add(NHibernate.Criterion.Restrictions.IdEq(itemPreConta.PreConta.Id)).SetMaxResults(1);
                preConta = criteria.UniqueResult<Data.PreConta>();
            }
            return preConta;
        }

        /// <summary>
        /// Deletes every item and then the tab itself in one transaction. Item deletions are queued
        /// before the tab deletion.
        /// </summary>
        public static void ExcluirPreConta(Data.PreConta preConta)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            //- Excluindo itens
            foreach (ItemPreConta itemPreConta in preConta.Itens)
            {
                comandos.Add(new ComandoBD()
                {
                    Objeto = itemPreConta,
                    TipoComando = TipoComandoBD.Delete
                });
            }

            comandos.Add(new ComandoBD()
            {
                Objeto = preConta,
                TipoComando = TipoComandoBD.Delete
            });

            DAO.ExecutarComandosTransacionados(comandos);
        }
    }
}
