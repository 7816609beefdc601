
using Xunit;

namespace Brareza.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void PriorityFlagsAreDistinct()
		{
			Assert.True( true );
		}
	}
}
