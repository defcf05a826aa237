// Stands in for the instrument: a plain IDirectIO for a module that isn't here. It keeps every line
// sent and answers queries from replies its caller set or from values written before.
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.Drivers.Standalone
{
    public class StandaloneDirectIO : IDirectIO
    {
        /// <summary>Every line sent, in order.</summary>
        public List<string> Sent { get; } = new List<string>();

        /// <summary>Replies by exact query text, set by the caller.</summary>
        public Dictionary<string, string> Replies { get; } = new Dictionary<string, string>();

        private readonly Dictionary<string, string> mWritten = new Dictionary<string, string>();
        private readonly Queue<string> mPending = new Queue<string>();

        public int Timeout_ms { get; set; } = 2000;

        public void WriteLine(string line)
        {
            Sent.Add(line);
            int space = line.IndexOf(' ');
            string header = space < 0 ? line : line.Substring(0, space);
            if (!header.EndsWith("?"))
            {
                mWritten[header] = space < 0 ? "" : line.Substring(space + 1);
                return;
            }
            string reply;
            if (!Replies.TryGetValue(line, out reply) && !mWritten.TryGetValue(header.TrimEnd('?'), out reply))
                reply = line == "*OPC?" ? "1" : "";
            mPending.Enqueue(reply);
        }

        public string ReadLine()
        {
            return mPending.Count > 0 ? mPending.Dequeue() : "";
        }
    }
}
