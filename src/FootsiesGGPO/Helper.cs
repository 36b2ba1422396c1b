using System;

namespace FootsiesGGPO
{
    /// <summary>
    /// Small utilities of the online battle: a millisecond clock and the state checksum.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Milliseconds since the system started, like the Win32 timeGetTime.
        /// </summary>
        public static long TimeGetTime()
        {
            return Environment.TickCount64;
        }

        /// <summary>
        /// Fletcher-32 over the data read as little-endian 16-bit words, an odd last byte padded
        /// with zero. Both sums run modulo 65535; the result is (sum2 &lt;&lt; 16) | sum1. For
        /// example, the bytes 01 02 give the word 0x0201: sum1 = sum2 = 0x0201, result 0x02010201.
        /// </summary>
        public static int CalcFletcher32(byte[] data)
        {
            uint sum1 = 0;
            uint sum2 = 0;
            if (data != null)
            {
                for (int i = 0; i < data.Length; i += 2)
                {
                    uint word = data[i];
                    if (i + 1 < data.Length)
                    {
                        word |= (uint)data[i + 1] << 8;
                    }
                    sum1 = (sum1 + word) % 65535;
                    sum2 = (sum2 + sum1) % 65535;
                }
            }
            return unchecked((int)((sum2 << 16) | sum1));
        }
    }
}
