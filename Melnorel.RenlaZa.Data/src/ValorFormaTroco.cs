/*
 * Pairs a change form with an amount and maps the form to a short printable label. It keeps
 * default reference equality.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ValorFormaTroco
    {
        #region Property

        public virtual FormasTroco Forma { get; set; }

        public virtual double Valor { get; set; }

        public virtual string DescricaoForma 
        {
            get 
            {
                string descricao = string.Empty;
                // Each known FormasTroco value gets a fixed label. Any other value falls through
                // the switch, and the empty string is returned.
                switch (Forma)
                {
                    case FormasTroco.Dinheiro:
                        descricao = "Dinheiro";
                        break;
                    case FormasTroco.ChequeProprio:
                        descricao = "Cheque Prop.";
                        break;
                    case FormasTroco.ChequeTerceiro:
                        descricao = "Cheque Terc.";
                        break;
                    case FormasTroco.HaverCliente:
                        descricao = "Haver";
                        break;
                }

                return descricao;
            }
        }
        #endregion
    }
}
