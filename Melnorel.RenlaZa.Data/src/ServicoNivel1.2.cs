/*
 * Holds a service group with an optional credit account id and compares groups by value through
 * reflection. Only Id and Descricao qualify. An int? is a Nullable struct, not a primitive, so
 * IdContaContabilCredito is ignored by both Equals and GetHashCode.
 */
using System;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data {
  public class ServicoNivel1 {
    public virtual int Id { get; set; }
    public virtual string Descricao { get; set; }
    public virtual int? IdContaContabilCredito { get; set; }

    public override bool Equals( object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      foreach ( PropertyInfo property in this.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( DateTime ), typeof( TimeSpan ) }.Contains( p.PropertyType ) ) ) {
        Object thisValue = property.GetValue( this, null );
        Object otherValue = property.GetValue( obj, null );

        // Boxed values are compared with their own Equals, so an int 4 matches 4, and strings
        // compare by content.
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
      // Example: Id 4 and Descricao "Geral" sort to Descricao then Id. That builds the format
      // "{0}|{1}|" and the text "Geral|4|", whose string hash is returned.
      var props = GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( DateTime ), typeof( TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );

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
