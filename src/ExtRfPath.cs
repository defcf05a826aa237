/*
 * Holds the RF port names as string constants; the protected constructor allows creation only
 * through subclasses.
 */
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.DutDrivers.MBO
{
    public abstract class ExtRfPath
    {
        protected ExtRfPath()
        {
        }
        public const string RFOUT = "RFOUT";
        public const string RFIN = "RFIN";
        public const string IO1 = "IO1";
        public const string IO2 = "IO2";
    }
}
