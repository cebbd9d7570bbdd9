/*
 * Applies replicated rows to the local NHibernate session, with one private handler per entity
 * kind. Each handler looks the local record up by id. On an exclusion it deletes the record if
 * found; otherwise it fills a new or loaded entity from the DataRow columns through
 * Replicador.Field, then saves or updates it. Person-related entities go through
 * DAO.ExecutarComandoComTratamentoHashCodesPAFECF with a ComandoBD, while the rest use Sessao
 * directly. Three helpers keep a usage count on Aliquota rows keyed by percentage and ISS flag,
 * and the value-parameter handler queues person ids for a later credit recalculation.
 */
using System;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Métodos

        #region Métodos privados

        /// <summary>
        /// Looks up a stored rate with the same percentage and ISS flag. If one exists, its count
        /// of products and services goes up by one and it is merged back with SaveOrUpdateCopy. If
        /// none exists, the passed object itself is saved as a new row with count 1. Example: two
        /// products added at the same percentage and flag give a count of 1 after the first call
        /// and 2 after the second.
        /// </summary>
        private void atualizarAliquotaAposInclusaoProdutoServico(Aliquota aliquota)
        {
            Aliquota aliquotaExistente = obterAliquota(aliquota.Percentual, aliquota.ISS);
            if (aliquotaExistente != null)
            {
                aliquotaExistente.QtdProdutosServicos++;
                Sessao.SaveOrUpdateCopy(aliquotaExistente);
            }
            else
            {
                aliquota.QtdProdutosServicos = 1;
                Sessao.Save(aliquota);
            }
        }

        /// <summary>
        /// Mirror of the inclusion helper: when no stored rate matches the key, nothing happens.
        /// </summary>
        private void atualizarAliquotaAposExclusaoProdutoServico(Aliquota aliquota)
        {
            Aliquota aliquotaExistente = obterAliquota(aliquota.Percentual, aliquota.ISS);
            if (aliquotaExistente != null)
            {
                // Decrementing before the check means a rate used by a single product, count 1,
                // reaches 0 and is deleted instead of stored, so no row is left with zero users.
                aliquotaExistente.QtdProdutosServicos--;

                if (aliquotaExistente.QtdProdutosServicos > 0)
                {
                    Sessao.SaveOrUpdateCopy(aliquotaExistente);
                }
                else
                {
                    Sessao.Delete(aliquotaExistente);
                }
            }
        }

        /// <summary>
        /// Nothing changes when neither the percentage nor the ISS flag changed. Otherwise the old
        /// rate loses one user and the new rate gains one or is created with a count of 1. The old
        /// rate is deleted when its count drops to 0.
        /// </summary>
        private void atualizarAliquotaAposAlteracaoProdutoServico(Aliquota aliquotaAntiga, Aliquota aliquotaNova)
        {
            if (aliquotaNova.ISS == aliquotaAntiga.ISS && aliquotaNova.Percentual == aliquotaAntiga.Percentual)
                return;

            // The old rate is released before the new one is claimed. Because the early return
            // rules out identical keys, the two lookups use different percentage and ISS pairs.
            Aliquota aliquotaExistenteAnterior = obterAliquota(aliquotaAntiga.Percentual, aliquotaAntiga.ISS);
            if (aliquotaExistenteAnterior != null)
            {
                aliquotaExistenteAnterior.QtdProdutosServicos--;

                if (aliquotaExistenteAnterior.QtdProdutosServicos > 0)
                {
                    Sessao.SaveOrUpdateCopy(aliquotaExistenteAnterior);
                }
                else
                {
                    Sessao.Delete(aliquotaExistenteAnterior);
                }
            }

            Aliquota aliquotaExistenteNova = obterAliquota(aliquotaNova.Percentual, aliquotaNova.ISS);
            if (aliquotaExistenteNova != null)
            {
                aliquotaExistenteNova.QtdProdutosServicos++;
                Sessao.SaveOrUpdateCopy(aliquotaExistenteNova);
            }
            else
            {
                // As in the inclusion helper, the caller's aliquotaNova object becomes the
                // persistent row when no matching rate exists yet.
                aliquotaNova.QtdProdutosServicos = 1;
                Sessao.Save(aliquotaNova);
            }
        }

        /// <summary>
        /// The id string goes straight into IdEq, without the ToInt32 conversion used for
        /// GrupoPreco.
        /// </summary>
        private void processarPrazo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<Prazo>();
            crt.Add(Restrictions.IdEq(id));
            Prazo prazo = crt.UniqueResult<Prazo>();
            // Captured before the null is replaced, because from the next branch on prazo is never
            // null and could no longer tell an insert from an update.
            bool existia = (prazo != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    Sessao.Delete(prazo);
                }
            }
            else
            {
                prazo = prazo ?? new Prazo();
                // The key comes from the PRAZO_ID column, not from the id argument used for the
                // lookup.
                prazo.Id = Replicador.Field<int>(dadosPF, "PRAZO_ID");
                prazo.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                prazo.TipoFechamento = Replicador.Field<int>(dadosPF, "TIPO_FECHAMENTO");
                // DIA columns arrive as nullable short and are widened to int?, with null kept as
                // null. Example: DIA_1 = 15 gives Dia1 = 15. Each column is read twice, once for
                // the null test and once for the value.
                prazo.Dia1 = Replicador.Field<short?>(dadosPF, "DIA_1") == null ? (int?)null : (int)(short)Replicador.Field<short?>(dadosPF, "DIA_1");
                prazo.Dia2 = Replicador.Field<short?>(dadosPF, "DIA_2") == null ? (int?)null : (int)(short)Replicador.Field<short?>(dadosPF, "DIA_2");
                prazo.Dia3 = Replicador.Field<short?>(dadosPF, "DIA_3") == null ? (int?)null : (int)(short)Replicador.Field<short?>(dadosPF, "DIA_3");
                // Fechamento is true only when SN_FECHAMENTO equals 1. A null column becomes
                // (int?)null, which compares false, as does any other number.
                prazo.Fechamento = (Replicador.Field<short?>(dadosPF, "SN_FECHAMENTO") == null ? (int?)null : (int)(short)Replicador.Field<short?>(dadosPF, "SN_FECHAMENTO")) == 1;
                prazo.TipoPreco = Replicador.Field<string>(dadosPF, "TIPO_PRECO");
                // Read as object because the boxed type of this column depends on the data source,
                // and the branches below unbox it accordingly.
                Object idSubTipoPrazo = Replicador.Field<Object>(dadosPF, "SUB_TIPO_PRAZO_ID");

                //Verificando a qual ORM corresponde a fonte de dados
                if (idSubTipoPrazo == null)
                {
                    prazo.SubtipoPrazo = null;
                }
                else if (idSubTipoPrazo is short)
                {
                    // A boxed short has to be unboxed as short before widening. Casting it
                    // straight to int would throw InvalidCastException.
                    prazo.SubtipoPrazo = new SubtipoPrazo() { Id = (int)(short)idSubTipoPrazo };
                }
                else
                {
                    // Any boxed type other than int, a long for example, throws
                    // InvalidCastException here. The reference carries only the Id.
                    prazo.SubtipoPrazo = new SubtipoPrazo() { Id = (int)idSubTipoPrazo };
                }

                if (!existia)
                {
                    Sessao.Save(prazo);
                }
                else
                {
                    Sessao.Update(prazo);
                }
            }
            // Runs for both the delete and the save or update, so the change is sent to the
            // database before the handler returns.
            Sessao.Flush();
        }

        /// <summary>
        /// Unlike the other handlers, the id is converted with ToInt32 before IdEq. A non-numeric
        /// id therefore fails inside ToInt32.
        /// </summary>
        private void processarGrupoPreco(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<GrupoPreco>();
            crt.Add(Restrictions.IdEq(id.ToInt32()));
            GrupoPreco grupo = crt.UniqueResult<GrupoPreco>();
            bool existia = (grupo != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existia)
                {
                    // An exclusion of a group that is not stored returns here without reaching the
                    // Flush below.
                    return;
                }
                Sessao.Delete(grupo);
            }
            else
            {
                grupo = grupo ?? new GrupoPreco();
                grupo.Id = Replicador.Field<int>(dadosPF, "GRUPO_PRECO_ID");
                grupo.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                if (!existia)
                {
                    Sessao.Save(grupo);
                }
                else
                {
                    Sessao.Update(grupo);
                }
            }
            Sessao.Flush();
        }

        private void processarPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<Pessoa>();
            crt.Add(Restrictions.IdEq(id));
            Pessoa pessoa = crt.UniqueResult<Pessoa>();
            bool existia = (pessoa != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    // Deletes, inserts and updates of persons are wrapped in a ComandoBD carrying
                    // the command kind and sent through the DAO, instead of the direct Sessao
                    // calls used for Prazo or GrupoPreco.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoa, TipoComandoBD.Excluir));
                }
            }
            else
            {
                // The class code only picks the subtype when nothing is stored yet; an entity that
                // was already loaded keeps its type. Example: CLASSE "2" for a new id creates a
                // Fornecedor, but an existing Cliente with CLASSE "2" stays a Cliente. A null or
                // unknown code falls to default and creates a plain Pessoa.
                switch (Replicador.Field<string>(dadosPF, "CLASSE"))
                {
                    case "1":
                        pessoa = pessoa ?? new Cliente();
                        break;
                    case "2":
                        pessoa = pessoa ?? new Fornecedor();
                        break;
                    case "3":
                        pessoa = pessoa ?? new Funcionario();
                        break;
                    case "4":
                        pessoa = pessoa ?? new Conveniado();
                        break;
                    case "5":
                        pessoa = pessoa ?? new Transportador();
                        break;
                    default:
                        pessoa = pessoa ?? new Pessoa();
                        break;
                }

                //Atenção! Sempre que adicionar um novo atriuto aqui, implemente o mesmo no método SincronizadorRetaguarda.obterMapaDeDados
                pessoa.Id = Replicador.Field<int>(dadosPF, "PESSOA_ID");
                // Every value below comes from the row, so an update overwrites each of these
                // fields, including with nulls.
                pessoa.Codigo = Replicador.Field<int>(dadosPF, "CODIGO");
                pessoa.Nome = Replicador.Field<string>(dadosPF, "NOME");
                pessoa.TipoPessoa = Replicador.Field<string>(dadosPF, "TIPO_PESSOA");
                pessoa.NumeroCPFCNPJ = Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ");
                pessoa.NumeroRGIE = Replicador.Field<string>(dadosPF, "NUM_RG");
                // Comparing short? with 1 yields false for null, so only the exact value 1 sets
                // ContribuinteICMS, and the same holds for Ativo below.
                pessoa.ContribuinteICMS = Replicador.Field<short?>(dadosPF, "CONTRIBUINTE_ICMS") == 1;
                // The Prazo reference is a stub holding only the Id, created only when PRAZO_ID is
                // not null; otherwise the reference is cleared.
                pessoa.Prazo = Replicador.Field<int?>(dadosPF, "PRAZO_ID") == null ? null : new Prazo { Id = Replicador.Field<int>(dadosPF, "PRAZO_ID") };

                //Em Julho/2019 o atributo fGrupoPreco que fica em Pessoa da Mercurio foi descontinuado.
                //O Ideal seria remover do código e das configurações de sincronização, mas não tenho
                //certeza que isso poderia impactar em outra funcionalidade no Caixa ou na Retaguarda,
                //assim apenas irei impedir que ele volte para a Pessoa na sincronização caso a Mercurio 
                //já tenha sido atualizada
                if (!SQLUtil.VerificarExistenciaTabelaPFWin("GRUPO_PRECO_PESSOA"))
                {
                    // When the GRUPO_PRECO_PESSOA table exists, this assignment is skipped and the
                    // GrupoPreco held by the entity is left as it was.
                    pessoa.GrupoPreco = Replicador.Field<int?>(dadosPF, "GRUPO_PRECO_ID") == null ? null : new GrupoPreco { Id = Replicador.Field<int>(dadosPF, "GRUPO_PRECO_ID") };
                }

                pessoa.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == 1;
                pessoa.Observacao = Replicador.Field<string>(dadosPF, "OBS");
                pessoa.MensagemOperador = Replicador.Field<string>(dadosPF, "MENSAGEM_OPERADOR");
                pessoa.DataIncluido = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUIDO");
                pessoa.DataAlterado = Replicador.Field<DateTime?>(dadosPF, "DAT_ALTERADO");

                // A null int? compared with > 0 is false. So null, 0 or a negative value gives
                // Restricao false. Example: 3 gives true.
                if (Replicador.Field<int?>(dadosPF, "RESTRICAO_PESSOA") > 0)
                {
                    pessoa.Restricao = true;
                }
                else
                {
                    pessoa.Restricao = false;
                }

                if (!existia)
                {
                    // The choice between Inserir and Atualizar rests on the lookup result, not on
                    // the operation type received.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoa, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoa, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        private void processarPessoaFisica(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<PessoaFisica>();
            crt.Add(Restrictions.IdEq(id));
            PessoaFisica pessoaFisica = crt.UniqueResult<PessoaFisica>();
            bool existia = (pessoaFisica != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoaFisica, TipoComandoBD.Excluir));
                }
            }
            else
            {
                pessoaFisica = pessoaFisica ?? new PessoaFisica();

                //Atenção! Sempre que adicionar um novo atriuto aqui, implemente o mesmo no método SincronizadorRetaguarda.obterMapaDeDados
                pessoaFisica.Id = Replicador.Field<int>(dadosPF, "PESSOA_ID");
                // Id and the Pessoa reference both come from PESSOA_ID, so the record shares its
                // key with the person row. The Pessoa object is a stub with only the Id set.
                pessoaFisica.Pessoa = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                pessoaFisica.Sexo = Replicador.Field<string>(dadosPF, "SEXO");
                pessoaFisica.DataNascimento = Replicador.Field<DateTime?>(dadosPF, "DAT_NASCIMENTO");
                // The photo bytes are assigned as read, with null clearing it.
                pessoaFisica.Foto = Replicador.Field<byte[]>(dadosPF, "FOTO");

                if (!existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoaFisica, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoaFisica, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        private void processarPessoaJuridica(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<PessoaJuridica>();
            crt.Add(Restrictions.IdEq(id));
            PessoaJuridica pessoaJuridica = crt.UniqueResult<PessoaJuridica>();
            bool existia = (pessoaJuridica != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoaJuridica, TipoComandoBD.Excluir));
                }
            }
            else
            {
                pessoaJuridica = pessoaJuridica ?? new PessoaJuridica();

                //Atenção! Sempre que adicionar um novo atriuto aqui, implemente o mesmo no método SincronizadorRetaguarda.obterMapaDeDados
                pessoaJuridica.Id = Replicador.Field<int>(dadosPF, "PESSOA_ID");
                // Same shared-key pattern as PessoaFisica: Id and the Pessoa stub both take
                // PESSOA_ID.
                pessoaJuridica.Pessoa = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                pessoaJuridica.NumeroIM = Replicador.Field<string>(dadosPF, "NUM_IM");
                pessoaJuridica.NomeFantasia = Replicador.Field<string>(dadosPF, "NOM_FANTASIA");
                pessoaJuridica.DataFundacao = Replicador.Field<DateTime?>(dadosPF, "DAT_FUNDACAO");
                pessoaJuridica.Porte = Replicador.Field<string>(dadosPF, "PORTE");

                if (!existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoaJuridica, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(pessoaJuridica, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        private void processarFuncionario(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<Funcionario>();
            crt.Add(Restrictions.IdEq(id));
            Funcionario funcionario = crt.UniqueResult<Funcionario>();
            bool existia = (funcionario != null);
            // An inclusion for a stored employee is relabelled as an alteration. In the code that
            // follows, only the Exclusao check reads tipo again.
            if (existia && tipo == TiposOperacaoReplicacao.Inclusao)
            {
                tipo = TiposOperacaoReplicacao.Alteracao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(funcionario, TipoComandoBD.Excluir));
                }
            }
            else
            {
                // Only a stored employee is updated. An inclusion or alteration for an id with no
                // stored row writes nothing and only flushes.
                if (existia) // Só pode atualizar registros incluídos pela inicial. Se o funcionario ainda nao existe, nao é possivel existir pedidos ja feitos por ele.
                {
                    funcionario = funcionario ?? new Funcionario();
                    funcionario.DataAdmissao = Replicador.Field<DateTime?>(dadosPF, "DAT_ADMISSAO");
                    funcionario.DataSaida = Replicador.Field<DateTime?>(dadosPF, "DAT_SAIDA");
                    funcionario.Cargo = Replicador.Field<string>(dadosPF, "CARGO");
                    funcionario.Funcao = Replicador.Field<string>(dadosPF, "FUNCAO");
                    funcionario.SenhaVenda = Replicador.Field<string>(dadosPF, "SENHA_VENDA");
                    // Turno and PDV number are kept as short? exactly as read, without widening.
                    funcionario.Turno = Replicador.Field<short?>(dadosPF, "TURNO_ID");
                    funcionario.NumeroPDVTransferencia = Replicador.Field<short?>(dadosPF, "PDV_ID");
                    funcionario.NivelAcesso = Replicador.Field<string>(dadosPF, "NIVEL_ACESSO");

                    // Only the employee-specific fields set above are assigned here; the base
                    // person data comes from processarPessoa.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(funcionario, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        private void processarConveniado(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<Conveniado>();
            crt.Add(Restrictions.IdEq(id));
            Conveniado conveniado = crt.UniqueResult<Conveniado>();
            bool existia = (conveniado != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(conveniado, TipoComandoBD.Excluir));
                }
            }
            else
            {
                conveniado = conveniado ?? new Conveniado();

                //Atenção! Sempre que adicionar um novo atriuto aqui, implemente o mesmo no método SincronizadorRetaguarda.obterMapaDeDados
                conveniado.Conveniador = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "CONVENIADOR_PESSOA_ID") };
                conveniado.Matricula = Replicador.Field<string>(dadosPF, "MATRICULA");

                if (!existia)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(conveniado, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(conveniado, TipoComandoBD.Atualizar));
                }
            }
            Sessao.Flush();
        }

        private void processarParametroAtributoLogico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<ParametroAtributoLogico>();
            crt.Add(Restrictions.IdEq(id));
            ParametroAtributoLogico parametro = crt.UniqueResult<ParametroAtributoLogico>();
            bool existia = (parametro != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    Sessao.Delete(parametro);
                }
            }
            else
            {
                parametro = parametro ?? new ParametroAtributoLogico();
                parametro.Id = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID");
                parametro.Descricao = Replicador.Field<string>(dadosPF, "NOM_PRM");
                // TIPO_ENTIDADE is read as a string and converted with ToInt32. TipoClassePessoa
                // and Ordem are read as non-nullable short.
                parametro.TipoEntidade = Replicador.Field<string>(dadosPF, "TIPO_ENTIDADE").ToInt32();
                parametro.TipoClassePessoa = Replicador.Field<short>(dadosPF, "TIPO_CLASSE_PESSOA");
                parametro.TipoDado = Replicador.Field<string>(dadosPF, "TIPO_DADO");
                parametro.ValorPadrao = Replicador.Field<string>(dadosPF, "VALOR_PADRAO");
                parametro.Ordem = Replicador.Field<short>(dadosPF, "ORDEM");

                if (!existia)
                {
                    Sessao.Save(parametro);
                }
                else
                {
                    Sessao.Update(parametro);
                }
            }
            Sessao.Flush();
        }

        private void processarValorParametroPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crt = Sessao.CreateCriteria<ValorParametroPessoa>();
            // The id is a composite key of the form person|parameter. Example: "120|8" gives
            // Pessoa 120 and parameter 8. A key without '|' leaves a single element, and reading
            // p[1] throws IndexOutOfRangeException.
            string[] chaves = id.Split('|');
            var p = chaves;
            // The filters compare association properties against stub objects that carry only an
            // Id.
            crt.Add(Expression.Eq("Pessoa", new Pessoa() { Id = p[0].ToInt32() }));         // O ICriterion tá complicado de fazer aqui, porque OP√ï2s a clsss composite key gerada pelo NHbernate 
            crt.Add(Expression.Eq("ParametroAtributoLogico", new ParametroAtributoLogico() { Id = p[1].ToInt32() }));

            ValorParametroPessoa valorParametroPessoa = crt.UniqueResult<ValorParametroPessoa>();
            bool existia = (valorParametroPessoa != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existia)
                {
                    return;
                }
                Sessao.Delete(valorParametroPessoa);
            }
            else
            {
                valorParametroPessoa = valorParametroPessoa ?? new ValorParametroPessoa();
                // The Pessoa stub is built from the PESSOA_ID column, not from the first part of
                // the key.
                valorParametroPessoa.Pessoa = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                valorParametroPessoa.Valor = Replicador.Field<string>(dadosPF, "VALOR");

                // O NHibernate na hora que tenta SALVAR ESSE objeto vai dar erro, pois na hora que tá montando a query pra 
                // salvar, o objeto ParametroAtributoLogico tá com campo nulls (pois os dados não vieram na junç o do select do sincronismo FDB pro SQLite
                int idPAL = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID");

                ICriteria crtValorParametroPessoa = Sessao.CreateCriteria<ParametroAtributoLogico>();
                crtValorParametroPessoa.Add(Restrictions.IdEq(idPAL));
                // A stored parameter found here is used as a loaded entity, so the value row
                // references a complete object rather than a stub.
                ParametroAtributoLogico parametroAtributoLogico = crtValorParametroPessoa.UniqueResult<ParametroAtributoLogico>();

                // Se o Parâmetro ainda não existir na base do caixa, porque quando o PAL foi criado, não é insrido seu respectivo Valor Pessoa nas configurações do aplicativo
                if (parametroAtributoLogico == null)
                {
                    // Insere manualmente na base do caixa o PAL. Com isto, já fica disponível aqui na varável do Método para ser inserido no Vinculo abaixooooo
                    replicarItemAvulsoDeRetaguardaParaCaixa(@"PRM_ATR_LOGICO", idPAL.ToString());

                    //Atribuindo novamente o valor para a variável criterion
                    parametroAtributoLogico = crtValorParametroPessoa.UniqueResult<ParametroAtributoLogico>();

                    // Em último caso, se mesmo assim ainda não existir o Parâmetro no Caixa, lança uma Exceção
                    if (parametroAtributoLogico == null)
                    {
                        // Thrown before Save or Update, so no value row is written for this key.
                        throw new Exception("Não foi encontrado no PFWin o Parâmetro Lógico com ID = " + idPAL.ToString());
                    }
                }

                // Assigned after the lookup and the possible replication, so it is non-null at
                // this point.
                valorParametroPessoa.ParametroAtributoLogico = parametroAtributoLogico;

                if (!existia)
                {
                    Sessao.Save(valorParametroPessoa);
                }
                else
                {
                    Sessao.Update(valorParametroPessoa);
                }
            }
            // This flush also runs for exclusions, but not for the early return of a missing
            // record.
            Sessao.Flush();

            //Atualiza a lista de clientes que terão o saldo do crédito e o Limite de Crédito recalculados ao final da replicação.
            //Na realidade este deveria ser feito sempre que o limite de crédito sofre alteração, seja no PFWin ou na Retaguarda, 
            //mas na prática de implantações já realizadas, o PFWin é sempre atualizado durante a replicação inicial, sendo assim o 
            //suficiente por enquanto, porém pode ser necessária tratar melhor este ponto no futuro.

            // Verificarei se o registro replicado se refere a um dos parâmetros de caixa de posição de crédito abaixo:
            // 6-CPF/CNPJ Desconsidera Limite- LIMITE_DESCONSIDERA_CPFCNPJ
            // 8-Habilitar Crédito - HABILITAR_CLIENTE_CREDITO
            // 20-Nome Fantasia Considera Limite - LIMITE_CONSIDERA_NOMEFANTASIA
            // 67-Percentual Limite Crédito - PERCENTUAL_LIMITE_CREDITO
            // 71-Descontar Do Limite Disponi - DESCONTAR_LIMITE_DISPONIVEL

            if (!Replicador.ProcessandoReplicacaoInicial
                && valorParametroPessoa != null
                && valorParametroPessoa.ParametroAtributoLogico != null)
            {
                // Also runs after an exclusion, because valorParametroPessoa still holds the
                // deleted object after Sessao.Delete. During initial replication, nothing is
                // queued.
                if (valorParametroPessoa.ParametroAtributoLogico.Id == 6
                    || valorParametroPessoa.ParametroAtributoLogico.Id == 8
                    || valorParametroPessoa.ParametroAtributoLogico.Id == 20
                    || valorParametroPessoa.ParametroAtributoLogico.Id == 67
                    || valorParametroPessoa.ParametroAtributoLogico.Id == 71)
                {
                    // The Contains check keeps each person id at most once. Example: changes to
                    // parameters 8 and 67 for person 120 queue 120 a single time.
                    if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(valorParametroPessoa.Pessoa.Id))
                    {
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(valorParametroPessoa.Pessoa.Id);
                    }
                }
            }
        }

        private void processarTipoTanque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The id string is passed to IdEq as received, as for Prazo and the person entities.
            ICriteria crt = Sessao.CreateCriteria<TipoTanque>();
            crt.Add(Restrictions.IdEq(id));
            TipoTanque tipoTanque = crt.UniqueResult<TipoTanque>();
            bool existia = (tipoTanque != null);

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (existia)
                {
                    Sessao.Delete(tipoTanque);
                }
            }
            else
            {
                tipoTanque = tipoTanque ?? new TipoTanque();
                // The key is read as short, and CAPACIDADE as decimal converted to double for
                // Capacidade.
                tipoTanque.Id = Replicador.Field<short>(dadosPF, "TIPO_TANQUE_ID");
                tipoTanque.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                tipoTanque.Capacidade = (double)Replicador.Field<decimal>(dadosPF, "CAPACIDADE");

                if (!existia)
                {
                    Sessao.Save(tipoTanque);
                }
                else
                {
                    Sessao.Update(tipoTanque);
                }
            }
            // Sends the delete or the save or update to the database before the handler returns.
            Sessao.Flush();
        }

        private void processarLeituraTipoTanque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
        }
        #endregion

        #endregion


    }
}
