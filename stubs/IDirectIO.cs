// Stands in for the framework's instrument I/O session interface.
namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>An I/O session to one instrument: lines go out, replies come back.</summary>
    public interface IDirectIO
    {
        void WriteLine(string line);
        string ReadLine();
        int Timeout_ms { get; set; }
    }
}
