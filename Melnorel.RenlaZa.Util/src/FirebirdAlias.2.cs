/*
 * Reads and maintains a Firebird aliases file made of name=path lines. FirebirdAlias holds one
 * parsed line; FirebirdAliases loads the whole file into a list looked up by name, and its Add and
 * Delete rewrite the file straight away through SaveToFile, so the list and the file stay in step
 * after each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Melnorel.RenlaZa
{
    public class FirebirdAlias
    {
        public String Name { get; set; }
        public String FileName { get; set; }

        /// <summary>
        /// Splits on every '=': "db = x.fdb" gives Name "db" and FileName "x.fdb"; "a=b=c" keeps
        /// only "b"; a line without '=' gets a null FileName.
        /// </summary>
        public FirebirdAlias(String aliasesLine)
        {
            string[] parts = aliasesLine.Split('=');
            this.Name = parts[0].Trim();
            this.FileName = parts.Length > 1 ? parts[1].Trim() : null;
        }

        public FirebirdAlias(String name, String filename)
        {
            this.Name = name;
            this.FileName = filename;
        }

        public override string ToString()
        {
            // A null FileName writes the name alone, so a line such as "db" survives a load and
            // save unchanged.
            return this.FileName == null ? this.Name : String.Format("{0}={1}", this.Name, this.FileName);
        }
    }

    public class FirebirdAliases : List<FirebirdAlias>
    {
        private string file = string.Empty;
        public FirebirdAliases(string file)
        {
            if (!File.Exists(file))
            {
                throw new Exception("Firebird is not installed.", new FileNotFoundException("File not found: " + file, file));
            }
            this.file = file;
            using (StreamReader reader = new StreamReader(file))
            {
                string text = reader.ReadToEnd();
                reader.Close();
                // Splitting on Environment.NewLine with empty entries removed skips blank lines;
                // only lines whose very first character is '#' count as comments. Neither kind is
                // kept, so SaveToFile writes back aliases only.
                string[] lines = text.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                foreach (String line in lines)
                {
                    if ((!line.IsNullOrTrimEmpty()) && (line[0] != '#'))
                    {
                        FirebirdAlias alias = new FirebirdAlias(line);
                        // A repeated name adds no second entry, the later line's path replaces the
                        // earlier one; base.Add is used so loading does not trigger the saving Add
                        // below.
                        if (this[alias.Name] == null)
                            base.Add(alias);
                        else
                            this[alias.Name].FileName = alias.FileName;
                    }
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup; null when no alias has that name.
        /// </summary>
        public FirebirdAlias this[string alias]
        {
            get
            {
                return this.Where(x => x.Name == alias).FirstOrDefault();
            }
        }

        public void SaveToFile(string file)
        {
            // FileMode.Create truncates an existing file, so the list replaces its whole content.
            using (StreamWriter writer = new StreamWriter(new FileStream(file, FileMode.Create)))
            {
                foreach (FirebirdAlias alias in this)
                {
                    writer.WriteLine(alias.ToString());
                }
                writer.Close();
            }
        }

        /// <summary>
        /// Hides List.Add with new, so a call through a List&lt;FirebirdAlias&gt; reference reaches
        /// base Add, which neither merges duplicates nor saves.
        /// </summary>
        public new void Add(FirebirdAlias alias)
        {
            if (this[alias.Name] == null)
                base.Add(alias);
            else
                this[alias.Name].FileName = alias.FileName;
            this.SaveToFile(this.file);
        }

        public void Delete(FirebirdAlias alias)
        {
            if (this[alias.Name] != null)
            {
                this.Remove(this[alias.Name]);
                this.SaveToFile(this.file);
            }
        }
    }
}
