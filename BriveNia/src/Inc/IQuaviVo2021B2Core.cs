/*
 * Declares the packet-level core of the 2021B2 protocol. Each request method takes a
 * CallBackHandler and a context object, and where a CallBack attribute is present it names the
 * type handed to that handler. Data the device sends unasked arrives through PushDataEvent as
 * PushDataEventArgs, and command outcomes arrive through PushRunResultEvent as
 * PushRunResultEventArgs. GetEncAll_Response and GetRunResult_Response are the payloads of two
 * requests. System parameters have one setter per value plus a separate SetSysParam_Apply request,
 * and motion commands carry a serial that run results report back in a Serial field.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GeneralGommunication;
using Newtonsoft.Json;
using Misc;
using NLog;

namespace BriveNia.Inc
{
    #region 基于报文通讯的设备 同时实现 Byte2021B2BL 接口
    #region 通讯协议升级
    /// <summary>
    /// 这个东东 有 core / client / server
    /// </summary>
    public interface IQuaviVo2021B2Core : IDev7E, INotifyPropertyChanged
    {
        /// <summary>
        /// 15 ms 核心,同步时以AD为准
        /// </summary>
        event PushDataEventHandler PushDataEvent;
        /// <summary>
        /// 每次推送 指令的结果，同步时是SYNC指令的最终结果
        /// </summary>
        event PushRunResultEventHandler PushRunResultEvent;

        // request: 2
        // response: 2
        /// <summary>
        /// 取输入口
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        [CallBack(typeof(ushort))]
        void GetIn(CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// 取输出口
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        [CallBack(typeof(ushort))]
        void GetOut(CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Each reads one encoder as an int; GetEncAll reads both in a single request.
        /// </summary>
        [CallBack(typeof(int))]
        void GetEnc1(CallBackHandler asyncDelegate, object asyncContext);
        [CallBack(typeof(int))]
        void GetEnc2(CallBackHandler asyncDelegate, object asyncContext);
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        [CallBack(typeof(GetEncAll_Response))]
        void GetEncAll(CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// A mask and value pair for the output word. No CallBack attribute declares a result type
        /// for it.
        /// </summary>
        void SetOutPorts(ushort mask, ushort value, CallBackHandler asyncDelegate, object asyncContext);

        /// <summary>
        /// 根据电机类型确定速度,两段速时 即为低速度 mmpm or rpm
        /// </summary>
        /// <param name="velocity"></param>
        void SetRunParam_V(UInt32 velocity, CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Each path value is set by its own request. IQuaviVo.SetPosParam takes these five in the
        /// same order: SV, AccTime, DecTime, HSpd1, HSpd2.
        /// </summary>
        void SetRunParam_SV(UInt32 sv, CallBackHandler asyncDelegate, object asyncContext);
        void SetRunParam_AccTime(UInt32 accTime, CallBackHandler asyncDelegate, object asyncContext);
        void SetRunParam_DecTime(UInt32 decTime, CallBackHandler asyncDelegate, object asyncContext);
        void SetRunParam_HSpd1(UInt32 homespd1, CallBackHandler asyncDelegate, object asyncContext);
        void SetRunParam_HSpd2(UInt32 homespd2, CallBackHandler asyncDelegate, object asyncContext);
        
        /// <summary>
        /// Readbacks for the six path values. Unlike GetIn or GetEnc1, these declare no CallBack
        /// result type here.
        /// </summary>
        void GetRunParam_V(CallBackHandler asyncDelegate, object asyncContext);
        void GetRunParam_SV(CallBackHandler asyncDelegate, object asyncContext);
        void GetRunParam_AccTime(CallBackHandler asyncDelegate, object asyncContext);
        void GetRunParam_DecTime(CallBackHandler asyncDelegate, object asyncContext);
        void GetRunParam_HSpd1(CallBackHandler asyncDelegate, object asyncContext);
        void GetRunParam_HSpd2(CallBackHandler asyncDelegate, object asyncContext);


        /// <summary>
        /// 手动取一次控制运动的结果(OK/NG)，同步时可直接使用SYNC指令的最终结果
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        /// <returns></returns>
        [CallBack(typeof(GetRunResult_Response))]
        void GetRunResult(CallBackHandler asyncDelegate, object asyncContext);

        // 这个一般不要用，推荐使用上层命令，可以发生故障时 推送
        void Forw(int serial, CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Forw, Backw, Org and RunTo take an int serial, and run results report a UInt32 Serial
        /// (PushRunResultEventArgs, GetRunResult_Response). That lets a result be paired with the
        /// command that carried the same serial.
        /// </summary>
        void Backw(int serial, CallBackHandler asyncDelegate, object asyncContext);
        void Org(int serial, CallBackHandler asyncDelegate, object asyncContext);
        void RunTo(int targetPos, int serial, CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Stop and EStop take no serial, unlike the four commands above them.
        /// </summary>
        void Stop(CallBackHandler asyncDelegate, object asyncContext);
        void EStop(CallBackHandler asyncDelegate, object asyncContext);


        // request: 2
        // response: 2
        /// <summary>
        /// 取系统参数
        /// response => ushort motortype
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        [CallBack(typeof(MOTORTYPE))]
        void GetSysParam_MotorType(CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Result types per parameter are ushort ratios, an Int16 zero and a UInt32 jog. These
        /// match the types of Ratio01/Ratio02, PosOffset and JogVelocity in IQuaviVo.
        /// </summary>
        [CallBack(typeof(ushort))]
        void GetSysParam_Ratio01(CallBackHandler asyncDelegate, object asyncContext);
        [CallBack(typeof(ushort))]
        void GetSysParam_Ratio02(CallBackHandler asyncDelegate, object asyncContext);
        [CallBack(typeof(Int16))]
        void GetSysParam_Zero(CallBackHandler asyncDelegate, object asyncContext);
        [CallBack(typeof(UInt32))]
        void GetSysParam_Jog(CallBackHandler asyncDelegate, object asyncContext);


        /// <summary>
        /// Each setter takes the same type as the CallBack result of its getter.
        /// </summary>
        void SetSysParam_MotorType(MOTORTYPE motorType, CallBackHandler asyncDelegate, object asyncContext);
        void SetSysParam_Ratio01(ushort ratio01, CallBackHandler asyncDelegate, object asyncContext);
        void SetSysParam_Ratio02(ushort ratio02, CallBackHandler asyncDelegate, object asyncContext);
        void SetSysParam_Zero(Int16 zero, CallBackHandler asyncDelegate, object asyncContext);
        void SetSysParam_Jog(UInt32 jog, CallBackHandler asyncDelegate, object asyncContext);

        /// <summary>
        /// Takes no value of its own and is a request distinct from the five setters above.
        /// </summary>
        void SetSysParam_Apply(CallBackHandler asyncDelegate, object asyncContext);

        // request: 0
        // response: 4
        /// <summary>
        /// 取timenow
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        [CallBack(typeof(UInt32))]
        void GetSysTick(CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// 设置ad reset
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        void Reset(byte sec, CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// 清除ad reset
        /// </summary>
        /// <param name="asyncDelegate"></param>
        /// <param name="asyncContext"></param>
        void ClearResetBit(CallBackHandler asyncDelegate, object asyncContext);

    }
    /// <summary>
    /// Signatures of the two core push events, each passing the sender and its own EventArgs type.
    /// </summary>
    public delegate void PushDataEventHandler(object sender, PushDataEventArgs e);
    public delegate void PushRunResultEventHandler(object sender, PushRunResultEventArgs e);
    /// <summary>
    /// The nullable members ENC1, ENC2, In, InChange and Out can be absent from a push, so check
    /// them with HasValue. SysTick, AD, AD2 and IsReseted always hold a value. SysTick is a byte
    /// and wraps from 255 to 0, so a gap between pushes needs modulo-256 arithmetic. For example,
    /// 250 followed by 3 gives (3 - 250 + 256) % 256 = 9 ticks.
    /// </summary>
    public class PushDataEventArgs : EventArgs
    {
        /// <summary>
        /// 第6个字节，32ms 递增 255 32ms 本来是要16进制的，但重复了
        /// </summary>
        public byte SysTick { get; set; }
        /// <summary>
        /// ad值，锁索过程中为缓存值
        /// 锁索时也会推送数据（缓存值）
        /// </summary>
        public UInt16 AD { get; set; }
        /// <summary>
        /// ad2值
        /// </summary>
        public UInt16 AD2 { get; set; }
        /// <summary>
        /// 2021 机型 enc1值
        /// </summary>
        public UInt16? ENC1 { get; set; }
        /// <summary>
        /// 2021 机型 enc2值
        /// </summary>
        public UInt16? ENC2 { get; set; }

        /// <summary>
        /// 输入口位状态
        /// </summary>
        public UInt16? In { get; set; }
        /// <summary>
        /// 输入口位变化
        /// </summary>
        public UInt16? InChange { get; set; }
        /// <summary>
        /// 输出口位状态
        /// </summary>
        public UInt16? Out { get; set; }

        // bit 7
        public bool IsReseted { get; set; }


    }
    /// <summary>
    /// Run-result push: Serial ties the result to a command's serial, and Status gives the outcome
    /// as a DRIVE_MAN_STATUS.
    /// </summary>
    public class PushRunResultEventArgs : EventArgs
    {
        /// <summary>
        /// 第6个字节，32ms 递增 255 32ms 本来是要16进制的，但重复了
        /// </summary>
        public byte SysTick { get; set; }

        /// <summary>
        /// 4 bytes SN
        /// </summary>
        public UInt32 Serial { get; set; }
        /// <summary>
        /// run/stop
        /// </summary>
        public DRIVE_MAN_STATUS Status { get; set; }
    }

    /// <summary>
    /// 核心层的几个数据结构
    /// </summary>
    public class GetEncAll_Response
    {
        /// <summary>
        /// Encoder 1 and encoder 2 positions as ints, the same type GetEnc1 and GetEnc2 hand back.
        /// </summary>
        public int pos1;
        public int pos2;
    }

   

    /// <summary>
    /// Payload of GetRunResult: the same status and serial pair as PushRunResultEventArgs, without
    /// SysTick.
    /// </summary>
    public class GetRunResult_Response
    {
        public DRIVE_MAN_STATUS result;
        /// <summary>
        /// 命令序列号
        /// </summary>
        public UInt32 serial;
    }
    #endregion
    #endregion









}
