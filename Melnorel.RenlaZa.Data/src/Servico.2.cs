/*
 * Describes a sellable service with prices, commission and tax settings, and derives the fiscal
 * codes used when it is sold. Several read-only properties fall back to company-wide values when
 * the service's own are missing: PercentualISSQNAplicavel uses CacheDados, CNAEAplicavel uses the
 * company CNAE, and IAT uses the loaded profiles. CodigoSituacaoTributaria builds on
 * PercentualISSQNAplicavel. Equals and GetHashCode include these computed strings and doubles, so
 * comparing or hashing a service reads that shared state.
 */
using System;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data {
  public class Servico {
    public virtual int Id { get; set; }
    public virtual string Descricao { get; set; }
    public virtual double ValorComissao { get; set; }
    public virtual double PercentualComissao { get; set; }
    public virtual double PrecoVendaVista { get; set; }
    public virtual double PrecoVendaPrazo { get; set; }
    public virtual double PrecoVendaPromocao { get; set; }
    public virtual bool Ativo { get; set; }
    public virtual ServicoNivel1 ServicoNivel1 { get; set; }
    public virtual int? CodigoTicketTefDedicado { get; set; }
    public virtual string CodigoTicketTefDiscado { get; set; }
    public virtual TiposTributacaoItemVenda TipoTributacao { get; set; }
    /// <summary>
    /// Enums are not primitive, so Equals compares this short rather than TipoTributacao. The cast
    /// accepts any short, even one with no matching TiposTributacaoItemVenda member.
    /// </summary>
    public virtual short TipoTributacaoNumerico {
      get { return (short)TipoTributacao; }
      set { TipoTributacao = (TiposTributacaoItemVenda)value; }
    }
    public virtual CSTPisCofins CSTPisCofins { get; set; }

    public virtual int CSTPisCofinsNumerica {
      get { return (int)CSTPisCofins; }
      set { CSTPisCofins = (CSTPisCofins)value; }
    }

    public virtual int HashCodePAFECF { get; set; }

    public virtual string CodigoNBS { get; set; }
    public virtual string CNAE { get; set; }

    public virtual ListaServicos ListaServicos { get; set; }

    public virtual string DescricaoTipoServicoNivel1 {
      get {
        if ( ServicoNivel1 == null )
          return string.Empty;

        return ServicoNivel1.Descricao;
      }
    }

    public virtual string IAT {
      get {
        // Truncation is the default. Only a loaded profile value of exactly "0" switches to "A";
        // any other value keeps "T".
        string iat = "T";
        if ( LeituraPerfis.PerfisCarregados )
          iat = LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IndicadorArredondamentoTruncamentoValoresIAT ) == "0" ? "A" : "T";
        return iat;
      }
    }

    public virtual string SiglaUnidadeMedida {
      get {
        return "UN";
      }
    }

    public virtual string CodigoSituacaoTributaria {
      get {
        if ( TipoTributacao == TiposTributacaoItemVenda.NaoIncidenteISS )
          return "NN";

        if ( TipoTributacao == TiposTributacaoItemVenda.SubstituidoISS )
          return "FF";

        if ( TipoTributacao == TiposTributacaoItemVenda.IsentoISS )
          return "II";

        // Formats the rate with at least two integer digits and two decimals, using the current
        // culture. For example, 5 gives "S05.00", or "S05,00" where the comma is the decimal
        // separator; rates of 100 or more keep all their digits.
        if ( TipoTributacao == TiposTributacaoItemVenda.TributadoISS )
          return "S" + PercentualISSQNAplicavel.ToString( "00.00" );

        // Caso esteja como tributado porém num tem percentual de Iss definido. retorna como Isento
        if ( PercentualISSQNAplicavel > 0 )
          return "S" + PercentualISSQNAplicavel.ToString( "00.00" );

        // Reached only for types other than the four above that have no positive rate.
        return "II";
      }
    }

    public virtual double PercentualISSQN { get; set; }
    public virtual double PercentualISSQNAplicavel {
      get {
        // A zero or negative rate counts as unset. For example, PercentualISSQN 0 with a company
        // default of 2 gives 2.
        if ( PercentualISSQN > 0 )
          return PercentualISSQN;

        return CacheDados.PercentualISSPadraoEmpresa;
      }
    }

    public virtual string CNAEAplicavel {
      get {
        // The service's own CNAE wins when present. Both branches trim, so surrounding spaces
        // never reach the caller.
        if ( !Util.IsNullOrEmpty( CNAE ) )
          return CNAE.Trim();

        return CacheDados.CNAEEmpresa.Trim();
      }
    }

    public virtual NaturezaOperacaoISSQN NaturezaOperacaoISSQN { get; set; }
    public virtual short NaturezaOperacaoISSQNNumerico {
      get { return (short)NaturezaOperacaoISSQN; }
      set { NaturezaOperacaoISSQN = (NaturezaOperacaoISSQN)value; }
    }

    public override bool Equals( object obj ) {
      if ( ReferenceEquals( this, obj ) )
        return true;

      if ( obj == null || obj.GetType() != this.GetType() )
        return false;

      // CodigoTicketTefDedicado (an int?) and the reference properties are left out of this
      // comparison. Derived getters such as IAT and CodigoSituacaoTributaria are evaluated on both
      // objects.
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

    public override int GetHashCode( ) {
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
