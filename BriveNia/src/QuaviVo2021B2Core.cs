/*
 * Drives a motion controller through the Dev7E base class. Each public getter, setter or motion
 * method builds a COMMREQ with a prefix from COMMREQ.ToPrefix, plus an optional payload, response
 * length and parser. It wraps the request in a COMMREQ_Transaction carrying the caller's callback
 * and context, and queues it with AddTran. Incoming packs are split on bit 7 of their first byte:
 * with the bit clear they are data samples decoded into PushDataEvent, with it set they are
 * function replies. RN replies are also raised as PushRunResultEvent, whether or not an RN request
 * is pending. Outgoing payloads get a leading byte with only bit 7 set before the base class
 * frames them.
 */
using BriveNia.Inc;
using GeneralGommunication;
using Misc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace BriveNia
{
    public class QuaviVo2021B2Core : Dev7E, IQuaviVo2021B2Core, INotifyPropertyChanged
    {
        #region 傳送函令var
        /// <summary>
        /// The one RN request object, built once in the constructor. IsCurrCommReqRN finds a
        /// pending RN request by reference equality with this instance, so GetRunResult must queue
        /// this same object rather than a fresh COMMREQ with the same prefix.
        /// </summary>
        private COMMREQ COMMREQ_RN;
        #endregion

        #region 狀態監聽

        /// <summary>
        /// Raised once for each data pack (bit 7 of the first byte clear) that is long enough for
        /// every field its flag byte announces; short packs raise nothing.
        /// </summary>
        public event PushDataEventHandler PushDataEvent = null;
        
        /// <summary>
        /// Raised for every RN function reply, including ones that arrive with no RN request
        /// outstanding.
        /// </summary>
        public event PushRunResultEventHandler PushRunResultEvent = null;

        #endregion

        #region 參數索引
        /// <summary>
        /// Parameter indexes passed with the "PG" and "PS" prefixes; each getter and setter of a
        /// pair uses the same index.
        /// </summary>
        const ushort P_Saved_Index_Op_Mode = 0;	//	運作模式
        const ushort P_Saved_Index_Op_Motor = 1;	//	連接馬達選項
        const ushort P_Saved_Index_Op_Encoder = 2;	//	連接encoder選項
        const ushort P_Saved_Index_Op_Shift = 3;	//	encoder backlash比值
        const ushort P_Saved_Index_Op_Speed = 4;	//	馬達類型
        #endregion

        /// <summary>
        /// Sets up the logger and the shared RN request; the other requests are built fresh on each
        /// call.
        /// </summary>
        public QuaviVo2021B2Core()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();

            #region COMMREQ
            
            // RN replies carry 5 bytes after the prefix: one status byte and a 4-byte serial,
            // matching ResponseLen.
            COMMREQ_RN = new COMMREQ()
            {
                Prefix = COMMREQ.ToPrefix("RN"),
                ResponseLen = 5,
                ParseFuncPack = (b, i) =>
                {
                    // The status byte is cast straight to DRIVE_MAN_STATUS, so no range check
                    // applies to its value.
                    DRIVE_MAN_STATUS result = (DRIVE_MAN_STATUS)b[i];                                i++;
                    // The serial is read in host byte order from the four bytes after the status,
                    // e.g. offsets i+1 to i+4.
                    uint serial = BitConverter.ToUInt32(b, i);                                       i += 4;
                    
                    return new GetRunResult_Response() { result = result, serial = serial }; 
                }
            };

            #endregion
        }
        /// <summary>
        /// Routes a pack by its first byte, which carries the pack type in bit 7 and a tick count
        /// in bits 0 to 6.
        /// </summary>
        protected override void ParsePackAfterCheckCRC8(byte[] pack)
        {
            byte sv = pack[0];

            // Bit clear selects the data layout; bit set selects a function reply, which goes
            // through this class's ParseFuncPack override so RN is checked before the base
            // handling.
            bool packId = MyBase.CHECKBIT(sv, 7);
            if ( false == packId )
            {
                ParseDataPack(pack);
            }
            else
            {
                ParseFuncPack(pack);
            }
        }

        /// <summary>
        /// 解析資料封包
        /// </summary>
        /// <param name="pack"></param>
        private void ParseDataPack(byte[] pack)
        {
            // Fields whose flag bit is clear keep their default values in the event args.
            PushDataEventArgs eArg = new PushDataEventArgs();

            // The fixed part is 4 bytes: tick byte, flag byte and the 2-byte AD value. Each
            // optional field adds to packLen before it is read, so an incomplete pack is counted
            // in ErrCnt and dropped before any read could run past the end.
            int packLen = 4;
            if (packLen > pack.Count())
            {
                ErrCnt++;
                return;
            }

            // Clearing bit 7 removes the pack-type marker and leaves a tick of 0 to 127; for
            // example, a first byte of 0x05 gives SysTick 5.
            byte systick = pack[0];
            MyBase.CLEARBIT(ref systick, 7);
            eArg.SysTick = systick;

            // Flag bits 7 to 3 say which optional fields follow, in the fixed order In/InChange,
            // ENC1, ENC2, Out, AD2. Bit 0 marks a reset event; bits 1 and 2 are not read.
            byte flag = pack[1];
            bool IsInPosValid = MyBase.CHECKBIT(flag, 7);
            bool IsENC1Valid = MyBase.CHECKBIT(flag, 6);
            bool IsENC2Valid = MyBase.CHECKBIT(flag, 5);
            bool IsOutPosValid = MyBase.CHECKBIT(flag, 4);
            bool IsAD2Valid = MyBase.CHECKBIT(flag, 3);
            bool IsResetEvt = MyBase.CHECKBIT(flag, 0);

            // Fields are read back to back from offset 2. With flag 0xC0 (bits 7 and 6 set), AD is
            // at 2–3, In at 4–5, InChange at 6–7 and ENC1 at 8–9, and packLen grows 4 → 8 → 10.
            int idx = 2;
            eArg.AD = BitConverter.ToUInt16(pack, idx); idx += 2;
            
            // This block brings two 2-byte values, so it adds 4 to the required length, not 2.
            if( IsInPosValid)
            {
                packLen += 4;
                if (packLen > pack.Count())
                {
                    ErrCnt++;
                    return;
                }
                eArg.In = BitConverter.ToUInt16(pack, idx); idx += 2;
                eArg.InChange = BitConverter.ToUInt16(pack, idx); idx += 2;
            }
            
            // Each encoder value here is 2 bytes, unlike the 4-byte counts returned by the
            // IGP0/IGP1/IGPA requests.
            if (IsENC1Valid)
            {
                packLen += 2;
                if (packLen > pack.Count())
                {
                    ErrCnt++;
                    return;
                }
                eArg.ENC1 = BitConverter.ToUInt16(pack, idx); idx += 2;
            }
            
            if (IsENC2Valid)
            {
                packLen += 2;
                if (packLen > pack.Count())
                {
                    ErrCnt++;
                    return;
                }
                eArg.ENC2 = BitConverter.ToUInt16(pack, idx); idx += 2;
            }
            
            // Out and AD2 follow the same pattern: add 2 to the length, check it, then read a
            // UInt16 at idx.
            if (IsOutPosValid)
            {
                packLen += 2;
                if (packLen > pack.Count())
                {
                    ErrCnt++;
                    return;
                }
                eArg.Out = BitConverter.ToUInt16(pack, idx); idx += 2;
            }
            
            if (IsAD2Valid)
            {
                packLen += 2;
                if (packLen > pack.Count())
                {
                    ErrCnt++;
                    return;
                }
                eArg.AD2 = BitConverter.ToUInt16(pack, idx); idx += 2;
            }

            // Only sets the flag when bit 0 is set; otherwise IsReseted keeps its default.
            if (IsResetEvt )
            {
                eArg.IsReseted = true ;
            }

            // Raised only after every announced field has been read, so handlers never see a
            // partly filled sample.
            PushDataEvent?.Invoke(this, eArg);
        }

        /// <summary>
        /// RN replies are handled here first; the early return keeps the base from processing an RN
        /// pack a second time.
        /// </summary>
        protected override void ParseFuncPack( byte[] pack )
        {
            if (ParseFuncPack_RN(pack)) return;
            base.ParseFuncPack(pack);
        }
        /// <summary>
        /// Reports whether an RN request is waiting for its reply, either as the current single
        /// transaction or as an unanswered entry of a multi-transaction.
        /// </summary>
        private bool IsCurrCommReqRN()
        {
            // No transaction in flight means any RN reply is unsolicited and only raises the
            // event.
            if (currTran == null) return false;

            if (currTran is COMMREQ_Transaction)
            {
                var currTranSingle = currTran as COMMREQ_Transaction;
                // Reference comparison with the shared COMMREQ_RN field, which is why RN is never
                // rebuilt per call.
                if (currTranSingle.commReq == COMMREQ_RN)
                {
                    return true;
                }
            }
            else
            {
                var currTranMulti = currTran as COMMREQ_TransactionMulti;
                // Only sub-transactions still without a result (hasRet false) count, so an RN
                // entry that was already answered does not claim a second RN reply.
                var filteredTran = currTranMulti.transactions.FindAll(t => t.hasRet == false && t.commReq == COMMREQ_RN);
                if (filteredTran.Count() > 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns false for non-RN packs so ParseFuncPack falls through to the base class; returns
        /// true for every RN pack.
        /// </summary>
        private bool ParseFuncPack_RN(byte[] pack)
        {
            if (Is_RN_Match(pack) == false) return false;

            // The base class sees the RN pack only when an RN request is pending, so unsolicited
            // RN replies never reach the transaction handling.
            if ( IsCurrCommReqRN() )
            {
                base.ParseFuncPack(pack);
            }    
            
            // The push event runs in both cases, after any base handling, so a caller of
            // GetRunResult can get both a callback and an event for the same reply.
            ParseFuncPack_PushRunResultEvent(pack);

            return true;
        }
        /// <summary>
        /// Decodes an RN pack with the shared parser and raises PushRunResultEvent with status,
        /// serial and tick.
        /// </summary>
        private void ParseFuncPack_PushRunResultEvent(byte[] pack)
        {
            PushRunResultEventArgs eArg = new PushRunResultEventArgs();

            // The offset skips the header byte plus the prefix; with a two-byte prefix the status
            // is at index 3 and the serial at 4 to 7.
            GetRunResult_Response obj =
                COMMREQ_RN.ParseFuncPack(pack, 1 + COMMREQ_RN.Prefix.Count()) as GetRunResult_Response;

            eArg.Status = obj.result;
            eArg.Serial = obj.serial;

            // Same tick extraction as in data packs: bit 7 marks the function pack and is cleared,
            // so a first byte of 0x85 gives SysTick 5.
            byte systick = pack[0];
            MyBase.CLEARBIT(ref systick, 7);
            eArg.SysTick = systick;

            PushRunResultEvent?.Invoke(this, eArg);
        }
        /// <summary>
        /// Puts a byte with only bit 7 set in front of every outgoing payload. This is the same bit
        /// that marks incoming function packs, and it is added before the base class builds the
        /// rest of the frame.
        /// </summary>
        protected override List<byte> GetSendPack(List<byte> datas)
        {
            // Insert changes the caller's list in place before it is handed on.
            datas.Insert(0, 0b1000_0000);
            return base.GetSendPack(datas);
        }
        /// <summary>
        /// Checks whether a pack carries the RN prefix.
        /// </summary>
        private bool Is_RN_Match( byte[] pack )
        {
            // A pack too short to hold the prefix at PrefixIndex is rejected before IsMatch reads
            // it.
            if (pack.Count() < COMMREQ_RN.Prefix.Length + PrefixIndex) return false;

            return IsMatch(COMMREQ_RN, pack);
        }

        [CallBackAttribute(typeof(ushort))]
        public void GetIn(CallBackHandler asyncDelegate, object asyncContext)
        {
            // A read-only request with no payload: a 2-byte reply parsed as an unsigned 16-bit
            // value from offset i.
            COMMREQ COMMREQ_IGI =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("IGI"),
                    ResponseLen = 2,
                    ParseFuncPack = (b, i) => BitConverter.ToUInt16(b, i)
                };

            // The callback and context ride on the transaction; AddTran queues it, so this method
            // returns before any reply arrives.
            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_IGI };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

            //任務結果 : 輸入點讀取值; 0~65535;
        }

        [CallBackAttribute(typeof(ushort))]
        public void GetOut(CallBackHandler asyncDelegate, object asyncContext)
        {

            COMMREQ COMMREQ_IGO =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("IGO"),
                    ResponseLen = 2,
                    ParseFuncPack = (b, i) => BitConverter.ToUInt16(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_IGO };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

            //任務結果 : 輸出點狀態值; 0~65535;

        }

        [CallBackAttribute(typeof(int))]
        public void GetEnc1(CallBackHandler asyncDelegate, object asyncContext)
        {
            // A 4-byte reply read as a signed count, so negative positions come back as negative
            // ints rather than wrapping.
            COMMREQ COMMREQ_IGP0 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("IGP0"),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToInt32(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_IGP0 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

            //任務結果 : Execution 時 Encoder#0計數值; -2147483648~2147483647;
        }

        [CallBackAttribute(typeof(int))]
        public void GetEnc2(CallBackHandler asyncDelegate, object asyncContext)
        {

            COMMREQ COMMREQ_IGP1 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("IGP1"),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToInt32(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_IGP1 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

            //任務結果 : Execution 時 Encoder#1計數值; -2147483648~2147483647;
        }

        /// <summary>
        /// Both encoder counts come back in one 8-byte reply, first Encoder#0 then Encoder#1, each
        /// 4 bytes.
        /// </summary>
        [CallBackAttribute(typeof(GetEncAll_Response))]
        public void GetEncAll(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_IGPA =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("IGPA"),
                    ResponseLen = 8,
                    ParseFuncPack = (b, i)=> {
                        // The second value starts 4 bytes after the first, e.g. offsets i to i+3
                        // and i+4 to i+7.
                        int s1 =  BitConverter.ToInt32(b, i); i += 4;
                        int s2 = BitConverter.ToInt32(b, i); i += 4;

                        return new GetEncAll_Response() { pos1 = s1, pos2 = s2 };
                    }
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_IGPA };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

            //任務結果 : Execution 時 Encoder#1與Encoder#2計數值;  -2147483648~2147483647; -2147483648~2147483647;
        }
        
        /// <summary>
        /// The payload is 4 bytes: the 2-byte mask, then the 2-byte value, each in host byte order.
        /// The request sets no ResponseLen or parser.
        /// </summary>
        public void SetOutPorts(ushort mask, ushort value, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(mask));
            datas.AddRange(BitConverter.GetBytes(value));

            // Keeps the typed arguments next to the raw bytes on the transaction.
            var datasObj = new { mask, value };

            COMMREQ COMMREQ_ISO =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("ISO")
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_ISO };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            // The raw bytes go in datas; GetSendPack later puts the bit-7 byte in front of them.
            tran.datas = datas.ToArray( );
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 設定運動參數_速度點
        public void SetRunParam_V(uint velocity, CallBackHandler asyncDelegate, object asyncContext)
        {
            // Sends the velocity as 4 bytes with prefix "RPV"; the "RpV" getter reads the same
            // value back as a 4-byte unsigned integer.
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(velocity));

            var datasObj = new { velocity };

            COMMREQ COMMREQ_RPV =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RPV"),
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RPV };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 設定運動參數_終點速度
        public void SetRunParam_SV(uint sv, CallBackHandler asyncDelegate, object asyncContext)
        {
            // The setters in this group share one shape: an unsigned 32-bit argument sent as 4
            // bytes under an upper-case third prefix letter, with no response parser.
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(sv));

            var datasObj = new { sv };

            COMMREQ COMMREQ_RPS =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RPS"),
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RPS };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 設定運動參數_Acc.時間
        public void SetRunParam_AccTime(uint accTime, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(accTime));

            var datasObj = new { accTime };

            // Prefix "RPU" pairs with the "RpU" getter; only the letter case separates setter from
            // getter here.
            COMMREQ COMMREQ_RPU =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RPU"),
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RPU };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 設定運動參數_Dec.時間
        public void SetRunParam_DecTime(uint decTime, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(decTime));

            var datasObj = new { decTime };

            COMMREQ COMMREQ_RPD =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RPD"),
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RPD };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 設定運動參數_原點復歸_尋找速度1
        public void SetRunParam_HSpd1(uint homespd1, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(homespd1));

            var datasObj = new { homespd1 };

            COMMREQ COMMREQ_RP1 =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RP1"),
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RP1 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 設定運動參數_原點復歸_尋找速度2
        public void SetRunParam_HSpd2(uint homespd2, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(homespd2));

            var datasObj = new { homespd2 };

            COMMREQ COMMREQ_RP2 =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RP2"),
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RP2 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        // 取得運動參數_速度點
        public void GetRunParam_V(CallBackHandler asyncDelegate, object asyncContext)
        {
            // The getters in this group use the lower-case 'p' form of the matching setter prefix
            // and expect a 4-byte unsigned reply.
            COMMREQ COMMREQ_RpV =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RpV"),
                   ResponseLen = 4,
                   ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RpV };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        // 取得運動參數_終點速度
        public void GetRunParam_SV(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_RpS =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RpS"),
                   ResponseLen = 4,
                   ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RpS };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        // 取得運動參數_Acc.時間
        public void GetRunParam_AccTime(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_RpU =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RpU"),
                   ResponseLen = 4,
                   ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RpU };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        // 取得運動參數_Dec.時間
        public void GetRunParam_DecTime(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_RpD =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("RpD"),
                   ResponseLen = 4,
                   ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RpD };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        // 取得運動參數_原點復歸_尋找速度1
        public void GetRunParam_HSpd1(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_Rp1 =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("Rp1"),
                   ResponseLen = 4,
                   ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_Rp1 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        // 取得運動參數_原點復歸_尋找速度2
        public void GetRunParam_HSpd2(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_Rp2 =
               new COMMREQ()
               {
                   Prefix = COMMREQ.ToPrefix("Rp2"),
                   ResponseLen = 4,
                   ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
               };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_Rp2 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        /// <summary>
        /// Queues the shared COMMREQ_RN, so while it waits the next RN reply both completes this
        /// transaction and raises PushRunResultEvent.
        /// </summary>
        public void GetRunResult(CallBackHandler asyncDelegate, object asyncContext)
        {
            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RN };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

        }
        /// <summary>
        /// Sends the signed serial as 4 bytes after prefix "RF"; Backw and Org build the same
        /// payload under "RB" and "RO".
        /// </summary>
        public void Forw(int serial, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(serial));

            var datasObj = new { serial };

            COMMREQ COMMREQ_RF = new COMMREQ()
            {
                    Prefix = COMMREQ.ToPrefix("RF")
            };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RF };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        public void Backw(int serial, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(serial));

            var datasObj = new { serial };

            COMMREQ COMMREQ_RB =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("RB")
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RB };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        public void Org(int serial, CallBackHandler asyncDelegate, object asyncContext)
        {

            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(serial));

            var datasObj = new { serial };

            COMMREQ COMMREQ_RO =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("RO")
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RO };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);
        }

        public void RunTo(int targetPos, int serial, CallBackHandler asyncDelegate, object asyncContext)
        {

            // The payload is 9 bytes: one marker byte, then the 4-byte target position and the
            // 4-byte serial, in that order.
            List<byte> datas = new List<byte>();
            datas.Add(0x50); // 'P'
            datas.AddRange(BitConverter.GetBytes(targetPos));
            datas.AddRange(BitConverter.GetBytes(serial));

            var datasObj = new { targetPos, serial };

            COMMREQ COMMREQ_RR =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("RR")
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RR };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);

        }
        
        /// <summary>
        /// Stop and EStop carry no payload and no response parser; only their prefixes ("RS" and
        /// "RT") differ.
        /// </summary>
        public void Stop( CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_RS =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("RS")
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RS };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            base.AddTran(tran);
        }

        public void EStop(CallBackHandler asyncDelegate, object asyncContext)
        {
            COMMREQ COMMREQ_RT =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("RT")
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_RT };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            base.AddTran(tran);
        }

        /// <summary>
        /// Reads the parameter at index P_Saved_Index_Op_Mode with a 4-byte reply, but only the
        /// first byte is used.
        /// </summary>
        [CallBackAttribute(typeof(MOTORTYPE))]
        public void GetSysParam_MotorType(CallBackHandler asyncDelegate, object asyncContext)
        {

            COMMREQ COMMREQ_PG_P =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PG", P_Saved_Index_Op_Mode),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) =>
                    {
                        byte opMotor = b[i];
                        // Keeping only bits 0 and 1 removes the bits that SetSysParam_MotorType
                        // forces on. For example, a stored 0x0D reads back as 1.
                        opMotor &= 0b0000_0011;
                        return (MOTORTYPE)opMotor;
                    }
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PG_P };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

        }

        [CallBackAttribute(typeof(ushort))]
        public void GetSysParam_Ratio01(CallBackHandler asyncDelegate, object asyncContext)
        {

            // Reads parameter index P_Saved_Index_Op_Motor. The reply is 4 bytes, but only the low
            // 2 bytes are parsed, matching the setter that widens a ushort to 4 bytes.
            COMMREQ COMMREQ_PG_1 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PG", P_Saved_Index_Op_Motor),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToUInt16(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PG_1 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        [CallBackAttribute(typeof(ushort))]
        public void GetSysParam_Ratio02(CallBackHandler asyncDelegate, object asyncContext)
        {

            // Same layout as the Ratio01 getter, at index P_Saved_Index_Op_Encoder.
            COMMREQ COMMREQ_PG_2 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PG", P_Saved_Index_Op_Encoder),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToUInt16(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PG_2 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        [CallBackAttribute(typeof(short))]
        public void GetSysParam_Zero(CallBackHandler asyncDelegate, object asyncContext)
        {

            // Only the first 2 bytes are read as a signed value. On a little-endian host this
            // recovers what SetSysParam_Zero sent: -5 is stored as FB FF FF FF, and FB FF reads
            // back as -5.
            COMMREQ COMMREQ_PG_3 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PG", P_Saved_Index_Op_Shift),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToInt16(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PG_3 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        [CallBackAttribute(typeof(uint))]
        public void GetSysParam_Jog(CallBackHandler asyncDelegate, object asyncContext)
        {

            // Unlike the other parameter getters, this one uses all 4 reply bytes as an unsigned
            // value.
            COMMREQ COMMREQ_PG_4 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PG", P_Saved_Index_Op_Speed),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PG_4 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);
        }

        /// <summary>
        /// Writes index P_Saved_Index_Op_Mode, the same index that GetSysParam_MotorType reads.
        /// </summary>
        public void SetSysParam_MotorType(MOTORTYPE motorType, CallBackHandler asyncDelegate, object asyncContext)
        {
            uint opMotor = (uint)motorType;
            // Bits 2 and 3 are always set alongside the motor type in bits 0 and 1. For example,
            // type value 1 becomes 0b1101 = 13, sent as 4 bytes.
            opMotor |= 0b_0000_1100;

            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes(opMotor));

            var dataObj = new { motorType };

            COMMREQ COMMREQ_PS_P =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PS", P_Saved_Index_Op_Mode)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PS_P };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = dataObj;
            base.AddTran(tran);

        }

        public void SetSysParam_Ratio01(ushort ratio01, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            // Widening to uint makes the payload 4 bytes, the size the matching getter reads back.
            datas.AddRange(BitConverter.GetBytes((uint)ratio01));

            var datasObj = new { ratio01 };

            COMMREQ COMMREQ_PS_1 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PS", P_Saved_Index_Op_Motor)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PS_1 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);

        }

        public void SetSysParam_Ratio02(ushort ratio02, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            datas.AddRange(BitConverter.GetBytes((uint)ratio02));

            var datasObj = new { ratio02 };

            COMMREQ COMMREQ_PS_2 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PS", P_Saved_Index_Op_Encoder)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PS_2 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);

        }

        public void SetSysParam_Zero(Int16 zero, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            // Casting to int sign-extends, so negative values fill the upper two bytes with 0xFF
            // and the 4-byte payload keeps its sign.
            datas.AddRange(BitConverter.GetBytes((int)zero));

            var datasObj = new { zero };

            COMMREQ COMMREQ_PS_3 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PS", P_Saved_Index_Op_Shift)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PS_3 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);

        }

        public void SetSysParam_Jog(uint jog, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            // The jog value is already 4 bytes and needs no widening.
            datas.AddRange(BitConverter.GetBytes(jog));

            var datasObj = new { jog };

            COMMREQ COMMREQ_PS_4 =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PS", P_Saved_Index_Op_Speed)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PS_4 };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = datasObj;
            base.AddTran(tran);

        }

        // 系統參數設定生效
        public void SetSysParam_Apply(CallBackHandler asyncDelegate, object asyncContext)
        {
            // Carries no payload; the "PS" setters above are queued separately, and this request
            // is its own transaction.
            COMMREQ COMMREQ_PA =
                 new COMMREQ()
                 {
                     Prefix = COMMREQ.ToPrefix("PA")
                 };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PA };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            base.AddTran(tran);
        }

        [CallBackAttribute(typeof(uint))]
        public void GetSysTick(CallBackHandler asyncDelegate, object asyncContext)
        {
            // A 4-byte unsigned reply, wider than the 7-bit tick carried in the first byte of each
            // pushed pack.
            COMMREQ COMMREQ_ST =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("ST"),
                    ResponseLen = 4,
                    ParseFuncPack = (b, i) => BitConverter.ToUInt32(b, i)
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_ST };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;

            base.AddTran(tran);

        }

        public void Reset(byte sec, CallBackHandler asyncDelegate, object asyncContext)
        {
            List<byte> datas = new List<byte>();
            // The payload is 6 bytes: the sec byte, then the five ASCII bytes of "reset".
            datas.Add(sec);
            datas.AddRange(Encoding.ASCII.GetBytes("reset"));

            // Only sec is kept as the typed argument; the fixed text is not part of datasObj.
            var dataObj = new { sec };

            COMMREQ COMMREQ_PR =
                new COMMREQ()
                {
                    Prefix = COMMREQ.ToPrefix("PR")
                };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_PR };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            tran.datas = datas.ToArray();
            tran.datasObj = dataObj;
            base.AddTran(tran);
        }

        // 清除Reset 事件bit設定
        public void ClearResetBit(CallBackHandler asyncDelegate, object asyncContext)
        {
            // Carries no payload and no response parser.
            COMMREQ COMMREQ_Pr =
                 new COMMREQ()
                 {
                     Prefix = COMMREQ.ToPrefix("Pr"),
                 };

            var tran = new COMMREQ_Transaction() { commReq = COMMREQ_Pr };
            tran.asyncDelegate = asyncDelegate;
            tran.asyncContext = asyncContext;
            base.AddTran(tran);
        }

    }
}
