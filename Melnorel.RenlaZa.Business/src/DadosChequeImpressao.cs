/*
 * Gathers the data needed to print a check into one object, filled either from a received check
 * (Cheque) or from an issued change check (ChequeEmitido). Each constructor copies the bank,
 * number, value, deposit date and payee, and sets ChequeTroco to record which source was used; the
 * change-check constructor also keeps the original object. ObterDescricaoCheque then turns these
 * fields into a multi-line text, choosing account or bank details by that flag.
 */
using System;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// classe para facilitar utilização dos cheques para impressão, passando apenas um objeto
    /// </summary>
    public class DadosChequeImpressao
    {
        public Data.Banco Banco { get; set; }
        public string Numero { get; set; }
        public double Valor { get; set; }
        public DateTime DataDeposito { get; set; }
        public string NomeFavorecido { get; set; }

        public bool ChequeTroco { get; set; }

        public ChequeEmitido ChequeTrocoOriginal { get; set; }

        public bool ImprimirCopiaCheque { get; set; }


        /// <summary>
        /// construtor para instanciar de um cheque comun
        /// </summary>
        /// <param name="cheque"></param>
        public DadosChequeImpressao(Data.Cheque cheque)
        {
            Banco = cheque.Banco;
            Numero = cheque.NumeroCheque;
            Valor = cheque.Valor;
            DataDeposito = cheque.DataDeposito;
            // A common check is always made out to the registered company name,
            // Sistema.Registro.RazaoSocial, not to a name taken from the check.
            NomeFavorecido = Sistema.Registro.RazaoSocial;

            ChequeTroco = false;
            ChequeTrocoOriginal = null;
            ImprimirCopiaCheque = false;
        }

        /// <summary>
        /// construtor para instanciar de um cheque de troco
        /// </summary>
        /// <param name="chequeTroco"></param>
        public DadosChequeImpressao(ChequeEmitido chequeTroco, bool imprimirCopiaChequeTroco)
        {
            // Without a ContaCorrente, Banco stays null; the description of a change check never
            // reads Banco, so the missing bank does not affect it.
            if (chequeTroco.ContaCorrente != null)
                Banco = chequeTroco.ContaCorrente.Banco;

            Numero = chequeTroco.NumeroCheque;
            Valor = chequeTroco.ValorTotal;
            DataDeposito = chequeTroco.DataDeposito;
            NomeFavorecido = chequeTroco.Nominal;

            ChequeTroco = true;
            ChequeTrocoOriginal = chequeTroco;
            ImprimirCopiaCheque = imprimirCopiaChequeTroco;
        }



        /// <summary>
        /// Lines are joined with \r\n and the Valor line has no separator after it. For example, a
        /// common check from a named bank with number 123 gives four lines: the bank, the number,
        /// the deposit date as dd/MM/yyyy, and the value in the current culture's currency format.
        /// </summary>
        public virtual string ObterDescricaoCheque()
        {
            string mensagem = string.Empty;

            if (ChequeTroco)
            {
                //Cheques de troco podem ter contas-correntes de codigo zero, pois em caso de troco manual os dados da conta
                //corrente não são informados
                if (ChequeTrocoOriginal != null && ChequeTrocoOriginal.ContaCorrente != null && ChequeTrocoOriginal.ContaCorrente.Id > 0
                    && !Util.IsNullOrTrimEmpty(ChequeTrocoOriginal.ContaCorrente.Descricao))
                    mensagem += String.Format("Conta corrente: {0} - {1}", ChequeTrocoOriginal.ContaCorrente.Id, ChequeTrocoOriginal.ContaCorrente.Descricao) + "\r\n";
            }
            else
            {
                if (Banco != null && Banco.NomeBanco != null)
                    mensagem += "Banco: " + Banco.NomeBanco + "\r\n";
            }

            // The number line appears only if something remains after Util.ObterApenasNumeros and
            // the removal of every '0'. A null number, or one made only of zeros such as 000000,
            // is therefore left out.
            if (Numero != null && Util.ObterApenasNumeros(Numero.Trim()).Replace("0", "").Length > 0)
                mensagem += "Número: " + Numero + "\r\n";
            mensagem += "Data para depósito: " + DataDeposito.ToString("dd/MM/yyyy") + "\r\n";
            mensagem += "Valor: " + Valor.ToString("c");

            return mensagem;
        }
    }
}
