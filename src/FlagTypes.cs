/*
 * Flag-style bits that can be combined, where Undef holds none.
 */
using System;

namespace Lantedex.Cli
{
    [Flags]
    public enum FlagTypes
    {
        Undef = 0x0,
        Posix = 0x1,
        Dos = 0x2,
        Gnu = 0x4,
        Java = 0x8,
        Microsoft = 0x10,

        LongAndShort = Posix | Gnu,
        /// <summary>
        /// All works out to 0x1F.
        /// </summary>
        All = LongAndShort | Dos | Gnu | Java | Microsoft
    }
}
