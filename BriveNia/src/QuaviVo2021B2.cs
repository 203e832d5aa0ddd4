/*
 * Every setting is a plain property with an initializer, so a fresh object already holds usable
 * defaults. Save and Load hand the whole instance to QuaviVo2021JsonDb under filePath, and
 * building the object with a path changes only where that file is.
 */
using System;

namespace BriveNia
{
    /// <summary>
    /// The scan controller's settings, kept in a json file through QuaviVo2021JsonDb, which maps
    /// the members of the same name.
    /// </summary>
    public class QuaviVo2021B2
    {
        public string Addr { get; set; } = "192.168.251.10:20006";
        public int GridSmooth { get; set; } = 0;
        public int ADLag { get; set; } = 0;
        public int AD2Lag { get; set; } = 0;
        public int PosMin { get; set; } = 0;
        public int PosMax { get; set; } = 8900;
        public bool HasPosMaxMin { get; set; } = false;
        public MOTORTYPE MotorType { get; set; } = MOTORTYPE.SERVO;
        public UInt16 PosOfGrid { get; set; } = 10;
        public UInt16 Ratio01 { get; set; } = 4;
        public UInt16 Ratio02 { get; set; } = 1;
        public Int16 PosOffset { get; set; } = 0;
        public UInt32 JogVelocity { get; set; } = 1000;
        public int HardwareVersion { get; set; } = 2021;

        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory unless
        /// the one-argument constructor replaces it.
        /// </summary>
        string filePath = "quavivo2021b2.json";

        public QuaviVo2021B2()
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor, so every property keeps its default before the
        /// path is set.
        /// </summary>
        public QuaviVo2021B2(string filePath) : this()
        {
            this.filePath = filePath;
        }

        public void Save()
        {
            QuaviVo2021JsonDb.Save(filePath, this);
        }

        /// <summary>
        /// Passes this instance to QuaviVo2021JsonDb.Load and returns its result; until a load, the
        /// initializer defaults stand.
        /// </summary>
        public bool Load()
        {
            return QuaviVo2021JsonDb.Load(filePath, this);
        }
    }
}
