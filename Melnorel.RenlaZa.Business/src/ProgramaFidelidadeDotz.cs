/*
 * Connects sales to a points-based loyalty program. It validates configuration and sale
 * eligibility, captures the customer's card number or CPF/CNPJ when a sale starts, computes
 * fractional points per item when it ends, and later sends pending point records in batches to
 * SOAP web services. ValidarConfiguracao has to run before any sending, because it fills the
 * credentials and the partner and location ids that the login and transaction requests read. At
 * the end of a sale, each item's campaign code and conversion factor come from an NHibernate query
 * resolved by a precedence order. Batch sending logs in once, groups each record's items by
 * campaign into whole-point credit transactions, posts up to 30 records per request, and sets each
 * successful batch to Enviada through DAO.ExecutarComandosTransacionados before it builds the next
 * one.
 */
using Melnorel.RenlaZa.Business.DotzEarnManager;
using Melnorel.RenlaZa.Business.DotzSessionManager;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class ProgramaFidelidadeDotz : IProgramaFidelidade
    {
        #region Campos
        /// <summary>
        /// These fields start empty and only ValidarConfiguracao fills them; efetuarLoginDotz and
        /// prepararDadosPontuacao read them, so any call made before validation would use unset
        /// values.
        /// </summary>
        private string loginName;
        private string encryptedPassword;
        private int partnerId;
        private int locationId;

        /// <summary>
        /// This program type tags the records created in ExecutarOperacoesInicioVenda and also
        /// filters the pending records loaded for batch sending.
        /// </summary>
        private ProgramasFidelidade tipoProgramaFidelidade = ProgramasFidelidade.Dotz;
        private string nomeFantasiaPrograma = "Dotz";
        /// <summary>
        /// The production endpoints apply only outside development mode, and only when the system
        /// has no URL configured; in development mode the test endpoints below are always used.
        /// </summary>
        private string urlWebServiceSessionManagerProducao = "http://bws.dotz.com.br:6000/v3.18/SessionManager.asmx";
        private string urlWebServiceEarnManagerProducao = "http://bws.dotz.com.br:6000/v3.18/EarnManager.asmx";
        private string urlWebServiceSessionManagerTestes = "http://ws.sandbox.dotz.com.br/v3.16/SessionManager.asmx";
        private string urlWebServiceEarnManagerTestes = "http://ws.sandbox.dotz.com.br/v3.16/EarnManager.asmx";
        /// <summary>
        /// This is the fallback application code for login when Sistema.DotzApplicationCode is
        /// blank; it must be a valid Guid string, because it is parsed before the login's try
        /// block.
        /// </summary>
        private string applicationCode = "00000000-0000-0000-0000-000000000000";
        #endregion

        /// <summary>
        /// Reads the four settings from the generic profile store and rejects the configuration
        /// when the login or password is empty or either id is zero or negative; the failure
        /// message names the program and asks for the settings to be reviewed.
        /// </summary>
        public ResultadoMetodo ValidarConfiguracao()
        {
            this.loginName = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Dotz_LoginName);
            this.encryptedPassword = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Dotz_EncryptedPassword);
            this.partnerId = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Dotz_PartnerId));
            this.locationId = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Dotz_LocationId));
            if (Util.IsNullOrEmpty(this.loginName) || Util.IsNullOrEmpty(this.encryptedPassword) || this.partnerId <= 0 || this.locationId <= 0)
                return new ResultadoMetodo(false, string.Format("ATENÇÃO! A configuração do programa de fidelidade '{0}' está incompleta." + "\r\n" + "O programa '{0}' não poderá ser ativado." + "\r\n\r\n" + "Por favor, revise as configurações do sistema.", this.nomeFantasiaPrograma));
            else
            {
                // Decryption runs only after the emptiness check, which looks at the encrypted
                // value; from here on the field holds the form that the login request sends.
                this.encryptedPassword = Sistema.DescriptografarSenha(this.encryptedPassword);
                return new ResultadoMetodo(true);
            }
        }

        public ResultadoMetodo Iniciar()
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Called once with inicioVenda true, which only filters by sale type, and once with false,
        /// which checks payments and the responsible employee. A refusal at the start carries no
        /// message, while a refusal at the end explains why the sale is not scored.
        /// </summary>
        public ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            //Se for o início da venda, procedendo apenas se for normal ou de compras
            if (inicioVenda)
            {
                // Only Normal and Compras sales can start scoring; every other type is refused
                // without a message.
                if (venda.TipoVenda != TiposVenda.Normal &&
                    venda.TipoVenda != TiposVenda.Compras)
                {
                    return new ResultadoMetodo(false);
                }
            }
            else
            {
                //Se for o final da venda, só pontuando se não tiver pagamento a prazo
                if (PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()) || PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()))
                {
                    // A sale with a CartaFrete or NotaPrazo payment is refused unless the profile
                    // value is exactly the lowercase string "s"; "S", an empty value or anything
                    // else keeps the refusal.
                    if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Dotz_PermitirCompraTicket)!="s")
                        return new ResultadoMetodo(false, "Esta venda não pode ser pontuada no programa '" + this.nomeFantasiaPrograma + "', pois contém pagamento a prazo");
                }
                
                // The employee is required because prepararDadosPontuacao later sends this same
                // employee's document as EmployeeDocument.
                Data.Funcionario atendente = obterFuncionarioResponsavelPontuacaoDotz(venda);
                if (atendente == null)
                    return new ResultadoMetodo(false, "Esta venda não pode ser pontuada no programa '" + this.nomeFantasiaPrograma + "', pois não possui um funcionário responsável");
                else
                {
                    // The document must pass CPF validation specifically, so an employee
                    // registered with a CNPJ is refused as well.
                    if (Util.IsNullOrTrimEmpty(atendente.NumeroCPFCNPJ) || !Util.CPFValido(atendente.NumeroCPFCNPJ))
                        return new ResultadoMetodo(false, string.Format("Esta venda não pode ser pontuada no programa '{0}', pois o cadastro do funcionário responsável não possui um CPF válido ({1})", this.nomeFantasiaPrograma, atendente.Nome ?? string.Empty));
                }
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Prompts until the operator enters an identifier that passes its check, or leaves the
        /// dialog with a non-OK result. In that case null is returned, and
        /// ExecutarOperacoesFimVenda reads null as no scoring for the sale. The CPF/CNPJ already
        /// informed is converted to a number and offered as the initial value.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            bool reiterarSolicitacao = false;
            PontuacaoProgramaFidelidade retorno = null;
            do
            {
                reiterarSolicitacao = false;
                retorno = null;

                RetornoComunicacaoUsuario solicitacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(
                    this.nomeFantasiaPrograma,
                    "Informe o número do cartão '" + this.nomeFantasiaPrograma + "'" + Environment.NewLine + "ou o CPF/CNPJ do cliente",
                    false, 0, null, null, 1, 16, true, false, Util.ToDouble(cpfCnpj_jaInformado), true);

                // Any result other than OK leaves reiterarSolicitacao false and retorno null, so
                // the loop ends and null is returned.
                if (solicitacao.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    if (Util.IsNullOrTrimEmpty(solicitacao.Conteudo.ToString()))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número do cartão '" + this.nomeFantasiaPrograma + "', ou o CPF/CNPJ do cliente", TiposMensagem.Alerta);
                        reiterarSolicitacao = true;
                    }
                    else
                    {
                        // The length picks the check: 11 digits as a CPF, 14 as a CNPJ, and 16 as
                        // a card number through Util.NumeroCartaoCreditoValido. Any other length
                        // is rejected; for example, a 12-digit entry shows the full-number alert
                        // and prompts again.
                        string numeroCartao = solicitacao.Conteudo.ToString().Trim();
                        if (numeroCartao.Length == 11)
                        {
                            if (!Util.CPFValido(numeroCartao))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF informado é inválido", TiposMensagem.Alerta);
                                reiterarSolicitacao = true;
                            }
                        }
                        else if (numeroCartao.Length == 14)
                        {
                            if (!Util.CNPJValido(numeroCartao))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CNPJ informado é inválido", TiposMensagem.Alerta);
                                reiterarSolicitacao = true;
                            }
                        }
                        else if (numeroCartao.Length == 16)
                        {
                            if (!Util.NumeroCartaoCreditoValido(numeroCartao))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do cartão Dotz informado é inválido", TiposMensagem.Alerta);
                                reiterarSolicitacao = true;
                            }
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número completo do cartão Dotz (16 dígitos) ou o CPF/CNPJ do cliente", TiposMensagem.Alerta);
                            reiterarSolicitacao = true;
                        }

                        // Only an entry that passed its check creates the record. The trimmed text
                        // is kept as NumeroCartao, and prepararDadosPontuacao later uses it to
                        // decide whether it goes out as a customer document or as a card number.
                        if (!reiterarSolicitacao)
                        {
                            retorno = new PontuacaoProgramaFidelidade(this.tipoProgramaFidelidade);
                            retorno.NumeroCartao = numeroCartao;
                        }
                    }
                }
            }
            while (reiterarSolicitacao);

            return retorno;
        }

        /// <summary>
        /// Turns the eligible items into per-item point records on the record created at sale
        /// start, and adds a receipt line with the whole points earned. It returns null when no
        /// record was started; otherwise it returns the same instance with ItensPontuacao and
        /// LinhasTextoPontuacao appended.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<ItemVenda> itensPassiveisPontuacao, PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            if (dadosPontuacaoEmAndamento == null)
                return null;

            // Running fractional total per campaign code; it is used only to compute the whole
            // number printed on the receipt.
            Dictionary<int, double> pontosPorPromocao = new Dictionary<int, double>();
            foreach (ItemVenda item in itensPassiveisPontuacao)
            {
                int codigoPromocaoDotz;
                double fatorConversaoPontosDotz;

                // Each item triggers its own database query for its parameters.
                recuperarParametrosPontuacaoItemDotz(item, out codigoPromocaoDotz, out fatorConversaoPontosDotz);

                //Se não encontrou os parâmetros, não irá pontuar esse produto
                //Isso pode ocorrer caso a edição da configuração dos parâmetros da sub-integração tenha 
                //sido feita em uma sessão do Web Admin antiga, em uma base ainda não atualizada (até depois 
                //que a estação local de caixa se conectar na estação Servidor e baixar a atualização do banco de dados)
                if (codigoPromocaoDotz <= 0 || fatorConversaoPontosDotz <= 0)
                    continue;

                // Points are the item total divided by the conversion factor, kept fractional; an
                // item worth 25.00 with factor 10 yields 2.5 points.
                double qtdPontosItem = item.ValorTotal / fatorConversaoPontosDotz;
                if (qtdPontosItem <= 0) //Se o item ainda assim não gerou pontos, segue a vida
                    continue;

                //Totaliza a(s) quantidade(s) de pontos por promoção para respeitar 1.0 pontos por documento fiscal 
                //(conforme regra definida pela Bandeira Dotz, pois por congfiguração ao mandar mais de 1.0 pontos por linha 
                //de TicketLine, o Dotz Cloud arredondava a parte fracionada, assim como pegava somente a menor promoção e desprezava as maiores)
                if (pontosPorPromocao.ContainsKey(codigoPromocaoDotz))
                    pontosPorPromocao[codigoPromocaoDotz] += qtdPontosItem;
                else
                    pontosPorPromocao.Add(codigoPromocaoDotz, qtdPontosItem);


                //Criando registro de pontuação de item
                ItemPontuacaoProgramaFidelidade itemPontuacao = new ItemPontuacaoProgramaFidelidade();
                itemPontuacao.ItemVenda = item;
                itemPontuacao.NumeroItem = item.NumeroItem;
                itemPontuacao.CodigoPromocao = codigoPromocaoDotz;
                itemPontuacao.QtdPontos = qtdPontosItem;
                // The back reference links the item to its parent record on both sides, next to
                // the Add that follows.
                itemPontuacao.PontuacaoProgramaFidelidade = dadosPontuacaoEmAndamento;
                dadosPontuacaoEmAndamento.ItensPontuacao.Add(itemPontuacao);
            }

            //Efetivando frações de pontuação até completar 1.0, pois o Dotz Cloud não aceita quantidade de pontos fracionada na mesma request 
            //(conforme regra definida pela Bandeira Dotz, pois por congfiguração ao mandar mais de 1.0 pontos por linha 
            //de TicketLine, o Dotz Cloud arredondava a parte fracionada, assim como pegava somente a menor promoção e desprezava as maiores)
            int qtdPontuacaoFinal = 0;
            // Truncation happens per campaign after summing. Items of 2.5 and 0.7 points in one
            // campaign give 3.2, which counts as 3, and 1.5 in another campaign counts as 1, for a
            // total of 4. Truncating each item first would have given 2 + 0 + 1 = 3.
            foreach (KeyValuePair<int, double> pontuacao in pontosPorPromocao)
            {
                int qtdPontosPromocao = (int)Math.Truncate(pontuacao.Value);
                if (qtdPontosPromocao > 0)
                    qtdPontuacaoFinal += qtdPontosPromocao;
            }

            //Criando mensagem personalizada a ser informada no rodapé do documento fiscal
            if (qtdPontuacaoFinal > 0)
                dadosPontuacaoEmAndamento.LinhasTextoPontuacao.Add(string.Format("Nesta Compra Você Ganhou {0} Dotz!", qtdPontuacaoFinal));

            // The receipt line added here is what ObterTextoImpressaoCupomFiscal later returns.
            return dadosPontuacaoEmAndamento;
        }

        /// <summary>
        /// Loads every value row of the two scoring parameters that could apply to this item, then
        /// resolves each parameter by precedence. The caller skips the item when either output is
        /// zero or negative.
        /// </summary>
        private void recuperarParametrosPontuacaoItemDotz(ItemVenda item, out int codigoPromocaoDotz, out double fatorConversaoPontosDotz)
        {
            // Restricts the query to rows of the conversion-factor and campaign-identifier
            // parameters; the disjunction built below narrows them to the scopes that fit this
            // item.
            NHibernate.ICriteria consultaParams = Sistema.Sessao.CreateCriteria<Data.ValorParametroIntegracaoSistema>()
                .Add(Restrictions.Or(Restrictions.Eq("Parametro.Id", (int)ParametrosIntegracaoSistema.Dotz_FatorConversaoPontuacao),
                                     Restrictions.Eq("Parametro.Id", (int)ParametrosIntegracaoSistema.Dotz_IdentificadorCampanha)));

            // Every item matches company rows that have no service. The item's own product, fuel
            // or service adds further alternatives, so a product item never matches fuel or
            // service rows.
            Disjunction dctCriterios = new Disjunction();
            //Valores específicos a produtos sempre têm prioridade, enquanto os gerais são usados apenas como summand 
            //(caso nenhum valor específico para o produto tenha sido definido para certo parâmetro)
            dctCriterios.Add(Restrictions.And(Restrictions.Eq("EmpresaId", Sistema.IdEmpresa), Restrictions.IsNull("ServicoId")));
            // The product branch wins: an item with a product adds no fuel or service criteria,
            // even if those references are also set.
            if (item.Produto != null && item.Produto.Id > 0)
            {
                dctCriterios.Add(Restrictions.Eq("ProdutoId", item.Produto.Id));
                if (item.Produto.ProdutoNivel1 != null && item.Produto.ProdutoNivel1.Id > 0)
                    dctCriterios.Add(Restrictions.Eq("ProdutoNivel1Id", item.Produto.ProdutoNivel1.Id));
            }
            else if (item.Combustivel != null && item.Combustivel.Id > 0)
            {
                dctCriterios.Add(Restrictions.Eq("CombustivelId", item.Combustivel.Id));
            }
            else if (item.Servico != null && item.Servico.Id > 0)
            {
                // Service rows match only together with the current company id.
                dctCriterios.Add(Restrictions.And(Restrictions.Eq("EmpresaId", Sistema.IdEmpresa), Restrictions.Eq("ServicoId", item.Servico.Id)));
            }
            consultaParams.Add(dctCriterios);

            // The list holds rows of both parameters, and
            // obterValorParametroSegundoOrdemPrecedencia separates them by Parametro.Id.
            List<Data.ValorParametroIntegracaoSistema> valoresParametrosEncontrados = consultaParams.List<Data.ValorParametroIntegracaoSistema>().ToList();

            string valorRetorno = obterValorParametroSegundoOrdemPrecedencia(valoresParametrosEncontrados, (int)ParametrosIntegracaoSistema.Dotz_FatorConversaoPontuacao);
            fatorConversaoPontosDotz = Util.ToDouble((valorRetorno ?? string.Empty));

            //Obtendo o código da campanha, seguindo a hierarquia Produto/Grupo/Complexo x Combustíveis x Serviços x Empresa
            valorRetorno = obterValorParametroSegundoOrdemPrecedencia(valoresParametrosEncontrados, (int)ParametrosIntegracaoSistema.Dotz_IdentificadorCampanha);
            // Non-digit characters are stripped from the campaign identifier before it is
            // converted to a number.
            codigoPromocaoDotz = Util.ToInt32(Util.ObterApenasNumeros((valorRetorno ?? string.Empty)));
        }

        /// <summary>
        /// Among the rows of the given parameter that have a non-blank value, picks the most
        /// specific one by sorting descending on ProdutoId, then ProdutoNivel1Id, CombustivelId,
        /// ServicoId and EmpresaId. Rows with a set id sort ahead of rows without one, so a product
        /// row beats a company row. When no row qualifies, it falls back to the parameter's
        /// ValorPadrao.
        /// </summary>
        private string obterValorParametroSegundoOrdemPrecedencia(List<Data.ValorParametroIntegracaoSistema> valoresParametrosEncontrados, int idParametro)
        {
            //Ordem de precedência
            //1ª C - Produto
            //2ª B - SubGrupo
            //3ª A - Grupo
            //4ª   - Combustível
            //5ª   - Serviço
            //6ª   - Empresa
            //7ª   - geral
            //Se não encontrar nada, retorna o valor default do parâmetro informado

            Data.ValorParametroIntegracaoSistema valorParametroProduto = valoresParametrosEncontrados.Where(
                v => v.Parametro.Id == idParametro &&
                    !Util.IsNullOrTrimEmpty(v.Valor))
                .OrderByDescending(v => v.ProdutoId)
                .ThenByDescending(v => v.ProdutoNivel1Id)
                .ThenByDescending(v => v.CombustivelId)
                .ThenByDescending(v => v.ServicoId)
                .ThenByDescending(v => v.EmpresaId)
                .FirstOrDefault();
            if (valorParametroProduto != null)
                return valorParametroProduto.Valor;
            else
            {
                // If the parameter itself is not found, the ?. operator below yields null, and the
                // caller treats that as an empty string.
                ParametroIntegracaoSistema parametro = DAO.RecuperarUnico<ParametroIntegracaoSistema>(idParametro);
                return parametro?.ValorPadrao;
            }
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
        /// Copies the chosen range's dates and shifts, logs them and delegates to
        /// enviarPontuacoesPendentesPeriodo.
        /// </summary>
        public ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            DateTime dataHoraInicial = periodo.DataInicial;
            int turnoInicial = periodo.TurnoInicial;
            DateTime dataHoraFinal = periodo.DataFinal;
            int turnoFinal = periodo.TurnoFinal;
            Util.GerarLog(TiposLog.Sistema, string.Format("Verificando existência de pontuações do programa Dotz no período de {0:dd/MM/yyyy} (turno {1}) até {2:dd/MM/yyyy} (turno {3}) que estejam com o envio pendente", dataHoraInicial, turnoInicial, dataHoraFinal, turnoFinal));
            ResultadoMetodo resultado = this.enviarPontuacoesPendentesPeriodo(dataHoraInicial, dataHoraFinal, turnoInicial, turnoFinal);
            return resultado;
        }

        /// <summary>
        /// Covers the ten days before the register's movement date up to that date, with the
        /// register's shift at both ends; a register dated the 20th in shift 2 covers the 10th,
        /// shift 2, through the 20th, shift 2.
        /// </summary>
        public ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            DateTime dataHoraInicial = caixa.DataMovimento.AddDays(-10);
            int turnoInicial = caixa.Turno;
            DateTime dataHoraFinal = caixa.DataMovimento;
            int turnoFinal = caixa.Turno;
            Util.GerarLog(TiposLog.Sistema, "Verificando existência de pontuações do programa Dotz dos últimos 10 dias que estejam com o envio pendente");
            ResultadoMetodo resultado = this.enviarPontuacoesPendentesPeriodo(dataHoraInicial, dataHoraFinal, turnoInicial, turnoFinal);
            return resultado;
        }

        public ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV)
        {
            return new ResultadoMetodo(true);
        }

        #region Métodos auxiliares
        /// <summary>
        /// Logs in once, loads the period's pending records and sends them in pages of up to 30
        /// records, reusing the same session for every page. Each successful page is updated to
        /// Enviada before the next page is built. The first failing page stops the loop and returns
        /// the failure, leaving that page and all later ones pending. The status display is hidden
        /// on every return path.
        /// </summary>
        private ResultadoMetodo enviarPontuacoesPendentesPeriodo(DateTime dataInicial, DateTime dataFinal, int turnoInicial, int turnoFinal)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("Preparando envio de pontuações ao programa de fidelidade {0}", this.nomeFantasiaPrograma));
            PartnerLoginResponse loginResponse = this.efetuarLoginDotz();
            // A null response or a missing Result means the login call threw or returned nothing
            // usable, and both are reported as an authentication error.
            if (loginResponse == null || loginResponse.Result == null)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return new ResultadoMetodo(false, string.Format("Houve um erro na tentativa de autenticação no programa de fidelidade {0}.", this.nomeFantasiaPrograma));
            }
            else if (loginResponse.Result.ResultCode != ResultCode.ResultSuccess)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                Util.GerarLog(TiposLog.Sistema, "Falha no login no programa Dotz: " + loginResponse.Result.ResultCode);
                return new ResultadoMetodo(false, string.Format("Não foi possível efetuar autenticação no programa de fidelidade {0}.", this.nomeFantasiaPrograma));
            }

            //Listando vendas a serem atualizadas
            IList<PontuacaoProgramaFidelidade> pontuacoes = Venda.RecuperarPontuacoesFidelidadeValidasPorPeriodoComEnvioPendente(this.tipoProgramaFidelidade, dataInicial, turnoInicial, dataFinal, turnoFinal, false, false, false, true);
            // Finding no pending records counts as success, not as an error.
            if (Util.IsNullOrEmpty(pontuacoes))
            {
                Util.GerarLog(TiposLog.Sistema, "Não foi encontrada nenhuma pontuação nessas condições");
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return new ResultadoMetodo(true);
            }
            else
            {
                //Enviando em lotes de 30 itens, conforme regra do sistema Dotz
                int tamanhoLote = 30;
                Util.GerarLog(TiposLog.Sistema, string.Format("Foi(ram) encontrada(s) {0} pontuação(ões) nessas condições, vai iniciar o envio em lotes de {1} vendas cada.", pontuacoes.Count, tamanhoLote));
                int loteAtual = 0;
                int tamanhoAtual = 0;
                ResultadoMetodo resultado = new ResultadoMetodo(true);
                // Both lists are reused across pages and cleared at the top of each pass.
                List<PontuacaoProgramaFidelidade> pontuacoesFidelidade = new List<PontuacaoProgramaFidelidade>();
                IList<CreditTransactionRequest> creditTransactionList = new List<CreditTransactionRequest>();
                do
                {
                    pontuacoesFidelidade.Clear();
                    creditTransactionList.Clear();
                    // tamanhoAtual counts the records already updated as sent. With 65 pending,
                    // the passes send 30, 30 and 5; the fourth pass collects nothing and ends with
                    // tamanhoAtual at 65.
                    int tamanhoFaltante = pontuacoes.Count - tamanhoAtual;
                    if (tamanhoFaltante > 0)
                    {
                        Util.GerarLog(TiposLog.Sistema, string.Format("Iniciando lote {0} de envio de pontuações ao programa Dotz", loteAtual + 1));
                        int quantidadeProximoLote = tamanhoFaltante < tamanhoLote ? tamanhoFaltante : tamanhoLote;
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("Enviando pontuações ao programa '{0}' ({1} de {2})", this.nomeFantasiaPrograma, tamanhoAtual + quantidadeProximoLote, pontuacoes.Count));
                        // Each pass scans the whole loaded list. Records updated in earlier passes
                        // now hold Enviada in memory, so only those still pending are collected,
                        // up to tamanhoLote.
                        foreach (PontuacaoProgramaFidelidade pontuacao in pontuacoes)
                        {
                            if (pontuacao.SituacaoEnvio == SituacoesEnvioPontuacaoProgramaFidelidade.Pendente)
                            {
                                // Each call appends one transaction per campaign that has whole
                                // points, so a page of 30 records can carry more or fewer than 30
                                // transactions.
                                creditTransactionList = this.prepararDadosPontuacao(pontuacao, creditTransactionList, loteAtual + 1);
                                pontuacoesFidelidade.Add(pontuacao);
                                //Paginando internamente os itens, o que na prática só pagina se houver mais de 30 pendentes de envio;
                                //Caso contrário, mantém os que não foram enviados ainda, pois o nHibernate busca e mantém tudo em memória
                                if (pontuacoesFidelidade.Count >= tamanhoLote)
                                    break;
                            }
                        }
                    }

                    //Caso não encontre mais pontuações para enviar, para a execução do looping
                    if (Util.IsNullOrEmpty((IList)pontuacoesFidelidade))
                    {
                        // The count of records sent is returned as the third argument of the
                        // result.
                        resultado = new ResultadoMetodo(true, null, tamanhoAtual);
                        break;
                    }

                    //Conferindo se deve enviar pelo webservice (o grupo pode não possuir todas as regras de pontuação da WW)
                    CreditTransactionListResponse creditResponse = null;
                    bool houveFalhaEnvio = false;
                    // When a page's records produced no transaction with whole points, the web
                    // call is skipped, the page still counts as successful, and those records are
                    // updated to Enviada too.
                    if (creditTransactionList.Count > 0)
                    {
                        Util.GerarLog(TiposLog.Sistema, string.Format("Vai enviar o lote {0} ao programa Dotz", loteAtual + 1));
                        creditResponse = this.efetuarPontuacao(creditTransactionList, loginResponse);
                        // Anything other than ResultSuccess fails the whole page, including a null
                        // response from a call that threw.
                        if (creditResponse == null || creditResponse.Result == null || creditResponse.Result.ResultCode != ResultCode.ResultSuccess)
                            houveFalhaEnvio = true;
                        else
                            Util.GerarLog(TiposLog.Sistema, string.Format("Lote {0} enviado com sucesso", loteAtual + 1));
                    }
                    else
                        Util.GerarLog(TiposLog.Sistema, string.Format("Não é necessário enviar o lote {0}, pois ele ficou vazio", loteAtual + 1));

                    //Se ocorreu tudo bem no envio, atualiza as pontuações para enviada;
                    //caso contrário, apenas marca como pendente
                    if (!houveFalhaEnvio)
                    {
                        // A page's status updates are sent together only after the remote call
                        // succeeded or was not needed.
                        List<ComandoBD> comandosTransacao = new List<ComandoBD>();
                        foreach (PontuacaoProgramaFidelidade pontuacao in pontuacoesFidelidade)
                        {
                            pontuacao.SituacaoEnvio = SituacoesEnvioPontuacaoProgramaFidelidade.Enviada;
                            comandosTransacao.Add(new ComandoBD(pontuacao, TipoComandoBD.Update));
                        }

                        DAO.ExecutarComandosTransacionados(comandosTransacao);
                        Util.GerarLog(TiposLog.Sistema, string.Format("Atualizados os status das pontuações do lote {0}", loteAtual + 1));
                        // The counters advance only after the page's updates have run.
                        tamanhoAtual += pontuacoesFidelidade.Count;
                        loteAtual++;
                    }
                    else
                    {
                        // Failure stops the loop at once. Pages already updated stay Enviada, and
                        // this page's records remain Pendente for a later run.
                        string mensagemFalha;
                        if (creditResponse == null || creditResponse.Result == null)
                            mensagemFalha = string.Format("Falha ao enviar pontuação do programa de fidelidade Dotz:\r\n\r\nErro no acesso ao WebService");
                        else
                            mensagemFalha = string.Format("Falha ao enviar pontuação do programa de fidelidade Dotz:\r\n\r\n{0} - {1}", creditResponse.Result.ResultCode, creditResponse.Result.ResultMessage);
                        Util.GerarLog(TiposLog.Sistema, mensagemFalha); 
                        resultado = new ResultadoMetodo(false, mensagemFalha);
                        break;
                    }
                } while (!Util.IsNullOrEmpty((IList)pontuacoesFidelidade));

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return resultado;
            }
        }

        public ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return this.tipoProgramaFidelidade;
        }

        public string ObterNomeFantasia()
        {
            return this.nomeFantasiaPrograma;
        }

        /// <summary>
        /// Returns the lines that ExecutarOperacoesFimVenda appended, which are empty when the sale
        /// earned no whole point.
        /// </summary>
        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            return pontuacao.LinhasTextoPontuacao;
        }

        /// <summary>
        /// Authenticates with the configured credentials and returns the response, whose session
        /// token efetuarPontuacao needs; it returns null when the call throws.
        /// </summary>
        private PartnerLoginResponse efetuarLoginDotz()
        {
            PartnerLoginResponse resposta = null;

            string urlWebServiceSessionManager;
            // Development mode always uses the test endpoint and ignores any configured URL.
            if (CacheDados.ModoDesenvolvimento)
                urlWebServiceSessionManager = this.urlWebServiceSessionManagerTestes;
            else
            {
                //Eventualmente serão usadas URLs distintas para servidores distintos (Matriz ou Filial), caso a Dotz planeje fazer essa separação de estoques alguma hora
                if (Util.IsNullOrTrimEmpty(Sistema.URLWebServiceDotzSessionManager))
                    urlWebServiceSessionManager = this.urlWebServiceSessionManagerProducao;
                else
                    urlWebServiceSessionManager = Sistema.URLWebServiceDotzSessionManager;
            }

            //Eventualmente serão usadas URLs distintas para servidores distintos (Matriz ou Filial), caso a Dotz planeje fazer essa separação de estoques alguma hora
            Guid applicationCode;
            // A configured application code takes precedence over the field; whichever is used
            // must parse as a Guid.
            if (Util.IsNullOrTrimEmpty(Sistema.DotzApplicationCode))
                applicationCode = new Guid(this.applicationCode);
            else
                applicationCode = new Guid(Sistema.DotzApplicationCode);

            SessionManagerSoapClient sessionClient = null;
            try
            {
                //Instanciando cliente
                sessionClient = new SessionManagerSoapClient("SessionManagerSoap", urlWebServiceSessionManager);

                //Objetos passados como parâmetros no método
                PartnerInformationRequest pInforReq = new PartnerInformationRequest();
                pInforReq.LoginName = this.loginName;
                pInforReq.EncryptedPassword = this.encryptedPassword;

                ApplicationInformationRequest appInforRequest = new ApplicationInformationRequest();
                appInforRequest.ApplicationCode = applicationCode;

                //Invocando operação
                resposta = sessionClient.PartnerLogin(pInforReq, appInforRequest);
                // The client is closed only after a successful call; on any exception it is
                // aborted instead, the error is logged and null is returned.
                sessionClient.Close();

            }
            catch (Exception ex)
            {
                if (sessionClient != null)
                    sessionClient.Abort();
                Util.GerarLog(TiposLog.Sistema, "ERRO no login no sistema Dotz: " + Util.GetExceptionDetails(ex));
                return null;
            }

            return resposta;
        }

        /// <summary>
        /// Builds one credit transaction per campaign code among the record's items, appends those
        /// with at least one whole point to creditTransactionList, and returns that same list.
        /// Purchase value and quantity are summed over the group, and points are summed
        /// fractionally before truncation.
        /// </summary>
        private IList<CreditTransactionRequest> prepararDadosPontuacao(PontuacaoProgramaFidelidade dadosPontuacao, IList<CreditTransactionRequest> creditTransactionList, int numeroLoteEnvio)
        {
            // When the stored number validates as a CPF or CNPJ it goes out as CustomerDocument;
            // otherwise it goes out as CustomerCardNumber.
            bool documentoIdentificacaoClienteEhNumeroCartao = Util.CPFValido(dadosPontuacao.NumeroCartao) || Util.CNPJValido(dadosPontuacao.NumeroCartao);
            // Resolved the same way as in the end-of-sale check of AnalisarPermissaoPontuacao,
            // which requires this employee to exist with a valid CPF.
            Data.Funcionario atendente = obterFuncionarioResponsavelPontuacaoDotz(dadosPontuacao.Venda);

            //Separando por campanha
            var itensAgrupados = dadosPontuacao.ItensPontuacao.GroupBy(i => i.CodigoPromocao);
            foreach(var itemPontuacao in itensAgrupados)
            {
                int codigoPromocaoDotz = itemPontuacao.Key;
                List<ItemPontuacaoProgramaFidelidade> listaItensPontuacao = itemPontuacao.ToList();

                CreditTransactionRequest transaction = new CreditTransactionRequest();
                if (documentoIdentificacaoClienteEhNumeroCartao)
                    transaction.CustomerDocument = dadosPontuacao.NumeroCartao; //CPF/CNPJ
                else
                    transaction.CustomerCardNumber = dadosPontuacao.NumeroCartao; //Número do cartão Dotz
                transaction.PartnerId = this.partnerId;
                transaction.LocationId = this.locationId;
                transaction.TicketCheckoutDate = dadosPontuacao.Venda.DataHoraInicioOperacaoCPU;
                transaction.EmployeeDocument = atendente.NumeroCPFCNPJ;
                transaction.TicketId = dadosPontuacao.Venda.NumeroDocumentoFiscal.ToString();
                transaction.DeviceId = dadosPontuacao.Venda.Caixa.NumeroPDV.ToString();
                transaction.ProductId = 0; //pontuação dos produtos na WW3 não é definida no produto, mas na promoção
                transaction.OfferId = codigoPromocaoDotz;
                // The purchase value is the sum of the group's item totals, converted from double
                // to decimal.
                transaction.PurchaseValue = (decimal)listaItensPontuacao.Sum(i => i.ItemVenda.ValorTotal);
                // Quantity sums each item's truncated quantity, so items of 2.7 and 1.4 units give
                // 2 + 1 = 3; a group of items below one unit, such as 0.5, sums to 0 and is then
                // forced to 1.
                transaction.Quantity = (int)listaItensPontuacao.Sum(i => Math.Truncate(i.ItemVenda.Quantidade));
                if (transaction.Quantity == 0) //para não enviar zero inadvertidamente, caso a quantidade do item fosse 0,01
                    transaction.Quantity = 1;
                // Group points of 2.5 + 0.7 = 3.2 become 3, while a group totalling 0.9 becomes 0
                // and is discarded below.
                transaction.Points = (int)Math.Truncate(listaItensPontuacao.Sum(i => i.QtdPontos)); //Arredondando para baixo, devido à regra do sistema Dotz de aceitar apenas pontuação não fracionada

                //Enviando apenas se a pontuação te houver gerado ao menos 1.0 ponto - senão não há pontuação
                if (transaction.Points > 0)
                {
                    Util.GerarLog(TiposLog.Sistema, string.Format("Incluindo pontuação com ID {0} no lote {1}, referente à venda com ID {2}: Cód. Promoção: {3} - Pontos: {4} {5}", dadosPontuacao.Id, numeroLoteEnvio, dadosPontuacao.Venda.Id, transaction.OfferId, transaction.Points, itemPontuacao.Count() > 1 ? string.Format("(referente ao agrupamento dos itens de pontuação com IDs {0})", string.Join(",", itemPontuacao.Select(i => i.Id))) : string.Format("(referente ao item de pontuação com ID {0})", itemPontuacao.ElementAt(0).Id)));
                    creditTransactionList.Add(transaction);
                }
                else
                    Util.GerarLog(TiposLog.Sistema, string.Format("DESCARTANDO pontuação com ID {0} no lote {1}, referente à venda com ID {2}: Cód. Promoção: {3} - Pontos: {4} {5}", dadosPontuacao.Id, numeroLoteEnvio, dadosPontuacao.Venda.Id, transaction.OfferId, transaction.Points, itemPontuacao.Count() > 1 ? string.Format("(referente ao agrupamento dos itens de pontuação com IDs {0})", string.Join(",", itemPontuacao.Select(i => i.Id))) : string.Format("(referente ao item de pontuação com ID {0})", itemPontuacao.ElementAt(0).Id)));
            }

            return creditTransactionList;
        }

        /// <summary>
        /// Prefers the attendant who opened the sale and falls back to the sale's responsible
        /// employee; the result can still be null, which the end-of-sale eligibility check refuses.
        /// </summary>
        private static Data.Funcionario obterFuncionarioResponsavelPontuacaoDotz(Data.Venda venda)
        {
            Data.Funcionario atendente = Venda.ObterAtendenteResponsavelAberturaVenda(venda, false);
            if (atendente == null)
                atendente = venda.FuncionarioResponsavel;
            return atendente;
        }

        /// <summary>
        /// Posts all transactions as one list request, authenticated by the login's session token;
        /// the endpoint is chosen the same way as in the login method. It returns null after
        /// aborting the client and logging when the call throws.
        /// </summary>
        private CreditTransactionListResponse efetuarPontuacao(IList<CreditTransactionRequest> creditTransactionList, PartnerLoginResponse login)
        {
            string urlWebServiceEarnManager;
            if (CacheDados.ModoDesenvolvimento)
                urlWebServiceEarnManager = this.urlWebServiceEarnManagerTestes;
            else
            {
                //Eventualmente serão usadas URLs distintas para servidores distintos (Matriz ou Filial), caso a Dotz planeje fazer essa separação de estoques alguma hora
                if (Util.IsNullOrTrimEmpty(Sistema.URLWebServiceDotzEarnManager))
                    urlWebServiceEarnManager = this.urlWebServiceEarnManagerProducao;
                else
                    urlWebServiceEarnManager = Sistema.URLWebServiceDotzEarnManager;
            }

            CreditTransactionListResponse resultado = null;
            EarnManagerSoapClient earnClient = null;
            
            try
            {
                //Montando request
                CreditTransactionListRequest request = new CreditTransactionListRequest();
                // ToArray copies the list into the request, so the caller clearing
                // creditTransactionList on the next pass does not change this request.
                request.ListCredits = creditTransactionList.ToArray();

                //Instanciando serviço
                earnClient = new EarnManagerSoapClient("EarnManagerSoap", urlWebServiceEarnManager);

                //Invocando operação do serviço web
                resultado = earnClient.CreditTransactionListEntry(request, login.SessionContext.SessionToken);
                earnClient.Close();
            }
            catch (Exception ex)
            {
                if (earnClient != null)
                    earnClient.Abort();
                Util.GerarLog(TiposLog.Sistema, "ERRO no envio da pontuação para o sistema Dotz: " + Util.GetExceptionDetails(ex));
                return null;
            }

            return resultado;
        }
        #endregion
    }
}
