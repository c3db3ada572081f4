using System;
using System.Security.Cryptography;

namespace CMSWinService
{
    /// <summary>
    /// Random numbers from the system's cryptographic generator, so that instances made at the
    /// same moment do not repeat one another.
    /// </summary>
    public class RealRandom
    {
        /// <summary>
        /// A number from minValue up to, but not including, maxValue.
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }
            return (int)(minValue + BitConverter.ToUInt32(bytes, 0) % ((long)maxValue - minValue));
        }
    }
}
