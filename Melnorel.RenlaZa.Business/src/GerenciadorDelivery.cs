/*
 * Starts the delivery integrations switched on in the profile settings and passes order polling on
 * to each one that started. IniciarIntegracaoDelivery reads two profile flags. For each flag that
 * is set, iniciarIntegracaoDelivery takes the matching singleton, runs ValidarConfiguracao and
 * then Iniciar, shows any failure to the user and records each success in two static lists.
 * BuscarPedidos then calls BuscarPedidos on every recorded system, so a successful start must come
 * first. The remaining static helpers map an IntegradoresPreConta value to the matching
 * singleton's payment-system code, delivery ID, CNPJ or company ID.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public static class GerenciadorDelivery
    {
        /// <summary>
        /// Stays false until IniciarIntegracaoDelivery has run to its end.
        /// </summary>
        private static bool sistemasDeliveryInicializados = false;
        /// <summary>
        /// Created on the first successful start; BuscarPedidos iterates it and so needs it
        /// non-null.
        /// </summary>
        private static List<ISistemaDelivery> listaSistemasDeliveryAtivados;
        private static List<SistemaDelivery> sistemasDeliveryAtivos;

        public static bool SistemasDeliveryInicializados
        {
            get { return sistemasDeliveryInicializados; }
        }

        public static List<SistemaDelivery> SistemasDeliveryAtivos 
        { 
            get { return sistemasDeliveryAtivos; }
        }

        public static void IniciarIntegracaoDelivery()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);

            // Sai da rotina se estiver executando o aplicativo PDA
            if (CacheDados.ExecutandoAplicativoPDA)
                return;

            // Returns unless at least one of the two flags is "s"; values are lower-cased first,
            // so "S" also counts.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaAutoAtentIfoodMercadoAtivo).ToLower() != "s" && 
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaAutoAtentIfoodAtivo).ToLower() != "s")
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Iniciando integração com delivery");


            // Limpa os dados de cache dos sistemas de 'delivery' utilizados caso a rotina tenha sido iniciada novamente
            if (listaSistemasDeliveryAtivados != null) listaSistemasDeliveryAtivados.Clear();
            // Both lists are cleared so that starting again does not register the same singleton
            // twice.
            if (sistemasDeliveryAtivos != null) sistemasDeliveryAtivos.Clear();
           

            // Inicializa sistemas delivery virtuais foram configurados
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaAutoAtentIfoodMercadoAtivo).ToLower() == "s")
                resultado = iniciarIntegracaoDelivery(SistemaDelivery.IFoodMercado);

            // Inicializa sistemas delivery virtuais foram configurados
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaAutoAtentIfoodAtivo).ToLower() == "s")
                resultado = iniciarIntegracaoDelivery(SistemaDelivery.IFood);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // Define se a integração delivery foi inicializada conforme o último sistema iniciado
            Util.GerarLog(TiposLog.Informacao, "Integração delivery inicializada? " + resultado.Sucesso.ToString());
            sistemasDeliveryInicializados = resultado.Sucesso;
        }

        /// <summary>
        /// One-time cleanup: once the ExcluidasFichasLivres flag holds 1, this returns at once.
        /// </summary>
        private static void excluirFichasLivresIntegradorExterno()
        {
            //excluir as fichas livres de integração delivery no primeiro startup da nova regra de execução da integração delivery no caixa.
            if (Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ExcluidasFichasLivres)) == 1)
                return;

            Util.GerarLog(TiposLog.Informacao, "Iniciando exclusão de fichas livres exclusivas para integrador externo");
            bool erro = false;
            try
            {
                List<Data.FichaPreConta> fichas = FichaPreConta.RecuperarTodasFichasExternas();
                if (!Util.IsNullOrEmpty(fichas))
                {
                    List<ComandoBD> comandos = new List<ComandoBD>();
                    foreach (Data.FichaPreConta ficha in fichas)
                    {
                        // Only free cards with no pre-bill are deleted; cards that hold an order
                        // are kept.
                        if (ficha.PreConta == null && ficha.Situacao == SituacoesFichaPreConta.Livre)
                        {
                            comandos.Add(new ComandoBD()
                            {
                                TipoComando = TipoComandoBD.Excluir,
                                Objeto = ficha
                            });
                        }
                    }

                    DAO.ExecutarComandosTransacionados(comandos);
                    comandos.Clear();
                }
            }
            catch (Exception ex)
            {
                erro = true;
                Util.GerarLog(TiposLog.Informacao, "ERRO ao excluir fichas livres : " + Util.GetExceptionDetails(ex));
            }
            
            // The flag is written only when no exception occurred, so a failed cleanup is tried
            // again on the next start.
            if (!erro)
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExcluidasFichasLivres, "1");
                Util.GerarLog(TiposLog.Informacao, "Exclusão de fichas livres exclusivas para integrador externo realizado com sucesso");
            }
        }

        private static ResultadoMetodo iniciarIntegracaoDelivery(SistemaDelivery eDelivery)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            ISistemaDelivery sistemaDelivery = null;
            // Runs before each system's start, but does work only until the flag has been saved.
            excluirFichasLivresIntegradorExterno();
            switch (eDelivery)
            {
                case SistemaDelivery.IFoodMercado:
                    sistemaDelivery = DeliveryIFoodMercado.Instance;
                    break;
                case SistemaDelivery.IFood:
                    sistemaDelivery = DeliveryIFood.Instance;
                    break;
            }
            // An enum value with no case here fails with an empty message, so no dialog is shown
            // for it.
            if (sistemaDelivery == null) resultado = new ResultadoMetodo(false);

            if (resultado.Sucesso)
           {
                // Validation messages are shown only when not empty; a licence failure alone
                // therefore fails silently.
                resultado = sistemaDelivery.ValidarConfiguracao();
                if (!resultado.Sucesso)
                {
                    if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Erro);
                }
            }

            if (resultado.Sucesso)
            {
                // Runs only when validation passed; a failure message from Iniciar is always
                // shown.
                resultado = sistemaDelivery.Iniciar();
                if (!resultado.Sucesso)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Erro);
                }
            }

            if (resultado.Sucesso)
            {
               // A system is registered only after both validation and start succeed, so
               // BuscarPedidos never polls one that failed.
               if (listaSistemasDeliveryAtivados == null) listaSistemasDeliveryAtivados = new List<ISistemaDelivery>();
               listaSistemasDeliveryAtivados.Add(sistemaDelivery);

               if (sistemasDeliveryAtivos == null) sistemasDeliveryAtivos = new List<SistemaDelivery>();
               sistemasDeliveryAtivos.Add(eDelivery);
            }

            return resultado;
        }

       
        public static void BuscarPedidos() 
        {
            // Throws if no system has ever started, because the list is created only on a
            // successful start.
            foreach (ISistemaDelivery sistema in listaSistemasDeliveryAtivados) 
            {
                sistema.BuscarPedidos();
            }
        }

        /// <summary>
        /// Both integrators share one payment-system code; any other value gives 0.
        /// </summary>
        public static int ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta integradorPreConta)
        {
            int codigoSistemaPagamento = 0;
            switch (integradorPreConta)
            {
                case IntegradoresPreConta.IFoodMercado:
                case IntegradoresPreConta.IFood:
                    codigoSistemaPagamento = 17;
                    break;
            }
            return codigoSistemaPagamento;
        }

        public static int? ObterDeliveryID(IntegradoresPreConta? integradorPreConta)
        {
            int? deliveryID = null;
            // A null or non-positive value gives null without touching any singleton; a value with
            // no case also gives null.
            if (integradorPreConta != null && (int)integradorPreConta.Value > 0 )
            {
                switch (integradorPreConta)
                {
                    case IntegradoresPreConta.IFoodMercado:
                        DeliveryIFoodMercado deliveryIFoodMercado = DeliveryIFoodMercado.Instance;
                        deliveryID = deliveryIFoodMercado.ObterDeliveryID();
                        break;
                    case IntegradoresPreConta.IFood:
                        DeliveryIFood deliveryIFood = DeliveryIFood.Instance;
                        deliveryID = deliveryIFood.ObterDeliveryID();
                        break;
                }
            }
            return deliveryID;
        }


        public static string ObterCNPJDelivery(IntegradoresPreConta integradorPreConta)
        {
           string cnpjDelivery = null;
           // Non-positive values and values with no case give null.
           if ((int)integradorPreConta > 0 )
           {
               switch (integradorPreConta)
               {
                   case IntegradoresPreConta.IFoodMercado:
                       DeliveryIFoodMercado deliveryIFoodMercado = DeliveryIFoodMercado.Instance;
                       cnpjDelivery = deliveryIFoodMercado.ObterCNPJDelivery();
                       break;
                   case IntegradoresPreConta.IFood:
                       DeliveryIFood deliveryIFood = DeliveryIFood.Instance;
                       cnpjDelivery = deliveryIFood.ObterCNPJDelivery();
                       break;
               }
           }
           return cnpjDelivery; 
        }

        public static string ObterIdEmpresaDelivery(IntegradoresPreConta integradoresPreConta)
        {
            string idEmpresaDelivery = null;
            // The enum is compared with 0 directly; non-positive values and values with no case
            // give null.
            if (integradoresPreConta > 0)
            {
                switch (integradoresPreConta)
                {
                    case IntegradoresPreConta.IFoodMercado:
                        DeliveryIFoodMercado deliveryIFoodMercado = DeliveryIFoodMercado.Instance;
                        idEmpresaDelivery = deliveryIFoodMercado.ObterIdEmpresaDelivery();
                        break;
                    case IntegradoresPreConta.IFood:
                        DeliveryIFood deliveryIFood = DeliveryIFood.Instance;
                        idEmpresaDelivery = deliveryIFood.ObterIdEmpresaDelivery();
                        break;
                }
            }
            return idEmpresaDelivery;
        }
    }
}
