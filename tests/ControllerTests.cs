/*
 * Drives QuaviVo2021B2Core end to end against a ControllerDevice served over TCP, and also feeds
 * it hand-built frames with no device at all. Each ControllerTests test gets a fresh core and link
 * from the constructor, and Dispose tears them down. The Call helper turns a callback request into
 * a blocking call by waiting until the callback fires. Dev7EWithoutDeviceTests builds frames
 * itself with CRC8 and Protocol7ECommon.Data2Pdu, then checks error counting, packet parsing,
 * batch handling and the resend-then-timeout path through ErrCnt, IsConnected and the core's
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using BriveNia;
using BriveNia.Inc;
using Devices;
using GeneralGommunication;
using Misc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// QuaviVo2021B2Core joined to the controller stand-in over GComm_TcpClient; received bytes are
    /// handed to the core on this thread's dispatcher, so the core runs on one thread.
    /// </summary>
    public class ControllerTests : IDisposable
    {
        readonly QuaviVo2021B2Core core = new QuaviVo2021B2Core();
        readonly GComm_TcpListen listen;
        readonly GComm_TcpClient client;

        public ControllerTests()
        {
            int port = ModbusDevice.FreePort();
            // The listener is bound on the chosen port before the client starts, so the client has
            // something to connect to.
            listen = Dev7EHost.Listen<ControllerDevice>(port, d => d.Step());
            client = new GComm_TcpClient { Addr = "127.0.0.1:" + port };
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Null buffers from SendMsgEvent are skipped, so only real frames are written to the
            // socket.
            core.SendMsgEvent += (s, buf) => { if (buf != null) client.Write(buf); };
            // BeginInvoke queues each received chunk onto the test thread's dispatcher, so RecMsg
            // runs on that thread, in arrival order, rather than on the socket's receive thread.
            client.DataReceived += (s, buf) => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => core.RecMsg(buf)));
            client.Start();
            // No test starts until the link is up, and the 8000 bound keeps a failed connect from
            // hanging the run.
            Assert.True(PumpHelper.Until(() => client.IsConnected, 8000));
        }

        public void Dispose()
        {
            client.Stop();
            listen.Stop();
        }

        /// <summary>
        /// Issues one request whose callback stores the result and sets a flag, then waits on
        /// PumpHelper.Until for that flag. Replies reach the core only through work queued on this
        /// thread's dispatcher, so the flag can be set only while that queue is being run.
        /// </summary>
        static object Call(Action<CallBackHandler> request)
        {
            object ret = null;
            bool done = false;
            request((ctx, r) => { ret = r; done = true; });
            Assert.True(PumpHelper.Until(() => done));
            return ret;
        }

        [Fact]
        public void InputsOutputsEncodersAndParameters()
        {
            // The result comes back boxed as a ushort, so the expected value is cast to match.
            Assert.Equal((ushort)5, Call(cb => core.GetIn(cb, null)));
            // SetOutPorts takes a mask, then a value. This call writes 0x5A into the low byte, and
            // the next writes 0x12 into the high byte, each leaving the other byte alone, so
            // GetOut reads 0x125A.
            Call(cb => core.SetOutPorts(0x00FF, 0x0A5A, cb, null));
            Call(cb => core.SetOutPorts(0xFF00, 0x1234, cb, null));
            Assert.Equal((ushort)0x125A, Call(cb => core.GetOut(cb, null)));

            // GetEncAll answers both encoders in one response object, and GetEnc2 must agree with
            // its pos2.
            var enc = (GetEncAll_Response)Call(cb => core.GetEncAll(cb, null));
            Assert.Equal(0, enc.pos1);
            Assert.Equal(100, enc.pos2);
            Assert.Equal(100, Call(cb => core.GetEnc2(cb, null)));

            Call(cb => core.SetRunParam_V(2500, cb, null));
            Assert.Equal(2500u, Call(cb => core.GetRunParam_V(cb, null)));
            Call(cb => core.SetRunParam_HSpd2(7, cb, null));
            Assert.Equal(7u, Call(cb => core.GetRunParam_HSpd2(cb, null)));

            // the motor type is sent with bits 2 and 3 forced on and read back masked
            Call(cb => core.SetSysParam_MotorType(MOTORTYPE.VF0, cb, null));
            Assert.Equal(MOTORTYPE.VF0, Call(cb => core.GetSysParam_MotorType(cb, null)));
            // A negative zero offset round-trips as a signed short.
            Call(cb => core.SetSysParam_Zero(-2, cb, null));
            Assert.Equal((short)-2, Call(cb => core.GetSysParam_Zero(cb, null)));
            Assert.IsType<uint>(Call(cb => core.GetSysTick(cb, null)));
            // After all these exchanges, no frame has been counted as an error.
            Assert.Equal(0, core.ErrCnt);
            Assert.True(core.IsConnected);
        }

        [Fact]
        public void RunTo_PushesRunResult_AndBatchAnswered()
        {
            var results = new List<PushRunResultEventArgs>();
            // The handler is attached before RunTo so the push sent when the move ends cannot be
            // missed.
            core.PushRunResultEvent += (s, e) => results.Add(e);
            // Target 300, serial 77. Call returns once the request is answered, and the run result
            // then arrives separately as a push.
            Call(cb => core.RunTo(300, 77, cb, null));
            Assert.True(PumpHelper.Until(() => results.Count > 0));
            Assert.Equal(77u, results[0].Serial);
            Assert.Equal(DRIVE_MAN_STATUS.STOP, results[0].Status);

            // The polled result repeats the pushed serial and status, and encoder 1 ends at the
            // target 300.
            var result = (GetRunResult_Response)Call(cb => core.GetRunResult(cb, null));
            Assert.Equal(77u, result.serial);
            Assert.Equal(DRIVE_MAN_STATUS.STOP, result.result);
            Assert.Equal(300, Call(cb => core.GetEnc1(cb, null)));

            var answers = new List<object>();
            COMMREQ_TransactionMulti batch = null;
            // Requests made inside the first lambda are gathered into one batch. Each keeps its
            // own callback, and the second callback gets the whole batch with its answers in
            // request order.
            core.BuildMultiTrans(() =>
            {
                core.GetIn((ctx, r) => answers.Add(r), null);
                core.GetEncAll((ctx, r) => answers.Add(r), null);
            }, (ctx, r) => batch = (COMMREQ_TransactionMulti)r, null);
            Assert.True(PumpHelper.Until(() => batch != null));
            Assert.Equal(2, answers.Count);
            Assert.True(batch.transactions.All(t => t.hasRet));
            Assert.Equal((ushort)5, batch.transactions[0].retData);
            Assert.Equal(300, ((GetEncAll_Response)batch.transactions[1].retData).pos1);
        }

        [Fact]
        public void PushedDataPackets_CarryEveryField_AndTheResetFlag()
        {
            var pushed = new List<PushDataEventArgs>();
            PushDataEventArgs last = null;
            core.PushDataEvent += (s, e) => { pushed.Add(e); last = e; };
            // The device pushes packets without being asked, and the test waits for at least two.
            Assert.True(PumpHelper.Until(() => pushed.Count >= 2));
            Assert.Equal((ushort)5, last.In);
            Assert.Equal((ushort)0, last.InChange);
            Assert.Equal((ushort)0, last.ENC1);
            Assert.Equal((ushort)100, last.ENC2);
            Assert.Equal((ushort)0, last.Out);
            // Only the sum of the two analog values is fixed here, not how it splits between them.
            Assert.Equal(4095, last.AD + last.AD2);
            Assert.True(last.SysTick < 128);
            Assert.False(last.IsReseted);

            // After Reset(3), pushed packets carry IsReseted until ClearResetBit. Clearing last
            // before each wait makes sure the packet checked arrived after the call.
            Call(cb => core.Reset(3, cb, null));
            last = null;
            Assert.True(PumpHelper.Until(() => last != null));
            Assert.True(last.IsReseted);
            Call(cb => core.ClearResetBit(cb, null));
            last = null;
            Assert.True(PumpHelper.Until(() => last != null));
            Assert.False(last.IsReseted);
        }
    }

    public class Dev7EWithoutDeviceTests
    {
        /// <summary>
        /// Appends the CRC8 of the data, passes everything through Data2Pdu, and closes the frame
        /// with a 0x7E byte.
        /// </summary>
        static byte[] Frame(params byte[] data)
        {
            var withCrc = data.Concat(new[] { CRC.CRC8(data, 0, data.Length) });
            Protocol7ECommon.Data2Pdu(withCrc, out var pdu);
            pdu.Add(0x7E);
            return pdu.ToArray();
        }

        [Fact]
        public void BadCrcAndShortDataPacket_CountErrors()
        {
            var core = new QuaviVo2021B2Core();
            PushDataEventArgs pushed = null;
            core.PushDataEvent += (s, e) => pushed = e;

            var bad = Frame(0x01, 0x00, 0x10, 0x00);
            // Corrupts the byte just before the closing 0x7E, so the checksum no longer matches.
            bad[bad.Length - 2] ^= 0xFF;
            core.RecMsg(bad);
            Assert.Equal(1, core.ErrCnt);
            // A frame that fails its check does not mark the core connected.
            Assert.False(core.IsConnected);

            // the In flag asks for four more bytes than the packet holds
            core.RecMsg(Frame(0x01, 0x80, 0x10, 0x00));
            Assert.Equal(2, core.ErrCnt);
            Assert.Null(pushed);

            // The values 0x7E and 0x7D pass through Data2Pdu and must come back unchanged. Pairs
            // are read low byte first: 7E 00 gives AD 0x7E and 7D 01 gives ENC1 0x017D, and In
            // stays null because its flag is not set.
            core.RecMsg(Frame(0x02, 0x40, 0x7E, 0x00, 0x7D, 0x01));
            Assert.Equal(2, core.ErrCnt);
            Assert.Equal((ushort)0x7E, pushed.AD);
            Assert.Equal((ushort)0x017D, pushed.ENC1);
            Assert.Null(pushed.In);
        }

        [Fact]
        public void EmptyOrFailingBatch_IsDropped()
        {
            var core = new QuaviVo2021B2Core();
            var sent = new List<byte[]>();
            core.SendMsgEvent += (s, buf) => { if (buf != null) sent.Add(buf); };
            // An empty batch throws, and an exception thrown inside the batch lambda reaches the
            // caller.
            Assert.ThrowsAny<Exception>(() => core.BuildMultiTrans(() => { }));
            Assert.Throws<InvalidOperationException>(() => core.BuildMultiTrans(() => throw new InvalidOperationException()));
            // A plain request afterwards goes out on its own, so Single shows that neither failed
            // batch sent or left anything.
            core.GetIn(null, null);
            Assert.Single(sent);
        }

        [Fact]
        public void ServerGetsFrameShorterThanAPrefix_CountsAnErrorAndGoesOn()
        {
            var device = new ControllerDevice();
            int answers = 0;
            device.SendMsgEvent += s => answers++;
            // checksum-valid, and matching "IGI" as far as it goes, with the CRC standing for 'G'
            byte first = Enumerable.Range(0, 256).Select(b => (byte)b).First(b => CRC.CRC8(new[] { b, (byte)'I' }, 0, 2) == (byte)'G');
            device.RecMsg(Frame(first, (byte)'I'));
            Assert.Equal(1, device.ErrCnt);
            // A well-formed frame right after is still answered once, so the short frame did not
            // stall the device.
            device.RecMsg(Frame(0x81, (byte)'I', (byte)'G', (byte)'I'));
            Assert.Equal(1, answers);
        }

        [Fact]
        public void UnansweredRequest_SentThreeTimes_ThenTimeOut()
        {
            var core = new QuaviVo2021B2Core();
            var sent = new List<byte[]>();
            bool timedOut = false;
            core.SendMsgEvent += (s, buf) => { if (buf != null) sent.Add(buf); };
            core.TimeOutEvent += s => timedOut = true;
            // One valid pushed packet is enough to mark the core connected.
            core.RecMsg(Frame(0x01, 0x00, 0x10, 0x00));
            Assert.True(core.IsConnected);

            core.GetIn(null, null);
            Assert.True(PumpHelper.Until(() => timedOut, 8000));
            Assert.Equal(3, sent.Count);
            // The three sends are identical: the request is resent unchanged before TimeOutEvent
            // fires, and the core then reports disconnected.
            Assert.All(sent, b => Assert.Equal(sent[0], b));
            Assert.False(core.IsConnected);
        }
    }
}
