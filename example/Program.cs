// Plays the host for the shade controller: links SOLNOTECLutron, pairs each added shade with a
// CPLLCSDKPairedCover, applies configuration, opens the first shade and prints what the
// entities show.
//   dotnet run --project example -- HOST TELNETPORT USER PASSWORD
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Device.Lutron;
using SOLNOTEC.SDK.Platform;

namespace Example
{
    /// <summary>
    /// waitFor polls the condition every 100 ms for about 10 s. It returns a final evaluation, so a
    /// condition that turns true just as time runs out still counts.
    /// </summary>
    public static class Program
    {
        static bool waitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000) Thread.Sleep(100);
            return condition();
        }

        public static int Main(string[] args)
        {
            // With fewer than four arguments the program exits with code 2. A non-numeric port
            // makes int.Parse throw a FormatException.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: HOST TELNETPORT USER PASSWORD");
                return 2;
            }
            var platform = new CPLLCSDKPlatform();
            var entities = new List<CPLLCSDKPairedCover>();
            using (var lutron = new SOLNOTECLutron())
            {
                lutron.onError = message => Console.Error.WriteLine(message);
                // Each added device is cast to LutronShade and paired, so entities follows the
                // order in which the driver adds devices.
                lutron.onAdd = device => entities.Add(new CPLLCSDKPairedCover(platform, (LutronShade)device));
                lutron.onUpdate = platform.update;
                // The || short-circuits, so waitFor runs only after Link returns true. Either
                // failure exits with code 1.
                if (!lutron.Link(args[0], int.Parse(args[1]), args[2], args[3]) || !waitFor(() => lutron.isLoggedIn))
                {
                    Console.Error.WriteLine("link failed");
                    return 1;
                }
                foreach (var entity in entities)
                {
                    // Link must come first: the adapter drops commands until it is serving. Apply
                    // passes null values, so each item falls back to its default.
                    entity.Link();
                    entity.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "config", null);
                }

                // First throws InvalidOperationException when there are no entities or every
                // entity is a group.
                var first = entities.First(x => !((LutronShade)x.Device).isGroup);
                first.ExecuteCommand("open");
                // The result is ignored, so the printout follows after at most about 10 s whether
                // or not the shade reached open.
                waitFor(() => first.Properties.TryGetValue("state", out object state) && (string)state == "open");

                foreach (var entity in entities)
                {
                    Console.WriteLine(entity.Device);
                    foreach (string name in new[] { "available", "state", "position", "tilt", "display" })
                    {
                        // Only properties the entity has published are printed.
                        if (entity.Properties.TryGetValue(name, out object value)) Console.WriteLine($"  {name} = {value}");
                    }
                }
            }
            return 0;
        }
    }
}
