/*
 * Pairs a FilaImpressao with a Selecionado flag and derives a Portuguese display label from the
 * queue's TipoFila.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    class SelecaoFilaImpressao
    {
        public Boolean Selecionado { get; set; }
        public FilaImpressao FilaImpressao { get; set; }

        public String DescricaoTipoFila 
        {
            get {
                // A missing queue, or any TipoFila other than Producao and Documento, yields an
                // empty label rather than an exception.
                if (FilaImpressao == null)
                    return String.Empty;
                else if (FilaImpressao.TipoFila == TiposFilaImpressao.Producao)
                    return "Produção de produtos";
                else if (FilaImpressao.TipoFila == TiposFilaImpressao.Documento)
                    return "Documentos do PDV";
                else
                    return String.Empty;
        }
        }

        /// <summary>
        /// Both values are stored as given, and a null fila is allowed.
        /// </summary>
        public SelecaoFilaImpressao(FilaImpressao fila, Boolean selecionado)
        {
            FilaImpressao = fila;
            Selecionado = selecionado;
        }
    }
}
