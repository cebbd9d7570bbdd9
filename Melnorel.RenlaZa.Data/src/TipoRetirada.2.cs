/*
 * Names a withdrawal type by id, full description and abbreviation, and compares instances by
 * these three values through reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
  public class TipoRetirada {
    public virtual Int32 Id { get; set; }
    public virtual String Descricao { get; set; }
    public virtual String DescricaoAbreviada { get; set; }

    public override bool Equals( Object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      foreach ( PropertyInfo property in this.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( String ), typeof( DateTime ), typeof( TimeSpan ) }.Contains( p.PropertyType ) ) ) {
        Object thisValue = property.GetValue( this, null );
        Object otherValue = property.GetValue( obj, null );

        // A value on one side and null on the other is unequal. For example, DescricaoAbreviada
        // "SG" against null returns false, while null against null is skipped as equal.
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

    public override Int32 GetHashCode( ) {
      var props = GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( String ), typeof( DateTime ), typeof( TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );

      var format = String.Empty;
      var values = new Object[ props.Count() ];
      Int32 i = 0;
      foreach ( var property in props ) {
        format += "{" + i + "}" + "|";
        values[ i ] = property.GetValue( this, null );
        i++;
      }

      // Example: Id 2, Descricao "Despesa" and a null DescricaoAbreviada sort to Descricao,
      // DescricaoAbreviada, Id. They format as "Despesa||2|", with the null becoming an empty
      // slot.
      return String.Format( format, values ).GetHashCode();
    }
  }
}
