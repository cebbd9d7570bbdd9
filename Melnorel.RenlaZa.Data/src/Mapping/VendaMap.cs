/*
 * Maps the sale entity to the VENDA table for NHibernate through FluentNHibernate. It wires the
 * sale's scalar columns, its references to the fiscal printer, the till, customers and staff, and
 * its collections of items, payments and change items. Everything is declared in the constructor,
 * so the identifier strategy, which depends on the state's PAF-ECF setting, is fixed once when the
 * mapping is built. The child collections are owned and saved by the child side, while the
 * app-discount record is saved and deleted together with the sale.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class VendaMap : ClassMap<Venda>
	{
		public VendaMap()
		{
			Table( "VENDA" );

            // Under PAF-ECF the application must set the id itself before saving. In both branches
            // an id of 0 marks a sale as unsaved: a sale with id 0 is inserted, and any other id
            // is treated as already stored.
            if (CacheDados.UFAdotaPAFECF) {
                Id(x => x.Id, "VENDA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else {
                // The same sequence also numbers manual sales in VendaLancamentoManualMap, so in
                // this mode ids from the two tables do not overlap.
                Id(x => x.Id, "VENDA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_VENDA_ID");
            }

            // The sale keeps two start times, one from the fiscal printer clock (ECF) and one from
            // the computer clock (CPU), in separate columns.
            Map(x => x.DataHoraInicioOperacaoECF, "DAT_HOR_INICIO_VENDA_ECF");

            // PLACA and DAT_HOR_INICIO_VENDA_CPU share one index name, so schema generation builds
            // a single composite index over the plate and the CPU start time.
            Map(x => x.PlacaVeiculo, "PLACA").Length(7).Index("VENDA_PLACA_DATA_CPU_IDX");
            Map(x => x.DataHoraInicioOperacaoCPU, "DAT_HOR_INICIO_VENDA_CPU").Index("VENDA_PLACA_DATA_CPU_IDX");

            Map(x => x.ValorTotalLiquido, "VAL_TOTAL_LIQUIDO");

            Map(x => x.NumeroCRO, "NUM_CRO");
            Map(x => x.NumeroCCF, "NUM_CCF");
            Map(x => x.NumeroCOO, "NUM_COO");
            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");

            // Fourteen characters hold a CNPJ's digits without punctuation, and an 11-digit CPF
            // also fits.
            Map(x => x.CPF_CNPJ_Consumidor, "NUM_CPF_CNPJ").Length(14);
            Map(x => x.NomeConsumidor, "NOME").Length(60);
            Map(x => x.Endereco_Consumidor, "ENDERECO").Length(150);
            Map(x => x.MarcaVeiculo, "MARCA").Length(10);
            Map(x => x.Kilometragem, "KM");
            Map(x => x.Horimetro, "HORIMETRO");
            Map(x => x.Motorista, "MOTORISTA").Length(20);
            // Only the numeric form of these released functions is stored, and the same holds for
            // the other properties ending in Numerico below.
            Map(x => x.FuncoesLiberadasComSenhaNumerico, "LIBERACOES_COM_SENHA");

            Map(x => x.BloquearPagamentoCreditoPrazo, "IMPEDIR_PGTO_PRAZO");
            Map(x => x.BloquearPagamentoCreditoCheque, "IMPEDIR_PGTO_CHEQUE");

            // The column names and the constraint names are set explicitly here and in the other
            // References calls.
            References(x => x.ECF, "ECF_ID").ForeignKey("FK_VENDA_ECF");
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_VENDA_CAIXA");

            Map(x => x.SituacaoNumerica, "SITUACAO");

			Map( x => x.TextoCartaoFidelidade, "TEXTO_CARTAO_FIDELIDADE" ).Length( 150 );
			Map( x => x.TextoConsumoMedioVeiculo, "TEXTO_CONSUMO_VEICULO" ).Length( 100 );
			Map( x => x.TextoSaldoCredito, "TEXTO_SALDO_CREDITO" ).Length( 100 );
			Map( x => x.ModoIdentificacaoClienteNumerico, "MODO_IDENTIF_CLIENTE" );

            Map( x => x.ValorDescontoSubtotal, "VAL_DESC_SUBTOTAL" );

            Map( x => x.NumeroPDVOrigem, "PDV_ID_ORIGEM" );
            Map( x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_RNF_RPS" );
            Map( x => x.NumeroCONF, "NUM_CONF" );
            Map( x => x.IndicadorValesPromocaoImpressosNumerico, "INDICADOR_VALES_IMPRESSOS" );

            Map( x => x.DadosNFManualVinculada, "DADOS_NF_MANUAL_VINCULADA" ).Length( 15 );
            
            Map( x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF" );

            Map( x => x.AdquirenteSmartPos, "ADQUIRENTE_SMARTPOS" ).Length(10);
            // StringClob stores the customer signature as a character large object, not as a
            // bounded string column.
            Map( x => x.assinaturaClienteSmartPos, "ASSINATURA_CLIENTE_SMARTPOS" ).CustomType("StringClob").Length(1073741823);

            Map( x => x.IsPAA, "REALIZADA_PAA" );
            
			// Inverse means each item row writes VENDA_ID through its own reference, and
			// Cascade.None means saving or deleting a sale never touches its items, so the items
			// must be saved on their own. AsSet keeps the items unordered and without duplicates.
			HasMany( x => x.Itens ).KeyColumn( "VENDA_ID" ).Inverse().AsSet().Cascade.None();

			// Payments follow the same ownership and no-cascade rules as Itens.
			HasMany( x => x.Pagamentos ).KeyColumn( "VENDA_ID" ).Inverse().AsSet().Cascade.None();

			HasMany( x => x.ItensTroco ).KeyColumn( "VENDA_ID" ).Inverse().AsSet().Cascade.None();

            // Unlike the collections, the app discount is joined through its own Venda reference
            // rather than by primary key. Cascade.All saves, updates and deletes it along with the
            // sale.
            HasOne(x => x.DescontoApp99).PropertyRef(y => y.Venda).Cascade.All();

			References( x => x.NotaFiscal, "NF_MODELO1_ID" ).ForeignKey( "FK_VENDA_NF_MODELO1" );

            // A sale can point to several parties at once, such as a registered customer, a
            // walk-in customer, a conveniado and a special-price customer, and each has its own
            // column and constraint.
            References( x => x.Cliente, "PESSOA_ID" ).ForeignKey( "FK_VENDA_PESSOA" );
            References( x => x.ClienteAvulso, "CLIENTE_AVULSO_ID" ).ForeignKey( "FK_VENDA_CLIENTE_AVULSO" );
            References( x => x.Conveniado, "CONVENIADO_ID" ).ForeignKey( "FK_VENDA_CONVENIADO" );
			References( x => x.ClientePrecoEspecial, "PESSOA_PRECOESPECIAL_ID" ).ForeignKey( "FK_VENDA_PRECOESPECIAL" );
			References( x => x.FuncionarioResponsavel, "FUNCIONARIO_ID" ).ForeignKey( "FK_VENDA_FUNCIONARIO" );
			References( x => x.FuncionarioAtendente, "ATENDENTE_ID" ).ForeignKey( "FK_VENDA_ATENDENTE" );

			Map( x => x.TipoVendaNumerico, "TIPO_CUPOM" );
            Map( x => x.TipoOrigemVendaNumerico, "ORIGEM" );

            References(x => x.DocumentoFiscal, "DOCUMENTO_FISCAL_ID").ForeignKey("FK_VENDA_DOCUMENTO_FISCAL");

            Map(x => x.Guid, "GUID");
            Map(x => x.IntegradorPreContaNumerico, "INTEGRADOR_PRE_CONTA");
            Map(x => x.NumeroDocumentoIntegrador, "NUM_DOCUMENTO_INTEGRADOR").Length(50);

            Map(x => x.IndicadorPresencaNumerico, "INDICADOR_PRESENCA");
            Map(x => x.IndicadorIntermediador, "INDICADOR_INTERMEDIADOR");
            Map(x => x.CNPJIntermediador, "CNPJ_INTERMEDIADOR").Length(14);
            Map( x => x.IdEmpresaNoIntermediador, "ID_EMPRESA_INTERMEDIADOR" ).Length( 60 );

            Map(x => x.IdVendaSmart, "ID_VENDA_SMART").Length(38);
            Map(x => x.IdSmartPos, "ID_SMARTPOS");
            Map(x => x.ExcluiIcmsBaseCalcPisCofins, "SN_SUB_ICMS_PIS_COFINS").Length(1);


            Map( x => x.CustomTefReceipts, "SMARTPOS_CUSTOM_TEF_RECEIPTS" ).Length( 100 );

            Map(x => x.NumCartaoClientePaa, "NUM_CARTAO_CLIENTE_PAA").Length(9);
            Map(x => x.NumCpfCnpjPromocao, "NUM_CPF_CNPJ_PROMOCAO").Length(14);

            #region Propriedades de valores IBS, CBS e informações de monofásico
            // The monophasic values come in pairs, a quantity column (q) and an amount column (v),
            // for three variants: plain, Reten and Ret.
            Map( x => x.qBCMono, "Q_BC_MONO" );
            Map( x => x.vICMSMono, "V_ICMS_MONO" );

            Map( x => x.qBCMonoReten, "Q_BC_MONO_RETEN" );
            Map( x => x.vICMSMonoReten, "V_ICMS_MONO_RETEN" );

            Map( x => x.qBCMonoRet, "Q_BC_MONO_RET" );
            Map( x => x.vICMSMonoRet, "V_ICMS_MONO_RET" );

            //Inclusao dos campos relacionados ao IVA Dual - IBS CBS (TAREFA 2724)
            Map(x => x.ValorBaseCBSIBS, "VAL_BASE_CBS_IBS");

            // IBS by state, IBS by municipality and CBS each get three columns in the same order:
            // Dif, Dev and the plain amount.
            Map(x => x.ValorDifIBSUF, "VAL_DIF_IBS_UF");
            Map(x => x.ValorIBSUFDev, "VAL_IBS_UF_DEV");
            Map(x => x.ValorIBSUF, "VAL_IBS_UF");

            Map(x => x.ValorDifIBSMun, "VAL_DIF_IBS_MUN");
            Map(x => x.ValorIBSMunDev, "VAL_IBS_MUN_DEV");
            Map(x => x.ValorIBSMun, "VAL_IBS_MUN");

            Map(x => x.ValorDifCBS, "VAL_DIF_CBS");
            Map(x => x.ValorCBSDev, "VAL_CBS_DEV");
            Map(x => x.ValorCBS, "VAL_CBS");
            //Fim da inclusao dos campos do IVA Dual

            //Inclusao dos campos de IBS CBS e monofásicos
            Map(x => x.ValorIBSMono, "VAL_IBS_MONO");
            Map(x => x.ValorCBSMono, "VAL_CBS_MONO");

            Map(x => x.ValorIBSMonoReten, "VAL_IBS_MONO_RETEN");
            Map(x => x.ValorCBSMonoReten, "VAL_CBS_MONO_RETEN");

            Map(x => x.ValorIBSMonoRet, "VAL_IBS_MONO_RET");
            Map(x => x.ValorCBSMonoRet, "VAL_CBS_MONO_RET");

            Map(x => x.ValorIBSMonoDif, "VAL_IBS_MONO_DIF");
            Map(x => x.ValorCBSMonoDif, "VAL_CBS_MONO_DIF");

            // Inclusão do valor total da NF
            Map( x => x.ValorTotalNF, "VAL_TOT_NF" );
            #endregion
        }
    }
}
