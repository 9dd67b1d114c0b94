/*
 * Exit codes the updater passes to Environment.Exit; NoUpdates through UserRefused are 3 to 7.
 */
namespace Songr.Core.ApplicationServices
{
	public enum SongrUpdaterReturnCode
	{
		Unknown = 0,
		FormClosed = 1,
		StrongerInstanceAlreadyRunning = 2,
		NoUpdates,
		Prefetched,
		Error,
		Installed,
		UserRefused
	}
}
