/*
 * Declares a device core that exposes error and connection state with change notification, and
 * runs parameter and measurement requests that each complete through a callback given the caller's
 * context.
 */
using GeneralGommunication;

using System.Collections.Concurrent;
using System.ComponentModel;

namespace ZaldaTo
{
    public interface IZaldaToCore : INotifyPropertyChanged
    {
        bool IsError { get; }
        string ErrMsg { get; }
        int ErrCnt { get; }
        bool IsConnected { get; }


        int ID { get; set; }

        [CallBack(typeof(GetParam_Response))]
        void GetParam(CallBackHandler asyncDelegate, object asyncContext);

        /// <summary>
        /// Takes the six values in the same order as the fields of GetParam_Response.
        /// </summary>
        void SetParam(
            uint hvSet,
            uint ianSet,
            uint ilimSet,
            uint hvMax,
            uint ianMax,
            uint ipreSet,
            CallBackHandler asyncDelegate, object asyncContext);

        void SaveParam(CallBackHandler asyncDelegate, object asyncContext);

        [CallBack(typeof(GetCurrentValue_Response))]
        void GetCurrentValue(
            CallBackHandler asyncDelegate, object asyncContext);



    }   


}
