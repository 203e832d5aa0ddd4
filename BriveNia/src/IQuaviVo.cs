/*
 * Defines the contract for a drive unit that reports two encoder positions, two AD readings and
 * switch I/O, accepts motion commands, and pushes grid and status events. IQuaviVo holds device
 * state, parameters and commands. IQuaviVoClient adds connection handling on top of it, and
 * IQuaviVoClientAdv adds position bounds, per-channel AD lag, grid history and Save/Load. The
 * enums and delegates below supply the value sets and event signatures these interfaces share.
 * Every interface also raises PropertyChanged through INotifyPropertyChanged.
 */
using Misc;
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BriveNia
{
    /// <summary>
    /// frame 1 of ad
    /// 获取AD值的单元
    /// </summary>
    public interface IQuaviVo : INotifyPropertyChanged
    {
        #region 基础参数
        /// <summary>
        /// 连接地址
        /// </summary>
        string Addr { get; set; }
        /// <summary>
        /// 目标系统时间，连接时，自动同机
        /// </summary>
        DateTime Now { get; }

        int HardwareVersion { get; set; }


        #endregion
        /// <summary>
        /// [0,0X0FFF]
        /// </summary>
        int Position { get; }
        /// <summary>
        /// [-XXXXXX]
        /// </summary>
        int Speed { get; }
        /// <summary>
        /// Second-encoder counterparts of Position and Speed. Changes to Position2 are signalled
        /// through Position2ChangedEvent, which reuses the PositionChangedEventHandler signature.
        /// </summary>
        int Position2 { get; }
        int Speed2 { get; }
         
        /// <summary>
        /// ad 推送
        /// </summary>
        int AD { get; }
        /// <summary>
        /// ad2 推送
        /// </summary>
        int AD2 { get; }

        /// <summary>
        /// AD 锁索
        /// </summary>
        bool IsReseted { get; }

        /// <summary>
        /// AD 超限
        /// </summary>
        int ADMax { get; }

        /// <summary>
        /// 开关量输入
        /// </summary>
        ushort IStatus { get; }

        /// <summary>
        /// 开关量输出
        /// </summary>
        ushort OStatus { get; }
        /// <summary>
        /// Takes a bit mask and a word of bit values, the same pair that the core layer's
        /// SetOutPorts takes.
        /// </summary>
        void SetOutput(ushort mask, ushort enable);
         
        #region 系统参数

        /// <summary>
        /// ToGrid in TimeGridAdvHelperExt takes a divisor of the same name, which turns a raw
        /// position into a grid index.
        /// </summary>
        ushort PosOfGrid { get; set; }
        /// <summary>
        /// Apart from PosOfGrid, these match the core's GetSysParam_/SetSysParam_ pairs by type:
        /// motor type, two ushort ratios, a signed 16-bit offset and a 32-bit jog value.
        /// </summary>
        MOTORTYPE MotorType { get; set; }
        ushort Ratio01 { get; set; }
        ushort Ratio02 { get; set; }
        short PosOffset { get; set; }
        UInt32 JogVelocity { get; set; }
        #endregion

        #region  路径参数
        /// <summary>
        /// Sets five of the six path values in one call, in the same order as the core's
        /// SetRunParam_SV, _AccTime, _DecTime, _HSpd1 and _HSpd2. The sixth value, velocity, has
        /// its own SetVelocity, and the read-only properties below report all six.
        /// </summary>
        void SetPosParam(UInt32 sv, UInt32 atime, UInt32 dtime, UInt32 hspeed1, UInt32 hspeed2);
        void SetVelocity(UInt32 velocity);
        UInt32 Velocity { get; }
        UInt32 SVelocity { get; }
        UInt32 ATime { get; }
        UInt32 DTime { get; }
        UInt32 HVelocity1 { get; }
        UInt32 HVelocity2 { get; }
        #endregion

        /// <summary>
        ///  PosOfGrid 时间正在推送
        /// </summary>
        event TimeGridEventHandler TimeGridEvent;
        /// <summary>
        ///  256 个 栅格时间正在推送
        /// </summary>
        event MiniGridEventHandler MiniGridEvent;
        /// <summary>
        /// 开关量变化
        /// </summary>
        event IStatusChangedEventHandler IStatusChangedEvent;
        event DriveStatusChangedEventHandler DriveStatusChangedEvent;
        event PositionChangedEventHandler PositionChangedEvent;
        event PositionChangedEventHandler Position2ChangedEvent;



        #region 指令
        /// <summary>
        /// Motion commands. DriveOrder and DriveStatus below take their values from the
        /// DRIVE_MAN_ORDER and DRIVE_MAN_STATUS enums.
        /// </summary>
        void Runto(int to);
        void Origin();
        void Stop();
        void Backward();
        void Forward();
        DRIVE_MAN_ORDER DriveOrder { get; }
        DRIVE_MAN_STATUS DriveStatus { get; }
        #endregion
        #region 诊断功能
        void Reset(byte sec);
        #endregion
    }
    /// <summary>
    /// Client side: IsConnected, ConnectCnt and IsReady describe the link to the device, while the
    /// inherited members describe the device itself.
    /// </summary>
    public interface IQuaviVoClient : IQuaviVo, INotifyPropertyChanged
    {
        #region 连接
        /// <summary>
        /// 与现场的连接
        /// </summary>
        bool IsConnected { get; }



        /// <summary>
        /// 尚未处理相关连接不上事件
        /// </summary>
        int ConnectCnt { get; }

        /// <summary>
        /// 断开与现场的连接
        /// </summary>
        void Disconnect();

        /// <summary>
        /// 对当前的字段进行连接
        /// </summary>
        void Connect();
        /// <summary>
        /// 用给定的字段进行连接
        /// </summary>
        /// <param name="addr"></param>
        void Connect(string addr);

        void ReConnect();

        #endregion

        bool IsReady { get; }

        

        #region 运控功能
        DateTime BeResetTime { get; }
        #endregion


        /// <summary>
        /// 连接是否成功是否自动读取参数
        /// </summary>
        bool IsReadParamFromDev { get; set; }

    }

    /// <summary>
    /// Extends the client with grid history (GridSmooth, GridLen, mTimeGridAdvHelper,
    /// TimeGridAdv2Event), position bounds PosMin/PosMax with RuntoMin/RuntoMax, per-channel AD
    /// lag, and Save/Load, where Load returns a bool.
    /// </summary>
    public interface IQuaviVoClientAdv : IQuaviVoClient, IQuaviVo, INotifyPropertyChanged
    {
        int GridSmooth { get; set; }
        int GridLen { get; }
        double Speed1Scale { get; }
        int PosLen { get; set; }
        bool HasPosMaxMin { get; set; }
        int PosMin { get; set; }
        int PosMax { get; set; }
        void RuntoMin();
        void RuntoMax();
        /// <summary>
        /// Writes the output bit chosen by index, to 1 when is1 is true.
        /// </summary>
        void SetOutputBit(int index, bool is1);
        bool IsFinish { get; }
        /// <summary>
        /// Per-channel lag values. AdLagCorr in TimeGridAdvHelperExt takes one lag for AD and one
        /// for AD2, and moves each AD column earlier by that many samples.
        /// </summary>
        int ADLag { get; set; }
        int AD2Lag { get; set; }
        TimeGridAdvHelper mTimeGridAdvHelper { get; }
        bool IsTimeToPushTimeGridAdv { get; }
        event TimeGridAdv2EventHandler TimeGridAdv2Event;
        /// <summary>
        /// Returns event data for the span starting at beginTime, of the same type that
        /// TimeGridAdv2Event delivers.
        /// </summary>
        TimeGridAdv2EventArgs GetTimeGridAdv2Event(DateTime beginTime);
        void Save();
        bool Load();
    }

    /// <summary>
    /// Anything that carries a settable timestamp dt.
    /// </summary>
    public interface IDateTimeUnit
    {
        DateTime dt { get; set; }
    }

    public enum AREA_ERR
    {
        NO_ERR = 0,
        DUP_ACCESS = 1,
        ERR_ACCESS = 2,
    }
    public enum AREA_STATUS
    {
        NOTLOAD = 0,
        RDERR = 1,
        NOTVALID = 2,
        WRERR = 3,
        VALID = 4,
        VALID_DIRTY = 5,
        VALID_WRERR = 6,
    }
    /// <summary>
    /// Members carry explicit, non-sequential values, so reordering the declarations changes none
    /// of them.
    /// </summary>
    public enum DRIVE_MAN_ORDER
    {
        IDLE = 73,
        RUNTO = 82,
        ORIGIN = 79,
        BACKWORD = 66,
        FORWORD = 70,
        STOP = 83,
        SYNC = 68,
        SYNC2 = 80,
    }
    /// <summary>
    /// Used by DriveStatus, by the core's PushRunResultEventArgs.Status and by
    /// GetRunResult_Response.result.
    /// </summary>
    public enum DRIVE_MAN_STATUS
    {
        STOP = 0,
        RUNNING = 1,
        STOP_MANUAL = 2,
        LIMIT = 3,
    }
    /// <summary>
    /// NULL is 0, so a MOTORTYPE field left at its default reads as NULL.
    /// </summary>
    public enum MOTORTYPE
    {
        NULL = 0,
        VF0 = 1,
        SERVO = 2,
    }

    /// <summary>
    /// 时间推送
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void TimeGridEventHandler(object sender, TimeGridEventArgs e);
    public delegate void MiniGridEventHandler(object sender, MiniGridEventArgs e);
    public delegate void TimeGridAdv2EventHandler(object sender, TimeGridAdv2EventArgs e);

    /// <summary>
    /// 在输入输出开关量有变化时，执行
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void IStatusChangedEventHandler(object sender, IStatusChangedEventArgs e);
    public delegate void DriveStatusChangedEventHandler(object sender, DriveStatusChangedEventArgs e);
    public delegate void PositionChangedEventHandler(object sender, PositionChangedEventArgs e);
    public delegate void GridIStatusEventHander(object sender, GridIStatusEventArgs e);
    /// <summary>
    /// Receives a direction, a starting grid index and a value array, the same shape as ToGrid's
    /// grid_start output and per-grid arrays.
    /// </summary>
    public delegate void CorrectADsHandler(DIRECTION direction, int start_grid, int[] dat);
}
