using System;
using System.Globalization;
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

    /// <summary>Runs the action under a culture that writes 1.5 as "1,5" and reads "1.5" as 15.</summary>
    protected static void UnderDecimalComma(Action action)
    {
        CultureInfo before = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        CultureInfo.CurrentCulture = comma;
        try { action(); }
        finally { CultureInfo.CurrentCulture = before; }
    }
}
