/*
 * Backs a WPF window for a device client, exposing its live readings, a rolling chart of averaged
 * AD samples, a log of function packets, and a saved list of hex messages to send. Init must run
 * first: it wires the client's events, loads persisted state and creates both timers, and Start
 * and Stop rely on those timers. A 100 ms timer polls the client's snapshot into bound properties,
 * while a grid event feeds raw samples through a block averager into a capped history that is
 * copied to the chart on demand. Edits to the saved message list start a countdown on a one-second
 * timer, and the list is written to disk when the countdown reaches zero, so a burst of edits
 * produces one save.
 */
namespace JalteTra.UI
{
    using ZennoVia;
    using GalaSoft.MvvmLight.Command;
    using LiveCharts;
    using Misc;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    /// <summary>
    /// Every bindable property raises PropertyChanged only when the new value differs from the
    /// stored one, so repeated polling of identical readings causes no UI refresh.
    /// </summary>
    public class QuaviVo2021MainVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Named NLog loggers, so data-packet and function-packet traffic can be routed separately
        /// by the NLog configuration.
        /// </summary>
        private Logger dataPack_logger = LogManager.GetLogger("dataPack");
        private Logger funcPack_logger = LogManager.GetLogger("funcPack");

        public event PropertyChangedEventHandler PropertyChanged;

        #region Property

        private DateTime now;

        public DateTime Now
        {
            get => now;
            set
            {
                if (DateTime.Equals(now, value)) return;
                now = value;
                OnPropertyChanged();
            }
        }

        private ushort ad;

        public ushort AD
        {
            get => ad;
            set
            {
                if (ad == value) return;
                ad = value;
                OnPropertyChanged();
            }
        }

        private ushort ad2;

        public ushort AD2
        {
            get => ad2;
            set
            {
                if (ad2 == value) return;
                ad2 = value;
                OnPropertyChanged();
            }
        }

        private ushort enc1;

        public ushort ENC1
        {
            get => enc1;
            set
            {
                if (enc1 == value) return;
                enc1 = value;
                OnPropertyChanged();
            }
        }

        private ushort enc2;

        public ushort ENC2
        {
            get => enc2;
            set
            {
                if (enc2 == value) return;
                enc2 = value;
                OnPropertyChanged();
            }
        }

        private ushort @in;

        public ushort In
        {
            get => @in;
            set
            {
                if (@in == value) return;
                @in = value;
                OnPropertyChanged();
            }
        }

        private ushort @out;

        public ushort Out
        {
            get => @out;
            set
            {
                if (@out == value) return;
                @out = value;
                OnPropertyChanged();
            }
        }

        #region Values

        /// <summary>
        /// The collection the chart binds to; its contents are replaced wholesale from the private
        /// history list rather than appended sample by sample.
        /// </summary>
        private ChartValues<double> chartValues = new ChartValues<double>();

