/*
 * Applies one replicated back-office row to the local database for one kind of record. Each method
 * receives the row, its key string and whether the operation is a delete. Each finds the local
 * entity by that key (a single id, a '|'-separated composite or a column such as a serial number),
 * deletes it on a delete when it exists, and otherwise creates or refills it from the row's
 * columns, saves or updates it, and flushes the shared session Sessao. Some methods also clear
 * that session afterwards so the next call starts with nothing cached. A few add their own rules:
 * meter readings only move forward, kiosk parameter deletes switch the value off instead of
 * removing the row, and tank reading requests are marked as received both locally and in the back
 * office.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Finds the fiscal device by serial number rather than by the key string, so the id
        /// parameter is not used here.
        /// </summary>
        private void processarSAT(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            try
            {
                // Take(1) limits the query to one row, so SingleOrDefault yields that row or null
                // even if the serial number is duplicated locally.
                var sat = Sessao.QueryOver<SAT>().Where(s => s.NumeroSerie == Replicador.Field<string>(dadosPF, "NUMERO_SERIE")).Take(1).SingleOrDefault();
                var existeSAT = sat != null;

                if (tipo == TiposOperacaoReplicacao.Delete)
                {
                    if (existeSAT == false)
                        return;

                    Sessao.Delete(sat);
                }
                else
                {
                    // On insert or update a missing device is created, so an update for an unknown
                    // serial number behaves as an insert.
                    if (sat == null)
                        sat = new SAT();

                    sat.NumeroSerie = Replicador.Field<string>(dadosPF, "NUMERO_SERIE");
                    bool erro;
                    // The activation code arrives in the back-office encrypted form. It is
                    // decrypted here and then re-encrypted with the local data key below, so the
                    // entity holds both the plain and the locally encrypted value.
                    sat.CodigoAtivacao = Sistema.DescriptografarSenhaPFWin(Replicador.Field<string>(dadosPF, "CODIGO_ATIVACAO"), out erro);
                    if (erro)
                        throw new Exception(String.Format("Não foi possível descriptografar o código de ativação do SAT. Número de série: {0}", sat.NumeroSerie));
                    sat.CodigoAtivacaoCriptografado = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, sat.CodigoAtivacao);
                    sat.PDV = Replicador.Field<int>(dadosPF, "PDV_ID");
                    // Origin is set to R for every row that arrives through this path, whatever
                    // value was stored before.
                    sat.Origem = "R";
                    short x = Replicador.Field<short>(dadosPF, "ASSOCIADO_BELTARO");
                    // Only 1 maps to true; 0 or any other value maps to false.
                    if (x == 1)
                        sat.AssociadoBeltaro = true;
                    else
                        sat.AssociadoBeltaro = false;
                    sat.CodigoVinculacaoACSAT = Replicador.Field<string>(dadosPF, "CODIGO_VINCULACAO_AC_SAT");
                    // Unlike the other methods, SaveOrUpdate lets NHibernate pick insert or update
                    // from the entity's state instead of the looked-up flag.
                    Sessao.SaveOrUpdate(sat);
                }
                Sessao.Flush();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on error, so an entity from a failed step is not left
                // attached to the shared session for the next call.
                RenlaZa.Business.DAO.LimparSessaoAcessoBancoDados(Sessao);
            }
        }

        /// <summary>
        /// The key is "machine id|parameter id". For example, "3|250" looks up machine 3 and
        /// parameter 250. A key with fewer than two parts throws at arrID[1].
        /// </summary>
        private void processarValorParametroMaquinaSmartPOS(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ValorParametroMaquinaSmartPOS>();
            string[] arrID = id.Split('|');
            // Stubs with only Id set are enough because NHibernate compares many-to-one properties
            // by identifier. The first part is read as a short and the second as an int.
            criteria.Add(Restrictions.Eq("MaquinaSmartPOS", new MaquinaSmartPOS() { Id = arrID[0].ToInt16() }));
            criteria.Add(Restrictions.Eq("ParametroAtributoLogico", new ParametroAtributoLogico() { Id = arrID[1].ToInt32() }));

            // UniqueResult throws if more than one row matches the pair.
            var vpmsp = criteria.UniqueResult<ValorParametroMaquinaSmartPOS>();
            var existe = vpmsp != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existe == false)
                    return;

                Sessao.Delete(vpmsp);
            }
            else
            {
                if (vpmsp == null)
                    vpmsp = new ValorParametroMaquinaSmartPOS();

                // The references are rebuilt from the row's columns, not from the key, so the key
                // and the row must name the same pair. Otherwise the update moves the row to
                // another pair.
                vpmsp.MaquinaSmartPOS = new MaquinaSmartPOS() { Id = Replicador.Field<short>(dadosPF, "MAQUINA_SMART_POS_ID") };
                vpmsp.ParametroAtributoLogico = new ParametroAtributoLogico() { Id = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID") };
                vpmsp.Valor = Replicador.Field<string>(dadosPF, "VALOR");

                // The explicit choice follows the earlier lookup: Save for a new record, Update
                // for one already in the session.
                if (!existe)
                    Sessao.Save(vpmsp);
                else
                    Sessao.Update(vpmsp);
            }

            Sessao.Flush();
        }

        private void processarMaquinaSmartPOS(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<MaquinaSmartPOS>();
            // The raw key string is passed as the identifier, and NHibernate converts it to the
            // mapped id type.
            criteria.Add(Restrictions.IdEq(id));

            var maquinaSmartPOS = criteria.UniqueResult<MaquinaSmartPOS>();
            var existeMSP = maquinaSmartPOS != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeMSP)
                    Sessao.Delete(maquinaSmartPOS);
            }
            else
            {
                if (maquinaSmartPOS == null)
                    maquinaSmartPOS = new MaquinaSmartPOS();

                // The id is reassigned from the row, so the key and the MAQUINA_SMART_POS_ID
                // column must agree for an existing record.
                maquinaSmartPOS.Id = Replicador.Field<short>(dadosPF, "MAQUINA_SMART_POS_ID");
                maquinaSmartPOS.NumeroSerie = Replicador.Field<string>(dadosPF, "NUM_SERIE");
                maquinaSmartPOS.Adquirente = new RedeAdministradoraCartao() { Id = Replicador.Field<int>(dadosPF, "REDE_ADMINISTRADORA_CARTAO_ID") };

                // Reads the activation code from whichever column the back-office table actually
                // has, checked by name at run time on every call.
                if (RenlaZa.Business.SQLUtil.VerificarExistenciaCampoTabelaPFWin("MAQUINA_SMART_POS", "CODIGO_STONE"))
                    maquinaSmartPOS.CodigoAtivacao = Replicador.Field<string>(dadosPF, "CODIGO_STONE");
                else
                    maquinaSmartPOS.CodigoAtivacao = Replicador.Field<string>(dadosPF, "CODIGO_ATIVACAO");

                // Only 1 means active.
                maquinaSmartPOS.Ativo = Replicador.Field<short>(dadosPF, "ATIVO") == 1;

                if (!existeMSP)
                    Sessao.Save(maquinaSmartPOS);
                else
                    Sessao.Update(maquinaSmartPOS);
            }


            Sessao.Flush();
        }

        /// <summary>
        /// Despite the name, this writes kiosk parameter values. The key is "company id|parameter
        /// id".
        /// </summary>
        private void processarParametroAtributoLogicoConfiguracaoAutoatendimento(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ValorParametroAutoatendimento>();
            string[] arrID = id.Split('|');
            // Only the parameter part filters the lookup, so one value row per parameter is found
            // regardless of the company part. For example, "1|42" queries parameter 42.
            criteria.Add(Restrictions.Eq("ParametroAtributoLogico", new ParametroAtributoLogico() { Id = arrID[1].ToInt32() }));

            var vlp = criteria.UniqueResult<ValorParametroAutoatendimento>();
            var existe = vlp != null;

            try
            {
                // A delete does not remove the row. It sets the value to N and keeps the record,
                // and it does nothing if the record is absent.
                if (tipo.Equals(TiposOperacaoReplicacao.Delete))
                {
                    if (existe)
                    {
                        vlp.Valor = "N";
                        Sessao.Update(vlp);
                    }
                }
                else
                {
                    if (vlp == null)
                        vlp = new ValorParametroAutoatendimento();

                    vlp.Valor = Replicador.Field<string>(dadosPF, "VALOR");

                    //ID do parametroAtributoLogico deve ser enviado na chave do VALOR_PARAMETRO_AUTOATENDIMENTO_ID (EMPRESA_ID + '|' + PRM_ATR_LOGICOS_ID)
                    if (vlp.Empresa == null)
                    {
                        // The company is taken from the first key part only when the record has
                        // none yet. An existing record keeps its company.
                        vlp.Empresa = RenlaZa.Business.DAO.RecuperarUnico<Empresa>(arrID[0].ToInt32());
                    }

                    //Todos os registros são gerados em VALOR_PARAMETRO_AUTOATENDIMENTO são gerados durante a instalação do Caixa, e posteriormente é inserido no PFWin
                    //Para fazer update do valor, deve-se ter este registro que seria um ParametroAtributoLogico
                    if (vlp.ParametroAtributoLogico == null)
                    {
                        vlp.ParametroAtributoLogico = RenlaZa.Business.DAO.RecuperarUnico<ParametroAtributoLogico>(Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID"));

                        // A new value cannot be saved without its parameter, so the whole
                        // replication of this row fails with the parameter id in the message.
                        if (vlp.ParametroAtributoLogico == null)
                            throw new Exception(String.Format("O caixa não possui parâmetro lógico que foi enviado pelo PFWin. Parâmetro id: {0}", Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID")));
                    }

                    if (existe)
                    {
                        Sessao.Update(vlp);
                    }
                    else
                    {
                        Sessao.Save(vlp);
                    }
                }
            }
            finally
            {
                // The flush and the clear run on every exit, including after the exception above.
                Sessao.Flush();
                RenlaZa.Business.DAO.LimparSessaoAcessoBancoDados(Sessao);
            }
        }

        /// <summary>
        /// Kiosk settings are a single row with the fixed id 1, whatever the key says.
        /// </summary>
        private void processarConfigAutoatendimento(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ConfiguracaoAutoatendimento>();
            criteria.Add(Restrictions.IdEq(1));

            var ca = criteria.UniqueResult<ConfiguracaoAutoatendimento>();
            var existe = ca != null;

            // On this delete path the method does not flush or clear the session itself.
            if (tipo.Equals(TiposOperacaoReplicacao.Delete))
            {
                if(existe)
                    Sessao.Delete(ca);
            }
            else
            {
                if (ca == null)
                    ca = new ConfiguracaoAutoatendimento();

                ca.Id = 1;
                ca.QuantidadeMaximaParcelas = Replicador.Field<short?>(dadosPF, "QT_MAX_PARCELAS");
                // A null decimal stays null. Otherwise it is converted to double, which can lose
                // precision on long fractions.
                ca.ValorMininoParcela = (double?)Replicador.Field<decimal?>(dadosPF, "VL_MINIMO_PARCELA");
                ca.NomeBotaoCartaoLoja = Replicador.Field<string>(dadosPF, "NOME_BOTAO_CARTAO_LOJA");
                ca.CorBotaoCartaoLojaHex = Replicador.Field<string>(dadosPF, "COR_BOTAO_CARTAO_LOJA");
                ca.CorTextoBotaoCartaoLojaHex = Replicador.Field<string>(dadosPF, "COR_FONTE_BOTAO_CARTAO_LOJA");
                ca.ImagemBotaoCartaoLoja = Replicador.Field<byte[]>(dadosPF, "IMG_BOTAO_CARTAO_LOJA");
                ca.ImagemTelaInicial = Replicador.Field<byte[]>(dadosPF, "IMG_TELA_INICIAL");
                // Non-nullable, so a null DT_ALTERACAO in the row makes this read fail.
                ca.DataAlteracao = Replicador.Field<DateTime>(dadosPF, "DT_ALTERACAO");

                if (ca.Empresa == null)
                {
                    // The key itself is parsed as the company id, and only when the record has no
                    // company yet.
                    ca.Empresa = RenlaZa.Business.DAO.RecuperarUnico<Empresa>(id.ToInt32());
                }

                try
                {
                    if (existe)
                    {
                        Sessao.Update(ca);
                    }
                    else
                    {
                        Sessao.Save(ca);
                    }
                }
                finally
                {
                    Sessao.Flush();
                    RenlaZa.Business.DAO.LimparSessaoAcessoBancoDados(Sessao);
                }
            }
        }

        /// <summary>
        /// Fuel import and production data keyed by its own id. The id, company and fuel all come
        /// from the row.
        /// </summary>
        private void processarCombustivelImportadorProdutor(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<CombustivelImportadorProdutor>();
            criteria.Add(Restrictions.IdEq(id));

            var cip = criteria.UniqueResult<CombustivelImportadorProdutor>();
            var existeCIP = cip != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeCIP)
                    Sessao.Delete(cip);
            }
            else
            {
                if (cip == null)
                    cip = new CombustivelImportadorProdutor();

                cip.Id = Replicador.Field<int>(dadosPF, "COMB_IMP_PROD_ID");
                cip.Empresa = new Empresa() { Id = Replicador.Field<int>(dadosPF, "EMPRESA_ID") };
                cip.Combustivel = new Combustivel() { Id = Replicador.Field<int>(dadosPF, "COMBUSTIVEL_ID") };
                // Stored as the raw number from the row; any meaning given to that number is
                // applied by the entity.
                cip.IndicadorImportacaoNumerico = Replicador.Field<short>(dadosPF, "IND_IMPORTACAO");
                cip.UF = Replicador.Field<string>(dadosPF, "UF_IMPORT_PRODUT");
                // Non-nullable decimal converted to double, so a null PER_ORIGINARIO fails the
                // read.
                cip.PerOriginario = (double)Replicador.Field<decimal>(dadosPF, "PER_ORIGINARIO");

                if (!existeCIP)
                    Sessao.Save(cip);
                else
                    Sessao.Update(cip);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Same create, update or delete flow, for the per-company fuel blend percentage.
        /// </summary>
        private void processarCombustivelEmpresa(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<CombustivelEmpresa>();
            criteria.Add(Restrictions.IdEq(id));

            var ce = criteria.UniqueResult<CombustivelEmpresa>();
            var existeCE = ce != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeCE)
                    Sessao.Delete(ce);
            }
            else
            {
                if (ce == null)
                    ce = new CombustivelEmpresa();

                ce.Id = Replicador.Field<int>(dadosPF, "COMBUSTIVEL_EMPRESA_ID");
                ce.Empresa = new Empresa() { Id = Replicador.Field<int>(dadosPF, "EMPRESA_ID") };
                ce.Combustivel = new Combustivel() { Id = Replicador.Field<int>(dadosPF, "COMBUSTIVEL_ID") };
                // Non-nullable, so a null PER_MISTURA_B100 in the row fails here.
                ce.PerMisturaB100 = (double)Replicador.Field<decimal>(dadosPF, "PER_MISTURA_B100");

                if (!existeCE)
                    Sessao.Save(ce);
                else
                    Sessao.Update(ce);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Same flow for single-phase tax fuel data, including the ICMS rate and validity range.
        /// </summary>
        private void processarCombSujTribMonofasica(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<CombustivelSujeitoTribMonofasica>();
            criteria.Add(Restrictions.IdEq(id));

            var cstm = criteria.UniqueResult<CombustivelSujeitoTribMonofasica>();
            var existeCSTM = cstm != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeCSTM)
                    Sessao.Delete(cstm);
            }
            else
            {
                if (cstm == null)
                    cstm = new CombustivelSujeitoTribMonofasica();

                cstm.Id = Replicador.Field<int>(dadosPF, "ID_COMB_MON");
                cstm.CodigoANP = Replicador.Field<string>(dadosPF, "CODIGO_ANP");
                cstm.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // A flag stored as a short becomes a bool; only 1 counts as true.
                cstm.TemMisturaBiodiesel = Replicador.Field<short>(dadosPF, "PBIO") == 1;
                // These codes stay nullable numbers here, and the entity exposes them as its own
                // types.
                cstm.OrigemNumerico = Replicador.Field<short?>(dadosPF, "ORIG_COMB");
                cstm.UnTributariaNumerico = Replicador.Field<short?>(dadosPF, "U_TRIB");
                cstm.AliquotaICMS = Replicador.Field<decimal>(dadosPF, "AD_REM_ICMS");
                cstm.InicioVigencia = Replicador.Field<DateTime>(dadosPF, "INICIO_VIGENCIA");
                // A null end date means the validity has no end; the start date must always be
                // present.
                cstm.FimVigencia = Replicador.Field<DateTime?>(dadosPF, "FIM_VIGENCIA");

                if (!existeCSTM)
                    Sessao.Save(cstm);
                else
                    Sessao.Update(cstm);
            }
            Sessao.Flush();
        }

        private void processarIppCombustivel(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Both registration flags must be set; if either is off the row is ignored for every
            // operation, deletes included.
            if (!RenlaZa.Business.Sistema.Registro.PossuiIntegracaoIpiranga || !RenlaZa.Business.Sistema.Registro.PossuiPlanoMarketing)
                return;

            ICriteria criteria = Sessao.CreateCriteria<IppCombustivel>();
            string[] arrID = id.Split('|');
            // The key is "company id|fuel id|code". For example, "2|7|ABC" looks up company 2,
            // fuel 7, code ABC. The lookup uses plain property names, not an id restriction.
            criteria.Add(Restrictions.Eq("Empresa_Id", arrID[0].ToString().ToInt32()));
            criteria.Add(Restrictions.Eq("Combustivel_Id", arrID[1].ToInt32()));
            criteria.Add(Restrictions.Eq("Codigo_Ipp", arrID[2].ToString()));

            var ipp = criteria.UniqueResult<IppCombustivel>();
            var existeIPP = ipp != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeIPP == false)
                    return;

                Sessao.Delete(ipp);
            }
            else
            {
                // Only the three key columns are copied, so an update rewrites the same values
                // that identified the record.
                if (ipp == null)
                    ipp = new IppCombustivel();

                ipp.Empresa_Id = Replicador.Field<int>(dadosPF, "EMPRESA_ID");
                ipp.Combustivel_Id = Replicador.Field<int>(dadosPF, "COMBUSTIVEL_ID");
                ipp.Codigo_Ipp = Replicador.Field<string>(dadosPF, "CODIGO_IPP");

                if (!existeIPP)
                    Sessao.Save(ipp);
                else
                    Sessao.Update(ipp);
            }
            Sessao.Flush();
        }

        private void processarKMV(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Same gate as the fuel code rows, so loyalty point rules are only kept when both
            // flags are on.
            if (!RenlaZa.Business.Sistema.Registro.PossuiIntegracaoIpiranga || !RenlaZa.Business.Sistema.Registro.PossuiPlanoMarketing)
                return;

            ICriteria criteria = Sessao.CreateCriteria<Kmv>();
            string[] arrID = id.Split('|');
            // The key is "company id|product|type". Product is compared as a string and type as an
            // int.
            criteria.Add(Restrictions.Eq("Empresa_Id", arrID[0].ToString().ToInt32()));
            criteria.Add(Restrictions.Eq("Produto", arrID[1].ToString()));
            criteria.Add(Restrictions.Eq("Tipo", arrID[2].ToInt32()));

            var kmv = criteria.UniqueResult<Kmv>();
            var existeKMV = kmv != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeKMV == false)
                    return;

                Sessao.Delete(kmv);
            }
            else
            {
                if (kmv == null)
                    kmv = new Kmv();

                kmv.Empresa_Id = Replicador.Field<int>(dadosPF, "EMPRESA_ID");
                kmv.Produto = Replicador.Field<string>(dadosPF, "PRODUTO");
                kmv.Tipo = Replicador.Field<int>(dadosPF, "TIPO");
                kmv.Pontos = Replicador.Field<int>(dadosPF, "PONTOS");
                // Both validity dates are non-nullable, so a row missing either one fails.
                kmv.Vigencia_Ini = Replicador.Field<DateTime>(dadosPF, "VIGENCIA_INI");
                kmv.Vigencia_Fim = Replicador.Field<DateTime>(dadosPF, "VIGENCIA_FIM");
                kmv.Negocio = Replicador.Field<string>(dadosPF, "NEGOCIO");

                if (!existeKMV)
                    Sessao.Save(kmv);
                else
                    Sessao.Update(kmv);
            }
            Sessao.Flush();
        }

        private void processarDelivery(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<Delivery>();
            // Here the key is parsed to int before the lookup, and a non-numeric key throws.
            criteria.Add(Restrictions.IdEq(id.ToInt32()));

            var del = criteria.UniqueResult<Delivery>();
            var existeDEL = del != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeDEL == false)
                    return;

                Sessao.Delete(del);
            }
            else
            {
                if (del == null)
                    del = new Delivery();

                // The id comes from the row, so the key and DELIVERY_ID must match.
                del.Id = Replicador.Field<int>(dadosPF, "DELIVERY_ID");
                del.IdLoja = Replicador.Field<string>(dadosPF, "ID_LOJA");
                del.ClientId = Replicador.Field<string>(dadosPF, "CLIENT_ID");
                del.ClientSecret = Replicador.Field<string>(dadosPF, "CLIENT_SECRET");
                del.Usuario = Replicador.Field<string>(dadosPF, "USUARIO");
                // Credentials are copied into the entity exactly as they arrive in the row.
                del.Senha = Replicador.Field<string>(dadosPF, "SENHA");

                if (!existeDEL)
                    Sessao.Save(del);
                else
                    Sessao.Update(del);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// One record per nozzle, found by the nozzle id in the key. It keeps the readings at the
        /// last Z report and the latest fill, and each only moves forward.
        /// </summary>
        private void processarControleEncerrantesPAF(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ControleEncerrantesPAF>();
            criteria.Add(Restrictions.Eq("Bico.Id", id.ToInt32()));

            var entity = criteria.UniqueResult<ControleEncerrantesPAF>();
            var existeEntity = entity != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeEntity == false)
                    return;

                Sessao.Delete(entity);
            }
            else
            {
                // Null ids count as 0, so a row with no fills yet never overtakes an existing
                // record.
                int idUltimoAbastPFW = Replicador.Field<int?>(dadosPF, "ID_ULTIMO_ABASTEC_ULTIMA_RZ") ?? 0;
                int idMaisRecentePFW = Replicador.Field<int?>(dadosPF, "ID_ABASTEC_MAIS_RECENTE") ?? 0;

                // Returns without writing when the local record is already at or ahead of both
                // incoming ids. For example, local 120/130 with incoming 118/129 is skipped, but
                // incoming 118/135 continues and only the second block runs.
                if (existeEntity && (entity.IdUltimoAbastecimentoUltimaRZ >= idUltimoAbastPFW) && (entity.IdUltimoAbastecimentoAtual >= idMaisRecentePFW))
                {
                    return;
                }

                if (entity == null)
                    entity = new ControleEncerrantesPAF();

                // A null nozzle id becomes 0.
                entity.Bico = new Bico() { Id = Replicador.Field<int?>(dadosPF, "BICO_ID") ?? 0 };

                //Última RZ
                if (!existeEntity || (entity.IdUltimoAbastecimentoUltimaRZ < idUltimoAbastPFW))
                {
                    // Reached for a new record or when the incoming Z report fill is newer. The
                    // id, the reading and the period total move together.
                    entity.IdUltimoAbastecimentoUltimaRZ = idUltimoAbastPFW;
                    entity.EncerranteUltimaRZ = Replicador.Field<double?>(dadosPF, "ENCERRANTE_ULTIMA_RZ") ?? 0;
                    entity.QuantidadeTotalAbastecidaPeriodo = Replicador.Field<double?>(dadosPF, "QTD_TOTAL_ABASTEC_PERIODO") ?? 0;

                    //AdicionarTarefaFilaReplicacao
                    if (existeEntity)
                    {
                        TarefaReplicacao tr;
                        // When an existing record advances its Z report part, a replication task
                        // for this record is queued so the change is sent on again. A new record
                        // does not queue one here.
                        Replicacao.AdicionarTarefaFilaReplicacao(entity.Id.ToString(), "CONTR_ENCERRANTES_PAF", false, out tr);
                        // The task is saved in the same session, so the flush below writes it
                        // together with the entity.
                        Sessao.Save(tr);
                    }
                }

                //Último Abastecimento
                if (!existeEntity || (entity.IdUltimoAbastecimentoAtual < idMaisRecentePFW))
                {
                    entity.IdUltimoAbastecimentoAtual = idMaisRecentePFW;
                    entity.EncerranteAtual = Replicador.Field<double?>(dadosPF, "ENCERRANTE_MAIS_RECENTE") ?? 0;
                    // The period total is written from the same column as in the block above, so
                    // it matches the row whenever either part advances.
                    entity.QuantidadeTotalAbastecidaPeriodo = Replicador.Field<double?>(dadosPF, "QTD_TOTAL_ABASTEC_PERIODO") ?? 0;
                }

                // Both blocks may be skipped for an existing record only if the early return
                // already happened, so reaching here always writes something.
                if (!existeEntity)
                    Sessao.Save(entity);
                else
                    Sessao.Update(entity);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Requests are matched by the back-office request id, not the local id. Every insert or
        /// update is reset to wait for the checkout to run it.
        /// </summary>
        private void processarPedidoLeituraTanques(System.Data.DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<PedidoLeituraTanques>();
            criteria.Add(Restrictions.Eq("PFWinId", id.ToInt32()));

            var entity = criteria.UniqueResult<PedidoLeituraTanques>();
            var existeEntity = entity != null;

            // Set only on the insert or update path, so a delete never writes back to the back
            // office.
            bool update = false;
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeEntity == false)
                    return;

                Sessao.Delete(entity);
            }
            else
            {
                if (entity == null)
                    entity = new PedidoLeituraTanques();

                entity.PFWinId = Replicador.Field<int>(dadosPF, "PEDIDO_LEITURA_TANQUES_ID");
                entity.DataHoraPedido = Replicador.Field<DateTime>(dadosPF, "DATA_PEDIDO");
                entity.SolicitanteNumerico = Replicador.Field<short>(dadosPF, "SOLICITANTE");
                entity.CodigoTanque = Replicador.Field<int?>(dadosPF, "CODIGO_TANQUE");
                // Whatever status the back office sent, the local copy starts as waiting for the
                // checkout.
                entity.Situacao = SituacoesLeituraTanques.AguardandoExecucaoCaixa;

                update = true;

                if (!existeEntity)
                    Sessao.Save(entity);
                else
                    Sessao.Update(entity);
            }
            // The local write is flushed first, so if it fails the back office is never told the
            // request was received.
            Sessao.Flush();

            if (update)
            {
                // Writes the same waiting status back to the back-office row for the current
                // company and this request id. Both values are integers formatted into the
                // command.
                string strSql = string.Format("UPDATE PEDIDO_LEITURA_TANQUES SET STATUS={0} WHERE EMPRESA_ID={1} AND PEDIDO_LEITURA_TANQUES_ID={2}", (short)SituacoesLeituraTanques.AguardandoExecucaoCaixa, Replicador.RegistroConexaoAtual.IdEmpresa, entity.PFWinId);
                // Sent as a one-command transactional batch through the back-office connection.
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(new List<string> { strSql });
            }
        }
    }
}
