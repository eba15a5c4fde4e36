/*
 * Plain int constants rather than an enum, so any int can stand where a code is expected and
 * nothing maps a value back to its name; the host example prints only the number with the
 * exception message. Being const, each value is compiled into the code that uses it, so
 * renumbering one needs every caller rebuilt.
 */
namespace AlgoFoundation
{
    /// <summary>
    /// Error codes the operations report with a ViperException; each name has its own value.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// Values run from 1 to 61 in declaration order with no gaps, so a new code keeps every
        /// value distinct by taking 62.
        /// </summary>
        public const int ReadTimedOut = 1;
        public const int VerifyFailed = 2;
        public const int UnknownError = 3;
        public const int Timeout = 4;
        public const int ProgrammingExecutionFailure = 5;
        public const int SwitchError = 6;
        public const int InvalidSequence = 7;
        public const int ProgramFailed = 8;
        public const int DriverException = 9;
        public const int DriverTimeout = 10;
        public const int InvalidOperation = 11;
        public const int VerifyDataBuffer = 12;
        public const int ProgammingOperationFailed = 13;
        public const int DataError = 14;
        public const int INVALID_CALL_SEQUENCE = 15;
        public const int DriverVerifyFailed = 16;
        public const int DriverOperationTimedOutError = 17;
        public const int DriverFileBeginFailure = 18;
        public const int MiscError = 19;
        public const int CantSetState = 20;
        public const int VerifyError = 21;
        public const int BlankCheckOperation = 22;
        public const int WriteOperation = 23;
        public const int ERASE_FAIL = 24;
        public const int ParameterMismatch = 25;
        /// <summary>
        /// TimeOut differs from Timeout (4) only in letter case, yet it is a separate code, so the
        /// exact name decides which value a caller reports.
        /// </summary>
        public const int TimeOut = 26;
        public const int DriverFileVerifySliceFileFailure = 27;
        public const int EMMCTimeout = 28;
        public const int Checksum = 29;
        public const int CycleDataError = 30;
        public const int VerifyOperation = 31;
        /// <summary>
        /// VERIFY_FAIL, Verify, VerifyOperation, VerifyError and VerifyFailed all hold different
        /// values, so a verify failure is reported by whichever of these a caller picks.
        /// </summary>
        public const int VERIFY_FAIL = 32;
        public const int Verify = 33;
        public const int ApplicationError = 34;
        public const int DeviceFailed = 35;
        public const int WriteError = 36;
        public const int NotSupported = 37;
        public const int SendCommand = 38;
        public const int CardBusy = 39;
        public const int PassThruVerifyOpFail = 40;
        public const int PpViperFlashProgramOpFailed = 41;
        public const int DRIVER_ERROR = 42;
        public const int DeviceError = 43;
        public const int PpViperFlashDataOpFailed = 44;
        public const int UnexpectedDeviceResponse = 45;
        public const int CommandTimeout = 46;
        public const int ReadVerifyMismatch = 47;
        public const int CommunicationsError = 48;
        public const int CheckFailed = 49;
        public const int InternalBistFailure = 50;
        public const int DeviceTimeOutError = 51;
        public const int SwitchCommandError = 52;
        public const int ReadOperation = 53;
        public const int TEST_ENG_ERR = 54;
        /// <summary>
        /// CardBusyGen (55) and CardBusy (39) are distinct codes, as are DeviceBusyTimedOut,
        /// BusyTimeout and the other timeout codes.
        /// </summary>
        public const int CardBusyGen = 55;
        public const int DeviceBusyTimedOut = 56;
        public const int EraseDeviceId = 57;
        public const int SendCommandCmd6 = 58;
        public const int BusyTimeout = 59;
        public const int CmdError = 60;
        public const int DriverFileEndFailure = 61;
    }
}
