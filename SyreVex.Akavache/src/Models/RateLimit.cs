/*
 * Request count, limit and accumulated seconds for one rate-limited key.
 */
namespace SyreVex.Models
{
	public class RateLimit
	{
		public RateLimit()
		{
		}

		public int MaximumRequestLimit { get; set; }
		public int RequestsMade { get; set; }
		public double timeElapsed { get; set; }
	}
}
