/*
 * Implements the filter-change partial methods by passing each one to the matching notification of
 * the current application's UI module, and does nothing when no UI module is found.
 */
namespace Brareza.Profiling.Framework.Modules
{
	public partial class ProfilerModule
	{
		partial void OnCodeFiltersChanged()
		{
			UIModule ui = ProfilerApplication.CurrentApplication.UIModule;
			if (ui != null) ui.NotifyCodeFiltersChanged();
		}

		partial void OnSqlFiltersChanged()
		{
			UIModule ui = ProfilerApplication.CurrentApplication.UIModule;
			if (ui != null) ui.NotifySqlFiltersChanged();
		}

		partial void OnGCFiltersChanged()
		{
			UIModule ui = ProfilerApplication.CurrentApplication.UIModule;
			if (ui != null) ui.NotifyGCFiltersChanged();
		}
	}
}
