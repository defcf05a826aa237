/*
 * Sends IQ analyzer commands through the M9430x driver's own WriteDevice and OperationComplete, so
 * the analyzer and the driver share one session. Attenuation is kept in a field after each write,
 * and the getter returns that field without querying.
 */
using Agilent.Etms.DutDrivers.MBO;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.MBO
{
    /// <summary>
    /// The M9430x module's IQ analyzer. It shares the driver's I/O session.
    /// </summary>
    public class M9430xIqAnalyzer : IIqWaveformAnalyzer
    {
        private M9430xDutDriver mDriver;
        private int mAttenuation;

        public M9430xIqAnalyzer(M9430xDutDriver driver)
        {
            mDriver = driver;
        }

        public void InitiateMeasurement()
        {
            mDriver.WriteDevice(":INITiate:IMMediate");
        }

        public void OperationComplete()
        {
            mDriver.OperationComplete();
        }

        public int Attenuation
        {
            get { return mAttenuation; }
            set
            {
                // The command goes out first, so if WriteDevice throws, the getter keeps returning
                // the previous value.
                mDriver.WriteDevice(":SENSe:POWer:RF:ATTenuation " + value);
                mAttenuation = value;
            }
        }
    }
}
