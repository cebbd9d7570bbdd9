/*
 * ReplicacaoFalha records a failed replication step: the task, table, key, operation, error
 * message, timestamps, a resolved flag, a deadlock flag and the replication direction, with an
 * Int16 view and a text label for that direction. Equals and GetHashCode read the public
 * properties by reflection on each call and use only those of primitive, string, DateTime or
 * TimeSpan type. The enum SentidoReplicacao is left out, but SentidoReplicacaoNumerico and
 * DescricaoSentidoReplicacao derive from it and are compared, so the direction still counts.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ReplicacaoFalha
    {
        public virtual int Id { get; set; }
        public virtual int IdTarefaReplicacao { get; set; }
        public virtual string ChavePrimaria { get; set; }
        public virtual int ChavePrimariaNumerica { get; set; }
        public virtual string NomeTabela { get; set; }
        public virtual string OperacaoReplicacao { get; set; }
        public virtual string MensagemErro { get; set; }
        public virtual bool Resolvida { get; set; }
        public virtual DateTime DataHoraInclusao { get; set; }
        public virtual DateTime DataHoraUltimaAtualizacao { get; set; }
        public virtual DateTime DataHoraResolucao { get; set; }
        public virtual SentidosReplicacao SentidoReplicacao { get; set; }
        public virtual Int16 SentidoReplicacaoNumerico
        {
            get { return (Int16)SentidoReplicacao; }
            // The cast does not validate, so any Int16 is stored as a SentidosReplicacao value,
            // whether it is a named member or not.
            set { SentidoReplicacao = (SentidosReplicacao)value; }
        }
        public virtual bool ErroDeadlock { get; set; }
        public virtual String DescricaoSentidoReplicacao
        {
            get
            {
                // Only DeCaixaParaRetaguarda gives "Caixa p/ Retaguarda"; every other value gives
                // "Retaguarda p/ Caixa", including an unnamed number set through
                // SentidoReplicacaoNumerico.
                if (this.SentidoReplicacao != SentidosReplicacao.DeCaixaParaRetaguarda)
                    return "Retaguarda p/ Caixa";
                else
                    return "Caixa p/ Retaguarda";
            }
        }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Resolvida, ErroDeadlock and the three DateTime stamps are compared, so marking a
            // failure resolved makes it unequal to an earlier copy of itself.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // The timestamps format with the current culture, and changing any compared value,
                // such as DataHoraUltimaAtualizacao, after the instance enters a hash-based
                // collection leaves it under its old hash.
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        }
        #endregion
    }
}
