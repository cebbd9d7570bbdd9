/*
 * Keeps one process-wide list of loyalty programmes that passed their configuration check and
 * started, and sends every checkout event to them. Startup reads the profile switches and fills
 * the list. Sale start and sale end then build one scoring record per programme and store it on
 * the sale, keyed by programme type. Sending, reversing, receipt text and batch sends read that
 * sale dictionary or the database and call the matching programme object, recording each outcome
 * in the record's status. Every entry point first checks the list and returns quietly (or with
 * null or a success result) when no programme has started.
 */
using Melnorel.RenlaZa.Business.Programas_de_Fidelidade;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static, so its state is shared by every caller in the process and survives from one sale to
    /// the next. Restarting the programmes means calling IniciarProgramasFidelidade again, which
    /// empties both lists first.
    /// </summary>
    public static class GerenciadorProgramasFidelidade
    {
        /// <summary>
        /// Set only at the end of a full startup pass; it keeps its previous value when startup
        /// returns early for the handheld app.
        /// </summary>
        private static bool programasInicializados = false;
        /// <summary>
        /// Started programme objects, in start order. The list is null until the first programme
        /// starts, and a new startup empties it without setting it back to null, so callers test
        /// for both null and empty.
        /// </summary>
        private static List<IProgramaFidelidade> listaProgramasFidelidadeAtivos;
        /// <summary>
        /// Programme types that run alongside the list above and are added in the same step, so
        /// both lists keep the same order and length.
        /// </summary>
        private static List<ProgramasFidelidade> programasAtivos;

        public static bool ProgramasInicializados
        {
            get { return GerenciadorProgramasFidelidade.programasInicializados; }
        }

        /// <summary>
        /// May return null when no programme has ever started; callers must check.
        /// </summary>
        public static List<ProgramasFidelidade> ProgramasAtivos
        {
            get { return programasAtivos; }
        }

        /// <summary>
        /// Each programme switch is a profile value, and only the exact lowercase "s" turns it on;
        /// any other value, null included, leaves that programme off. Programmes start in the fixed
        /// order Marka, TimeCard, Dotz, Unico, KMV, and every later loop visits them in that order.
        /// </summary>
        public static void IniciarProgramasFidelidade()
        {
            // The handheld app never starts programmes, so both lists stay as they were and
            // ProgramasInicializados is not changed.
            if (CacheDados.ExecutandoAplicativoPDA)
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Iniciando programas de fidelidade");

            // Emptying both lists first stops a second startup from adding each programme twice,
            // which would break the one-entry-per-type rule that the message dictionaries below
            // depend on.
            if (listaProgramasFidelidadeAtivos != null)
                listaProgramasFidelidadeAtivos.Clear();

            if (programasAtivos != null)
                programasAtivos.Clear();

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeMarka) == "s")
                iniciarProgramaFidelidade(ProgramasFidelidade.Marka);

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeTimeCard) == "s")
                iniciarProgramaFidelidade(ProgramasFidelidade.TimeCard);

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeDotz) == "s")
                iniciarProgramaFidelidade(ProgramasFidelidade.Dotz);

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeUnico) == "s")
                iniciarProgramaFidelidade(ProgramasFidelidade.Unico);

            // Besides its own switch, KMV needs both registry flags; if either one is false, KMV
            // stays off even when switched on.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeKMV) == "s" && Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing)
                iniciarProgramaFidelidade(ProgramasFidelidade.KMV);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            // Marked as initialised even when no programme started, because each failure has
            // already been shown to the operator.
            programasInicializados = true;
        }

        /// <summary>
        /// Item-level hook. It does nothing unless a KMV programme is among those started; then
        /// every started programme receives the item through the KMV interface.
        /// </summary>
        public static void ExecutarOperacoesDuranteVenda(ItemVenda itemVenda)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return;

            if (!listaProgramasFidelidadeAtivos.Any(l => l.ObterTipoProgramaFidelidade() == ProgramasFidelidade.KMV))
                return;

            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                programaFidelidade.ExecutarOperacoesDuranteVenda(itemVenda);
        }

        /// <summary>
        /// Sale-level variant. It forwards the sale to every started programme through the KMV
        /// interface whenever the list is not empty.
        /// </summary>
        public static void ExecutarOperacoesDuranteVenda(Data.Venda venda)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return;
            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                programaFidelidade.ExecutarOperacoesDuranteVenda(venda);
        }

        /// <summary>
        /// Gives every started programme the sale so it can restore its KMV data; this happens only
        /// when a KMV programme is among them.
        /// </summary>
        public static void RecuperarDadosProgramaFidelidadeKmv(Data.Venda venda)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return;

            if (!listaProgramasFidelidadeAtivos.Any(l => l.ObterTipoProgramaFidelidade() == ProgramasFidelidade.KMV))
                return;

            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                programaFidelidade.RecuperarDadosProgramaFidelidadeKmv(venda);
        }

        /// <summary>
        /// Redemption cancellation for a whole sale, forwarded with the sale, PDV and company ids.
        /// tentarNovamente is passed unchanged to every started programme.
        /// </summary>
        public static void ExecutarCancelamentoResgateVenda(int vendaID, int pdvId, int empresaId, Boolean tentarNovamente = false)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return;
            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                programaFidelidade.ExecutarCancelamentoResgateVenda(vendaID, pdvId, empresaId, tentarNovamente);
        }

        /// <summary>
        /// Same forwarding as the redemption cancellation above, but for the points earned on the
        /// sale.
        /// </summary>
        public static void ExecutarCancelamentoAcumuloVenda(int vendaID, int pdvId, int empresaId, Boolean tentarNovamente = false)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return;
            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                programaFidelidade.ExecutarCancelamentoAcumuloVenda(vendaID, pdvId, empresaId, tentarNovamente);
        }

        /// <summary>
        /// Cancels the redemption tied to one sale item, by its id, and only when KMV is active.
        /// </summary>
        public static void ExecutarCancelamentoResgateItem(int itemVendaId)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return;

            if (!listaProgramasFidelidadeAtivos.Any(l => l.ObterTipoProgramaFidelidade() == ProgramasFidelidade.KMV))
                return;

            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                programaFidelidade.ExecutarCancelamentoResgateItem(itemVendaId);
        }

        /// <summary>
        /// Returns null when no KMV programme is active. Otherwise the loop returns on its first
        /// pass, so only the lines from the first programme in the active list are used.
        /// </summary>
        public static List<string> ObterInformacoesImpressaoCupomFiscal(Data.Venda venda)
        {
            if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
                return null;

            if (!listaProgramasFidelidadeAtivos.Any(l => l.ObterTipoProgramaFidelidade() == ProgramasFidelidade.KMV))
                return null;

            foreach (IProgramaFidelidadeKmv programaFidelidade in listaProgramasFidelidadeAtivos)
                return programaFidelidade.ObterInformacoesImpressaoCupomFiscal(venda);

            return null;
        }

        #region Métodos Privados
        /// <summary>
        /// Builds the programme object for one type, validates its configuration, then starts it.
        /// Only a programme that passes both steps is added to the two active lists. A failure at
        /// either step shows the programme's own message as an alert; that programme stays off, and
        /// the others still start.
        /// </summary>
        private static void iniciarProgramaFidelidade(ProgramasFidelidade ePrograma)
        {
            IProgramaFidelidade programa = null;

            switch (ePrograma)
            {
                case ProgramasFidelidade.Marka:
                    programa = new ProgramaFidelidadeMarka();
                    break;
                case ProgramasFidelidade.TimeCard:
                    programa = new ProgramaFidelidadeTimeCard();
                    break;
                case ProgramasFidelidade.Dotz:
                    programa = new ProgramaFidelidadeDotz();
                    break;
                case ProgramasFidelidade.Unico:
                    programa = new ProgramaFidelidadeUnico();
                    break;
                case ProgramasFidelidade.KMV:
                    programa = new ProgramaFidelidadeKmv();
                    break;
            }

            // An enum value with no case leaves programa null, and the type is ignored without any
            // message.
            if (programa == null)
                return;

            ResultadoMetodo resultado = programa.ValidarConfiguracao();

            if (!resultado.Sucesso)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Alerta);
            }
            else
            {
                resultado = programa.Iniciar();
                if (!resultado.Sucesso)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Alerta);
                }
                else
                {
                    // Both lists are created here on first use, which is why they stay null until
                    // a programme starts successfully.
                    if (listaProgramasFidelidadeAtivos == null)
                        listaProgramasFidelidadeAtivos = new List<IProgramaFidelidade>();
                    listaProgramasFidelidadeAtivos.Add(programa);

                    if (programasAtivos == null)
                        programasAtivos = new List<ProgramasFidelidade>();
                    programasAtivos.Add(ePrograma);
                }
            }
        }

        /// <summary>
        /// Executa todas as operações referentes aos programas de fidelidade no início da venda.
        /// </summary>
        public static void ExecutarOperacoesInicioVenda(Data.Venda venda)
        {
            // Runs at sale start. For each programme that allows scoring at this stage (the true
            // flag), it asks the programme for an initial scoring record for the consumer's
            // CPF/CNPJ; the programme may return null. Only null is checked, so an empty list
            // passes through and the loop does nothing.
            if (listaProgramasFidelidadeAtivos == null)
                return;

            // Worked out once and shared by all programmes. It is null when neither the sale's
            // person nor the typed consumer document is a valid CPF or CNPJ.
            string cpfcnpjConsumidor = obterCPFCNPJVenda(venda);

            List<ComandoBD> comandosPontuacao = new List<ComandoBD>();

            foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
            {
                ResultadoMetodo permissoesPontuacao = programaFidelidade.AnalisarPermissaoPontuacao(venda, true);
                // A refusal is only logged, with "Desconhecido" when the programme gives no
                // reason. Any record this programme already holds on the sale is left in place.
                if (!permissoesPontuacao.Sucesso)
                {
                    Util.GerarLog(TiposLog.ArquivoTXT, String.Format("A venda não poderá ser pontuada no programa '{0}'. Motivo: {1}", programaFidelidade.ObterNomeFantasia(), (permissoesPontuacao.Mensagem ?? "Desconhecido")));
                    continue;
                }

                PontuacaoProgramaFidelidade dadosPontuacao = programaFidelidade.ExecutarOperacoesInicioVenda(cpfcnpjConsumidor);

                // A returned record is linked to the sale and stored under the programme type,
                // replacing any earlier one. It is then marked Pendente until it is sent.
                if (dadosPontuacao != null)
                {
                    dadosPontuacao.Venda = venda;

                    if (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(programaFidelidade.ObterTipoProgramaFidelidade()))
                        venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade[programaFidelidade.ObterTipoProgramaFidelidade()] = dadosPontuacao;
                    else
                        venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Add(programaFidelidade.ObterTipoProgramaFidelidade(), dadosPontuacao);

                    dadosPontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Pendente;
                }

                else
                {
                    // No record means the programme will not score this sale, so any earlier
                    // record for its type is removed.
                    if (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(programaFidelidade.ObterTipoProgramaFidelidade()))
                        venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Remove(programaFidelidade.ObterTipoProgramaFidelidade());
                }
            }
        }

        /// <summary>
        /// Runs at sale end. It filters the eligible items once, then lets every programme that
        /// still allows scoring (false flag, end stage) complete its record. All resulting records
        /// are saved through one batch of database commands.
        /// </summary>
        public static void ExecutarOperacoesFimVenda(Data.Venda venda)
        {
            if (listaProgramasFidelidadeAtivos == null)
                return;

            List<AbastecimentoAutomacao> abastecimentosAntigosPontuacaoNaoPermitida;
            List<ItemVenda> itensPassiveisPontuacao = obterItensPassiveisPontuacao(venda, out abastecimentosAntigosPontuacaoNaoPermitida);
            // Stored before the empty check so that EnviarPontuacao can still warn about expired
            // fuellings. That warning appears only when some programme holds a record on the sale.
            venda.ControlePontuacaoProgramasFidelidade.AbastecimentosAntigosNaoPontuados = abastecimentosAntigosPontuacaoNaoPermitida;

            // With no eligible item, nothing is asked of the programmes and nothing is saved;
            // records set at sale start stay as they were.
            if (!Util.IsNullOrEmpty(itensPassiveisPontuacao))
            {
                List<ComandoBD> comandosBD = new List<ComandoBD>();

                foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
                {
                    ProgramasFidelidade tipoPrograma = programaFidelidade.ObterTipoProgramaFidelidade();
                    // The record from sale start, or null, is handed to the programme so it can
                    // build on it.
                    PontuacaoProgramaFidelidade dadosPontuacao = obterDadosPontuacaoEmAndamento(tipoPrograma, venda);

                    ResultadoMetodo permissoesPontuacao = programaFidelidade.AnalisarPermissaoPontuacao(venda, false);

                    if (!permissoesPontuacao.Sucesso)
                    {
                        Util.GerarLog(TiposLog.ArquivoTXT, String.Format("A venda com ID={0} não pôde ser pontuada no programa '{1}'. Motivo: {2}", venda.Id, programaFidelidade.ObterNomeFantasia(), (permissoesPontuacao.Mensagem ?? "Desconhecido")));
                        // The operator is told only when the programme had a pending record that
                        // is now removed. Without one, the refusal is only logged.
                        if (dadosPontuacao != null)
                        {
                            removerDadosPontuacaoVenda(tipoPrograma, venda);
                            
                            string mensagemErroOperacao = permissoesPontuacao.Mensagem ?? String.Format("Esta venda não pode ser pontuada no programa '{0}'", programaFidelidade.ObterNomeFantasia());
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErroOperacao, TiposMensagem.Atencao);
                        }
                    }

                    else
                    {
                        // The programme may return the same record, a new one, or null.
                        dadosPontuacao = programaFidelidade.ExecutarOperacoesFimVenda(venda, itensPassiveisPontuacao, dadosPontuacao);

                        // A record without items is neither stored on the sale nor saved, and any
                        // record already held under this type stays in the dictionary.
                        if (dadosPontuacao != null && !Util.IsNullOrEmpty(dadosPontuacao.ItensPontuacao))
                        {
                            dadosPontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Pendente;
                            dadosPontuacao.Venda = venda;
                            if (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(tipoPrograma))
                                venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade[tipoPrograma] = dadosPontuacao;
                            else
                                venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Add(tipoPrograma, dadosPontuacao);

                            // Items are queued before their parent record. Each item is always a
                            // save, while the record itself uses save-or-update.
                            foreach (ItemPontuacaoProgramaFidelidade item in dadosPontuacao.ItensPontuacao)
                                comandosBD.Add(new ComandoBD(item, TipoComandoBD.Salvar));

                            comandosBD.Add(new ComandoBD(dadosPontuacao, TipoComandoBD.SalvarOuAtualizar));
                        }
                    }
                }

                // One call covers all programmes, and it is made only when at least one command
                // was queued.
                if (comandosBD.Count > 0)
                    DAO.ExecutarComandosTransacionados(comandosBD);
            }
        }

        /// <summary>
        /// Does nothing when the sale has no control object, has an empty dictionary, or has no
        /// entry for this type.
        /// </summary>
        private static void removerDadosPontuacaoVenda(ProgramasFidelidade tipoProgramaFidelidade, Data.Venda venda)
        {
            if (venda.ControlePontuacaoProgramasFidelidade != null && !Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade) && venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(tipoProgramaFidelidade))
                venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Remove(tipoProgramaFidelidade);
        }

        /// <summary>
        /// Keeps items whose status is Ativado. Among those, an item tied to a stored
        /// pump-automation fuelling (id above zero) is dropped when the fuelling is older than the
        /// profile's limit in minutes, and that fuelling is added to the out list. Example: with a
        /// limit of 30 and a fuelling 45 minutes old, 45 &gt; 30, so the item is excluded. At
        /// exactly 30 minutes it still counts, because the test is strictly greater.
        /// </summary>
        private static List<ItemVenda> obterItensPassiveisPontuacao(Data.Venda venda, out List<AbastecimentoAutomacao> abastecimentosAntigosPontuacaoNaoPermitida)
        {
            // A limit of zero or less turns the age check off, so every active item counts.
            int tempoExpiracaoLeituraAutomacao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoLimiteAbastecimentoAntigoPontuacao));
            List<ItemVenda> itensPassiveisPontuacao = new List<ItemVenda>();
            abastecimentosAntigosPontuacaoNaoPermitida = new List<AbastecimentoAutomacao>();

            foreach (ItemVenda item in venda.Itens)
            {
                bool itemPassivelPontuacao = true;

                if (item.Situacao != SituacoesItemVenda.Ativado)
                    itemPassivelPontuacao = false;

                if (itemPassivelPontuacao && item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                {
                    if (tempoExpiracaoLeituraAutomacao > 0 && DateTime.Now.Subtract(item.AbastecimentoAutomacao.DataHora).TotalMinutes > tempoExpiracaoLeituraAutomacao)
                    {
                        itemPassivelPontuacao = false;
                        abastecimentosAntigosPontuacaoNaoPermitida.Add(item.AbastecimentoAutomacao);
                    }
                }

                if (itemPassivelPontuacao)
                    itensPassiveisPontuacao.Add(item);
            }

            return itensPassiveisPontuacao;
        }

        /// <summary>
        /// Returns the record stored on the sale for this type. It returns null when the sale has
        /// no control object, no records, or none for this type.
        /// </summary>
        private static PontuacaoProgramaFidelidade obterDadosPontuacaoEmAndamento(ProgramasFidelidade tipoProgramaFidelidade, Data.Venda venda)
        {
            if (venda.ControlePontuacaoProgramasFidelidade != null && !Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade) && venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(tipoProgramaFidelidade))
                return venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade[tipoProgramaFidelidade];

            return null;
        }

        /// <summary>
        /// Searches a list read from the database, not the sale's dictionary, and returns the first
        /// match or null.
        /// </summary>
        private static PontuacaoProgramaFidelidade obterDadosPontuacaoProgramaEspecifico(ProgramasFidelidade tipoProgramaFidelidade, List<PontuacaoProgramaFidelidade> pontuacoes)
        {
            if (Util.IsNullOrEmpty(pontuacoes))
                return null;

            return pontuacoes.FirstOrDefault(p => p.ProgramaFidelidade == tipoProgramaFidelidade);
        }

        /// <summary>
        /// The registered person's document takes priority over the one typed for the consumer, and
        /// each must pass the CPF or CNPJ check. Example: a person with an invalid number and a
        /// consumer field holding a valid CPF gives that CPF; if both are invalid, the result is
        /// null.
        /// </summary>
        private static string obterCPFCNPJVenda(Data.Venda venda)
        {
            string cpfcnpj = null;

            Data.Pessoa pessoaVenda = venda.ObterPessoaVenda;

            if (pessoaVenda != null && (Util.CPFValido(pessoaVenda.NumeroCPFCNPJ) || Util.CNPJValido(pessoaVenda.NumeroCPFCNPJ)))
                cpfcnpj = pessoaVenda.NumeroCPFCNPJ;

            else if (venda.CPF_CNPJ_Consumidor != null && (Util.CPFValido(venda.CPF_CNPJ_Consumidor) || Util.CNPJValido(venda.CPF_CNPJ_Consumidor)))
                cpfcnpj = venda.CPF_CNPJ_Consumidor;

            return cpfcnpj;
        }

        /// <summary>
        /// Sends each programme's record that has items. It marks the record Ativado on success or
        /// ComErro on failure and saves it either way, so a failed send stays in the database with
        /// its error status. Messages are collected while the status banner is showing and are
        /// displayed only after it is hidden.
        /// </summary>
        internal static void EnviarPontuacao(Data.Venda venda)
        {

            if (listaProgramasFidelidadeAtivos == null)
                return;
            // Returns before showing any banner when no programme holds a record on the sale.
            if (venda.ControlePontuacaoProgramasFidelidade == null || Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade))
                return;

            // Banner example: with two programmes the text is "Gerando pontuação nos programas de
            // fidelidade"; with one programme named X it is "Gerando pontuação no programa 'X'".
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(String.Format("Gerando pontuação no{0} programa{0} {1}",
                (listaProgramasFidelidadeAtivos.Count > 1 ? "s" : String.Empty),
                (listaProgramasFidelidadeAtivos.Count > 1 ? "de fidelidade" : String.Format("'{0}'", listaProgramasFidelidadeAtivos[0].ObterNomeFantasia()))));

            Dictionary<ProgramasFidelidade, string> mensagensAlerta = new Dictionary<ProgramasFidelidade, string>();
            Dictionary<ProgramasFidelidade, string> mensagensErro = new Dictionary<ProgramasFidelidade, string>();

            foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
            {
                ProgramasFidelidade tipoPrograma = programaFidelidade.ObterTipoProgramaFidelidade();

                PontuacaoProgramaFidelidade dadosPontuacao = obterDadosPontuacaoEmAndamento(tipoPrograma, venda);

                if (dadosPontuacao == null || Util.IsNullOrEmpty(dadosPontuacao.ItensPontuacao))
                    continue;

                // Passed by ref, so the programme may replace the record; the status and the save
                // below apply to whatever record it hands back.
                ResultadoMetodo resultadoEnvio = programaFidelidade.EnviarPontuacao(ref dadosPontuacao);

                if (resultadoEnvio.Sucesso)
                {
                    dadosPontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Ativado;

                    if (!Util.IsNullOrTrimEmpty(resultadoEnvio.Mensagem))
                        mensagensAlerta.Add(tipoPrograma, resultadoEnvio.Mensagem);
                }
                else
                {
                    dadosPontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.ComErro;

                    if (!Util.IsNullOrTrimEmpty(resultadoEnvio.Mensagem))
                        mensagensErro.Add(tipoPrograma, resultadoEnvio.Mensagem);
                }

                DAO.Salvar(dadosPontuacao);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // Expired fuellings found at sale end are reported in a single message. Example with
            // one fuelling, one programme X and a 30-minute limit: "ATENÇÃO! O abastecimento
            // abaixo não gerou pontos no programa 'X', pois excedeu o limite de tempo (foi
            // realizado há mais de 30 minutos)." followed by the fuelling's description. With two
            // fuellings the wording becomes "Os abastecimentos", "geraram", "excederam" and "foram
            // realizados".
            if (!Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.AbastecimentosAntigosNaoPontuados))
            {
                List<string> descricoesAbastecimentosNaoPontuados = new List<string>();

                foreach (AbastecimentoAutomacao abastecimentoNaoPontuado in venda.ControlePontuacaoProgramasFidelidade.AbastecimentosAntigosNaoPontuados)
                    descricoesAbastecimentosNaoPontuados.Add(abastecimentoNaoPontuado.ObterDescricao());

                bool plural = descricoesAbastecimentosNaoPontuados.Count > 1;
                // The programme is named only when the sale holds records for exactly one
                // programme, taken from the first key; otherwise the generic plural is used. The
                // limit is read from the profile again, so the message shows the current value.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    String.Format("ATENÇÃO! O{0} abastecimento{0} abaixo não ger{1} pontos {2}, pois excede{6} o limite de tempo (fo{3} realizado{0} há mais de {4} minutos).\r\n\r\n{5}",
                    plural ? "s" : String.Empty,
                    plural ? "aram" : "ou",
                    (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Count == 1 ? String.Format("no programa '{0}'", obterNomeFantasiaPrograma(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Keys.ElementAt(0))) : "nos programas de fidelidade"),
                    plural ? "ram" : "i",
                    Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoLimiteAbastecimentoAntigoPontuacao)),
                    String.Join(Environment.NewLine, descricoesAbastecimentosNaoPontuados),
                    plural ? "ram" : "u"),
                    TiposMensagem.Atencao);
            }
            // Errors are shown before informational messages, and each one opens its own dialog.
            foreach (string mensagemErro in mensagensErro.Values)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Alerta);

            foreach (string mensagemAlerta in mensagensAlerta.Values)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemAlerta, TiposMensagem.Informacao);
        }

        /// <summary>
        /// Returns an empty string when the type is not among the started programmes.
        /// </summary>
        private static string obterNomeFantasiaPrograma(ProgramasFidelidade tipoPrograma)
        {
            if (listaProgramasFidelidadeAtivos == null || !listaProgramasFidelidadeAtivos.Any(p => p.ObterTipoProgramaFidelidade() == tipoPrograma))
                return String.Empty;

            return listaProgramasFidelidadeAtivos.First(p => p.ObterTipoProgramaFidelidade() == tipoPrograma).ObterNomeFantasia();
        }

        /// <summary>
        /// Reverses the points that the database holds as Ativado for this sale, rather than the
        /// records held in the sale's memory.
        /// </summary>
        internal static void CancelarPontuacao(Data.Venda venda)
        {
            if (listaProgramasFidelidadeAtivos == null)
                return;

            List<PontuacaoProgramaFidelidade> pontuacoes = recuperarPontuacoesVinculadas(venda);

            // Returns before showing any banner when no active record was found.
            if (Util.IsNullOrEmpty(pontuacoes))
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(String.Format("Estornando pontuação no{0} programa{0} {1}",
                (listaProgramasFidelidadeAtivos.Count > 1 ? "s" : String.Empty),
                (listaProgramasFidelidadeAtivos.Count > 1 ? "de fidelidade" : String.Format("'{0}'", listaProgramasFidelidadeAtivos[0].ObterNomeFantasia()))));

            Dictionary<ProgramasFidelidade, string> mensagensAlerta = new Dictionary<ProgramasFidelidade, string>();
            Dictionary<ProgramasFidelidade, string> mensagensErro = new Dictionary<ProgramasFidelidade, string>();

            foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
            {
                ProgramasFidelidade tipoPrograma = programaFidelidade.ObterTipoProgramaFidelidade();
                PontuacaoProgramaFidelidade dadosPontuacao = obterDadosPontuacaoProgramaEspecifico(tipoPrograma, pontuacoes);

                if (dadosPontuacao == null)
                    continue;

                // Links the loaded record back to the sale object passed in, before the programme
                // sees it.
                dadosPontuacao.Venda = venda;

                // On success the record becomes EstornadoPelaEmpresa and is saved. On failure it
                // is not saved, so it stays Ativado in the database and a later call will pick it
                // up again.
                ResultadoMetodo resultadoEnvio = programaFidelidade.EnviarEstornoPontuacao(ref dadosPontuacao);

                if (resultadoEnvio.Sucesso)
                {
                    dadosPontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.EstornadoPelaEmpresa;
                    DAO.Salvar(dadosPontuacao);

                    if (!Util.IsNullOrTrimEmpty(resultadoEnvio.Mensagem))
                        mensagensAlerta.Add(tipoPrograma, resultadoEnvio.Mensagem);
                }
                else
                {
                    if (!Util.IsNullOrTrimEmpty(resultadoEnvio.Mensagem))
                        mensagensErro.Add(tipoPrograma, resultadoEnvio.Mensagem);
                }
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            foreach (string mensagemErro in mensagensErro.Values)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Alerta);

            foreach (string mensagemAlerta in mensagensAlerta.Values)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemAlerta, TiposMensagem.Informacao);
        }

        /// <summary>
        /// NHibernate criteria query on the session. It returns the records for this sale whose
        /// stored numeric status equals Ativado converted to a short.
        /// </summary>
        private static List<PontuacaoProgramaFidelidade> recuperarPontuacoesVinculadas(Data.Venda venda)
        {
            var criteria = Sistema.Sessao.CreateCriteria<PontuacaoProgramaFidelidade>()
                .Add(NHibernate.Criterion.Restrictions.Eq("this.Venda", venda))
                .Add(NHibernate.Criterion.Restrictions.Eq("this.SituacaoNumerico", Convert.ToInt16(SituacoesPontuacaoProgramaFidelidade.Ativado)));

            return criteria.List<PontuacaoProgramaFidelidade>().ToList();
        }

        /// <summary>
        /// Collects receipt lines for every record on the sale, in dictionary order. It returns
        /// null when no programme started or the sale has no records, and an empty list when
        /// records exist but no programme supplies text.
        /// </summary>
        internal static List<string> ObterTextoImpressaoCupom(Data.Venda venda)
        {
            if (listaProgramasFidelidadeAtivos == null)
                return null;

            if (venda.ControlePontuacaoProgramasFidelidade == null || Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade))
                return null;

            List<string> textosImpressaoCupom = new List<string>();
            foreach (KeyValuePair<ProgramasFidelidade, PontuacaoProgramaFidelidade> pontuacaoProgramaFidelidade in venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade)
            {
                List<string> textosCupomPrograma = obterTextoImpressaoCupom(pontuacaoProgramaFidelidade.Value);
                if (!Util.IsNullOrEmpty(textosCupomPrograma))
                    textosImpressaoCupom.AddRange(textosCupomPrograma);
            }

            return textosImpressaoCupom;
        }

        /// <summary>
        /// The text comes from the started programme that matches the record's type. A record whose
        /// programme is not among those started yields null and adds nothing.
        /// </summary>
        private static List<string> obterTextoImpressaoCupom(PontuacaoProgramaFidelidade pontuacao)
        {
            if (listaProgramasFidelidadeAtivos == null)
                return null;

            IProgramaFidelidade programaFidelidade = listaProgramasFidelidadeAtivos.FirstOrDefault(p => p.ObterTipoProgramaFidelidade() == pontuacao.ProgramaFidelidade);

            if (programaFidelidade == null)
                return null;

            return programaFidelidade.ObterTextoImpressaoCupomFiscal(pontuacao);
        }

        /// <summary>
        /// True only when a programme of this type passed validation and started during the latest
        /// startup.
        /// </summary>
        public static bool VerificarInicializacaoPrograma(ProgramasFidelidade programaFidelidade)
        {
            if (listaProgramasFidelidadeAtivos == null)
                return false;

            return listaProgramasFidelidadeAtivos.Any(p => p.ObterTipoProgramaFidelidade() == programaFidelidade);
        }
        #region Pontuação do Período
        /// <summary>
        /// Sends each programme's batch for the cash register in start order and stops at the first
        /// failure, returning that result; programmes after it are not tried. It returns success
        /// when nothing has started, and otherwise the result of the last programme reached.
        /// </summary>
        public static ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);
            if (listaProgramasFidelidadeAtivos == null)
                return retorno;

            foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
            {
                retorno = programaFidelidade.EnviarPontuacaoEmLote(caixa);
                if (!retorno.Sucesso)
                {
                    break;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Follows the same stop-at-first-failure rule, for a chosen period and PDV number.
        /// </summary>
        public static ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);
            if (listaProgramasFidelidadeAtivos == null)
                return retorno;

            foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
            {
                retorno = programaFidelidade.EnviarPontuacaoEmLote(periodo, numeroPDV);
                if (!retorno.Sucesso)
                {
                    break;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Follows the same stop-at-first-failure rule, for the periodic background send.
        /// </summary>
        public static ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV)
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);
            if (listaProgramasFidelidadeAtivos == null)
                return retorno;

            foreach (IProgramaFidelidade programaFidelidade in listaProgramasFidelidadeAtivos)
            {
                retorno = programaFidelidade.ExecutarEnvioPeriodicoPontuacaoEmBackground(numeroPDV);
                if (!retorno.Sucesso)
                {
                    break;
                }
            }

            return retorno;
        }


        /// <summary>
        /// Period send limited to one programme type. It returns success without sending anything
        /// when that type has not started.
        /// </summary>
        public static ResultadoMetodo EnviarPontuacaoPeriodo(RetornoSelecaoPeriodo periodo, int numeroPDV, ProgramasFidelidade programaFidelidade)
        {
            ResultadoMetodo retorno = new ResultadoMetodo(true);
            if (listaProgramasFidelidadeAtivos == null)
                return retorno;

            IProgramaFidelidade programaSelecionado = listaProgramasFidelidadeAtivos.FirstOrDefault(p => p.ObterTipoProgramaFidelidade() == programaFidelidade);
            if (programaSelecionado == null)
                return retorno;

            return programaSelecionado.EnviarPontuacaoEmLote(periodo, numeroPDV);
        }

        #endregion
        #endregion
    }
}
