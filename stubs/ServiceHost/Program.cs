// Stand-in for the service manager that loads SaltMaster: composes the ManagedServiceBase exports
// found beside it, starts the one whose Option is args[0], and runs it until the shutdown event.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.SkylineUtilities;

namespace ServiceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
            container.ComposeExportedValue(shutdownEvent);
            var export = container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .Single(e => Equals(e.Metadata["Option"], args[0]));
            using (var service = export.Value)
            {
                shutdownEvent.WaitOne();
            }
            return 0;
        }
    }
}
