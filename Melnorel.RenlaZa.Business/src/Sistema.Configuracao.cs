/*
 * Configuração de Sistema: a conciliação de cartões POS (lida dos perfis), a exportação e a
 * importação da configuração (ConfiguracaoCFWin em JSON, criptografada com a chave de dados, como
 * Perfil.ImportarParametrizacaoArquivo a lê) e a verificação da atualização automática do CFWin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        #region Conciliação de cartões POS

        /// <summary>
        /// Os cartões recebidos no POS são conciliados pelo gerenciador (serviço de conciliação Accesstage).
        /// </summary>
        public static bool VerificarUtilizacaoConciliacaoCartoesAccesstage()
        {
            // The profile counts as enabled only when its value is exactly "s"; the comparison is
            // case-sensitive, so "S", an empty value or null all give false.
            return LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConciliarCartoesPOSPorGerenciador) == "s";
        }

        /// <summary>
        /// As vendas POS são substituídas pelas vendas TEF na conciliação de cartões.
        /// </summary>
        public static bool VerificarConfiguracaoSubstituicaoVendasPOSConciliacaoCartoes()
        {
            // Same rule as above: only the exact value "s" turns the POS-by-TEF substitution on.
            return LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Habilitar_substituir_vendas_POS_por_vendas_TEF_no_fechamento_de_caixa) == "s";
        }

        #endregion

        #region Exportação e importação da configuração

        /// <summary>
        /// Overload with no folder: the encrypted content is only returned in arquivo and nothing
        /// is written to disk.
        /// </summary>
        public static void ExportarConfiguracao(OpcoesExportacao opcao, bool exportacaoAutomatica, out string arquivo)
        {
            ExportarConfiguracao(opcao, exportacaoAutomatica, null, out arquivo);
        }

        /// <summary>
        /// Gera o conteúdo do arquivo de configuração (arquivo) e, com a pasta informada, grava-o nela
        /// (.cfwConfig). Uma falha deixa arquivo nulo; na exportação automática ela só é registrada no log.
        /// </summary>
        public static void ExportarConfiguracao(OpcoesExportacao opcao, bool exportacaoAutomatica, string pasta, out string arquivo)
        {
            // The out parameter is cleared first, so every exit path leaves either null or the
            // complete encrypted content.
            arquivo = null;
            try
            {
                ConfiguracaoCFWin configuracao = new ConfiguracaoCFWin();
                // Only CadastroUsuariosPermissoes skips the profile values, and only
                // ConfiguracaoPerfis skips groups and users; any other option exports both
                // sections.
                if (opcao != OpcoesExportacao.CadastroUsuariosPermissoes)
                {
                    // Cópias com as referências reduzidas ao Id: o JSON não leva proxies nem ciclos (PerfilGenerico.Valores).
                    configuracao.ValoresPerfilGenerico = DAO.RecuperarLista<ValorPerfil>().Select(v => new ValorPerfil
                    {
                        Id = v.Id,
                        Valor = v.Valor,
                        PerfilGenerico = v.PerfilGenerico == null ? null : new PerfilGenerico { Id = v.PerfilGenerico.Id },
                        PDV = v.PDV == null ? null : new Data.PDV { Id = v.PDV.Id },
                        PDA = v.PDA == null ? null : new PDA { Id = v.PDA.Id }
                    }).ToList();
                    // Nozzle values keep only the Ids of the profile and the nozzle, because
                    // ImportarConfiguracao matches these values by those Ids.
                    configuracao.ValoresPerfilBico = DAO.RecuperarLista<ValorPerfilBico>().Select(v => new ValorPerfilBico
                    {
                        Id = v.Id,
                        Valor = v.Valor,
                        PerfilBico = v.PerfilBico == null ? null : new PerfilBico { Id = v.PerfilBico.Id },
                        Bico = v.Bico == null ? null : new Data.Bico { Id = v.Bico.Id }
                    }).ToList();
                    // Fuel values follow the same rule: only the profile and fuel Ids are kept,
                    // for matching on import.
                    configuracao.ValoresPerfilCombustivel = DAO.RecuperarLista<ValorPerfilCombustivel>().Select(v => new ValorPerfilCombustivel
                    {
                        Id = v.Id,
                        Valor = v.Valor,
                        PerfilCombustivel = v.PerfilCombustivel == null ? null : new PerfilCombustivel { Id = v.PerfilCombustivel.Id },
                        Combustivel = v.Combustivel == null ? null : new Data.Combustivel { Id = v.Combustivel.Id }
                    }).ToList();
                }
                if (opcao != OpcoesExportacao.ConfiguracaoPerfis)
                {
                    // Groups carry their name and permissions, because the import finds an
                    // existing group by Nome and each permission by Codigo.
                    configuracao.Grupos = DAO.RecuperarLista<Grupo>().Select(g => new Grupo { Id = g.Id, Nome = g.Nome, Permissoes = copiarPermissoes(g.Permissoes) }).ToList();
                    // Each user's groups are reduced to Id and Nome, because the import resolves a
                    // user's groups by name. The password is copied exactly as stored.
                    configuracao.Usuarios = DAO.RecuperarLista<Data.Usuario>().Select(u => new Data.Usuario
                    {
                        Id = u.Id,
                        Login = u.Login,
                        Senha = u.Senha,
                        Papel = u.Papel,
                        ExigirAlteracaoSenha = u.ExigirAlteracaoSenha,
                        DataInclusao = u.DataInclusao,
                        Grupos = u.Grupos == null ? null : new Iesi.Collections.Generic.OrderedSet<Grupo>(u.Grupos.Select(g => new Grupo { Id = g.Id, Nome = g.Nome }).ToList()),
                        Permissoes = copiarPermissoes(u.Permissoes),
                        Restricoes = copiarPermissoes(u.Restricoes)
                    }).ToList();
                    // Only operation permissions that have a user are exported. The user keeps its
                    // Id from this database, and the import uses that Id to link each row to the
                    // user with the same Id in the file.
                    configuracao.PermissoesUsuarioOperacao = DAO.RecuperarLista<PermissaoUsuarioOperacao>().Where(p => p.Usuario != null).Select(p => new PermissaoUsuarioOperacao
                    {
                        Id = p.Id,
                        Usuario = new Data.Usuario { Id = p.Usuario.Id, Login = p.Usuario.Login },
                        TipoOperacao = p.TipoOperacao,
                        IdentificadorOperacao = p.IdentificadorOperacao
                    }).ToList();
                }

                // Null and default-valued properties are left out of the JSON. A section this
                // export did not fill is omitted when it is null, and the import's null checks
                // then skip that section.
                string json = JsonConvert.SerializeObject(configuracao, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
                // The encrypted text, not the JSON, is what arquivo returns and what the file
                // contains, so whoever reads it back needs the same data key.
                arquivo = Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, json);

                // A null, empty or whitespace folder means the content is only returned and no
                // file is written.
                if (!Util.IsNullOrTrimEmpty(pasta))
                {
                    Directory.CreateDirectory(pasta);
                    // The file name joins the option name with the local time down to the second,
                    // for example Configuracao_ConfiguracaoPerfis_yyyyMMdd_HHmmss.cfwConfig.
                    // File.WriteAllText overwrites any file that already has that name.
                    File.WriteAllText(Path.Combine(pasta, string.Format("Configuracao_{0}_{1:yyyyMMdd_HHmmss}.cfwConfig", opcao, DateTime.Now)), arquivo);
                }
            }
            catch (Exception ex)
            {
                // arquivo may already hold the encrypted content when the directory or file write
                // fails, so it is cleared again and any failure yields null.
                arquivo = null;
                Util.GerarLog(TiposLog.Erro, "Erro na exportação da configuração: " + Util.GetExceptionDetails(ex));
                // A message box appears only for manual exports and only when a user interface
                // channel is registered; automatic exports are only logged.
                if (!exportacaoAutomatica && CacheDados.ComunicacaoUsuario != null)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na exportação da configuração: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Copies only Codigo, Descricao and Ativo, so no entity references go into the JSON. A
        /// null set stays null, so the property is left out.
        /// </summary>
        private static Iesi.Collections.Generic.ISet<PermissaoAcesso> copiarPermissoes(Iesi.Collections.Generic.ISet<PermissaoAcesso> permissoes)
        {
            if (permissoes == null)
                return null;
            return new Iesi.Collections.Generic.OrderedSet<PermissaoAcesso>(permissoes.Select(p => new PermissaoAcesso { Codigo = p.Codigo, Descricao = p.Descricao, Ativo = p.Ativo }).ToList());
        }

        /// <summary>
        /// Grava a configuração importada numa única transação. Os valores de perfil de um terminal do
        /// arquivo vão para o mesmo terminal (quando existe aqui) e para os terminais mapeados para ele
        /// (chave: id do terminal no arquivo); grupos e usuários são identificados pelo nome e pelo login.
        /// </summary>
        public static bool ImportarConfiguracao(ConfiguracaoCFWin configuracao, IDictionary<int, IList<Data.PDV>> mapeamentoPDS, IDictionary<int, IList<PDA>> mapeamentoPDA)
        {
            // Every change is collected as a command and sent to the database in one call at the
            // end. An exception before that call means no command has been sent.
            try
            {
                List<ComandoBD> comandos = new List<ComandoBD>();

                if (configuracao.ValoresPerfilGenerico != null)
                {
                    // The current values are loaded once, and each new value is added to this
                    // list. A second file value for the same profile and terminal then finds that
                    // entry instead of creating a duplicate.
                    List<ValorPerfil> atuais = DAO.RecuperarLista<ValorPerfil>();
                    Dictionary<int, PerfilGenerico> perfis = DAO.RecuperarLista<PerfilGenerico>().ToDictionary(p => p.Id);
                    Dictionary<int, Data.PDV> pdvs = DAO.RecuperarLista<Data.PDV>().ToDictionary(p => p.Id);
                    Dictionary<int, PDA> pdas = DAO.RecuperarLista<PDA>().ToDictionary(p => p.Id);

                    // File values whose profile Id does not exist in this database are dropped
                    // without notice.
                    foreach (ValorPerfil valor in configuracao.ValoresPerfilGenerico.Where(v => v.PerfilGenerico != null && perfis.ContainsKey(v.PerfilGenerico.Id)))
                    {
                        // Each destination is a (PDV, PDA) pair; at most one of the two is set.
                        var destinos = new List<Tuple<Data.PDV, PDA>>();
                        IList<Data.PDV> pdvsMapeados;
                        IList<PDA> pdasMapeados;
                        // Example: a file value for PDV 3 with mapeamentoPDS {3: [5, 7]}, where
                        // PDV 3 also exists here, is written to PDVs 3, 5 and 7. If PDV 3 neither
                        // exists here nor is mapped, the value is dropped.
                        if (valor.PDV != null)
                        {
                            if (pdvs.ContainsKey(valor.PDV.Id))
                                destinos.Add(Tuple.Create(pdvs[valor.PDV.Id], (PDA)null));
                            if (mapeamentoPDS != null && mapeamentoPDS.TryGetValue(valor.PDV.Id, out pdvsMapeados))
                                destinos.AddRange(pdvsMapeados.Select(p => Tuple.Create(p, (PDA)null)));
                        }
                        else if (valor.PDA != null)
                        {
                            if (pdas.ContainsKey(valor.PDA.Id))
                                destinos.Add(Tuple.Create((Data.PDV)null, pdas[valor.PDA.Id]));
                            if (mapeamentoPDA != null && mapeamentoPDA.TryGetValue(valor.PDA.Id, out pdasMapeados))
                                destinos.AddRange(pdasMapeados.Select(p => Tuple.Create((Data.PDV)null, p)));
                        }
                        else
                            destinos.Add(Tuple.Create((Data.PDV)null, (PDA)null));

                        foreach (var destino in destinos)
                        {
                            // The match uses the profile Id plus the PDV and PDA Ids, with a
                            // missing terminal counted as 0, so a general value matches only an
                            // existing row that has no terminal.
                            ValorPerfil atual = atuais.FirstOrDefault(a => a.PerfilGenerico != null && a.PerfilGenerico.Id == valor.PerfilGenerico.Id &&
                                (a.PDV == null ? 0 : a.PDV.Id) == (destino.Item1 == null ? 0 : destino.Item1.Id) &&
                                (a.PDA == null ? 0 : a.PDA.Id) == (destino.Item2 == null ? 0 : destino.Item2.Id));
                            // A new value points to this database's own profile and terminal
                            // entities. When an existing value already holds the same text, no
                            // command is produced for it.
                            if (atual == null)
                            {
                                atual = new ValorPerfil { PerfilGenerico = perfis[valor.PerfilGenerico.Id], PDV = destino.Item1, PDA = destino.Item2 };
                                atuais.Add(atual);
                            }
                            else if (atual.Valor == valor.Valor)
                                continue;
                            // Only new or changed values reach the command list.
                            atual.Valor = valor.Valor;
                            comandos.Add(new ComandoBD(atual, TipoComandoBD.SalvarOuAtualizar));
                        }
                    }
                }

                // Nozzle values have no terminal mapping. They are kept only when both the profile
                // and the nozzle exist here by Id, and are then added or updated as above.
                if (configuracao.ValoresPerfilBico != null)
                {
                    List<ValorPerfilBico> atuais = DAO.RecuperarLista<ValorPerfilBico>();
                    Dictionary<int, PerfilBico> perfis = DAO.RecuperarLista<PerfilBico>().ToDictionary(p => p.Id);
                    Dictionary<int, Data.Bico> bicos = DAO.RecuperarLista<Data.Bico>().ToDictionary(b => b.Id);
                    foreach (ValorPerfilBico valor in configuracao.ValoresPerfilBico.Where(v => v.PerfilBico != null && v.Bico != null && perfis.ContainsKey(v.PerfilBico.Id) && bicos.ContainsKey(v.Bico.Id)))
                    {
                        ValorPerfilBico atual = atuais.FirstOrDefault(a => a.PerfilBico != null && a.Bico != null && a.PerfilBico.Id == valor.PerfilBico.Id && a.Bico.Id == valor.Bico.Id);
                        if (atual == null)
                            atuais.Add(atual = new ValorPerfilBico { PerfilBico = perfis[valor.PerfilBico.Id], Bico = bicos[valor.Bico.Id] });
                        else if (atual.Valor == valor.Valor)
                            continue;
                        atual.Valor = valor.Valor;
                        comandos.Add(new ComandoBD(atual, TipoComandoBD.SalvarOuAtualizar));
                    }
                }

                // Fuel values follow the same rule: both the profile and the fuel must exist here
                // by Id.
                if (configuracao.ValoresPerfilCombustivel != null)
                {
                    List<ValorPerfilCombustivel> atuais = DAO.RecuperarLista<ValorPerfilCombustivel>();
                    Dictionary<int, PerfilCombustivel> perfis = DAO.RecuperarLista<PerfilCombustivel>().ToDictionary(p => p.Id);
                    Dictionary<int, Data.Combustivel> combustiveis = DAO.RecuperarLista<Data.Combustivel>().ToDictionary(c => c.Id);
                    foreach (ValorPerfilCombustivel valor in configuracao.ValoresPerfilCombustivel.Where(v => v.PerfilCombustivel != null && v.Combustivel != null && perfis.ContainsKey(v.PerfilCombustivel.Id) && combustiveis.ContainsKey(v.Combustivel.Id)))
                    {
                        ValorPerfilCombustivel atual = atuais.FirstOrDefault(a => a.PerfilCombustivel != null && a.Combustivel != null && a.PerfilCombustivel.Id == valor.PerfilCombustivel.Id && a.Combustivel.Id == valor.Combustivel.Id);
                        if (atual == null)
                            atuais.Add(atual = new ValorPerfilCombustivel { PerfilCombustivel = perfis[valor.PerfilCombustivel.Id], Combustivel = combustiveis[valor.Combustivel.Id] });
                        else if (atual.Valor == valor.Valor)
                            continue;
                        atual.Valor = valor.Valor;
                        comandos.Add(new ComandoBD(atual, TipoComandoBD.SalvarOuAtualizar));
                    }
                }

                // Permissões de acesso: só as que existem aqui (a tabela é a lista de permissões do sistema).
                Dictionary<string, PermissaoAcesso> permissoes = DAO.RecuperarLista<PermissaoAcesso>().ToDictionary(p => p.Codigo);
                // Local groups are loaded even when the file has no groups, because the user loop
                // below resolves group names against this list, including groups created just
                // above. ToDictionary in the line above throws on a duplicate permission code, and
                // that exception lands in the catch, giving false.
                List<Grupo> grupos = DAO.RecuperarLista<Grupo>();
                if (configuracao.Grupos != null)
                {
                    foreach (Grupo grupo in configuracao.Grupos)
                    {
                        // Groups are matched by an exact, case-sensitive name.
                        Grupo atual = grupos.FirstOrDefault(g => g.Nome == grupo.Nome);
                        if (atual == null)
                            grupos.Add(atual = new Grupo { Nome = grupo.Nome });
                        // The group's permissions are replaced by the file's, not merged. Every
                        // group in the file gets a save command, changed or not.
                        atual.Permissoes = substituirPermissoes(atual.Permissoes, grupo.Permissoes, permissoes);
                        comandos.Add(new ComandoBD(atual, TipoComandoBD.SalvarOuAtualizar));
                    }
                }

                if (configuracao.Usuarios != null)
                {
                    List<Data.Usuario> usuarios = DAO.RecuperarLista<Data.Usuario>();
                    // Existing operation permissions are loaded only when the file has that
                    // section; otherwise they stay untouched.
                    List<PermissaoUsuarioOperacao> operacoes = configuracao.PermissoesUsuarioOperacao == null ? null : DAO.RecuperarLista<PermissaoUsuarioOperacao>();
                    foreach (Data.Usuario usuario in configuracao.Usuarios)
                    {
                        // Users are matched by an exact login.
                        Data.Usuario atual = usuarios.FirstOrDefault(u => u.Login == usuario.Login);
                        // A new user keeps the file's inclusion date, or the current time when the
                        // file has none.
                        if (atual == null)
                            usuarios.Add(atual = new Data.Usuario { Login = usuario.Login, DataInclusao = usuario.DataInclusao ?? DateTime.Now });
                        atual.Senha = usuario.Senha;
                        atual.Papel = usuario.Papel;
                        atual.ExigirAlteracaoSenha = usuario.ExigirAlteracaoSenha;
                        if (atual.Grupos == null)
                            atual.Grupos = new Iesi.Collections.Generic.HashedSet<Grupo>();
                        // Group membership is rebuilt from names. A file group with no match among
                        // the local and just-imported groups is silently left out.
                        atual.Grupos.Clear();
                        foreach (Grupo grupo in usuario.Grupos ?? Enumerable.Empty<Grupo>())
                        {
                            Grupo grupoAtual = grupos.FirstOrDefault(g => g.Nome == grupo.Nome);
                            if (grupoAtual != null)
                                atual.Grupos.Add(grupoAtual);
                        }
                        // Permissions and restrictions are both replaced with only the codes that
                        // exist in this database.
                        atual.Permissoes = substituirPermissoes(atual.Permissoes, usuario.Permissoes, permissoes);
                        atual.Restricoes = substituirPermissoes(atual.Restricoes, usuario.Restricoes, permissoes);
                        comandos.Add(new ComandoBD(atual, TipoComandoBD.SalvarOuAtualizar));

                        // The existing operation rows of the user are deleted, but only for users
                        // with an Id above 0, so a user just created here deletes nothing. The
                        // file's rows are then added.
                        if (operacoes == null)
                            continue;
                        // As permissões de operação do usuário passam a ser as do arquivo.
                        foreach (PermissaoUsuarioOperacao operacao in operacoes.Where(o => o.Usuario != null && atual.Id > 0 && o.Usuario.Id == atual.Id))
                            comandos.Add(new ComandoBD(operacao, TipoComandoBD.Excluir));
                        // The file's rows are picked by the user's Id in the file, because the
                        // export kept the source Id there. The new rows point to the local user.
                        foreach (PermissaoUsuarioOperacao operacao in configuracao.PermissoesUsuarioOperacao.Where(o => o.Usuario != null && o.Usuario.Id == usuario.Id))
                            comandos.Add(new ComandoBD(new PermissaoUsuarioOperacao { Usuario = atual, TipoOperacao = operacao.TipoOperacao, IdentificadorOperacao = operacao.IdentificadorOperacao }, TipoComandoBD.SalvarOuAtualizar));
                    }
                }

                // Commands run in the order they were added, so deletions of operation permissions
                // come before their replacements.
                DAO.ExecutarComandosTransacionados(comandos);
                // The profiles are reloaded into memory so the imported values take effect at
                // once.
                Perfil.RecarregarConteudoPerfisMemoria();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including duplicate keys while building the dictionaries, is logged
                // and reported as false.
                Util.GerarLog(TiposLog.Erro, "Erro na importação da configuração: " + Util.GetExceptionDetails(ex));
                return false;
            }
            finally
            {
                // The processing status is hidden on success and on failure alike.
                if (CacheDados.ComunicacaoUsuario != null)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Clears the given set in place, creating one when it is null, and fills it with this
        /// database's permission entities for the file's codes. Example: file codes {A, Z} with
        /// local codes {A, B} give {A}; Z is dropped, and so is a null code.
        /// </summary>
        private static Iesi.Collections.Generic.ISet<PermissaoAcesso> substituirPermissoes(Iesi.Collections.Generic.ISet<PermissaoAcesso> atuais, Iesi.Collections.Generic.ISet<PermissaoAcesso> importadas, Dictionary<string, PermissaoAcesso> existentes)
        {
            atuais = atuais ?? new Iesi.Collections.Generic.HashedSet<PermissaoAcesso>();
            atuais.Clear();
            foreach (PermissaoAcesso permissao in importadas ?? Enumerable.Empty<PermissaoAcesso>())
            {
                if (permissao.Codigo != null && existentes.ContainsKey(permissao.Codigo))
                    atuais.Add(existentes[permissao.Codigo]);
            }
            return atuais;
        }

        #endregion

        #region Atualização automática

        /// <summary>
        /// DateTime.MinValue lets the first call pass the interval check.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoAtualizacaoAutomatica = DateTime.MinValue;
        /// <summary>
        /// The time until which offers are postponed; MinValue means no postponement.
        /// </summary>
        private static DateTime dataHoraAdiamentoAtualizacaoAutomatica = DateTime.MinValue;

        /// <summary>
        /// Procura em ARQUIVO_DOWNLOAD (versões do CFWin que a replicação traz do ADM do PFWin) um
        /// instalador de versão maior que a em execução; havendo, grava-o na pasta Atualizacao, inicia-o
        /// e devolve true: o aplicativo deve ser encerrado. Fora da inicialização a consulta é feita no
        /// máximo a cada MinutosIntervaloMinimoVerificacaoCompletaAtualizacaoAutomatica minutos. Sem
        /// semAlerta o operador é perguntado e, se recusar, a atualização é adiada por
        /// HorasAdiarAtualizacaoAutomatica horas; numa venda de autoatendimento não há a quem perguntar
        /// e ela fica para a próxima verificação.
        /// </summary>
        public static bool VerificarAtualizacaoAutomatica(bool inicializacao, bool semAlerta, bool finalizandoVendaAutoatendimento = false)
        {
            try
            {
                DateTime agora = DateTime.Now;
                // Without semAlerta, nothing is checked while a self-service sale is being
                // finished or while a postponement is still running. Calls with semAlerta ignore
                // both conditions.
                if (!semAlerta && (finalizandoVendaAutoatendimento || agora < dataHoraAdiamentoAtualizacaoAutomatica))
                    return false;
                // At startup the interval is ignored. Example: with an interval of 30, a call 10
                // minutes after the last full check returns false.
                if (!inicializacao && agora < dataHoraUltimaVerificacaoAtualizacaoAutomatica.AddMinutes(MinutosIntervaloMinimoVerificacaoCompletaAtualizacaoAutomatica))
                    return false;
                // The time is recorded before the query, so a failing query still waits a full
                // interval before it runs again.
                dataHoraUltimaVerificacaoAtualizacaoAutomatica = agora;

                // The running version is loaded only when it is not yet known. The highest version
                // above it with installer content is the one chosen.
                if (Versao == null)
                    ObterVersaoSistema();
                // A forma de execução do instalador (parâmetros) não está no repositório: ele é apenas iniciado.
                ArquivoDownload instalador = DAO.RecuperarLista<ArquivoDownload>()
                    .Where(a => a.Categoria == CategoriaArquivoDownload.InstaladorCFWin && a.Arquivo != null && a.Versao > Versao)
                    .OrderByDescending(a => a.Versao).FirstOrDefault();
                if (instalador == null)
                    return false;

                // The question is asked only when there is a user interface channel. Without one,
                // or with semAlerta, the installation goes ahead.
                if (!semAlerta && CacheDados.ComunicacaoUsuario != null &&
                    !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("A versão {0} do sistema está disponível.\r\nDeseja atualizar agora? O sistema será encerrado.\r\n\r\nCaso não atualize agora, a atualização será oferecida novamente em {1:0.##} hora(s).", instalador.VersaoString, HorasAdiarAtualizacaoAutomatica), TiposMensagem.Pergunta))
                {
                    // Example: with HorasAdiarAtualizacaoAutomatica at 2, a refusal at 10:00
                    // suppresses prompted offers until 12:00.
                    dataHoraAdiamentoAtualizacaoAutomatica = agora.AddHours(HorasAdiarAtualizacaoAutomatica);
                    return false;
                }

                // VerificarAtualizacaoEmAndamento scans this same folder and treats a running
                // process with an installer's name as an update in progress.
                string pasta = Path.Combine(Util.PastaExecutavel, "Atualizacao");
                Directory.CreateDirectory(pasta);
                // Only the file-name part of Nome is used. When Nome is empty the name becomes
                // "Instalador_" followed by VersaoString and ".exe".
                string arquivo = Path.Combine(pasta, Util.IsNullOrTrimEmpty(instalador.Nome) ? "Instalador_" + instalador.VersaoString + ".exe" : Path.GetFileName(instalador.Nome));
                // An existing file with the same name is overwritten.
                File.WriteAllBytes(arquivo, instalador.Arquivo);
                Util.GerarLog(TiposLog.Informacao, string.Format("Atualização automática da versão {0} para a {1}: {2}", Versao, instalador.VersaoString, arquivo));
                // The installer is started without waiting for it. Returning true tells the caller
                // to close the application so the installation can proceed.
                Process.Start(arquivo);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are only logged, and false keeps the application running.
                Util.GerarLog(TiposLog.Erro, "Erro na verificação da atualização automática: " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        #endregion
    }
}
