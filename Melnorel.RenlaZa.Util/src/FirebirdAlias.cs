/*
 * Holds one name=path entry of a Firebird aliases file, parsed from its text line or built from
 * both parts, and writes it back in the same form.
 */
namespace Melnorel.RenlaZa
{
	public class FirebirdAlias
	{
		public string Name { get; set; }
		public string FileName { get; set; }

		public FirebirdAlias(string aliasesLine)
		{
			string[] nameFile = aliasesLine.Split('=');
			Name = nameFile[0].Trim();
			FileName = nameFile.Length > 1 ? nameFile[1].Trim() : null;
		}

		public FirebirdAlias(string name, string filename)
		{
			Name = name;
			FileName = filename;
		}

		public override string ToString()
		{
			return FileName == null ? Name : string.Format("{0}={1}", Name, FileName);
		}
	}
}
