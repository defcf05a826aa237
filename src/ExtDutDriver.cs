/*
 * Drives an instrument by sending text commands through the base class's WriteDevice and
 * QueryDevice. It reads and writes named calibration latches and 64-bit latches, reads analog bus
 * nodes, reads and writes calibration arrays and stores them, and reads card headers and serial
 * numbers. The constructor creates the Source, Analyzer and Rfio helper objects, each given a
 * reference to this driver. State is kept between calls: the last abus node read, a reusable row
 * buffer, the last virtual-gain and gain-ratio values written, the option string and the serial
 * numbers. Five named calibration arrays are multiplied by 1000 when written and divided by 1000
 * when read, so callers see unscaled values.
 */
using System;
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.MeasurementDrivers.MBO;
using Agilent.Apa.MfgTools.MfgUtils;
using System.Globalization;

namespace Agilent.Etms.DutDrivers.MBO
{
    public class ExtDutDriver : DutBase, IObt
    {
       /// <summary>
       /// Created once in the constructor and exposed read-only through Source.
       /// </summary>
       private ExtSlug mSource;
       public ExtSlug Source
       {
           get { return mSource; }
       }

       private ExtXsa mAnalyzer;
       public ExtXsa Analyzer
       {
           get { return mAnalyzer; }
       } 

       private ExtSnoopy mRfio;
       public ExtSnoopy Rfio
       {
           get { return mRfio; }
       } 

        /// <summary>
        /// Name of the abus node used by the last ReadAbus call. It starts empty, so the first read
        /// of any non-empty node runs the extra selection query.
        /// </summary>
        private string mAbusNode = "";
        /// <summary>
        /// Receives GetCalRow replies. It grows to the longest row requested and never shrinks.
        /// </summary>
        List<double> m_buffer = new List<double>();
        private string mIQVirtualGain;
        private string mIQGainImbalance;
        /// <summary>
        /// An empty string means *OPT? has not been queried yet.
        /// </summary>
        private string mOptionString = "";
        /// <summary>
        /// Both serial numbers are set by SourceDetailsSet. CarrierSerialNumber stays null until
        /// SourceSerialNumber has been read.
        /// </summary>
        private string mCarrierSerialNum = null;
        private string mSourceSerialNum = null;

