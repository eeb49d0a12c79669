/*
 * Declares a void callback delegate that takes an int and a string.
 */
namespace VistaDBReader
{
    public delegate void ThreadCallBack(int process, string text);
}
