// Stands in for the framework's measurement driver interfaces, with the members the drivers call.
namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IObt
    {
    }

    public interface IObtSource
    {
        bool RFState { get; set; }
    }

    public interface IIqWaveformAnalyzer
    {
        void InitiateMeasurement();
        void OperationComplete();
        int Attenuation { get; set; }
    }
}
