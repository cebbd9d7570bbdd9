/*
 * Applies replicated rows to the local database through the shared NHibernate session `Sessao`,
 * one handler per entity: tanks, coverages, nozzles, vehicles, vehicle fuel types, vehicle
 * parameter values and barcodes. Each handler looks up the existing record by the key passed as
 * `id`. On a cancel operation it deletes that record if found. Otherwise it fills a new or loaded
 * instance from the `DataRow` columns, saves or updates it, and then flushes the session. Related
 * entities are attached as new instances that carry only their key, not as loaded objects. The
 * tank and nozzle handlers also have a restricted mode that may only touch existing records and
 * skips the key and link fields.
 */
using System;
using System.Data;
using NHibernate;
using NHibernate.Cfg;
using System.Xml.Serialization;
using System.Xml.XPath;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Replicates one tank row. With `apenasAlterarCamposNaoControladosPeloPAFECF` set, it
        /// never deletes and never creates: it returns early on a cancel or when the tank is
        /// absent, and it leaves `Id` and `Tipo` untouched. Otherwise it deletes the tank on a
        /// cancel, or upserts it from the row.
        /// </summary>
        private void processarTanque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo, bool apenasAlterarCamposNaoControladosPeloPAFECF)
        {
            // NÃO É PARA INSERIR, NEM EXCLUIR ALGO QUE NÃO ENCONTRA NA MFD

            if (apenasAlterarCamposNaoControladosPeloPAFECF)
            {
                // Returning before the lookup means a cancel in restricted mode does nothing, not
                // even a flush.
                if (tipo == TiposOperacaoReplicacao.Cancelar)
                {
                    return;
                }
            }

            ICriteria criteria = Sessao.CreateCriteria(typeof(Tanque));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            // `UniqueResult` yields null when no row matches the key, which is what
            // `existeNoBanco` tests. It throws if more than one row matches.
            Tanque tanque = criteria.UniqueResult<Tanque>();
            
            bool existeNoBanco = (tanque != null);

            if (apenasAlterarCamposNaoControladosPeloPAFECF)
            {
                if (!existeNoBanco)
                {
                    return;
                }
            }

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                if (existeNoBanco)
                {
                    Sessao.Delete(tanque);
                }
            }
            else
            {
                // An existing tank is reused so that its current persistent instance is the one
                // updated.
                tanque = (tanque == null ? new Tanque() : tanque);

                if (!apenasAlterarCamposNaoControladosPeloPAFECF)
                {
                    tanque.Id = Replicador.Field<short>(dadosPF, "TANQUE_ID");
                    // The type is attached as a new `TipoTanque` carrying only its key, so the
                    // session references it by id without loading it.
                    tanque.Tipo = new TipoTanque() { Id = Replicador.Field<short>(dadosPF, "TIPO_TANQUE_ID") };
                }

                tanque.Combustivel = new Combustivel() { Id = Replicador.Field<short>(dadosPF, "COMBUSTIVEL_ID") };
                // Null dates fall back to `DateTime.MinValue` and null shifts to 0. For example, a
                // tank with no exclusion date gets `DataDesativacao = MinValue` and
                // `TurnoDesativacao = 0`.
                tanque.DataInstalacao = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO_VIG") ?? DateTime.MinValue;
                tanque.TurnoInstalacao = Replicador.Field<short?>(dadosPF, "TURNO_ID_VIG") ?? 0;
                tanque.DataDesativacao = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO_EXCL") ?? DateTime.MinValue;
                tanque.TurnoDesativacao = Replicador.Field<short?>(dadosPF, "TURNO_ID_EXCL") ?? 0;
                // Only the value 1 gives true. A null or any other value, such as 0 or 2, gives
                // false.
                tanque.LeituraEspecifica = Replicador.Field<short?>(dadosPF, "SN_LEITURA_ESPECIFICA") == 1 ? true : false;
                // The column is read once as nullable to test for null and again as decimal to
                // convert it to double. For example, 1.50m becomes 1.5, and null stays null.
                tanque.Lastro = Replicador.Field<decimal?>(dadosPF, "LASTRO") == null ? null : (double?)Replicador.Field<decimal>(dadosPF, "LASTRO");
                tanque.CodigoAutomacao = Replicador.Field<string>(dadosPF, "COD_AUTOMACAO");

                // se não encontrou o tanque
                if (!existeNoBanco)
                {
                    // `Save` is chosen for a tank the lookup did not find and `Update` for a
                    // loaded one. Swapping them would try to insert a duplicate key or update a
                    // row that does not exist.
                    Sessao.Save(tanque);
                }
                else
                {
                    Sessao.Update(tanque);
                }
            }

            // The flush runs on every path that reaches here, including a cancel of a missing
            // tank. It pushes this row's pending change to the database before the next row is
            // handled.
            Sessao.Flush();            
        }

        private void processarLeituraTanque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {

        }

        private void processarCobertura(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Coverages have no restricted mode, so a cancel always deletes a found record and any
            // other operation always upserts.
            ICriteria criteria = Sessao.CreateCriteria(typeof(Cobertura));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            Cobertura cobertura = criteria.UniqueResult<Cobertura>();

            bool existeNoBanco = (cobertura != null);

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                if (existeNoBanco)
                {
                    Sessao.Delete(cobertura);
                }
            }
            else
            {
                cobertura = (cobertura == null ? new Cobertura() : cobertura);
                // The key is written from `COBERTURA_ID` even on a loaded record, so the column
                // must match the looked-up `id`.
                cobertura.Id = Replicador.Field<short>(dadosPF, "COBERTURA_ID");
                cobertura.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                // se não encontrou a cobertura
                if (!existeNoBanco)
                {
                    Sessao.Save(cobertura);
                }
                else
                {
                    Sessao.Update(cobertura);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Nozzle counterpart of the tank handler, with the same restricted-mode rules. Loading,
        /// removal, insertion and update go through `DAO` helpers rather than direct session calls.
        /// The nozzle is loaded with depth 2 as the extra argument.
        /// </summary>
        private void processarBico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo, bool apenasAlterarCamposNaoControladosPeloPAFECF)
        {
            if (apenasAlterarCamposNaoControladosPeloPAFECF)
            {
                if (tipo == TiposOperacaoReplicacao.Cancelar)
                {
                    return;
                }
            }

            ICriteria criteria = Sessao.CreateCriteria(typeof(Bico));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            Bico bico = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Bico>(Sessao, criteria, 2);

            bool existeNoBanco = (bico != null);

            if (apenasAlterarCamposNaoControladosPeloPAFECF)
            {
                if (!existeNoBanco)
                {
                    return;
                }
            }

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                if (existeNoBanco)
                {
                    // Removal is wrapped in a `ComandoBD` of type `Remover` and handed to the
                    // `DAO` helper instead of calling `Sessao.Delete` directly.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(
                        Sessao,
                        new ComandoBD(bico, TipoComandoBD.Remover)
                    );
                }
            }
            else
            {
                bico = (bico == null ? new Bico() : bico);

                if (!apenasAlterarCamposNaoControladosPeloPAFECF)
                {
                    bico.Id = Replicador.Field<short>(dadosPF, "BICO_ID");
                    bico.Tanque = new Tanque() { Id = Replicador.Field<short>(dadosPF, "TANQUE_ID") };
                    // Only the exact string "S" marks the nozzle as out of service. A null, "N" or
                    // lowercase "s" gives false.
                    bico.BicoFora = (Replicador.Field<string>(dadosPF, "SN_BICO_FORA") == "S");
                    bico.AutomacaoPonto = Replicador.Field<string>(dadosPF, "ATM_PONTO");

                    // A null pump id becomes 0, and any id of 0 or below clears the pump link.
                    int idBomba = Replicador.Field<short?>(dadosPF, "BOMBA_ID") ?? 0;
                    if (idBomba <= 0)
                    {
                        bico.Bomba = null;
                    }
                    else if (bico.Bomba == null || bico.Bomba.Id != idBomba)
                    {
                        bico.Bomba = new Bomba() { Id = idBomba };
                    }

                    DateTime dateTime = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO_EXCL") ?? DateTime.MinValue;
                    // `DateTime.MinValue` stands for an absent exclusion date here, so a null
                    // column clears both deactivation fields.
                    if (dateTime != DateTime.MinValue)
                    {
                        bico.DataMovimentoDesativacao = dateTime;
                        short turnoDesativacao = Replicador.Field<short?>(dadosPF, "TURNO_ID_EXCL") ?? 0;
                        // A deactivation date with no shift, or with shift 0, is stored with shift
                        // 1. For example, a date with a null `TURNO_ID_EXCL` gives
                        // `TurnoDesativacao = 1`.
                        if (turnoDesativacao == 0)
                        {
                            turnoDesativacao = 1;
                        }
                        bico.TurnoDesativacao = turnoDesativacao;
                    }
                    else
                    {
                        bico.DataMovimentoDesativacao = null;
                        bico.TurnoDesativacao = null;
                    }

                    // A null `COBERTURA_ID` clears the coverage link. Otherwise the short key is
                    // widened to int for the `Cobertura` stub.
                    bico.Cobertura = 
                        (Replicador.Field<short?>(dadosPF, "COBERTURA_ID") == null ? 
                        null : 
                        new Cobertura() { Id = Convert.ToInt32(Replicador.Field<short>(dadosPF, "COBERTURA_ID")) }
                    );
                }

                // This field and those below it are written in both modes. They are the only
                // nozzle fields changed when `apenasAlterarCamposNaoControladosPeloPAFECF` is set.
                bico.MudancaPreco = (Replicador.Field<string>(dadosPF, "SN_MUDANCA_PRECO") == "S");
                bico.CasasConversaoLitros = Replicador.Field<int?>(dadosPF, "CASAS_CONVERSAO_LTS");
                // A null position becomes 0 instead of staying null. For example, a null column
                // gives 0 and 4 gives 4.
                bico.AutomacaoPosicaoAbastecimento = (Replicador.Field<short?>(dadosPF, "ATM_POSICAO_ABASTECIMENTO") == null ? 0 : Convert.ToInt32(Replicador.Field<short>(dadosPF, "ATM_POSICAO_ABASTECIMENTO")));
                bico.AutomacaoCodigoLeitor = Replicador.Field<string>(dadosPF, "ATM_COD_LEITOR");
                bico.EncerranteAberturaLitros = Replicador.Field<decimal?>(dadosPF, "ENC_ABERTURA_LTS") == null ? null : (double?)Replicador.Field<decimal>(dadosPF, "ENC_ABERTURA_LTS");
                bico.EncerranteAberturaValor = Replicador.Field<decimal?>(dadosPF, "ENC_ABERTURA_VAL") == null ? null : (double?)Replicador.Field<decimal>(dadosPF, "ENC_ABERTURA_VAL");
                bico.PrecisaoEncerrante = Replicador.Field<string>(dadosPF, "PRECISAO_ENC");
                // Unlike the neighbouring decimal columns, this one is read as non-nullable
                // decimal, with no null check before the cast to double.
                bico.AutomacaoPulsos = (double)Replicador.Field<decimal>(dadosPF, "ATM_PULSOS");
                bico.AutomacaoBico = Replicador.Field<short?>(dadosPF, "ATM_BICO") == null ? null : (int?)Replicador.Field<short>(dadosPF, "ATM_BICO");
                bico.AutomacaoBomba = Replicador.Field<string>(dadosPF, "ATM_BOMBA");
                bico.TipoVenda = Replicador.Field<short?>(dadosPF, "TIPO_VENDA_ID") == null ? null : (int?)Replicador.Field<short>(dadosPF, "TIPO_VENDA_ID");

                // se não encontrou o bico
                if (!existeNoBanco)
                {
                    // A new nozzle is sent as an `Incluir` command and an existing one as
                    // `Atualizar`, matching `Save` and `Update` in the other handlers.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(
                        Sessao,
                        new ComandoBD(bico, TipoComandoBD.Incluir)
                    );
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(
                        Sessao,
                        new ComandoBD(bico, TipoComandoBD.Atualizar)
                    );
                }
            }

            Sessao.Flush();
        }

        private void processarVeiculo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria(typeof(Data.Veiculo));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            // Vehicles are looked up by their primary key, with the plate string passed as `id`.
            Veiculo veiculo = criteria.UniqueResult<Veiculo>();

            bool existeNoBanco = (veiculo != null);

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                if (existeNoBanco)
                {
                    Sessao.Delete(veiculo);
                }
            }
            else
            {
                veiculo = (veiculo == null ? new Veiculo() : veiculo);
                veiculo.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                // A vehicle always gets an owner: `PESSOA_ID` is read as non-nullable int, unlike
                // the nullable reads around it.
                veiculo.Pessoa = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                veiculo.UF = Replicador.Field<string>(dadosPF, "UF");
                veiculo.Marca = Replicador.Field<string>(dadosPF, "MARCA");
                veiculo.Ano = Replicador.Field<short?>(dadosPF, "ANO") == null ? null : (int?)Replicador.Field<short>(dadosPF, "ANO");
                veiculo.NumeroFrota = Replicador.Field<string>(dadosPF, "NUM_FROTA");

                // The mileage is read as a plain object because its column may arrive as a decimal
                // or as another boxed type.
                object oKM = Replicador.Field<object>(dadosPF, "ULTIMO_KM");
                if (oKM == null)
                {
                    veiculo.UltimaKilometragem = null;
                }
                else if (oKM is decimal)
                {
                    // The decimal-to-int cast drops the fraction. For example, 12345.9m becomes
                    // 12345.
                    veiculo.UltimaKilometragem = (int)((decimal)oKM);
                }
                else
                {
                    // This unboxing expects a boxed int. A value boxed as any other type makes the
                    // cast throw `InvalidCastException`.
                    veiculo.UltimaKilometragem = (int?)oKM;
                }

                veiculo.MensagemOperador = Replicador.Field<string>(dadosPF, "MENSAGEM_OPERADOR");
                veiculo.DataIncluido = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUIDO");
                veiculo.DataAlterado = Replicador.Field<DateTime?>(dadosPF, "DAT_ALTERADO");

                // se não encontrou o veículo
                if (!existeNoBanco)
                {
                    Sessao.Save(veiculo);
                }
                else
                {
                    Sessao.Update(veiculo);
                }
            }

            Sessao.Flush();
        }

        private void processarVeiculoTipoCombustivel(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria(typeof(VeiculoTipoCombustivel));

            // The key is composite, in the form "plate|fuelTypeId". For example, "ABC1234|3" gives
            // the plate "ABC1234" and the type 3. An `id` with no '|' makes `chave[1]` throw
            // `IndexOutOfRangeException`.
            string[] chave = id.Split('|');

            // The match uses the related entity, built with only its key, instead of a primary-key
            // `IdEq`, because this record is identified by the pair of vehicle and fuel type.
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("Veiculo", new Veiculo()
            {
                Placa = chave[0]
            }));

            criteria.Add(NHibernate.Criterion.Restrictions.Eq("TipoCombustivel", new TipoCombustivel()
            {
                Id = chave[1].ToInt32()
            }));
            VeiculoTipoCombustivel veiculoTipoCombustivel = criteria.UniqueResult<VeiculoTipoCombustivel>();

            bool existeNoBanco = (veiculoTipoCombustivel != null);

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                if (existeNoBanco)
                {
                    if (existeNoBanco)
                    {
                        Sessao.Delete(veiculoTipoCombustivel);
                    }
                }
            }
            else
            {
                // Both key parts are then overwritten from the row's `PLACA_ID` and
                // `TIPO_COMBUSTIVEL_ID` columns, not from `chave`.
                veiculoTipoCombustivel = (veiculoTipoCombustivel == null ? new VeiculoTipoCombustivel() : veiculoTipoCombustivel);
                veiculoTipoCombustivel.TipoCombustivel = new TipoCombustivel() { Id = Replicador.Field<int>(dadosPF, "TIPO_COMBUSTIVEL_ID") };
                veiculoTipoCombustivel.Capacidade = Replicador.Field<int?>(dadosPF, "CAPACIDADE");
                // Only "S" marks this as the vehicle's default fuel. Any other value, including
                // null, gives false.
                veiculoTipoCombustivel.CombustivelPadrao = (Replicador.Field<string>(dadosPF, "COMB_PADRAO") == "S" ? true : false);
                veiculoTipoCombustivel.Veiculo = new Veiculo() { Placa = Replicador.Field<string>(dadosPF, "PLACA_ID") };

                // se não encontrou o tipo de combustível do veículo
                if (!existeNoBanco)
                {
                    Sessao.Save(veiculoTipoCombustivel);
                }
                else
                {
                    Sessao.Update(veiculoTipoCombustivel);
                }
            }

            Sessao.Flush();
        }

        private void processarValorParametroVeiculo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria(typeof(ValorParametroVeiculo));

            // Same "plate|id" composite key as the fuel-type handler, here pairing the vehicle
            // with a `ParametroAtributoLogico` id.
            string[] chave = id.Split('|');

            criteria.Add(NHibernate.Criterion.Restrictions.Eq("Veiculo", new Veiculo()
            {
                Placa = chave[0]
            }));

            criteria.Add(NHibernate.Criterion.Restrictions.Eq("ParametroAtributoLogico", new ParametroAtributoLogico()
            {
                Id = chave[1].ToInt32()
            }));
            ValorParametroVeiculo valorParametroVeiculo = criteria.UniqueResult<ValorParametroVeiculo>();

            bool existeNoBanco = (valorParametroVeiculo != null);

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                // A cancel for a parameter value that is not stored returns at once, so this path
                // skips the final flush.
                if (!existeNoBanco)
                {
                    return;
                }

                Sessao.Delete(valorParametroVeiculo);
            }
            else
            {
                valorParametroVeiculo = (valorParametroVeiculo == null ? new ValorParametroVeiculo() : valorParametroVeiculo);
                // The key references are rebuilt from `PLACA_ID` and `PRM_ATR_LOGICO_ID` on every
                // upsert, including updates of a loaded record.
                valorParametroVeiculo.Veiculo = new Veiculo() { Placa = Replicador.Field<string>(dadosPF, "PLACA_ID") };
                valorParametroVeiculo.ParametroAtributoLogico = new ParametroAtributoLogico() { Id = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID") };
                valorParametroVeiculo.Valor = Replicador.Field<string>(dadosPF, "VALOR");

                // se não encontrou o valor do parâmetro
                if (!existeNoBanco)
                {
                    Sessao.Save(valorParametroVeiculo);
                }
                else
                {
                    Sessao.Update(valorParametroVeiculo);
                }
            }

            Sessao.Flush();
        }

        private void processarCodigoBarra(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria(typeof(CodigoBarra));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            CodigoBarra codigoBarra = criteria.UniqueResult<CodigoBarra>();

            bool existeNoBanco = (codigoBarra != null);

            if (tipo == TiposOperacaoReplicacao.Cancelar)
            {
                // As with parameter values, a cancel for a barcode that is not found returns
                // before the flush.
                if (!existeNoBanco)
                {
                    return;
                }

                Sessao.Delete(codigoBarra);
            }
            else
            {
                codigoBarra = (codigoBarra == null ? new CodigoBarra() : codigoBarra);
                codigoBarra.Id = Replicador.Field<int>(dadosPF, "CODBARRA_ID");
                // The owner link is optional: a null `PESSOA_ID` clears it, and otherwise a
                // `Pessoa` stub carries the id.
                codigoBarra.Pessoa = (Replicador.Field<int?>(dadosPF, "PESSOA_ID") == null ? null : new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") });
                // The vehicle link follows the same rule, with a null plate clearing it.
                codigoBarra.Veiculo = Replicador.Field<string>(dadosPF, "PLACA_ID") == null ? null : new Veiculo() {Placa = Replicador.Field<string>(dadosPF, "PLACA_ID")};
                // A null barcode text is stored as `String.Empty` rather than null.
                codigoBarra.Codigo = Replicador.Field<string>(dadosPF, "COD_BARRA") ?? String.Empty;

                // se não encontrou o código de barras
                if (!existeNoBanco)
                {
                    Sessao.Save(codigoBarra);
                }
                else
                {
                    Sessao.Update(codigoBarra);
                }
            }

            Sessao.Flush();
        }
    }
}
