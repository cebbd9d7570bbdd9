/*
 * Loads an alias file into a list of FirebirdAlias entries, skipping blank and '#' lines, and can
 * write each entry back one per line. Add and Delete find entries by name, merge duplicates by
 * overwriting FileName, and rewrite the whole file, so comment lines from the loaded file are not
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Melnorel.RenlaZa
{
	public class FirebirdAliases : List<FirebirdAlias>
	{
		private string file = string.Empty;

		/// <summary>
		/// A later line with an already-seen name only replaces that entry's FileName.
		/// </summary>
		public FirebirdAliases(string file)
		{
			if (!File.Exists(file))
				throw new Exception("Firebird is not installed.",
					new FileNotFoundException("File not found: " + file, file));

			this.file = file;

			using (StreamReader sr = new StreamReader(file))
			{
				string text = sr.ReadToEnd();
				sr.Close();
				foreach (string line in text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
				{
                    if (line.IsNullOrTrimEmpty() || (line[0 /*this is allowed type of comment*/] == '#'))
						continue;

					FirebirdAlias fa = new FirebirdAlias(line);
					if (this[fa.Name] == null)
						base.Add(fa);
					else
						this[fa.Name].FileName = fa.FileName;
				}
			}
		}

		public FirebirdAlias this[string alias]
		{
			get
			{
				// Exact, case-sensitive match; null when no entry has that name.
				return this.Where(x => x.Name == alias).FirstOrDefault();
			}
		}

		public void SaveToFile(string file)
		{
			// FileMode.Create truncates an existing file before writing.
			using (StreamWriter sw = new StreamWriter(new FileStream(file, FileMode.Create)))
			{
				foreach (FirebirdAlias fa in this)
					sw.WriteLine(fa.ToString());
				sw.Close();
			}
		}

		public void Add(FirebirdAlias alias)
		{
			if (this[alias.Name] == null)
				base.Add(alias);
			else
				this[alias.Name].FileName = alias.FileName;

			SaveToFile(this.file);
		}

		/// <summary>
		/// Matches by name, so the argument need not be the stored instance; nothing is saved when
		/// no name matches.
		/// </summary>
		public void Delete(FirebirdAlias alias)
		{
			if (this[alias.Name] != null)
			{
				this.Remove(this[alias.Name]);
				SaveToFile(this.file);
			}
		}
	}
}
