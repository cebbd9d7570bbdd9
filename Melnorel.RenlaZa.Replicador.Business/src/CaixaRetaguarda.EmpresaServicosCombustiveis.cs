/*
 * Applies one replicated back-office change to the local NHibernate session for one kind of
 * register record: product barcodes, companies, services, fuel types, fuels, and product and
 * service groups. Each method takes the changed row, the record key as a string and the operation
 * type. It looks the record up by key and deletes it on Exclusao when found; otherwise it fills
 * the found or a new entity from the row and picks Save or Update by whether it was found.
 * Companies, services, fuel types and fuels are written through
 * DAO.ExecutarComandoComTratamentoHashCodesPAFECF with a ComandoBD, while barcodes and groups go
 * straight to Sessao. Every method ends with Sessao.Flush, so its SQL is sent before it returns.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Melnorel.RenlaZa.Replicador.Business;


namespace Melnorel.RenlaZa.Replicador.Business
{
	/// <summary>
	/// Classe que processa as rotinas de replicacao do Caixa na retaguarda
	/// </summary>
	public partial class CaixaRetaguarda
	{
		/// <summary>
		/// Cadastrar ou remover todos os codigos de barra de do produto em questao
		/// </summary>
		/// <param name="dadosPF">Linha contendo os dados enviados do PF</param>
		/// <param name="id">Id do produto ou Id do produto e codigo de barra</param>
		/// <param name="tipo">Tipo</param>
		private void processarCodigoBarraProduto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {
			// A Replicacao replaces the product's whole barcode set: delete every local barcode of
			// the product, then re-read and insert all of them from the back office. Only the
			// first '|' segment of id is used here, so "42" and "42|7891234567890" both give
			// product 42.
			if (tipo == TiposOperacaoReplicacao.Replicacao) {
				string[] vetorInfo = id.Split('|');
				int produtoId = Util.ToInt32(vetorInfo[0]);
				// produtoId is an int, so only its digits go into the SQL text; the query returns
				// every barcode row of that product.
				string comando = string.Format("SELECT PRODUTO_ID, COD_BARRA, SN_GTIN FROM COD_BARRA_PRODUTO WHERE PRODUTO_ID={0}", produtoId);
				DataSet dadosRetaguarda = Replicador.ComunicacaoRetaguarda.ObterDados(comando);
				
				// The local rows are found by the Produto reference holding only the id, so no
				// product load is needed.
				ICriteria crit = Sessao.CreateCriteria<CodigoBarraProduto>();
				crit.Add(Restrictions.Eq("Produto", new Produto {Id = produtoId}));
				IList<CodigoBarraProduto> cbps = crit.List<CodigoBarraProduto>();
				// Deletion happens before the back-office result is checked, so if the guard below
				// rejects the data, the product is left with no barcodes.
				if(cbps != null) foreach(CodigoBarraProduto cbp in cbps) Sessao.Delete(cbp);
			
				// Rows are inserted only when the DataSet has a table whose first row has values
				// and a PRODUTO_ID above zero. A null PRODUTO_ID in that first row reads as 0 and
				// skips every row.
				if(!(dadosRetaguarda == null || Util.IsEmpty(dadosRetaguarda) || Util.IsNullOrEmpty(dadosRetaguarda.Tables) || Util.IsNullOrEmpty(dadosRetaguarda.Tables[0].Rows) || Util.IsNullOrEmpty(dadosRetaguarda.Tables[0].Rows[0].ItemArray) || dadosRetaguarda.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() <= 0)) {
					foreach(DataRow dr in dadosRetaguarda.Tables[0].Rows) {
						CodigoBarraProduto cbp = new CodigoBarraProduto();
						cbp.CodigoBarra = dr.Field<string>("COD_BARRA");
						cbp.Produto = new Produto() { Id = dr.Field<int>("PRODUTO_ID") };
						// PadraoGTIN is true only for exactly "S"; "N", null or lower-case "s"
						// give false.
						cbp.PadraoGTIN = dr.Field<string>("SN_GTIN") == "S";
						Sessao.Save(cbp);
					}
				}
			}
			else {
				// Other operation types address a single barcode, and id must then be
				// "produtoId|codigo", for example "42|7891234567890". Without a '|', vetorInfo[1]
				// throws IndexOutOfRangeException.
				ICriteria crit = Sessao.CreateCriteria<CodigoBarraProduto>();
				
				string[] vetorInfo = id.Split('|');
				crit.Add(Restrictions.Eq("Produto", new Produto { Id = Util.ToInt32(vetorInfo[0]) }));
				crit.Add(Restrictions.Eq("CodigoBarra", vetorInfo[1]));
				
				CodigoBarraProduto cbp = crit.UniqueResult<CodigoBarraProduto>();
				bool jahExiste = cbp != null;
				// Deleting a barcode that is not in the local base is a silent no-op.
				if(tipo == TiposOperacaoReplicacao.Exclusao) {
					if (jahExiste) Sessao.Delete(cbp);
				}
				else {
					// The update path takes product and barcode from dadosPF, not from id. If the
					// row's values differ from the key in id, the found entity gets the row's
					// values.
					cbp = cbp ?? new CodigoBarraProduto();
					cbp.CodigoBarra = dadosPF.Field<string>("COD_BARRA");
					cbp.Produto = new Produto() { Id = dadosPF.Field<int>("PRODUTO_ID") };
					cbp.PadraoGTIN = dadosPF.Field<string>("SN_GTIN") == "S";
					
					// jahExiste picks the NHibernate call: Save for a new entity, Update for the
					// one loaded above.
					if (!jahExiste) Sessao.Save(cbp);
					else Sessao.Update(cbp);					
				}
			}
			// Flush runs on every branch, including a delete of nothing, and sends the pending
			// deletes and inserts in one go.
			Sessao.Flush();
        }
		
        /// <summary>
        /// Cadastrar empresa no renlaza 
        /// </summary>
        /// <param name="dadosPF">DataRow</param>
        /// <param name="id">Id</param>
		/// <param name="tipo">Tipo</param>
        private void processarEmpresa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
			// Localizando a empresa
			ICriteria crit = Sessao.CreateCriteria<Empresa>();
			// id is the key as received, a string, passed to IdEq unchanged.
			crit.Add(Restrictions.IdEq(id));

			// Recuperando a empresa
			Empresa empresa = crit.UniqueResult<Empresa>();
			// existeBase is fixed before any field is set and later chooses between Salvar and
			// Atualizar.
			bool existeBase = empresa != null;
			
			if (tipo == TiposOperacaoReplicacao.Exclusao)
			{
			    // A missing company on Exclusao is ignored rather than reported.
			    if (existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(empresa, TipoComandoBD.Excluir));
			}
			else
			{
                // Carregando os dados
                empresa = empresa ?? new Empresa();
                
                // The key written is EMPRESA_ID from the row, not the id argument used for the
                // lookup.
                empresa.Id = dadosPF.Field<int>("EMPRESA_ID");
				empresa.Complemento = dadosPF.Field<string>("COMPLEMENTO");
				empresa.CNPJ = dadosPF.Field<string>("NUM_CNPJ");
				empresa.InscricaoEstadual = dadosPF.Field<string>("NUM_IE");
				empresa.Endereco = dadosPF.Field<string>("ENDERECO");
				empresa.Bairro = dadosPF.Field<string>("BAIRRO");
				empresa.UF = dadosPF.Field<string>("UF");
				// Cidade
				int cidadeId = dadosPF.Field<int?>("CIDADE_ID") ?? 0;
				Cidade cidade = null;
				// A CIDADE_ID of null or at most 0 skips the id lookup, leaving cidade null.
				if (cidadeId > 0) cidade = Sistema.Sessao.CreateCriteria<Cidade>().Add(Restrictions.IdEq(cidadeId)).UniqueResult<Cidade>();
				// The city must exist and share the company's UF. For example, CIDADE_ID 123 and
				// UF "SP": city id 123 in "SP" is used as is. Otherwise 123 is retried as the city
				// Codigo within "SP".
				if (cidade == null || cidade.UF != empresa.UF)
				{
					// Verificando se o ID pode ser o codigo
					if (!Util.IsNullOrTrimEmpty(empresa.UF))
                    {
						// SetMaxResults(1) keeps UniqueResult from failing when several cities in
						// the same UF share a Codigo; the first one returned is taken.
						cidade = Sessao.CreateCriteria<Cidade>()
							.Add(Restrictions.Eq("Codigo", cidadeId))
							.Add(Restrictions.Eq("UF", empresa.UF))
							.SetMaxResults(1).UniqueResult<Cidade>();
                    }

					// With a blank UF the retry is skipped, so a city that was not found or has a
					// mismatched UF ends in this exception. The whole company change then fails
					// before anything is saved.
					if (cidade == null || cidade.UF != empresa.UF)
						throw new Exception(string.Format("Conteúdo inválido no campo CIDADE_ID da tabela EMPRESA do PFWin (referente à empresa {0}). Favor acertar o conteúdo desse campo e depois refazer a replicação inicial.", empresa.Id));
				}
				empresa.Cidade = cidade;
                
                // Verificando se a empresa tem logotipo
				object logo = dadosPF.Field<object>("LOGO");
				// Field<object> gives null for a DBNull column, so a missing logo reaches the
				// empty-string default below.
				bool   temLogo = false;

				if (logo != null) {
					// Only a non-empty byte array counts as a logo. It is decoded with the
					// machine's default ANSI code page, so the stored text depends on the host's
					// regional settings.
					byte[] vb = logo as byte[];
					if(!Util.IsNullOrEmpty(vb)) {
                        empresa.Logo = System.Text.Encoding.Default.GetString(vb);
                        temLogo = true;
					}
				}
				
				// Every company without a usable logo gets string.Empty, never null.
				if(!temLogo) empresa.Logo = string.Empty;
				
				empresa.Funcao = dadosPF.Field<string>("FUNCAO");
				empresa.InscricaoMunicipal = dadosPF.Field<string>("NUM_IM");
				empresa.Fantasia = dadosPF.Field<string>("FANTASIA");
				empresa.EmailContador = dadosPF.Field<string>("EMAIL_CONTADOR");
				empresa.CRCContador = dadosPF.Field<string>("CRC_CONTADOR");
				empresa.Nome = dadosPF.Field<string>("NOM_EMPRESA");
				// CEP null becomes 0, and the dates below become DateTime.MinValue when null.
				empresa.CEP = dadosPF.Field<int?>("CEP") ?? 0;
				empresa.DataIncluido = dadosPF.Field<DateTime?>("DAT_INCLUIDO") ?? DateTime.MinValue;
				empresa.DataAlterado = dadosPF.Field<DateTime?>("DAT_ALTERADO") ?? DateTime.MinValue;
				empresa.NomeContador = dadosPF.Field<string>("NOME_CONTADOR");
				empresa.Email = dadosPF.Field<string>("EMAIL");
				empresa.Contato = dadosPF.Field<string>("CONTATO");
				empresa.Site = dadosPF.Field<string>("SITE");
				// PER_ISS is read twice: first as nullable to test for null, then as decimal for
				// the conversion to double. Null gives 0.
				empresa.PercentualISS = dadosPF.Field<decimal?>("PER_ISS") != null ? (double)dadosPF.Field<decimal>("PER_ISS") : 0;
				empresa.Bandeira = dadosPF.Field<string>("BANDEIRA");
				empresa.CAE = dadosPF.Field<string>("CAE");
				empresa.CNAE = dadosPF.Field<string>("CNAE");
				// Ativo is true when SN_ATIVO is null or 1; 0 or any other number gives false.
				empresa.Ativo = dadosPF.Field<short?>("SN_ATIVO") == null || dadosPF.Field<short>("SN_ATIVO") == 1;
				empresa.TelefoneContador = dadosPF.Field<string>("TEL_CONTADOR");
				empresa.CPFContador = dadosPF.Field<string>("CPF_CONTADOR");
				empresa.LancBancarioMatriz = dadosPF.Field<string>("SN_LANC_BANCARIO_MATRIZ");
				empresa.ModoOperacaoBD = dadosPF.Field<string>("MODO_OPERACAO_BANCO_DADOS");
				empresa.TipoEmpresa = dadosPF.Field<string>("TIPO_EMPRESA");
				empresa.CaixaPostal = dadosPF.Field<string>("CX_POSTAL");
				empresa.TelefoneContato = dadosPF.Field<string>("TEL_CONTATO");
				empresa.TelefoneComercial = dadosPF.Field<string>("TEL_COMERCIAL");
				empresa.TelefoneCelular = dadosPF.Field<string>("TEL_CELULAR");
				empresa.TelefoneFax = dadosPF.Field<string>("TEL_FAX");
				empresa.Sigla = dadosPF.Field<string>("SIGLA");
    			empresa.CodigoBarras = dadosPF.Field<string>("COD_BARRAS");
                // A null NUM_ESTABELECIMENTO gives 0.
                empresa.NumeroEstabelecimento = dadosPF.Field<int?>("NUM_ESTABELECIMENTO").HasValue ? dadosPF.Field<int>("NUM_ESTABELECIMENTO") : 0;
				empresa.BairroContador = dadosPF.Field<string>("BAIRRO_CONTADOR");

				// The stored integer is cast straight to the enum, with null as 0; values outside
				// the enum are kept as they are.
				empresa.RegimeTributarioISSQN = (RegimeTributarioISSQN)(dadosPF.Field<int?>("REGIME_ESPECIAL_TRIBUT_ISSQN") ?? 0);
				// Cidade contador
				cidade = null;
				cidadeId = dadosPF.Field<int?>("CIDADE_ID_CONTADOR") ?? 0;
				if (cidadeId > 0) cidade = Sistema.Sessao.CreateCriteria<Cidade>().Add(Restrictions.IdEq(cidadeId)).UniqueResult<Cidade>();
				empresa.CidadeContador = cidade;
				
				if (!existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(empresa, TipoComandoBD.Salvar));
				else Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(empresa, TipoComandoBD.Atualizar));
			}
			Sessao.Flush();
        }
		
        /// <summary>
        /// Cadastrar Servico no renlaza 
        /// </summary>
        /// <param name="dadosPF">DataRow</param>
        /// <param name="id">Id</param>
		/// <param name="tipo">Tipo</param>
        private void processarServico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
			// Localizando o Servico
			ICriteria crit = Sessao.CreateCriteria<Servico>();
			// As with the company, the string id is used for the lookup while the row's SERVICO_ID
			// becomes the key.
			crit.Add(Restrictions.IdEq(id));

			// Recuperando o Servico
			Servico servico = crit.UniqueResult<Servico>();
			bool existeBase = servico != null;

			if (tipo == TiposOperacaoReplicacao.Exclusao)
			{
				if (existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(servico, TipoComandoBD.Excluir));
			}
			else
			{
				// Carregando os dados
				servico = servico ?? new Servico();
				
				servico.Id = dadosPF.Field<int>("SERVICO_ID");
				servico.Ativo = dadosPF.Field<short?>("SN_ATIVO") == null || dadosPF.Field<short>("SN_ATIVO") == 1;
				servico.Descricao = dadosPF.Field<string>("DESCRICAO");
				// Money and percentage columns come as decimal and are stored as double, with null
				// mapped to 0.
				servico.PercentualComissao = (double)(dadosPF.Field<decimal?>("PER_COMISSAO") ?? 0);
				servico.ValorComissao = (double)(dadosPF.Field<decimal?>("VAL_COMISSAO") ?? 0);
				servico.PrecoVendaVista = (double)(dadosPF.Field<decimal?>("PRC_VEN_VISTA") ?? 0);
				servico.PrecoVendaPrazo = (double)(dadosPF.Field<decimal?>("PRC_VEN_PRAZO") ?? 0);
				servico.PrecoVendaPromocao = (double)(dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO") ?? 0);
				
				// Regras para o campo SIT_TRIB
				switch(dadosPF.Field<short?>("SIT_TRIB") ?? 0) {
					case 3:
						servico.TipoTributacao = TiposTributacaoItemVenda.RetencaoSubstituicao;
						break;
					case 4:
						servico.TipoTributacao = TiposTributacaoItemVenda.RetencaoDedutora;
						break;
					case 2:
						servico.TipoTributacao = TiposTributacaoItemVenda.Retencao;
						break;
					case 1:
						servico.TipoTributacao = TiposTributacaoItemVenda.Imune;
						break;
					default:						
						servico.TipoTributacao = TiposTributacaoItemVenda.Tributavel;
						break;
				}
				
				servico.PercentualISSQN = (double)(dadosPF.Field<decimal?>("PER_ISSQN") ?? 0);
				servico.ValorComissao = (double)(dadosPF.Field<decimal?>("VAL_COMISSAO") ?? 0);
				servico.Ativo = dadosPF.Field<short?>("SN_ATIVO") == null || dadosPF.Field<short>("SN_ATIVO") == 1;
				// The group is set as a reference holding only its id; a null SERVICO_NIVEL1_ID
				// clears it.
				servico.ServicoNivel1		   = !dadosPF.Field<int?>("SERVICO_NIVEL1_ID").HasValue ? null : new ServicoNivel1() { Id = dadosPF.Field<int>("SERVICO_NIVEL1_ID") };
				servico.CodigoTicketTefDedicado = dadosPF.Field<int?>("COD_TICKET_TEF") ?? 0;
				servico.CodigoTicketTefDiscado = dadosPF.Field<string>("COD_TICKETCAR");
				// A null CST_PIS_COFINS is passed to obterCSTPisCofins as 0.
				servico.CSTPisCofins = obterCSTPisCofins(dadosPF.Field<short?>("CST_PIS_COFINS") ?? 0);
				servico.CodigoNBS = dadosPF.Field<string>("CODIGO_NBS");
				servico.CNAE = dadosPF.Field<string>("CODIGO_CNAE");
				servico.ListaServicos = !dadosPF.Field<int?>("LISTA_SERVICOS_ID").HasValue ? null : new ListaServicos() { Id = dadosPF.Field<int>("LISTA_SERVICOS_ID") };
				// As with the company regime, the integer is cast straight to the enum, with null
				// as 0.
				servico.NaturezaOperacaoISSQN = (NaturezaOperacaoISSQN)(dadosPF.Field<int?>("NATUREZA_OPERACAO_ISSQN_ID") ?? 0);

				if (!existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(servico, TipoComandoBD.Salvar));
				else Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(servico, TipoComandoBD.Atualizar));
			}
			Sessao.Flush();
        }
		
        /// <summary>
        /// Cadastrar grupo de combustivel no renlaza 
        /// </summary>
        /// <param name="dadosPF">DataRow</param>
        /// <param name="id">Id</param>
		/// <param name="tipo">Tipo</param>
        private void processarTipoCombustivel(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
			// Localizando o grupo de combustivel
			ICriteria crit = Sessao.CreateCriteria<TipoCombustivel>();
			// Fuel types follow the same find, fill and save pattern, written through the DAO call
			// with a ComandoBD.
			crit.Add(Restrictions.IdEq(id));

			// Recuperando o grupo de combustivel
			TipoCombustivel tipoCombustivel = crit.UniqueResult<TipoCombustivel>();
			bool existeBase = tipoCombustivel != null;

			if (tipo == TiposOperacaoReplicacao.Exclusao)
			{
				if (existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(tipoCombustivel, TipoComandoBD.Excluir));
			}
			else
			{
				// Carregando os dados
				tipoCombustivel = tipoCombustivel ?? new TipoCombustivel();
				
				tipoCombustivel.Id = dadosPF.Field<int>("TIPO_COMBUSTIVEL_ID");
				tipoCombustivel.Descricao = dadosPF.Field<string>("DESCRICAO");
				tipoCombustivel.Codinome = dadosPF.Field<string>("CODNOME_COMB");
				// ORDEM_COMB and UND_MEDIDA are read as non-nullable short, so a null in either
				// column makes Field throw and stops the change.
				tipoCombustivel.Ordem = dadosPF.Field<short>("ORDEM_COMB");
				tipoCombustivel.UnidadeMedida = dadosPF.Field<short>("UND_MEDIDA");
				// Comparing the nullable short with 1 gives false for null, so LMC is true only
				// for 1.
				tipoCombustivel.LMC = (dadosPF.Field<short?>("SN_LMC") == 1);
				// Combustivel is true only for exactly "S".
				tipoCombustivel.Combustivel = (dadosPF.Field<string>("SN_COMBUSTIVEL") == "S");
				tipoCombustivel.CodigoDOS = dadosPF.Field<string>("CODIGO_DOS");

				if (!existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(tipoCombustivel, TipoComandoBD.Salvar));
				else Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(tipoCombustivel, TipoComandoBD.Atualizar));
			}
			Sessao.Flush();
        }
		
        /// <summary>
        /// Cadastrar combustivel no renlaza 
        /// </summary>
        /// <param name="dadosPF">DataRow</param>
        /// <param name="id">Id</param>
		/// <param name="tipo">Tipo</param>
        private void processarCombustivel(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
			// Localizando o combustivel
			ICriteria crit = Sessao.CreateCriteria<Combustivel>();
			crit.Add(Restrictions.IdEq(id));

			// Recuperando o combustivel
			Combustivel combustivel = crit.UniqueResult<Combustivel>();
			bool existeBase = combustivel != null;

			if (tipo == TiposOperacaoReplicacao.Exclusao)
			{
				if (existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(combustivel, TipoComandoBD.Excluir));
			}
			else
			{
				// Carregando os dados
				combustivel = combustivel ?? new Combustivel();
				
				// COMBUSTIVEL_ID is read as short, so the row must hold a smallint; another column
				// type makes Field throw an InvalidCastException.
				combustivel.Id = dadosPF.Field<short>("COMBUSTIVEL_ID");
				combustivel.Descricao = dadosPF.Field<string>("DESCRICAO");
				combustivel.Abreviacao = dadosPF.Field<string>("ABREVIACAO");
				combustivel.Codinome = dadosPF.Field<string>("CODNOME");
				// ORDEM, SECRETARIA_FAZENDA, CT and CTO are non-nullable reads and throw on null.
				combustivel.Ordem = dadosPF.Field<short>("ORDEM");
				combustivel.LMC = dadosPF.Field<short?>("SN_LMC") == 1;
				combustivel.SecretariaFazenda = dadosPF.Field<short>("SECRETARIA_FAZENDA");
				combustivel.CT = dadosPF.Field<short>("CT");
				combustivel.CTO = dadosPF.Field<short>("CTO");
				// The fuel type is linked by an id-only reference. TIPO_COMBUSTIVEL_ID is a
				// non-nullable read, so a null there throws.
				combustivel.Tipo = new TipoCombustivel { Id = dadosPF.Field<int>("TIPO_COMBUSTIVEL_ID") };
				combustivel.CodigoANP = dadosPF.Field<string>("CODIGO_ANP");
				combustivel.DescricaoANP = dadosPF.Field<string>("DESC_ANP");
				combustivel.CodigoNCM = dadosPF.Field<string>("CODIGO_NCM");
				combustivel.CSTPisCofins = obterCSTPisCofins(dadosPF.Field<short?>("CST_PIS_COFINS") ?? 0);
				combustivel.CodigoCEST = dadosPF.Field<string>("CODIGO_CEST");
				combustivel.CodigoTicketTefDedicado = dadosPF.Field<int?>("COD_TICKET_TEF") ?? 0;
				combustivel.FolhamaticEFiscalCI = dadosPF.Field<string>("FOLHAMATIC_EFISCAL_CI");
				// A null COD_TICKETCAR gives 0.
				combustivel.CodigoTicketTefDiscado = dadosPF.Field<int?>("COD_TICKETCAR") ?? 0;
				// The accounting account ids stay null when the column is null.
				combustivel.IdContaContabilCreditoRevenda = dadosPF.Field<int?>("CONTA_ID_CREDITO_REVENDA");
				combustivel.IdContaContabilCreditoConsumo = dadosPF.Field<int?>("CONTA_ID_CREDITO_CONSUMO");
                // Unlike the other decimals, these three percentages keep null as null instead of
                // turning it into 0.
                combustivel.PercentualICMSFCP = dadosPF.Field<decimal?>("PER_ALIQUOTA_FCP_DESTINO").HasValue ? (double?)dadosPF.Field<decimal>("PER_ALIQUOTA_FCP_DESTINO") : null; 
                combustivel.PercentualICMSEfetivo = dadosPF.Field<decimal?>("PER_ALIQUOTA_EFETIVA").HasValue ? (double?)dadosPF.Field<decimal>("PER_ALIQUOTA_EFETIVA") : null; 
                combustivel.PercentualReducaoICMSEfetivo = dadosPF.Field<decimal?>("PER_REDUCAO_BASE_CALCULO").HasValue ? (double?)dadosPF.Field<decimal>("PER_REDUCAO_BASE_CALCULO") : null;
                combustivel.CodigoBeneficioFiscal = dadosPF.Field<string>("CODIGO_BENEFICIO");

				if (!existeBase) Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(combustivel, TipoComandoBD.Salvar));
				else Melnorel.RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(combustivel, TipoComandoBD.Atualizar));
			}
			Sessao.Flush();
        }
		
        /// <summary>
        /// Cadastrar grupo de produto no renlaza 
        /// </summary>
        /// <param name="dadosPF">DataRow</param>
        /// <param name="id">Id</param>
		/// <param name="tipo">Tipo</param>
        private void processarProdutoNivel1(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
			// Localizando o grupo de produto
			ICriteria crit = Sessao.CreateCriteria<ProdutoNivel1>();
			// Product groups skip the DAO call and use Sessao.Delete, Save and Update directly.
			crit.Add(Restrictions.IdEq(id));

			// Recuperando o grupo de produto
			ProdutoNivel1 pn1 = crit.UniqueResult<ProdutoNivel1>();
			bool existeBase = pn1 != null;
			
			if (tipo == TiposOperacaoReplicacao.Exclusao) {
				// Deleting a missing group is ignored.
				if (existeBase) Sessao.Delete(pn1);
			}
			else {
				// Carregando os dados
				pn1 = pn1 ?? new ProdutoNivel1();
				
				pn1.Id = dadosPF.Field<int>("PRODUTO_NIVEL1_ID");
				pn1.Descricao = dadosPF.Field<string>("DESCRICAO");
				pn1.Tipo = dadosPF.Field<string>("TIPO");
				
				// The ticket and ValeCard codes are nullable and keep null from the row.
				pn1.CodigoTicketTefDedicado = dadosPF.Field<int?>("COD_TICKET_TEF");
				// Lubrificante and AditivoReagente are true only when their column equals 1; null
				// gives false.
				pn1.Lubrificante = dadosPF.Field<short?>("SN_LUBRIFICANTE") == 1;
				pn1.CodigoTicketTefDiscado = dadosPF.Field<int?>("COD_TICKETCAR");

				// FATOR_CONVERSAO_PONTOS is a non-nullable double read, so a null factor throws
				// and the group is not saved.
				pn1.FatorConversaoPontos = dadosPF.Field<double>("FATOR_CONVERSAO_PONTOS");
				pn1.CodigoFidelidadeDotz = dadosPF.Field<string>("CODIGO_FIDELIDADE_DOTZ");
				pn1.CodigoValeCard = dadosPF.Field<int?>("COD_VALECARD");
				pn1.AditivoReagente = dadosPF.Field<short?>("SN_ADITIVO_REAGENTE") == 1;

				if (!existeBase) Sessao.Save(pn1);
				else Sessao.Update(pn1);
			}
			Sessao.Flush();
        }
		
        /// <summary>
        /// Cadastrar grupo de servico no renlaza
        /// </summary>
        /// <param name="dadosPF">DataRow</param>
        /// <param name="id">Id</param>
		/// <param name="tipo">Tipo</param>
        private void processarServicoNivel1(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
			// Localizando o grupo de servico
			ICriteria crit = Sessao.CreateCriteria<ServicoNivel1>();
			// Service groups follow the same direct-session pattern as product groups.
			crit.Add(Restrictions.IdEq(id));

			// Recuperando o grupo de servico
			ServicoNivel1 sn1 = crit.UniqueResult<ServicoNivel1>();
			bool existeBase = sn1 != null;
			
			if (tipo == TiposOperacaoReplicacao.Exclusao) {
				if (existeBase) Sessao.Delete(sn1);
			}
			else {
				// Carregando os dados
				sn1 = sn1 ?? new ServicoNivel1();
				
				sn1.Id = dadosPF.Field<int>("SERVICO_NIVEL1_ID");
				sn1.Descricao = dadosPF.Field<string>("DESCRICAO");
				// A null IdContaContabilCredito is stored as null.
				sn1.IdContaContabilCredito = dadosPF.Field<int?>("CONTA_ID_CREDITO");

				if (!existeBase) Sessao.Save(sn1);
				else Sessao.Update(sn1);
			}
			// Flush runs even when an Exclusao found nothing to delete.
			Sessao.Flush();
        }
	}
}
