/*
 * Parameterless void delegate that Form1 marshals onto the UI thread.
 */
namespace Songr.Updater
{
	delegate void Action();
}
