/*
 * Answers a SmartPOS terminal's requests for its settings and its registration state.
 * ObterConfiguracoes requires the ConsumoPOSListener license. It then fills payment methods and
 * terminal flags either from the global ControladorSmartPOS switches, when the SmartPOS license is
 * absent, or from the parameters of the MaquinaSmartPOS row matching the serial, when it is
 * present. The same license split decides how VerificaLicencaSmartPos and
 * isPrmSmartSolicitaAtendenteAtivo answer. All database access goes through the shared
 * Sistema.Sessao, and loaded machines are evicted so later queries in that session rebuild them
 * from current data.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Iesi.Collections.Generic;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using FormaPagamento = Melnorel.RenlaZa.POSWiFi.Business.Enums.FormaDePagamentoSmartPOS;
using DocumentoFiscal = Melnorel.RenlaZa.Business.DocumentoFiscal;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class SmartPOSService
    {
        /// <summary>
        /// A parameter value counts as enabled only when it equals this after ToUpper. So "s" and
        /// "S" both enable, while anything else, including "SIM", disables.
        /// </summary>
        private const string ativo = "S";

        public SettingResponse ObterConfiguracoes(string serial)
        {
            // Without the listener license no settings are built at all, and the caller gets null.
            if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ConsumoPOSListener)) return null;
            
            SettingResponse settings = new SettingResponse();

            // Either branch replaces settings.Payments and sets the display, login and
            // activation-code values; everything below is common to both branches.
            if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SmartPOS))
                CarregaConfiguracoesConfigCFWin(settings);
            else
                CarregaConfiguracoesLicencaSmartPOS(settings, serial);
            
            // This is an exact, case-sensitive comparison with lowercase "s", unlike the machine
            // parameters, which are compared through ativo.
            settings.CheckItemInventory = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AlaminutaVerificarPrecoEstoque) == "s";
            settings.VoucherPostoAki = false;
            settings.GroupedUserMode = 0;
            settings.ShiftWorkMode = 2;
            settings.CloseReportPrintMode = 1;
            settings.IsPafEcf = false;
            settings.ReserveFuelling = true;

            settings.Backoffice = new Backoffice();
            settings.Backoffice.Id = 7;
            settings.Backoffice.Name = "Posto Fácil " + Fiscal.ObterVersaoSistema().ToString(3);
            settings.Backoffice.Phone = "3000 0000";
            settings.replaceNotApprovedPayment = true;

            // The result is also stored in the static CacheDados.ObrigarNFeClientePJ, so other
            // code sees the latest value each time settings are requested. Both the NFe setting
            // and the customer check on sale follow it.
            CacheDados.ObrigarNFeClientePJ = DocumentoFiscal.verificarAtivacaoProibicaoNFCECNPJ();
            settings.EnableNFE = CacheDados.ObrigarNFeClientePJ;
            settings.CheckSaleCustomer = settings.EnableNFE;

            settings.DeviceLog = new DeviceLog() { Active = true, Interval = 30000, Timeout = 10000 };

            // Every TipoRetirada row becomes a withdrawal option with the same Id and its
            // Descricao as the name. An empty table yields an empty list, not null.
            List<TipoRetirada> retiradas = Sistema.Sessao.QueryOver<TipoRetirada>().List().ToList();

            settings.Withdrawals = new List<Withdrawal>();
            foreach (TipoRetirada retirada in retiradas)
            {
                settings.Withdrawals.Add(new Withdrawal()
                {
                    Id = retirada.Id,
                    Name = retirada.Descricao
                });
            }

            settings.Franchise = new Franchise();
            // Only these four exact uppercase names get their own ids. Any other value, including
            // null or a different casing, falls back to id 1 "BRANCA".
            switch (Sistema.Registro.Bandeira)
            {
                case "IPIRANGA":
                    settings.Franchise.Id = 2;
                    settings.Franchise.Name = "IPIRANGA";
                    break;
                case "SHELL":
                    settings.Franchise.Id = 3;
                    settings.Franchise.Name = "SHELL";
                    break;
                case "ALE":
                    settings.Franchise.Id = 4;
                    settings.Franchise.Name = "ALE";
                    break;
                case "BR":
                    settings.Franchise.Id = 5;
                    settings.Franchise.Name = "BR";
                    break;
                default:
                    settings.Franchise.Id = 1;
                    settings.Franchise.Name = "BRANCA";
                    break;
            }

            try
            {
                // The version is read from cfwin.exe in the application base folder and stored in
                // the static Sistema.VersaoSmartPos, which prefixes later log lines in this and
                // other services.
                string caminhoSmartPos = AppDomain.CurrentDomain.BaseDirectory.ToString() + "cfwin.exe";
                Sistema.VersaoSmartPos = System.Diagnostics.FileVersionInfo.GetVersionInfo(caminhoSmartPos).FileVersion;
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/SmartPosService/ObterConfiguracoes - Versão do sistema: {Sistema.VersaoSmartPos}");
            }
            catch
            {
                // If the file is missing or unreadable, the settings are still returned and
                // VersaoSmartPos keeps whatever value it already had.
                CacheDados.gravaLogSmartPos($"Erro ao carregar a versão do sistema");
                return settings;
            }

            return settings;
        }

        /// <summary>
        /// Credit and debit are always offered first, with ids 2 and 3. The optional methods and
        /// flags then follow from the machine's parameter values, in the order the Parametros
        /// collection yields them.
        /// </summary>
        private void CarregaConfiguracoesLicencaSmartPOS(SettingResponse settings, string serial)
        {
            MaquinaSmartPOS maquina =
                Sistema.Sessao.QueryOver<MaquinaSmartPOS>()
                .Where(m => m.NumeroSerie == serial)
                .Take(1).SingleOrDefault();
            
            //Pega o codigo de ativação se ele estiver adicionado na tabela maquinasmartpos
            if (!Util.IsNullOrEmpty(maquina.CodigoAtivacao)) settings.codeActive = maquina.CodigoAtivacao;

            settings.Payments = new List<Payment>();

            settings.Payments.Add(new Payment()
            {
                Dtef = (byte)DTEFSmartPOS.CreditoNormal,
                Id = 2,
                Name = "Cartão Crédito"
            });
            
            settings.Payments.Add(new Payment()
            {
                Dtef = (byte)DTEFSmartPOS.Debito,
                Id = 3,
                Name = "Cartão Débito"
            });

            // Parameters whose ids are not listed below are ignored, and a flag whose parameter is
            // missing keeps the SettingResponse default.
            foreach (ValorParametroMaquinaSmartPOS paramMaqui in maquina.Parametros)
            {
                switch (paramMaqui.ParametroAtributoLogico.Id)
                {
                    //Validação para ativar a senha do POS
                    case (int)ParametrosSmartPOS.SenhaSmartPOS:
                        settings.RequestLogin = paramMaqui.Valor.ToUpper() == ativo;
                        break;
                    case (int)ParametrosSmartPOS.SmartPosSolicitaAtendente:
                        settings.RequestSalesman = paramMaqui.Valor.ToUpper() == ativo;
                        break;
                    case (int)ParametrosSmartPOS.Produtos:
                        settings.ShowProducts = paramMaqui.Valor.ToUpper() == ativo;
                        break;
                    case (int)ParametrosSmartPOS.Abastecimentos:
                        settings.ShowFuelPumps = paramMaqui.Valor.ToUpper() == ativo;
                        break;
                    //Validação para inclusão de forma de pagamento 
                    case (int)ParametrosSmartPOS.FormasPagtoDinheiro:
                        if (paramMaqui.Valor.ToUpper() == ativo)
                            settings.Payments.Add(new Payment()
                            {
                                Id = (int)FormaPagamento.Dinheiro,
                                Name = "Dinheiro"
                            });
                        break;
                    case (int)ParametrosSmartPOS.FormasPagtoVoucher:
                        if (paramMaqui.Valor.ToUpper() == ativo)
                            settings.Payments.Add(new Payment()
                            {
                                Dtef = (byte)DTEFSmartPOS.Voucher,
                                Id = (int)FormaPagamento.Ticket,
                                Name = "Voucher"
                            });
                        break;  
                    case (int)ParametrosSmartPOS.FormasPagtoPrazo:
                        // The credit sale uses FormaPagamento.AVista as its id and sets
                        // CreditCheck, the same as in the config-file branch.
                        if (paramMaqui.Valor.ToUpper() == ativo)
                            settings.Payments.Add(new Payment()
                            {
                                Id = (int)FormaPagamento.AVista,
                                Name = "Venda a Prazo",
                                CreditCheck = true
                            });
                        break;
                    case (int)ParametrosSmartPOS.FormasPagtoQRBeltaro:
                        if (paramMaqui.Valor.ToUpper() == ativo)
                            settings.Payments.Add(new Payment()
                            {
                                Id = (int)FormaPagamento.QRBeltaro,
                                Name = "QRBeltaro"
                            });
                        break;
                }
            }
            // Detaches the machine from the shared session once its values have been copied into
            // settings.
            Sistema.Sessao.Evict(maquina);
        }

        /// <summary>
        /// Same shape as the per-machine branch, but driven by the global ControladorSmartPOS
        /// switches. Every terminal therefore gets identical settings, and the optional methods
        /// always come in the order cash, credit sale, voucher, QR.
        /// </summary>
        private void CarregaConfiguracoesConfigCFWin(SettingResponse settings)
        {
            settings.ShowProducts = ControladorSmartPOS.HabilitarVendaProdutos;
            settings.ShowFuelPumps = ControladorSmartPOS.HabilitarVendaAbastecimentos;
            settings.RequestSalesman = ControladorSmartPOS.IdentificarAtendente;
            settings.RequestLogin = ControladorSmartPOS.HabilitarSolicitacaoLoginPOS;
            settings.codeActive = ControladorSmartPOS.CodigoAtivacao;

            settings.Payments = new List<Payment>();

            settings.Payments.Add(new Payment()
            {
                Dtef = (byte)DTEFSmartPOS.CreditoNormal,
                Id = 2,
                Name = "Cartão Crédito"
            });

            settings.Payments.Add(new Payment()
            {
                Dtef = (byte)DTEFSmartPOS.Debito,
                Id = 3,
                Name = "Cartão Débito"
            });

            // CONFIGURAÇÃO DE EXIBIÇÃO DE FORMAS DE PAGAMENTO PREDEFINIDA.
            if (ControladorSmartPOS.HabilitarFormaPagamentoDinheiro)
                settings.Payments.Add(new Payment()
                {
                    Id = (int)FormaPagamento.Dinheiro,
                    Name = "Dinheiro"
                });

            if (ControladorSmartPOS.HabilitarFormaPagamentoPrazo)
                settings.Payments.Add(new Payment()
                {
                    Id = (int)FormaPagamento.AVista,
                    Name = "Venda a Prazo",
                    CreditCheck = true
                });

            if (ControladorSmartPOS.HabilitarFormaPagamentoVoucher)
                settings.Payments.Add(new Payment()
                {
                    Dtef = (byte)DTEFSmartPOS.Voucher,
                    Id = (int)FormaPagamento.Ticket,
                    Name = "Voucher"
                });

            if (ControladorSmartPOS.HabilitarFormaPagamentoQRBeltaro)
                settings.Payments.Add(new Payment()
                {
                    Id = (int)FormaPagamento.QRBeltaro,
                    Name = "QRBeltaro"
                });
        }

        /// <summary>
        /// Returns true when the terminal may work. Without the SmartPOS license every serial
        /// passes with an empty erro. Otherwise result 0 means found and active, 1 means not found
        /// and 2 means found but inactive, and an exception gives 3. The number appears in erro as
        /// "Erro (#n)" followed by the serial, so an inactive machine gives "Erro (#2)".
        /// </summary>
        public static bool VerificaLicencaSmartPos(string serial, out string erro)
        {
            byte resultado = 0;
            string codErro = "";

            try
            {
                erro = "";
            
                if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SmartPOS))
                    return true;

                CacheDados.gravaLogSmartPos("Carregando situação do SmartPOS de serial: " + serial + ".");

                MaquinaSmartPOS maquinaRenlaZa =
                Sistema.Sessao.QueryOver<MaquinaSmartPOS>()
                .Where(m => m.NumeroSerie == serial)
                .Take(1).SingleOrDefault();

                if (maquinaRenlaZa == null)
                {
                    CacheDados.gravaLogSmartPos($"O SmartPOS de serial {serial} não foi encontrado ou está inativo");
                    resultado = 1;
                    codErro = "1";
                }
                else if (!maquinaRenlaZa.Ativo)
                {
                    CacheDados.gravaLogSmartPos($"O SmartPOS de serial {serial} está inativo");
                    resultado = 2;
                    codErro = "2";
                    // Evicted only in the branches where a machine was found, since a null query
                    // result leaves nothing to detach.
                    Sistema.Sessao.Evict(maquinaRenlaZa);
                }
                else
                {
                    CacheDados.gravaLogSmartPos("SmartPOS Ativo");
                    resultado = 0;
                    codErro = "0";
                    Sistema.Sessao.Evict(maquinaRenlaZa);
                }

                // The message is built only for codes 1 and 2; on success erro stays empty.
                if (resultado > 0)
                    erro = $"Erro (#{codErro})\r\n\r\n" +
                        "O Smart POS não foi devidamente cadastrado ou encontra-se inativo no sistema.\r\nEm caso de dúvidas, favor entrar em contato com o suporte técnico." +
                        "\r\n\r\nNúm.série Smart: " + serial;


                return resultado == 0;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/SmartPosService/VarificaSerialSmartPos - Erro ao verificar Serial SmartPos");
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/SmartPosService/VarificaSerialSmartPos - Exception: {ex.Message}");
                erro = "Erro (#3)\r\n\r\nO Smart POS não foi devidamente cadastrado ou encontra-se inativo no sistema.\r\nEm caso de dúvidas, favor entrar em contato com o suporte técnico." +
                    "\r\n\r\nNúm.série Smart: " + serial;
                return false;
            }
        }

        /// <summary>
        /// Reads only the salesman-request flag. Without the SmartPOS license it returns the global
        /// switch. Otherwise it compares the first matching machine parameter with ativo, and
        /// returns false when the machine has no such parameter.
        /// </summary>
        public static bool isPrmSmartSolicitaAtendenteAtivo(string serial)
        {
            if(!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SmartPOS))
                return ControladorSmartPOS.IdentificarAtendente;
            
            MaquinaSmartPOS maquinaRenlaZa = Sistema.Sessao.QueryOver<MaquinaSmartPOS>().Where(m => m.NumeroSerie == serial).Take(1).SingleOrDefault();

            foreach (ValorParametroMaquinaSmartPOS paramMaqui in maquinaRenlaZa.Parametros)
            {
                if (paramMaqui.ParametroAtributoLogico.Id == (int)ParametrosSmartPOS.SmartPosSolicitaAtendente)
                    return paramMaqui.Valor.ToUpper() == ativo;
            }

            return false;
        }
    }
}
