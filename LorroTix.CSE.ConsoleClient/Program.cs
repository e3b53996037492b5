/*
 * Command-line front end that picks one action from its switches and prints the outcome to the
 * console. Sync and UpdateProducts follow the same steps: send a packet carrying an opcode to a
 * named pipe, wait up to five seconds, then read a boolean flag and a wide string from the reply.
 * The status action instead asks Computer.Instance to write its report, and a successful sync ends
 * with that same report. Main first routes the shared log to the console, then tries the switches
 * in a fixed order and runs only the first one that matches.
 */
using System;
using System.Diagnostics;
using System.Linq;
using LorroTix.Core.Interop.NamedPipes;
using LorroTix.Core.Interop.Packets;
using LorroTix.Core.IO;
using LorroTix.CSE.Client;
using LorroTix.CSE.Client.Cloud;
using LorroTix.CSE.Client.NamedPipes;

namespace LorroTix.CSE.ConsoleClient
{
    class Program
    {
        private static void Sync()
        {
            try
            {
                Console.WriteLine(@"Syncing with the cloud...");
                Console.WriteLine();

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                IncomingPacket result;
                // A false return leads to the install-and-run hint in the else branch, while a
                // true return can still carry a null result, which is handled just below.
                if (NamedPipeClient.TrySendPacketTo(@"dalriLix", TimeSpan.FromSeconds(5), OutgoingPacket.Create((int)LorroTixFacadeOpcode.FullSync, true), out result))
                {
                    // The timer stops before the reply is parsed, so the elapsed time covers only
                    // the pipe round trip.
                    stopwatch.Stop();

                    if (result == null)
                    {
                        Console.WriteLine(@"Got empty result. Please make sure that the cloud client is installed and running.");
                    }
                    else
                    {
                        bool isSynced;
                        string status;
                        // The reads must follow the order the service writes them in: the boolean
                        // first, then the wide string.
                        using (CustomBinaryReader reader = new CustomBinaryReader(result.DataStream))
                        {
                            isSynced = reader.ReadBoolean();
                            status = reader.ReadWideBString();
                        }

                        if (isSynced)
                        {
                            Console.WriteLine(@"Your computer has been synced successfully.");
                            Console.WriteLine(@"Elapsed time: {0}", stopwatch.Elapsed);
                            Console.WriteLine();
                            // On success the status report is printed right after the timing line.
                            ShowStatus();
                        }
                        else
                        {
                            Console.WriteLine(@"Could not sync with the cloud.");
                            Console.WriteLine("");
                            // Write is used rather than WriteLine, so the status text appears
                            // exactly as received.
                            Console.Write("{0}", status);
                            Console.WriteLine("");
                            Console.WriteLine(@"Elapsed time: {0}", stopwatch.Elapsed);
                        }
                    }
                }
                else
                {
                    Console.WriteLine(@"Please make sure that the cloud client is installed and running.");
                }
            }
            catch (Exception e)
            {
                // Only the message is shown, and control returns to Main, which still prints its
                // closing blank line.
                Console.WriteLine(e.Message);
            }
        }

        private static void UpdateProducts()
        {
            try
            {
                Console.WriteLine(@"Checking for available updates...");
                Console.WriteLine();

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                IncomingPacket result;
                if (NamedPipeClient.TrySendPacketTo(@"dalriLix", TimeSpan.FromSeconds(5), OutgoingPacket.Create((int)LorroTixFacadeOpcode.UpdateProducts, true), out result))
                {
                    stopwatch.Stop();

                    if (result == null)
                    {
                        Console.WriteLine(@"Got empty result. Please make sure that the cloud client is installed and running.");
                    }
                    else
                    {
                        bool isChecked;
                        string status;
                        using (CustomBinaryReader reader = new CustomBinaryReader(result.DataStream))
                        {
                            isChecked = reader.ReadBoolean();
                            status = reader.ReadWideBString();
                        }

                        // Unlike Sync, this prints no timing, even though the stopwatch was
                        // stopped above.
                        Console.WriteLine(isChecked
                                              ? "LorneRen Cloud Client has successfully checked for updates."
                                              : "LorneRen Cloud Client could not check for updated products.");
                        Console.WriteLine(@"");
                        Console.Write(@"{0}", status);
                    }
                }
                else
                {
                    Console.WriteLine(@"Please make sure that the cloud client is installed and running.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void ShowStatus()
        {
            // Writes the report to standard output under the given heading; the same call runs
            // after a successful sync.
            Computer.Instance.WriteStatusReport(Console.Out, false, @"Got products:");
        }

        private static void ShowUsage()
        {
            Console.WriteLine(@"Usage:");
            Console.WriteLine(@"  /sync             -- Synchronize with the cloud");
            Console.WriteLine(@"  /cseupdatenow     -- Check for updated cloud client and client-side extensions and install them if any are available");
            Console.WriteLine(@"  /status           -- Show information about the currently installed licenses, applied policies and group membership");
        }

        static void Main(string[] args)
        {
            // The listener is added before anything else runs, and with false it writes log output
            // to standard output rather than standard error.
            LorroTixLog.Instance.AddListener(new ConsoleTraceListener(false));
            try
            {
                Console.WriteLine();
                // Matching is exact and case-sensitive, so "/SYNC" falls through to the usage
                // text; when several switches are given, sync wins over status, and status wins
                // over update.
                if (args.Contains(@"/sync") || args.Contains(@"-sync"))
                {
                    Sync();
                }
                else if (args.Contains(@"/status") || args.Contains(@"-status"))
                {
                    ShowStatus();
                }
                else if (args.Contains("/cseupdatenow") || args.Contains("-cseupdatenow") || args.Contains("/update") || args.Contains("-update"))
                {
                    UpdateProducts();
                }
                else
                {
                    // Reached when there are no arguments or none of them match a known switch.
                    ShowUsage();
                }
                Console.WriteLine();
            }
            catch (Exception e)
            {
                Console.WriteLine(@"An error occurred: {0}", e.Message);
            }
        }
    }
}
