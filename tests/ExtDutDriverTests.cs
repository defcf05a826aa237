using System;
using System.Collections.Generic;
using System.IO;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.MBO;
using Xunit;

public class ExtDutDriverTests : StandInTests
{
    readonly ExtDutDriver driver;

    public ExtDutDriverTests()
    {
        driver = new ExtDutDriver(io);
    }

    [Fact]
    public void X1_NamedLatchesUseTheirOwnCommandsAndOthersTheIntegerLatch()
    {
        // Known SRCC names map to their own CAL:SOURce commands, and any other name goes to the
        // integer latch write; each write is followed by *OPC?.
        driver.WriteLatch("SRCC ARB_I_DATA", 2.5);
        driver.WriteLatch("SRCC VIRTUAL_GAIN", "0.5");
        driver.WriteLatch("MY LATCH", 7);
        AssertSent("SERVice:CAL:SOURce:ARB:IDATa 2.5", "*OPC?", "SERVice:CAL:SOURce:VGAin 0.5", "*OPC?",
            "SERVice:CALibrate:SOURce:LATCh:WRITe:INTeger \"MY LATCH\",7", "*OPC?");

        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"MY LATCH\""] = "7";
        Assert.Equal(0.5, driver.ReadLatch("SRCC VIRTUAL_GAIN"));
        Assert.Equal(2.5, driver.ReadLatch("SRCC ARB_I_DATA"));
        Assert.Equal(7, driver.ReadLatch("MY LATCH"));
        AssertSent("SERVice:CAL:SOURce:ARB:IDATa?", "SERVice:CALibrate:SOURce:LATCh? \"MY LATCH\"");

