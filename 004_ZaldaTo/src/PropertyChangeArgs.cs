using System.ComponentModel;

namespace ZaldaTo
{
    /// <summary>
    /// Cached event arguments for the properties that ZaldaToCore and ZaldaToUnit raise.
    /// </summary>
    static class PropertyChangeArgs
    {
        public static readonly PropertyChangedEventArgs IsError = new PropertyChangedEventArgs(nameof(IsError));
        public static readonly PropertyChangedEventArgs ErrMsg = new PropertyChangedEventArgs(nameof(ErrMsg));
        public static readonly PropertyChangedEventArgs ErrCnt = new PropertyChangedEventArgs(nameof(ErrCnt));
        public static readonly PropertyChangedEventArgs IsConnected = new PropertyChangedEventArgs(nameof(IsConnected));
        public static readonly PropertyChangedEventArgs ID = new PropertyChangedEventArgs(nameof(ID));
        public static readonly PropertyChangedEventArgs UpdateInterval = new PropertyChangedEventArgs(nameof(UpdateInterval));
        public static readonly PropertyChangedEventArgs HvCurrent = new PropertyChangedEventArgs(nameof(HvCurrent));
        public static readonly PropertyChangedEventArgs IanCurrent = new PropertyChangedEventArgs(nameof(IanCurrent));
    }
}
