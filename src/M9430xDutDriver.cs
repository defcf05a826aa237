/*
 * Drives one instrument module through text service commands sent with WriteDevice and QueryDevice
 * from DutBase. It reads and writes hardware latches, reads ABUS voltages, and reads, writes and
 * stores calibration arrays; arrays named in mScaledArrays are held on the module as values times
 * 1000. It also routes RF ports, converts attenuator settings between dB and latch codes, and
 * manages the front-end gain state. State shared across calls includes curr_port (used by both RF
 * path properties), mAbusNode (the settle-delay decision), the cached *OPT? reply and mFEGainState
 * together with the analyzer's Attenuation value. Written cal data lives only in working memory
 * until StoreCal is called, and only the one-dimensional string overload of WriteCalArray calls it
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers;
using Agilent.Etms.MeasurementDrivers.MBO;
using Agilent.Etms.DutDrivers;

namespace Agilent.Etms.DutDrivers.MBO
{
    /// <summary>Driver for M9430 Module</summary>
    /// <remarks>For more information on the module command set, 
    /// refer to the M9430x Service Command Set documentation</remarks>
    public class M9430xDutDriver : DutBase, IM9430xDutDriver
    {
        /// <summary>
        /// Arrays whose values are multiplied by 1000 before writing and divided by 1000 after
        /// reading, in WriteCalRow, WriteCal, ReadCal and GetCalRow. A name that is not listed here
        /// is sent and read back unchanged.
        /// </summary>
        List<string> mScaledArrays = new List<string>() {"Source_SRC_FREQUENCY_INDEX","Source_AMPLITUDE_BASE","Source_TARGET_IQ_POWER","Source_TEMP_COMP_SLOPE","Source_BYPASS_PATH_THRESHOLD",
                                                        "Source_ATTEN_PATH_CORRECTION","Source_BYPASS_PATH_CORRECTION","Source_ATTEN_PATH_FLATNESS","Source_BYPASS_PATH_FLATNESS","Source_LOOPBACK_MEASUREMENTS",
                                                        "Source_SOURCE_ALIGN_OFFSET","Source_IQ_BOOST","Source_PORT_FD1","Source_PORT_FD2","Source_PORT_HD1_AMP","Source_PORT_HD1_PAD",
                                                        "Source_PORT_HD2_AMP","Source_PORT_HD2_PAD","Source_PORT_HD1_SWITCHPOINT","Source_PORT_HD2_SWITCHPOINT","Source_PORT_FD3","Source_PORT_FD4",
                                                        "Source_PORT_HD1_THRU","Source_PORT_HD1_SWITCHPOINT_HIGHRANGE"};
        /// <summary>
        /// Created in the constructor with this driver passed in. RfPathSettingRx and
        /// RfPathSettingTx use it to toggle RF output after a loopback change.
        /// </summary>
        private IObtSource mSource;
        /// <summary>
        /// Also created in the constructor. The RF path setters use it to start measurements, and
        /// FEGainState uses its Attenuation value, with -1 meaning the gain path is forced by
        /// latches.
        /// </summary>
        private IIqWaveformAnalyzer mAnalyzer;
        private string mLatchName = "";
        private string mAbusNode = "";
        private string mOptionString = "";
        /// <summary>
        /// The last port chosen, shared by RfPathSettingRx and RfPathSettingTx, so either getter
        /// returns whichever setter ran last. The loopback and latch-control cases leave it
        /// unchanged.
        /// </summary>
        private string curr_port = "";
        /// <summary>
        /// Index-aligned with each list in FEGainLatchSettings: entry i of a setting is written to
        /// latch i of this list.
        /// </summary>
        List<string> FEGainLatchNames = new List<string>() { "Receiver RfioControl-ATT7", "Receiver RfioControl-RecPreampEn", "Receiver RfAtten-PreampEnable", "Receiver RfAtten-ATT8" };
        /// <summary>
        /// Starred gain-state keys mapped to four latch values. For example, "24*" writes ATT7=30,
        /// RecPreampEn=1, PreampEnable=1 and ATT8=8.
        /// </summary>
        Dictionary<string, List<int>> FEGainLatchSettings = new Dictionary<string, List<int>>()
        { 
            {"32*",new List<int>(){30,1,1,0}},
            {"16*",new List<int>(){30,1,2,0}},  
            {"30*",new List<int>(){30,1,1,2}},
            {"28*",new List<int>(){30,1,1,4}},
            {"26*",new List<int>(){30,1,1,6}},
            {"24*",new List<int>(){30,1,1,8}},
            {"22*",new List<int>(){30,1,1,10}} 
        };
        /// <summary>
        /// Cached front-end gain state. It is empty until first read or set, which forces a device
        /// query.
        /// </summary>
        private string mFEGainState = "";

        /// <summary>
        /// The string is parsed with the invariant culture, so "1.5" works but "1,5" throws
        /// FormatException. The value then goes through the double overload and its rounding.
        /// </summary>
        public void WriteLatch(string latchName, string value)
        {
            WriteLatch(latchName, Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        public void WriteLatch(string latchName, int value)
        {
            WriteLatch(latchName, (double)value);
        }

        /// <summary>
        /// Selects the latch, unlocks it, writes the value and relocks it, so the latch keeps this
        /// value after the call. It then waits for the module to finish.
        /// </summary>
        public void WriteLatch(string latchName, double value)
        {

            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            WriteDevice("SERV:PROD:LATC:LOCK 0");
            // Convert.ToUInt64 rounds to the nearest integer with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4. A negative value, or one above UInt64.MaxValue, throws
            // OverflowException before the write.
            WriteDevice(string.Format("SERV:PROD:LATC:VAL {0}", Convert.ToUInt64(value)));
            // Relocking keeps the firmware from overriding the written value. UnlockLatch releases
            // it again.
            WriteDevice("SERV:PROD:LATC:LOCK 1");
            OperationComplete();
        }

        /// <summary>
        /// Sends the integer exactly, with no double conversion. This matters for UInt64.MaxValue,
        /// which as a double exceeds the UInt64 range and would throw in the double overload.
        /// </summary>
        public void WriteLatch(string latchName, UInt64 value)
        {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            WriteDevice("SERV:PROD:LATC:LOCK 0");
            WriteDevice(string.Format("SERV:PROD:LATC:VAL {0}", value));
            WriteDevice("SERV:PROD:LATC:LOCK 1");
            OperationComplete();
        }
		/// <summary>
		/// Locks the latch at its current value without writing a value and without waiting for
		/// completion.
		/// </summary>
		public void LockLatch(string latchName)
        {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            WriteDevice("SERV:PROD:LATC:LOCK 1");
        }
        public void UnlockLatch(string latchName)
        {
           // "all" in any letter case releases every latch in one command instead of selecting a
           // single latch.
           if(latchName.ToUpper(CultureInfo.InvariantCulture)=="ALL")
            {
                WriteDevice("serv:prod:latch:unlock:all");
                
                // WriteLatch relocks after writing, so this latch is locked again once the
                // unlock-all has run.
                this.WriteLatch("Source ResetTransceiver",1);
            }
            else
            {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            WriteDevice("SERV:PROD:LATC:LOCK 0");
           }
        }

        /// <summary>
        /// Selects the latch and reports true only when the lock query answers exactly "1".
        /// </summary>
        public bool LockLatchState(string latchName)
        {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            return (QueryDevice("SERV:PROD:LATC:LOCK?") == "1");
        }

        /// <summary>
        /// Reads by name in a single query, without the select step the write methods use. The
        /// reply is parsed with the invariant culture, and a non-numeric reply throws
        /// FormatException.
        /// </summary>
        public double ReadLatch(string latchName)
        {
            string query = string.Format("SERVice:CALibrate:SOURce:LATCh? \"{0}\"", latchName);
            string val = QueryDevice(query);
            return Convert.ToDouble(val, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads the ABUS end point</summary>
        /// <param name="abusName">ADC name</param>
        /// <param name="numSamples">Number of averages</param>
        /// <param name="period">Period between averages</param>
        /// <param name="delayMs">Settle time after setting latch, ms</param>
        /// <returns>ABUS Readback, mV</returns>
        public double ReadAbus(string abusName, int numSamples, double period, double delayMs)
        {
            // Sentinel returned when the reply cannot be parsed as a number. The failure is logged
            // and not thrown.
            double reading = -999;
            int minimumDelay = 10;   // Minimum delay for reading and updating ADC is 10ms

            //the latch typically changes between collecting samples, settle time should only be applied the first time
            if (abusName != mAbusNode)
            {
                WriteDevice(string.Format("SERV:ABUS:FEED \"{0}\"", abusName));
                // The cast truncates fractional milliseconds, so 2.7 becomes 2.
                MiscUtils.sleep(Math.Max((int)delayMs, minimumDelay));
            }
            else
                MiscUtils.sleep((int)delayMs);

            string abusVal = QueryDevice("serv:abus:read?");
            // Recorded only after the query has run. If WriteDevice or QueryDevice throws, the
            // next call repeats the feed command and the minimum settle.
            mAbusNode = abusName;

            try { reading = double.Parse(abusVal, CultureInfo.InvariantCulture); }
            catch
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.IVI, string.Format("Error: DUT returned {0} from Abus read.  The test was really hoping for a double!", abusVal));
            }
            return reading;
        }

        /// <summary>Set abus node to "", so next ReadAbus() will set node with default delay</summary>
        public void InitializeAbus()
        {
            mAbusNode = "";
        }
       
        #region CAL ARRAY METHODS
        /// <summary>
        /// Builds one comma-separated row command starting at startIndex, scaling values for arrays
        /// named in mScaledArrays. It tries up to 10 times, one second apart, and rethrows the last
        /// error. It does not store to non-volatile memory.
        /// </summary>
        private void WriteCalRow(string calArrayName, int startIndex, List<double> calArrayRow)
        {
            double calMultiplier = 1;
            if (mScaledArrays.Contains(calArrayName))
            {
                // Special case for FrequencyIndex continuation data.
               
                if (calArrayName == "Source_SRC_FREQUENCY_INDEX")
                {
                    // For the frequency index only rows from index 2*rowLength - 1 onward are
                    // scaled. With 100-value rows, starts 0 and 100 are sent unscaled and start
                    // 200 (201 >= 200) is multiplied by 1000.
                    int chunksize = 2 * calArrayRow.Count;
                    if (startIndex + 1 >= chunksize)
                        calMultiplier = 1000;
                }
                else
                    calMultiplier = 1000;
                // Rounds the caller's list in place, so the caller sees the rounded values after
                // the call, even for rows that end up unscaled.
                for (int i = 0; i < calArrayRow.Count; i++)
                {
                    // Round calibration numbers to thousandths place
                    calArrayRow[i] = Math.Round(calArrayRow[i], 3);
                }
            }

            string calRow = "";

            foreach (double d in calArrayRow)
            {
                // Each value is appended with a leading comma, so an empty row still sends the
                // command with just the array name and start index.
                calRow += "," + (d * calMultiplier).ToString(CultureInfo.InvariantCulture);
            }

            // Each attempt resends the whole row and waits for completion. An exception on
            // attempts 1 to 9 is logged and followed by a one second pause; the tenth exception
            // propagates.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    WriteDevice(string.Format("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"{0}\",{1}{2}", calArrayName, startIndex, calRow));
                    OperationComplete();
                    break;
                }
                catch (Exception ex)
                {
                    if (i >= 9)
                        throw (ex);
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORM, string.Format("Error writing {0} row at {1}.\nAttempt {2} of 10", calArrayName, startIndex, i + 1));
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            // Runs only after a successful attempt, because a final failure has already rethrown.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORM, "WRITE:ROW " + calArrayName + " " + calRow);
        }

        // Generic writeCal method - used for writing single cal value at index in array
        public void WriteCal<T>(T calArrayName, int index, double value)
        {
            // An int is treated as a numeric array ID and a string as an array name. Any other
            // type throws before anything is sent.
            bool isCalArrayNumeric = true;
            if (typeof(T) == typeof(int))
            {
                isCalArrayNumeric = true;
            }
            else if (typeof(T) == typeof(string))
            {
                isCalArrayNumeric = false;
                if (mScaledArrays.Contains(Convert.ToString(calArrayName)))
                {
                    // Scaled arrays take the value times 1000 rounded to a whole number, e.g. -3.2
                    // is sent as -3200. Numeric IDs are never scaled here.
                    value = Math.Round(value * 1000, 0);
                }

            }
            else
            {
                throw new Exception("Invalid type T passed into WriteCal for calArrayNameOrIndex");
            }

            // Same retry pattern as WriteCalRow, but there is no OperationComplete, so a write
            // counts as done once WriteDevice returns without throwing.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (isCalArrayNumeric)
                    {
                        WriteDevice(String.Format(CultureInfo.InvariantCulture, "SERV:CAL {0},{1},{2}", calArrayName, index, value));
                    }
                    else
                        WriteDevice(string.Format(CultureInfo.InvariantCulture, "SERV:CAL:SOURCE:CAL:WRITE \"{0}\",{1},{2}", calArrayName, index, value));
                    break;
                }
                catch (Exception ex)
                {
                    if (i >= 9)
                        throw (ex);
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, string.Format("Error writing {0} row at {1}.\nAttempt {2} of 10", calArrayName, index, i + 1));
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>Write Cal Array</summary>
        public void WriteCalArray(string calArrayName, List<double> calArray)
        {
            // Sends the whole list as one row from index 0 and then persists it. The other
            // WriteCalArray overloads leave storing to the caller.
            WriteCalRow(calArrayName, 0, calArray);
            StoreCal(calArrayName);

        }
        /// <summary>Write Cal Array</summary>
        public void WriteCalArray(string calArrayName, List<List<double>> calArray)
        {
            for (int j = 0; j < calArray.Count; j++)
            {
                // Each row starts at its index times that row's length, e.g. rows of 50 start at
                // 0, 50 and 100. This assumes all rows have the same length.
                WriteCalRow(calArrayName, (j * calArray[j].Count), calArray[j]);
            }
        }
        /// <summary>Write Cal Array</summary>
        public void WriteCalArray(int calArrayID, List<double> calArray)
        {
            // One single-value write per element, each with its own retries, through the
            // numeric-ID form of WriteCal.
            for (int j = 0; j < calArray.Count; j++)
            {
                WriteCal(calArrayID, j, calArray[j]);
            }
        }
       
        /// <summary>
        /// Overwrites every element of the caller's list with value before writing it as one row
        /// from index 0. The array is not stored.
        /// </summary>
        public void InitAndWriteCalArray(string calArrayName, List<double> calArray, double value)
        {

            for (int j = 0; j < calArray.Count; j++)
            {
                calArray[j] = value;
            }
            WriteCalRow(calArrayName, 0, calArray);
        }
        /// <summary>Write Cal Array</summary>
        public void InitAndWriteCalArray(string calArrayName, List<List<double>> calArray, double value)
        {
            // j mirrors the foreach position so the same row can be written through calArray[j]
            // and its start computed as j * row length.
            int j = -1;
            foreach (List<double> lst in calArray)
            {
                j = j + 1;
                for (int i = 0; i < lst.Count; i++)
                {
                    calArray[j][i] = value;
                }
                WriteCalRow(calArrayName, (j * lst.Count), calArray[j]);
            }
        }

        // Generic readCal method - used for reading single cal value at index in array
        public double ReadCal<T>(T calArrayName, int index)
        {
            // Any T other than int is formatted into the quoted named-array query. A non-numeric
            // reply throws FormatException.
            bool isCalArrayNumeric = true;
            string val = "";
            if (typeof(T) != typeof(int))
            {
                isCalArrayNumeric = false;
            }

            if (isCalArrayNumeric)
            {
                val = QueryDevice(string.Format("SERV:CAL? {0},{1}", calArrayName, index.ToString()));
            }

            else
            {
                val = QueryDevice(string.Format("SERV:CAL:SOURCE:CAL? \"{0}\",{1}", calArrayName, index.ToString()));
            }

            double calValue = double.Parse(val, CultureInfo.InvariantCulture);
            // An int ID never matches a listed name, so only named reads are divided. Any value
            // from a listed array is divided by 1000 whatever its index, including the frequency
            // index.
            if (mScaledArrays.Contains(Convert.ToString(calArrayName)))
                calValue = calValue / 1000;
            return calValue;

        }
        /// <summary>
        /// Gets a rows cal data
        /// </summary>
        public List<double> GetCalRow(string calArrayName, int start, int length)
        {
             // Reads length values starting at start in one query, then undoes the ×1000 scaling
             // with the same frequency-index row rule that WriteCalRow uses.
             List<double> readback = new List<double>();
            List<double> response = new List<double>();
            // The timeout is changed on the shared instance, so the finally block below must
            // restore it even when the query throws.
            int OldTimeOut = TimeOut_ms;
            // Row reads can be long, so the timeout is raised to 50 s.
            TimeOut_ms = 50000;
            // Fills the list with length zeros so the loop below can index every position from 0
            // to length - 1.
            for (int i = response.Count; i < length; i++)
            {
                response.Add(0);
            }
            try
            {
                QueryDevice(string.Format("SERVice:CALibrate:SOURce:CAL:ROW? \"{0}\",{1},{2}", calArrayName, start, length), ref response);
            }
            finally
            {
                TimeOut_ms = OldTimeOut;
            }
            for (int i = 0; i < length; i++)
            {
                double temp = response[i];
                if (mScaledArrays.Contains(calArrayName))
                {
                    // With chunksize 2 * length, a whole-array read from start 0 never meets the
                    // condition for a non-empty array, so those values come back unscaled. A row
                    // read at start 200 with length 100 is divided.
                    if (calArrayName == "Source_SRC_FREQUENCY_INDEX")
                    {
                        int chunksize = 2 * length;
                        if (start + 1 >= chunksize)
                            temp = temp / 1000;
                    }
                    else
                        temp = temp / 1000;
                }
                readback.Add(temp);
            }
            return readback;
        }

        /// <summary>
        /// Gets the calibration array for the specified array name
        /// </summary>
        public List<double> GetCalArray(string calArrayName)
        {
            // Queries the size first, then reads the full array as one row from index 0.
            return GetCalRow(calArrayName, 0, GetCalArraySize(calArrayName));
        }

        public List<List<double>> GetTwoDimCalArray(string calArrayName)
        {
           List<List<double>> calArrayValues = new List<List<double>>();

           // The row length is a third of the frequency-index array size, with integer division.
           // If that array has fewer than 3 entries, the next line divides by zero.
           int rowSize = GetCalArraySize("Source_SRC_FREQUENCY_INDEX") / 3;
           // Any values past the last full row are not read. For example, a frequency index of 300
           // gives rows of 100, and an array of 1250 gives 12 rows starting at 0, 100 and so on up
           // to 1100.
           int rows = GetCalArraySize(calArrayName) / rowSize;
            for (int i = 0; i < rows; i++)
            {
                calArrayValues.Add(GetCalRow(calArrayName,i * rowSize, rowSize));
               
            }
            return calArrayValues;

        }

        /// <summary>Returns the calibration array size for the specified array</summary>
        /// <param name="calArrayName">Calibration array</param>
        /// <returns>Array Size</returns>
        public virtual int GetCalArraySize<T>(T calArrayName)
        {
            // An int selects the numeric-ID size query, and any other type is quoted as a name.
            // The reply is parsed with Int32.Parse, which throws on non-integer text.
            string query;
            bool isCalArrayNumeric = true;
            if (typeof(T) != typeof(int))
            {
                isCalArrayNumeric = false;
            }

            if (isCalArrayNumeric)
                query = String.Format("SERVice:CALibrate:ARRay:SIZE? {0}", calArrayName);
            else
                query = String.Format("SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"{0}\"", calArrayName);
            string val = QueryDevice(query);
            return Int32.Parse(val);
        }

        /// <summary>This method explicitly stores several transmitter calibration arrays.</summary>
        /// <remarks>To be called after both source and analyzer hardware has been simultaneously reprogrammed.
        /// This situation does not exist for repair software, so we explicit call the cals that need to be restored
        /// here so that Repair can call this driver method.
        /// 
        /// Note: For error_code 124 (invalid filename), check to see if the M9421A is installed, if not, install it to address 7.
        /// </remarks>
        public void StoreTxCalArrays()
        {
            // Persists two specific source arrays, one after the other, each with StoreCal's
            // named-array wait.
            StoreCal("Source_LOOPBACK_MEASUREMENTS");
            StoreCal("Source_PORT_HD1_SWITCHPOINT");
        }
        /// <summary>Stores a single cal array in non-volatile memory on the module</summary>
        public void StoreCal<T>(T calArrayName)
        {
            bool isCalArrayNumeric = true;
            if (typeof(T) != typeof(int))
            {
                isCalArrayNumeric = false;
            }

            // The literal "ALL" is rejected before anything is sent, so a bulk store is impossible
            // through this method.
            if (Convert.ToString(calArrayName) == "ALL")
            {
                throw new Exception("ALL is invalid command for storing cal arrays.  Must save each individually");
            }
            if (isCalArrayNumeric)
            {
                WriteDevice(string.Format("SERV:CAL:STOR {0}", calArrayName));
                // Numeric-ID stores wait up to three minutes for completion.
                OperationComplete(3 * 60 * 1000);
            }
            else
            {
                WriteDevice(String.Format("SERV:CAL:SOURCE:CAL:STOR \"{0}\"", calArrayName));
                // Named-array stores wait up to 50 seconds.
                OperationComplete(50000);
            }

        }
        #endregion

        public void RestoreCalArray<T>(T calArrayName)
        {
            // An int sends the init command with the ID in quotes, and a name sends the restore
            // command. Neither waits for completion.
            bool isCalArrayNumeric = true;
            if (typeof(T) != typeof(int))
            {
                isCalArrayNumeric = false;
            }

            if (isCalArrayNumeric)
            {
                WriteDevice(string.Format("SERV:CAL:INIT \"{0}\"", calArrayName));
            }
            else
                WriteDevice(String.Format("SERVice:CALibrate:ARRay:RESTore \"{0}\"", calArrayName));

        }

        /// <summary>Refreshes cals from the module's memory</summary>
        public void RefreshCals()
        {
            WriteDevice("CAL:DATA:DEF");
            // Reloading defaults can take long, so completion is awaited for up to three minutes.
            OperationComplete(3 * 60 * 1000);
        }

        /// <summary>Sets the Source calibration array size</summary>
        /// <param name="calArrayName">Array name</param>
        /// <param name="numerOfElements">Size of the array</param>
        /// <remarks>Override to specify behavior</remarks>
        public virtual void SetCalArraySize(string calArrayName, int numerOfElements)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool OptionPresent(string optionName)
        {
            // The *OPT? reply is fetched once and cached. It is queried again only while the
            // cached reply is empty.
            if (mOptionString == "")
                mOptionString = QueryDevice("*OPT?");

            // A plain substring test, so an option name that is part of a longer option code also
            // returns true.
            return (mOptionString.Contains(optionName));
        }

        /// <summary>Reads Card Header from DUT</summary>
        /// <param name="bus">Bus Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="sub">Sub Number</param>

        /// <returns>Header String</returns>
        /// <remarks>Override to specify behavior</remarks>
        public virtual string ReadCardHeader(int bus, int slot, int sub)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>Writes Card Header to DUT</summary>
        /// <param name="bus">Bus Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="sub">Sub Number</param>
        /// <param name="header">Header String. Note - must be all uppercase for science to match</param>
        /// <remarks>Override to specify behavior</remarks>
        public virtual void WriteCardHeader(int bus, int slot, int sub, string header)
        {
            throw new Exception("The method or operation is not implemented.");
        }

		/// <summary>
        /// Gets the HW Card Revision from the header info, HwCardId is the card number chassis position
        /// </summary>
        /// <param name="HwCardId"></param>
        public int BoardHwRev(int HwCardId)
        {
            // Returns -999 for a null or empty header. Otherwise it parses the second
            // comma-separated field, e.g. "a,7,b" gives 7; a header without a comma throws.
            string headerString = GetHeaderInfo(HwCardId);
            if (string.IsNullOrEmpty(headerString))
                return -999;

            return int.Parse(headerString.Split(',')[1]);
        }

        public string GetHeaderInfo(int HwCardId)
        {
            return QueryDevice("SERV:CARD? 0,0," +HwCardId);
        }

        /// <summary>Tx IQ map calibration</summary>
        /// <value>True: enabled; False: disabled</value>
        /// <returns>True: enabled; False: disabled</returns>
        public bool UseTxIqMapCorrection
        {
            get
            {
                // True only when the latch reads exactly 1. The setter writes 1 or 0 and leaves
                // the latch locked.
                return (ReadLatch("Source UseIQMapCalOffsetCorrection") == 1);
            }

            set
            {
                WriteLatch("Source UseIQMapCalOffsetCorrection", value ? 1 : 0);
            }
        }

        /// <summary>Tx RF gain calibration</summary>
        /// <value>True: enabled; False: disabled</value>
        /// <param name="value">True: enabled; False: disabled</param>
        /// <returns>True: enabled; False: disabled</returns>
        public bool UseTxRfGainCorrection
        {
            get
            {
                return (ReadLatch("Source UseRfGainCorrection") == 1);
            }

            set
            {
                WriteLatch("Source UseRfGainCorrection", value ? 1 : 0);
            }
        }

        /// <summary>Tx IF Comp Calibrations (If correction, Tir and RFR)</summary>
        /// <value>True: enabled; False: disabled</value>
        /// <param name="value">True: enabled; False: disabled</param>
        /// <returns>True: enabled; False: disabled</returns>
        /// <remarks>This is a combination of IfCal, Residual Error Correction, and RF response </remarks>
        public bool UseTxIfCompCorrection
        {
            get
            {
                // True only when all three latches read 1. Reading stops at the first latch that
                // is not 1.
                if ((ReadLatch("Source UseIfCorrection") == 1) && (ReadLatch("Source UseResidualErrorCorrection") == 1) && (ReadLatch("Source UseRfResponseCorrection") == 1))
                    return true;
                else
                    return false;
            }

            set
            {
                // All three correction latches are always written to the same state, so a mixed
                // state can only come from writing the latches directly.
                if (value)
                {
                    WriteLatch("Source UseIfCorrection", 1);
                    WriteLatch("Source UseResidualErrorCorrection", 1);
                    WriteLatch("Source UseRfResponseCorrection", 1);
                }
                else
                {
                    WriteLatch("Source UseIfCorrection", 0);
                    WriteLatch("Source UseResidualErrorCorrection", 0);
                    WriteLatch("Source UseRfResponseCorrection", 0);
                }
            }
        }
        public bool UseTxTemperatureCorrection
        {
            get
            {
                return (ReadLatch("Source UseTemperatureCorrection") == 1);
            }

            set
            {
                WriteLatch("Source UseTemperatureCorrection", value ? 1 : 0);
            }
        }
        /// <summary>Tx locks into Frequency Band</summary>
        /// <param name="HWBandNumber">Hardware band number</param>
        /// <param name="SWBandNumber">Software band number</param>

        public void LockTxFrequencyBand(int HWBandNumber, int SWBandNumber)
        {
            // The hardware band is written before the software band. Each write is followed by a
            // second completion wait after WriteLatch's own.
            WriteLatch("Source LockBand", HWBandNumber);
            OperationComplete();
            WriteLatch("Source LockSoftwareBand", SWBandNumber);
            OperationComplete();
        }

        public void UnlockTxFrequencyBand()
        {
            // UInt64.MaxValue picks the UInt64 overload, which sends the exact maximum. The double
            // overload would overflow on this value.
            WriteLatch("Source LockBand", UInt64.MaxValue);
            WriteLatch("Source LockSoftwareBand", UInt64.MaxValue);
        }

        public void UnlockRxFrequencyBand()
        {
            // The receiver has a single band latch, unlike the transmitter, which has two.
            WriteLatch("Receiver LockBand", UInt64.MaxValue);
        }
        /// <summary>Rx locks into Frequency Band</summary>
        /// <param name="bandNumber">BandNumber</param>

        public void LockRxFrequencyBand(int bandNumber)
        {
            WriteLatch("Receiver LockBand", bandNumber);
        }

        public double IqPowerSetting_mdB
        {
            // Goes through ReadLatch and the double WriteLatch, so a fractional setting is rounded
            // to an integer and a negative one throws OverflowException.
            get { return ReadLatch("Source IQDriveLevel_nmdB"); }
            set { WriteLatch("Source IQDriveLevel_nmdB", value); }
        }

        public string RfPathSettingRx
        {
            get { return curr_port; }
            set
            {
                // Maps a port name to receiver input commands and records the port in curr_port.
                // An unrecognized name throws before any command is sent.
                string halfStr;
                switch (value)
                {
                    case "RFIO4":
                    case "RFIO3":
                        // The half-duplex command uses the token HDUP, or HALF when FWRev contains
                        // either of the two listed revision strings.
                        halfStr = "HDUP";
                        if (this.FWRev.Contains("A.14.15.P02") || this.FWRev.Contains("A.14.99.P02"))
                            halfStr = "HALF";
                        WriteDevice("SENS:FEED:RF:PORT:INP RF");
                        WriteDevice("SENS:" + halfStr + ":PORT:INP " + value);
                        curr_port = value;
                        break;


                    case "LOOPBACK2":
                    case "LOOPBACK1":
                        // RF output is switched off and then on after the loopback change, and a
                        // measurement is started. curr_port is not updated here.
                        WriteDevice("SERV:RF:PATH:LOOP " + value);
                        this.Source.RFState = false;
                        this.Source.RFState = true;
                        this.Analyzer.InitiateMeasurement();
                        break;



                    case "2":
                    case "1":
                    case "3":
                    case "4":
                        // A bare digit is routed to RFIOn and recorded as such, e.g. "3" becomes
                        // RFIO3.
                        WriteDevice("SENS:FEED:RF:PORT:INP RFIO" + value);
                        curr_port = "RFIO" + value;
                        break;
                    case "RFIN":
                        WriteDevice("SENS:FEED:RF:PORT:INP RFIN");
                        // Records "RFIO" plus the name, so RFIN is stored as "RFIORFIN". RFFD and
                        // RFHD follow the same pattern.
                        curr_port = "RFIO" + value;
                        break;
                    case "RFFD":
                        // On revisions containing "B.14.0", receive RFFD goes to RFIO1 and RFHD to
                        // RFIO2, the reverse of the transmit mapping.
                        if(FWRev.Contains("B.14.0"))
                        {
                            WriteDevice("SENS:FEED:RF:PORT:INPut RFIO1");
                        }
                        else{
                            WriteDevice("SENS:FEED:RF:PORT:INP RFFD");
                        }
                            curr_port = "RFIO" + value;
                        break;
                    case "RFHD":
                        if (FWRev.Contains("B.14.0"))
                        {
                            WriteDevice("SENS:FEED:RF:PORT:INPut RFIO2");
                        }
                        else
                        {
                            WriteDevice("SENS:FEED:RF:PORT:INP RFHD");
                        }
                        curr_port = "RFIO" + value;
                        break;
                    default:
                        throw new Exception("Invalid Port selected");
                }
            }
        }
        public string RfPathSettingTx
        {
            get { return curr_port; }
            set
            {
                string halfStr;

                // Every successful case ends by starting an analyzer measurement and waiting for
                // it. An unknown value throws before any command, so no measurement starts.
                switch (value)
                {
                    case "RFIO4":
                    case "RFIO3":
                        halfStr = "HDUP";
                        if (this.FWRev.Contains("A.14.15.P02") || this.FWRev.Contains("A.14.99.P02"))
                            halfStr = "HALF";
                        // Loopback is turned off before any named or numbered output port is
                        // selected.
                        WriteDevice("SERV:RF:PATH:LOOP OFF");
                        WriteDevice("SENS:FEED:RF:PORT:OUTP RFOUT");
                        WriteDevice("SENS:" + halfStr + ":PORT:OUTP " + value);
                        curr_port = value;
                        break;

                    case "LOOPBACK2":
                    case "LOOPBACK1":
                        WriteDevice("SERV:RF:PATH:LOOP " + value);
                        this.Source.RFState = false;
                        this.Source.RFState = true;
                        break;


                    case "2":
                    case "1":
                    case "3":
                    case "4":
                        WriteDevice("SERV:RF:PATH:LOOP OFF");
                        WriteDevice("SENS:FEED:RF:PORT:OUTP RFIO" + value);
                        curr_port = "RFIO" + value;

                        break;

                    case "Latch Control HD1 LOPWR":

                        // Each WriteLatch leaves its latch locked, so this routing holds until
                        // those latches are unlocked, e.g. with UnlockLatch("ALL").
                        this.WriteLatch("Source RfControl-OutputChannel",7);
					    this.WriteLatch("Receiver RfioControl-SW21",0);
					    this.WriteLatch("Source RfioControl-SW22",1);
					
					    this.WriteLatch("Receiver RfioControl-SW31",0);
					    this.WriteLatch("Receiver RfioControl-RecRfio1PinEn",1);
                        this.WriteLatch("Source RfioControl-SrcRfio1HiPwrEn",0);
                        this.WriteLatch("Source RfioControl-SrcRfio1LoPwrEn",1);

					    this.WriteLatch("Receiver RfioControl-RecRfio2PinEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio2HiPwrEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio2LoPwrEn",0);
                        break;

                    case "Latch Control HD1 HIPWR":

				        // Only the six enable latches are written. The output-channel and switch
				        // latches keep whatever was last written, for example by the LOPWR case.
				        this.WriteLatch("Receiver RfioControl-RecRfio1PinEn",1);
                        this.WriteLatch("Source RfioControl-SrcRfio1HiPwrEn",1);
                        this.WriteLatch("Source RfioControl-SrcRfio1LoPwrEn",0);

					    this.WriteLatch("Receiver RfioControl-RecRfio2PinEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio2HiPwrEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio2LoPwrEn",0);
                        break;

                    case "Latch Control HD2 LOPWR":

					    this.WriteLatch("Source RfControl-OutputChannel",7);
					    this.WriteLatch("Receiver RfioControl-SW21",0);
					    this.WriteLatch("Source RfioControl-SW22",3);
					
					    this.WriteLatch("Receiver RfioControl-SW31",2);
					    this.WriteLatch("Receiver RfioControl-RecRfio1PinEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio1HiPwrEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio1LoPwrEn",0);

					    this.WriteLatch("Receiver RfioControl-RecRfio2PinEn",1);
					    this.WriteLatch("Source RfioControl-SrcRfio2HiPwrEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio2LoPwrEn",1);

                        break;

                    case "Latch Control HD2 HIPWR":
 
					    this.WriteLatch("Receiver RfioControl-RecRfio1PinEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio1HiPwrEn",0);
					    this.WriteLatch("Source RfioControl-SrcRfio1LoPwrEn",0);

					    this.WriteLatch("Receiver RfioControl-RecRfio2PinEn",1);
					    this.WriteLatch("Source RfioControl-SrcRfio2HiPwrEn",1);
					    this.WriteLatch("Source RfioControl-SrcRfio2LoPwrEn",0);


                        break;


                    case "OFF":
                        WriteDevice("SERV:RF:PATH:LOOP OFF");
                        // The recursive call selects RFIO1, turns loopback off and starts and
                        // awaits a measurement. After it returns, the outer call runs another
                        // measurement.
                        RfPathSettingTx = ("1");
                        curr_port = "RFIO1";
                        break;
                    case "LOOPBACK OFF":
                        WriteDevice("SERV:RF:PATH:LOOP OFF");
                        // Recursing with RFHD applies the firmware-specific port mapping. The
                        // recorded port ends up as "RFIORFHD".
                        RfPathSettingTx = ("RFHD");
                        curr_port = "RFIORFHD";

                        break;
                    case "RFOut":
                        WriteDevice("SENS:FEED:RF:PORT:OUTP RFOUT");
                        curr_port = "RFIO" + value;
                     
                        break;
                    case "RFFD":
                        // On revisions containing "B.14.0", transmit RFFD goes to RFIO2 and RFHD
                        // to RFIO1.
                        if (FWRev.Contains("B.14.0"))
                        {
                            WriteDevice("SENS:FEED:RF:PORT:OUTPut RFIO2");
                        }
                        else
                        {
                            WriteDevice("SENS:FEED:RF:PORT:OUTP RFFD");
                        }
                        curr_port = "RFIO" + value;
                      
                        break;
                    case "RFHD":
                        if (FWRev.Contains("B.14.0"))
                        {
                            WriteDevice("SENS:FEED:RF:PORT:OUTPut RFIO1");
                        }
                        else
                        {
                            WriteDevice("SENS:FEED:RF:PORT:OUTP RFHD");
                        }
                        curr_port = "RFIO" + value;
                       
                        break;
                    default:
                        throw new Exception("Invalid Port selected");
                }
                
                this.Analyzer.InitiateMeasurement();
                this.Analyzer.OperationComplete();
            }
        }

        public double AttenValue_dB(int attenLatchVal, M9430xAttenuator whichAtten)
        {
            // Converts a latch code to dB using each attenuator's step size. An attenuator not
            // listed returns 0.
            double atten = 0;
            switch (whichAtten)
            {
                case M9430xAttenuator.M9430xATTEN10:
                case M9430xAttenuator.M9430xATTEN7:
                case M9430xAttenuator.M9430xATTEN11:
                    // Half-dB steps, e.g. code 7 is 3.5 dB.
                    atten = attenLatchVal * 0.5;
                    break;
                case M9430xAttenuator.M9430xATTEN13:
                case M9430xAttenuator.M9430xATTEN16:
                case M9430xAttenuator.M9430xATTEN15:
                case M9430xAttenuator.M9430xATTEN14:
                case M9430xAttenuator.M9430xATTEN12:
                    atten = attenLatchVal;
                    break;
                case M9430xAttenuator.M9430xATTEN5:
                    atten = attenLatchVal * 2;
                    break;
                case M9430xAttenuator.M9430xATTEN4:
                    atten = attenLatchVal * 30;
                    break;
                case M9430xAttenuator.M9430xATTEN6:
                    // The high bits count 30 dB steps and the low four bits count 2 dB steps. For
                    // example, code 21 (0x15) gives 30 + 5*2 = 40 dB.
                    int coarse_dB = (attenLatchVal >>4) * 30;
                    int fine_dB = (attenLatchVal & 0xF) * 2;
                    atten = coarse_dB + fine_dB;
                    break;
                default:
                    break;
            }
            return atten;

		}
        public int AttenLatchVal(double attenVal, M9430xAttenuator whichAtten)
        {
            // The inverse of AttenValue_dB, truncating toward zero instead of rounding. An
            // attenuator not listed returns 0.
            int val = 0;
            switch (whichAtten)
            {
                case M9430xAttenuator.M9430xATTEN10:
                case M9430xAttenuator.M9430xATTEN7:
                case M9430xAttenuator.M9430xATTEN11:
                    val = (int)(attenVal * 2);
                    break;
                case M9430xAttenuator.M9430xATTEN13:
                case M9430xAttenuator.M9430xATTEN16:
                case M9430xAttenuator.M9430xATTEN15:
                case M9430xAttenuator.M9430xATTEN14:
                case M9430xAttenuator.M9430xATTEN12:
                    val = (int)attenVal;
                    break;
                case M9430xAttenuator.M9430xATTEN5:
                    // The cast applies before the division, so 7.9 dB becomes 7 / 2 = 3.
                    val = (int)attenVal / 2;
                    break;
                case M9430xAttenuator.M9430xATTEN4:
                    val = (int)(attenVal / 30);
                    break;
                case M9430xAttenuator.M9430xATTEN6:
                    int latchVal1;
                    // The coarse 30 dB step is used only above 30, so exactly 30 dB is encoded as
                    // 15 fine steps (code 15).
                    if (attenVal > 30)
                        latchVal1 = 1;
                    else
                        latchVal1 = 0;
                    // For example, 40 dB gives coarse 1 and fine (int)(10) / 2 = 5, so (1 << 4) |
                    // 5 = 21, which AttenValue_dB maps back to 40.
                    int latchVal2 = (int)(attenVal - (latchVal1 * 30)) / 2;
                    val = (latchVal1 << 4) | (latchVal2);
                    break;
                default:
                    break;
            }
            return val;
        }
        public bool RxFlatnessComp
        {
            get
            {
                // The latch value is rounded to an int, and any nonzero result reads as enabled.
                // The setter writes 1 or 0, leaving the latch locked.
                if (Convert.ToInt32(ReadLatch("Receiver UseRfCorrection")) == 0)
                    return false;
                else
                    return true;
            }
            set
            {
                if (value)
                    WriteLatch("Receiver UseRfCorrection", 1);
                else
                    WriteLatch("Receiver UseRfCorrection", 0);
            }
        }
        public bool RxIfSlopeComp
        {

            get
            {
                if (Convert.ToInt32(ReadLatch("UseIfSlopeCorrection")) == 0)
                    return false;
                else
                    return true;
            }
            set
            {
                if (value)
                    WriteLatch("UseIfSlopeCorrection", 1);
                else
                    WriteLatch("UseIfSlopeCorrection", 0);
            }


        }

        public bool RxBurstTriggerComp
        {
            get
            {
                if (Convert.ToInt32(ReadLatch("UseRfTriggerCorrection")) == 0)
                    return false;
                else
                    return true;
            }
            set
            {
                if (value)
                    WriteLatch("UseRfTriggerCorrection", 1);
                else
                    WriteLatch("UseRfTriggerCorrection", 0);
            }
        }
        public bool RxTempComp
        {
            get
            {
                if (Convert.ToInt32(ReadLatch("Receiver UseTemperatureCorrection")) == 0)
                    return false;
                else
                    return true;

            }
            set
            {
                if (value)
                    WriteLatch("Receiver UseTemperatureCorrection", 1);
                else
                    WriteLatch("Receiver UseTemperatureCorrection", 0);
            }
        }

        public bool FEGainStateAutoMode
        {
            get
            {
                // Only the exact reply "AUTO" counts as automatic. The setter sends AUTO or MAN.
                if (QueryDevice("SERV:PROD:POW:RF:FEND:GAIN:MODE?") == "AUTO")
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    WriteDevice("SERV:PROD:POW:RF:FEND:GAIN:MODE AUTO");
                else
                    WriteDevice("SERV:PROD:POW:RF:FEND:GAIN:MODE MAN");
            }
        }

        public string FEGainState
        {
            get
            {
                // Queries when nothing is cached, or when the analyzer attenuation is not -1 and
                // differs from the cached text. For example, cache "20" with attenuation 10
                // re-queries, and attenuation -1 returns the cached starred value.
                if (mFEGainState == "" || ((mAnalyzer.Attenuation != -1) && (mFEGainState != mAnalyzer.Attenuation.ToString())))
                    mFEGainState = QueryDevice("SERV:PROD:POW:RF:FEND:GAIN?");
                return mFEGainState;
            }
            set
            {
                // A starred value forces the gain path through the four latches. Its key must be
                // present in FEGainLatchSettings, otherwise the dictionary lookup throws
                // KeyNotFoundException.
                if (value.Contains("*"))	// require this to force the gain path to change for a given spectrum analyzer attenuation setting
                {
                    for (int i = 0; i < FEGainLatchNames.Count; i++)
                    {
                        // Each write leaves its latch locked, so the forced path holds until the
                        // unstarred branch unlocks it.
                        WriteLatch(FEGainLatchNames[i], FEGainLatchSettings[value][i]);
                    }
                    // -1 marks that latches, not an attenuation setting, control the gain path.
                    // Both the getter and the unstarred branch test for it.
                    mAnalyzer.Attenuation = -1;
                }
                else
                {
                    // Leaving forced mode first releases the four latches so that the attenuation
                    // setting takes effect.
                    if (mAnalyzer.Attenuation == -1)
                    {
                        foreach (string latch in FEGainLatchNames)
                        {
                            UnlockLatch(latch);
                        }
                    }
                    // Convert.ToInt32 uses the current culture and throws FormatException on
                    // non-numeric text. When leaving forced mode, the latches are already unlocked
                    // by that point.
                    mAnalyzer.Attenuation = Convert.ToInt32(value);
                }
                // The cache holds exactly the text given, starred or not.
                mFEGainState = value;
            }
        }

        public IDirectIO InstrumentDirectIO
        {
            get { return DirectIO; }
        }

        public string GenerateDateOfCalString()
        {
            // Builds local time as four-digit year, two-digit month and day, a dot, then the
            // two-digit hour, in the form yyyyMMdd.HH.
            string dateOfCal = "";

            dateOfCal += DateTime.Now.Year.ToString("D4");
            dateOfCal += DateTime.Now.Month.ToString("D2");
            dateOfCal += DateTime.Now.Day.ToString("D2");

            dateOfCal += ".";

            dateOfCal += DateTime.Now.Hour.ToString("D2");

            return dateOfCal;
        }

        public int RfioHwRev
        {
            get
            {
                // Parsed like BoardHwRev, from the second comma field of the RFIO card data. An
                // empty reply returns -999.
                string headerString = QueryDevice("SERV:CARD:DATA? 'RFIO'");
                if (String.IsNullOrEmpty(headerString))        // IO Failed
                    return -999;

                return int.Parse(headerString.Split(',')[1]);
            }
        }

        public void InitCalArray(int calfile)
        {
            WriteDevice("SERV:CAL:DEF " + calfile.ToString());
        }

        public void RunAlignmentPiece(string alignment)
        {
            // The name is wrapped in single quotes, and the call returns without waiting for
            // completion.
            WriteDevice("SERV:CAL:PIEC '" + alignment + "'");
        }

        public M9430xDutDriver(IDirectIO directIO)
            : base(directIO)
        {
            // The source and analyzer objects get this driver, and the Source and Analyzer
            // properties return these same instances for the driver's lifetime.
            mSource = new M9430xSource(this);
            mAnalyzer = new M9430xIqAnalyzer(this);
        }

        public override string ModelNumber
        {
            get
            {
                // Checks the header for either of two part strings and returns an error text
                // instead of throwing when neither is found.
                string headerString = QueryDevice(":SERV:CARD:DATA? 'RFIO'");
                if (headerString.Contains("M943063009"))
                    return "M9430A";
                else if (headerString.Contains("M943063058"))
                    return "M9431A";
                else
                    return "Error, no valid Model Number programmed in Module driver implementation";
            }
        }

        public IObtSource Source
        {
            get { return mSource; }
        }

        public IIqWaveformAnalyzer Analyzer
        {
            get { return mAnalyzer; }
        }

        
    }
}
