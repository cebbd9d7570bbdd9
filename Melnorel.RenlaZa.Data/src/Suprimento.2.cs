/*
 * Records a cash supply as a MovimentoCaixa carrying HashCodePAFECF, with value equality over the
 * qualifying public properties it declares and inherits. Both methods read the property list from
 * the runtime type. So a subclass instance is never equal to a plain Suprimento, and any extra
 * qualifying properties on a subclass join the comparison.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
  public class Suprimento: MovimentoCaixa {
    public virtual int HashCodePAFECF { get; set; }

    public override bool Equals( object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      // Checking GetType first guarantees that obj has the same properties, so GetValue on obj is
      // never called with a property from another type.
      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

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
      // The hash follows the current property values. Setting any compared property after an
      // instance is stored in a hashed collection changes its hash.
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
