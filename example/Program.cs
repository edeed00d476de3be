using System;
using System.Collections;
using NetMon;

namespace NetMonExample
{
    /// <summary>
    /// Prints the PID that holds each port given on the command line, over TCP and over UDP, then
    /// the PIDs with sockets that are not among them, the working mode and the licence state.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Hashtable foundPids = new Hashtable();
            foreach (string sPort in args)
            {
                int nPort = int.Parse(sPort);
                int nTcpPid = NetMonitor.GetPidOfSocket(new Socket("0.0.0.0", nPort, PacketType.eTCP));
                int nUdpPid = NetMonitor.GetPidOfSocket(new Socket("0.0.0.0", nPort, PacketType.eUDP));
                Console.WriteLine("port {0}: TCP PID {1}, UDP PID {2}", nPort, nTcpPid, nUdpPid);
                foreach (int nPid in new int[] { nTcpPid, nUdpPid })
                {
                    if (nPid != -1)
                    {
                        foundPids[nPid] = null;
                    }
                }
            }
            Console.WriteLine("other PIDs with sockets: {0}",
                String.Join(" ", NetMonitor.GetSecurePidsThatAreNotInTheProvidedList(foundPids)));
            Console.WriteLine("working mode: {0}", NetMonitor.workingMode);
            Console.WriteLine("protected: {0}, trial: {1}, days left: {2}, user: '{3}'",
                NetMonitor.IsProgramProtected(), NetMonitor.IsTrialTime(),
                NetMonitor.GetNumberOfDaysLeft(), NetMonitor.GetUsername());
        }
    }
}
