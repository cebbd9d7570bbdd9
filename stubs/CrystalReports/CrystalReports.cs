// Stand-in for the Crystal Reports runtime (CrystalDecisions.CrystalReports.Engine, .ReportSource and
// .Shared; not served by any package registry). Only the types the report wrappers of part 022 name;
// a report here is a plain component that renders nothing.
using System;
using System.ComponentModel;

namespace CrystalDecisions.CrystalReports.Engine
{
    /// <summary>A report: a component that can be sited in a designer container. It keeps the layout file it
    /// was loaded from, its parameter values and the data given to its tables and subreports.</summary>
    public class ReportDocument : Component
    {
        private readonly Database database = new Database();
        private readonly SubreportCollection subreports = new SubreportCollection();
        private readonly System.Collections.Generic.Dictionary<string, object> parametros = new System.Collections.Generic.Dictionary<string, object>();

        public string FileName { get; set; }
        public Database Database { get { return database; } }
        public SubreportCollection Subreports { get { return subreports; } }

        /// <summary>Parameter values set so far, by name.</summary>
        public System.Collections.Generic.IDictionary<string, object> ValoresParametros { get { return parametros; } }

        /// <summary>Loads the layout file; the file must exist.</summary>
        public virtual void Load(string filename)
        {
            if (!System.IO.File.Exists(filename))
                throw new System.IO.FileNotFoundException("Report file not found", filename);
            FileName = filename;
        }

        public void SetParameterValue(string name, object val)
        {
            parametros[name] = val;
        }
    }

    /// <summary>The tables of a report, addressed by position; a table is made the first time it is named.</summary>
    public class Database
    {
        private readonly Tables tables = new Tables();
        public Tables Tables { get { return tables; } }
    }

    public class Tables
    {
        private readonly System.Collections.Generic.List<Table> lista = new System.Collections.Generic.List<Table>();
        public Table this[int index]
        {
            get
            {
                while (lista.Count <= index)
                    lista.Add(new Table());
                return lista[index];
            }
        }
        public int Count { get { return lista.Count; } }
    }

    /// <summary>A report table: keeps the data source it is given.</summary>
    public class Table
    {
        public object DataSource { get; private set; }
        public void SetDataSource(object val)
        {
            DataSource = val;
        }
    }

    /// <summary>The subreports of a report, addressed by position.</summary>
    public class SubreportCollection
    {
        private readonly System.Collections.Generic.List<ReportDocument> lista = new System.Collections.Generic.List<ReportDocument>();
        public ReportDocument this[int index]
        {
            get
            {
                while (lista.Count <= index)
                    lista.Add(new ReportDocument());
                return lista[index];
            }
        }
        public int Count { get { return lista.Count; } }
    }

    /// <summary>A report typed after one report layout file, named by ResourceName.</summary>
    public class ReportClass : ReportDocument
    {
        public virtual string ResourceName { get; set; }
    }
}

namespace CrystalDecisions.Shared
{
    /// <summary>Export settings of a report (the wrappers only name the type).</summary>
    public class ExportOptions
    {
    }

    /// <summary>The request for which a cached report is asked.</summary>
    public class RequestContext
    {
    }
}

namespace CrystalDecisions.ReportSource
{
    using CrystalDecisions.CrystalReports.Engine;
    using CrystalDecisions.Shared;

    /// <summary>A report source that a report cache can build and keep.</summary>
    public interface ICachedReport
    {
        bool IsCacheable { get; set; }
        bool ShareDBLogonInfo { get; set; }
        TimeSpan CacheTimeOut { get; set; }
        ReportDocument CreateReport();
        string GetCustomizedCacheKey(RequestContext request);
    }

    public static class CachedReportConstants
    {
        /// <summary>How long a cached report is kept.</summary>
        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromHours(6);
    }
}
