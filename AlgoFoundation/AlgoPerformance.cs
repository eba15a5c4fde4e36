/*
 * Holds timing values for the erase, blank-check, programming, verify and overhead steps behind a
 * driver performance interface, each marked configurable at normal-user access and starting at
 * 0.1. Integer codes for certificate kinds sit alongside.
 */
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public class AlgoPerformance : IDriverPerformance
    {
        /// <summary>
        /// Gives every timing the same 0.1 starting value, so an instance nobody configures still
        /// reports nonzero times.
        /// </summary>
        public AlgoPerformance()
        {
            EraseTime = 0.1;
            BlankCheckTime = 0.1;
            ProgrammingTime = 0.1;
            VerifyTime = 0.1;
            OverheadTime = 0.1;
        }

        [Configurable(ConfigurationAccess.NormalUser)]
        public double EraseTime { get; set; }

        [Configurable(ConfigurationAccess.NormalUser)]
        public double BlankCheckTime { get; set; }
        [Configurable(ConfigurationAccess.NormalUser)]
        public double ProgrammingTime { get; set; }
        [Configurable(ConfigurationAccess.NormalUser)]
        public double VerifyTime { get; set; }

        /// <summary>
        /// The overhead time
        /// </summary>
        [Configurable(ConfigurationAccess.NormalUser)]
        public double OverheadTime { get; set; }
    }

    /// <summary>
    /// The codes are plain int constants, not an enum, and INVALID is 0, so an unassigned int field
    /// reads as INVALID.
    /// </summary>
    public class UpdateCertificateType
    {
        public const int INVALID = 0;
        public const int X509 = 1;
        public const int WISUN = 2;
    }
}
