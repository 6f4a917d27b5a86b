/*
 * Enumerates card status error kinds; None is 0 and is the default value.
 */
namespace BluBoxControlServer.Pocos
{
    public enum BluCardStatusError
    {
        None,
        Transport,
        Data
    }
}
