// Stand-in for the maker's utility library, which no registry serves: only the members SaltMaster uses.
using System;
using System.Collections.Generic;
using System.Threading;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool NoConfigurationRequest { get; set; }
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
        }

        protected void Initialize()
        {
            Console.WriteLine("{0} service started", _builder.Name);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public static class TraceLogger
    {
        public static void Error(string format, params object[] args)
        {
            Console.Error.WriteLine("Error: " + format, args);
        }
    }

    public class ProcessMonitor
    {
        public static ProcessMonitor Instance { get; } = new ProcessMonitor();

        private readonly List<IntPtr> _handles = new List<IntPtr>();

        public void AddProcess(IntPtr handle)
        {
            _handles.Add(handle);
        }
    }
}
