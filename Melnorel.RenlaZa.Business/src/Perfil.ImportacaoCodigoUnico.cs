/*
 * Imports an encrypted settings backup and lets the user map current terminals that have no entry
 * in it, then hands the configuration and mappings to Sistema.ImportarConfiguracao. It also
 * reloads generic, fuel and nozzle profiles into memory through LeituraPerfis. Right after each
 * reload it applies version migrations to profiles queued in the shared static list
 * listaPerfisParaCompatibilizar, and reloads once more when a value was saved. It builds dotted
 * profile and group codes by walking up the group hierarchy, optionally inserting an entity id at
 * a chosen level. It also picks the default fiscal document type from the most recent finalized
 * sale, or from the state default when no sale decides it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using System.IO;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Define a classe de negócios dos perfis de usuário.
    /// </summary>
    public partial class Perfil
    {
        /// <summary>
        /// Representa a lista que mantém as configurações que precisarão ser compatibilizadas entre os perfis.
        /// </summary>
        private static IList<PerfilLogico> listaPerfisParaCompatibilizar = new List<PerfilLogico>();

        /// <summary>
        /// Representa a lista que mantém as mensagens de inconsistência das validações ao longo da importação do arquivo.
        /// </summary>
        public static IList<string> MensagensValidacaoParametros = new List<string>();

        #region Importação das configurações a partir de arquivo exportado
        
        /// <summary>
        /// Realiza a atualização dos perfis com base no arquivo informado, importado do backup feito previamente.
        /// </summary>
        /// <param name="fileName">Caminho do arquivo do backup de perfis a ser importado.</param>
        /// <param name="json">Conteúdo do arquivo em Json.</param>
        public static bool ImportarParametrizacaoArquivo(string fileName, string json)
        {
            // Returns false only when the backup cannot be read or decrypted. Otherwise it
            // collects the user's terminal mappings and returns whatever
            // Sistema.ImportarConfiguracao reports, even when the user cancelled every mapping
            // dialog.
            ConfiguracaoCFWin configuracao;
            IDictionary<int, IList<Data.PDV>> mapeamentoPDS;
            IDictionary<int, IList<PDA>> mapeamentoPDA;
            string arquivoDescriptografado;

            try
            {
                arquivoDescriptografado = null;

                // When json is given, fileName is never read; when json is null, the file content
                // is decrypted with the same key instead.
                if (json == null)
                {
                    arquivoDescriptografado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, File.ReadAllText(fileName));
                }
                else arquivoDescriptografado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, json);

                // Any failure while reading, decrypting or deserializing ends here. It is logged,
                // the user is told nothing changed, the previous theme is restored and the import
                // stops before any data is touched.
                configuracao = Util.ToObjectFromJson<ConfiguracaoCFWin>(arquivoDescriptografado);
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Erro, Util.GetExceptionDetails(e));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na leitura do arquivo de importação. Nenhuma informação foi alterada.");
                Util.CarregarTemaAntigo();
                return false;
            }

            // Each key is the id of a terminal configured in the file, and its value is the list
            // of current terminals that should receive that configuration. Empty dictionaries mean
            // no remapping.
            mapeamentoPDS = new Dictionary<int, IList<Data.PDV>>();
            mapeamentoPDA = new Dictionary<int, IList<PDA>>();

            #region Coleta do PDS e do PDA para o mapeamento
            //Verifica of PDVs e PDAs correspondentes entre os dois ambientes.
            if (!Util.IsNullOrEmpty(configuracao.ValoresPerfilGenerico))
            {
                IList<Data.PDV> pdvsAmbienteAtual = DAO.RecuperarLista<Data.PDV>();
                IList<PDA> pdasAmbienteAtual = DAO.RecuperarLista<PDA>();

                // Grouping by terminal id yields the distinct ids that have values in the file.
                // For example, values with PDV ids 3, 1, 3 give the keys 3 and 1, which become 1,
                // 3 after sorting.
                IEnumerable<IGrouping<int, ValorPerfil>> pdvsUtilizadosArquivoImportado = configuracao.ValoresPerfilGenerico.Where(v => v.PDV != null).GroupBy(v => v.PDV.Id);
                IEnumerable<IGrouping<int, ValorPerfil>> pdasUtilizadosArquivoImportado = configuracao.ValoresPerfilGenerico.Where(v => v.PDA != null).GroupBy(v => v.PDA.Id);

                // ToList produces a List<int>, which is why the casts to List<int> for sorting
                // below succeed; sorting makes the options appear in ascending id order.
                IList<int> idsPDVsUtilizados = pdvsUtilizadosArquivoImportado.Select(k => k.Key).ToList();
                IList<int> idsPDAsUtilizados = pdasUtilizadosArquivoImportado.Select(y => y.Key).ToList();

                ((List<int>)idsPDVsUtilizados).Sort();
                ((List<int>)idsPDAsUtilizados).Sort();

                // When the file has no PDV-bound values, no PDV dialog is shown and every current
                // PDV is left to the import as is.
                if (!Util.IsNullOrEmpty(idsPDVsUtilizados))
                {
                    // Collects the current PDVs whose id has no values in the file; these are the
                    // ones the user must map.
                    IList<Data.PDV> pdvsNaoExistentes = new List<Data.PDV>();

                    if (!Util.IsNullOrEmpty(pdvsAmbienteAtual))
                    {
                        //Loop para cada PDV encontrado na lista atual.
                        foreach (Data.PDV pdvAmbienteAtual in pdvsAmbienteAtual)
                        {
                            //Verifica se o PDV do loop atual se insere na lista do arquivo importado.
                            if (idsPDVsUtilizados.Contains(pdvAmbienteAtual.Id))
                            {
                                continue;
                            }
                            else pdvsNaoExistentes.Add(pdvAmbienteAtual);
                        }
                    }

                    //Verifica se existem PDVs pendentes de mapeamento.
                    if (pdvsNaoExistentes.Count > 0)
                    {
                        // The options offered are the file's own PDV ids, not current PDVs, so the
                        // chosen id names the configuration to copy.
                        List<ItemListaOpcoes> listaOpcoes = new List<ItemListaOpcoes>();
                        foreach (int idPDSUtilizadoArquivoImportado in idsPDVsUtilizados)
                            listaOpcoes.Add(new ItemListaOpcoes(idPDSUtilizadoArquivoImportado, "PDV " + idPDSUtilizadoArquivoImportado));

                        IList<string> descricoesPDVsNaoExistentes = new List<string>();
                        foreach (Data.PDV pdv in pdvsNaoExistentes)
                            descricoesPDVsNaoExistentes.Add(pdv.Descricao);

                        // A single dialog covers all unmapped PDVs, so one chosen configuration is
                        // applied to every one of them. The "(s)" suffix pluralises the message
                        // only when more than one PDV is missing.
                        RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(
                                "Importação",
                                listaOpcoes,
                                true,
                                false,
                                string.Format("Não há no arquivo importado configuração para o{0} seguinte{0} PDV{0}:\r\n\r\n{1}\r\n\r\nSelecione abaixo qual configuração de PDV existente no arquivo importado\r\ndeverá ser utilizada para configurar o{0} PDV{0} acima.\r\n\r\nATENÇÃO! Ao cancelar, a importação será realizada, porém a configuração \r\ndo{0} PDV{0} acima não será alterada.",
                                descricoesPDVsNaoExistentes.Count > 1 ? "(s)" : "",
                                string.Join("\r\n", descricoesPDVsNaoExistentes)));

                        // Only Ok records a mapping; on cancel the import still runs and the
                        // unmapped PDVs keep their current configuration, as the message warns.
                        if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            mapeamentoPDS.Add(((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id, pdvsNaoExistentes);
                    }
                }

                // PDAs follow the same steps as PDVs: find current PDAs absent from the file,
                // offer the file's PDA ids, and apply one choice to all of them.
                if (!Util.IsNullOrEmpty(idsPDAsUtilizados))
                {
                    IList<PDA> pdasNaoExistentes = new List<PDA>();

                    if (!Util.IsNullOrEmpty(pdasAmbienteAtual))
                    {
                        //Loop para cada PDA encontrado na lista atual.
                        foreach (PDA pdaAmbienteAtual in pdasAmbienteAtual)
                        {
                            //Verifica se o PDA do loop atual se insere na lista do arquivo importado.
                            if (idsPDAsUtilizados.Contains(pdaAmbienteAtual.Id)) continue;
                            else pdasNaoExistentes.Add(pdaAmbienteAtual);
                        }
                    }

                    //Verifica se existem PDAs pendentes de mapeamento.
                    if (pdasNaoExistentes.Count > 0)
                    {
                        List<ItemListaOpcoes> listaOpcoes = new List<ItemListaOpcoes>();
                        foreach (int idPDAUtilizadoArquivoImportado in idsPDAsUtilizados)
                            listaOpcoes.Add(new ItemListaOpcoes(idPDAUtilizadoArquivoImportado, "PDA " + idPDAUtilizadoArquivoImportado));

                        IList<string> descricoesPDAsNaoExistentes = new List<string>();
                        foreach (PDA pda in pdasNaoExistentes)
                            descricoesPDAsNaoExistentes.Add(pda.Descricao);

                        RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(
                                "Importação",
                                listaOpcoes,
                                true,
                                false,
                                string.Format("Não há no arquivo importado configuração para o{0} seguinte{0} PDA{0}:\r\n\r\n{1}\r\n\r\nSelecione abaixo qual configuração de PDA existente no arquivo importado\r\ndeverá ser utilizada para configurar o{0} PDA{0} acima.\r\n\r\nATENÇÃO! Ao cancelar, a importação será realizada, porém a configuração \r\ndo{0} PDA{0} acima não será alterada.",
                                descricoesPDAsNaoExistentes.Count > 1 ? "(s)" : "",
                                string.Join("\r\n", descricoesPDAsNaoExistentes)));

                        // The chosen PDA id becomes the key, and all PDAs missing from the file
                        // share that one source configuration.
                        if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            mapeamentoPDA.Add(((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id, pdasNaoExistentes);
                    }
                }
            }
            #endregion

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Realizando importação");
            // The configuration and both mappings are passed together, so the mappings only take
            // effect through this call.
            return Sistema.ImportarConfiguracao(configuracao, mapeamentoPDS, mapeamentoPDA);
        }

        #endregion
        
        /// <summary>
        /// Obtém/recarrega todos os perfis configurados e carrega suas informações na memória.
        /// </summary>
        public static void RecarregarConteudoPerfisMemoria()
        {
            // Uses the terminal number currently set in Sistema.
            RecarregarConteudoPerfisMemoria(Sistema.NumeroTerminal);
        }

        /// <summary>
        /// Obtém/recarrega todos os perfis configurados e carrega suas informações na memória.
        /// </summary>
        /// <param name="numeroTerminal">
        /// <para>Número do terminal físico.</para>
        /// <para>Deve-se informar 1 para o terminal principal ou 2 para o secundário</para>
        /// </param>
        public static void RecarregarConteudoPerfisMemoria( short numeroTerminal)
        {
            // Passing 0 selects the principal database connection.
            RecarregarConteudoPerfisMemoria(numeroTerminal, 0);
        }

        /// <summary>
        /// Obtém/recarrega todos os perfis configurados e carrega suas informações na memória.
        /// </summary>
        /// <param name="numeroTerminal">
        /// <para>Número do terminal físico.</para>
        /// <para>Deve-se informar 1 para o terminal principal ou 2 para o secundário</para>
        /// </param>
        /// <param name="idConexaoBancoDados">
        /// <para>Identificador da conexão com o banco da requisição atual, pode ser 1,2 ou 3 -->= 0 para usar a principal</para>
        /// <para>Caso a conexão informada não seja encontrada será utilizada a primeira disponível</para>
        /// </param>
        public static void RecarregarConteudoPerfisMemoria( short numeroTerminal, int idConexaoBancoDados)
        {
            // Loads the generic profiles for the given terminal together with the fuel and nozzle
            // profiles. Migrations run only after the load, so they see the freshly loaded values
            // through LeituraPerfis. The profile cache is one for the whole process, so threads
            // that reload it at the same moment (the POS Wi-Fi terminal controllers) take turns.
            lock (lockRecarregarPerfis)
            {
                LeituraPerfis.CarregarPerfis(ObterListaPerfilGenerico(numeroTerminal), ObterListaPerfilCombustivel(), ObterListaPerfilBico(), idConexaoBancoDados);
                compatibilizarPerfis();
            }
        }

        private static readonly object lockRecarregarPerfis = new object();

        /// <summary>
        /// Adiciona o perfil informado à lista de perfis a compatibilizar, quando for o caso.
        /// </summary>
        private static void adicionarEmListaPerfisParaCompatibilizar(PerfilLogico perfil, bool perfilExisteBD)
        {
            // Only three profiles can be queued. QtdeEmissoesVendaNaoFiscal is queued until its
            // system flag is "1". CancelarTefsAutomaticamente is queued only when it does not yet
            // exist in the database. IgnorarUfOs is queued only when it exists and its flag is not
            // "1". Any other profile id is ignored.
            switch ((PerfisLogicos)perfil.Id)
            {
                case PerfisLogicos.QtdeEmissoesVendaNaoFiscal:
                    if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.CompatibilizarPerfilEmissaoVendaNaoFiscal) != "1")
                        listaPerfisParaCompatibilizar.Add(perfil);
                    break;
                case PerfisLogicos.CancelarTefsAutomaticamente:
                    if (!perfilExisteBD)
                        listaPerfisParaCompatibilizar.Add(perfil);
                    break;
                case PerfisLogicos.IgnorarUfOs:
                    if (perfilExisteBD && Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.CompatibilizarPerfilIgnorarUFs) != "1")
                        listaPerfisParaCompatibilizar.Add(perfil);
                    break;
            }
        }

        /// <summary>
        /// Verifica configurações que devam ser compatibilizadas na mudança da versão e as compatibiliza.
        /// </summary>
        private static void compatibilizarPerfis()
        {
            // Set whenever a value is saved, so the profiles are reloaded only when something
            // actually changed.
            bool recarregarPerfisMemoria = false;
            ValorPerfil valorPerfil = null;

            // An empty queue returns at once, which also ends the nested call made by the reload
            // at the bottom.
            if (Util.IsNullOrEmpty(listaPerfisParaCompatibilizar))
                return;

            foreach (PerfilLogico perfil in listaPerfisParaCompatibilizar)
            {
                // The group is fetched again from the database before the terminal-link check uses
                // the profile.
                perfil.GrupoPerfil = DAO.RecuperarUnico<GrupoPerfil>(perfil.GrupoPerfil.Id);

                // A profile that is not bound to a terminal has a single generic value and is
                // migrated once; a terminal-bound profile is migrated for every PDV.
                if (!verificarSePerfilEhVinculadoATerminal(perfil))
                {
                    switch ((PerfisLogicos)perfil.Id)
                    {
                        case PerfisLogicos.QtdeEmissoesVendaNaoFiscal:
                            // The old yes/no value maps to a count: "s" in any letter case becomes
                            // "2", and anything else becomes "0". The flag saved afterwards stops
                            // this profile from being queued again.
                            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QtdeEmissoesVendaNaoFiscal).ToLower() == "s")
                                AtualizarValorPerfil(PerfisLogicos.QtdeEmissoesVendaNaoFiscal, 0, "2");
                            else
                                AtualizarValorPerfil(PerfisLogicos.QtdeEmissoesVendaNaoFiscal, 0, "0");

                            recarregarPerfisMemoria = true;

                            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.CompatibilizarPerfilEmissaoVendaNaoFiscal, "1");

                            break;
                    }
                }
                else
                {
                    // Terminal-bound migrations run for every registered PDV, each with its own
                    // stored value.
                    foreach (Data.PDV pdv in PDV.RecuperarTodos())
                    {
                        switch ((PerfisLogicos)perfil.Id)
                        {
                            case PerfisLogicos.CancelarTefsAutomaticamente:
                                // A PDV gets CancelarTefsAutomaticamente = "1" only when its
                                // ValidacaoTEFsAguardandoConfirmacao is a positive number and it
                                // has no value of its own yet. For example, a PDV with "2" and no
                                // existing value gets a new value "1"; an existing value is never
                                // overwritten.
                                valorPerfil = RecuperarValorPerfilPDV(PerfisLogicos.ValidacaoTEFsAguardandoConfirmacao, pdv.Id);
                                if (valorPerfil != null && valorPerfil.Valor != null && Util.ToInt32(valorPerfil.Valor) > 0)
                                {
                                    valorPerfil = RecuperarValorPerfilPDV(PerfisLogicos.CancelarTefsAutomaticamente, pdv.Id);
                                    if (valorPerfil == null)
                                    {
                                        valorPerfil = new ValorPerfil()
                                        {
                                            PDV = pdv,
                                            PDA = null,
                                            PerfilGenerico = perfil as PerfilGenerico,
                                            Valor = "1"
                                        };

                                        DAO.Salvar(valorPerfil);

                                        recarregarPerfisMemoria = true;
                                    }
                                }
                                break;
                            case PerfisLogicos.IgnorarUfOs:
                                // A positive stored value is rewritten: 3 becomes "1" and any
                                // other positive number becomes "0". Null or zero values stay
                                // untouched. The flag is registered on every PDV pass, each time
                                // with "1".
                                valorPerfil = RecuperarValorPerfilPDV((PerfisLogicos)perfil.Id, pdv.Id);
                                if (valorPerfil != null && valorPerfil.Valor != null && Util.ToInt32(valorPerfil.Valor) > 0)
                                {
                                    if (Util.ToInt32(valorPerfil.Valor) == 3)
                                        valorPerfil.Valor = "1";
                                    else valorPerfil.Valor = "0";

                                    DAO.Salvar(valorPerfil);

                                    recarregarPerfisMemoria = true;
                                }

                                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.CompatibilizarPerfilIgnorarUFs, "1");

                                break;
                        }
                    }
                }
            }

            // The queue is emptied before the reload so that the nested compatibilizarPerfis call
            // does not process the same profiles again.
            listaPerfisParaCompatibilizar.Clear();

            // The reload brings the saved values into memory; it calls this method again, which
            // returns early unless something new was queued.
            if (recarregarPerfisMemoria)
                RecarregarConteudoPerfisMemoria();
        }

        #region Código Único
        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um perfil.
        /// </summary>
        /// <param name="perfil"></param>
        /// <returns>Retorna um código em forma de string contendo o ID do grupo,espaço e a ordem do perfil no grupo</returns>
        public static string ObterCodigoUnicoPerfil(PerfisLogicos perfil)
        {
            // Keeps the loaded profile in the session.
            return ObterCodigoUnicoPerfil(perfil,false);
        }

        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um perfil.
        /// </summary>
        /// <param name="perfil"></param>
        /// <param name="removerDaSessaoAposObter"></param>
        /// <returns>Retorna um código em forma de string contendo o ID do grupo,espaço e a ordem do perfil no grupo</returns>
        public static string ObterCodigoUnicoPerfil(PerfisLogicos perfil, bool removerDaSessaoAposObter)
        {
            // The enum value is used as the profile id; an id with no row gives an empty code
            // instead of an exception.
            PerfilLogico perfilLogico = DAO.RecuperarUnico<PerfilLogico>((int)perfil);

            if (perfilLogico == null)
                return string.Empty;
            else
            {
                // Evict removes the entity from the NHibernate session, so later changes to it are
                // not tracked and a later load reads it from the database again.
                if (removerDaSessaoAposObter)
                    Sistema.Sessao.Evict(perfilLogico);

                return ObterCodigoUnicoPerfil(perfilLogico);
            }

        }

        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um perfil
        /// </summary>
        /// <returns>Retorna um código em forma de string contendo o ID do grupo,espaço e a ordem do perfil no grupo</returns>
        public static string ObterCodigoUnicoPerfil(PerfilLogico perfil)
        {
            return ObterCodigoUnicoPerfil(perfil, 0, 0);
        }

        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um perfil
        /// </summary>
        /// <param name="idEntidade">
        /// <para>Identificador da entidade</para>
        /// <para>Caso deseje a busca pelo nível da entidade passar 'nivelGrupoEntidade'</para>
        /// </param>
        /// <param name="nivelGrupoEntidade">
        /// <para>Hierarquia do grupo de onde se deseja obter o perfil de acordo com o 'id' da entidade passada como parâmetro</para>
        /// <para>O nível é obtido conforme o código único. Ex: 10.2  <-- O primeiro nível é 1 (10) e o segundo nível é 2 (2)</para>
        /// </param>
        /// <returns>Retorna um código em forma de string contendo o ID do grupo,espaço e a ordem do perfil no grupo</returns>
        public static string ObterCodigoUnicoPerfil(PerfilLogico perfil, int idEntidade, int nivelGrupoEntidade)
        {
            // Appends the profile's order inside its group to the group code; a profile with order
            // 2 in a group coded "10" gives "10.2". When an entity id is inserted at a level, it
            // lands in the group part, before this order.
            return ObterCodigoUnicoGrupo(perfil.GrupoPerfil, idEntidade, nivelGrupoEntidade) + "." + perfil.OrdemDentroGrupo;
        }

        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um grupo de perfil
        /// </summary>
        /// <returns>Retorna um código em forma de string</returns>
        public static string ObterCodigoUnicoGrupo(GrupoPerfil grupo)
        {
            // Zeros mean no entity id is inserted.
            return ObterCodigoUnicoGrupo(grupo, 0, 0);
        }

        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um grupo de perfil
        /// </summary>
        /// <returns>Retorna um código em forma de string</returns>
        public static string ObterCodigoUnicoGrupo(GruposPerfil grupo)
        {
            // Looks the group up by the enum value as its id; a missing group gives an empty code.
            GrupoPerfil grupoPerfil = Sistema.Sessao.QueryOver<GrupoPerfil>().Where(x => x.Id == ((int)grupo)).SingleOrDefault<GrupoPerfil>();

            if (grupoPerfil == null)
                return string.Empty;

            return ObterCodigoUnicoGrupo(grupoPerfil, 0, 0);
        }

        /// <summary>
        /// Retorna o código único necessário para acesso ao conteúdo de um grupo de perfil
        /// </summary>
        /// <param name="idEntidade">
        /// <para>Identificador da entidade</para>
        /// <para>Caso deseje a busca pelo nível da entidade passar 'nivelGrupoEntidade'</para>
        /// </param>
        /// <param name="nivelGrupoEntidade">
        /// <para>Hierarquia do grupo de onde se deseja obter o perfil de acordo com o 'id' da entidade passada como parâmetro</para>
        /// <para>O nível é obtido conforme o código único. Ex: 10.2  <-- O primeiro nível é 1 (10) e o segundo nível é 2 (2)</para>
        /// </param>
        /// <returns>Retorna um código em forma de string</returns>
        public static string ObterCodigoUnicoGrupo(GrupoPerfil grupo, int idEntidade, int nivelGrupoEntidade)
        {
            /**
             * A chave única será criada com base no grupo de onde o perfil deve estar vinculado, 
             * sendo composto da ordem do nível mais baixo até o mais alto, separado por ponto(.), 
             * sendo o número mais baixo o ordem dentro do grupo do próprio perfil. Ex: 10.2
             */
            string result = grupo.Ordem.ToString();

            // Walks up the parents, putting each parent's order in front, and stops at a null
            // parent or one with id 0 or less. A group with order 2 under a parent with order 10,
            // under a root with order 1, gives "1.10.2".
            while (grupo.GrupoPerfilPai != null && grupo.GrupoPerfilPai.Id > 0)
            {
                grupo = grupo.GrupoPerfilPai;
                result = string.Format("{0}.{1}", grupo.Ordem, result);
            }

            /**
             * 
             * Inserção do id da entidade caso seja necessário.
             * 
             */

            if (idEntidade > 0 && nivelGrupoEntidade > 0)
            {
                // Insertion happens only when both the entity id and the level are positive;
                // otherwise the plain hierarchy code is returned.
                string[] perfil = result.Split('.');

                // A level past the last segment appends the id. For example, "10.2" with id 7 at
                // level 3 gives "10.2.7".
                if (nivelGrupoEntidade > perfil.Length)
                    result += string.Format(".{0}", idEntidade);
                else
                {
                    // Otherwise the id is placed just before the segment at the given 1-based
                    // level. For example, "10.2" with id 7 at level 2 builds ".10.7.2", and at
                    // level 1 it builds ".7.10.2".
                    int idx = 0;
                    result = string.Empty;

                    foreach (string valor in perfil)
                    {
                        idx++;

                        if (idx == nivelGrupoEntidade)
                            result += string.Format(".{0}", idEntidade);

                        result += "." + valor;
                    }

                    // Every segment was added with a leading dot, so the first one is removed:
                    // ".10.7.2" becomes "10.7.2".
                    if (result.StartsWith("."))
                        result = result.Remove(0, 1);
                }
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Returns "1" for CupomFiscal and "2" for NfceNormal, based on the newest finalized sale
        /// or, when no sale decides, on the state default.
        /// </summary>
        private static string definirTipoDocumentoFiscalPadrao()
        {
            //Inicialmente, verificará se há alguma venda realizada para o último tipo emitido.
            int qtdeVendas = DAO.ObterMaiorIdExistenteTabela<Data.Venda>();
            // Nenhum marks that nothing has been decided yet and keeps the backward search going.
            TiposDocumentoFiscal tipoDocumentoFiscalPadrao = TiposDocumentoFiscal.Nenhum;
            Data.Venda vendaTemp = null;

            if (qtdeVendas > 0)
            {
                // Walks sale ids downward from the highest. Only a finalized sale decides:
                // CupomFiscal or NfceNormal is kept as is, and any other type counts as
                // CupomFiscal. The loop also stops at the first id with no sale. For example, with
                // highest id 50, a cancelled sale 50 and a finalized NFC-e sale 49, the result is
                // "2".
                do
                {
                    vendaTemp = DAO.RecuperarUnico<Data.Venda>(qtdeVendas);

                    if (vendaTemp != null)
                    {
                        if (vendaTemp.Situacao == SituacoesVenda.Finalizada)
                        {
                            switch (vendaTemp.TipoDocumentoFiscal)
                            {
                                case TiposDocumentoFiscal.CupomFiscal:
                                case TiposDocumentoFiscal.NfceNormal:
                                    tipoDocumentoFiscalPadrao = vendaTemp.TipoDocumentoFiscal;
                                    break;
                                case TiposDocumentoFiscal.Nenhum:
                                default:
                                    tipoDocumentoFiscalPadrao = TiposDocumentoFiscal.CupomFiscal;
                                    break;
                            }
                        }
                    }
                    qtdeVendas--;

                } while (tipoDocumentoFiscalPadrao == TiposDocumentoFiscal.Nenhum && qtdeVendas > 0 && vendaTemp != null);
            }

            //Caso não tenha realizado vendas, define o padrão.
            if (tipoDocumentoFiscalPadrao == TiposDocumentoFiscal.Nenhum)
            {
                // Reached when there are no sales, or when no finalized sale was found before the
                // ids ran out or an id had no sale.
                tipoDocumentoFiscalPadrao = Fiscal.ObterTipoDocumentoFiscalPadraoUF();
            }

            // Any type other than NfceNormal, including what the state default returns, ends up as
            // "1".
            switch (tipoDocumentoFiscalPadrao)
            {
                case TiposDocumentoFiscal.CupomFiscal:
                    return "1";
                case TiposDocumentoFiscal.NfceNormal:
                    return "2";
            }

            return "1";
        }

        /// <summary>
        /// Representa um perfil com o valor informado para validação.
        /// </summary>
        public class PerfilValidacao
        {
            /// <summary>
            /// The profile whose value is being checked.
            /// </summary>
            public PerfilLogico Perfil { get; set; }

            /// <summary>
            /// The value given for the profile, still as text and not yet saved.
            /// </summary>
            public string ValorInformado { get; set; }
        }

        /// <summary>
        /// Representa uma inconsistência encontrada entre perfis.
        /// </summary>
        public class InconsistenciaPerfil
        {
            public InconsistenciaPerfil()
            {
                // The list starts empty so conflicting profiles can be added without a null check.
                PerfisConflitantes = new List<Perfil.PerfilValidacao>();
            }

            public List<Perfil.PerfilValidacao> PerfisConflitantes { get; set; }

            public string Mensagem { get; set; }
        }

        /// <summary>
        /// Motivos de inconsistência entre perfis.
        /// </summary>
        public enum MotivosInconsistenciaPerfis : int
        {
            /// <summary>
            /// The only reason defined, with the explicit value 1.
            /// </summary>
            PortaSerialRepetida = 1,
        }
    }
}
