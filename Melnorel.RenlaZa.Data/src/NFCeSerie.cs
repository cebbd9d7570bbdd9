/*
 * Maps a terminal type and terminal number to a series number. The terminal-type enum has a short
 * twin that reads and writes the same value through a cast, and equality is built by reflection
 * over the simple properties.
 */
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.Data {
    
    public class NFCeSerie {

        public virtual int Id { get; set; }

        public virtual TipoTerminal TipoTerminal { get; set; }
        /// <summary>
        /// The enum property itself is skipped by the equality filter, so this twin is how the
        /// terminal type counts in Equals and GetHashCode.
        /// </summary>
        public virtual short TipoTerminalNumerico {
            get {
				return (short)TipoTerminal;
			}
			set {
				TipoTerminal = (TipoTerminal)value;
			}
		}

        public virtual int NumeroTerminal { get; set; }
        public virtual short Serie { get; set; }

        #region Overrides

        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
        public override int GetHashCode() {
            // Sorted by name, the hashed properties are Id, NumeroTerminal, Serie and
            // TipoTerminalNumerico; with values 3, 2, 1 and 0 the formatted string is "3|2|1|0|".
            var props = from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) orderby p.Name select p;
            string formatString = string.Empty;
            object[] obData = new object[props.Count()];
            int x = 0;
            foreach (System.Reflection.PropertyInfo prop in props) {
                formatString += "{" + x + "}|";
                obData[x] = prop.GetValue(this, null);
                x++;
            }             
            return string.Format(formatString, obData).GetHashCode();
        }
        
        #endregion
        
    }
}
