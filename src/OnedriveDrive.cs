/*
 * OneDrive folder paths found, plus a confidence whose enum holds only noMatch.
 */
namespace Quicker
{
	public enum OnedriveConfidence { noMatch }

	public class OnedriveDrive
	{
		public string[] drivePaths { get; set; }
		public OnedriveConfidence confidence { get; set; }
	}
}
