// Namespaces that files of the first commit name in using lines only (HotSpotsNoSystemReport):
// no type of theirs is used, they only have to exist.
namespace Brareza.Profiling.MemoryProfiling
{
}

namespace Brareza.Profiling.SqlProfiling
{
}
