/*
 * Handler signature taking an object sender and ThreadExceptionEventArgs.
 */
namespace System.Threading
{
    public delegate void ThreadExceptionEventHandler(object sender, ThreadExceptionEventArgs e);
}
