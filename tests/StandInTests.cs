using Agilent.Etms.Drivers.Standalone;
using Xunit;

/// <summary>Base of the driver tests: the instrument stand-in, and a check of the lines it was sent.</summary>
public abstract class StandInTests
{
    protected readonly StandaloneDirectIO io = new StandaloneDirectIO();

    protected void AssertSent(params string[] lines)
    {
        Assert.Equal(lines, io.Sent);
        io.Sent.Clear();
    }
}
