/*
 * Names two per-card attribute keys, implicitly numbered 0 and 1.
 */
namespace BluBoxControlServer.Business
{
    public enum BluCardAttributeKeys
    {
        LastErrorFlag,
        LastSendErrorMailDateUtc
    }
}
