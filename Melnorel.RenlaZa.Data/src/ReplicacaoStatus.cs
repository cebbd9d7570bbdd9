/*
 * Records the state of the last replication run: start and end times, the error text, and the last
 * replicated ids. Assigning Status also stamps the machine name and which application set it,
 * taken from flags in CacheDados. Equality and hashing use reflection over public properties of
 * primitive, string, DateTime or TimeSpan type, and this includes the values stamped by the Status
 * setter.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class ReplicacaoStatus
    {
        public virtual int Id { get; set; }

        public virtual DateTime DataHoraInicioUltimaReplicacao { get; set; }

        public virtual DateTime DataHoraConclusaoUltimaReplicacao { get; set; }

        public virtual string MensagemErro { get; set; }

        public virtual int UltimoIdReplicadoOrigemPF { get; set; }

        public virtual int UltimoIdReplicadoOrigemCF { get; set; }

        public virtual int UltimoIdVendaReplicacaoCompleta { get; set; }

        public virtual int IdUltimaFalhaResolvida { get; set; }

        public virtual bool CancelamentoUltimaVendaReplicado { get; set; }

        public virtual string NomeMaquinaExecutandoReplicacao { get; set; }

        /// <summary>
        /// Enum properties are not primitive, so Equals and GetHashCode reach this value only
        /// through the short mirror below.
        /// </summary>
        public virtual AplicativosPostoFacil AplicativoExecutandoReplicacao { get; set; }

        /// <summary>
        /// Casting a short back to AplicativosPostoFacil does not check that the value is defined.
        /// </summary>
        public virtual short AplicativoExecutandoReplicacaoNumerico
        {
            get { return (short)AplicativoExecutandoReplicacao; }
            set { AplicativoExecutandoReplicacao = (AplicativosPostoFacil)value; }
        }

        private string status;

		/// <summary>
		/// Setting Status overwrites NomeMaquinaExecutandoReplicacao and
		/// AplicativoExecutandoReplicacao on every assignment, even when the same value is set
		/// again. Anything assigned to those two properties earlier is lost, so set them after
		/// Status if they must differ.
		/// </summary>
		public virtual string Status
        {
            get { return status; }
            set
            {
                status = value;
                // Passes the machine name, or "Desconhecido" when it is null, to Util.SubstringEx
                // with 20.
                NomeMaquinaExecutandoReplicacao = Util.SubstringEx(Environment.MachineName ?? "Desconhecido", 20);

                #region Define Aplicativo de Origem da Replicação

                // The flags are tested in this order and the first true one wins. If both the
                // replicator and PDV flags are set, the result is ServicoReplicador. If none are
                // set, the result is Desconhecido.
                if (CacheDados.ExecutandoAplicativoReplicador)
                    AplicativoExecutandoReplicacao = Data.Enum.AplicativosPostoFacil.ServicoReplicador;
                else if (CacheDados.ExecutandoAplicativoPDV)
                    AplicativoExecutandoReplicacao = Data.Enum.AplicativosPostoFacil.PDV;
                else if (CacheDados.ExecutandoAplicativoPDA)
                    AplicativoExecutandoReplicacao = Data.Enum.AplicativosPostoFacil.PDA;
                else if (CacheDados.ExecutandoAplicativoGerenciadorTarefas)
                    AplicativoExecutandoReplicacao = Data.Enum.AplicativosPostoFacil.GerenciadorFilasTarefas;
                else
                    AplicativoExecutandoReplicacao = Data.Enum.AplicativosPostoFacil.Desconhecido;

                #endregion
            }
        }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// Compares the times, MensagemErro, the four ids, the bool, Status, the machine name
			// and the application number.
			foreach (PropertyInfo p in (from p in properties.Cast<PropertyInfo>()
										where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
										select p))
			{
				object val1 = p.GetValue(this, null);
				object val2 = p.GetValue(obj, null);

				if (val1 != null && val2 != null)
				{
					if (!val1.Equals(val2))
						return false;
				}
				else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			var fields = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
						 where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
						 orderby p.Name
						 select p;

			string identifierPattern = string.Empty;

			object[] objs = new object[fields.Count()];

			int indexProp = 0;
			foreach (var prop in fields)
			{
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}

	}
}
