/*
 * Tests NetMonitor against real sockets and child processes that each test opens for itself.
 * Listeners and UDP clients bind loopback on port 0, so the system picks a free port, which the
 * test reads back before asking NetMonitor who owns it. Some tests call GetPidOfSocket first,
 * before querying PIDs, so the later calls run after a socket lookup. Child processes run `sleep
 * 30` and are killed before their test ends. The last tests check fixed licence answers and how
 * SocketHash keys its entries.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NetMon;
using Xunit;

namespace NetMon.Tests
{
    // One class, so the tests never share NetMonitor's static snapshot in parallel.
    public class NetMonitorTests
    {
        private static readonly int m_nOwnPid = Environment.ProcessId;

        /// <summary>
        /// The listeners here are created with port 0, so this reads back the port the system
        /// actually assigned.
        /// </summary>
        private static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static Process StartSleep()
        {
            // Starts `sleep` without a shell, so the returned process's Id belongs to `sleep`
            // itself.
            return Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
        }

        [Fact]
        public void GetPidOfSocketFindsOwnerOverTcpAndUdp()
        {
            // Starting and then stopping this listener yields a port number with no listener on
            // it, which is used below as the not-found case.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int nClosedPort = Port(closed);
            closed.Stop();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int nTcpPort = Port(listener);
                int nUdpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                Assert.Equal(m_nOwnPid, NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", nTcpPort, PacketType.eTCP)));
                Assert.Equal(m_nOwnPid, NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", nUdpPort, PacketType.eUDP)));
                // A null socket gives -1, the same answer as a socket that is not found.
                Assert.Equal(-1, NetMonitor.GetPidOfSocket(null));
                // The protocol is part of a socket's identity.
                Assert.Equal(-1, NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", nTcpPort, PacketType.eUDP)));
                Assert.Equal(-1, NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", nClosedPort, PacketType.eTCP)));
                listener.Stop();
            }
        }

        [Fact]
        public void GetPidOfSocketRefreshesOnAMissInsideTheInterval()
        {
            // The second listener starts only after the first lookup has run. The second assert
            // therefore needs the lookup to pick up a socket that appeared after the first call.
            TcpListener first = new TcpListener(IPAddress.Loopback, 0);
            TcpListener second = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            try
            {
                Assert.Equal(m_nOwnPid, NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", Port(first), PacketType.eTCP)));
                second.Start();
                Assert.Equal(m_nOwnPid, NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", Port(second), PacketType.eTCP)));
            }
            finally
            {
                first.Stop();
                second.Stop();
            }
        }

        [Fact]
        public void DoesPidExistAfterALookup()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Process child = StartSleep())
            {
                try
                {
                    // The result is ignored; the lookup runs only so the PID checks below follow a
                    // socket lookup.
                    NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", Port(listener), PacketType.eTCP));
                    Assert.True(NetMonitor.DoesPidExist(m_nOwnPid));
                    // The child is still running but owns no socket, and this must still be false.
                    Assert.False(NetMonitor.DoesPidExist(child.Id));
                }
                finally
                {
                    child.Kill();
                    listener.Stop();
                }
            }
        }

        [Fact]
        public void GetSecurePidsThatAreNotInTheProvidedListListsOnlyMissingPids()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                NetMonitor.GetPidOfSocket(new NetMon.Socket("127.0.0.1", Port(listener), PacketType.eTCP));
                Hashtable pids = new Hashtable();
                // An empty table excludes nothing, so this process's PID must be listed. Once it
                // is added as a key, with a null value, it must not be listed.
                Assert.Contains(m_nOwnPid, NetMonitor.GetSecurePidsThatAreNotInTheProvidedList(pids));
                pids.Add(m_nOwnPid, null);
                Assert.DoesNotContain(m_nOwnPid, NetMonitor.GetSecurePidsThatAreNotInTheProvidedList(pids));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void KillProcessEndsAChild()
        {
            using (Process child = StartSleep())
            {
                // The first kill succeeds. After the child has exited, a second kill on the same
                // PID returns false.
                Assert.True(NetMonitor.KillProcess((UInt32)child.Id));
                Assert.True(child.WaitForExit(10000));
                Assert.False(NetMonitor.KillProcess((UInt32)child.Id));
            }
        }

        [Fact]
        public void WorkingModeAndLicenceStateAreRefused()
        {
            // These are fixed answers and do not depend on any socket state.
            Assert.Equal(NetMonitor.WorkingMode.mode_Vista, NetMonitor.workingMode);
            Assert.True(NetMonitor.IsProgramProtected());
            Assert.False(NetMonitor.IsTrialTime());
            Assert.Equal("0", NetMonitor.GetNumberOfDaysLeft());
            Assert.Equal("", NetMonitor.GetUsername());
            Assert.False(NMonDll.InstallArmadilloCode("user", "key"));
        }

        [Fact]
        public void SocketAndSocketHashKeyByPortAndProtocol()
        {
            Assert.Equal("127.0.0.1", new NetMon.Socket(0x0100007Fu, 80, PacketType.eTCP).Ip);
            SocketHash hash = new SocketHash();
            hash.add(0x0100007Fu, 80, PacketType.eTCP);
            hash.add("10.0.0.1", 80, PacketType.eTCP);
            hash.add(new NetMon.Socket("127.0.0.1", 80, PacketType.eUDP));
            // Three adds leave two entries because the two TCP adds on port 80 differ only in IP
            // and share one key.
            Assert.Equal(2, hash.SocketsHash.Count);
            // An empty IP still removes the TCP entry, because removal matches on port and
            // protocol only.
            hash.remove(new NetMon.Socket("", 80, PacketType.eTCP));
            Assert.Equal(new NetMon.Socket("", 80, PacketType.eUDP), Assert.Single(hash.SocketsHash.Keys));
        }
    }
}
