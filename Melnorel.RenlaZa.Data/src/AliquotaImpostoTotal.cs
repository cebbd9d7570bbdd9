/*
 * One row of the approximate tax table (IBPT): a code with its exception suffix and table type,
 * the national, imported, state and municipal rates, the UF and the PlanilhaImpostoTotal it came
 * from. The Id is assigned by the caller.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class AliquotaImpostoTotal
    {
        public virtual int Id { get; set; }
        public virtual int Codigo { get; set; }
        public virtual string Excecao { get; set; }
        public virtual int TipoTabela { get; set; }
        public virtual double AliquotaNacional { get; set; }
        public virtual double AliquotaImportada { get; set; }
        public virtual double AliquotaEstadual { get; set; }
        public virtual double AliquotaMunicipal { get; set; }
        public virtual string UF { get; set; }
        public virtual PlanilhaImpostoTotal PlanilhaImpostoTotal { get; set; }
    }
}
