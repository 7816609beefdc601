namespace Brareza.Profiling.Framework.Modules
{
	/// <summary>
	/// Opens a member in an external decompiler; none is installed here, so it is never available.
	/// </summary>
	public class ReflectorModule
	{
		public const string ModuleName = "Reflector";

		public bool ReflectorAvailable
		{
			get { return false; }
		}

		public void StartReflector(string memberName)
		{
		}
	}
}
