/*
 * Persists a set of interface settings as indented JSON by copying the same-named members between
 * a QuaviVo2021B2 instance and this class through a private AutoMapper mapper configured in both
 * directions. Save maps the source into a new instance and writes it, while Load reads,
 * deserializes and maps the result back onto the caller's existing object. File and parse errors
 * are swallowed in both paths.
 */
using AutoMapper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace BriveNia
{
    /// <summary>
    /// 飞检2021版，程序员对界面的设置，可以被序列化到 Json 文件，
    /// </summary>
    class QuaviVo2021JsonDb
    {
        /// <summary>
        /// 装载 QuaviVo2021JsonDb 类的 QuaviVo2021B2类 中，同名的成员，
        /// 方便数据的管理；
        /// </summary>
        /// <param name="src"></param>
        static public void Save(string jsonDbPath, QuaviVo2021B2 src)
        {
            if (string.IsNullOrEmpty(jsonDbPath)) return;

            var t = Mapper.Map<QuaviVo2021JsonDb>(src);
            try
            {
                // Any write failure is discarded, so the caller gets no sign that nothing was
                // saved.
                File.WriteAllText(jsonDbPath, JsonConvert.SerializeObject(t,Formatting.Indented));
            }
            catch { }
        }

        static public bool Load(string jsonDbPath, QuaviVo2021B2 src)
        {
            if (string.IsNullOrEmpty(jsonDbPath)) return false;
            try
            {
                if (File.Exists(jsonDbPath))
                {
                    var t = File.ReadAllText(jsonDbPath);
                    QuaviVo2021JsonDb jdb = JsonConvert.DeserializeObject<QuaviVo2021JsonDb>(t);
                    // Maps onto the passed-in object instead of returning a new one, so members of
                    // src with no match here keep their current values.
                    Mapper.Map<QuaviVo2021JsonDb, QuaviVo2021B2>(jdb, src);
                    return true;
                }
            }
            catch { }
            // False covers an empty path, a missing file and any read, parse or mapping error.
            return false;
        }

        public static string[] GetMemberNames()
        {
            var t = typeof(QuaviVo2021JsonDb);
            // GetMembers returns every public member, so the list holds methods such as Save and
            // Load as well as the setting fields.
            return t.GetMembers().Select(mi => mi.Name).ToArray();
        }

        private static Mapper Mapper { get; } = new Mapper(new MapperConfiguration(c =>
        {
            c.CreateMap<QuaviVo2021B2, QuaviVo2021JsonDb>().ReverseMap();
        }));

        public String Addr = "192.168.251.10:20006";
        public Int32 GridSmooth = 0;
        public Int32 ADLag  = 0;
        public Int32 AD2Lag  = 0;
        public Int32 PosMin = 0;
        public Int32 PosMax = 8900;
        public Boolean HasPosMaxMin = false;
        //
        public MOTORTYPE MotorType = MOTORTYPE.SERVO;
        public UInt16 PosOfGrid = 10;   //单位像素数
        public UInt16 Ratio01 = 4;
        public UInt16 Ratio02 = 1;
        public Int16 PosOffset = 0;
        public UInt32 JogVelocity = 1000;     //Jog快速移动速度
        public Int32 HardwareVersion = 2021;   //硬件版本
    }
}
