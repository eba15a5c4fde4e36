/*
 * Reads the device's 512-byte Extended CSD into a buffer shared with other operations, then
 * compares each non-zero image size held by the base algorithm against a capacity derived from
 * that register. The user area limit comes from a four-byte sector count. Each general purpose
 * partition limit comes from a three-byte size field scaled by two further register bytes.
 * Overflows are appended to one error string, and Run throws a single exception after all five
 * checks if any failed. An image size of zero skips its check.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using Algo = AlgoFoundation;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Reads the Extended CSD and checks that each non-empty image fits its partition, collecting
    /// all overflows before throwing once.
    /// </summary>
    [Serializable]
    public class EmmcCheckImagesSizes : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the accumulated overflow text. Run resets it to null at the start, and appending
        /// to a null string in C# behaves like appending to an empty one, so the first message
        /// simply starts the text.
        /// </summary>
        private string _errorString;
        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Supplies EcsdTempData, the buffer that Run fills from the device and then indexes by the
        /// EmmcEcsdV3 register positions.
        /// </summary>
        private EmmcEcsdAndCo _EmmcEcsd;

        #region Constructors

        public EmmcCheckImagesSizes(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;

            // Shares one ECSD holder with other operations, so the bytes read here overwrite its
            // temporary buffer.
            _EmmcEcsd = emmcEcsd;     // Shared instance

            // Enabled starts true and can be changed after construction, while Optional stays
            // fixed at false.
            Enabled = true;
        }

        #endregion

        #region IOperation Implementation

        public bool Optional => false;

        public bool Enabled { get; set; }
        public bool RunSerial => true;
        public string Name => "Check if Image data will fit in Partitions";

        #endregion

        #region IControl Implementation

        public bool ModifiesDevice => false;

        #endregion

        #region IRun Implementation

        /// <summary>
        /// Each call does one fresh ECSD read and either returns normally, meaning every non-zero
        /// image fits, or throws once. For the user area, a top byte of 0x80 or more turns negative
        /// after the int shift by 24, and the 64-bit mask restores the unsigned count, e.g.
        /// 0x80000000.
        /// </summary>
        public void Run()
        {
            // Records whether any check failed; the string itself is never tested for this.
            bool error = false;
            _errorString = null;

            // - - - - - - - - - - - - - - - - - - - - - - - - 
            // Read eMMC_Ecsd
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);      // Read eMMC_ECSD

            // A failed read stops the check, so it never runs on whatever the buffer holds.
            SdApiResponse response = _api.ReadDataEcsd(1, 512, _EmmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            if (response.Fail)
            {
                // The message reports the numeric response value, not the response string.
                throw new ViperException(Algo.ErrorCodes.ReadTimedOut, string.Format("DUT{0}: CMD8 - Read eCSD - Responce value: {1}.", _parms.DutId, response.ResponseValue));
            }

            // ************  TEST for User Size **********
            if (_parms.BaseAlgoRef.ActualImageSizesUser != 0)
            {
                // NumberOfSectors = SEC_COUNT [215.. 212]
                Int64 maxSectors = (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.SecCntRegister0] + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.SecCntRegister1] << 8) + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.SecCntRegister2] << 16) + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.SecCntRegister3] << 24)) & 0x0000_0000_FFFF_FFFF;

                // Sizes and limits are compared in the same sector units.
                if (_parms.BaseAlgoRef.ActualImageSizesUser > maxSectors)
                {
                    // Values are printed in hex, e.g. an image of 0x2000 against a limit of 0x1000
                    // produces one line here.
                    _errorString += string.Format("Data in User area exceeds Partition size - Data:0x{0:X} - Size:0x{1:X} (in pages) \n", _parms.BaseAlgoRef.ActualImageSizesUser, maxSectors);
                    error = true;
                }

            }

            // ************  TEST for General Purpose Partion 1 - 4 Size **********
            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
            {
                // The three-byte field is multiplied below by the group size byte, the partition
                // size byte and 1024. For example, field 2 with bytes 1 and 4 gives 2 * 1 * 4 *
                // 1024 = 8192. If either byte is zero the limit becomes 0, so any non-empty image
                // for this partition fails.
                Int64 maxSectors = _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP1SizeRegister0] + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP1SizeRegister1] << 8) + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP1SizeRegister2] << 16);
                // Three bytes little-endian, masked to 24 bits.
                maxSectors &= 0x00FFFFFF;

                // Calculate GP1-SIZE_MULT [143-145] * ECSD [221] * ECSD [224]
                maxSectors = maxSectors * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleaseGroupSize] * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleasePartitionSize] * 1024;

                // The comparison is strictly greater-than, so an image exactly equal to the
                // computed limit passes.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > maxSectors)
                {
                    _errorString += string.Format("Data in General Purpose Partition 1 exceeds Partition size - Data:0x{0:X} - Size:0x{1:X} (in pages) \n", _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, maxSectors);
                    error = true;
                }
            }

            // ************  TEST for General Purpose Partion 2 - 4 Size **********
            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
            {
                // Uses the same layout and scaling as partition 1 but reads the GP2 size bytes;
                // the two multiplier bytes are shared by all four partitions. The arithmetic is
                // done in Int64, so even the largest product, about 1.1e15, does not overflow.
                Int64 maxSectors = _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP2SizeRegister0] + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP2SizeRegister1] << 8) + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP2SizeRegister2] << 16);
                maxSectors &= 0x00FFFFFF;

                // Calculate GP2-SIZE_MULT [146-148] * ECSD [221] * ECSD [224]
                maxSectors = maxSectors * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleaseGroupSize] * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleasePartitionSize] * 1024;

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > maxSectors)
                {
                    _errorString += string.Format("Data in General Purpose Partition 2 exceeds Partition size - Data:0x{0:X} - Size:0x{1:X} (in pages) \n", _parms.BaseAlgoRef.ActualImageSizesGeneralUser2, maxSectors);
                    error = true;
                }
            }

            // ************  TEST for General Purpose Partion 3 - 4 Size **********
            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
            {
                // Same calculation for partition 3, using its own three size bytes.
                Int64 maxSectors = _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP3SizeRegister0] + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP3SizeRegister1] << 8) + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP3SizeRegister2] << 16);
                maxSectors &= 0x00FFFFFF;

                // Calculate GP3-SIZE_MULT [149-151] * ECSD [221] * ECSD [224]
                maxSectors = maxSectors * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleaseGroupSize] * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleasePartitionSize] * 1024;

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > maxSectors)
                {
                    _errorString += string.Format("Data in General Purpose Partition 3 exceeds Partition size - Data:0x{0:X} - Size:0x{1:X} (in pages)\n", _parms.BaseAlgoRef.ActualImageSizesGeneralUser3, maxSectors);
                    error = true;
                }
            }

            // ************  TEST for General Purpose Partion 4 - 4 Size **********
            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
            {
                // Same calculation for partition 4, using its own three size bytes.
                Int64 maxSectors = _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP4SizeRegister0] + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP4SizeRegister1] << 8) + (_EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.GP4SizeRegister2] << 16);
                maxSectors &= 0x00FFFFFF;

                // Calculate GP4-SIZE_MULT [152-154] * ECSD [221] * ECSD [224]
                maxSectors = maxSectors * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleaseGroupSize] * _EmmcEcsd.EcsdTempData[(int)EmmcEcsdV3.EnhancedReleasePartitionSize] * 1024;

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > maxSectors)
                {
                    _errorString += string.Format("Data in General Purpose Partition 4 exceeds Partition size - Data:0x{0:X} - Size:0x{1:X} (in pages)", _parms.BaseAlgoRef.ActualImageSizesGeneralUser4, maxSectors);
                    error = true;
                }
            }

            // Every oversize partition appears in one message because errors are appended rather
            // than thrown at the first one.
            if (error)
            {
                // The thrown text joins every appended line in user, GP1, GP2, GP3, GP4 order.
                throw new ViperException(Algo.ErrorCodes.INVALID_CALL_SEQUENCE, _errorString);
            }


        }

        #endregion

        #region IControl Implementation

        /// <summary>
        /// Validate and Test always report false, and GetData, PutData, Get and Put always return
        /// null without using their arguments.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        public string Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }
}
