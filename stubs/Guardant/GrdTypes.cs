// Stand-in for the Guardant protection-dongle .NET API (namespace Guardant); not the vendor's SDK.
// Written from its callers in GuardKeyHelper.cs and GuardKeyUtil.cs: only the types and members they use.
using System;

namespace Guardant
{
    /// <summary>Error codes of the dongle API.</summary>
    public enum GrdE
    {
        OK = 0,
        DongleNotFound,
        NotFound,
    }

    [Flags]
    public enum GrdFMR { Local = 1 }

    public enum GrdCHM { MultiThread = 1 }

    [Flags]
    public enum GrdFM { NProg = 1, Type = 2 }

    [Flags]
    public enum GrdDT { DOS = 1, All = 0xFFFF }

    [Flags]
    public enum GrdFMM { GSII64 = 1, On = 0xFFFF }

    [Flags]
    public enum GrdFMI { USB = 1 }

    public enum GrdF { First = 0 }

    public enum GrdLM { PerStation = 0 }

    public enum GrdLNG { English = 0, Russian = 7 }

    public enum GrdAlgNum { Hash = 0, AlgCRC = 1 }

    public enum GrdSC { All = 0 }

    /// <summary>Handle of an API session.</summary>
    public struct Handle
    {
        internal Handle(IntPtr address)
        {
            Address = address;
        }

        public IntPtr Address { get; }
    }

    /// <summary>What the search tells of a found dongle.</summary>
    public struct FindInfo
    {
        public byte byNProg;
    }

    /// <summary>An address in the dongle's user area.</summary>
    public class GrdUAM
    {
        public GrdUAM(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public static implicit operator GrdUAM(int value) => new GrdUAM((uint)value);
    }
}
