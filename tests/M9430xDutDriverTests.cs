using System;
using System.Collections.Generic;
using Agilent.Etms.DutDrivers.MBO;
using Xunit;

public class M9430xDutDriverTests : StandInTests
{
    readonly M9430xDutDriver driver;

    public M9430xDutDriverTests()
    {
        driver = new M9430xDutDriver(io);
    }

    static string[] Latch(string name, string value)
    {
        return new[] { "serv:prod:latch:select \"" + name + "\"", "SERV:PROD:LATC:LOCK 0", "SERV:PROD:LATC:VAL " + value, "SERV:PROD:LATC:LOCK 1", "*OPC?" };
    }

    static string[] Lines(params string[][] groups)
    {
        var lines = new List<string>();
        foreach (var group in groups)
            lines.AddRange(group);
        return lines.ToArray();
    }

    [Fact]
    public void M1_WriteLatchSelectsUnlocksWritesLocksAndReadsBack()
    {
        // The text "2.6" goes out as 3, and UInt64.MaxValue goes out in full as
        // 18446744073709551615. The read then queries the latch and parses the scripted "3".
        driver.WriteLatch("Source X", "2.6");
        driver.WriteLatch("Source X", UInt64.MaxValue);
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source X\""] = "3";
        Assert.Equal(3, driver.ReadLatch("Source X"));
        AssertSent(Lines(Latch("Source X", "3"), Latch("Source X", "18446744073709551615"), new[] { "SERVice:CALibrate:SOURce:LATCh? \"Source X\"" }));
    }

    [Fact]
    public void M2_LatchLocksAndUnlockAllResetsTheTransceiver()
    {
        driver.LockLatch("L");
        Assert.True(driver.LockLatchState("L"));
        driver.UnlockLatch("L");
        AssertSent("serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK 1", "serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK?",
            "serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK 0");

        // "all" sends the unlock-all command and then writes 1 to the transceiver reset latch
        // through the full latch sequence.
        driver.UnlockLatch("all");
        AssertSent(Lines(new[] { "serv:prod:latch:unlock:all" }, Latch("Source ResetTransceiver", "1")));
    }

    [Fact]
    public void M3_ReadAbusFeedsANewNodeOnlyAndGivesMinus999OnABadReply()
    {
        // The first read of a node sends FEED before the read query, and later reads of the same
        // node send only the query.
        io.Replies["serv:abus:read?"] = "2.5";
        Assert.Equal(2.5, driver.ReadAbus("N", 1, 0, 0));
        AssertSent("SERV:ABUS:FEED \"N\"", "serv:abus:read?");

        UnderDecimalComma(() => Assert.Equal(2.5, driver.ReadAbus("N", 1, 0, 0)));
        AssertSent("serv:abus:read?");

        // An empty reply gives -999.
        io.Replies["serv:abus:read?"] = "";
        Assert.Equal(-999, driver.ReadAbus("N", 1, 0, 0));
        AssertSent("serv:abus:read?");

        // InitializeAbus forgets the current node, so the next read feeds it again.
        driver.InitializeAbus();
        driver.ReadAbus("N", 1, 0, 0);
        AssertSent("SERV:ABUS:FEED \"N\"", "serv:abus:read?");
    }

    [Fact]
    public void M4_SingleCalValuesByIdAndByNameWithScaledNamesTimes1000()
    {
        // Integer ids use SERV:CAL, and names use the SOURCE:CAL form. Source_IQ_BOOST is scaled
        // by 1000 and rounded to a whole number: 1.2346 becomes 1234.6 and then 1235, and reading
        // 1235 gives 1.235. "Other" is sent as is.
        driver.WriteCal(5, 1, 2.5);
        driver.WriteCal("Source_IQ_BOOST", 0, 1.2346);
        driver.WriteCal("Other", 0, 1.5);
        io.Replies["SERV:CAL? 5,1"] = "2.5";
        io.Replies["SERV:CAL:SOURCE:CAL? \"Source_IQ_BOOST\",0"] = "1235";
        Assert.Equal(2.5, driver.ReadCal(5, 1));
        Assert.Equal(1.235, driver.ReadCal("Source_IQ_BOOST", 0));
        AssertSent("SERV:CAL 5,1,2.5", "SERV:CAL:SOURCE:CAL:WRITE \"Source_IQ_BOOST\",0,1235", "SERV:CAL:SOURCE:CAL:WRITE \"Other\",0,1.5",
            "SERV:CAL? 5,1", "SERV:CAL:SOURCE:CAL? \"Source_IQ_BOOST\",0");

        UnderDecimalComma(() => { driver.WriteCal(5, 1, 2.5); driver.WriteCal("Other", 0, 1.5); Assert.Equal(2.5, driver.ReadCal(5, 1)); });
        AssertSent("SERV:CAL 5,1,2.5", "SERV:CAL:SOURCE:CAL:WRITE \"Other\",0,1.5", "SERV:CAL? 5,1");
    }

    [Fact]
    public void WriteCal_OtherTypeThrowsBeforeAnythingIsSent()
    {
        // An id that is a double is neither an int nor a string, and it throws before any line is
        // sent.
        Assert.Throws<Exception>(() => driver.WriteCal(1.0, 0, 1));
        Assert.Empty(io.Sent);
    }

    [Fact]
    public void M5_CalArraysWrittenRoundedAndScaled()
    {
        // 0.2504 times 1000 is 250.4, which goes out as 250. Writing Source_IQ_BOOST is also
        // followed by a STOR of that array and *OPC?.
        driver.WriteCalArray("Source_IQ_BOOST", new List<double> { 0.2504, 2 });
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"Source_IQ_BOOST\",0,250,2000", "*OPC?",
            "SERV:CAL:SOURCE:CAL:STOR \"Source_IQ_BOOST\"", "*OPC?");

        // Two-dimensional rows start at 0 and 2. An int id is written value by value with no
        // *OPC?. The one-dimensional InitAndWriteCalArray sends a row of the fill value per
        // element, so one entry gives "0.5". The two-dimensional form sends rows at 0 and 1, each
        // holding 3.
        driver.WriteCalArray("ARR", new List<List<double>> { new List<double> { 1, 2 }, new List<double> { 3, 4 } });
        driver.WriteCalArray(7, new List<double> { 1.5, 2 });
        driver.InitAndWriteCalArray("ARR", new List<double> { 9 }, 0.5);
        driver.InitAndWriteCalArray("ARR", new List<List<double>> { new List<double> { 9 }, new List<double> { 9 } }, 3);
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",0,1,2", "*OPC?", "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",2,3,4", "*OPC?",
            "SERV:CAL 7,0,1.5", "SERV:CAL 7,1,2", "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",0,0.5", "*OPC?",
            "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",0,3", "*OPC?", "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",1,3", "*OPC?");

        UnderDecimalComma(() => driver.InitAndWriteCalArray("ARR", new List<double> { 9, 9 }, 0.5));
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",0,0.5,0.5", "*OPC?");
    }

    [Fact]
    public void FrequencyIndexRowsBelowTwiceTheRowLengthAreUnscaledInWriteAndRead()
    {
        // Rows of Source_SRC_FREQUENCY_INDEX that start below 4, twice the row length of 2, stay
        // unscaled; the row at 4 is scaled (5 to 5000).
        var rows = new List<List<double>> { new List<double> { 1, 2 }, new List<double> { 3, 4 }, new List<double> { 5, 6 } };
        driver.WriteCalArray("Source_SRC_FREQUENCY_INDEX", rows);
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"Source_SRC_FREQUENCY_INDEX\",0,1,2", "*OPC?",
            "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"Source_SRC_FREQUENCY_INDEX\",2,3,4", "*OPC?",
            "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"Source_SRC_FREQUENCY_INDEX\",4,5000,6000", "*OPC?");

        // Reading uses the same rule, so the row at 2 returns 3,4 as is and the row at 4 turns
        // 5000,6000 back into 5,6.
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"Source_SRC_FREQUENCY_INDEX\",2,2"] = "3,4";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"Source_SRC_FREQUENCY_INDEX\",4,2"] = "5000,6000";
        Assert.Equal(rows[1], driver.GetCalRow("Source_SRC_FREQUENCY_INDEX", 2, 2));
        Assert.Equal(rows[2], driver.GetCalRow("Source_SRC_FREQUENCY_INDEX", 4, 2));
    }

    [Fact]
    public void M6_CalArraysReadWithRowsAThirdOfTheFrequencyIndex()
    {
        // Row length is a third of the frequency index size, 6 / 3 = 2, so a Source_IQ_BOOST size
        // of 4 gives rows at 0 and 2, each divided by 1000. ARR is one unscaled row of size 2. An
        // int id uses the plain ARRay:SIZE? form.
        io.Replies["SERVice:CALibrate:ARRay:SIZE? 3"] = "12";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"Source_SRC_FREQUENCY_INDEX\""] = "6";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"Source_IQ_BOOST\""] = "4";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"Source_IQ_BOOST\",0,2"] = "1000,1500";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"Source_IQ_BOOST\",2,2"] = "-250,0";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"ARR\""] = "2";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"ARR\",0,2"] = "7,8";

        Assert.Equal(12, driver.GetCalArraySize(3));
        var table = driver.GetTwoDimCalArray("Source_IQ_BOOST");
        Assert.Equal(2, table.Count);
        Assert.Equal(new List<double> { 1, 1.5 }, table[0]);
        Assert.Equal(new List<double> { -0.25, 0 }, table[1]);
        Assert.Equal(new List<double> { 7, 8 }, driver.GetCalArray("ARR"));
    }

    [Fact]
    public void M7_CalStorageCommands()
    {
        // StoreTxCalArrays stores two named arrays, each followed by *OPC?. Restoring by int sends
        // SERV:CAL:INIT with the id in quotes, and restoring by name uses ARRay:RESTore.
        // RefreshCals sends CAL:DATA:DEF and then *OPC?.
        driver.StoreCal(3);
        driver.StoreTxCalArrays();
        driver.RestoreCalArray(3);
        driver.RestoreCalArray("ARR");
        driver.RefreshCals();
        driver.InitCalArray(4);
        driver.RunAlignmentPiece("Piece");
        AssertSent("SERV:CAL:STOR 3", "*OPC?", "SERV:CAL:SOURCE:CAL:STOR \"Source_LOOPBACK_MEASUREMENTS\"", "*OPC?",
            "SERV:CAL:SOURCE:CAL:STOR \"Source_PORT_HD1_SWITCHPOINT\"", "*OPC?", "SERV:CAL:INIT \"3\"",
            "SERVice:CALibrate:ARRay:RESTore \"ARR\"", "CAL:DATA:DEF", "*OPC?", "SERV:CAL:DEF 4", "SERV:CAL:PIEC 'Piece'");
        Assert.Equal(2000, io.Timeout_ms);
    }

    [Fact]
    public void StoreCal_AllIsRefused()
    {
        // "ALL" is refused with an exception before anything is sent.
        Assert.Throws<Exception>(() => driver.StoreCal("ALL"));
        Assert.Empty(io.Sent);
    }

    [Fact]
    public void M8_OptionsQueriedOnceThenCached()
    {
        // One *OPT? serves both lookups, so the reply is kept after the first call.
        io.Replies["*OPT?"] = "B10,P20";
        Assert.True(driver.OptionPresent("B10"));
        Assert.False(driver.OptionPresent("X99"));
        AssertSent("*OPT?");
    }

    [Fact]
    public void M9_ModelNumberHeaderAndRevisions()
    {
        // The two card data replies differ so that each member shows which form it reads.
        // ModelNumber uses the colon form and turns its third field into "M9431A". RfioHwRev takes
        // the second field of the form without the colon, 4, and BoardHwRev takes the second field
        // of the card header, 3.
        io.Replies[":SERV:CARD:DATA? 'RFIO'"] = "RFIO,2,M943063058,SN1";
        io.Replies["SERV:CARD:DATA? 'RFIO'"] = "RFIO,4,M943063058,SN1";
        io.Replies["SERV:CARD? 0,0,1"] = "BOARD,3,X";
        Assert.Equal("M9431A", driver.ModelNumber);
        Assert.Equal("BOARD,3,X", driver.GetHeaderInfo(1));
        Assert.Equal(3, driver.BoardHwRev(1));
        Assert.Equal(4, driver.RfioHwRev);
    }

    [Fact]
    public void ModelNumberAndRevisions_UnknownModuleAndEmptyReplies()
    {
        // An unknown module code gives text starting with "Error" instead of throwing, and
        // revisions with no reply give -999.
        io.Replies[":SERV:CARD:DATA? 'RFIO'"] = "RFIO,2,M943099999,SN1";
        Assert.StartsWith("Error", driver.ModelNumber);
        Assert.Equal(-999, driver.BoardHwRev(1));
        Assert.Equal(-999, driver.RfioHwRev);
    }

    [Fact]
    public void M10_TransmitCorrectionLatches()
    {
        // Each setter writes 0 or 1. UseTxIfCompCorrection sets three latches: IF, residual error
        // and RF response.
        driver.UseTxIqMapCorrection = true;
        driver.UseTxRfGainCorrection = false;
        driver.UseTxIfCompCorrection = true;
        driver.UseTxTemperatureCorrection = true;
        AssertSent(Lines(Latch("Source UseIQMapCalOffsetCorrection", "1"), Latch("Source UseRfGainCorrection", "0"),
            Latch("Source UseIfCorrection", "1"), Latch("Source UseResidualErrorCorrection", "1"), Latch("Source UseRfResponseCorrection", "1"),
            Latch("Source UseTemperatureCorrection", "1")));

        // The RF response latch reads 0 here, so UseTxIfCompCorrection comes back false although
        // the other two of its latches read 1.
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source UseIQMapCalOffsetCorrection\""] = "1";
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source UseIfCorrection\""] = "1";
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source UseResidualErrorCorrection\""] = "1";
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source UseRfResponseCorrection\""] = "0";
        Assert.True(driver.UseTxIqMapCorrection);
        Assert.False(driver.UseTxIfCompCorrection);
    }

    [Fact]
    public void M11_ReceiveCorrectionsReadAnyNonzeroAsEnabled()
    {
        // Receive correction setters write 0 or 1 to their own latches, two of which have no
        // Receiver prefix.
        driver.RxFlatnessComp = true;
        driver.RxIfSlopeComp = false;
        driver.RxBurstTriggerComp = true;
        driver.RxTempComp = false;
        AssertSent(Lines(Latch("Receiver UseRfCorrection", "1"), Latch("UseIfSlopeCorrection", "0"),
            Latch("UseRfTriggerCorrection", "1"), Latch("Receiver UseTemperatureCorrection", "0")));

        // A reply of 2 reads as enabled, since any nonzero value counts.
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Receiver UseRfCorrection\""] = "2";
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"UseIfSlopeCorrection\""] = "0";
        Assert.True(driver.RxFlatnessComp);
        Assert.False(driver.RxIfSlopeComp);
    }

    [Fact]
    public void M12_BandLocks()
    {
        // Locking a transmit band writes LockBand and then LockSoftwareBand, each followed by an
        // extra *OPC?. Unlocking writes UInt64.MaxValue to both. The receive side uses only
        // LockBand.
        driver.LockTxFrequencyBand(3, 4);
        driver.UnlockTxFrequencyBand();
        driver.LockRxFrequencyBand(5);
        driver.UnlockRxFrequencyBand();
        AssertSent(Lines(Latch("Source LockBand", "3"), new[] { "*OPC?" }, Latch("Source LockSoftwareBand", "4"), new[] { "*OPC?" },
            Latch("Source LockBand", "18446744073709551615"), Latch("Source LockSoftwareBand", "18446744073709551615"),
            Latch("Receiver LockBand", "5"), Latch("Receiver LockBand", "18446744073709551615")));
    }

    [Fact]
    public void M13_IqDriveLevel()
    {
        // The value goes to the latch unchanged, and the getter queries the latch back.
        driver.IqPowerSetting_mdB = 1500;
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source IQDriveLevel_nmdB\""] = "1500";
        Assert.Equal(1500, driver.IqPowerSetting_mdB);
        AssertSent(Lines(Latch("Source IQDriveLevel_nmdB", "1500"), new[] { "SERVice:CALibrate:SOURce:LATCh? \"Source IQDriveLevel_nmdB\"" }));
    }

    [Fact]
    public void M14_ReceivePathSetAndGet()
    {
        // The digit "3" becomes RFIO3 on the full-duplex input, and the getter returns "RFIO" plus
        // the last value set without querying.
        driver.RfPathSettingRx = "3";
        Assert.Equal("RFIO3", driver.RfPathSettingRx);
        // With this firmware, RFIO4 is sent as input RF followed by the half-duplex port RFIO4.
        // "RFIN" reads back as "RFIORFIN". RFFD goes to the full-duplex input after an *IDN?
        // query.
        io.Replies["*IDN?"] = "Maker,M9430A,SN1,A.14.15.P02";
        driver.RfPathSettingRx = "RFIO4";
        Assert.Equal("RFIO4", driver.RfPathSettingRx);
        driver.RfPathSettingRx = "RFIN";
        Assert.Equal("RFIORFIN", driver.RfPathSettingRx);
        driver.RfPathSettingRx = "RFFD";
        AssertSent("SENS:FEED:RF:PORT:INP RFIO3", "*IDN?", "SENS:FEED:RF:PORT:INP RF", "SENS:HALF:PORT:INP RFIO4",
            "SENS:FEED:RF:PORT:INP RFIN", "*IDN?", "SENS:FEED:RF:PORT:INP RFFD");
    }

    [Fact]
    public void M15_TransmitPathSetAndGetEachStartingAMeasurement()
    {
        // A half-duplex transmit port queries *IDN? twice, turns loopback off, sets the
        // full-duplex output to RFOUT and the half-duplex output to RFIO3. A measurement start and
        // *OPC? follow.
        io.Replies["*IDN?"] = "Maker,M9430A,SN1,A.14.20";
        driver.RfPathSettingTx = "RFIO3";
        Assert.Equal("RFIO3", driver.RfPathSettingTx);
        AssertSent("*IDN?", "*IDN?", "SERV:RF:PATH:LOOP OFF", "SENS:FEED:RF:PORT:OUTP RFOUT", "SENS:HDUP:PORT:OUTP RFIO3", ":INITiate:IMMediate", "*OPC?");

        // "OFF" turns loopback off and routes to RFIO1, and the getter then reports RFIO1.
        driver.RfPathSettingTx = "OFF";
        Assert.Equal("RFIO1", driver.RfPathSettingTx);
        AssertSent("SERV:RF:PATH:LOOP OFF", "SERV:RF:PATH:LOOP OFF", "SENS:FEED:RF:PORT:OUTP RFIO1", ":INITiate:IMMediate", "*OPC?",
            ":INITiate:IMMediate", "*OPC?");

        // Latch control writes six RFIO enable latches. Only the port 2 pin and port 2 high-power
        // latches get 1, and a measurement start follows.
        driver.RfPathSettingTx = "Latch Control HD2 HIPWR";
        Assert.Equal("RFIO1", driver.RfPathSettingTx);
        AssertSent(Lines(Latch("Receiver RfioControl-RecRfio1PinEn", "0"), Latch("Source RfioControl-SrcRfio1HiPwrEn", "0"),
            Latch("Source RfioControl-SrcRfio1LoPwrEn", "0"), Latch("Receiver RfioControl-RecRfio2PinEn", "1"),
            Latch("Source RfioControl-SrcRfio2HiPwrEn", "1"), Latch("Source RfioControl-SrcRfio2LoPwrEn", "0"), new[] { ":INITiate:IMMediate", "*OPC?" }));

        // Plain text is stored as given, so "RFOut" reads back with the RFIO prefix.
        driver.RfPathSettingTx = "RFOut";
        Assert.Equal("RFIORFOut", driver.RfPathSettingTx);
    }

    [Fact]
    public void RfPaths_B14FirmwareCrossesFullAndHalfDuplexPorts()
    {
        // With B.14 firmware, full and half duplex swap ports and the long INPut and OUTPut forms
        // are used: RFFD input goes to RFIO1, RFHD input to RFIO2, RFFD output to RFIO2 and RFHD
        // output to RFIO1.
        io.Replies["*IDN?"] = "Maker,M9430A,SN1,B.14.0.1";
        driver.RfPathSettingRx = "RFFD";
        driver.RfPathSettingRx = "RFHD";
        driver.RfPathSettingTx = "RFFD";
        driver.RfPathSettingTx = "RFHD";
        Assert.Equal(new[] { "SENS:FEED:RF:PORT:INPut RFIO1", "SENS:FEED:RF:PORT:INPut RFIO2", "SENS:FEED:RF:PORT:OUTPut RFIO2",
            "SENS:FEED:RF:PORT:OUTPut RFIO1" }, io.Sent.FindAll(line => line.StartsWith("SENS:")));
    }

    [Fact]
    public void RfPaths_LoopbackSwitchesTheSourceOffAndOnAndUnknownPortsThrow()
    {
        // A loopback path sends the LOOP command, switches the output off and on, and starts a
        // measurement; the transmit side adds *OPC?.
        driver.RfPathSettingRx = "LOOPBACK1";
        driver.RfPathSettingTx = "LOOPBACK2";
        AssertSent("SERV:RF:PATH:LOOP LOOPBACK1", ":OUTPut:STATe OFF", ":OUTPut:STATe ON", ":INITiate:IMMediate",
            "SERV:RF:PATH:LOOP LOOPBACK2", ":OUTPut:STATe OFF", ":OUTPut:STATe ON", ":INITiate:IMMediate", "*OPC?");

        // An output port given for receive, or an input port given for transmit, throws before
        // anything is sent.
        Assert.Throws<Exception>(() => driver.RfPathSettingRx = "RFOUT");
        Assert.Throws<Exception>(() => driver.RfPathSettingTx = "RFIN");
        Assert.Empty(io.Sent);
    }

    [Fact]
    public void M16_AttenuatorValuesAndLatchValues()
    {
        // The pairs fit 0.5 dB per count for ATTEN10 (7 to 3.5), 1 dB for ATTEN13, 2 dB for ATTEN5
        // and 30 dB for ATTEN4.
        Assert.Equal(3.5, driver.AttenValue_dB(7, M9430xAttenuator.M9430xATTEN10));
        Assert.Equal(12, driver.AttenValue_dB(12, M9430xAttenuator.M9430xATTEN13));
        Assert.Equal(6, driver.AttenValue_dB(3, M9430xAttenuator.M9430xATTEN5));
        Assert.Equal(60, driver.AttenValue_dB(2, M9430xAttenuator.M9430xATTEN4));
        // Fractions are dropped in the reverse direction: 3.7 / 0.5 = 7.4 gives 7, 5.9 / 2 = 2.95
        // gives 2, and 59 / 30 gives 1.
        Assert.Equal(7, driver.AttenLatchVal(3.7, M9430xAttenuator.M9430xATTEN7));
        Assert.Equal(12, driver.AttenLatchVal(12, M9430xAttenuator.M9430xATTEN16));
        Assert.Equal(2, driver.AttenLatchVal(5.9, M9430xAttenuator.M9430xATTEN5));
        Assert.Equal(1, driver.AttenLatchVal(59, M9430xAttenuator.M9430xATTEN4));
    }

    [Fact]
    public void Atten6PackingAndUnlistedAttenuators()
    {
        // ATTEN6 maps 0x13 and 36 both ways, and 30 to 0x0F, so its code is not a linear scale.
        Assert.Equal(36, driver.AttenValue_dB(0x13, M9430xAttenuator.M9430xATTEN6));
        Assert.Equal(0x13, driver.AttenLatchVal(36, M9430xAttenuator.M9430xATTEN6));
        Assert.Equal(0x0F, driver.AttenLatchVal(30, M9430xAttenuator.M9430xATTEN6));
        // An attenuator value outside the enum gives 0 in both directions.
        Assert.Equal(0, driver.AttenValue_dB(5, (M9430xAttenuator)99));
        Assert.Equal(0, driver.AttenLatchVal(5, (M9430xAttenuator)99));
    }

    [Fact]
    public void M17_FrontEndGainModeAndState()
    {
        driver.FEGainStateAutoMode = true;
        Assert.True(driver.FEGainStateAutoMode);
        io.Replies["SERV:PROD:POW:RF:FEND:GAIN?"] = "8";
        Assert.Equal("8", driver.FEGainState);
        driver.FEGainState = "10";
        Assert.Equal("10", driver.FEGainState);
        AssertSent("SERV:PROD:POW:RF:FEND:GAIN:MODE AUTO", "SERV:PROD:POW:RF:FEND:GAIN:MODE?", "SERV:PROD:POW:RF:FEND:GAIN?",
            ":SENSe:POWer:RF:ATTenuation 10");
    }

    [Fact]
    public void FEGainState_ForcedLatchesThenPlainValueUnlocksThem()
    {
        // A value ending in "*" forces four receiver latches from the driver's table and sends
        // attenuation -1. The getter returns "16*" without a query.
        driver.FEGainState = "16*";
        Assert.Equal("16*", driver.FEGainState);
        AssertSent(Lines(Latch("Receiver RfioControl-ATT7", "30"), Latch("Receiver RfioControl-RecPreampEn", "1"),
            Latch("Receiver RfAtten-PreampEnable", "2"), Latch("Receiver RfAtten-ATT8", "0"), new[] { ":SENSe:POWer:RF:ATTenuation -1" }));

        // A plain value after a forced one only unlocks each of the four latches, with no value
        // writes, before sending the attenuation.
        driver.FEGainState = "20";
        AssertSent("serv:prod:latch:select \"Receiver RfioControl-ATT7\"", "SERV:PROD:LATC:LOCK 0",
            "serv:prod:latch:select \"Receiver RfioControl-RecPreampEn\"", "SERV:PROD:LATC:LOCK 0",
            "serv:prod:latch:select \"Receiver RfAtten-PreampEnable\"", "SERV:PROD:LATC:LOCK 0",
            "serv:prod:latch:select \"Receiver RfAtten-ATT8\"", "SERV:PROD:LATC:LOCK 0", ":SENSe:POWer:RF:ATTenuation 20");

        // A forced value missing from the table throws KeyNotFoundException before any line is
        // sent.
        Assert.Throws<KeyNotFoundException>(() => driver.FEGainState = "99*");
        Assert.Empty(io.Sent);
    }

    [Fact]
    public void M18_DateOfCalString()
    {
        // The string is the local time as yyyyMMdd.HH. Both a before and an after value are
        // accepted, in case the hour changes during the call.
        string before = DateTime.Now.ToString("yyyyMMdd.HH");
        string dateOfCal = driver.GenerateDateOfCalString();
        Assert.Contains(dateOfCal, new[] { before, DateTime.Now.ToString("yyyyMMdd.HH") });
    }

    [Fact]
    public void InstrumentDirectIO_IsTheDriversSession()
    {
        // The driver must hand out the same session it was built on, not a copy.
        Assert.Same(io, driver.InstrumentDirectIO);
    }
}
