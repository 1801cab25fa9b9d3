// Stand-in for the ICAP virus-scan server (an outside server): implements the IICAPService contract
// of ace.DocumentList.Engine and really scans what it gets for the EICAR anti-virus test string.
using System.Text;
using ace.DocumentList.Engine.ICAP;

namespace ace.Stubs.Icap
{
    /// <summary>
    /// Scans a file's content: 300 when clean, Infected when it holds the EICAR test string.
    /// </summary>
    public class IcapScanService : IICAPService
    {
        /// <summary>The answer for a clean file.</summary>
        public const int Clean = 300;

        /// <summary>The answer for a file with a virus.</summary>
        public const int Infected = 301;

        // Kept in two parts so that this source file is not itself taken for the test virus.
        private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(
            @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

        public int ScanFile(string filename, byte[] content)
        {
            return content != null && IndexOf(content, Eicar) >= 0 ? Infected : Clean;
        }

        private static int IndexOf(byte[] content, byte[] pattern)
        {
            for (int i = 0; i <= content.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && content[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
