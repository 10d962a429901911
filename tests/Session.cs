using System;
using System.IO;
using System.Net;
using ModuleStandIn;
using RENDANOR.MesSyII.Lib;
using Xunit;

// Communication is one static session: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the module stand-in once in this process and opens a session for each test.
    /// </summary>
    public abstract class Session : IDisposable
    {
        protected const string Address = "127.0.0.1";
        protected static readonly Module StandIn;

        static Session()
        {
            StandIn = Module.Start(IPAddress.Parse(Address), 0);
        }

        protected Session()
        {
            Communication.Connect(Address, 1000, 1);
        }

        public void Dispose()
        {
            Communication.Disconnect();
        }

        protected static void Fails(string message, Action call)
        {
            Assert.Equal(message, Assert.Throws<Exception>(call).Message);
        }

        /// <summary>
        /// The request lines that the stand-in prints while the call runs: what went on the wire.
        /// </summary>
        protected static string Wire(Action call)
        {
            TextWriter console = Console.Out;
            StringWriter lines = new StringWriter();
            Console.SetOut(lines);
            try
            {
                call();
            }
            finally
            {
                Console.SetOut(console);
            }
            return lines.ToString();
        }
    }
}
