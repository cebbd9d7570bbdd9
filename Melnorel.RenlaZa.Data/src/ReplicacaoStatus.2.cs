/*
 * Holds one record of replication progress: status text, start and finish times of the last run,
 * error message and last processed ids. It also gives that record value equality. Equals and
 * GetHashCode both pick, by reflection, the public instance properties whose type is primitive,
 * string, DateTime or TimeSpan. Here every property qualifies, so all ten take part in both.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
  public class ReplicacaoStatus {
    public virtual int Id { get; set; }
    public virtual string Status { get; set; }
    public virtual System.DateTime DataHoraInicioUltimaReplicacao { get; set; }
    public virtual System.DateTime DataHoraConclusaoUltimaReplicacao { get; set; }
    public virtual string MensagemErro { get; set; }
    public virtual int UltimoIdReplicadoOrigemPF { get; set; }
    public virtual int UltimoIdReplicadoOrigemCF { get; set; }
    public virtual int UltimoIdVendaReplicacaoCompleta { get; set; }
    public virtual int IdUltimaFalhaResolvida { get; set; }

    public virtual bool CancelamentoUltimaVendaReplicado { get; set; }

    public override bool Equals( object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      // Compares the properties one by one and stops at the first mismatch. A property that is
      // null on both sides counts as equal, and the loop moves on to the next one.
      foreach ( System.Reflection.PropertyInfo property in this.GetType().GetProperties( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance ).Cast<System.Reflection.PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ) ) {
        Object thisValue = property.GetValue( this, null );
        Object otherValue = property.GetValue( obj, null );

        if ( thisValue != null && otherValue != null ) {
          if ( thisValue.Equals( otherValue ) )
            continue;
          else
            return false;
        }
        else if ( ( thisValue == null && otherValue != null ) || ( thisValue != null && otherValue == null ) )
          return false;
      }

      return true;
    }

    public override int GetHashCode( ) {
      // Sorting by name keeps each value in a fixed slot. A null value formats as an empty string,
      // so a null MensagemErro shows up as two adjacent separators in the hashed text.
      var props = GetType().GetProperties( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance ).Cast<System.Reflection.PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );

      var format = string.Empty;
      var values = new Object[ props.Count() ];
      int i = 0;
      foreach ( var property in props ) {
        format += "{" + i + "}" + "|";
        values[ i ] = property.GetValue( this, null );
        i++;
      }

      return string.Format( format, values ).GetHashCode();
    }
  }
}
