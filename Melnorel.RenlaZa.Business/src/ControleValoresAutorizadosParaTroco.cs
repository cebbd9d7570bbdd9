/*
 * Holds the change amounts authorized for cash, card and cheque as plain settable values.
 */
using System;

namespace Melnorel.RenlaZa.Business
{
    public class ControleValoresAutorizadosParaTroco
    {
        public Double ValorTrocoDinheiroAutorizado { get; set; }
        public Double ValorTrocoCartaoAutorizado { get; set; }
        public Double ValorTrocoChequeAutorizado { get; set; }
    }
}
