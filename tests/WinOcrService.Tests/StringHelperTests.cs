/*
 * Checks the static helpers MysherOcrService uses to pass text to and from native code: a UTF-8
 * round trip, reading a zero-terminated GBK buffer, and what each helper gives for null or a zero
 * pointer. Every buffer is freed with Marshal.FreeHGlobal in a finally block. StringToUtf8Ptr's
 * memory must therefore be freeable that way.
 */
using System;
using System.Runtime.InteropServices;
using CmOcrService.Impl;
using Xunit;

namespace CmOcrService.Tests
{
    /// <summary>
    /// The native string helpers of MysherOcrService.
    /// </summary>
    public class StringHelperTests
    {
        [Fact]
        public void Utf8RoundTripKeepsNonAsciiText()
        {
            // CJK, accented Latin and a symbol together cover UTF-8 sequences of two and three
            // bytes.
            const string text = "识别 Ünïcode ✓";
            IntPtr ptr = MysherOcrService.StringToUtf8Ptr(text);
            try
            {
                Assert.Equal(text, MysherOcrService.PtrToStringUtf8(ptr));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        [Fact]
        public void GbkBytesComeBackAsString()
        {
            const string text = "中文识别";
            // The last byte is the zero terminator, where PtrToGbkString must stop.
            byte[] gbk = { 0xD6, 0xD0, 0xCE, 0xC4, 0xCA, 0xB6, 0xB1, 0xF0, 0 };
            IntPtr ptr = Marshal.AllocHGlobal(gbk.Length);
            try
            {
                Marshal.Copy(gbk, 0, ptr, gbk.Length);
                Assert.Equal(text, MysherOcrService.PtrToGbkString(ptr));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        [Fact]
        public void NullAndZeroGiveWhatTheCodeSays()
        {
            // A null string gives a zero pointer. A zero pointer gives null from the UTF-8 reader
            // but an empty string from the GBK reader.
            Assert.Equal(IntPtr.Zero, MysherOcrService.StringToUtf8Ptr(null));
            Assert.Null(MysherOcrService.PtrToStringUtf8(IntPtr.Zero));
            Assert.Equal(string.Empty, MysherOcrService.PtrToGbkString(IntPtr.Zero));
        }
    }
}