        public ChartValues<double> Values
        {
            get => chartValues;
            private set
            {
                if (Object.Equals(Values, value)) return;
                chartValues = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Upper bound on how many averaged points the history keeps; older points are dropped
        /// first.
        /// </summary>
        private int valuesCap = 1000;

        public int ValuesCap
        {
            get => valuesCap;
            set
            {
                if (valuesCap == value) return;
                valuesCap = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When false, averaging and history trimming still run, but the chart collection is left
        /// untouched.
        /// </summary>
        private bool isUpdateValues;

        public bool IsUpdateValues
        {
            get => isUpdateValues;
            set
            {
                if (isUpdateValues == value) return;
                isUpdateValues = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Number of raw AD samples averaged into one chart point; the default of 5 turns every
        /// five samples into one point.
        /// </summary>
        private int interval = 5;

        public int Interval
        {
            get => interval;
            set
            {
                if (interval == value) return;
                interval = value;
                OnPropertyChanged();
            }
        }

        #endregion Values

        private bool isDataPackLog;

        public bool IsDataPackLog
        {
            get => isDataPackLog;
            set
            {
                if (isDataPackLog == value) return;
                isDataPackLog = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted user-saved messages; every change made through the list commands schedules a
        /// save.
        /// </summary>
        public ObservableCollection<ReqMsg> SendMsgList { get; } = new ObservableCollection<ReqMsg>();

        /// <summary>
        /// Rolling text log of function packets, trimmed to its newest 20 entries by the packet
        /// handlers.
        /// </summary>
        public ObservableCollection<string> FuncMsgList { get; } = new ObservableCollection<string>();

        #endregion Property

        #region Command

        #region Delegate Command

        private RelayCommand startCmd;

        public RelayCommand StartCmd
        {
            get => startCmd;
            private set
            {
                if (Object.Equals(startCmd, value)) return;
                startCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand stopCmd;

        public RelayCommand StopCmd
        {
            get => stopCmd;
            private set
            {
                if (Object.Equals(stopCmd, value)) return;
                stopCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand sendFuncPackCmd;

        public RelayCommand SendFuncPackCmd
        {
            get => sendFuncPackCmd;
            private set
            {
                if (Object.Equals(sendFuncPackCmd, value)) return;
                sendFuncPackCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand clearListCmd;

        public RelayCommand ClearListCmd
        {
            get => clearListCmd;
            private set
            {
                if (Object.Equals(clearListCmd, value)) return;
                clearListCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand saveSendMsgCmd;

        public RelayCommand SaveSendMsgCmd
        {
            get => saveSendMsgCmd;
            private set
            {
                if (Object.Equals(saveSendMsgCmd, value)) return;
                saveSendMsgCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand<ReqMsg> delSendMsgCmd;

        public RelayCommand<ReqMsg> DelSendMsgCmd
        {
            get => delSendMsgCmd;
            private set
            {
                if (Object.Equals(DelSendMsgCmd, value)) return;
                delSendMsgCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand<ReqMsg> editSendMsgCmd;

        public RelayCommand<ReqMsg> EditSendMsgCmd
        {
            get => editSendMsgCmd;
            private set
            {
                if (Object.Equals(EditSendMsgCmd, value)) return;
                editSendMsgCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand<ReqMsg> moveUpSendMsgCmd;

        public RelayCommand<ReqMsg> MoveUpSendMsgCmd
        {
            get => moveUpSendMsgCmd;
            private set
            {
                if (Object.Equals(MoveUpSendMsgCmd, value)) return;
                moveUpSendMsgCmd = value;
                OnPropertyChanged();
            }
        }

        private RelayCommand<ReqMsg> moveDownSendMsgCmd;

        public RelayCommand<ReqMsg> MoveDownSendMsgCmd
        {
            get => moveDownSendMsgCmd;
            private set
            {
                if (Object.Equals(MoveDownSendMsgCmd, value)) return;
                moveDownSendMsgCmd = value;
                OnPropertyChanged();
            }
        }
        #endregion Delegate Command

        #endregion Command

        /// <summary>
        /// Only the commands are built here; the client, dispatcher, timers and loaded data come
        /// from Init, which must be called before Start or Stop runs.
        /// </summary>
        public QuaviVo2021MainVm()
        {
            StartCmd = new RelayCommand(Start);
            StopCmd = new RelayCommand(Stop);
            SendFuncPackCmd = new RelayCommand(SendFuncPack);
            SaveSendMsgCmd = new RelayCommand(SaveSendMsg);
            EditSendMsgCmd = new RelayCommand<ReqMsg>(EditSendMsg);
            DelSendMsgCmd = new RelayCommand<ReqMsg>(DelSendMsg);
            MoveUpSendMsgCmd = new RelayCommand<ReqMsg>(MoveUpSendMsg);
            MoveDownSendMsgCmd = new RelayCommand<ReqMsg>(MoveDownSendMsg);
            ClearListCmd = new RelayCommand(ClearList);
        }

        private void ClearList()
        {
            FuncMsgList.Clear();
        }

        /// <summary>
        /// Assigned only by Init; every handler and command that talks to the device goes through
        /// it.
        /// </summary>
        private QuaviVo2021ServiceClient quaviVo2021;

        private string funcPack;
        private string selectedReply;
        private string decTran;
        private DispatcherTimer timer;
        private DispatcherTimer saveTimer;
        private DispatcherObject dispatcherObject;
        private ListBox lbFuncMsg;
        /// <summary>
        /// Relative file name passed to MainJsonDb for both loading and saving.
        /// </summary>
        private string filePath = "wdmain.json";

        public QuaviVo2021ServiceClient QuaviVo => quaviVo2021;

        public string FuncPack
        {
            get => funcPack;
            set
            {
                if (string.Equals(funcPack, value, StringComparison.Ordinal)) return;
                funcPack = value;
                OnPropertyChanged();
            }
        }

        public string SelectedReply
        {
            get => selectedReply;
            set
            {
                if (string.Equals(selectedReply, value, StringComparison.Ordinal)) return;
                selectedReply = value;
                OnPropertyChanged();
            }
        }

        public string DecTran
        {
            get => decTran;
            set
            {
                if (string.Equals(decTran, value, StringComparison.Ordinal)) return;
                decTran = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Save countdown in seconds: -1 means idle, a positive value counts down once per second,
        /// and reaching 0 triggers a save on the following tick.
        /// </summary>
        private int saveSurplusSec = -1;

        public int SaveSurplusSec
        {
            get => saveSurplusSec;
            private set
            {
                if (saveSurplusSec == value) return;
                saveSurplusSec = value;
                OnPropertyChanged();
            }
        }

        public void Init(QuaviVo2021ServiceClient quaviVo2021, DispatcherObject dispatcherObject, ListBox lbFuncMsg)
        {
            this.quaviVo2021 = quaviVo2021;
            this.dispatcherObject = dispatcherObject;
            this.lbFuncMsg = lbFuncMsg;

            // Subscribing before the timers start ensures no grid or packet event is missed once
            // the client begins running.
            this.quaviVo2021.TimeGridEvent += QuaviVo2021_TimeGridEvent;
            this.quaviVo2021.RecPackEvent += QuaviVo2021_RecPackEvent;
            this.quaviVo2021.FuncRecPackEvent += QuaviVo2021_FuncRecPackEvent;

            this.quaviVo2021.FuncSendPackEvent += QuaviVo2021_FuncSendPackEvent;

            this.quaviVo2021.DataRecPackEvent += QuaviVo2021_DataRecPackEvent;

            // Loading happens before the save timer starts, so the countdown is still idle at -1
            // and the load itself never schedules a write-back.
            MainJsonDb.Load(this, filePath);

            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            timer.Interval = TimeSpan.FromSeconds(0.1);

            saveTimer = new DispatcherTimer();
            saveTimer.Interval = TimeSpan.FromSeconds(1);
            saveTimer.Tick += SaveTimer_Tick;
            saveTimer.Start();
        }

        /// <summary>
        /// A change sets the countdown to 5; the following ticks take it to 4, 3, 2, 1 and 0, and
        /// the next tick saves and returns it to -1, so the save lands about six seconds after the
        /// last edit. Another edit during the countdown resets it to 5.
        /// </summary>
        private void SaveTimer_Tick(object sender, EventArgs e)
        {
            if (SaveSurplusSec > 0)
            {
                SaveSurplusSec--;
            }
            else if (SaveSurplusSec == 0)
            {
                // Decrementing to -1 before saving means a failed or slow save is not repeated on
                // the next tick.
                SaveSurplusSec--;

                MainJsonDb.Save(this, filePath);
            }
        }

        /// <summary>
        /// Logging runs on the thread that raised the event and is skipped entirely unless the
        /// data-pack log option is enabled.
        /// </summary>
        private void QuaviVo2021_DataRecPackEvent(object sender, PackEventArgs e)
        {
            if (IsDataPackLog)
            {
                var s = $"数据包 {HexAndStr.Hex2Str2(e.Pack)}";
                dataPack_logger.Debug(s);
            }
        }

        /// <summary>
        /// Each sent packet is logged once in one hex format and then added to the UI list as two
        /// lines in two other formats.
        /// </summary>
        private void QuaviVo2021_FuncSendPackEvent(object sender, PackEventArgs e)
        {
            var s = $"功能包 PC->AD盒 {HexAndStr.Hex2Str(e.Pack)}";
            funcPack_logger.Debug(s);

            // Invoke runs the list update on the window's dispatcher and blocks the raising thread
            // until it finishes, because the collection is bound to a ListBox.
            dispatcherObject.Dispatcher.Invoke(() =>
            {
                var t = $"{e.Time} PC->AD盒 {HexAndStr.Hex2Str2(e.Pack)}";
                FuncMsgList.Add(t);

                t = $"{e.Time} PC->AD盒 {HexAndStr.Hex2Str3(e.Pack)}";
                FuncMsgList.Add(t);

                // Two entries are added per packet, so a cap of 20 keeps about the last ten
                // packets, counting both directions together.
                while (FuncMsgList.Count > 20)
                    FuncMsgList.RemoveAt(0);

                // Scrolls to the second line just added, which is the newest entry.
                lbFuncMsg.ScrollIntoView(t);
            });
        }

        /// <summary>
        /// Mirrors the send handler for packets received from the device, using the same two
        /// display formats and the same 20-entry cap.
        /// </summary>
        private void QuaviVo2021_FuncRecPackEvent(object sender, PackEventArgs e)
        {
            var s = $"功能包 AD盒->PC {HexAndStr.Hex2Str(e.Pack)}";
            funcPack_logger.Debug(s);

            dispatcherObject.Dispatcher.Invoke(() =>
            {
                var t = $"{e.Time} AD盒->PC {HexAndStr.Hex2Str2(e.Pack)}";
                FuncMsgList.Add(t);

                t = $"{e.Time} AD盒->PC {HexAndStr.Hex2Str3(e.Pack)}";
                FuncMsgList.Add(t);

                while (FuncMsgList.Count > 20)
                    FuncMsgList.RemoveAt(0);

                lbFuncMsg.ScrollIntoView(t);
            });
        }

        private void QuaviVo2021_RecPackEvent(object sender, PackEventArgs e)
        {
        }

        /// <summary>
        /// Carries a partial window of samples across grid events, so a window can span two events.
        /// </summary>
        private List<double> temps = new List<double>();

        /// <summary>
        /// Adds one sample to the window and, once the window holds at least Interval samples,
        /// returns their mean and empties it. With an Interval of zero or less, each sample is
        /// returned as its own average.
        /// </summary>
        private bool GetAvg(ushort ad, out double avg)
        {
            temps.Add(ad);
            if (temps.Count() >= Interval)
            {
                avg = temps.Average(t => t);
                temps.Clear();
                return true;
            }
            else
            {
                avg = 0;
                return false;
            }
        }

        private List<double> values = new List<double>();

        /// <summary>
        /// Example with Interval 5: if three samples are left over and the event carries 12, the
        /// averager emits points at the 2nd, 7th and 12th new sample, giving three points and an
        /// empty window.
        /// </summary>
        private void QuaviVo2021_TimeGridEvent(object sender, TimeGridEventArgs e)
        {
            for (int i = 0; i < e.ADs.Count(); i++)
            {
                ushort ad = e.ADs[i];
                if (GetAvg(ad, out var avg))
                {
                    values.Add(avg);
                }
            }

            // Keeps only the newest ValuesCap points, e.g. 1003 points with a cap of 1000 drops
            // the three oldest.
            var overflow = values.Count() - ValuesCap;
            if (overflow > 0)
            {
                values.RemoveRange(0, overflow);
            }
            if (IsUpdateValues)
            {
                // Clear followed by AddRange rebuilds the chart from the trimmed history, so
                // points removed from the history also leave the chart.
                Values.Clear();
                Values.AddRange(values);
            }
        }

        /// <summary>
        /// Copies the client's current snapshot into the bound properties every 100 ms while
        /// running.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            Now = quaviVo2021.Now;
            AD = quaviVo2021.AD;
            AD2 = quaviVo2021.AD2;
            ENC1 = quaviVo2021.ENC1;
            ENC2 = quaviVo2021.ENC2;
            In = quaviVo2021.In;
            Out = quaviVo2021.Out;
        }

        /// <summary>
        /// Stops polling as well as the client, so the displayed readings freeze at their last
        /// values.
        /// </summary>
        private void Stop()
        {
            timer.Stop();
            quaviVo2021.Stop();
        }

        /// <summary>
        /// Clearing the window discards a partial average left over from before the previous stop;
        /// the chart history itself is kept.
        /// </summary>
        private void Start()
        {
            temps.Clear();
            timer.Start();
            quaviVo2021.Start();
        }

        #region 对列表的功能
        /// <summary>
        /// Ignores null, items not in the list, and the last item, which cannot move further down.
        /// </summary>
        private void MoveDownSendMsg(ReqMsg obj)
        {
            if (obj == null) return;

            var i = SendMsgList.IndexOf(obj);
            if (i < 0) return;
            if (i >= SendMsgList.Count() - 1) return;

            SendMsgList.Move(i, i + 1);
            SaveSurplusSec = 5;
        }

        /// <summary>
        /// Ignores null, items not in the list, and the first item.
        /// </summary>
        private void MoveUpSendMsg(ReqMsg obj)
        {
            if (obj == null) return;

            var i = SendMsgList.IndexOf(obj);
            if (i < 0) return;
            if (i == 0) return;

            SendMsgList.Move(i, i - 1);
            SaveSurplusSec = 5;
        }

        /// <summary>
        /// Schedules a save even when the item was not found and nothing was removed.
        /// </summary>
        private void DelSendMsg(ReqMsg reqMsg)
        {
            SendMsgList.Remove(reqMsg);
            SaveSurplusSec = 5;
        }
        #endregion 对列表的功能

        /// <summary>
        /// All segments are parsed before anything is sent, so one unparsable segment shows its
        /// text with the error and aborts the whole batch with no packet sent.
        /// </summary>
        private void SendFuncPack()
        {
            if (string.IsNullOrEmpty(FuncPack))
            {
                MessageBox.Show("没有任何数据");
                return;
            }

            // Segments are separated by ';' or CRLF; for example "x;y" with a trailing CRLF gives
            // two segments, which are sent in that order. A bare LF is not a separator.
            var s = FuncPack.Split(new string[] { ";", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var outs = new List<List<byte>>();
            for (int i = 0; i < s.Count(); i++)
            {
                var t = s[i];
                if (string.IsNullOrWhiteSpace(t))
                {
                    continue;
                }

                if (!HexAndStr.Str2Hex(t, out var o, out string errMsg))
                {
                    MessageBox.Show(t + " " + errMsg);
                    return;
                }
                outs.Add(o);
            }

            // Reached when every segment was blank, e.g. input made only of spaces and separators.
            if (outs.Count() == 0)
            {
                MessageBox.Show("没有任何数据");
                return;
            }

            for (int i = 0; i < outs.Count(); i++)
            {
                var t = outs[i];
                quaviVo2021.Send(t);
            }
        }

        /// <summary>
        /// Puts the text into the editable send box, so whatever is sent next is visible to the
        /// user.
        /// </summary>
        public void ListToSend(string msg)
        {
            FuncPack = msg;
        }

        /// <summary>
        /// Routes an external message through the same parsing and validation path as the send
        /// command, leaving the text in the send box.
        /// </summary>
        public void SendFuncPack(string msg)
        {
            ListToSend(msg);
            SendFuncPack();
        }

        /// <summary>
        /// Requires non-empty send text; the new entry is added only when the dialog returns true,
        /// so cancelling leaves the list unchanged.
        /// </summary>
        private void SaveSendMsg()
        {
            if (string.IsNullOrEmpty(FuncPack))
            {
                MessageBox.Show("没有任何数据");
                return;
            }

            WdSaveSendMsg wdSaveSendMsg = new WdSaveSendMsg();
            wdSaveSendMsg.Init(FuncPack);
            var b = wdSaveSendMsg.ShowDialog();
            if (b == true)
            {
                SendMsgList.Add(wdSaveSendMsg.reqMsg);
                SaveSurplusSec = 5;
            }
        }

        /// <summary>
        /// Copies the edited values back into the existing instance rather than replacing it, so
        /// its list position is kept and bound item views refresh through ReqMsg's own change
        /// notifications.
        /// </summary>
        private void EditSendMsg(ReqMsg reqMsg)
        {
            WdSaveSendMsg wdSaveSendMsg = new WdSaveSendMsg();
            wdSaveSendMsg.Init(reqMsg.Msg, reqMsg.Description);
            var b = wdSaveSendMsg.ShowDialog();
            if (b == true)
            {
                reqMsg.Msg = wdSaveSendMsg.reqMsg.Msg;
                reqMsg.Description = wdSaveSendMsg.reqMsg.Description;
                SaveSurplusSec = 5;
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A saved message: the raw hex text to send plus a description, with Brief derived from the
    /// description for compact display.
    /// </summary>
    public class ReqMsg : INotifyPropertyChanged
    {
        private string msg;
        private string description;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Msg
        {
            get => msg;
            set
            {
                if (string.Equals(msg, value, StringComparison.Ordinal)) return;
                msg = value;
                OnPropertyChanged();
            }
        }

        public string Description
        {
            get => description;
            set
            {
                if (string.Equals(description, value, StringComparison.Ordinal)) return;
                description = value;
                // Brief is computed from Description, so its change notification has to be raised
                // here; Brief has no setter of its own.
                OnPropertyChanged(nameof(Brief));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns null for a null or empty description, a description of 8 characters or fewer
        /// unchanged, and otherwise its first 8 characters followed by "...", e.g. a 10-character
        /// text becomes its first 8 characters plus "...".
        /// </summary>
        public string Brief
        {
            get
            {
                if (string.IsNullOrEmpty(Description)) return null;

                int length = 8;

                int descLength = Description.Length;
                if (descLength <= length)
                    return Description;

                return $"{Description.Substring(0, length)}...";
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
