/*
 * Adds withdrawal fields to MovimentoCaixa and compares instances by value. GetProperties without
 * DeclaredOnly also returns inherited public properties. So the base class's qualifying properties
 * take part in Equals and GetHashCode along with IdReciboQuitacaoOrigem, HashCodePAFECF and
 * TipoSangriaNumerico.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
  public class Sangria: MovimentoCaixa {
    public virtual TipoRetirada TipoRetirada { get; set; }
    public virtual ColetaSangria ColetaSangria { get; set; }
    public virtual int IdReciboQuitacaoOrigem { get; set; }
    public virtual int HashCodePAFECF { get; set; }

    public virtual Melnorel.RenlaZa.Data.Enum.TipoSangria TipoSangria { get; set; }
    /// <summary>
    /// Exposes the enum as a short: the getter casts TipoSangria, and the setter casts back without
    /// checking that the value is defined in the enum. IsPrimitive is false for enums, so this
    /// short is how the withdrawal type enters equality and hashing.
    /// </summary>
    public virtual short TipoSangriaNumerico {
      get { return (short)TipoSangria; }
      set { TipoSangria = (Melnorel.RenlaZa.Data.Enum.TipoSangria)value; }
    }

    public override bool Equals( object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      // TipoRetirada and ColetaSangria are reference types, so they are skipped here. Two
      // withdrawals that point at different retirement types can still be equal.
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
        format += "{" + i + "}" + "|";
        values[ i ] = property.GetValue( this, null );
        i++;
      }

      return string.Format( format, values ).GetHashCode();
    }
  }
}
