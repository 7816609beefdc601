/*
 * A SqlReport marked hidden, passing its query and target straight to the base constructor.
 */
namespace Brareza.Profiling.Reporting
{
    [Report(Hidden=true)]
    public class QuickReport : SqlReport
    {
        public QuickReport(string selectQuery, string target) : base(selectQuery, target)
        {
        }
    }
}
