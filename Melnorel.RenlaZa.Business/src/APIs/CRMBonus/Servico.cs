/*
 * Connects the checkout to the CRMBonus loyalty service through one shared, lazily created
 * Integrador. Inicializar must run first: it reads the company profile switch and stored tokens
 * and starts the integrator, and every other public method checks Iniciado and returns false or
 * null until then. A sale usually goes through these steps in order: send the PIN, validate it,
 * apply the bonus discount to PDV.VendaAtual, optionally register a campaign, then report the
 * finished sale. The bonus or the sale can be cancelled afterwards. Messages shown to the operator
 * go through CacheDados.ComunicacaoUsuario, and discount changes are persisted with DAO.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.APIs.CRMBonus;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas;
using System.Linq;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus
{
    public static class Servico
    {
        /// <summary>
        /// Created on first read of the Integrador property and kept for the life of the process,
        /// so every caller shares its session and query data.
        /// </summary>
        private static Integrador integrador;

        /// <summary>
        /// Refreshed only by validarHabilitarPerfilEmpresa and read only by Iniciado, to decide
        /// whether the not-started alert is worth showing.
        /// </summary>
        private static bool habilitarCRMBonus = false;

        /// <summary>
        /// Lazily creates the integrator, so reading this property never returns null.
        /// </summary>
        public static Integrador Integrador
        {
            get
            {
                if (integrador == null)
                    integrador = new Integrador();

                return integrador;
            }
        }

        /// <summary>
        /// The alert appears only when an integrator already exists but is not started and the
        /// profile switch is on. On the very first read the field is still null, so no alert is
        /// shown and Integrador creates a new, unstarted instance.
        /// </summary>
        public static bool Iniciado
        {
            get
            {
                if (integrador != null && !integrador.Iniciado)
                {
                    validarHabilitarPerfilEmpresa();
                    if (habilitarCRMBonus)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "A comunicação com o CRMBonus não foi iniciada. " +
                            "Se já estiver configurado, revise todas as configurações, " +
                            "tente novamente ou entre em contato com o suporte do Postofácil.", TiposMensagem.Alerta);
                }

                return Integrador.Iniciado;
            }
        }

        /// <summary>
        /// The profile value counts as enabled only when it equals "S", ignoring case. A missing
        /// value defaults to "N".
        /// </summary>
        private static void validarHabilitarPerfilEmpresa()
        {
            var configuracaoHabilitada = Perfil.RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda.HabilitarIntegracaoCRMBonus) ?? "N";
            habilitarCRMBonus = configuracaoHabilitada.Equals("S", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Método para inicializar a comunicação com o CRMBonus
        /// </summary>
        public static void Inicializar(bool tratarPendencias, bool mostrarMensagem = true)
        {
            // The integration is enabled by the same "S" rule as validarHabilitarPerfilEmpresa.
            // Reading Iniciado here can already show the not-started alert when an earlier attempt
            // left the integrator unstarted.
            var configuracaoHabilitada = Perfil.RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda.HabilitarIntegracaoCRMBonus) ?? "N";

            if (configuracaoHabilitada.Equals("S", System.StringComparison.OrdinalIgnoreCase) && !Iniciado)
            {
                try
                {
                    exibirStatus("Iniciando comunicação com CRMBonus");

                    string tokenAcesso = Perfil.RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda.TokenAcessoCRMBonus);
                    string tokenRenovacao = Perfil.RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda.TokenRenovacaoCRMBonus);
                    
                    // Only the renewal token is stored encrypted. The access token is passed to
                    // the integrator as read.
                    if (!Util.IsNullOrEmpty(tokenRenovacao))
                    {
                        bool erroDescriptografar;
                        tokenRenovacao = Sistema.DescriptografarSenhaPFWin(tokenRenovacao, out erroDescriptografar);

                        if(erroDescriptografar)
                        {
                            var mensagem = "Erro ao descriptografar a senha do CRMBonus cadastrada no PFWin.\n" +
                                "Por favor, verifique se o arquivo '.dll' de descriptografia do PFWin está presente na pasta 'bin' do caixa.";

                            if(mostrarMensagem)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
                            else
                                Util.GerarLog(TiposLog.CAIXA_LIVRE, mensagem);

                            // Returning here still runs the finally block, so the status panel is
                            // hidden even on this early exit.
                            return;
                        }
                    }

                    if (Integrador.Inicializar(tokenAcesso, tokenRenovacao))
                    {
                        exibirStatus("Processando pendências do CRMBonus");

                        // Pending items are handled only after a successful start, and only when
                        // the caller asks for it.
                        if (tratarPendencias)
                            Integrador.TratarPendencias(mostrarMensagem);
                    }
                }
                finally
                {
                    if (mostrarMensagem)
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }

            // With mostrarMensagem false, for example during background starts, status text goes
            // to the CAIXA_LIVRE log instead of the screen.
            void exibirStatus(string mensagem)
            {
                if (mostrarMensagem)
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(mensagem);
                else
                    Util.GerarLog(TiposLog.CAIXA_LIVRE, mensagem);
            }
        }

        /// <summary>
        /// Método usado para enviar o PIN para o telefone informado
        /// </summary>
        public static bool EnviarPin(string telefone, Melnorel.RenlaZa.Data.Venda venda)
        {
            // Returns false without any message when the integrator is not started or the send
            // fails. The success message is shown only after the integrator confirms the send.
            if (Iniciado)
            {
                //Para não reaproveitar os dados da consulta no Integrador.
                Integrador.LimparDados();

                if (Integrador.EnviarCodigoPin(telefone, venda))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Código PIN foi enviado com sucesso!");
                    return true;
                }
            }
            return false;
        }

        public static bool ValidarSolicitacaoPin(Melnorel.RenlaZa.Data.Venda venda)
        {
            if (Iniciado)
            {
                // Delegates the check to the integrator using only the sale id. Throws if venda is
                // null.
                return Integrador.ValidarSolicitacaoPin(venda.Id);
            }
            return false;
        }

        /// <summary>
        /// Método usado para informar que o PIN enviado foi validado.
        /// </summary>
        public static bool ValidarPin(string codigo, Melnorel.RenlaZa.Data.Venda venda)
        {
            if (Iniciado)
            {
                // Success is decided entirely by the integrator for this code and sale id.
                if(Integrador.ValidarCodigoPin(codigo, venda.Id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When crmbonus is given, its UsouBonus answers the accumulate question without asking the
        /// operator. Returns false only when the service is not started or the query returns null.
        /// "No bonus" and "operator declined" both return true.
        /// </summary>
        public static bool AplicarDesconto(Melnorel.RenlaZa.Data.CRMBonus crmbonus = null)
        {
            if (Iniciado)
            {
                DisponibilidadeBonus response = Integrador.ConsultarDisponibilidadeBonus(PDV.VendaAtual);

                if (response != null)
                {
                    if (response.Dados.TemBonus)
                    {
                        // Item discounts and special prices are cleared before the accumulate
                        // question. If the operator then declines, the sale keeps the cleared item
                        // prices and gets no bonus.
                        limparDescontosVenda();

                        if (response.Dados.FlagAcumularBonus)
                        {
                            // UsouBonus true, or a "Sim" answer, continues to apply the bonus.
                            // False returns without a discount.
                            if (!(crmbonus?.UsouBonus ?? CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(response.Dados.PerguntaAcumularBonus, TiposMensagem.Pergunta)))
                                return true;
                        }

                        //Aplicar Desconto no valor da venda
                        PDV.VendaAtual.ValorDescontoSubtotal = response.Dados.BonusDisponivel;
                        // The bonus is subtracted from the total already recalculated by
                        // limparDescontosVenda and then truncated. For example, items summing
                        // 100.00 with a 15.50 bonus give 84.50.
                        PDV.VendaAtual.ValorTotalLiquido =
                            Util.TruncarValor(PDV.VendaAtual.ValorTotalLiquido - response.Dados.BonusDisponivel, 2);

                        DAO.SalvarOuAtualizar(PDV.VendaAtual);

                        // Looks up at most one CRMBonus record linked to the current sale. If
                        // there is none, the discount stays applied but no record is marked as
                        // used.
                        Melnorel.RenlaZa.Data.CRMBonus crmBonus = Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.CRMBonus>()
                            .Where(x => x.Venda.Id == PDV.VendaAtual.Id)
                            .Take(1)
                            .SingleOrDefault();

                        if (crmBonus != null)
                        {
                            crmBonus.UsouBonus = true;
                            DAO.SalvarOuAtualizar(crmBonus);
                        }
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente não possui bônus disponíveis para resgate.");
                    }
                    return true;
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "A consulta ao CRMBonus não trouxe bônus. " +
                    "Se o problema continuar, entre em contato com o suporte do Postofácil.", TiposMensagem.Alerta);
            }
            return false;
        }

        /// <summary>
        /// Every item goes back to quantity times unit price, with the rounding rule chosen by
        /// entity type and additive. The sale total becomes the sum of items truncated to two
        /// decimals: 33.337 + 10.001 = 43.338 becomes 43.33. Only the items are saved here. The new
        /// sale total is persisted later by AplicarDesconto.
        /// </summary>
        private static void limparDescontosVenda()
        {
            var itensVenda = PDV.VendaAtual.Itens;

            foreach (var itemVenda in itensVenda)
            {
                itemVenda.PrecoEspecial = 0;//Cancela possível preço especial
                itemVenda.ValorDescontoAcrescimo = 0;
                itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
                itemVenda.ValorTotal = Venda.CalcularValorTotalItem(
                        itemVenda.Quantidade,
                        itemVenda.PrecoUnitario,
                        Sistema.VerificarNecessidadeArredondarValorTotalItem(
                            itemVenda.TipoEntidade,
                            itemVenda.AditivoReagente
                        )
                    );
                DAO.SalvarOuAtualizar(itemVenda);
            }

            //Atualiza valor da venda
            PDV.VendaAtual.ValorTotalLiquido = Util.TruncarValor(PDV.VendaAtual.Itens.Sum(x => x.ValorTotal), 2);
        }

        public static bool ReenviarPin()
        {
            // The current sale may be null, in which case a null id reaches the integrator. The &&
            // operator skips the resend when the service is not started.
            if (Iniciado && Integrador.ReenviarCodigoPin(PDV.VendaAtual?.Id))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Código PIN reenviado com sucesso!");
                return true;
            }
            return false;
        }

        public static List<CampanhasBonusDados> ObterCampanhas()
        {
            if (Iniciado)
            {
                // Returns null rather than an empty list when the service is not started.
                return Integrador.ObterCampanhas(PDV.VendaAtual);
            }
            return null;
        }

        /// <summary>
        /// Only campaigns with an Id become selectable items, sorted by Id, and Index is the
        /// position in that sorted list. For Ids 7, null and 3, the result is 3 with Index 0 and 7
        /// with Index 1. Null or empty input returns null, but a list where no campaign has an Id
        /// returns an empty list.
        /// </summary>
        public static IEnumerable<CampanhasItem> ObterCampanhasPontuacao(List<CampanhasBonusDados> campanhas)
        {
            if (campanhas == null || campanhas.Count == 0)
            {
                return null;
            }

            var lista = new List<CampanhasItem>();

            var campanhasOrdenadas =
                    campanhas
                        .Where(x => x.Id.HasValue)
                        .OrderBy(x => x.Id);

            foreach (var campanha in campanhasOrdenadas)
            {
                lista.Add(new CampanhasItem
                {
                    IdCampanha = campanha.Id?.ToString(),
                    Descricao = campanha.Texto,
                    Index = lista.Count,
                    Valor = campanha.Valor
                });
            }

            return lista;
        }

        /// <summary>
        /// Adds up only the campaigns without an Id, which is the complement of what
        /// ObterCampanhasPontuacao lists. Values 5 and 2.5 with null Ids plus 10 with Id 3 give
        /// 7.5.
        /// </summary>
        public static double ObterSomaCampanhasAtivas(List<CampanhasBonusDados> campanhas)
        {
            if (campanhas == null || campanhas.Count == 0)
            {
                return 0;
            }

            return campanhas.Where(x => !x.Id.HasValue).Sum(x => x.Valor);
        }

        public static bool EnviarCampanhaSelecionada(CampanhasItem itemSelecionado)
        {
            // The "registering" message is shown before the checks, so it also appears when the
            // call returns false.
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela("CRMBonus - " + "Registrando a campanha na venda...", TiposMensagemTela.Informacao, false);

            if (Iniciado && itemSelecionado != null)
            {
                SubmeterBonusDados submitResponse = Integrador.SubmeterBonus(PDV.VendaAtual, itemSelecionado.IdCampanha);
                if (submitResponse != null)
                {
                    CacheDados.ComunicacaoUsuario.ExibirMensagemTela("CRMBonus - " + "Campanha registrada com sucesso", TiposMensagemTela.Informacao, false);

                    // Blocks the calling thread for two seconds so the success message stays on
                    // screen.
                    System.Threading.Thread.Sleep(2000);

                    return true;
                }
            }
            return false;
        }


        public static bool FinalizarVenda()
        {
            // Screen messages are suppressed when running as the PAA or POS Wi-Fi app. The
            // two-second pause after success happens either way.
            var exibirMensagemTela = !CacheDados.ExecutandoAplicativoPAA && !CacheDados.ExecutandoAplicativoPOSWiFi;

            if (exibirMensagemTela)
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("CRMBonus - " + "Registrando a venda...", TiposMensagemTela.Informacao, false);

            if (Iniciado)
            {
                string idVenda = Integrador.EnviarRegistroVenda(PDV.VendaAtual);
                // The sale counts as reported only when the service returns a non-empty sale id.
                if (!Util.IsNullOrEmpty(idVenda))
                {
                    if (exibirMensagemTela)
                        CacheDados.ComunicacaoUsuario.ExibirMensagemTela("CRMBonus - " + "Finalizado com sucesso", TiposMensagemTela.Informacao, false);

                    System.Threading.Thread.Sleep(2000);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Método para cancelar bônus ao CRMBonus
        /// </summary>
        public static bool CancelarBonus(string bonusId, Melnorel.RenlaZa.Data.Venda venda)
        {
            // An empty bonusId cancels the whole sale through CancelarVenda, which shows its own
            // status text. When not started, returns false.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("CRMBonus - " + "Realizando cancelamento do bônus");

            try
            {
                if (Iniciado)
                {
                    return Util.IsNullOrEmpty(bonusId) ? CancelarVenda(venda) : Integrador.CancelarBonus(bonusId, venda.Id);
                }
                return false;
            }
            finally
            {
                // Leaves the general "Cancelando venda" status on screen instead of hiding the
                // panel.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando venda");
            }
        }

        /// <summary>
        /// Método para cancelar venda ao CRMBonus
        /// </summary>
        public static bool CancelarVenda(Melnorel.RenlaZa.Data.Venda venda)
        {
            // The finally block replaces the status text with "Cancelando venda" whatever the
            // outcome, including when the service is not started.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("CRMBonus - " + "Realizando cancelamento da venda");

            try
            {
                if (Iniciado)
                {
                    return Integrador.CancelarVenda(venda);
                }
                return false;
            }
            finally
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando venda");
            }
        }
    }
}
