/*
 * Filters the payment methods in a terminal's settings by id, copying only the fields each kind
 * needs. Ids 1, 4 and 6 pass only when the matching ControladorSmartPOS flag is on, while 2, 3 and
 * 7 always pass.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class PaymentService
    {
        public IList<PaymentResponse> ObterFormasDePagamentos(SettingResponse setting)
        {
            List<PaymentResponse> paymentResponseList = new List<PaymentResponse>();
            foreach (var item in setting.Payments)
            {
                // A response is added only for an enabled, known method; a disabled or unknown
                // method is skipped.
                PaymentResponse paymentResponse = new PaymentResponse();

                // DINHEIRO
                if (ControladorSmartPOS.HabilitarFormaPagamentoDinheiro && item.Id == 1)
                {
                    paymentResponse.Id = item.Id;
                    paymentResponse.Name = item.Name;
                }


                else if (ControladorSmartPOS.HabilitarFormaPagamentoPrazo && item.Id == 4)
                {
                    paymentResponse.Id = item.Id;
                    paymentResponse.Name = item.Name;
                    // Id 4 is the only method that carries CreditCheck.
                    paymentResponse.CreditCheck = item.CreditCheck;
                }

                // VOUCHER
                else if (ControladorSmartPOS.HabilitarFormaPagamentoVoucher && item.Id == 6)
                {
                    // Dtef is copied only for ids 6, 2 and 3. Ids 1, 4 and 7 leave it at its
                    // default.
                    paymentResponse.Dtef = item.Dtef;
                    paymentResponse.Id = item.Id;
                    paymentResponse.Name = item.Name;
                }

                // DEBITO
                else if (item.Id == 2)
                {
                    paymentResponse.Dtef = item.Dtef;
                    paymentResponse.Id = item.Id;
                    paymentResponse.Name = item.Name;
                }

                // CREDITO
                else if (item.Id == 3)
                {
                    paymentResponse.Dtef = item.Dtef;
                    paymentResponse.Id = item.Id;
                    paymentResponse.Name = item.Name;
                }

                // PIX
                else if (item.Id == 7)
                {
                    // Id 7 copies only Id and Name, like id 1.
                    paymentResponse.Id = item.Id;
                    paymentResponse.Name = item.Name;
                }
                else
                {
                    continue;
                }
                paymentResponseList.Add(paymentResponse);
            }
            return paymentResponseList;
        }
    }
}
