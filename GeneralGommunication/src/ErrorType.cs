/*
 * Communication result states: idle, timeout, unknown, CRC error, OK, busy and disconnected.
 */
namespace GeneralGommunication
{
    public enum ErrorType
    {
        Idle = 0,
        TimeOut = 1,
        Unknown = 2,
        CRCError = 3,
        OK = 4,
        Busy = 5,
        Disconnected = 6
    }
}
