/*
 * Switches the M9430x RF output on and off through the driver's WriteDevice, keeping the last
 * state in a field that the getter returns without asking the instrument.
 */
using Agilent.Etms.DutDrivers.MBO;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.MBO
{
    /// <summary>
    /// The M9430x module's signal source. It shares the driver's I/O session.
    /// </summary>
    public class M9430xSource : IObtSource
    {
        private M9430xDutDriver mDriver;
        private bool mRFState;

        public M9430xSource(M9430xDutDriver driver)
        {
            mDriver = driver;
        }

        public bool RFState
        {
            get { return mRFState; }
            set
            {
                mDriver.WriteDevice(":OUTPut:STATe " + (value ? "ON" : "OFF"));
                mRFState = value;
            }
        }
    }
}
