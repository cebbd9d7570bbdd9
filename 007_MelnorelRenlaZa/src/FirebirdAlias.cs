namespace Melnorel.RenlaZa
{
	public class FirebirdAlias
	{
		public string Name { get; set; }
		public string FileName { get; set; }

		public FirebirdAlias(string aliasesLine)
		{
			string[] nameFile = aliasesLine.Split('=');
			Name = nameFile[0];
			FileName = nameFile[1];
		}

		public FirebirdAlias(string name, string filename)
		{
			Name = name;
			FileName = filename;
		}

		public override string ToString()
		{
			return string.Format("{0}={1}", Name, FileName);
		}
	}
}
