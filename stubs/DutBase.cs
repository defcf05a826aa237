// Stands in for the framework's base class of the module drivers: device I/O over an IDirectIO.
using System.Collections.Generic;
using System.Globalization;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.DutDrivers
{
    public class DutBase
    {
        protected IDirectIO DirectIO { get; }

        protected DutBase(IDirectIO directIO)
        {
            DirectIO = directIO;
        }

        public void WriteDevice(string command)
        {
            DirectIO.WriteLine(command);
        }

        public string QueryDevice(string query)
        {
            DirectIO.WriteLine(query);
            return DirectIO.ReadLine();
        }

        /// <summary>Parses a comma-separated numeric reply into the caller's pre-sized list.</summary>
        public void QueryDevice(string query, ref List<double> values)
        {
            string[] fields = QueryDevice(query).Split(',');
            for (int i = 0; i < fields.Length; i++)
                values[i] = double.Parse(fields[i], CultureInfo.InvariantCulture);
        }

        public int TimeOut_ms
        {
            get { return DirectIO.Timeout_ms; }
            set { DirectIO.Timeout_ms = value; }
        }

        public void OperationComplete()
        {
            QueryDevice("*OPC?");
        }

        public void OperationComplete(int timeoutMs)
        {
            int oldTimeout = TimeOut_ms;
            TimeOut_ms = timeoutMs;
            OperationComplete();
            TimeOut_ms = oldTimeout;
        }

        public string FWRev
        {
            get { return QueryDevice("*IDN?").Split(',')[3]; }
        }

        public virtual string ModelNumber
        {
            get { return QueryDevice("*IDN?").Split(',')[1]; }
        }
    }
}
