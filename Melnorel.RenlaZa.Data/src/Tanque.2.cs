/*
 * Describes a fuel tank (automation code, ballast, installation and deactivation dates and shifts)
 * with a display code derived from its id, and compares tanks by value through reflection. Lastro
 * (a double?) and the Cobertura, Combustivel and TipoTanque references are left out of Equals and
 * GetHashCode. The derived Codigo is included.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
  public class Tanque {
    public virtual int Id { get; set; }
    public virtual string CodigoAutomacao { get; set; }
    public virtual bool LeituraEspecifica { get; set; }
    public virtual double? Lastro { get; set; }
    public virtual Cobertura Cobertura { get; set; }
    public virtual Combustivel Combustivel { get; set; }
    public virtual TipoTanque Tipo { get; set; }
    public virtual System.DateTime DataInstalacao { get; set; }
    public virtual int TurnoInstalacao { get; set; }
    public virtual System.DateTime DataDesativacao { get; set; }
    public virtual int TurnoDesativacao { get; set; }

    public virtual string Codigo {
      get {
        // Pads the id to at least two digits: Id 3 gives "T03", Id 12 gives "T12", and Id 123
        // gives "T123".
        return "T" + this.Id.ToString( "00" );
      }
    }

    public override bool Equals( Object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      foreach ( PropertyInfo property in this.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( DateTime ), typeof( TimeSpan ) }.Contains( p.PropertyType ) ) ) {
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

    public override Int32 GetHashCode( ) {
      var props = GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( DateTime ), typeof( TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );

      var format = String.Empty;
      var values = new Object[ props.Count() ];
      Int32 i = 0;
      foreach ( var property in props ) {
        format += "{" + i + "}" + "|";
        // DateTime values format with the current culture's default pattern, which drops fractions
        // of a second. Two dates that differ only in milliseconds therefore get the same text.
        // This collision is allowed, because only equal objects must share a hash.
        values[ i ] = property.GetValue( this, null );
        i++;
      }

      return String.Format( format, values ).GetHashCode();
    }
  }
}