        public ExtDutDriver(IDirectIO directIO) : base(directIO)
        {
            mSource = new ExtSlug(this);
            mAnalyzer = new ExtXsa(this);
            mRfio = new ExtSnoopy(this);
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" is accepted and "1,5" is not. It then uses
        /// the double overload, so named latches get their own commands.
        /// </summary>
        public virtual void WriteLatch(string latchName, string value)
        {
            WriteLatch(latchName, Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Always uses the generic integer latch command, even for the latch names that the double
        /// overload handles with dedicated commands.
        /// </summary>
        public virtual void WriteLatch(string latchName, int value)
        {
            WriteDevice(String.Format("SERVice:CALibrate:SOURce:LATCh:WRITe:INTeger \"{0}\",{1}", latchName, value));
            OperationComplete();
        }

        public virtual void WriteLatch(string latchName, double value)
        {
            // Names must match exactly, including case and the space after "SRCC". Any other name
            // falls through to the generic integer write at the end.
            if (latchName == "SRCC ARB_I_DATA")
                WriteDevice("SERVice:CAL:SOURce:ARB:IDATa " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC ARB_Q_DATA")
                WriteDevice("SERVice:CAL:SOURce:ARB:QDATa " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC OFFSET_DAC_I")
                WriteDevice("SERVice:CAL:SOURce:IOFFset " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC OFFSET_DAC_Q")
                WriteDevice("SERVice:CAL:SOURce:QOFFset " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC FELDSPAR_GAIN_RATIO")
            {
                // The offsets are read before the imbalance write. Reading them afterwards would
                // capture the values the firmware has already changed, and the two recursive
                // writes below would then restore the wrong values.
                double iOffset = ReadLatch("SRCC OFFSET_DAC_I");
                double qOffset = ReadLatch("SRCC OFFSET_DAC_Q");

                // HANDLES ORIGINAL LATCH 
                WriteDevice("SERVice:CAL:SOURce:IMBalance " + value.ToString(CultureInfo.InvariantCulture));

                // GROUPED INVARIENT LATCHES ASSOCIATED WITH ORIGINAL
                WriteLatch("SRCC OFFSET_DAC_I", iOffset); // RESETTING - FIRMWARE CHANGED IOFFSET
                WriteLatch("SRCC OFFSET_DAC_Q", qOffset); // RESETTING - FIRMWARE CHANGED QOFFSET

                // Kept because ReadLatch answers this latch from the cache and never queries the
                // device.
                mIQGainImbalance = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else if (latchName == "SRCC IQ_I_GAIN_DAC")
                WriteDevice("SERVice:CAL:SOURce:DAC:IGAin " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC IQ_Q_GAIN_DAC")
                WriteDevice("SERVice:CAL:SOURce:DAC:QGAin " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC VIRTUAL_GAIN")
            {
                WriteDevice("SERVice:CAL:SOURce:VGAin " + value.ToString(CultureInfo.InvariantCulture));
                // Cached for the same reason: ReadLatch returns mIQVirtualGain for this latch.
                mIQVirtualGain = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else if (latchName == "SRCC FELDSPAR_I_GAIN")
                WriteDevice("SERVice:CAL:SOURce:FELDspar:IGAin " + value.ToString(CultureInfo.InvariantCulture));
            else if (latchName == "SRCC FELDSPAR_Q_GAIN")
                WriteDevice("SERVice:CAL:SOURce:FELDspar:QGAin " + value.ToString(CultureInfo.InvariantCulture));
            else
            {
                // The cast truncates toward zero, so 3.7 is written as 3 and -2.9 as -2.
                WriteDevice(String.Format("SERVice:CALibrate:SOURce:LATCh:WRITe:INTeger \"{0}\",{1}", latchName, (int)value));
            }
               
            // Runs once after whichever branch was taken. The gain-ratio branch also triggers one
            // extra wait inside each of its two recursive writes.
            OperationComplete();
        }


//------------------------------------------------------------------
        public virtual double ReadLatch(string latchName)
        {
            string response = "";

            // Uses the same latch names as WriteLatch. The two cached latches are never queried
            // from the device.
            if( latchName == "SRCC ARB_I_DATA")
                response = QueryDevice("SERVice:CAL:SOURce:ARB:IDATa?");
            else if( latchName == "SRCC ARB_Q_DATA")
                response = QueryDevice("SERVice:CAL:SOURce:ARB:QDATa?");
            else if( latchName == "SRCC OFFSET_DAC_I")
                response = QueryDevice("SERVice:CAL:SOURce:IOFFset?");
            else if( latchName == "SRCC OFFSET_DAC_Q")
                response = QueryDevice("SERVice:CAL:SOURce:QOFFset?");
            else if (latchName == "SRCC FELDSPAR_GAIN_RATIO")
                response = mIQGainImbalance;
            else if (latchName == "SRCC VIRTUAL_GAIN")
                response = mIQVirtualGain;
            else if (latchName == "SRCC IQ_I_GAIN_DAC")
                response = QueryDevice("SERVice:CAL:SOURce:DAC:IGAin?");
            else if (latchName == "SRCC IQ_Q_GAIN_DAC")
                response = QueryDevice("SERVice:CAL:SOURce:DAC:QGAin?");
            else if (latchName == "SRCC FELDSPAR_I_GAIN")
                response = QueryDevice("SERVice:CAL:SOURce:FELDspar:IGAin?");
            else if (latchName == "SRCC FELDSPAR_Q_GAIN")
                response = QueryDevice("SERVice:CAL:SOURce:FELDspar:QGAin?");
            else
            {
                // Generic query for any latch that has no dedicated command.
                string commandString = String.Format("SERVice:CALibrate:SOURce:LATCh? \"{0}\"", latchName);
                response = QueryDevice(commandString);
            }

            // A query reply that is not numeric makes this conversion throw.
            return Convert.ToDouble(response, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Write a 64 bit latch
        /// </summary>
        public virtual void Write64bitLatch(string latch, ulong value)
        {
            // The latch is selected first; the value command that follows carries no latch name.
            WriteDevice("SERV:LATCH:SEL \"" + latch + "\"");
            // Formats the value as uppercase hex padded to 16 digits. For example, 255 becomes
            // "FF" and then "#H00000000000000FF".
            string valueAsHex = value.ToString("X");

            string hexLiteral = "#H" + valueAsHex.PadLeft(16, '0');
            string stringToWrite = "SERV:LATCH:VAL " + hexLiteral;

            WriteDevice(stringToWrite);
        }

        /// <summary>
        /// Lock, unlock and state query each begin by selecting the latch, because the LOCK
        /// commands carry no latch name.
        /// </summary>
        public virtual void LockLatch(string latchName)
        {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            WriteDevice("SERV:PROD:LATC:LOCK 1");
        }

        public virtual void UnlockLatch(string latchName)
        {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            WriteDevice("SERV:PROD:LATC:LOCK 0");
        }
        public virtual bool LockLatchState(string latchName)
        {
            WriteDevice(string.Format("serv:prod:latch:select \"{0}\"", latchName));
            // Only a reply of exactly "1" counts as locked. Any other text gives false.
            return this.QueryDevice("SERV:PROD:LATC:LOCK?")== "1";
        }
        public virtual double ReadAbus(string abusName, int numSamples, double period, double delayMs)
        {
            double rval = -999;
            // Minimum wait, in milliseconds, after switching to a different node.
            int busOpMs = 10;

            string results;

            // On a node change, a one-sample query with period 0 switches the node first. The wait
            // is then max((int)delayMs, 10), so 2.5 ms waits 10 ms and 50 ms waits 50 ms. On the
            // same node the wait is just delayMs truncated to an int.
            if (abusName != mAbusNode)
            {
                results = QueryDevice(String.Format("SERVice:CALibrate:SOURce:ABUS? \"{0}\",{1},{2},1", abusName, 1, 0));
                MiscUtils.sleep(Math.Max((int)delayMs, busOpMs));
            }
            else
            {
                MiscUtils.sleep((int)delayMs);
            }
            // The invariant culture keeps a decimal point in the period value, for example 0.5
            // rather than 0,5.
            results = QueryDevice(String.Format(CultureInfo.InvariantCulture, "SERVice:CALibrate:SOURce:ABUS? \"{0}\",{1},{2},1", abusName, numSamples, period));
            // The node is recorded before parsing, so a failed parse still counts as a selection.
            mAbusNode = abusName;
            try
            {
                // If parsing fails, the -999 sentinel is returned.
                rval = double.Parse(results, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Logged at the "always" level; the caller receives -999.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.always, String.Format("Error: DUT returned {0} from Abus read.  The test was really hoping for a double!", results));
            }
            return rval;
        }

        public void CalAbusNode(string abusNode, int numAverage, int period)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void ZeroAbusNode()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The array name is inserted with String.Format, so any T works through its ToString. The
        /// value is written exactly as given, without the ×1000 scaling that WriteCalRow applies.
        /// </summary>
        public virtual void WriteCal<T>(T calArrayName, int index, double value)
        {
            int retryCount = 0;
            // The loop tries up to 10 times with a 1 s pause between attempts. The tenth failure
            // is thrown.
            while (retryCount < 10)
            {
                try
                {
                    WriteDevice(String.Format(CultureInfo.InvariantCulture, "SERVice:CALibrate:SOURce:CAL:WRITe \"{0}\",{1},{2}", calArrayName, index, value));
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount >= 10)
                        throw ex;

                    //adding logging.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.low, String.Format("Error writing {0} row at {1}.\nAttempt {2} of 10", calArrayName, index, retryCount));
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                // Reached only when the write succeeded without throwing.
                break;
            }
        }

        public virtual void WriteCalArray(string calArrayName, List<double> calArray)
        {
            // A one-dimensional array is written as a single row starting at index 0.
            WriteCalRow(calArrayName, 0, calArray);
        }

        public virtual void WriteCalArray(string calArrayName, List<List<double>> calArray)
        {
            // Row i starts at i times the length of row i. For example, with rows of 5 values, row
            // 2 starts at index 10.
            for (int i = 0; i < calArray.Count; i++)
            {
                // Write the arrays one at a time to avoid errors due to large data volume
                WriteCalRow(calArrayName, (i * (calArray[i].Count)), calArray[i]);
            }
        }

        public virtual void InitAndWriteCalArray(string calArrayName, List<double> calArray, double value)
        {
            for (int i = 0; i < calArray.Count; i++)
            {
                // Only the count of calArray is used; every index from 0 to Count-1 receives the
                // same value.
                WriteCal<String>(calArrayName, i, value);
            }
        }

        public virtual double ReadCal<T>(T calArrayName, int index)
        {
            // Reads one element with no ×1000 scaling. A non-numeric reply makes double.Parse
            // throw.
            string results = QueryDevice(String.Format("SERVice:CALibrate:SOURce:CAL? \"{0}\",{1}", calArrayName, index.ToString()));
            return double.Parse(results, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Queries the size first, then fetches the whole array in one row read, so the ×1000
        /// scaling rules of GetCalRow apply.
        /// </summary>
        public virtual List<double> GetCalArray(string calArrayName)
        {
            // GET CAL ROWS FOR EFFICIENCY
            return GetCalRow(calArrayName, 0, this.GetCalArraySize<String>(calArrayName) );
        }

        public virtual List<List<double>> GetTwoDimCalArray(string calArrayName)
        {
            List<List<double>> calArrayValues = new List<List<double>>();
            // The row length is the size of SRC_FREQUENCY_INDEX, and the row count uses integer
            // division. For example, 120 elements with 40 frequencies gives 3 rows starting at 0,
            // 40 and 80. A frequency size of 0 throws DivideByZeroException.
            int freq_len = GetCalArraySize<String>("SRC_FREQUENCY_INDEX");
            int pow_len = GetCalArraySize<String>(calArrayName) / freq_len;

            // GET CAL ROWS FOR EFFICIENCY
            for (int i = 0; i < pow_len; i++)
            {
                calArrayValues.Add(this.GetCalRow(calArrayName, i * freq_len, freq_len));
            }            

            return calArrayValues;
        }

        public virtual List<double> GetCalRow(string calArrayName, int start, int length)
        {
            List<double> rval = new List<double>();

            // Reading a row can take a long time, so the timeout is raised for this one query.
            int originalTimeout = TimeOut_ms;
            // Timeout in milliseconds; the caller's value is put back in the finally block.
            TimeOut_ms = 50000;
            // The buffer is grown to at least length before it is passed by ref. Entries beyond
            // the reply are left as they were.
            int i = m_buffer.Count;
            for (; i < length; i++)
            {
                m_buffer.Add(0);
            }
            
            try
            {
                QueryDevice(String.Format("SERVice:CALibrate:SOURce:CAL:ROW? \"{0}\",{1},{2}",
                    calArrayName, start, length), ref m_buffer);
            }
            finally
            {
                // Restored even when the query throws, so later commands keep the caller's
                // timeout.
                TimeOut_ms = originalTimeout;
            }
            // Only the first length entries are used, even if the buffer is larger from an earlier
            // call.
            for (i = 0; i < length; i++)
            {
                double value = m_buffer[i];

                // These arrays are stored on the instrument multiplied by 1000 and are scaled back
                // here.
                if (calArrayName == "SRC_ATTEN_FLATNESS")
                {
                    // For example, a stored 12500 is returned as 12.5. All three branches divide
                    // by 1000, matching the multiplier in WriteCalRow.
                    value /= 1000;
                }
                else if (calArrayName == "SRC_NOM_VERNIER_POWER")
                {
                    value /= 1000;
                }
                else if ((calArrayName == "SRC_FREQUENCY_INDEX") || (calArrayName == "SRC_IQ_FREQUENCY_INDEX") || (calArrayName == "SRC_DETECTOR_POWER"))
                {
                    value /= 1000;
                }

                rval.Add(value);
            }

            return rval;
        }


        public virtual int GetCalArraySize<T>(T calArrayName)
        {
            string commandString = string.Format("SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"{0}\"", calArrayName);
            string results = QueryDevice(commandString);

            // Uses the current culture; a reply that is not an integer throws.
            return int.Parse(results);
        }

        public virtual void StoreCalToEeprom()
        {
            WriteDevice("SERVice:CALibrate:SOURce:WRITe:EEPRom:CAL");
        }

        public virtual void StoreCal<T>(T calArrayName)
        {
            // "ALL" maps to the store index -1. Any other name is sent unquoted, unlike the quoted
            // names in the other cal commands.
            if (Convert.ToString(calArrayName) == "ALL")
                WriteDevice("SERVice:CALibrate:STORe -1");
            else
                WriteDevice(string.Format("SERV:CAL:STOR {0}", calArrayName));
        }

        public virtual void RestoreCalArray<T>(T calArrayName)
        {
            // Sends the same command whatever name is passed.
            WriteDevice("SERVice:CALibrate:SOURce:CAL:ARRay:RESTore");
        }

        public virtual void RefreshCals()
        {
            WriteDevice("SERVice:CALibrate:SOURce:CAL:REFResh");
        }

        public virtual void ClearCalOverride()
        {
            WriteDevice("SERV:CAL:SOUR:CAL:OVER:CLE");
        }

        public virtual void SetCalArraySize(string calArrayName, int numerOfElements)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual void FlushCal()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool OptionPresent(string optionName)
        {
            // The first call queries *OPT? and later calls reuse the reply; an empty reply is
            // queried again on the next call. The match is a substring test, so a short name can
            // match inside a longer option.
            if (mOptionString == "")
                mOptionString = QueryDevice("*OPT?");
            return mOptionString.Contains(optionName);
        }

        public virtual string ReadCardHeader(int bus, int slot, int sub)
        {
            // The card address is sent as bus,slot,sub, for example "SERV:CARD? 0,3,0".
            string commandString = "SERV:CARD? " + bus.ToString() + "," + slot.ToString() + "," + sub.ToString();

            return QueryDevice(commandString);
        }

        public virtual void WriteCardHeader(int bus, int slot, int sub, string header)
        {
            string slotNum = bus.ToString() + "," + slot.ToString() + "," + sub.ToString();
            // The header text is wrapped in single quotes.
            string commandString = "SERV:CARD " + slotNum + ", '" + header + "'";

            WriteDevice(commandString);
        }

        public string CarrierSerialNumber
        {
            get { return mCarrierSerialNum; }
        }

        public string SourceSerialNumber
        {
            // Every read rescans the card headers: 7 slots, then 9 sub-slots, then 2 more header
            // reads.
            get { SourceDetailsSet(); return mSourceSerialNum; }
        }

        public string RfPathSetting
        {
            // Both accessors pass straight to the device without caching.
            get { return this.QueryDevice("SENS:FEED:RF:PORT:OUTP?"); }
            set { this.WriteDevice("SENS:FEED:RF:PORT:OUTP " + value);  }
        }

        public IDirectIO InstrumentDirectIO
        {
            get { return DirectIO; }
        }
 //-------------------------- Private stuff ----------------------------------

        #region PrivateHelperMethods

 

        void WriteCalRow(string calArrayName, int startIndex, List<double> calArrayRow)
        {
            // Uses the same five array names that GetCalRow divides by 1000, so values written
            // here read back unchanged.
            double multiplier = 1;

            if ( calArrayName == "SRC_ATTEN_FLATNESS"
                || calArrayName == "SRC_NOM_VERNIER_POWER"
                || calArrayName == "SRC_FREQUENCY_INDEX"
                || calArrayName == "SRC_IQ_FREQUENCY_INDEX"
                || calArrayName == "SRC_DETECTOR_POWER")
                {
                    multiplier = 1000;
                }

                // Builds a list with a leading comma. For example, [1.5, 2] for
                // SRC_FREQUENCY_INDEX becomes ",1500,2000", and the command ends with
                // "\"SRC_FREQUENCY_INDEX\",0,1500,2000".
                string calArray = "";
                foreach ( double d in calArrayRow)
                {
                    calArray += "," + (d * multiplier).ToString(CultureInfo.InvariantCulture);
                }
 
              
                int retryCount = 0;
                // Up to 10 attempts with a 1 s pause between them, and the tenth failure is
                // thrown. OperationComplete is inside the try, so its failures are retried too.
                while (retryCount < 10)
                {
                    try
                    {
                        WriteDevice(String.Format("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"{0}\",{1}{2}",
                            calArrayName, startIndex, calArray));
                        OperationComplete();
                    }
                    catch (Exception ex)
                    {
                        retryCount++;

                        if (retryCount >= 10)
                            throw ex;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.high, String.Format("Error writing {0} row at {1}.\nAttempt {2} of 10", 
                            calArrayName, 
                            startIndex, 
                            retryCount));
                        System.Threading.Thread.Sleep(1000);

                        continue;
                    }
                    break;
                }
                // Logs the full row only after a successful write.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.high, "WRITE:ROW " + calArrayName + " " + calArray);            
        }

        /// <summary>
        /// Finds the last slot 0–6 on bus 0 whose sub-slot 0 header contains "SOURCE CARRIER". It
        /// then finds the last sub-slot 0–8 of that slot whose header contains "SOURCE". Both
        /// checks are case-insensitive through ToUpper. Each serial number is the fourth
        /// comma-separated field of its header. The combined headers are returned, but
        /// SourceSerialNumber ignores that return value.
        /// </summary>
        string SourceDetailsSet()
        {
            String card;
            int sourceindex = -1;
            int sourceCarrierIndex = -1;

            for (int i = 0; i < 7; i++)
            {
                card = ReadCardHeader(0, i, 0);
                if (card.ToUpper().Contains("SOURCE CARRIER"))
                {
                    sourceCarrierIndex = i;
                }
            }

            for (int i = 0; i < 9; i++)
            {
                card = ReadCardHeader(0, sourceCarrierIndex, i);
                if (card.ToUpper().Contains("SOURCE"))
                {
                    sourceindex = i;
                }
            }
            string carrierHeader = ReadCardHeader(0, sourceCarrierIndex, 0);
            string slugHeader = ReadCardHeader(0, sourceCarrierIndex, sourceindex);
            mSourceSerialNum = slugHeader.Split(',')[3];
            mCarrierSerialNum = carrierHeader.Split(',')[3];
            card = slugHeader + "\n" + carrierHeader;
            return card;
        }

        #endregion
    }
}
