/*
 * Holds a queued replication task (operation, table, primary key text and time of inclusion) and
 * gives it value equality over all five properties. Each of them is an int, string or DateTime, so
 * all five qualify. Two tasks with the same Id but a different Tabela are therefore unequal.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
  public class TarefaReplicacao {
    public virtual int Id { get; set; }
    public virtual string Operacao { get; set; }
    public virtual string Tabela { get; set; }
    public virtual string ChavePrimaria { get; set; }
    public virtual System.DateTime DataHoraInclusao { get; set; }

    public override bool Equals( object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      // The property order here is whatever reflection returns. It only affects which mismatch is
      // found first, not the result.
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
      var props = GetType().GetProperties( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance ).Cast<System.Reflection.PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );

      var format = string.Empty;
      var values = new Object[ props.Count() ];
      int i = 0;
      foreach ( var property in props ) {
        // Each value gets its own numbered slot and a trailing "|". The five properties build
        // "{0}|{1}|{2}|{3}|{4}|" before string.Format fills them.
        format += "{" + i + "}" + "|";
        values[ i ] = property.GetValue( this, null );
        i++;
      }

      return string.Format( format, values ).GetHashCode();
    }
  }
}
