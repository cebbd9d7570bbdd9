/*
 * Connects the point of sale to the CRMBonus loyalty service over HTTP, using the request, audit
 * and re-authentication machinery of the Base.API parent. Inicializar must run first: it restores
 * the access and refresh tokens persisted as Token rows, refreshes them or logs in again when they
 * are near expiry, and points Url at Configuracao.Url2 only while the auth calls run. Per-sale
 * state travels two ways: the dynamic dadosRequisicao cache holds the latest service replies, and
 * a CRMBonus row keyed by sale id stores phone, user id, items, campaign and bonus ids, from which
 * the cache is rebuilt when it is empty. A typical sale sends a PIN, validates it, checks the
 * available bonus, lists campaigns, submits the chosen bonus and finally registers the sale.
 * Failed sale registrations and cancellations become CRMBonusFila rows that TratarPendencias
 * retries up to three times.
 */
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Business.APIs.Base;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using StringContent = System.Net.Http.StringContent;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus
{
    using CRMBonus = Melnorel.RenlaZa.Data.CRMBonus;
    using Enum = Melnorel.RenlaZa.Data.Enum;
    using Respostas = Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas;
    using Pagamento = Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base.Pagamento;
    using Cliente = Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base.Cliente;

    /// <summary>
    /// Each public operation checks its inputs and builds a request contract. It posts the contract
    /// through Requisicao with the sale id as reference and passes the reply to tratarResultado. It
    /// then updates the stored CRMBonus row and the cached reply data.
    /// </summary>
    public class Integrador : Base.API<BaseEndpoint, ActionEndpoint, Erro>
    {
        #region Constantes

        /// <summary>
        /// Shown by every public operation that receives a null sale; those methods then return
        /// false, null or an empty string without calling the service.
        /// </summary>
        private const string MENSAGEM_ERRO_VENDA = "A venda não foi encontrada. Por favor, verifique se foi iniciado processo de venda e tente novamente.";
        /// <summary>
        /// Sent in the system-name header of every request built by obterRequisicaoHttp.
        /// </summary>
        private const string NOME_SISTEMA = "Beltaro PostoFacil";

        #endregion

        #region Propriedades

        public Configuracao Configuracao { get; set; }

        /// <summary>
        /// Set only by Inicializar(usuario, senha); the parameterless Inicializar returns its
        /// result without touching this flag.
        /// </summary>
        public bool Iniciado { get; private set; }

        #endregion

        #region Variaveis de Instancia

        /// <summary>
        /// When true, tratarResultado and validarExistenciaChave stay silent, and CancelarBonus,
        /// CancelarVenda and EnviarRegistroVenda no longer enqueue a retry on failure.
        /// ObterCampanhas, SubmeterBonus, EnviarRegistroVenda and TratarPendencias set it and put
        /// it back to false in a finally block.
        /// </summary>
        private bool naoExibirMensagens = false;
        /// <summary>
        /// ExpandoObject used as a per-sale cache of service replies under the keys DadosPin,
        /// DadosValidacaoPin, DisponibilidadeBonusDados, CampanhasBonusDados and
        /// SubmeterBonusDados. It is read through dynamic member access, so reading a missing key
        /// throws; validarExistenciaChave therefore checks the key by name and rebuilds the cache
        /// first. LimparDados empties it.
        /// </summary>
        private dynamic dadosRequisicao;

        #endregion

        #region Construtores

        public Integrador()
        {
            Iniciado = false;
            // The audit-trail lookup in atribuirDadosRequisicao filters on this same API type when
            // it searches for stored PIN replies.
            TipoApi = Enum.TiposApi.Fidelidade;
            GerarTrilhaAuditoria = true;
            ReautenticarEmCasoDeFalha = true;
            dadosRequisicao = new System.Dynamic.ExpandoObject();
        }

        #endregion

        #region Métodos Privados

        /// <summary>
        /// Realiza o processo de autenticação no CRMBonus com base no usuario e senha
        /// informados
        /// </summary>
        /// <returns>
        /// True, caso o processo tenha sido realizado com sucesso,
        /// caso contrário, retorna false
        /// </returns>
        private bool autenticar()
        {
            try
            {
                // Without a Configuracao there are no credentials, so the method returns false
                // without making a request.
                if (Configuracao != null)
                {
                    Url = Configuracao.Url2; // Urls de APIs diferentes do Integrador utilizam urls diferentes, por isso a propriedade estática "URL" é atribuída com o conteúdo da propriedade publica da Configuração "Url2"

                    Autenticacao autenticacao = new Autenticacao() { Usuario = Configuracao.Usuario, Senha = Configuracao.Senha };
                    Resultado<Respostas.Autenticacao, Erro> resultado = Requisicao<Respostas.Autenticacao>(MontarEndereco(BaseEndpoint.Auth), HttpMethod.Post, Util.ToJsonSemNulos(autenticacao));

                    // A reply with no error but a null body counts as failure; only a filled reply
                    // replaces the in-memory tokens and is written to the database.
                    if (!resultado.IsErro && resultado.Valor != null)
                    {
                        Configuracao.Autenticacao = resultado.Valor;
                        salvarToken();

                        return true;
                    }
                }

                return false;
            }
            finally
            {
                // Runs on every exit, including exceptions, so only the login request itself uses
                // Url2; with no Configuracao, Url becomes null.
                Url = Configuracao?.Url;
            }
        }

        /// <summary>
        /// Persists the access and refresh tokens held in Configuracao.Autenticacao as two Token
        /// rows with absolute expiry times. On a plain login (isRenovacao false) both rows are new.
        /// On a refresh, the newest non-revoked rows of these types are reused and overwritten, and
        /// a new row is created for any type not found. Both rows are written in one DAO call.
        /// </summary>
        private void salvarToken(bool isRenovacao = false)
        {
            Token tokenAcesso = null;
            Token tokenRenovacao = null;
            if (isRenovacao)
            {
                // Take(2) after ordering by descending Id returns the newest two matching rows,
                // which may both be of the same type; the FirstOrDefault calls then leave the
                // other type null.
                IList<Token> tokens = Sistema.Sessao.QueryOver<Token>()
                                           .Where(x => !x.Revogado)
                                           .WhereRestrictionOn(x => x.TipoTokenNumerico)
                                           .IsIn(new int[] { Util.GetId(Enum.TipoToken.TokenAcessoCRMBonus), Util.GetId(Enum.TipoToken.TokenRenovacaoCRMBonus) })
                                           .OrderBy(x => x.Id).Desc
                                           .Take(2)
                                           .List();

                tokenAcesso = tokens?.FirstOrDefault(x => x.TipoToken == Enum.TipoToken.TokenAcessoCRMBonus);
                tokenRenovacao = tokens?.FirstOrDefault(x => x.TipoToken == Enum.TipoToken.TokenRenovacaoCRMBonus);
            }

            tokenAcesso = tokenAcesso ?? new Token();
            tokenAcesso.Revogado = false;
            tokenAcesso.Conteudo = Configuracao.Autenticacao.TokenAcesso;
            // Expiry is the current clock plus the lifetime in seconds from the reply; for
            // example, 3600 seconds saved at 10:00 gives a DataExpiracao of 11:00.
            tokenAcesso.DataExpiracao = DateTime.Now.AddSeconds(Configuracao.Autenticacao.ExpiracaoTokenAcessoEmSegundos);
            tokenAcesso.TipoToken = Enum.TipoToken.TokenAcessoCRMBonus;

            tokenRenovacao = tokenRenovacao ?? new Token();
            tokenRenovacao.Revogado = false;
            tokenRenovacao.Conteudo = Configuracao.Autenticacao.TokenRenovacao;
            tokenRenovacao.DataExpiracao = DateTime.Now.AddSeconds(Configuracao.Autenticacao.ExpiracaoTokenRenovacaoEmSegundos);
            tokenRenovacao.TipoToken = Enum.TipoToken.TokenRenovacaoCRMBonus;

            DAO.SalvarOuAtualizar(tokenAcesso, tokenRenovacao);
        }

        /// <summary>
        /// Realiza a validação do Token JWT do usuario, caso token não esteja revogado e caso não esteja no período flutuante
        /// de renovação, a autenticação será considerada válida.
        /// Caso token JWT esteja revogado, será realizado a tentativa de renovação do token, e caso renovação esteja revogada
        /// será necessário autenticar novamente, usando o usuario e senha do contribuinte.
        /// </summary>
        /// <returns>
        /// True, caso a autenticação esteja válida.
        /// Caso autenticação seja inválida, a autenticação será feita novamente
        /// através do usuario e senha do contribuinte Postofacil.
        /// </returns>
        private bool validarAutenticacao()
        {
            // Reads the newest non-revoked access and refresh tokens. With no access token at all
            // the method returns false, and Inicializar then does a full login.
            IList<Token> tokens = Sistema.Sessao.QueryOver<Token>()
                                           .Where(x => !x.Revogado)
                                           .WhereRestrictionOn(x => x.TipoTokenNumerico)
                                           .IsIn(new int[] { Util.GetId(Enum.TipoToken.TokenAcessoCRMBonus), Util.GetId(Enum.TipoToken.TokenRenovacaoCRMBonus) })
                                           .OrderBy(x => x.Id).Desc
                                           .Take(2)
                                           .List();

            Token token = tokens?.FirstOrDefault(x => x.TipoToken == Enum.TipoToken.TokenAcessoCRMBonus);
            Token tokenRenovacao = tokens?.FirstOrDefault(x => x.TipoToken == Enum.TipoToken.TokenRenovacaoCRMBonus);

            if (token != null)
            {
                // An access token counts as expired five minutes before its stored expiry. For
                // example, an expiry of 10:03 checked at 10:00 gives 09:58 < 10:00, so the token
                // is marked revoked and a refresh or login follows.
                token.Revogado = token.DataExpiracao.AddMinutes(-5) < DateTime.Now;

                if (token.Revogado)
                {
                    try
                    {
                        // When the access token has expired and no refresh token is stored,
                        // control leaves the try without returning and the method returns false,
                        // which makes Inicializar log in again.
                        if (tokenRenovacao != null)
                        {
                            tokenRenovacao.Revogado = tokenRenovacao.DataExpiracao.AddMinutes(-5) < DateTime.Now;

                            if (tokenRenovacao.Revogado)
                            {
                                // The refresh token is also past its margin, so it is saved as
                                // revoked and a full login with user and password replaces both
                                // tokens.
                                Sistema.Sessao.Update(tokenRenovacao);
                                return autenticar();
                            }
                            else
                            {
                                // The still-valid refresh token and the expired access token are
                                // loaded into Configuracao first, because renovarAutenticacao
                                // reads TokenRenovacao from there.
                                salvarAutenticacao(ref token, ref tokenRenovacao);
                                return renovarAutenticacao();
                            }
                        }
                    }
                    finally
                    {
                        // Persists the revoked flag computed above on every path through the
                        // expired branch, including when a refresh or login throws.
                        Sistema.Sessao.Update(token);
                    }
                }
                else
                {
                    // The token is still valid, so only the in-memory configuration is filled,
                    // with lifetimes recomputed as the seconds remaining.
                    salvarAutenticacao(ref token, ref tokenRenovacao);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Carrega na configuração os dados de autenticação a partir dos tokens persistidos
        /// </summary>
        /// <param name="token">Token de acesso</param>
        /// <param name="tokenRenovacao">Token de renovação</param>
        private void salvarAutenticacao(ref Token token, ref Token tokenRenovacao)
        {
            if (Configuracao != null)
            {
                if (Configuracao.Autenticacao == null)
                    Configuracao.Autenticacao = new Respostas.Autenticacao();

                Configuracao.Autenticacao.TokenAcesso = token.Conteudo;
                // The remaining lifetime is derived from the stored absolute expiry; for example,
                // an expiry 1800.7 seconds away is cast to 1800. The ref parameters are only read
                // here.
                Configuracao.Autenticacao.ExpiracaoTokenAcessoEmSegundos = (int)(token.DataExpiracao - DateTime.Now).TotalSeconds;

                // A missing refresh token leaves the previous refresh values in Configuracao
                // unchanged.
                if (tokenRenovacao != null)
                {
                    Configuracao.Autenticacao.TokenRenovacao = tokenRenovacao.Conteudo;
                    Configuracao.Autenticacao.ExpiracaoTokenRenovacaoEmSegundos = (int)(tokenRenovacao.DataExpiracao - DateTime.Now).TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Trata o resultado de uma requisição para a api do CRM Bonus.
        /// É exibida uma mensagem caso a propriedade naoExibirMensagens seja falsa
        /// </summary>
        /// <typeparam name="TResposta">Tipo de resposta da operação</typeparam>
        /// <param name="resultado">Resultado da requisição</param>
        /// <returns>Falso caso a requisição na api tenha dado erro</returns>
        private bool tratarResultado<TResposta>(Resultado<TResposta, Erro> resultado) where TResposta : class
        {
            // Transport or HTTP failures build a single alert text. The base sentence ends with
            // "com o suporte" and is completed either with the CRMBonus detail message or with the
            // Postofácil suffix, so which support team is named depends on whether the service
            // sent a message.
            if (resultado.IsErro)
            {
                string mensagem = "Ocorreu uma falha na consulta do CRMBonus.\nSe o problema persistir, entre em contato com o suporte";

                if (resultado.Erro != null && !Util.IsNullOrEmpty(resultado.Erro.Mensagem))
                    mensagem += $" do CRMBonus.\n\nDetalhes: {resultado.Erro.Mensagem}";
                else
                    mensagem += " do Postofácil.";

                if (!naoExibirMensagens)
                    Alertar(mensagem);

                return false;
            }
            else if (resultado.Valor != null)
            {
                // Only reply types derived from Resposta carry Status and Mensagem. A false Status
                // counts as failure only when a message comes with it; otherwise the reply is
                // accepted and callers read Status themselves.
                if (resultado.Valor.GetType().IsSubclassOf(typeof(Resposta)))
                {
                    var respostaObj = resultado.Valor as Resposta;

                    if (respostaObj != null && !respostaObj.Status && !Util.IsNullOrEmpty(respostaObj.Mensagem))
                    {
                        if (!naoExibirMensagens)
                            Informar($"Problemas para executar a operação.\nSe o problema persistir, entre em contato com o suporte do CRMBonus.\n\nDetalhes: {respostaObj.Mensagem}");

                        return false;
                    }
                }

                return true;
            }

            // No error and no body is a failure, with no message shown.
            return false;
        }

        /// <summary>
        /// Valida a existência de uma chave nos dados da requisição,
        /// caso a chave não exista, será feita uma tentativa de atribuir os dados da requisição
        /// do bonus com base no vendaId
        /// </summary>
        /// <param name="chave">Nome da propriedade que será checada no objeto</param>
        /// <param name="vendaId">Id da venda</param>
        /// <returns>
        /// True, caso a propriedade exista no objeto ou caso dados da requisição tenham sido atribuídos com sucesso.
        /// Falso, caso não seja possível carregar os dados da requisição
        /// </returns>
        private bool validarExistenciaChave(string chave, int vendaId)
        {
            // The key is checked by the name nameof gives for the dynamic member, for example
            // "DadosPin". When it is missing, the cache is rebuilt from the sale's stored CRMBonus
            // row. atribuirDadosRequisicao fills both DadosPin and DisponibilidadeBonusDados, so
            // one rebuild satisfies either key.
            IDictionary<string, object> dados = dadosRequisicao as IDictionary<string, object>;
            if (!dados.ContainsKey(chave))
            {
                CRMBonus ultimoBonus = obterCRMBonus(vendaId);
                if (!atribuirDadosRequisicao(ultimoBonus))
                {
                    if (!naoExibirMensagens)
                        Informar("Não foi possível identificar os dados do CRMBonus. Por favor, tente novamente.");

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the SKU from whichever catalog entity the item refers to: Produto comes first,
        /// then Combustivel, then Servico. Products get no prefix, fuels get "C" and services "S";
        /// for example, product 42 gives "42", fuel 7 gives "C7" and service 3 gives "S3". Servico
        /// must be set when neither of the others is. ValidarSkuItemVenda compares against this
        /// same format.
        /// </summary>
        private string obterSku(ItemVenda itemVenda)
        {
            int skuInformar = itemVenda.Produto?.Id ?? itemVenda.Combustivel?.Id ?? itemVenda.Servico.Id;
            string prefixoSku = itemVenda.Produto != null ? String.Empty : (itemVenda.Combustivel != null ? "C" : "S");
            return String.Format("{0}{1}", prefixoSku, skuInformar);
        }

        /// <summary>
        /// Mapeia os itens da venda que tem situação aprovada para itens que representam os produtos,
        /// postos de serviços e combustíveis para o CRMBonus
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <returns>Itens de bonus</returns>
        private List<ItemBonus> mapearItemVendaParaItemBonus(Data.Venda venda) => venda.Itens.Where(x => x.Situacao == Enum.SituacoesItemVenda.Aprovado).Select(itemVenda => this.mapearItemVendaParaItem<ItemBonus>(itemVenda)).ToList();

        /// <summary>
        /// Mapeia um item da venda para TItem informado, TItem representa um produto,
        /// posto de serviço ou combustível no CRMBonus
        /// </summary>
        /// <typeparam name="TItem">Item da api do CRMBonus</typeparam>
        /// <param name="itemVenda">Item da venda</param>
        /// <returns>Item que foi mapeado do item da venda</returns>
        private TItem mapearItemVendaParaItem<TItem>(ItemVenda itemVenda) where TItem : Item, new()
        {
            // Both price fields receive the item's line total, and the quantity is copied
            // unchanged. This mapping feeds the PIN, availability, campaign, submit and
            // sale-registration requests through different Item subtypes.
            TItem itemBonus = new TItem();

            itemBonus.ValorUnitario = itemVenda.ValorTotal;
            itemBonus.ValorOriginal = itemVenda.ValorTotal;
            itemBonus.Quantidade = itemVenda.Quantidade;
            itemBonus.Sku = this.obterSku(itemVenda);

            return itemBonus;
        }

        /// <summary>
        /// Mapeia a venda e uma opção de telefone para um cliente CRMBonus
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <param name="telefone">Telefone do cliente</param>
        /// <returns>Cliente do CRMBonus aonde os dados foram preenchidos com base na venda</returns>
        private Cliente mapearVendaParaCliente(Data.Venda venda, string telefone = "")
        {
            // Returns null only when the sale has neither a registered client nor a phone, in
            // which case the request goes out without a customer block.
            if (venda.Cliente == null && Util.IsNullOrEmpty(telefone))
                return null;

            Cliente clienteCRM = new Cliente();
            clienteCRM.CodigoPais = 55; // Brasil
            // The phone passed in wins; the client's first registered phone is used only when this
            // argument is empty.
            clienteCRM.Telefone = telefone;

            if (venda.Cliente != null)
            {
                // A company document sends the full name; any other document sends only the first
                // space-separated word of the name.
                clienteCRM.Nome = Util.CNPJValido(venda.Cliente.NumeroCPFCNPJ) ? venda.Cliente.Nome : venda.Cliente.Nome.Split(' ')[0];

                if (venda.Cliente.Emails != null && venda.Cliente.Emails.Count > 0)
                    clienteCRM.Email = string.Join(";", venda.Cliente.Emails.Select(x => x.EnderecoEmail));

                if (Util.IsNullOrEmpty(clienteCRM.Telefone) && venda.Cliente.Telefones != null && venda.Cliente.Telefones.Count > 0)
                    clienteCRM.Telefone = venda.Cliente.Telefones.Select(x => x.NumeroTelefone).FirstOrDefault();

                if (venda.Cliente.Fisica != null)
                {
                    // The birth date is sent as day/month/four-digit-year text, or null when it is
                    // unknown.
                    clienteCRM.DataNascimento = venda.Cliente.Fisica.DataNascimento?.ToString("dd/MM/yyyy");
                    clienteCRM.Genero = venda.Cliente.Fisica.Sexo;
                }

                clienteCRM.TipoDocumento = Util.CNPJValido(venda.Cliente.NumeroCPFCNPJ) ? Util.GetDescription(TipoDocumento.CNPJ) : Util.GetDescription(TipoDocumento.CPF);
                clienteCRM.NumeroDocumento = venda.Cliente.NumeroCPFCNPJ;
            }
            else
            {
                // For an unregistered consumer, only the document type is derived from the
                // document typed at the sale; the number itself is not sent.
                if (!Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                    clienteCRM.TipoDocumento = Util.CNPJValido(venda.CPF_CNPJ_Consumidor) ? Util.GetDescription(TipoDocumento.CNPJ) : Util.GetDescription(TipoDocumento.CPF);
            }

            return clienteCRM;
        }

        /// <summary>
        /// Payments with zero or negative value are dropped. Each remaining payment keeps its local
        /// id and carries both the description and the numeric id of the mapped CRMBonus method.
        /// </summary>
        private List<Pagamento> mapearVendaParaPagamento(Data.Venda venda) => venda.Pagamentos.Where(x => x.Valor > 0).Select(pagamentoVenda =>
        {
            Pagamento pagamento = new Pagamento();
            MetodosPagamento metodosPagamento = mapearPgtoVendaParaMetodoPgto(pagamentoVenda);
            pagamento.Id = pagamentoVenda.Id.ToString();
            pagamento.Tipo = Util.GetDescription(metodosPagamento);
            pagamento.IdSistema = Util.GetId(metodosPagamento).ToString();
            pagamento.Valor = pagamentoVenda.Valor;
            // Installments come from the card detail, otherwise from the parcel count of a term
            // note, otherwise 1; for example, a card split in 3 sends 3 and cash sends 1.
            pagamento.Parcelas = (int?)(pagamentoVenda.DetalhePgtoCartao?.NumeroParcelas
                                    ?? pagamentoVenda.DetalhePgtoNotaPrazo?.Requisicao?.Parcelas?.Count) ?? 1;

            // A brand is looked up only for a card with a positive brand id, and only the first
            // word of its description is sent; a missing brand row sends an empty string.
            if (pagamentoVenda.DetalhePgtoCartao?.Cartao?.BandeiraCartaoId != null
                && pagamentoVenda.DetalhePgtoCartao.Cartao.BandeiraCartaoId.GetValueOrDefault(0) > 0)
            {
                int? bandeiraId = pagamentoVenda.DetalhePgtoCartao.Cartao.BandeiraCartaoId;
                BandeiraCartao bandeiraCartao = DAO.RecuperarUnico<BandeiraCartao>(bandeiraId.Value);
                pagamento.NomeSistema = bandeiraCartao?.Descricao?.Split(' ')?[0] ?? String.Empty;
            }

            return pagamento;
        }).ToList();

        private MetodosPagamento mapearPgtoVendaParaMetodoPgto(Data.Pagamento pagamento)
        {
            // Classifies the payment by its fiscal-document payment code and translates that code.
            // Meal and food vouchers both map to VAVR, and any code not listed becomes the
            // unspecified electronic payment.
            Enum.FormaPagamentoDocumentoFiscal codigoFormaPagamento = Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal(pagamento);
            switch (codigoFormaPagamento)
            {
                case Enum.FormaPagamentoDocumentoFiscal.Dinheiro:
                    return MetodosPagamento.Dinheiro;
                case Enum.FormaPagamentoDocumentoFiscal.ChequeAVista:
                    return MetodosPagamento.Cheque;
                case Enum.FormaPagamentoDocumentoFiscal.CartaoCreditoOperadora:
                    return MetodosPagamento.CartaoDeCredito;
                case Enum.FormaPagamentoDocumentoFiscal.CartaoDebitoOperadora:
                    return MetodosPagamento.CartaoDeDebito;
                case Enum.FormaPagamentoDocumentoFiscal.CreditoLoja:
                    return MetodosPagamento.CreditoLoja;
                case Enum.FormaPagamentoDocumentoFiscal.ValeAlimentacao:
                case Enum.FormaPagamentoDocumentoFiscal.ValeRefeicao:
                    return MetodosPagamento.VAVR;
                case Enum.FormaPagamentoDocumentoFiscal.ValePresente:
                    return MetodosPagamento.CartaoPresente;
                case Enum.FormaPagamentoDocumentoFiscal.ValeCombustivel:
                    return MetodosPagamento.ValeCombustivel;
                case Enum.FormaPagamentoDocumentoFiscal.Boleto:
                    return MetodosPagamento.BoletoBancario;
                case Enum.FormaPagamentoDocumentoFiscal.Pix:
                    return MetodosPagamento.Pix;
                case Enum.FormaPagamentoDocumentoFiscal.DigitalWallet:
                    return MetodosPagamento.CarteiraDigital;
                default:
                    return MetodosPagamento.PagamentoEletronicoNaoEspecificado;
            }
        }

        /// <summary>
        /// Persiste uma pendência de uma operação falhada na API do CRM Bonus no banco de dados,
        /// para ser tratada e processada posteriormente.
        /// </summary>
        /// <param name="vendaId">Id da venda relacionada a fila</param>
        /// <param name="tipo">Tipo da fila</param>
        private void persitirFilaPendencias(int vendaId, Enum.CRMBonusTiposFila tipo)
        {
            // Queues nothing when the sale has no CRMBonus row, because each queue entry must
            // point to one. New entries start pending with zero attempts for TratarPendencias.
            var bonus = Sistema.Sessao.QueryOver<CRMBonus>().Where(x => x.Venda.Id == vendaId).Take(1).SingleOrDefault();
            if (bonus != null)
            {
                CRMBonusFila fila = new CRMBonusFila();
                fila.CRMBonus = bonus;
                fila.Situacao = Enum.SituacaoFilaGenerica.Pendente;
                fila.Tipo = tipo;
                fila.Tentativas = 0;
                fila.DataInclusao = DateTime.Now;

                DAO.SalvarOuAtualizar(fila);
            }
        }

        /// <summary>
        /// Mapeia os totais de uma venda para o CRM Bonus
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <returns>Totais mapeados com base na venda</returns>
        private Totais mapearVendaParaTotais(Data.Venda venda)
        {
            // DescontosCrm uses the available bonus that ConsultarDisponibilidadeBonus stored, or
            // 0 when there is none.
            double? totalBonus = obterCRMBonus(venda.Id)?.ValorBonus;

            // Subtotal adds the subtotal discount back onto the net value; for example, net 95.00
            // with a 5.00 subtotal discount gives 100.00. Every amount passes through
            // Util.TruncarValor with two decimals.
            Totais totais = new Totais()
            {
                Subtotal = Util.TruncarValor(venda.ValorTotalLiquido + venda.ValorDescontoSubtotal, 2),
                DescontosCrm = Util.TruncarValor(totalBonus ?? 0, 2)
            };

            IDictionary<Enum.TipoAliquotaImpostoTotal, double> aliquotasPorTipoImposto = AliquotasImpostoTotal.ObterAliquotasTotaisPorTipoDeImposto(venda);
            // Taxes are filled only when the sale's rates include an IVA entry; otherwise Impostos
            // stays unset.
            if (aliquotasPorTipoImposto != null && aliquotasPorTipoImposto.Count > 0
                && aliquotasPorTipoImposto.TryGetValue(Enum.TipoAliquotaImpostoTotal.Iva, out double ivaTotalVenda))
            {
                totais.Impostos = Util.TruncarValor(ivaTotalVenda, 2);
            }

            totais.Total = Util.TruncarValor(venda.ValorTotalLiquido, 2);

            return totais;
        }

        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Inicializa a integração com os dados do retorno da autenticação, caso a autenticação possa ser validada, será renovada com base
        /// no JWT do usuario, caso não possa ser validada será autenticada novamente através do usuario e senha da tela de configuração.
        /// </summary>
        /// <returns>True, caso autenticação tenha sido feita com sucesso</returns>
        public override bool Inicializar()
        {
            try
            {
                // validarAutenticacao already refreshes or logs in again when tokens are near
                // expiry. A false from it (no stored access token, or an expired one with no
                // refresh token) triggers one more full login here.
                bool autenticado = validarAutenticacao();

                if (!autenticado)
                    return autenticar();

                return autenticado;
            }
            finally
            {
                // Makes sure ordinary calls have a base Url even when no auth path set it.
                if (Util.IsNullOrEmpty(Url) && Configuracao?.Url != null)
                {
                    Url = Configuracao?.Url;
                }
            }
        }

        /// <summary>
        /// Inicializa a integração com os dados informados na propriedade "Configuracao"
        /// </summary>
        /// <returns>True, caso integração tenha sido iniciada com sucesso</returns>
        public bool Inicializar(string usuario, string senha)
        {
            // Loads the restricted admin configuration; the credentials typed by the user replace
            // the stored ones only when a configuration exists.
            Configuracao = ObterConfiguracaoApiAdmRestrita<Configuracao>(Enum.InformacoesGeraisSistema.IntegracaoCRMBonus);
            if (Configuracao != null)
            {
                Configuracao.Usuario = usuario;
                Configuracao.Senha = senha;
            }

            // Iniciado reflects the outcome of token validation or login.
            Iniciado = Inicializar();

            return Iniciado;
        }

        public void LimparDados()
        {
            // After clearing, the next operation that needs DadosPin or DisponibilidadeBonusDados
            // reloads them from the stored CRMBonus row through validarExistenciaChave.
            IDictionary<string, object> dados = dadosRequisicao as IDictionary<string, object>;
            if (dados != null)
                dados.Clear();
        }

        public bool ValidarSkuItemVenda(ItemVenda itemVenda, string sku)
        {
            // Comparison ignores case, so "c7" matches fuel 7.
            var skuGerado = this.obterSku(itemVenda);
            var resultado = skuGerado.Equals(sku, StringComparison.OrdinalIgnoreCase);
            return resultado;
        }

        public bool EnviarCodigoPin(string numeroTelefone, Data.Venda venda)
        {
            if (venda == null)
            {
                Alertar(MENSAGEM_ERRO_VENDA);
                return false;
            }

            // An invalid phone only shows a message and returns false, without any request.
            if (Util.ValidarTelefone(numeroTelefone))
            {
                EnviarPin enviarPin = new EnviarPin();
                enviarPin.Cliente = mapearVendaParaCliente(venda, numeroTelefone);

                enviarPin.ValorBruto = venda.ValorTotalLiquido;
                // Only approved items are sent, mapped to the plain Item contract.
                enviarPin.Itens = venda.Itens.Where(x => x.Situacao == Enum.SituacoesItemVenda.Aprovado).Select(x =>
                {
                    return this.mapearItemVendaParaItem<Item>(x);
                }).ToList();

                // The sale id passed last is the same id atribuirDadosRequisicao uses as
                // IdReferencia when it searches the audit trail for this pin/send reply.
                Resultado<Respostas.EnviarPin, Erro> resultado = Requisicao<Respostas.EnviarPin>(MontarEndereco(BaseEndpoint.Pin, ActionEndpoint.Send), HttpMethod.Post, Util.ToJsonSemNulos(enviarPin), venda.Id);
                if (tratarResultado(resultado))
                {
                    // Creates the sale's CRMBonus row on the first PIN send and updates it on
                    // later sends. The items, phone and user id stored here are what
                    // atribuirDadosRequisicao needs to rebuild the cache.
                    CRMBonus bonus = obterCRMBonus(venda.Id);
                    if (bonus == null)
                    {
                        bonus = new CRMBonus();
                        bonus.Venda = venda;
                    }

                    bonus.Itens = new HashedSet<object>(enviarPin.Itens.ToArray());
                    bonus.NumeroTelefone = numeroTelefone;
                    bonus.IdUsuario = resultado.Valor.Dados.IdUsuario;

                    DAO.SalvarOuAtualizar(bonus);

                    dadosRequisicao.DadosPin = resultado.Valor.Dados;

                    // Returns the service's Status, even though the row and cache were already
                    // updated.
                    return resultado.Valor.Status;
                }
            }
            else
                Informar("Número do telefone é inválido.");

            return false;
        }

        public bool ValidarSolicitacaoPin(int vendaId)
        {
            // True when the cached PIN-send reply says a PIN must be typed.
            if (validarExistenciaChave(nameof(dadosRequisicao.DadosPin), vendaId))
                return dadosRequisicao.DadosPin.SolicitarPin;

            return false;
        }

        public bool ValidarCodigoPin(string codigo, int vendaId)
        {
            if (Util.IsNullOrEmpty(codigo))
            {
                Informar("Código pin informado é inválido.");
                return false;
            }

            if (validarExistenciaChave(nameof(dadosRequisicao.DadosPin), vendaId))
            {
                ValidarPin requisicao = new ValidarPin();
                requisicao.Pin = codigo;
                // The user id comes from the cached PIN-send reply, restored from storage if
                // needed.
                requisicao.IdUsuario = dadosRequisicao.DadosPin.IdUsuario;

                Resultado<Respostas.ValidarPin, Erro> resultado = Requisicao<Respostas.ValidarPin>(MontarEndereco(BaseEndpoint.Pin, ActionEndpoint.Validate), HttpMethod.Post, Util.ToJsonSemNulos(requisicao), vendaId);
                if (tratarResultado(resultado))
                {
                    CRMBonus bonus = obterCRMBonus(vendaId);
                    if (bonus != null)
                    {
                        // PinMaster is stored whatever the PIN outcome; SubmeterBonus sends it
                        // later.
                        bonus.PinMaster = resultado.Valor.Dados.PinMestre;
                        DAO.SalvarOuAtualizar(bonus);
                    }

                    if (!resultado.Valor.Dados.PinValido)
                    {
                        Alertar($"Código PIN {codigo} é inválido, tente novamente.");
                    }

                    dadosRequisicao.DadosValidacaoPin = resultado.Valor.Dados;
                    // Success needs both the reply Status and a valid PIN. The invalid-PIN alert
                    // above is shown even when naoExibirMensagens is set.
                    return resultado.Valor.Status && resultado.Valor.Dados.PinValido;
                }
            }

            return false;
        }

        public bool ReenviarCodigoPin(int? vendaId)
        {
            // A null sale id returns false without a request.
            if (vendaId.HasValue && validarExistenciaChave(nameof(dadosRequisicao.DadosPin), vendaId.Value))
            {
                ReenviarPin requisicao = new ReenviarPin();
                requisicao.IdUsuario = dadosRequisicao.DadosPin.IdUsuario;

                var resultado = Requisicao<Respostas.ReenviarPin>(MontarEndereco(BaseEndpoint.Pin, ActionEndpoint.Resend), HttpMethod.Post, Util.ToJsonSemNulos(requisicao), vendaId);
                if (tratarResultado(resultado))
                {
                    return resultado.Valor.Status;
                }
            }

            return false;
        }

        public Respostas.DisponibilidadeBonus ConsultarDisponibilidadeBonus(Data.Venda venda)
        {
            if (venda == null)
            {
                Alertar(MENSAGEM_ERRO_VENDA);
                return null;
            }

            if (validarExistenciaChave(nameof(dadosRequisicao.DadosPin), venda.Id))
            {
                DisponibilidadeBonus requisicao = new DisponibilidadeBonus();
                requisicao.IdUsuario = dadosRequisicao.DadosPin.IdUsuario;
                // The request carries the net sale value and the approved items mapped to
                // DisponibilidadeBonusItem.
                requisicao.Valor = venda.ValorTotalLiquido;
                requisicao.Itens = venda.Itens
                    .Where(x => x.Situacao == Enum.SituacoesItemVenda.Aprovado)
                    .Select(x => this.mapearItemVendaParaItem<DisponibilidadeBonusItem>(x))
                    .ToList();

                var resultado = Requisicao<Respostas.DisponibilidadeBonus>(MontarEndereco(BaseEndpoint.Bonus, ActionEndpoint.Available), HttpMethod.Post, Util.ToJsonSemNulos(requisicao), venda.Id);
                if (tratarResultado(resultado))
                {
                    CRMBonus bonus = obterCRMBonus(venda.Id);

                    if (bonus != null)
                    {
                        // The available bonus is saved as ValorBonus, which mapearVendaParaTotais
                        // later sends as DescontosCrm.
                        bonus.ValorBonus = resultado.Valor.Dados.BonusDisponivel;
                        DAO.SalvarOuAtualizar(bonus);
                    }

                    // This cached reply supplies IdsBonus to SubmeterBonus.
                    dadosRequisicao.DisponibilidadeBonusDados = resultado.Valor.Dados;
                    return resultado.Valor;
                }
            }

            return null;
        }

        public List<Respostas.CampanhasBonusDados> ObterCampanhas(Data.Venda venda)
        {
            if (venda == null)
            {
                Alertar(MENSAGEM_ERRO_VENDA);
                return null;
            }

            try
            {
                // Messages are muted for the whole call, so failures here return null silently;
                // the finally block unmutes them.
                naoExibirMensagens = true;
                // Both the PIN data and the availability data must be cached or rebuildable from
                // the stored row before campaigns are requested.
                if (validarExistenciaChave(nameof(dadosRequisicao.DadosPin), venda.Id)
                    && validarExistenciaChave(nameof(dadosRequisicao.DisponibilidadeBonusDados), venda.Id))
                {
                    Contratos.Requisicoes.CampanhasBonus requisicao = new Contratos.Requisicoes.CampanhasBonus();
                    requisicao.TipoVenda = Util.GetDescription(TipoVenda.EmLoja);
                    requisicao.IdUsuario = dadosRequisicao.DadosPin.IdUsuario;
                    requisicao.Itens = mapearItemVendaParaItemBonus(venda);
                    requisicao.Pagamentos = mapearVendaParaPagamento(venda);
                    requisicao.Totais = mapearVendaParaTotais(venda);

                    var resultado = Requisicao<Respostas.CampanhasBonus>(MontarEndereco(BaseEndpoint.Bonus, ActionEndpoint.Campaigns), HttpMethod.Post, Util.ToJson(requisicao), venda.Id);
                    if (tratarResultado(resultado))
                    {
                        dadosRequisicao.CampanhasBonusDados = resultado.Valor.Dados;
                        return resultado.Valor.Dados;
                    }
                }
            }
            finally
            {
                naoExibirMensagens = false;
            }

            return null;
        }

        public Respostas.SubmeterBonusDados SubmeterBonus(Data.Venda venda, string idCampanha)
        {
            if (venda == null)
            {
                Alertar(MENSAGEM_ERRO_VENDA);
                return null;
            }

            try
            {
                naoExibirMensagens = true;

                if (validarExistenciaChave(nameof(dadosRequisicao.DadosPin), venda.Id)
                    && validarExistenciaChave(nameof(dadosRequisicao.DisponibilidadeBonusDados), venda.Id))
                {
                    // The attendant falls back to the responsible employee. Only the first word of
                    // the name is sent, or an empty string when there is no employee or no name.
                    var atendente = venda.FuncionarioAtendente ?? venda.FuncionarioResponsavel;
                    var nomeAtendente = !(atendente is null) && !(atendente.Nome is null) ? atendente.Nome.Split(' ')[0] : string.Empty;
                    var ultimoBonus = obterCRMBonus(venda.Id);

                    SubmeterBonus requisicao = new SubmeterBonus();
                    requisicao.NotaFiscal = String.Empty;
                    requisicao.TipoVenda = Util.GetDescription(TipoVenda.EmLoja);
                    requisicao.IdUsuario = dadosRequisicao.DadosPin.IdUsuario;
                    requisicao.IdCampanha = idCampanha;
                    // PinMaster is false when no row exists.
                    requisicao.PinMaster = ultimoBonus != null && ultimoBonus.PinMaster;
                    requisicao.NomeVendedor = nomeAtendente;
                    requisicao.Terminal = venda.Caixa.NumeroPDV.ToString();
                    requisicao.IdPedidoInterno = obterIdPedidoInterno(venda);
                    requisicao.IdPedidoReferencial = string.Empty;
                    requisicao.Itens = mapearItemVendaParaItemBonus(venda);
                    requisicao.Pagamentos = mapearVendaParaPagamento(venda);
                    // Bonus ids from the availability reply are sent only when the stored row says
                    // the bonus was used; otherwise an empty list is sent. This reads the stored
                    // row directly, so a CRMBonus row must exist for the sale at this point.
                    requisicao.IdsBonus = ultimoBonus.UsouBonus ? dadosRequisicao.DisponibilidadeBonusDados.IdsBonus : new List<string>();
                    requisicao.Totais = mapearVendaParaTotais(venda);

                    var resultado = Requisicao<Respostas.SubmeterBonus>(MontarEndereco(BaseEndpoint.Bonus, ActionEndpoint.Submit), HttpMethod.Post, Util.ToJson(requisicao), venda.Id);
                    if (tratarResultado(resultado))
                    {
                        // A row is created when none exists, using the cached user id.
                        var bonus = obterCRMBonus(venda.Id) ?? new CRMBonus() { Venda = venda, IdUsuario = dadosRequisicao.DadosPin.IdUsuario };

                        if (resultado.Valor.Dados.SkuBonus == null)
                            resultado.Valor.Dados.SkuBonus = new List<string>();

                        bonus.Itens = new HashedSet<object>(requisicao.Itens.ToArray());
                        bonus.IdCampanha = idCampanha;
                        // SkuBonus becomes the service's bonus SKUs plus the bonus id itself, and
                        // the set drops duplicates. A null SKU list is replaced with an empty one
                        // first so the set can be built. EnviarRegistroVenda later sends this set
                        // as IdsBonusGerados.
                        bonus.SkuBonus = new HashedSet<string>(resultado.Valor.Dados.SkuBonus);
                        bonus.SkuBonus.Add(resultado.Valor.Dados.IdBonus);
                        bonus.IdBonus = resultado.Valor.Dados.IdBonus;
                        bonus.IdPedido = resultado.Valor.Dados.IdPedido;

                        DAO.SalvarOuAtualizar(bonus);

                        dadosRequisicao.SubmeterBonusDados = resultado.Valor.Dados;
                        return resultado.Valor.Dados;
                    }
                }
            }
            finally
            {
                naoExibirMensagens = false;
            }

            return null;
        }

        public string EnviarRegistroVenda(Data.Venda venda)
        {
            if (venda == null)
            {
                Alertar(MENSAGEM_ERRO_VENDA);
                return string.Empty;
            }

            try
            {
                // Messages stay muted until the finally block, so a failure only queues a retry,
                // and none when this call is itself a retry from TratarPendencias.
                bool emFila = naoExibirMensagens;
                naoExibirMensagens = true;
                var atendente = venda.FuncionarioAtendente ?? venda.FuncionarioResponsavel;
                var nomeAtendente = !(atendente is null) && !(atendente.Nome is null) ? atendente.Nome.Split(' ')[0] : string.Empty;
                var ultimoBonus = obterCRMBonus(venda.Id);

                // A sale that never went through the PIN flow still gets a CRMBonus row here.
                if (ultimoBonus == null)
                {
                    ultimoBonus = new CRMBonus();
                    ultimoBonus.Venda = venda;
                }

                // For an Oramento sale, NotaFiscal is the sale-type description plus the sale id;
                // otherwise it is the fiscal document type description plus its identification
                // number, so other sales need a DocumentoFiscal. The customer block uses the phone
                // stored during the PIN flow.
                EnviarVenda requisicao = new EnviarVenda()
                {
                    TipoVenda = Util.GetDescription(TipoVenda.EmLoja),
                    IdsBonusGerados = ultimoBonus.SkuBonus?.ToList() ?? new List<string>(),
                    NomeVendedor = nomeAtendente,
                    IdPedidoInterno = obterIdPedidoInterno(venda),
                    IdPedidoReferencial = String.Empty,
                    NotaFiscal = venda.TipoVenda == Enum.TiposVenda.Oramento
                        ? $"{Util.GetDescription(venda.TipoVenda)} {venda.Id}"
                        : $"{Util.GetDescription(venda.TipoDocumentoFiscal)} {venda.DocumentoFiscal.NumeroIdentificacaoDocumento}",
                    Itens = mapearItemVendaParaItemBonus(venda),
                    Pagamentos = mapearVendaParaPagamento(venda),
                    Cliente = mapearVendaParaCliente(venda, ultimoBonus.NumeroTelefone),
                    Terminal = Sistema.NumeroTerminal.ToString()
                };

                requisicao.Totais = mapearVendaParaTotais(venda);

                var resultado = Requisicao<Respostas.EnviarVenda>(MontarEndereco(BaseEndpoint.Sales, ActionEndpoint.Total), HttpMethod.Post, Util.ToJson(requisicao), venda.Id);

                // The row is updated and saved before the reply is checked, so
                // persitirFilaPendencias always finds a row when the call fails.
                ultimoBonus.ValorBonus = requisicao.Totais.DescontosCrm;
                ultimoBonus.Itens = new HashedSet<object>(requisicao.Itens.ToArray());
                DAO.SalvarOuAtualizar(ultimoBonus);

                if (tratarResultado(resultado))
                {
                    ultimoBonus.IdVendaCRMBonus = resultado.Valor.Dados.IdVenda;

                    // May add the PIN phone to the current sale's client; see ValidarTelefone.
                    ValidarTelefone(ultimoBonus.NumeroTelefone);

                    DAO.SalvarOuAtualizar(ultimoBonus);

                    return resultado.Valor.Dados.IdVenda;
                }
                else if (!emFila)
                {
                    // Outside a queue retry, the failed registration is queued as
                    // EnvioRegistroVenda and the method returns an empty string.
                    persitirFilaPendencias(venda.Id, Enum.CRMBonusTiposFila.EnvioRegistroVenda);
                }
            }
            finally
            {
                naoExibirMensagens = false;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds the phone to the client of PDV.VendaAtual, as a phone of unknown type marked for
        /// replication. It does nothing for an empty phone, when the company profile flag is
        /// missing or "N", or when that client is not a natural person.
        /// </summary>
        public static void ValidarTelefone(string telefone)
        {
            if (Util.IsNullOrEmpty(telefone)) return;

            string cadastrarClienteCelularDesconhecido = Perfil.RecuperarConteudoPerfilEmpresa(Enum.PerfilEmpresaRetaguarda.INT15_CadastrarClienteCelularDesconhecido) ?? "N";

            if (cadastrarClienteCelularDesconhecido.Equals("N", StringComparison.OrdinalIgnoreCase) || PDV.VendaAtual?.Cliente?.Fisica == null)
                return;

            // Registered phones that contain letters are ignored, and the rest are reduced to
            // digits before comparing; for example, "(11) 9999-0000" counts as "1199990000".
            List<string> telefoneRegistrados = PDV.VendaAtual?.Cliente?.Telefones?.Where(x => !Util.ContemLetras(x.NumeroTelefone)).Select(x => Util.ExtraiNumericos(x.NumeroTelefone)).ToList();

            if (telefoneRegistrados.Contains(telefone)) return;

            Telefone novoTelefone = new Telefone()
            {
                NumeroTelefone = telefone,
                TipoTelefone = Util.GetId(Enum.TipoTelefone.Desconhecido),
                Observacao = "CRMBonus",
                Pessoa = PDV.VendaAtual?.Cliente,
                Replicar = true
            };

            DAO.Salvar(novoTelefone);
        }

        public bool CancelarBonus(string bonusId, int? vendaId)
        {
            // Needs a sale id and a stored row, and takes the user id from the row, not the cache.
            // On success the row is marked cancelled. On failure a direct call queues a
            // CancelamentoBonus entry; when naoExibirMensagens is set, as during TratarPendencias,
            // it returns false instead, so the entry stays pending.
            if (vendaId.HasValue && validarExistenciaChave(nameof(dadosRequisicao.DadosPin), vendaId.Value))
            {
                CRMBonus ultimoBonus = obterCRMBonus(vendaId.Value);

                if (ultimoBonus != null)
                {
                    CancelarBonus requisicao = new CancelarBonus() { IdUsuario = ultimoBonus.IdUsuario, IdBonus = bonusId };

                    var resultado = Requisicao<Respostas.CancelarBonus>(MontarEndereco(BaseEndpoint.Bonus, ActionEndpoint.Cancel), HttpMethod.Post, Util.ToJsonSemNulos(requisicao), vendaId);
                    if (tratarResultado(resultado))
                    {
                        ultimoBonus.Cancelado = true;
                        salvarCRMBonus(ultimoBonus);
                        return resultado.Valor.Status;
                    }
                    else if (!naoExibirMensagens)
                    {
                        persitirFilaPendencias(vendaId.Value, Enum.CRMBonusTiposFila.CancelamentoBonus);
                        return true; // Fingindo retorno para a fila trabalhar
                    }
                }
            }

            return false;
        }

        public bool CancelarVenda(Data.Venda venda)
        {
            if (venda == null)
            {
                Alertar(MENSAGEM_ERRO_VENDA);
                return false;
            }

            var ultimoBonus = obterCRMBonus(venda.Id);
            if (ultimoBonus != null)
            {
                // The stored row is marked cancelled before any service call, whatever the
                // outcome.
                ultimoBonus.Cancelado = true;
                salvarCRMBonus(ultimoBonus);

                // Se não foi usado campanha de bonus, nem tera venda registrada no CRM-Bonus
                if (Util.IsNullOrEmpty(ultimoBonus.IdCampanha))
                {
                    return true;
                }
            }

            // When no row exists, the cancel request is still sent. The sale is identified only by
            // the same internal order id used when it was registered.
            CancelarVenda requisicao = new CancelarVenda()
            {
                IdPedidoInterno = obterIdPedidoInterno(venda)
            };

            var resultado = Requisicao<Respostas.CancelarVenda>(MontarEndereco(BaseEndpoint.Sales, ActionEndpoint.Cancel), HttpMethod.Post, Util.ToJsonSemNulos(requisicao), venda.Id);
            if (tratarResultado(resultado))
            {
                return resultado.Valor.Status;
            }
            else if (!naoExibirMensagens)
            {
                // Follows the same queuing rule as CancelarBonus: a retry is queued only when
                // messages are not muted.
                persitirFilaPendencias(venda.Id, Enum.CRMBonusTiposFila.CancelamentoRegistroVenda);
                return true; // Fingindo retorno para a fila trabalhar
            }

            return false;
        }

        public void TratarPendencias(bool mostrarMensagem)
        {
            // Loads every pending queue entry at once; all of them are saved together in a single
            // call after the loop.
            var filas = Sistema.Sessao.QueryOver<CRMBonusFila>().Where(x => x.SituacaoNumerico == Util.GetId(Enum.SituacaoFilaGenerica.Pendente)).List();
            try
            {
                if (filas != null && filas.Count > 0)
                {
                    bool mensagemErro = false;
                    foreach (var fila in filas)
                    {
                        // Set again inside the loop because EnviarRegistroVenda resets it to false
                        // in its own finally. Without this, later entries would show messages, and
                        // CancelarBonus, CancelarVenda or EnviarRegistroVenda would enqueue new
                        // entries on failure.
                        naoExibirMensagens = true;

                        // Entries already tried three times are skipped and raise one alert after
                        // the loop. An entry that fails at attempts 0, 1 and 2 reaches 3 and is
                        // then left pending.
                        if (fila.Tentativas >= 3)
                        {
                            if (!mensagemErro) mensagemErro = true;
                            continue;
                        }

                        // The sale detail line is shown only when the sale has a fiscal document.
                        var detalheVenda = fila.CRMBonus?.Venda?.DocumentoFiscal != null ? $"\nVenda: {fila.CRMBonus.Venda.Id} {fila.CRMBonus.Venda.ValorTotalLiquido.ToString("C2")}" : string.Empty;
                        var mensagemComunicacao = $"Pendência CRMBonus -> {Util.GetDescription(fila.Tipo)}{detalheVenda}";
                        if (mostrarMensagem) Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(mensagemComunicacao);

                        // Rebuilds the request cache from the entry's stored row, so the retried
                        // call uses that sale's user id and items rather than whatever the current
                        // sale left behind.
                        atribuirDadosRequisicao(fila.CRMBonus);
                        switch (fila.Tipo)
                        {
                            case Enum.CRMBonusTiposFila.EnvioRegistroVenda:
                                // A bonus that is already cancelled needs no registration and is
                                // closed at once; otherwise success means a non-empty CRMBonus
                                // sale id.
                                if (fila.CRMBonus.Cancelado || !Util.IsNullOrEmpty(EnviarRegistroVenda(fila.CRMBonus?.Venda)))
                                {
                                    fila.Situacao = Enum.SituacaoFilaGenerica.Processado;
                                }
                                break;
                            case Enum.CRMBonusTiposFila.CancelamentoBonus:
                                if (CancelarBonus(fila.CRMBonus.IdBonus, fila.CRMBonus?.Venda?.Id))
                                {
                                    fila.Situacao = Enum.SituacaoFilaGenerica.Processado;
                                }
                                break;
                            case Enum.CRMBonusTiposFila.CancelamentoRegistroVenda:
                                if (CancelarVenda(fila.CRMBonus?.Venda))
                                {
                                    fila.Situacao = Enum.SituacaoFilaGenerica.Processado;
                                }
                                break;
                        }

                        fila.DataHoraUltimaTentativa = DateTime.Now;
                        // The attempt count and timestamp are updated on every entry that reaches
                        // this point, successful or not.
                        fila.Tentativas++;
                    }

                    DAO.SalvarOuAtualizar(filas.ToArray());

                    if (mensagemErro)
                    {
                        Alertar($"Existem pendências nas vendas com CRMBonus.\nO sistema não conseguiu processá-las automaticamente,\nentre em contato com o suporte do Postofácil.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the run; it is logged with message and stack trace, and the
                // user sees a generic error.
                log($"Erro ao processar as pendências do CRMBonus. {e.Message}", nameof(TratarPendencias));
                log(e, nameof(TratarPendencias));
                Erro($"Erro ao processar as pendências do CRMBonus.\nSe o problema persistir, entre em contato com o suporte do Postofácil.");
            }
            finally
            {
                naoExibirMensagens = false;
            }
        }

        private bool atribuirDadosRequisicao(CRMBonus bonus)
        {
            // Rebuilds the request cache for a sale from its CRMBonus row. It needs a user id and
            // at least one stored item; otherwise it returns false and leaves the cache untouched.
            if (bonus != null
                && !Util.IsNullOrEmpty(bonus.IdUsuario) && bonus.Itens != null && bonus.Itens.Count > 0)
            {
                bool dadosPreenchidos = true;

                // Dados carregados da trilha de auditoria
                if (bonus.Venda?.Id != null)
                {
                    // Builds the pin/send path from the endpoint descriptions and takes the newest
                    // audit-trail row of this API type for the sale whose URL contains that path.
                    string urlEnvioPin = String.Join("/", Util.GetDescription(BaseEndpoint.Pin), Util.GetDescription(ActionEndpoint.Send));
                    var trilhaAuditoria = Sistema.Sessao.QueryOver<ApiTrilhaAuditoria>()
                        .Where(x => x.TipoApiNumerico == Util.GetId(Enum.TiposApi.Fidelidade) && x.IdReferencia == bonus.Venda.Id)
                        .And(NHibernate.Criterion.Restrictions.On<ApiTrilhaAuditoria>(x => x.Url).IsLike(string.Concat("%", urlEnvioPin, "%"), NHibernate.Criterion.MatchMode.Anywhere))
                        .OrderBy(x => x.Id).Desc
                        .Take(1)
                        .SingleOrDefault();

                    if (trilhaAuditoria?.JsonResposta != null)
                    {
                        try
                        {
                            var respostaEnvioPin = Util.ToObjectFromJson<Respostas.EnviarPin>(trilhaAuditoria.JsonResposta);

                            // dadosPreenchidos ends up true when the stored reply has no data or
                            // when reading it throws, and a blank DadosPin is then created below.
                            dadosPreenchidos = respostaEnvioPin?.Dados == null;
                            dadosRequisicao.DadosPin = respostaEnvioPin.Dados;
                        }
                        catch (Exception ex)
                        {
                            log($"Não foi possível converter a resposta JSON do '{urlEnvioPin}'. {ex.Message}", nameof(atribuirDadosRequisicao));
                            log(ex, nameof(atribuirDadosRequisicao));
                        }
                    }
                }

                if (dadosPreenchidos)
                    dadosRequisicao.DadosPin = new DadosPin();

                dadosRequisicao.DisponibilidadeBonusDados = new Respostas.DisponibilidadeBonusDados();
                // The stored user id overrides whatever the audit reply held. The availability
                // data is always recreated with only the stored items, converted to
                // DisponibilidadeBonusItem by a JSON round trip.
                dadosRequisicao.DadosPin.IdUsuario = bonus.IdUsuario;
                dadosRequisicao.DisponibilidadeBonusDados.Itens = bonus.Itens == null ? null : JsonConvert.DeserializeObject<List<Respostas.DisponibilidadeBonusItem>>(Util.ToJson(bonus.Itens));

                return true;
            }

            return false;
        }

        /// <summary>
        /// Identifies the sale to the service as terminal|sale id|start date|start time; for
        /// example, PDV 2 and sale 150 give "2|150|" followed by the start date as dd/MM/yyyy, a
        /// "|" and the time as HH:mm:ss. SubmeterBonus, EnviarRegistroVenda and CancelarVenda must
        /// produce the same value, and since it depends only on the sale, they do.
        /// </summary>
        private string obterIdPedidoInterno(Data.Venda venda) => $"{venda.Caixa.NumeroPDV}|{venda.Id}|{venda.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy")}|{venda.DataHoraInicioOperacaoCPU.ToString("HH:mm:ss")}";

        /// <summary>
        /// Returns one CRMBonus row for the sale, or null; no ordering is applied.
        /// </summary>
        private CRMBonus obterCRMBonus(int vendaId) => Sistema.Sessao.QueryOver<CRMBonus>().Where(x => x.Venda.Id == vendaId).Take(1).SingleOrDefault();

        /// <summary>
        /// Marks the row cancelled and saves it. Save errors are logged and swallowed, so the
        /// caller still returns the service's Status.
        /// </summary>
        private void salvarCRMBonus(CRMBonus bonus)
        {
            try
            {
                if (bonus != null)
                {
                    bonus.Cancelado = true;
                    DAO.SalvarOuAtualizar(bonus);
                }
            }
            catch (Exception e)
            {
                log("Erro ao salvar bonus cancelado " + e.Message, nameof(salvarCRMBonus));
                log(e, nameof(salvarCRMBonus));
            }
        }

        /// <summary>
        /// Realiza a renovação do JWT usado para autenticar o uso dos endpoints do CRMBonus, caso o token
        /// de renovação esteja revogado ou seja inválido, será feita uma nova autenticação na api do CRM Bonus com base no usuário e senha do postofacil do contribuinte.
        /// </summary>
        /// <returns>True, caso a renovação for feita com sucesso. Caso contrário false</returns>
        protected override bool renovarAutenticacao()
        {
            try
            {
                // Without a stored refresh token, the method returns false without making a call.
                if (Configuracao?.Autenticacao?.TokenRenovacao != null)
                {
                    Url = Configuracao.Url2; // "Url2" seria a URL que não é utilizada pela maioria das APIs do sistema, por ter um subdominio diferente.

                    RenovarAutenticacao requisicao = new RenovarAutenticacao() { Token = Configuracao.Autenticacao.TokenRenovacao };
                    Resultado<Respostas.Autenticacao, Erro> resultado = Requisicao<Respostas.Autenticacao>(MontarEndereco(BaseEndpoint.Auth, ActionEndpoint.Refresh), HttpMethod.Post, Util.ToJsonSemNulos(requisicao));

                    // Any error on refresh falls back to a full login; success overwrites the
                    // existing token rows through salvarToken in refresh mode.
                    if (!resultado.IsErro)
                    {
                        Configuracao.Autenticacao = resultado.Valor;
                        salvarToken(isRenovacao: true);

                        return true;
                    }
                    else
                    {
                        return autenticar();
                    }
                }

                return false;
            }
            finally
            {
                // Restores the main Url on every exit; Configuracao must be set at this point.
                Url = Configuracao.Url;
            }
        }

        protected override HttpRequestMessage obterRequisicaoHttp(HttpMethod metodoHttp, string urlRequisicao, string corpo = "")
        {
            string tipoRetorno = "application/json";

            HttpRequestMessage msg = new HttpRequestMessage(metodoHttp, urlRequisicao);
            // The user-agent header combines the terminal type, terminal number and system
            // version.
            msg.Headers.Add(Util.GetDescription(Cabecalho.AgenteUsuario), $"{Sistema.DescricaoTipoTerminal}{Sistema.NumeroTerminal}_{Sistema.Versao.ToString()}");
            msg.Headers.Add(Util.GetDescription(Cabecalho.NomeSistema), NOME_SISTEMA);
            msg.Headers.Add(Util.GetDescription(Cabecalho.TipoDeResposta), tipoRetorno);

            // The token header is added only when an access token is loaded, so calls made before
            // any login, such as the first login itself, carry no token.
            if (Configuracao.Autenticacao != null && !Util.IsNullOrEmpty(Configuracao.Autenticacao.TokenAcesso))
            {
                msg.Headers.Add(Util.GetDescription(Cabecalho.TokenAutenticacao), Configuracao.Autenticacao.TokenAcesso);
            }

            if (!Util.IsNullOrEmpty(corpo))
            {
                // A body is attached only when it is non-empty, as UTF-8 text with the JSON media
                // type.
                msg.Content = new StringContent(corpo, System.Text.Encoding.UTF8, tipoRetorno);
            }

            return msg;
        }

        #endregion
    }
}
