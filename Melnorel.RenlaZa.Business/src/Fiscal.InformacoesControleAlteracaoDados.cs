/*
 * Builds a static lookup from entity class to the record that describes how that class's table
 * rows are hash-protected. The lookup lives in a shared field of the partial Fiscal class. One
 * method first swaps in an empty dictionary, then fills it only when CacheDados.UFAdotaPAFECF is
 * true, so with the flag off every lookup misses. Each entry follows the same steps: capture the
 * class's Type, use reflection to fetch PropertyInfo objects for the Id, the hash and any date or
 * ECF properties, and list the property names that feed the row hash. Two reused locals must be
 * reassigned together before each Add.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Rebuilds the whole registry on every call. It reads only CacheDados.UFAdotaPAFECF and
        /// the public properties of the entity classes, and returns nothing: its whole result is
        /// the contents of the shared static field.
        /// </summary>
        private static void carregarInformacoesControleAlteracaoDadosTabela()
        {
            // The empty dictionary is assigned before the flag is tested, which has two effects. A
            // repeated call throws away earlier entries instead of failing on duplicate keys. A
            // false flag leaves an empty, non-null dictionary, so callers find no registered
            // tables rather than stale ones.
            informacoesControleAlteracaoDadosTabela = new Dictionary<Type, InfoControleAlteracaoDadosTabela>();

            // There is no else branch, so the registry holds either no tables or every table
            // below. Nothing here registers a subset.
            if (CacheDados.UFAdotaPAFECF)
            {
                // Each block below overwrites both locals before calling Add. The dictionary key
                // and the record's TipoDado come from the same tipoClasse, which keeps key and
                // TipoDado equal. A block that changed the type in one place but not the other
                // would file a record under the wrong class.
                InfoControleAlteracaoDadosTabela infoControleAlteracaoDadosTabela;
                Type tipoClasse;

                // Product rows have twenty-one hashed fields, from Id through
                // TipoKitProdutosNumerico. No date or ECF property is set, so this entry has only
                // the Id and hash links.
                tipoClasse = typeof(Data.Produto);
                // Every entry in this method shares these values: IdIndicadorInsercao 0,
                // CalcularHashCodeLinhaTabela true and CalcularHashCodeFaixaTabela true.
                // Type.GetProperty looks up a public property by exact, case-sensitive name. It
                // returns null when no such property exists and throws AmbiguousMatchException
                // when the name matches more than one. A renamed Id or HashCodePAFECF therefore
                // compiles fine but leaves the field null. The hashed-name list is plain strings,
                // so the compiler does not check it either.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    TipoDado = tipoClasse,
                    NomeTabela = "PRODUTO",
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Produtos,
                    NomeObjetoPlural = "Produtos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Descricao",
                        "DescricaoAbreviada",
                        "UnidadeVenda",
                        "UnidadeMedida",
                        "CT",
                        "PercentualICMS",
                        "PercentualReducaoICMS",
                        "CTO",
                        "PrecoVendaVista",
                        "PrecoVendaPrazo",
                        "PrecoVendaPromocional",
                        "QuantidadeMinima",
                        "Ativo",
                        "PermitirVenda",
                        "MaterialConsumo",
                        "MostrarRelatorioEstoque",
                        "ProdutoNivel2",
                        "ProdutoNivel1",
                        "CodigoNCM",
                        "TipoKitProdutosNumerico"
                    }
                };
                // Dictionary.Add throws ArgumentException if the key is already present.
                // Registering one class twice would stop the method at that point, keeping only
                // the entries added before it.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Service rows hash eleven fields. The promotional price is named
                // PrecoVendaPromocao here but PrecoVendaPromocional in the product list. Each list
                // must match its own class's property names exactly, not a neighbouring list.
                tipoClasse = typeof(Data.Servico);
                // IdTabela stores the int value of one member of TipoPrincipalDadosRelacionados.
                // Every entry in this method uses a different member, so the stored ids differ as
                // long as those members have different values. The cast runs once, when the record
                // is built.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "SERVICO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Servicos,
                    NomeObjetoPlural = "Serviços",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),

                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Descricao",
                        "ValorComissao",
                        "PercentualComissao",
                        "PrecoVendaVista",
                        "PrecoVendaPrazo",
                        "PrecoVendaPromocao",
                        "Ativo",
                        "ServicoNivel1",
                        "IAT",
                        "CodigoSituacaoTributaria"
                    }
                };
                // After this Add the dictionary holds two entries, Produto and Servico, when the
                // flag is set.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Fuel rows hash twelve fields, among them ServicoNivel1, IAT, CT, CTO and Tipo.
                // Like the product and service entries, this one sets no date or ECF property.
                tipoClasse = typeof(Data.Combustivel);
                // The initializer assigns members in the order written. Apart from naming,
                // NomeObjetoPlural is the only member whose text changes from entry to entry. Here
                // it carries an accented character, so anything comparing it must handle non-ASCII
                // text.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "COMBUSTIVEL",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Combustiveis,
                    NomeObjetoPlural = "Combustíveis",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Descricao",
                        "Abreviacao",
                        "Codinome",
                        "Ordem",
                        "LMC",
                        "SecretariaFazenda",
                        "ServicoNivel1",
                        "IAT",
                        "CT",
                        "CTO",
                        "Tipo"
                    }
                };
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Fuel-type rows hash seven fields. The last one, Combustivel, names the property
                // that links the row to a fuel, so the row hash depends on however that linked
                // value is read.
                tipoClasse = typeof(TipoCombustivel);
                // PropriedadeId and PropriedadeHashCodeLinha resolve against TipoCombustivel. They
                // do not resolve against Combustivel, even though both classes use the same
                // property names.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "TIPO_COMBUSTIVEL",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.TiposCombustiveis,
                    NomeObjetoPlural = "Tipos de Combustível",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Descricao",
                        "Codinome",
                        "Ordem",
                        "UnidadeMedida",
                        "LMC",
                        "Combustivel"
                    }
                };
                // Seven field names are stored for fuel types, the shortest list so far apart from
                // later stock tables.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Fuel-price rows hash eleven fields, including DataMovimento and Turno.
                // PropriedadeData is still not set, so a price row's movement date is covered by
                // its hash but no date link is offered for it.
                tipoClasse = typeof(PrecoCombustivel);
                // The list ends with Combustivel, so each price row's hash covers the fuel it
                // belongs to along with its prices, ICMS percentage and commission values.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "PRECO_COMBUSTIVEL",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.PrecosCombustiveis,
                    NomeObjetoPlural = "Preços de Combustível",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DataMovimento",
                        "Turno",
                        "PrecoCusto",
                        "PrecoVendaVista",
                        "PrecoVendaPrazo",
                        "PrecoVendaPromocao",
                        "PercentualICMS",
                        "ValorComissao",
                        "PercentualComissao",
                        "Combustivel"
                    }
                };
                // With fuel prices registered, all five catalogue and price tables are in place.
                // The sales tables follow.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Sale rows are the first to set both PropriedadeData, pointing at
                // DataMovimentoECF, and PropriedadeECF, pointing at ECF. Both properties are also
                // in the hashed list, so changing a sale's movement date or its ECF changes the
                // row hash too.
                tipoClasse = typeof(Data.Venda);
                // Sixteen fields are hashed, including the NumeroCRO, NumeroCCF and NumeroCOO
                // counters and three consumer fields. Cliente and ClienteAvulso are both listed,
                // so the hash covers both of those properties whichever one a sale uses.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "VENDA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Vendas,
                    NomeObjetoPlural = "Vendas",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DataHoraInicioOperacaoECF",
                        "DataHoraInicioOperacaoCPU",
                        "DataMovimentoECF",
                        "ValorTotalLiquido",
                        "Situacao",
                        "NumeroCRO",
                        "NumeroCCF",
                        "NumeroCOO",
                        "ECF",
                        "CPF_CNPJ_Consumidor",
                        "Endereco_Consumidor",
                        "NomeConsumidor",
                        "Cliente",
                        "ClienteAvulso",
                        "NotaFiscal"
                    }
                };
                // The Venda key now maps to a record whose date and ECF links are both set. The
                // earlier entries leave those two links unassigned.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Sale-item rows set the date link to DataMovimentoECF and the ECF link to ECF,
                // but neither name is in the hashed list. The hash instead covers the Venda
                // property, so a link can be readable without being protected by this row's hash.
                tipoClasse = typeof(ItemVenda);
                // Nineteen names are hashed. The trailing comma after AbastecimentoAutomacao is
                // allowed by C# collection initializers and adds no element, so the count stays
                // nineteen.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ITEM_VENDA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ItensVendas,
                    NomeObjetoPlural = "Itens de Vendas",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Venda",
                        "Combustivel",
                        "Bico",
                        "Produto",
                        "Servico",
                        "NumeroItem",
                        "Quantidade",
                        "PrecoUnitario",
                        "PrecoEspecial",
                        "ValorDescontoAcrescimo",
                        "ValorRateadoDescontoAcrescimoSubtotal",
                        "PrecoFaturamento",
                        "TipoDescontoAcrescimo",
                        "ValorTotal",
                        "Situacao",
                        "TipoTributacao",
                        "PercentualImposto",
                        "AbastecimentoAutomacao",
                    }
                };
                // ItemVenda's hashed list is repeated almost name for name by ItemPreConta further
                // down, where PreConta takes Venda's place. Edits to one list do not carry over to
                // the other.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Company rows hash thirteen fields, covering identity, tax registrations,
                // address, phone and NumeroEstabelecimento. There is no date or ECF link.
                tipoClasse = typeof(Data.Empresa);
                // NomeTabela is written out as a literal, not derived from the class. Each entry's
                // string must match the stored table name on its own, whatever the class is
                // called.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "EMPRESA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Empresas,
                    NomeObjetoPlural = "Empresas",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),

                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "CNPJ",
                        "InscricaoEstadual",
                        "Endereco",
                        "Bairro",
                        "Cidade",
                        "InscricaoMunicipal",
                        "Fantasia",
                        "Nome",
                        "CEP",
                        "UF",
                        "TelefoneContato",
                        "NumeroEstabelecimento"
                    }
                };
                // Empresa is registered with only Id and hash links, like the catalogue tables
                // before the sales entries.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // The type is written as Data.ECF, which resolves inside Melnorel.RenlaZa to
                // the ECF class of the Data namespace. The qualifier pins the key to that class,
                // and the same qualified Type feeds TipoDado and both GetProperty calls.
                tipoClasse = typeof(Data.ECF);
                // Twelve device fields are hashed, ending with ContadorReinicioOperacao, and the
                // trailing comma adds no element. PropriedadeECF is not set: rows of this table
                // are tied to no other ECF and are identified by Id alone.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ECF",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ECFs,
                    NomeObjetoPlural = "ECFs",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "NumeroECF",
                        "Fabricante",
                        "Modelo",
                        "Tipo",
                        "NumeroSerie",
                        "VersaoFirmware",
                        "CodigoNacional",
                        "IndicadorMFAdicional",
                        "NumeroUsuario",
                        "IdFabricante",
                        "ContadorReinicioOperacao",
                    }
                };
                // The ECF table entry sits between the company and the daily stock entries.
                // Dictionary lookups do not depend on that position.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Opening product stock per day is hashed over just three fields: Id, Produto and
                // Quantidade. No date property is registered even though the class name refers to
                // a day. NomeTabela is abbreviated to ESTOQUE_PROD_INI_DIA and so differs from the
                // class name.
                tipoClasse = typeof(EstoqueProdutoInicioDia);
                // CalcularHashCodeFaixaTabela is true here as everywhere, so this three-field
                // table goes through the same range setting as the larger tables.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ESTOQUE_PROD_INI_DIA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.EstoqueDiarioProdutos,
                    NomeObjetoPlural = "Estoque diário de produtos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Produto",
                        "Quantidade"
                    }
                };
                // Product opening stock is now registered. The fuel counterpart follows with the
                // same shape.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // The fuel version mirrors the product entry, with Combustivel replacing Produto
                // among the three hashed names. Its table name is abbreviated in the same way.
                tipoClasse = typeof(EstoqueCombustivelInicioDia);
                // No date or ECF link is set, matching EstoqueProdutoInicioDia, so the two daily
                // stock tables are described identically apart from the linked item.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ESTOQUE_COMB_INI_DIA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.EstoqueDiarioCombustiveis,
                    NomeObjetoPlural = "Estoque diário de combustíveis",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Combustivel",
                        "Quantidade"
                    }
                };
                // After this Add, both daily stock tables are keyed by their own classes.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Z-reduction rows link the date through DataMovimento, not the DataMovimentoECF
                // used by sales, and link the device through ECF. Both names are in the eighteen
                // hashed fields, alongside the firmware data, totals and the COOInicial and
                // COOFinal counters.
                tipoClasse = typeof(Data.ReducaoZ);
                // Each date link names the property its own class actually exposes, so the date
                // links of different tables can refer to differently named properties.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "REDUCAOZ",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ReducoesZ,
                    NomeObjetoPlural = "Reduções Z",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimento"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "ECF",
                        "NumeroUsuarioECF",
                        "VersaoFirmwareECF",
                        "DataHoraGravacaoFirmware",
                        "DataHoraGravacaoUsuario",
                        "TotalGeral",
                        "TotalVendaBruta",
                        "ContadorReinicioOperacao",
                        "ContadorOrdemOperacao",
                        "ContadorCupomFiscal",
                        "ContadorReducaoZ",
                        "DataMovimento",
                        "DataHoraEmissao",
                        "DataHoraGravacaoCPU",
                        "NumeroReducoesRestantes",
                        "COOInicial",
                        "COOFinal"
                    }
                };
                // The ReducaoZ key is registered with both date and ECF links, which the
                // partial-totals entry below also sets.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Partial-total rows use the same DataMovimento and ECF links as ReducaoZ, but
                // neither is hashed. The hashed ReducaoZ property ties each total to its reduction
                // instead.
                tipoClasse = typeof(TotalizadorParcialReducaoZ);
                // Eight fields are hashed here, among them TipoTotalizadorNumerico, IndiceECF,
                // BaseCalculo, Percentual, ValorTotalizador and CodigoFisco.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "TOTPARC_REDUCAOZ",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.TotalizadoresParciaisReducaoZ,
                    NomeObjetoPlural = "Totalizadores parciais de Reduções Z",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimento"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "ReducaoZ",
                        "TipoTotalizadorNumerico",
                        "IndiceECF",
                        "BaseCalculo",
                        "Percentual",
                        "ValorTotalizador",
                        "CodigoFisco"
                    }
                };
                // Both Z-reduction tables are registered at this point, each with date and ECF
                // links.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Manual-invoice rows are the first to set NomeGeneratorID, to GEN_VENDA_ID.
                // Entries that omit it leave the member unassigned. The date link is DataEmissao
                // and no ECF link is set.
                tipoClasse = typeof(VendaLancamentoManual);
                // DataEmissao is both the date link and one of the seven hashed fields, next to
                // Numero, Serie, SubSerie, CPF_CNPJ and ValorTotal.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "VENDA_LANCAMENTO_MANUAL",
                    NomeGeneratorID = "GEN_VENDA_ID",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.NotasFiscaisManuais,
                    NomeObjetoPlural = "Notas fiscais manuais",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataEmissao"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Numero",
                        "Serie",
                        "SubSerie",
                        "DataEmissao",
                        "CPF_CNPJ",
                        "ValorTotal"
                    }
                };
                // VendaLancamentoManual is registered with its own table name and a
                // NomeGeneratorID that names neither this table nor this class.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Manual-invoice item rows also use DataEmissao as their date link. That name is
                // not in their twelve hashed fields, and no NomeGeneratorID is set, unlike the
                // parent entry.
                tipoClasse = typeof(ItemVendaLancamentoManual);
                // The hashed list includes VendaLancamentoManual, so each item's hash covers the
                // link to its manual invoice. Abastecimento also appears, while the sale-item list
                // names AbastecimentoAutomacao instead.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ITEM_VENDA_LANC_MAN",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ItensNotasFiscaisManuais,
                    NomeObjetoPlural = "Itens de notas fiscais manuais",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataEmissao"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "NumeroItem",
                        "Produto",
                        "Servico",
                        "Combustivel",
                        "Abastecimento",
                        "Quantidade",
                        "PrecoUnitario",
                        "ValorTotal",
                        "VendaLancamentoManual",
                        "TipoTributacaoNumerico",
                        "PercentualImposto"
                    }
                };
                // Both manual-invoice tables are now registered. Only the parent carries a
                // NomeGeneratorID.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // ECF document rows link the date through DataMovimentoECF and the device through
                // ECF, and both are among the nine hashed fields.
                tipoClasse = typeof(DocumentoECF);
                // TipoNumerico, the operation, management-report, non-fiscal and card-receipt
                // counters, and DataHoraEncerramentoDocumento complete the nine hashed names.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "DOCUMENTO_ECF",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.DocumentosEmitidosECF,
                    NomeObjetoPlural = "Documentos emitidos pelo ECF",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "TipoNumerico",
                        "ContadorOrdemOperacao",
                        "ContadorRelatorioGerencial",
                        "ContadorOperacaoNaoFiscal",
                        "ContadorComprovanteCreditoDebito",
                        "ECF",
                        "DataMovimentoECF",
                        "DataHoraEncerramentoDocumento"
                    }
                };
                // DocumentoECF joins the other entries that set both the date and ECF links.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Payment rows set the date and ECF links, but neither property is in the eight
                // hashed fields. The hash covers the Venda, Receita and Quitacao links, so every
                // one of the three properties takes part whatever a given row holds.
                tipoClasse = typeof(Data.Pagamento);
                // IdCondicaoPagamento is listed as a field name, which makes it part of the
                // payment hash next to Valor, ValorTroco and FormaPagamento.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "PAGAMENTO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Pagamentos,
                    NomeObjetoPlural = "Pagamentos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Valor",
                        "Venda",
                        "Receita",
                        "Quitacao",
                        "FormaPagamento",
                        "ValorTroco",
                        "IdCondicaoPagamento"
                    }
                };
                // Pagamento is registered. FormaPagamento, one of its hashed link names, gets its
                // own entry next.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Payment-method rows hash five fields: Id, Ordem, Descricao, ClasseNumerica and
                // DescricaoECF. There is no date or ECF link.
                tipoClasse = typeof(Data.FormaPagamento);
                // The record is built from the FormaPagamento type, so its Id and HashCodePAFECF
                // lookups are independent of those on Pagamento.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "FORMA_PAGAMENTO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.FormasPagamento,
                    NomeObjetoPlural = "Formas de pagamento",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Ordem",
                        "Descricao",
                        "ClasseNumerica",
                        "DescricaoECF"
                    }
                };
                // FormaPagamento is registered with Id and hash links only.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Person rows hash six identity fields, from Codigo and Nome to the CPF/CNPJ and
                // RG/IE numbers. There is no date or ECF link.
                tipoClasse = typeof(Data.Pessoa);
                // The person list holds six names. The walk-in customer list that follows covers
                // similar identity names plus full address and contact data.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "PESSOA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Pessoas,
                    NomeObjetoPlural = "Pessoas",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Codigo",
                        "Nome",
                        "TipoPessoa",
                        "NumeroCPFCNPJ",
                        "NumeroRGIE"
                    }
                };
                // Pessoa is registered. The walk-in customer class gets a separate entry with its
                // own table name.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Walk-in customer rows hash eighteen fields, including address parts, two phone
                // type/number pairs and Email. There is no date or ECF link.
                tipoClasse = typeof(Data.ClienteAvulso);
                // Although ClienteAvulso appears as a hashed name in the sale list, this entry
                // describes the walk-in customer table itself, keyed by its own class.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "CLIENTE_AVULSO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ClientesAvulsos,
                    NomeObjetoPlural = "Clientes avulsos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Nome",
                        "TipoPessoa",
                        "NumeroCPFCNPJ",
                        "NumeroRGIE",
                        "Logradouro",
                        "Bairro",
                        "CEP",
                        "TipoEndereco",
                        "Numero",
                        "Complemento",
                        "Cidade",
                        "Pais",
                        "TipoTelefone1",
                        "NumeroTelefone1",
                        "TipoTelefone2",
                        "NumeroTelefone2",
                        "Email"
                    }
                };
                // ClienteAvulso is registered with Id and hash links only.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Revenue rows set NomeGeneratorID to GEN_MOVIMENTO_CAIXA_ID. Sangria, Suprimento
                // and Despesa use the same value. The shared value is repeated as a literal in
                // each entry, so all four must be kept in step.
                tipoClasse = typeof(Receita);
                // Both date and ECF links are set and both are hashed, with TipoReceita, Caixa,
                // DataHoraCPU and Valor making up the seven fields.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "RECEITA",
                    NomeGeneratorID = "GEN_MOVIMENTO_CAIXA_ID",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Receitas,
                    NomeObjetoPlural = "Receitas",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "TipoReceita",
                        "DataMovimentoECF",
                        "Caixa",
                        "DataHoraCPU",
                        "Valor",
                        "ECF"
                    }
                };
                // Receita is registered as the first of the four entries that share
                // GEN_MOVIMENTO_CAIXA_ID.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Settlement rows set date and ECF links without a NomeGeneratorID. Both linked
                // properties are among the twelve hashed fields, which also include NumeroCOO,
                // NumeroCONF, IdRecibo and ValorHaverGerado.
                tipoClasse = typeof(Data.Quitacao);
                // Cliente is hashed as a link, and NumeroCPFCNPJ is hashed as a separate field.
                // Both properties feed the settlement hash.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "QUITACAO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Quitacoes,
                    NomeObjetoPlural = "Quitações",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Caixa",
                        "DataHoraCPU",
                        "NumeroCOO",
                        "NumeroCONF",
                        "ValorTotal",
                        "NumeroCPFCNPJ",
                        "Cliente",
                        "IdRecibo",
                        "ValorHaverGerado",
                        "ECF",
                        "DataMovimentoECF"
                    }
                };
                // Quitacao is registered, completing the three classes that the payment entry
                // lists as links.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Fuelling rows use DataHora as their date link, but the hashed list names
                // DataHoraAutomacao, so the date read through the link is not a hashed field. No
                // ECF link is set.
                tipoClasse = typeof(AbastecimentoAutomacao);
                // Twelve fields are hashed, including the EncerranteInicial and EncerranteFinal
                // readings, Combustivel, Bico and IdAbastecimentoPendente. The trailing comma
                // after Situacao adds no element.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ABASTECIMENTO_AUTOMACAO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Abastecimentos,
                    NomeObjetoPlural = "Abastecimentos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataHora"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DataHoraAutomacao",
                        "EncerranteInicial",
                        "EncerranteFinal",
                        "Quantidade",
                        "PrecoUnitario",
                        "ValorTotal",
                        "Combustivel",
                        "Bico",
                        "IdAbastecimentoPendente",
                        "NumeroDocumentoFiscal",
                        "Situacao",
                    }
                };
                // AbastecimentoAutomacao is registered. Sale items and pre-account items point to
                // it through hashed link names.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Cash-withdrawal rows share GEN_MOVIMENTO_CAIXA_ID with Receita. They link date
                // and ECF and hash seven fields, with TipoRetirada where Receita has TipoReceita.
                tipoClasse = typeof(Sangria);
                // The date and ECF links point at DataMovimentoECF and ECF, the same property
                // names used by Receita, Suprimento and Despesa.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "SANGRIA",
                    NomeGeneratorID = "GEN_MOVIMENTO_CAIXA_ID",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Sangrias,
                    NomeObjetoPlural = "Sangrias",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "TipoRetirada",
                        "DataMovimentoECF",
                        "Caixa",
                        "DataHoraCPU",
                        "Valor",
                        "ECF"
                    }
                };
                // Sangria is registered as the second user of the shared generator name.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Cash-supply rows hash six fields. Unlike the other three entries sharing
                // GEN_MOVIMENTO_CAIXA_ID, they have no type or category field.
                tipoClasse = typeof(Suprimento);
                // Date and ECF links are set and both are hashed, matching the pattern of Receita
                // and Sangria.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "SUPRIMENTO",
                    NomeGeneratorID = "GEN_MOVIMENTO_CAIXA_ID",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Suprimentos,
                    NomeObjetoPlural = "Suprimentos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DataMovimentoECF",
                        "Caixa",
                        "DataHoraCPU",
                        "Valor",
                        "ECF"
                    }
                };
                // Suprimento is registered as the third user of the shared generator name.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Expense rows are the last entry sharing GEN_MOVIMENTO_CAIXA_ID. DespesaNivel3
                // fills the category slot among seven hashed fields.
                tipoClasse = typeof(Despesa);
                // As with the other cash-movement entries, DataMovimentoECF and ECF are both links
                // and hashed fields.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "DESPESA",
                    NomeGeneratorID = "GEN_MOVIMENTO_CAIXA_ID",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.Despesas,
                    NomeObjetoPlural = "Despesas",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimentoECF"),
                    PropriedadeECF = tipoClasse.GetProperty("ECF"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DespesaNivel3",
                        "DataMovimentoECF",
                        "Caixa",
                        "DataHoraCPU",
                        "Valor",
                        "ECF"
                    }
                };
                // All four entries that set GEN_MOVIMENTO_CAIXA_ID are now registered.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Current product stock hashes four fields, adding DataHoraUltimaAlteracao to Id,
                // Produto and Quantidade. No date link is set, so that timestamp is hashed but not
                // exposed as the row date.
                tipoClasse = typeof(EstoqueProduto);
                // ESTOQUE_PRODUTO is a separate table from ESTOQUE_PROD_INI_DIA, and each is keyed
                // by its own class.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ESTOQUE_PRODUTO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.EstoqueProdutos,
                    NomeObjetoPlural = "Estoque de produtos",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "Produto",
                        "Quantidade",
                        "DataHoraUltimaAlteracao"
                    }
                };
                // EstoqueProduto is registered with Id and hash links only.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Nozzle rows hash twelve fields, including DataMovimentoDesativacao and
                // TurnoDesativacao. No date link is set, so the deactivation date is protected by
                // the hash but is not the entry's date link.
                tipoClasse = typeof(Data.Bico);
                // The hashed names include Tanque and Bomba, so a nozzle's hash covers the tank
                // and pump it is linked to.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "BICO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.BicosAbastecimento,
                    NomeObjetoPlural = "Bicos de abastecimento",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "AutomacaoBomba",
                        "AutomacaoBico",
                        "AutomacaoPonto",
                        "BicoFora",
                        "TipoVenda",
                        "Cobertura",
                        "Tanque",
                        "UltimoPrecoEnviadoAutomacao",
                        "DataMovimentoDesativacao",
                        "TurnoDesativacao",
                        "Bomba"
                    }
                };
                // Bico is registered. The maintenance entry below describes a different table for
                // the same equipment.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Nozzle maintenance rows use DataMovimento as their date link and set no ECF
                // link. DataMovimento is among the seventeen hashed fields, which also cover the
                // technician and seal data and the meter readings before and after.
                tipoClasse = typeof(Data.ManutencaoBico);
                // NumeroPDV is a hashed field here, but it is not registered as an ECF link. Only
                // PropriedadeECF supplies one.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "MANUTENCAO_BICO",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ManutencaoBicoBomba,
                    NomeObjetoPlural = "Manutenções de bico/bomba de abastecimento",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataMovimento"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DataHora",
                        "NumeroIntervencao",
                        "Motivo",
                        "CNPJ_Empresa",
                        "CPF_Tecnico",
                        "NomeTecnico",
                        "NumeroLacreRemovido",
                        "NumeroLacreAplicado",
                        "EncerranteAnterior",
                        "EncerrantePosterior",
                        "DataMovimento",
                        "Turno",
                        "NumeroPDV",
                        "TipoRegistroManutencaoBicoNumerico",
                        "JustificativaOcorrencia",
                        "MedidasAdotadas"
                    }
                };
                // ManutencaoBico is registered with a date link and no ECF link.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Customer-account rows use DataHoraInicioOperacaoCPU as their date link. That
                // property is also hashed, along with SituacaoNumerica, the consumer fields and
                // RelatorioConferenciaPreConta, eight names in all.
                tipoClasse = typeof(Data.PreConta);
                // No ECF link is set, unlike the sale entry that shares several of these hashed
                // names.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "PRE_CONTA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ContasClientes,
                    NomeObjetoPlural = "Contas de clientes",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataHoraInicioOperacaoCPU"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "DataHoraInicioOperacaoCPU",
                        "ValorTotalLiquido",
                        "SituacaoNumerica",
                        "CPF_CNPJ_Consumidor",
                        "Endereco_Consumidor",
                        "NomeConsumidor",
                        "RelatorioConferenciaPreConta",
                    }
                };
                // PreConta is registered. Its items and the slips that reference it follow.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Pre-account item rows link the date through DataHoraAberturaPreConta, which is
                // not hashed. Their nineteen hashed names match the sale-item list with PreConta
                // in place of Venda.
                tipoClasse = typeof(ItemPreConta);
                // The trailing comma after AbastecimentoAutomacao adds no element, as in
                // ItemVenda.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "ITEM_PRE_CONTA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.ItensContasClientes,
                    NomeObjetoPlural = "Itens de contas de clientes",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeData = tipoClasse.GetProperty("DataHoraAberturaPreConta"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "PreConta",
                        "Combustivel",
                        "Bico",
                        "Produto",
                        "Servico",
                        "NumeroItem",
                        "Quantidade",
                        "PrecoUnitario",
                        "PrecoEspecial",
                        "ValorDescontoAcrescimo",
                        "ValorRateadoDescontoAcrescimoSubtotal",
                        "PrecoFaturamento",
                        "TipoDescontoAcrescimo",
                        "ValorTotal",
                        "Situacao",
                        "TipoTributacao",
                        "PercentualImposto",
                        "AbastecimentoAutomacao",
                    }
                };
                // ItemPreConta is registered. Only the slip table remains.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);

                // Slip rows hash five fields: Id, CodigoBarras, Situacao, PreConta and Ativa.
                // There is no date or ECF link.
                tipoClasse = typeof(Data.FichaPreConta);
                // The PreConta name links each slip to its customer account within the hash, as
                // the item entry above does.
                infoControleAlteracaoDadosTabela = new InfoControleAlteracaoDadosTabela
                {
                    NomeTabela = "FICHA_PRE_CONTA",
                    TipoDado = tipoClasse,
                    IdTabela = (int)InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados.FichasComandasPreContas,
                    NomeObjetoPlural = "Fichas/comandas para contas de clientes",
                    IdIndicadorInsercao = 0,
                    CalcularHashCodeLinhaTabela = true,
                    CalcularHashCodeFaixaTabela = true,
                    PropriedadeId = tipoClasse.GetProperty("Id"),
                    PropriedadeHashCodeLinha = tipoClasse.GetProperty("HashCodePAFECF"),
                    NomesPropriedadesUsadasCalculoHashCodeLinhaTabela = new List<string>
                    {
                        "Id",
                        "CodigoBarras",
                        "Situacao",
                        "PreConta",
                        "Ativa"
                    }
                };
                // When the flag is set and no Add throws, the dictionary ends with thirty-two
                // entries. Dictionary<TKey,TValue> does not promise to enumerate them in insertion
                // order, so callers should look entries up by Type rather than rely on this
                // sequence.
                informacoesControleAlteracaoDadosTabela.Add(tipoClasse, infoControleAlteracaoDadosTabela);
            }
        }
    }
}
