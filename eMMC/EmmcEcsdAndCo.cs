using System;

namespace eMMC
{
    /// <summary>
    /// The registers read from the chip during a job, shared by its operations: the extended CSD as read at
    /// init (EcsdData), a copy read back to check a setting (EcsdTempData), the extended CSD read at the end
    /// of the session (EcsdFinalData) and the CSD.
    /// </summary>
    [Serializable]
    public class EmmcEcsdAndCo
    {
        public byte[] EcsdData { get; } = new byte[512];
        public byte[] EcsdTempData { get; } = new byte[512];
        public byte[] EcsdFinalData { get; } = new byte[512];
        public byte[] CsdData { get; } = new byte[16];

        /// <summary>Clears every register before a new job.</summary>
        public void Init()
        {
            Array.Clear(EcsdData);
            Array.Clear(EcsdTempData);
            Array.Clear(EcsdFinalData);
            Array.Clear(CsdData);
        }
    }
}
