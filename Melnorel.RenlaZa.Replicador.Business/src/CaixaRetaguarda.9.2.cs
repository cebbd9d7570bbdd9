/*
 * Applies replicated source rows to the local NHibernate session for product barcodes, companies,
 * services, fuel types, fuels and first-level product and service groups. Each processar method
 * takes a source DataRow, a key string and the operation type. It looks the local entity up by
 * that key and deletes it on Excluido when found. Otherwise it fills a new or existing entity from
 * the row's columns, inserts or updates it, and then flushes Sessao. Company, service, fuel type
 * and fuel writes go through DAO.ExecutarComandoComTratamentoHashCodesPAFECF with a ComandoBD,
 * while barcodes and the level-one groups call Sessao directly.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        // Métodos -----------------------------------------------------------------------------------------------------------
        private void processarCodigoBarraProduto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // An Alterado operation does not touch a single barcode. It rebuilds the whole barcode
            // set of the product from a fresh query through Replicador.ComunicacaoRetaguarda, so
            // dadosPF is not read on this path.
            if (tipo == TiposOperacaoReplicacao.Alterado)
            {
                // Only the part of id before the first '|' is used here, so an id such as
                // "15|7891234567890" targets product 15.
                int produtoId = Util.ToInt32(id.Split('|')[0]);
                string select = string.Format("SELECT PRODUTO_ID, COD_BARRA, SN_GTIN FROM COD_BARRA_PRODUTO WHERE PRODUTO_ID={0}", produtoId);
                var ds = Replicador.ComunicacaoRetaguarda.ObterDados(select);
                ICriteria crit = Sessao.CreateCriteria<Data.CodigoBarraProduto>();
                // The product is matched with a Produto instance that carries only its Id, so the
                // restriction compares by key alone.
                crit.Add(Restrictions.Eq("Produto", new Data.Produto { Id = produtoId }));
                IList<Data.CodigoBarraProduto> todosCodigosDeBarrasAtuais = crit.List<Data.CodigoBarraProduto>();
                if (todosCodigosDeBarrasAtuais != null)
                {
                    // Every current local barcode of the product is deleted before the fetched
                    // rows are saved. The product therefore ends up with exactly the remote set,
                    // and codes removed remotely disappear locally.
                    foreach (var item in todosCodigosDeBarrasAtuais)
                    {
                        Sessao.Delete(item);
                    }                    
                }
                // The fetched rows are saved only when the DataSet, its tables, the first table's
                // rows and the first row's values are all present. With an empty result the
                // product is left with no barcodes at all, because the deletes above have already
                // been queued.
                if (ds != null && !Util.IsEmpty(ds) && !Util.IsNullOrEmpty(ds.Tables) && !Util.IsNullOrEmpty(ds.Tables[0].Rows) && !Util.IsNullOrEmpty(ds.Tables[0].Rows[0].ItemArray))
                {
                    // Column 0 is PRODUTO_ID, the first column of the SELECT. Rows are re-inserted
                    // only when the first row has a positive product id, and that check is made
                    // once and not per row.
                    if (ds.Tables[0].Rows[0].Field<int?>(0) != null && ds.Tables[0].Rows[0].Field<int?>(0) > 0)
                    {
                        foreach (DataRow row in ds.Tables[0].Rows)
                        {
                            Data.CodigoBarraProduto codigoBarra = new Data.CodigoBarraProduto();
                            codigoBarra.CodigoBarra = Replicador.Field<string>(row, "COD_BARRA");
                            codigoBarra.Produto = new Data.Produto { Id = Replicador.Field<int>(row, "PRODUTO_ID") };
                            // SN_GTIN is a flag: only "S" marks the code as GTIN, and any other
                            // value, including null, gives false.
                            codigoBarra.PadraoGTIN = Replicador.Field<string>(row, "SN_GTIN") == "S";
                            Sessao.Save(codigoBarra);
                        }
                    }
                }                   
            }
            else
            {
                ICriteria crit = Sessao.CreateCriteria<Data.CodigoBarraProduto>();
                // Included and excluded barcodes are keyed by "productId|barcode", so id must
                // contain at least one '|' or ids[1] throws IndexOutOfRangeException.
                string[] ids = id.Split('|');
                crit.Add(Restrictions.Eq("Produto", new Data.Produto { Id = Util.ToInt32(ids[0]) }));
                crit.Add(Restrictions.Eq("CodigoBarra", ids[1]));
                // UniqueResult expects at most one barcode per product and code pair and returns
                // null when none exists. Deciding between Save and Update further down depends on
                // that null.
                Data.CodigoBarraProduto codigoBarra = crit.UniqueResult<Data.CodigoBarraProduto>();
                bool existeRegistro = codigoBarra != null;
                if (tipo == TiposOperacaoReplicacao.Excluido)
                {
                    // Deleting a barcode that is not stored locally is silently ignored, so
                    // repeated exclusion messages do no harm.
                    if (existeRegistro)
                    {
                        Sessao.Delete(codigoBarra);
                    }
                }
                else
                {
                    // Key fields are taken again from dadosPF and not from id. An existing record
                    // is overwritten with whatever product and code the source row carries.
                    codigoBarra = codigoBarra ?? new Data.CodigoBarraProduto();
                    codigoBarra.CodigoBarra = Replicador.Field<string>(dadosPF, "COD_BARRA");
                    codigoBarra.Produto = new Data.Produto { Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID") };
                    codigoBarra.PadraoGTIN = Replicador.Field<string>(dadosPF, "SN_GTIN") == "S";
                    if (!existeRegistro)
                    {
                        Sessao.Save(codigoBarra);
                    }
                    else
                    {
                        Sessao.Update(codigoBarra);
                    }
                }
            }
            // A single Flush covers all three paths, so the deletes and saves queued above reach
            // the database before the method returns.
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one company. A CIDADE_ID that cannot be resolved to a city of the company's
        /// UF aborts the replication with an exception.
        /// </summary>
        private void processarEmpresa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria<Empresa>();
            // The id string is used as the identifier value for the lookup; a missing company
            // yields null and leads to an insert.
            crit.Add(Restrictions.IdEq(id));
            Empresa empresa = crit.UniqueResult<Empresa>();
            bool existeRegistro = empresa != null;
            if (tipo == TiposOperacaoReplicacao.Excluido)
            {
                if (existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(empresa, TipoComandoBD.Excluir));
                }
            }
            else
            {
                empresa = empresa ?? new Empresa();
                // Id is overwritten from EMPRESA_ID even for an existing entity, so the row's key
                // must match the key used for the lookup.
                empresa.Id = Replicador.Field<int>(dadosPF, "EMPRESA_ID");
                empresa.Complemento = Replicador.Field<string>(dadosPF, "COMPLEMENTO");
                empresa.CNPJ = Replicador.Field<string>(dadosPF, "NUM_CNPJ");
                empresa.InscricaoEstadual = Replicador.Field<string>(dadosPF, "NUM_IE");
                empresa.Endereco = Replicador.Field<string>(dadosPF, "ENDERECO");
                empresa.Bairro = Replicador.Field<string>(dadosPF, "BAIRRO");
                empresa.UF = Replicador.Field<string>(dadosPF, "UF");
                // A null CIDADE_ID becomes 0, which skips the lookup by primary key and goes
                // straight to the fallback below.
                int idCidade = Replicador.Field<int?>(dadosPF, "CIDADE_ID").GetValueOrDefault();
                Data.Cidade cidade = null;
                if (idCidade > 0)
                {
                    // This first lookup runs through Melnorel.RenlaZa.Business.Sistema.Sessao,
                    // which is a different session object from the instance's Sessao used
                    // everywhere else in this method.
                    cidade = Melnorel.RenlaZa.Business.Sistema.Sessao.CreateCriteria<Data.Cidade>().Add(Restrictions.IdEq(idCidade)).UniqueResult<Data.Cidade>();
                }
                // A city found by id is accepted only if its UF equals the company's UF. Otherwise
                // the value is retried as the city's Codigo within that UF. For example, id
                // 3550308 with UF "SP" first tries primary key 3550308, then Codigo 3550308 with
                // UF "SP".
                if (cidade == null || cidade.UF != empresa.UF)
                {
                    // The fallback needs a non-blank UF. With a blank UF, a city that was not
                    // found or whose UF differs goes straight to the exception.
                    if (!Util.IsNullOrTrimEmpty(empresa.UF))
                    {
                        cidade = Sessao.CreateCriteria<Data.Cidade>().Add(Restrictions.Eq("Codigo", idCidade)).Add(Restrictions.Eq("UF", empresa.UF)).SetMaxResults(1).UniqueResult<Data.Cidade>();
                    }
                    // After both attempts, a null city or a UF mismatch stops the whole
                    // replication. The message asks for the source field to be corrected and the
                    // initial replication to be redone.
                    if (cidade == null || cidade.UF != empresa.UF)
                    {
                        throw new Exception(String.Format("Conteúdo inválido no campo CIDADE_ID da tabela EMPRESA do PFWin (referente à empresa {0}). Favor acertar o conteúdo desse campo e depois refazer a replicação inicial.", empresa.Id));
                    }
                }
                empresa.Cidade = cidade;
                // LOGO is read as a raw object because it arrives as bytes. Anything other than a
                // non-empty byte[] leaves the logo empty.
                Object logo = Replicador.Field<object>(dadosPF, "LOGO");
                bool preencheuLogo = false;
                if (logo != null)
                {
                    byte[] logoCast = logo as byte[];
                    if (!Util.IsNullOrEmpty(logoCast))
                    {
                        // The bytes are turned into text with Encoding.Default, the platform's
                        // default code page, so the stored string depends on the machine's
                        // encoding settings.
                        empresa.Logo = System.Text.Encoding.Default.GetString(logoCast);
                        preencheuLogo = true;
                    }
                }
                // A null, non-binary or empty LOGO stores string.Empty rather than null.
                if (!preencheuLogo)
                {
                    empresa.Logo = string.Empty;
                }
                empresa.Funcao = Replicador.Field<string>(dadosPF, "FUNCAO");
                empresa.InscricaoMunicipal = Replicador.Field<string>(dadosPF, "NUM_IM");
                empresa.Fantasia = Replicador.Field<string>(dadosPF, "FANTASIA");
                empresa.EmailContador = Replicador.Field<string>(dadosPF, "EMAIL_CONTADOR");
                empresa.CRCContador = Replicador.Field<string>(dadosPF, "CRC_CONTADOR");
                empresa.Nome = Replicador.Field<string>(dadosPF, "NOM_EMPRESA");
                // A null CEP and null dates become 0 and DateTime.MinValue through
                // GetValueOrDefault.
                empresa.CEP = Replicador.Field<int?>(dadosPF, "CEP").GetValueOrDefault();
                empresa.DataIncluido = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUIDO").GetValueOrDefault();
                empresa.DataAlterado = Replicador.Field<DateTime?>(dadosPF, "DAT_ALTERADO").GetValueOrDefault();
                empresa.NomeContador = Replicador.Field<string>(dadosPF, "NOME_CONTADOR");
                empresa.Email = Replicador.Field<string>(dadosPF, "EMAIL");
                empresa.Contato = Replicador.Field<string>(dadosPF, "CONTATO");
                empresa.Site = Replicador.Field<string>(dadosPF, "SITE");
                // A null PER_ISS gives 0; otherwise the decimal is read again as non-nullable and
                // converted to double.
                empresa.PercentualISS = Replicador.Field<decimal?>(dadosPF, "PER_ISS") != null ? (double)Replicador.Field<decimal>(dadosPF, "PER_ISS") : (double)0;
                empresa.Bandeira = Replicador.Field<string>(dadosPF, "BANDEIRA");
                empresa.CAE = Replicador.Field<string>(dadosPF, "CAE");
                empresa.CNAE = Replicador.Field<string>(dadosPF, "CNAE");
                // A null SN_ATIVO counts as active. Only the value 1 is active when it is present,
                // so 0 or 2 mark the company inactive.
                empresa.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == null || Replicador.Field<short>(dadosPF, "SN_ATIVO") == 1;
                empresa.TelefoneContador = Replicador.Field<string>(dadosPF, "TEL_CONTADOR");
                empresa.CPFContador = Replicador.Field<string>(dadosPF, "CPF_CONTADOR");
                empresa.LancBancarioMatriz = Replicador.Field<string>(dadosPF, "SN_LANC_BANCARIO_MATRIZ");
                empresa.ModoOperacaoBD = Replicador.Field<string>(dadosPF, "MODO_OPERACAO_BANCO_DADOS");
                empresa.TipoEmpresa = Replicador.Field<string>(dadosPF, "TIPO_EMPRESA");
                empresa.CaixaPostal = Replicador.Field<string>(dadosPF, "CX_POSTAL");
                empresa.TelefoneContato = Replicador.Field<string>(dadosPF, "TEL_CONTATO");
                empresa.TelefoneComercial = Replicador.Field<string>(dadosPF, "TEL_COMERCIAL");
                empresa.TelefoneCelular = Replicador.Field<string>(dadosPF, "TEL_CELULAR");
                empresa.TelefoneFax = Replicador.Field<string>(dadosPF, "TEL_FAX");
                empresa.Sigla = Replicador.Field<string>(dadosPF, "SIGLA");
                empresa.CodigoBarras = Replicador.Field<string>(dadosPF, "COD_BARRAS");
                // A null NUM_ESTABELECIMENTO becomes 0.
                empresa.NumeroEstabelecimento = Replicador.Field<int?>(dadosPF, "NUM_ESTABELECIMENTO") != null ? Replicador.Field<int>(dadosPF, "NUM_ESTABELECIMENTO") : 0;
                empresa.BairroContador = Replicador.Field<string>(dadosPF, "BAIRRO_CONTADOR");
                // A null REGIME_ESPECIAL_TRIBUT_ISSQN becomes the enum member with value 0. Other
                // integers are cast without a range check.
                empresa.RegimeTributarioISSQN = (RegimeTributarioISSQN)(Replicador.Field<int?>(dadosPF, "REGIME_ESPECIAL_TRIBUT_ISSQN").GetValueOrDefault());
                // The accountant's city reuses the cidade and idCidade variables, so they are
                // reset first and the company city already assigned is unaffected.
                cidade = null;
                // Unlike the company city, the accountant city has no fallback and no validation.
                // A null, zero or unknown id simply leaves CidadeContador null.
                idCidade = Replicador.Field<int?>(dadosPF, "CIDADE_ID_CONTADOR").GetValueOrDefault();
                if (idCidade > 0)
                {
                    cidade = Melnorel.RenlaZa.Business.Sistema.Sessao.CreateCriteria<Data.Cidade>().Add(Restrictions.IdEq(idCidade)).UniqueResult<Data.Cidade>();
                }
                empresa.CidadeContador = cidade;
                if (!existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(empresa, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(empresa, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }        

        /// <summary>
        /// Replicates one service entry, keyed by the primary key in id, and maps its tax status,
        /// commission, price and ISSQN columns.
        /// </summary>
        private void processarServico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria<Data.Servico>();
            crit.Add(Restrictions.IdEq(id));
            Data.Servico servico = crit.UniqueResult<Data.Servico>();
            bool existeRegistro = servico != null;
            if (tipo == TiposOperacaoReplicacao.Excluido)
            {
                if (existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(servico, TipoComandoBD.Excluir));
                }
            }
            else
            {
                servico = servico ?? new Data.Servico();
                // Id is overwritten from SERVICO_ID on both insert and update.
                servico.Id = Replicador.Field<int>(dadosPF, "SERVICO_ID");
                servico.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == null || Replicador.Field<short>(dadosPF, "SN_ATIVO") == 1;
                servico.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // Every money and percentage column follows the same rule: null gives 0, otherwise
                // the decimal is converted to double.
                servico.PercentualComissao = (double)(Replicador.Field<decimal?>(dadosPF, "PER_COMISSAO") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "PER_COMISSAO"));
                servico.ValorComissao = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_COMISSAO") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "VAL_COMISSAO"));
                servico.PrecoVendaVista = (double)(Replicador.Field<decimal?>(dadosPF, "PRC_VEN_VISTA") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "PRC_VEN_VISTA"));
                servico.PrecoVendaPrazo = (double)(Replicador.Field<decimal?>(dadosPF, "PRC_VEN_PRAZO") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "PRC_VEN_PRAZO"));
                servico.PrecoVendaPromocao = (double)(Replicador.Field<decimal?>(dadosPF, "PRC_VEN_PROMOCAO") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "PRC_VEN_PROMOCAO"));
                // SIT_TRIB maps 3 to T18, 4 to TAliquotaZero, 2 to Isenta and 1 to Nao_Incidencia.
                // Null (read as 0) and any other code fall back to Normal.
                short sitTrib = Replicador.Field<short?>(dadosPF, "SIT_TRIB").GetValueOrDefault();
                if (sitTrib == 3)
                {
                    servico.TipoTributacao = TiposTributacaoItemVenda.T18;
                }
                else if (sitTrib == 4)
                {
                    servico.TipoTributacao = TiposTributacaoItemVenda.TAliquotaZero;
                }
                else if (sitTrib == 2)
                {
                    servico.TipoTributacao = TiposTributacaoItemVenda.Isenta;
                }
                else if (sitTrib == 1)
                {
                    servico.TipoTributacao = TiposTributacaoItemVenda.Nao_Incidencia;
                }
                else
                {
                    servico.TipoTributacao = TiposTributacaoItemVenda.Normal;
                }
                servico.PercentualISSQN = (double)(Replicador.Field<decimal?>(dadosPF, "PER_ISSQN") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "PER_ISSQN"));
                servico.ValorComissao = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_COMISSAO") == null ? decimal.Zero : Replicador.Field<decimal>(dadosPF, "VAL_COMISSAO"));
                servico.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == null || Replicador.Field<short>(dadosPF, "SN_ATIVO") == 1;
                // Parent groups and the service list are linked by references that carry only an
                // Id. A null source id leaves the association null.
                servico.ServicoNivel1 = Replicador.Field<int?>(dadosPF, "SERVICO_NIVEL1_ID").HasValue ? new ServicoNivel1() { Id = Replicador.Field<int>(dadosPF, "SERVICO_NIVEL1_ID") } : null;
                // A null COD_TICKET_TEF is stored as 0 wrapped in int?, so this property is never
                // null after replication.
                servico.CodigoTicketTefDedicado = new int?(Replicador.Field<int?>(dadosPF, "COD_TICKET_TEF").GetValueOrDefault());
                servico.CodigoTicketTefDiscado = Replicador.Field<string>(dadosPF, "COD_TICKETCAR");
                // The short CST_PIS_COFINS code, 0 when null, is converted by obterCSTPisCofins.
                servico.CSTPisCofins = this.obterCSTPisCofins(Replicador.Field<short?>(dadosPF, "CST_PIS_COFINS").GetValueOrDefault());
                servico.CodigoNBS = Replicador.Field<string>(dadosPF, "CODIGO_NBS");
                servico.CNAE = Replicador.Field<string>(dadosPF, "CODIGO_CNAE");
                servico.ListaServicos = Replicador.Field<int?>(dadosPF, "LISTA_SERVICOS_ID").HasValue ? new ListaServicos() { Id = Replicador.Field<int>(dadosPF, "LISTA_SERVICOS_ID") } : null;
                // A null NATUREZA_OPERACAO_ISSQN_ID becomes the enum member with value 0, and
                // other values are cast unchecked.
                servico.NaturezaOperacaoISSQN = (NaturezaOperacaoISSQN)(Replicador.Field<int?>(dadosPF, "NATUREZA_OPERACAO_ISSQN_ID").GetValueOrDefault());
                if (!existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(servico, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(servico, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one fuel type keyed by the primary key in id, inserting, updating or deleting
        /// it through the DAO command.
        /// </summary>
        private void processarTipoCombustivel(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria<TipoCombustivel>();
            crit.Add(Restrictions.IdEq(id));
            TipoCombustivel tipoCombustivel = crit.UniqueResult<TipoCombustivel>();
            bool existeRegistro = tipoCombustivel != null;
            if (tipo == TiposOperacaoReplicacao.Excluido)
            {
                if (existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(tipoCombustivel, TipoComandoBD.Excluir));
                }
            }
            else
            {
                tipoCombustivel = tipoCombustivel ?? new TipoCombustivel();
                tipoCombustivel.Id = Replicador.Field<int>(dadosPF, "TIPO_COMBUSTIVEL_ID");
                tipoCombustivel.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                tipoCombustivel.Codinome = Replicador.Field<string>(dadosPF, "CODNOME_COMB");
                // ORDEM_COMB and UND_MEDIDA are read as non-nullable short values and widened to
                // int.
                tipoCombustivel.Ordem = (int)Replicador.Field<short>(dadosPF, "ORDEM_COMB");
                tipoCombustivel.UnidadeMedida = (int)Replicador.Field<short>(dadosPF, "UND_MEDIDA");
                // SN_LMC is 1 for true; null is treated as 0 and gives false.
                tipoCombustivel.LMC = (Replicador.Field<short?>(dadosPF, "SN_LMC") ?? 0) == 1;
                // SN_COMBUSTIVEL holds a text flag where only "S" means true.
                tipoCombustivel.Combustivel = Replicador.Field<string>(dadosPF, "SN_COMBUSTIVEL") == "S";
                tipoCombustivel.CodigoDOS = Replicador.Field<string>(dadosPF, "CODIGO_DOS");
                if (!existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(tipoCombustivel, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(tipoCombustivel, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        /// <summary>
        /// When apenasAlterarCamposNaoControladosPeloPAFECF is true, only the ticket, Folhamatic
        /// and accounting fields of an existing fuel are changed. Exclusions and unknown fuels are
        /// ignored in that mode.
        /// </summary>
        private void processarCombustivel(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo, bool apenasAlterarCamposNaoControladosPeloPAFECF)
        {
            // In restricted mode an exclusion returns before any query, so the fuel is never
            // deleted.
            if (apenasAlterarCamposNaoControladosPeloPAFECF && tipo == TiposOperacaoReplicacao.Excluido)
            {
                return;
            }
            ICriteria crit = Sessao.CreateCriteria<Data.Combustivel>();
            crit.Add(Restrictions.IdEq(id));
            Data.Combustivel combustivel = crit.UniqueResult<Data.Combustivel>();
            bool existeRegistro = combustivel != null;
            // In restricted mode a fuel that does not exist locally is not created, because
            // creating it would need the controlled fields that this mode skips.
            if (apenasAlterarCamposNaoControladosPeloPAFECF && !existeRegistro)
            {
                return;
            }
            if (tipo == TiposOperacaoReplicacao.Excluido)
            {
                if (existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(combustivel, TipoComandoBD.Excluir));
                }
            }
            else
            {
                combustivel = combustivel ?? new Data.Combustivel();
                // Identity, description, ANP, NCM, CEST, tax and type fields are written only in
                // full mode. In restricted mode the stored values of those fields are kept
                // unchanged.
                if (!apenasAlterarCamposNaoControladosPeloPAFECF)
                {
                    // COMBUSTIVEL_ID arrives as a short and is widened to int. The fuel type link
                    // is a reference that carries only an Id.
                    combustivel.Id = (int)Replicador.Field<short>(dadosPF, "COMBUSTIVEL_ID");
                    combustivel.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                    combustivel.Abreviacao = Replicador.Field<string>(dadosPF, "ABREVIACAO");
                    combustivel.Codinome = Replicador.Field<string>(dadosPF, "CODNOME");
                    combustivel.Ordem = (int)Replicador.Field<short>(dadosPF, "ORDEM");
                    combustivel.LMC = Replicador.Field<short?>(dadosPF, "SN_LMC").GetValueOrDefault() == 1;
                    combustivel.SecretariaFazenda = (int)Replicador.Field<short>(dadosPF, "SECRETARIA_FAZENDA");
                    combustivel.CT = (int)Replicador.Field<short>(dadosPF, "CT");
                    combustivel.CTO = (int)Replicador.Field<short>(dadosPF, "CTO");
                    combustivel.Tipo = new TipoCombustivel() { Id = Replicador.Field<int>(dadosPF, "TIPO_COMBUSTIVEL_ID") };
                    combustivel.CodigoANP = Replicador.Field<string>(dadosPF, "CODIGO_ANP");
                    combustivel.DescricaoANP = Replicador.Field<string>(dadosPF, "DESC_ANP");
                    combustivel.CodigoNCM = Replicador.Field<string>(dadosPF, "CODIGO_NCM");
                    combustivel.CSTPisCofins = this.obterCSTPisCofins(Replicador.Field<short?>(dadosPF, "CST_PIS_COFINS").GetValueOrDefault());
                    combustivel.CodigoCEST = Replicador.Field<string>(dadosPF, "CODIGO_CEST");
                }
                // These fields are written in both modes. A null COD_TICKET_TEF becomes 0, and
                // COD_TICKETCAR is read as a non-nullable int.
                combustivel.CodigoTicketTefDedicado = new int?(Replicador.Field<int?>(dadosPF, "COD_TICKET_TEF").GetValueOrDefault());
                combustivel.FolhamaticEFiscalCI = Replicador.Field<string>(dadosPF, "FOLHAMATIC_EFISCAL_CI");
                combustivel.CodigoTicketTefDiscado = Replicador.Field<int>(dadosPF, "COD_TICKETCAR");
                // The accounting account ids stay nullable, so a null column clears the link.
                combustivel.IdContaContabilCreditoRevenda = Replicador.Field<int?>(dadosPF,"CONTA_ID_CREDITO_REVENDA");
                combustivel.IdContaContabilCreditoConsumo = Replicador.Field<int?>(dadosPF ,"CONTA_ID_CREDITO_CONSUMO");
                if (!existeRegistro)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(combustivel, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(combustivel, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }        

        /// <summary>
        /// Replicates one first-level product group, written through Sessao.Save, Update and Delete
        /// directly rather than through the DAO command.
        /// </summary>
        private void processarProdutoNivel1(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria<Data.ProdutoNivel1>();
            crit.Add(Restrictions.IdEq(id));
            Data.ProdutoNivel1 produtoNivel1 = crit.UniqueResult<Data.ProdutoNivel1>();
            bool existeRegistro = produtoNivel1 != null;
            if (tipo == TiposOperacaoReplicacao.Excluido)
            {
                if (existeRegistro)
                {
                    Sessao.Delete(produtoNivel1);
                }
            }
            else
            {
                produtoNivel1 = produtoNivel1 ?? new Data.ProdutoNivel1();
                // The Id is taken from PRODUTO_NIVEL1_ID on both insert and update.
                produtoNivel1.Id = Replicador.Field<int>(dadosPF, "PRODUTO_NIVEL1_ID");
                produtoNivel1.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                produtoNivel1.Tipo = Replicador.Field<string>(dadosPF, "TIPO");
                produtoNivel1.CodigoTicketTefDedicado = Replicador.Field<int?>(dadosPF, "COD_TICKET_TEF");
                // SN_LUBRIFICANTE is 1 for true, and null counts as 0, which gives false.
                produtoNivel1.Lubrificante = (Replicador.Field<short?>(dadosPF, "SN_LUBRIFICANTE") ?? 0) == 1;
                produtoNivel1.CodigoTicketTefDiscado = Replicador.Field<int?>(dadosPF, "COD_TICKETCAR");
                // FATOR_CONVERSAO_PONTOS is read as a non-nullable double. The ticket, ValeCard
                // and loyalty codes stay nullable.
                produtoNivel1.FatorConversaoPontos = Replicador.Field<double>(dadosPF, "FATOR_CONVERSAO_PONTOS");
                produtoNivel1.CodigoFidelidadeDotz = Replicador.Field<string>(dadosPF, "CODIGO_FIDELIDADE_DOTZ");
                produtoNivel1.CodigoValeCard = Replicador.Field<int?>(dadosPF, "COD_VALECARD");
                if (!existeRegistro)
                {
                    Sessao.Save(produtoNivel1);
                }
                else
                {
                    Sessao.Update(produtoNivel1);
                }
            }
            // Flush pushes the direct Save, Update or Delete to the database before returning.
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one first-level service group with its description and credit account, also
        /// through direct session calls.
        /// </summary>
        private void processarServicoNivel1(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria<Data.ServicoNivel1>();
            crit.Add(Restrictions.IdEq(id));
            Data.ServicoNivel1 servicoNivel1 = crit.UniqueResult<Data.ServicoNivel1>();
            bool existeRegistro = servicoNivel1 != null;
            if (tipo == TiposOperacaoReplicacao.Excluido)
            {
                if (existeRegistro)
                {
                    Sessao.Delete(servicoNivel1);
                }
            }
            else
            {
                servicoNivel1 = servicoNivel1 ?? new Data.ServicoNivel1();
                servicoNivel1.Id = Replicador.Field<int>(dadosPF, "SERVICO_NIVEL1_ID");
                servicoNivel1.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // A null CONTA_ID_CREDITO clears the credit account link instead of keeping the
                // stored value.
                servicoNivel1.IdContaContabilCredito = Replicador.Field<int?>(dadosPF,"CONTA_ID_CREDITO");
                if (!existeRegistro)
                {
                    Sessao.Save(servicoNivel1);
                }
                else
                {
                    Sessao.Update(servicoNivel1);
                }
            }
            // Flush is issued even when an exclusion found nothing; in that case there is simply
            // no pending work to write.
            Sessao.Flush();
        }
    }
}
