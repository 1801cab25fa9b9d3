/*
 * Builds a Guid from Guid.NewGuid whose last six bytes are overwritten with the low six bytes of
 * the current UTC time in milliseconds, most significant byte first.
 */
using System;
using System.Linq;
using System.Text;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// Guid가 시간순으로 정렬되도록 UtcTime정보를 추가한다.
    /// </summary>
    internal static class CombinedGuid
    {
        public static Guid NewGuid()
        {
            byte[] bytes = BitConverter.GetBytes(DateTime.UtcNow.Ticks / 10000);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            
            Guid newGuid = Guid.NewGuid();
            byte[] buff = newGuid.ToByteArray();

            Buffer.BlockCopy(bytes, 2, buff, 10, 6);
            return new Guid(buff);
        }
    }
}
