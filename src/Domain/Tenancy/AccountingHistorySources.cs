using System;

namespace PririVel.Domain.Tenancy;

// Composable history-source filter of the consolidated accounting history
// read model (migrations 071, 073). A bit flag like AccountingCapability so
// the client maps checkboxes to it directly and token deserialization is the
// standard comma-separated Flags-enum binding. None and an unselected filter
// shape are rejected by the query (invalid_source_filter); there is no empty
// or all-sources-by-absence branch. New sources take the next bit and extend
// All; previously issued tokens stay valid because the filter hash changes
// either way.
[Flags]
public enum AccountingHistorySources
{
    /// <summary>
    /// None is 0 and is rejected, so it must never be used as "all sources".
    /// </summary>
    None = 0,
    Readiness = 1 << 0,
    Arrivals = 1 << 1,
    Requests = 1 << 2,
    Processing = 1 << 3,
    /// <summary>
    /// All is 1|2|4|8 = 15. A new source at 1 &lt;&lt; 4 has to be OR-ed into All, or All will not
    /// select it.
    /// </summary>
    All = Readiness | Arrivals | Requests | Processing,
}
