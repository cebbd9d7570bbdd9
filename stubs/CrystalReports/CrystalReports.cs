// Stand-in for the Crystal Reports runtime (CrystalDecisions.CrystalReports.Engine, .ReportSource and
// .Shared; not served by any package registry). Only the types the report wrappers of part 022 name;
// a report here is a plain component that renders nothing.
using System;
using System.ComponentModel;

namespace CrystalDecisions.CrystalReports.Engine
{
    /// <summary>A report: a component that can be sited in a designer container.</summary>
    public class ReportDocument : Component
    {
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
