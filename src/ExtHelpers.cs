using Agilent.Etms.DutDrivers.MBO;

namespace Agilent.Etms.MeasurementDrivers.MBO
{
    /// <summary>The signal-source module's source. It wraps the driver.</summary>
    public class ExtSlug
    {
        protected ExtDutDriver mDriver;

        public ExtSlug(ExtDutDriver driver)
        {
            mDriver = driver;
        }
    }

    /// <summary>The signal-source module's analyzer. It wraps the driver.</summary>
    public class ExtXsa
    {
        protected ExtDutDriver mDriver;

        public ExtXsa(ExtDutDriver driver)
        {
            mDriver = driver;
        }
    }

    /// <summary>The signal-source module's RF I/O. It wraps the driver.</summary>
    public class ExtSnoopy
    {
        protected ExtDutDriver mDriver;

        public ExtSnoopy(ExtDutDriver driver)
        {
            mDriver = driver;
        }
    }
}
