// Namespaces that files of the first commit name in using lines only (HotSpotsNoSystemReport,
// MainForm): no type of theirs is used, they only have to exist.
namespace Brareza.Profiling.MemoryProfiling
{
}

namespace Brareza.Profiling.SqlProfiling
{
}

namespace Brareza.Profiling.Reporting.Data
{
}

namespace Brareza.Profiling.Reporting.Graphing
{
}

namespace Brareza.Profiling.Reporting.Projects
{
}

namespace Brareza.Profiling.Reporting.SQlReports
{
}

namespace Brareza.Profiling.Reporting.Templates
{
}

namespace Brareza.Profiling.UI.Reporting.Projects
{
}

namespace Brareza.Profiling.UI.Reporting.Templates
{
}
