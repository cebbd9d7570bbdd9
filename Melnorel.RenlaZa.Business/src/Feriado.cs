/*
 * Plain property bag with an Int64 Id, a description, a TipoFeriado, and unvalidated Int32 Dia,
 * Mes and Ano values.
 */
using System;

namespace Melnorel.RenlaZa.Business
{
    public class Feriado
    {
        public Int64 Id { get; set; }
        public String Descricao { get; set; }
        public TipoFeriado Tipo { get; set; }
        public Int32 Dia { get; set; }
        public Int32 Mes { get; set; }
        public Int32 Ano { get; set; }
    }
}
