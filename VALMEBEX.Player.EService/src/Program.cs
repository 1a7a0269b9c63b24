/*
 * Hosts statistics collection for one client process. It parses a GUID and the client's process
 * ID, exposes IpcStatisticsCollector over an IPC channel named from the GUID, then signals an
 * existing named event of the same name. After the client exits, it records an interrupted session
 * end if no session end was logged, and waits for the collector to flush. The exit code is 0 on
 * success and 1 on bad arguments or any exception.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;
using VALMEBEX.Player.SCollector;

namespace VALMEBEX.Player.EService
{
    class EServiceProgram
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length != 2)
                {
                    return 1;
                }

                Guid instanceId;
                if (!Guid.TryParse(args[0], out instanceId))
                {
                    return 1;
                }

                Int32 clientProcessId;
                if (!Int32.TryParse(args[1], out clientProcessId))
                {
                    return 1;
                }

                using (var clientProcess = Process.GetProcessById(clientProcessId))
                {
                    var eServiceInstanceId = "EService-" + instanceId.ToString();
                    var channelProperties = new Hashtable();
                    channelProperties["portName"] = eServiceInstanceId;
                    using (var currentIdentity = WindowsIdentity.GetCurrent())
                    {
                        // Limits channel access to the account running this process.
                        channelProperties["authorizedGroup"] =
                            currentIdentity.User.Translate(typeof(NTAccount)).Value;
                    }
                    new IpcServerChannel(channelProperties, null);
                    RemotingConfiguration.RegisterWellKnownServiceType(
                        typeof(IpcStatisticsCollector), "IpcStatisticsCollector", WellKnownObjectMode.Singleton);

                    // OpenExisting throws if no event with this name exists yet, so the process
                    // exits with code 1.
                    var startedEvent = EventWaitHandle.OpenExisting(eServiceInstanceId);
                    startedEvent.Set();

                    var collector = new IpcStatisticsCollector();
                    clientProcess.WaitForExit();

                    if (collector.LastEventType != EventType.SessionEnd)
                    {
                        collector.CollectEvent(EventType.SessionEnd, "Interrupted");
                    }

                    // Caps the wait at 15,000 ms, so the host cannot keep running indefinitely
                    // after the client has gone.
                    collector.WaitForFlush(15 * 1000);
                }
            }
            catch
            {
                return 1;
            }
            return 0;
        }
    }
}
