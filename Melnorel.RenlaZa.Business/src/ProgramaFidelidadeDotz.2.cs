/*
 * Turns retail sales into loyalty-program credits and sends them in batches to a remote SOAP
 * service. ValidarConfiguracao loads login, password, partner and location from configuration
 * profiles into fields that the login and request-building code use later. At the start of a sale
 * the customer supplies a card number or CPF/CNPJ. At the end, each eligible item gets points from
 * its value divided by a conversion factor, kept per promotion code. Stored pending scorings for a
 * date and shift window are later logged in once, grouped into requests of up to 30 sales, sent,
 * and marked as sent after each batch succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business.DotzSessionManager;
using Melnorel.RenlaZa.Business.DotzEarnManager;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// One instance keeps the credentials and ids read by ValidarConfiguracao in fields, so
    /// ValidarConfiguracao must run on the same instance before the batch sending methods log in.
    /// </summary>
    public class ProgramaFidelidadeDotz : Melnorel.RenlaZa.Data.Interfaces.IProgramaFidelidade
    {
        #region Atributos de instância

        private ProgramasFidelidade tipoProgramaFidelidade = ProgramasFidelidade.Dotz;
        /// <summary>
        /// Shown in every operator prompt, status text and refusal message this class produces.
        /// </summary>
        private string nomeFantasiaPrograma = "Dotz";

        /// <summary>
        /// Production endpoints, used only outside development mode and only when the matching
        /// Sistema URL setting is blank.
        /// </summary>
        private string urlWebServiceSessionManagerProducao = "http://bws.dotz.com.br:6000/v3.18/SessionManager.asmx";
        private string urlWebServiceEarnManagerProducao = "http://bws.dotz.com.br:6000/v3.18/EarnManager.asmx";

        /// <summary>
        /// Sandbox endpoints, chosen whenever CacheDados.ModoDesenvolvimento is true, whatever the
        /// Sistema URL settings hold.
        /// </summary>
        private string urlWebServiceSessionManagerTestes = "http://ws.sandbox.dotz.com.br/v3.16/SessionManager.asmx";
        private string urlWebServiceEarnManagerTestes = "http://ws.sandbox.dotz.com.br/v3.16/EarnManager.asmx";

        /// <summary>
        /// Fallback application code, parsed as a Guid in efetuarLoginDotz only when
        /// Sistema.DotzApplicationCode is blank.
        /// </summary>
        private string applicationCode = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Filled only by ValidarConfiguracao; until it runs, login requests and credit requests
        /// carry null and zero here.
        /// </summary>
        private string loginName;
        private string encryptedPassword;
        private int partnerId;
        private int locationId;

        #endregion Atributos de instância

        #region Métodos da interface IProgramaFidelidade

        /// <summary>
        /// Reads the four configuration profiles into the instance fields and refuses to activate
        /// the program unless login and password are non-empty and both ids are positive.
        /// </summary>
        public ResultadoMetodo ValidarConfiguracao()
        {
            #region ler perfis 

            loginName = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.DotzLogin);
            encryptedPassword = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.DotzSenha);
            // Any profile value that does not convert to a positive integer fails the completeness
            // check below.
            partnerId = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.DotzIDParceiro));
            locationId = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.DotzIDLoja));

            #endregion ler perfis 

            if (Util.IsNullOrEmpty(loginName) || Util.IsNullOrEmpty(encryptedPassword) || partnerId <= 0 || locationId <= 0)
            {
                return new ResultadoMetodo(false, $"ATENÇÃO! A configuração do programa de fidelidade '{nomeFantasiaPrograma}' está incompleta.\r\nO programa '{nomeFantasiaPrograma}' não poderá ser ativado." +
                                                   $"\r\n\r\nPor favor, revise as configurações do sistema.");
            }
            
            // Decryption happens only after the check passes, and the result overwrites the field
            // that efetuarLoginDotz sends. A second call re-reads the profile first, so the value
            // is never decrypted twice.
            encryptedPassword = Sistema.DescriptografarSenha(encryptedPassword);
            return new ResultadoMetodo(true);      
        }

        public ResultadoMetodo Iniciar()
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Called twice per sale: with inicioVenda true to decide whether to offer the program at
        /// all, and with false at the end to decide whether the finished sale may be scored.
        /// </summary>
        public ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            if (inicioVenda)
            {
                // At the start only normal sales and quotes (Orcamento) qualify; every other sale
                // type is refused without a message.
                if(venda.TipoVenda != TiposVenda.VendaNormal && venda.TipoVenda != TiposVenda.Orcamento)
                {
                    return new ResultadoMetodo (false);
                }
                else
                {
                    return new ResultadoMetodo(true);
                }
            }
            else
            {
                // Sales paid with a freight letter (carta frete) or a term note (nota prazo) count
                // as term sales.
                if (PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()) || PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()))
                {
                    // Term sales are refused unless the profile holds exactly the lowercase string
                    // "s".
                    if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.FidelidadeDotzEncargosVendaPrazo) != "s")
                    {
                        return new ResultadoMetodo(false, $"Esta venda não pode ser pontuada no programa '{nomeFantasiaPrograma}', pois contém pagamento a prazo");
                    }
                }

                // Uses the same lookup as prepararDadosPontuacao, so the employee checked here is
                // the one whose document is later sent with the credit.
                var vendedor = obterFuncionarioResponsavelPontuacaoDotz(venda);
                if (vendedor == null)
                {
                    return new ResultadoMetodo(false, $"Esta venda não pode ser pontuada no programa '{nomeFantasiaPrograma}', pois não possui um funcionário responsável");
                }
                else
                {
                    // A valid CPF is required because it is sent as EmployeeDocument on every
                    // credit request for this sale.
                    if (Util.IsNullOrTrimEmpty(vendedor.NumeroCPFCNPJ) || !Util.CPFValido(vendedor.NumeroCPFCNPJ))
                    {
                        return new ResultadoMetodo(false, $"Esta venda não pode ser pontuada no programa '{nomeFantasiaPrograma}', pois o cadastro do funcionário responsável não possui um CPF válido ({vendedor.Nome ?? string.Empty})");
                    }
                }

                return new ResultadoMetodo(true);
            }
        }

        /// <summary>
        /// Asks the operator for a card number or CPF/CNPJ until a valid value is entered or the
        /// prompt is cancelled. Returns a new scoring holding that value, or null on cancel.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            bool repetirOperacaoComunicacaoUsuario;
            PontuacaoProgramaFidelidade dadosPontuacao = null;

            do //o do...while é pra tentar enquanto o cliente não validar os dados no 'if' abaixo ou cancelar
            {
                repetirOperacaoComunicacaoUsuario = false;
                dadosPontuacao = null;

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(nomeFantasiaPrograma, $"Informe o número do cartão '{nomeFantasiaPrograma}'{Environment.NewLine}ou o CPF/CNPJ do cliente",
                                                            false, 0, null, null, 1, 16,    //aceita 1 até 16 caractere
                                                            true,                           //aceita texto
                                                            false, Util.ToDouble(cpfCnpj_jaInformado), true);
                // Any result other than OK leaves the repeat flag false, so the loop ends and null
                // is returned.
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    if (Util.IsNullOrTrimEmpty(retorno.Conteudo.ToString())) //cliente não informou nada
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Informe o número do cartão '{nomeFantasiaPrograma}', ou o CPF/CNPJ do cliente", TiposMensagem.Alerta);
                        repetirOperacaoComunicacaoUsuario = true;
                    }
                    else
                    {
                        var valorInformado = retorno.Conteudo.ToString().Trim();

                        // The trimmed length decides the check. For example, "12345678901" (11
                        // chars) is validated as a CPF, 14 chars as a CNPJ, 16 chars as a card
                        // number, and 12 chars is rejected outright.
                        if (valorInformado.Length == 11) //CPF
                        {
                            if (!Util.CPFValido(valorInformado))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF informado é inválido", TiposMensagem.Alerta);
                                repetirOperacaoComunicacaoUsuario = true;
                            }
                        }
                        else if (valorInformado.Length == 14) //CNPJ
                        {
                            if (!Util.CNPJValido(valorInformado))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CNPJ informado é inválido", TiposMensagem.Alerta);
                                repetirOperacaoComunicacaoUsuario = true;
                            }
                        }
                        else if (valorInformado.Length == 16) //cartão Dotz
                        {
                            if (!Util.NumeroCartaoCreditoValido(valorInformado))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do cartão Dotz informado é inválido", TiposMensagem.Alerta);
                                repetirOperacaoComunicacaoUsuario = true;
                            }
                        }
                        else //outro tamanho
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número completo do cartão Dotz (16 dígitos) ou o CPF/CNPJ do cliente", TiposMensagem.Alerta);
                            repetirOperacaoComunicacaoUsuario = true;
                        }

                        // The raw value is stored as NumeroCartao whatever its kind;
                        // prepararDadosPontuacao later tells CPF/CNPJ from card number again.
                        if (!repetirOperacaoComunicacaoUsuario)
                        {
                            dadosPontuacao = new PontuacaoProgramaFidelidade(tipoProgramaFidelidade);
                            dadosPontuacao.NumeroCartao = valorInformado;
                        }
                    }
                }
            }
            while (repetirOperacaoComunicacaoUsuario);

            return dadosPontuacao;
        }

        /// <summary>
        /// Computes points for each eligible item, adds one ItemPontuacaoProgramaFidelidade per
        /// scoring item to the scoring in progress, and adds a receipt line with the total. A null
        /// scoring (customer gave no card) yields null.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<ItemVenda> itensPassiveisPontuacao, PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            if (dadosPontuacaoEmAndamento == null)
                return null;

            Dictionary<int, double> dicionarioTotalPontuacaoPromocoes = new Dictionary<int, double>();

            int totalPontuacaoGeral;
            foreach (ItemVenda item in itensPassiveisPontuacao)
            {
                // Promotion code and conversion factor come from configuration per item, with the
                // most specific setting winning.
                recuperarParametrosPontuacaoItemDotz(item, out var codigoPromocaoDotz, out var fatorConversaoPontosDotz);

                // Items without a promotion or with a zero factor are skipped, which also prevents
                // dividing by zero.
                if (codigoPromocaoDotz > 0 && fatorConversaoPontosDotz > 0)
                {
                    // Example: an item worth 50.00 with factor 2.5 gets 20 points. The fractional
                    // value is stored per item and is not truncated here.
                    double qtdPontosDotzCalculada = item.ValorTotal / fatorConversaoPontosDotz;

                    if (qtdPontosDotzCalculada > 0)
                    {
                        if (dicionarioTotalPontuacaoPromocoes.ContainsKey(codigoPromocaoDotz))
                        {
                            dicionarioTotalPontuacaoPromocoes[codigoPromocaoDotz] += qtdPontosDotzCalculada;
                        }
                        else
                        {
                            dicionarioTotalPontuacaoPromocoes.Add(codigoPromocaoDotz, qtdPontosDotzCalculada);
                        }

                        //montar registro de pontuação para ser gravado no banco de dados
                        ItemPontuacaoProgramaFidelidade itemPontuacao = new ItemPontuacaoProgramaFidelidade();
                        itemPontuacao.ItemVenda = item;
                        itemPontuacao.NumeroItem = item.NumeroItem;
                        itemPontuacao.CodigoPromocao = codigoPromocaoDotz;
                        itemPontuacao.QtdPontos = qtdPontosDotzCalculada;
                        itemPontuacao.PontuacaoProgramaFidelidade = dadosPontuacaoEmAndamento;

                        dadosPontuacaoEmAndamento.ItensPontuacao.Add(itemPontuacao);
                    }
                }
            }

            // The printed total truncates each promotion's sum separately. For example, promotion
            // 7 with items of 1.6 and 2.7 points gives 4.3, which becomes 4; a promotion summing
            // to 0.9 adds nothing.
            totalPontuacaoGeral = 0;

            foreach (KeyValuePair<int, double> totalPromocao in dicionarioTotalPontuacaoPromocoes)
            {
                int qtdPontosPromocaoTruncado = (int)Math.Truncate(totalPromocao.Value);
                if (qtdPontosPromocaoTruncado > 0)
                {
                    totalPontuacaoGeral = totalPontuacaoGeral + qtdPontosPromocaoTruncado;
                }
            }

            // Only a positive total produces a receipt line; ObterTextoImpressaoCupomFiscal later
            // returns these lines.
            if (totalPontuacaoGeral > 0)
                dadosPontuacaoEmAndamento.LinhasTextoPontuacao.Add($"Nesta Compra Você Ganhou {totalPontuacaoGeral} Dotz!");

            return dadosPontuacaoEmAndamento;
        }

        /// <summary>
        /// Loads every configured value of the two scoring parameters that could apply to this item
        /// in one query, then picks the winning value of each.
        /// </summary>
        private void recuperarParametrosPontuacaoItemDotz(ItemVenda item, out int codigoPromocaoDotz, out double fatorConversaoPontosDotz)
        {
            var criteria = Sistema.Sessao.CreateCriteria<ValorParametroIntegracaoSistema>()
                                            .Add(Restrictions.Or(Restrictions.Eq("Parametro.Id", (int)Parametros.FatorConversaoPontosDotz),
                                                                 Restrictions.Eq("Parametro.Id", (int)Parametros.PromocoesDotz)));

            var disjunction = new Disjunction();

            // The company-wide row (no service) is always a candidate, so it acts as the fallback
            // for every item.
            disjunction.Add(Restrictions.And(Restrictions.Eq("EmpresaId", Sistema.IdEmpresa), Restrictions.IsNull("ServicoId")));

            // The branches are exclusive. An item with a product never looks at fuel or service
            // rows, and a product's level-1 group is added only alongside the product itself.
            if (item.Produto != null && item.Produto.Id > 0)
            {
                disjunction.Add(Restrictions.Eq("ProdutoId", item.Produto.Id));

                if (item.Produto.ProdutoNivel1 != null && item.Produto.ProdutoNivel1.Id > 0)
                {
                    disjunction.Add(Restrictions.Eq("ProdutoNivel1Id", item.Produto.ProdutoNivel1.Id));
                }
            }
            else if (item.Combustivel != null && item.Combustivel.Id > 0)
            {
                disjunction.Add(Restrictions.Eq("CombustivelId", item.Combustivel.Id));
            }
            else if (item.Servico != null && item.Servico.Id > 0)
            {
                // Service rows must also match the current company, unlike product and fuel rows.
                disjunction.Add(Restrictions.And(Restrictions.Eq("EmpresaId", Sistema.IdEmpresa), Restrictions.Eq("ServicoId", item.Servico.Id)));
            }

            criteria.Add(disjunction);

            List<ValorParametroIntegracaoSistema> valoresParametrosEncontrados = criteria.List<ValorParametroIntegracaoSistema>().ToList();

            string valorFatorConversaoPontosDotz = obterValorParametroSegundoOrdemPrecedencia(valoresParametrosEncontrados, (int)Parametros.FatorConversaoPontosDotz);
            string codigoPromocaoDotz_str = obterValorParametroSegundoOrdemPrecedencia(valoresParametrosEncontrados, (int)Parametros.PromocoesDotz);

            // Null from the lookup is replaced by an empty string before conversion. The promotion
            // code is reduced to its digits before parsing, so surrounding text in the setting is
            // ignored.
            fatorConversaoPontosDotz = Util.ToDouble(valorFatorConversaoPontosDotz ?? string.Empty);
            codigoPromocaoDotz = Util.ToInt32(Util.ObterApenasNumeros(codigoPromocaoDotz_str ?? string.Empty));
        }

        /// <summary>
        /// Among matching rows with a non-blank value, sorting descending by each id in turn puts
        /// rows with a product id first, then group, fuel, service and finally company-only rows,
        /// because unset ids sort lowest. If none match, the parameter's ValorPadrao is used, else
        /// null.
        /// </summary>
        private string obterValorParametroSegundoOrdemPrecedencia(List<ValorParametroIntegracaoSistema> valoresParametrosEncontrados, int idParametro)
        {
            var parametroEncontradoNoBanco = valoresParametrosEncontrados.Where(v => v.Parametro.Id == idParametro && !Util.IsNullOrTrimEmpty(v.Valor))
                                                                         .OrderByDescending(v => v.ProdutoId)
                                                                         .ThenByDescending(v => v.ProdutoNivel1Id)
                                                                         .ThenByDescending(v => v.CombustivelId)
                                                                         .ThenByDescending(v => v.ServicoId)
                                                                         .ThenByDescending(v => v.EmpresaId)
                                                                         .FirstOrDefault();

            if (parametroEncontradoNoBanco != null)
            {
                return parametroEncontradoNoBanco.Valor;
            }
            else
            {
                var definicaoParametroIntegracaoSistema = DAO.RecuperarUnico<ParametroIntegracaoSistema>(idParametro);

                if (definicaoParametroIntegracaoSistema != null)
                    return definicaoParametroIntegracaoSistema.ValorPadrao;
            }

            return null;
        }

        public ResultadoMetodo EnviarPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo EnviarEstornoPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Sends pending scorings for an operator-chosen date and shift range.
        /// </summary>
        public ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            DateTime dataInicial = periodo.DataInicial;
            int turnoInicial = periodo.TurnoInicial;
            DateTime dataFinal = periodo.DataFinal;
            int turnoFinal = periodo.TurnoFinal;

            Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Verificando existência de pontuações do programa Dotz no período de {dataInicial:dd/MM/yyyy} (turno {turnoInicial}) até {dataFinal:dd/MM/yyyy} (turno {turnoFinal}) que estejam com o envio pendente");
            return enviarPontuacoesPendentesPeriodo(dataInicial, dataFinal, turnoInicial, turnoFinal);
        }

        /// <summary>
        /// Uses a window from ten days before the cashier's movement date to that date, at the same
        /// shift on both ends. For example, movement on the 20th in shift 2 covers the 10th shift 2
        /// through the 20th shift 2.
        /// </summary>
        public ResultadoMetodo EnviarPontuacaoEmLote(Caixa caixa)
        {
            DateTime dataInicial = caixa.DataMovimento.AddDays(-10);
            int turnoInicial = caixa.Turno;
            DateTime dataFinal = caixa.DataMovimento;
            int turnoFinal = caixa.Turno;

            Util.GerarLog(TiposLog.DOTZProcessoPontuacao, "Verificando existência de pontuações do programa Dotz dos últimos 10 dias que estejam com o envio pendente");
            return enviarPontuacoesPendentesPeriodo(dataInicial, dataFinal, turnoInicial, turnoFinal);
        }

        /// <summary>
        /// Logs in once, loads the pending scorings of the window, then repeatedly builds and sends
        /// batches of up to 30 until a pass finds nothing left. On success it returns the number of
        /// scorings processed; the first failed batch stops it with a message.
        /// </summary>
        private ResultadoMetodo enviarPontuacoesPendentesPeriodo(DateTime dataInicial, DateTime dataFinal, int turnoInicial, int turnoFinal)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento($"Preparando envio de pontuações ao programa de fidelidade {nomeFantasiaPrograma}");

            // The single session from this login is reused for every batch below.
            PartnerLoginResponse login = efetuarLoginDotz();
            if (login == null || login.Result == null)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return new ResultadoMetodo(false, $"Houve um erro na tentativa de autenticação no programa de fidelidade {nomeFantasiaPrograma}.");
            }

            // A response whose ResultCode is anything but Success is refused here, with the code
            // written to the log.
            if (login.Result.ResultCode != DotzSessionManager.ResultCode.Success)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Falha no login no programa Dotz: " + login.Result.ResultCode);
                return new ResultadoMetodo(false, $"Não foi possível efetuar autenticação no programa de fidelidade {nomeFantasiaPrograma}.");
            }

            var pontuacoes = Venda.RecuperarPontuacoesFidelidadeValidasPorPeriodoComEnvioPendente(tipoProgramaFidelidade, dataInicial, turnoInicial, dataFinal, turnoFinal, false, false, false);

            if (Util.IsNullOrEmpty(pontuacoes))
            {
                Util.GerarLog(TiposLog.DOTZProcessoPontuacao, "Não foi encontrada nenhuma pontuação nessas condições");
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return new ResultadoMetodo(true);
            }

            // Batch size is counted in sales (scorings), not in requests; one sale can add several
            // requests, one per promotion.
            int qtdPontuacoesLote = 30;
            Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Foi(ram) encontrada(s) {pontuacoes.Count} pontuação(ões) nessas condições, vai iniciar o envio em lotes de {qtdPontuacoesLote} vendas cada.");

            int numeroLote = 0;
            int numeroItemPercorrido = 0;
            var metodo = new ResultadoMetodo(true);
            List<PontuacaoProgramaFidelidade> pontuacoesProcessando = new List<PontuacaoProgramaFidelidade>();
            IList<CreditTransactionRequest> creditTransactionList = new List<CreditTransactionRequest>();

            // Each pass clears both working lists, so a batch holds only scorings gathered in that
            // pass.
            do
            {
                pontuacoesProcessando.Clear();
                creditTransactionList.Clear();

                int itensFaltamPass = pontuacoes.Count - numeroItemPercorrido;
                if (itensFaltamPass > 0)
                {
                    Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Iniciando lote {numeroLote + 1} de envio de pontuações ao programa Dotz");

                    // This count feeds only the progress text; the batch itself is limited by the
                    // break further down.
                    int qtdItensNestePass = itensFaltamPass < qtdPontuacoesLote ? itensFaltamPass : qtdPontuacoesLote;

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento($"Enviando pontuações ao programa '{nomeFantasiaPrograma}' ({numeroItemPercorrido + qtdItensNestePass} de {pontuacoes.Count})");

                    #region montar lista de pontuações do lote corrente
                    // The whole list is scanned again on every pass. Scorings sent earlier were
                    // set to Enviada, so only still-pending ones are gathered here.
                    foreach (PontuacaoProgramaFidelidade pontuacao in pontuacoes)
                    {
                        if (pontuacao.SituacaoEnvio == SituacoesEnvioPontuacaoProgramaFidelidade.Pendente)
                        {
                            // prepararDadosPontuacao appends to the same list and returns it, so
                            // requests from every scoring in the batch accumulate together.
                            creditTransactionList = prepararDadosPontuacao(pontuacao, creditTransactionList, numeroLote + 1);
                            pontuacoesProcessando.Add(pontuacao);

                            if (pontuacoesProcessando.Count >= qtdPontuacoesLote) //chegou no limite de itens do lote
                                break;
                        }
                    }
                    #endregion
                }

                if (Util.IsNullOrEmpty(pontuacoesProcessando))
                {
                    // Reached when all scorings are processed or none was pending. The third
                    // argument reports how many were processed, and the loop condition then ends
                    // the loop.
                    metodo = new ResultadoMetodo(true, null, numeroItemPercorrido);
                }
                else
                {
                    #region enviar lote atual ao Dotz
                    CreditTransactionListResponse gridlistResponse = null;
                    bool erroEnviarLote = false;

                    // The request list can be empty when every promotion group of the batch
                    // truncated to zero points. Nothing is sent, but those scorings are still
                    // marked as sent below, so they are not retried.
                    if (creditTransactionList.Count > 0)
                    {
                        Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Vai enviar o lote {numeroLote + 1} ao programa Dotz");
                        gridlistResponse = efetuarPontuacao(creditTransactionList, login);

                        if (gridlistResponse == null || gridlistResponse.Result == null || gridlistResponse.Result.ResultCode != DotzEarnManager.ResultCode.Success)
                        {
                            erroEnviarLote = true;
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Lote {numeroLote + 1} enviado com sucesso");
                        }
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Não é necessário enviar o lote {numeroLote + 1}, pois ele ficou vazio");
                    }
                    #endregion

                    if (erroEnviarLote == false)
                    {
                        #region atualizar status da pontuação no lote atual
                        List<ComandoBD> comandosBD = new List<ComandoBD>();
                        foreach (var pont in pontuacoesProcessando)
                        {
                            pont.SituacaoEnvio = SituacoesEnvioPontuacaoProgramaFidelidade.Enviada;
                            comandosBD.Add(new ComandoBD(pont, TipoComandoBD.Atualizar));
                        }

                        // All status changes of one batch are written in a single transaction
                        // call, after the remote service accepted the batch.
                        DAO.ExecutarComandosTransacionados(comandosBD);
                        Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Atualizados os status das pontuações do lote {numeroLote + 1}");
                        #endregion

                        // This counter, not the list scan, tells the next pass whether anything
                        // remains.
                        numeroItemPercorrido = numeroItemPercorrido + pontuacoesProcessando.Count;
                        numeroLote++;
                    }
                    else
                    {
                        #region finalizar método indicando falha
                        string mensagem;
                        // A null response means the service call threw or returned nothing;
                        // otherwise the service's own code and message are reported.
                        if (gridlistResponse == null || gridlistResponse.Result == null)
                        {
                            mensagem = $"Falha ao enviar pontuação do programa de fidelidade Dotz:{Environment.NewLine}{Environment.NewLine}Erro no acesso ao WebService";
                        }
                        else
                        {
                            mensagem = $"Falha ao enviar pontuação do programa de fidelidade Dotz:{Environment.NewLine}{Environment.NewLine}{gridlistResponse.Result.ResultCode} - {gridlistResponse.Result.ResultMessage}";
                        }

                        Util.GerarLog(TiposLog.DOTZProcessoPontuacao, mensagem);
                        metodo = new ResultadoMetodo(false, mensagem);
                        #endregion

                        // Batches already accepted stay marked Enviada. The failed batch stays
                        // pending and is picked up by the next run.
                        break;
                    }
                }
            }
            while (Util.IsNullOrEmpty(pontuacoesProcessando) == false); //interrompe quando um pass de lote de itens de venda for vazio

            // The status display is hidden on every exit path of this method, including each early
            // return above.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return metodo;
        }

        public ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return tipoProgramaFidelidade;
        }

        public string ObterNomeFantasia()
        {
            return nomeFantasiaPrograma;
        }

        /// <summary>
        /// Returns the lines that ExecutarOperacoesFimVenda added, so it is empty when no positive
        /// total was reached.
        /// </summary>
        public List<String> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            return pontuacao.LinhasTextoPontuacao;
        }

        #endregion Métodos da interface IProgramaFidelidade

        #region Métodos privados

        /// <summary>
        /// Calls the session service's PartnerLogin with the login and password fields. Any
        /// exception is logged and turned into null, which the caller reports as an authentication
        /// error.
        /// </summary>
        private PartnerLoginResponse efetuarLoginDotz()
        {
            PartnerLoginResponse result = null;

            string dotzURLServiceSessionManager;
            // Endpoint choice: sandbox in development mode, otherwise the Sistema setting, or the
            // built-in production address when that setting is blank.
            if (CacheDados.ModoDesenvolvimento)
            {
                dotzURLServiceSessionManager = urlWebServiceSessionManagerTestes;
            }
            else
            {
                if (Util.IsNullOrTrimEmpty(Sistema.URLWebServiceDotzSessionManager))
                {
                    dotzURLServiceSessionManager = urlWebServiceSessionManagerProducao;
                }
                else
                {
                    dotzURLServiceSessionManager = Sistema.URLWebServiceDotzSessionManager;
                }
            }

            Guid aplicationCode;
            // A non-blank Sistema.DotzApplicationCode overrides the built-in code; either one must
            // be a valid Guid string.
            if (Util.IsNullOrTrimEmpty(Sistema.DotzApplicationCode))
                aplicationCode = new Guid(this.applicationCode);
            else
                aplicationCode = new Guid(Sistema.DotzApplicationCode);

            try
            {
                SessionManagerSoapClient smcService = new SessionManagerSoapClient("SessionManagerSoap", dotzURLServiceSessionManager);

                PartnerInformationRequest partnerInformationRequest = new PartnerInformationRequest
                {
                    LoginName = loginName,
                    EncryptedPassword = encryptedPassword
                };

                ApplicationInformationRequest applicationInformationRequest = new ApplicationInformationRequest
                {
                    ApplicationCode = aplicationCode
                };

                // The client is closed only after a successful call; on an exception control goes
                // straight to the catch.
                result = smcService.PartnerLogin(partnerInformationRequest, applicationInformationRequest);
                smcService.Close();

            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"ERRO no login no sistema Dotz: {Util.GetExceptionDetails(ex)}");
                return null;
            }

            return result;
        }

        /// <summary>
        /// Turns one sale's scoring into one credit request per promotion code, appends those with
        /// at least one point to creditTransactionList, and returns that same list.
        /// </summary>
        private IList<CreditTransactionRequest> prepararDadosPontuacao(PontuacaoProgramaFidelidade dadosPontuacao, IList<CreditTransactionRequest> creditTransactionList, int numeroLoteEnvio)
        {
            //determinar se número de pontuação é compatível com CPF/CNPJ ou número do cartão Dotz
            bool numeroCartaoDotzComCPF_CNPJ;
            // A value that passes the CPF or CNPJ check goes as CustomerDocument; anything else,
            // such as a 16-digit card number, goes as CustomerCardNumber.
            if (Util.CPFValido(dadosPontuacao.NumeroCartao) || Util.CNPJValido(dadosPontuacao.NumeroCartao))
            {
                numeroCartaoDotzComCPF_CNPJ = true;
            }
            else
            {
                numeroCartaoDotzComCPF_CNPJ = false;
            }

            // The employee is assumed to exist here because AnalisarPermissaoPontuacao refused
            // scoring without one.
            Funcionario vendedor = obterFuncionarioResponsavelPontuacaoDotz(dadosPontuacao.Venda);

            /*
             * uma pontuação da Dotz não pode conter itens (CreditTransactionItem) com CO_PROMOCAO diferentes. 
             * 
             * O que o código abaixo faz é: separar a lista de itens válidos para pontuação referentes a esta venda corrente em grupos de acordo com o CO_PROMOCAO selecionado na configuração de produtos/combustíveis,
             * e depois enviar N pontuações, uma para cada CO_PROMOCAO, 
             * contendo somente os itens de cada grupo da pontuação ativa.
             * */
            foreach (var grupoPontuacao in dadosPontuacao.ItensPontuacao.GroupBy(i => i.CodigoPromocao))
            {
                int codigoPromocao = grupoPontuacao.Key;
                List<ItemPontuacaoProgramaFidelidade> itensPontuacao = grupoPontuacao.ToList();

                #region preencher modelo de dados da Dotz
                var creditTransaction = new CreditTransactionRequest();

                if (numeroCartaoDotzComCPF_CNPJ)
                {
                    creditTransaction.CustomerDocument = dadosPontuacao.NumeroCartao;
                }
                else
                {
                    creditTransaction.CustomerCardNumber = dadosPontuacao.NumeroCartao;
                }

                creditTransaction.PartnerId = partnerId;
                creditTransaction.LocationId = locationId;
                creditTransaction.TicketCheckoutDate = dadosPontuacao.Venda.DataHoraInicioOperacaoCPU;
                creditTransaction.EmployeeDocument = vendedor.NumeroCPFCNPJ;
                // The fiscal document number identifies the ticket and the PDV number identifies
                // the device on the service side.
                creditTransaction.TicketId = dadosPontuacao.Venda.NumeroDocumentoFiscal.ToString();
                creditTransaction.DeviceId = dadosPontuacao.Venda.Caixa.NumeroPDV.ToString();
                creditTransaction.ProductId = 0;
                creditTransaction.OfferId = codigoPromocao;
                // Purchase value is the full value of the grouped sale items, not just their
                // point-earning share.
                creditTransaction.PurchaseValue = (decimal)itensPontuacao.Sum(i => i.ItemVenda.ValorTotal);
                // Each item's quantity is truncated before summing. Example: quantities 2.5 and
                // 0.4 give 2 + 0 = 2.
                creditTransaction.Quantity = (int)itensPontuacao.Sum(i => Math.Truncate(i.ItemVenda.Quantidade)); //EXIGÊNCIA: quantidade sempre inteiro
                // Example: two fuel items of 0.4 and 0.3 truncate to 0, so the request is sent
                // with quantity 1.
                if (creditTransaction.Quantity == 0)
                    creditTransaction.Quantity = 1; //a exigência acima vale para os casos em que a venda tem produtos com quantidades inferiores a 1.
                // Points are truncated only after summing the group. Example: items with 0.6 and
                // 0.7 points give 1.3, which becomes 1 point, although each item alone would be
                // worth 0.
                creditTransaction.Points = (int)Math.Truncate(itensPontuacao.Sum(i => i.QtdPontos)); //EXIGÊNCIA: Pontuações unitárias, por item com quantidades inferiores a 1, valem ZERO
                #endregion

                // Groups whose truncated sum is zero are only logged and never sent. Their sale is
                // still marked as sent once its batch completes.
                if (creditTransaction.Points > 0) //se a soma dos pontos dos itens calcularam 1 ou mais pontos
                {
                    Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"Incluindo pontuação com ID {dadosPontuacao.Id} no lote {numeroLoteEnvio}, referente à venda com ID {dadosPontuacao.Venda.Id}: Cód. Promoção: {creditTransaction.OfferId} - Pontos: {creditTransaction.Points} {(itensPontuacao.Count() > 1 ? $"(referente ao agrupamento dos itens de pontuação com IDs {string.Join(",", itensPontuacao.Select(i => i.Id))})" : $"(referente ao item de pontuação com ID {itensPontuacao.ElementAt(0).Id})")}");

                    creditTransactionList.Add(creditTransaction);
                }
                else
                {
                    Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"DESCARTANDO pontuação com ID {dadosPontuacao.Id} no lote {numeroLoteEnvio}, referente à venda com ID {dadosPontuacao.Venda.Id}: Cód. Promoção: {creditTransaction.OfferId} - Pontos: {creditTransaction.Points} {(itensPontuacao.Count() > 1 ? $"(referente ao agrupamento dos itens de pontuação com IDs {string.Join(",", itensPontuacao.Select(i => i.Id))})" : $"(referente ao item de pontuação com ID {itensPontuacao.ElementAt(0).Id})")}");
                }
            }

            return creditTransactionList;
        }

        /// <summary>
        /// Prefers the attendant who opened the sale and falls back to the sale's responsible
        /// employee; the result may still be null.
        /// </summary>
        private static Funcionario obterFuncionarioResponsavelPontuacaoDotz(Data.Venda venda)
        {
            var vendedor = Venda.ObterAtendenteResponsavelAberturaVenda(venda, false);
            if (vendedor == null) //o item responsável não existe na lista, então pode ser que seja outro funcionário (provavelmente o principal da venda)
            {
                vendedor = venda.FuncionarioResponsavel;
            }

            return vendedor;
        }

        /// <summary>
        /// Sends every request of the batch in one CreditTransactionListEntry call, authenticated
        /// by the session token from the earlier login. Exceptions are logged and turned into null,
        /// which the caller treats as a failed batch.
        /// </summary>
        private CreditTransactionListResponse efetuarPontuacao(IList<CreditTransactionRequest> creditTransactionList, PartnerLoginResponse login)
        {
            // Same endpoint selection as efetuarLoginDotz, but using the earn-manager addresses
            // and setting.
            string dotzURLServiceEarnManager;
            if (CacheDados.ModoDesenvolvimento)
            {
                dotzURLServiceEarnManager = urlWebServiceEarnManagerTestes;
            }
            else
            {
                if (Util.IsNullOrTrimEmpty(Sistema.URLWebServiceDotzEarnManager))
                {
                    dotzURLServiceEarnManager = urlWebServiceEarnManagerProducao;
                }
                else
                {
                    dotzURLServiceEarnManager = Sistema.URLWebServiceDotzEarnManager;
                }
            }

            CreditTransactionListResponse result = null;

            try
            {
                CreditTransactionListRequest creditTransactioListRequest = new CreditTransactionListRequest();
                creditTransactioListRequest.ListCredits = creditTransactionList.ToArray();

                var emService = new EarnManagerSoapClient("EarnManagerSoap", dotzURLServiceEarnManager);
                // login.SessionContext is read without a null check;
                // enviarPontuacoesPendentesPeriodo calls this only after login returned Success.
                result = emService.CreditTransactionListEntry(creditTransactioListRequest, login.SessionContext.SessionToken);
                emService.Close();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.DOTZProcessoPontuacao, $"ERRO no envio da pontuação para o sistema Dotz: {Util.GetExceptionDetails(ex)}");
                return null;
            }

            return result;
        }

        #endregion Métodos privados
    }
}
