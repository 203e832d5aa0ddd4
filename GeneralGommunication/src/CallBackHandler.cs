/*
 * Delegate for asynchronous completion callbacks, receiving the caller's context object and
 * returned data.
 */
namespace GeneralGommunication
{
    public delegate void CallBackHandler(object asyncContext, object retData);
}
