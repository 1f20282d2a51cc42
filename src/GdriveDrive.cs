/*
 * Drive letters found for a Google Drive profile, with match confidence.
 */
namespace Quicker
{
	public enum GdriveDriveConfidence { noMatch, match, badMatch }

	public class GdriveDrive
	{
		public char[] driveLetters { get; set; }
		public GdriveDriveConfidence confidence { get; set; }
	}
}