        // Even under a comma culture, 0.25 must go out as "0.25" and read back with no query sent.
        UnderDecimalComma(() => driver.WriteLatch("SRCC VIRTUAL_GAIN", 0.25));
        Assert.Equal(0.25, driver.ReadLatch("SRCC VIRTUAL_GAIN"));
        AssertSent("SERVice:CAL:SOURce:VGAin 0.25", "*OPC?");
    }

    [Fact]
    public void WriteLatch_UnlistedNameWithFractionTruncatesToTheIntegerWrite()
    {
        // 3.9 becomes 3: the fraction is dropped, not rounded.
        driver.WriteLatch("MY LATCH", 3.9);
        AssertSent("SERVice:CALibrate:SOURce:LATCh:WRITe:INTeger \"MY LATCH\",3", "*OPC?");
    }

    [Fact]
    public void X2_GainRatioWritesImbalanceThenRestoresBothOffsets()
    {
        // Both offsets are read first and written back after the imbalance, each followed by
        // *OPC?, and one more *OPC? ends the sequence.
        io.Replies["SERVice:CAL:SOURce:IOFFset?"] = "10";
        io.Replies["SERVice:CAL:SOURce:QOFFset?"] = "-20";
        driver.WriteLatch("SRCC FELDSPAR_GAIN_RATIO", 1.25);
        AssertSent("SERVice:CAL:SOURce:IOFFset?", "SERVice:CAL:SOURce:QOFFset?", "SERVice:CAL:SOURce:IMBalance 1.25",
            "SERVice:CAL:SOURce:IOFFset 10", "*OPC?", "SERVice:CAL:SOURce:QOFFset -20", "*OPC?", "*OPC?");
        // Reading the ratio sends nothing, so it comes from the driver's memory of the 1.25
        // written.
        Assert.Equal(1.25, driver.ReadLatch("SRCC FELDSPAR_GAIN_RATIO"));
        Assert.Empty(io.Sent);
    }

    [Fact]
    public void X3_Write64bitLatchSelectsThenSendsSixteenHexDigits()
    {
        // 255 goes out as sixteen zero-padded uppercase hex digits, 00000000000000FF, after a
        // select line and with no *OPC?.
        driver.Write64bitLatch("BIG", 255);
        AssertSent("SERV:LATCH:SEL \"BIG\"", "SERV:LATCH:VAL #H00000000000000FF");
    }

    [Fact]
    public void X4_LockUnlockAndLockState()
    {
        driver.LockLatch("L");
        Assert.True(driver.LockLatchState("L"));
        driver.UnlockLatch("L");
        Assert.False(driver.LockLatchState("L"));
        AssertSent("serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK 1", "serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK?",
            "serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK 0", "serv:prod:latch:select \"L\"", "SERV:PROD:LATC:LOCK?");
    }

    [Fact]
    public void X5_ReadAbusSettlesOnANewNodeOnlyAndGivesMinus999OnABadReply()
    {
        io.Replies["SERVice:CALibrate:SOURce:ABUS? \"N\",4,0.5,1"] = "1.25";
        Assert.Equal(1.25, driver.ReadAbus("N", 4, 0.5, 0));
        AssertSent("SERVice:CALibrate:SOURce:ABUS? \"N\",1,0,1", "SERVice:CALibrate:SOURce:ABUS? \"N\",4,0.5,1");

        // A second read of the same node skips the settle query, and the reply still parses as
        // 1.25 under a comma culture.
        UnderDecimalComma(() => Assert.Equal(1.25, driver.ReadAbus("N", 4, 0.5, 0)));
        AssertSent("SERVice:CALibrate:SOURce:ABUS? \"N\",4,0.5,1");

        // An unparsable reply gives -999 rather than an exception.
        io.Replies["SERVice:CALibrate:SOURce:ABUS? \"N\",4,0.5,1"] = "ERR";
        Assert.Equal(-999, driver.ReadAbus("N", 4, 0.5, 0));
        AssertSent("SERVice:CALibrate:SOURce:ABUS? \"N\",4,0.5,1");
    }

    [Fact]
    public void X6_SingleCalValuesWrittenAndRead()
    {
        // Only the count of the list matters here: two entries give single writes of 0.5 at
        // indexes 0 and 1, and the 9s are never sent.
        driver.WriteCal("ARR", 2, 1.5);
        driver.InitAndWriteCalArray("ARR", new List<double> { 9, 9 }, 0.5);
        io.Replies["SERVice:CALibrate:SOURce:CAL? \"ARR\",2"] = "1.5";
        Assert.Equal(1.5, driver.ReadCal("ARR", 2));
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe \"ARR\",2,1.5", "SERVice:CALibrate:SOURce:CAL:WRITe \"ARR\",0,0.5",
            "SERVice:CALibrate:SOURce:CAL:WRITe \"ARR\",1,0.5", "SERVice:CALibrate:SOURce:CAL? \"ARR\",2");

        UnderDecimalComma(() => { driver.WriteCal("ARR", 2, 1.5); Assert.Equal(1.5, driver.ReadCal("ARR", 2)); });
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe \"ARR\",2,1.5", "SERVice:CALibrate:SOURce:CAL? \"ARR\",2");
    }

    [Fact]
    public void X7_CalArraysWrittenByRowWithScaledArraysTimes1000()
    {
        // SRC_ATTEN_FLATNESS is scaled by 1000 on write (0.5 to 500, -1.25 to -1250) and ARR is
        // not. The two ARR rows start at 0 and 2, each start being the previous one plus the row
        // length.
        driver.WriteCalArray("SRC_ATTEN_FLATNESS", new List<double> { 0.5, -1.25 });
        driver.WriteCalArray("ARR", new List<List<double>> { new List<double> { 1, 2 }, new List<double> { 3, 4 } });
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"SRC_ATTEN_FLATNESS\",0,500,-1250", "*OPC?",
            "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",0,1,2", "*OPC?", "SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",2,3,4", "*OPC?");

        UnderDecimalComma(() => driver.WriteCalArray("ARR", new List<double> { 1.5, 2 }));
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"ARR\",0,1.5,2", "*OPC?");
    }

    [Fact]
    public void X8_CalArraysReadWithScaledArraysDividedAndRowsAsLongAsTheFrequencyIndex()
    {
        // Rows of SRC_NOM_VERNIER_POWER are as long as the frequency index size of 2, so a size of
        // 4 gives row queries at 0 and 2, each value divided by 1000 (2500 to 2.5). ARR is read as
        // one unscaled row of its whole size.
        io.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"SRC_FREQUENCY_INDEX\""] = "2";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"SRC_NOM_VERNIER_POWER\""] = "4";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"SRC_NOM_VERNIER_POWER\",0,2"] = "1000,2500";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"SRC_NOM_VERNIER_POWER\",2,2"] = "-500,0";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"ARR\""] = "3";
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"ARR\",0,3"] = "1,2,3";

        var table = driver.GetTwoDimCalArray("SRC_NOM_VERNIER_POWER");
        Assert.Equal(new List<double> { 1, 2.5 }, table[0]);
        Assert.Equal(new List<double> { -0.5, 0 }, table[1]);
        Assert.Equal(2, table.Count);
        Assert.Equal(new List<double> { 1, 2, 3 }, driver.GetCalArray("ARR"));
        Assert.Equal(2000, io.Timeout_ms);
    }

    [Fact]
    public void GetCalRow_DetectorPowerReadsBackAsWritten()
    {
        // Detector power is scaled by 1000 on write (1.5 to 1500) and divided back on read.
        driver.WriteCalArray("SRC_DETECTOR_POWER", new List<double> { 1.5 });
        io.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"SRC_DETECTOR_POWER\",0,1"] = "1500";
        Assert.Equal(new List<double> { 1.5 }, driver.GetCalRow("SRC_DETECTOR_POWER", 0, 1));
        AssertSent("SERVice:CALibrate:SOURce:CAL:WRITe:ROW \"SRC_DETECTOR_POWER\",0,1500", "*OPC?",
            "SERVice:CALibrate:SOURce:CAL:ROW? \"SRC_DETECTOR_POWER\",0,1");
    }

    [Fact]
    public void X9_CalStorageCommands()
    {
        // StoreCal with "ALL" becomes STORe -1, while other names use SERV:CAL:STOR; none of these
        // calls adds *OPC?.
        driver.StoreCalToEeprom();
        driver.StoreCal("ARR");
        driver.StoreCal("ALL");
        driver.RestoreCalArray("ARR");
        driver.RefreshCals();
        driver.ClearCalOverride();
        AssertSent("SERVice:CALibrate:SOURce:WRITe:EEPRom:CAL", "SERV:CAL:STOR ARR", "SERVice:CALibrate:STORe -1",
            "SERVice:CALibrate:SOURce:CAL:ARRay:RESTore", "SERVice:CALibrate:SOURce:CAL:REFResh", "SERV:CAL:SOUR:CAL:OVER:CLE");
    }

    [Fact]
    public void X10_OptionsQueriedOnceThenCached()
    {
        // Only one *OPT? is expected for two lookups, so the first reply is kept and searched for
        // each option.
        io.Replies["*OPT?"] = "B10,P20";
        Assert.True(driver.OptionPresent("P20"));
        Assert.False(driver.OptionPresent("X99"));
        AssertSent("*OPT?");
    }

    [Fact]
    public void X11_CardHeaderReadAndWritten()
    {
        // A header write puts the text in single quotes after a comma and a space.
        io.Replies["SERV:CARD? 0,1,2"] = "HDR";
        Assert.Equal("HDR", driver.ReadCardHeader(0, 1, 2));
        driver.WriteCardHeader(0, 1, 2, "NEW");
        AssertSent("SERV:CARD? 0,1,2", "SERV:CARD 0,1,2, 'NEW'");
    }

    [Fact]
    public void X12_SerialNumbersFromTheLastSourceCarrierSlotAndItsLastSourceSubSlot()
    {
        // Slot 5 wins over slot 2, although its type is in mixed case. The carrier serial is the
        // fourth field of the last matching slot, and the source serial is the fourth field of its
        // last matching sub-slot. Unscripted slots reply empty.
        io.Replies["SERV:CARD? 0,2,0"] = "SOURCE CARRIER,A,B,CAR1";
        io.Replies["SERV:CARD? 0,5,0"] = "Source Carrier,A,B,CAR5";
        io.Replies["SERV:CARD? 0,5,3"] = "SOURCE SLUG,A,B,SLUG3";
        Assert.Equal("SLUG3", driver.SourceSerialNumber);
        Assert.Equal("CAR5", driver.CarrierSerialNumber);
    }

    [Fact]
    public void X13_RfPathSetAndGet()
    {
        driver.RfPathSetting = ExtRfPath.IO1;
        Assert.Equal("IO1", driver.RfPathSetting);
        AssertSent("SENS:FEED:RF:PORT:OUTP IO1", "SENS:FEED:RF:PORT:OUTP?");
    }
}

public class ExtDutDriverWriteCalRetryTests
{
    /// <summary>
    /// Every WriteLine is counted and then throws, so each attempt fails.
    /// </summary>
    class FailingIO : IDirectIO
    {
        public int Writes;
        public void WriteLine(string line) { Writes++; throw new IOException("write failed"); }
        public string ReadLine() { return ""; }
        public int Timeout_ms { get; set; }
    }

    [Fact]
    public void WriteCal_TenthFailureIsThrown()
    {
        var io = new FailingIO();
        // Ten writes are expected, so WriteCal tries ten times before the last IOException
        // escapes.
        Assert.Throws<IOException>(() => new ExtDutDriver(io).WriteCal("ARR", 0, 1.0));
        Assert.Equal(10, io.Writes);
    }
}
