using System.Collections.Generic;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.MBO;
using Xunit;

public class M9430xDutDriverTests
{
    readonly StandaloneDirectIO io = new StandaloneDirectIO();
    readonly M9430xDutDriver driver;

    public M9430xDutDriverTests()
    {
        driver = new M9430xDutDriver(io);
    }

    [Fact]
    public void M1_WriteLatchSelectsUnlocksWritesLocksAndReadsBack()
    {
        driver.WriteLatch("Source X", "2.6");
        io.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source X\""] = "3";

        Assert.Equal(3, driver.ReadLatch("Source X"));
        Assert.Equal(new List<string> { "serv:prod:latch:select \"Source X\"", "SERV:PROD:LATC:LOCK 0", "SERV:PROD:LATC:VAL 3",
            "SERV:PROD:LATC:LOCK 1", "*OPC?", "SERVice:CALibrate:SOURce:LATCh? \"Source X\"" }, io.Sent);
    }
}
