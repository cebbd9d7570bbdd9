/*
 * Keeps one row of replication progress: last-id counters for a queue, sales history, daily stock
 * history and initial loads, plus flags for whether each initial load has finished. The class only
 * stores these values and compares and hashes them by reflection; it does not relate the counters
 * to one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ReplicacaoStatusDataLake
    {
        public virtual int Id { get; set; }
        public virtual int UltimoIdReplicadoFilaComumCaixa { get; set; }
        public virtual int IdUltimaVendaHistoricoAReplicar { get; set; }
        public virtual int IdUltimaVendaHistoricoReplicada { get; set; }
        public virtual int IdUltimoEstoqueDiarioHistoricoAReplicar { get; set; }
        public virtual int IdUltimoEstoqueDiarioHistoricoReplicado { get; set; }
        public virtual bool CargaInicialProdutosConcluida { get; set; }
        public virtual bool CargaInicialClientesConcluida { get; set; }
        public virtual bool CargaInicialFuncionariosConcluida { get; set; }
        public virtual bool CargaInicialEmpresaConcluida { get; set; }
        public virtual int IdUltimoProdutoEnvioEnfileirado_CargaInicial { get; set; }
        public virtual int IdUltimoClienteEnvioEnfileirado_CargaInicial { get; set; }
        public virtual int IdUltimoFuncionarioEnvioEnfileirado_CargaInicial { get; set; }

        /// <summary>
        /// Every property is an int or a bool, so all thirteen take part in equality, none can be
        /// null, and each check comes down to comparing two values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            { return true; }

            if ((obj == null) || (obj.GetType() != GetType()))
            { return false; }

            PropertyInfo[] propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo propriedade in propriedades.Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorEsta = propriedade.GetValue(this, null);
                object valorOutro = propriedade.GetValue(obj, null);

                if (valorEsta != null && valorOutro != null)
                {
                    if (!valorEsta.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valorEsta == null && valorOutro != null) || (valorEsta != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // All thirteen values are joined in name order, with bools printed as True or False,
            // so advancing any counter or setting any flag gives a new hash. A row kept in a
            // hashed set must be taken out before such a change and put back afterwards.
            IEnumerable<PropertyInfo> propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[propriedades.Count()];

            int i = 0;
            foreach (PropertyInfo propriedade in propriedades)
            {
                format += "{" + i + "}|";
                values[i] = propriedade.GetValue(this, null);
                i++;
            }

            int hash = String.Format(format, values).GetHashCode();

            return hash;
        }
    }
}
