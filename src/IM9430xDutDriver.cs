namespace Agilent.Etms.DutDrivers.MBO
{
    /// <summary>
    /// The M9430x module driver.
    /// </summary>
    public interface IM9430xDutDriver
    {
    }
}
