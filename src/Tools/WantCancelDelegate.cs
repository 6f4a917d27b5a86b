/*
 * Declares a delegate type for a parameterless method that returns a bool.
 */
namespace BluBoxControlServer.Tools
{
    internal delegate bool WantCancelDelegate();
}
