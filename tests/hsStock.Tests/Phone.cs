using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using Servers;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace hsStock.Tests
{
    /// <summary>Starts the app as stubs/PhoneHost does, on a phone as new (no settings), with the user's
    /// answers to message boxes and the console's output kept for the test.</summary>
    static class Phone
    {
        public static StringWriter Output;

        public static PhoneScreen Start(string answers = "", string proxy = null)
        {
            // answers to the last test's requests land while no app listens
            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(0.5));
            // Cleared settings make every start a first start with the default list.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            Output = new StringWriter();
            Console.SetOut(Output);
            // Message boxes read their answers from console input, one line each.
            Console.SetIn(new StringReader(answers));
            // The network comes up before the app, so its first requests reach the stubs.
            Servers = PhoneHost.Start.Network();
            if (proxy != null)
                PointNetworkAt(proxy);
            return PhoneHost.Start.App();
        }

        public static StubServers Servers { get; private set; }

        /// <summary>
        /// DefaultWebProxy is process-wide, so it holds for every request until it is set again.
        /// </summary>
        public static void PointNetworkAt(string proxy) => WebRequest.DefaultWebProxy = new WebProxy(proxy);
    }
}
