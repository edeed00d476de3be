/*
 * Keeps a cached two-way map between local sockets and the process IDs that own them, rebuilt from
 * a native snapshot, and passes licensing and process calls through to NMonDll. Lookups trigger
 * RefreshPidsAndSocketLists, which clears and refills both maps, while DoesPidExist only reads
 * what the last refresh left. All state is static, and map access happens inside m_Lock, which the
 * refresh takes again while callers already hold it, relying on the lock being reentrant.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace NetMon
{
    public class NetMonitor
    {
        private static object m_Lock = new Object();
        /// <summary>
        /// Maps each Socket to its PID as a boxed int; since Socket equality uses port and protocol
        /// only, sockets differing just by IP share one entry.
        /// </summary>
        private static Hashtable m_socketToPidHash = new Hashtable();
        /// <summary>
        /// Maps each PID to a SocketHash of its sockets; a PID stays present only while it owns at
        /// least one socket.
        /// </summary>
        private static Hashtable m_pidToSocketsHash = new Hashtable();
        private const int TIME_BETWEEN_LISTS_UPDATE = 1000; /*Milliseconds*/
        private static DateTime m_timeFromLastRefresh = DateTime.MinValue;

        public static bool IsProgramProtected()
        {
            return NMonDll.IsProgramProtected();
        }

        public static bool IsTrialTime()
        {
            return NMonDll.IsTrialTime();
        }

        public static String GetNumberOfDaysLeft()
        {
            return NMonDll.GetNumberOfDaysLeft();
        }

        public static String GetUsername()
        {
            return NMonDll.GetUsername();
        }

        public static bool KillProcess(UInt32 nPid)
        {
            return NMonDll.KillProcess(nPid);
        }

        /// <summary>
        /// Does not refresh, so the answer reflects the last snapshot; nPid is boxed as int to
        /// match the stored keys.
        /// </summary>
        public static bool DoesPidExist(int nPid)
        {
            lock (m_Lock)
            {
                return m_pidToSocketsHash.Contains(nPid);
            }
        }

        public static int GetPidOfSocket(Socket socket)
        {
            int PID = -1;
            if (null != socket)
            {
                lock (m_Lock)
                {
                    // Refreshes when the cache is over one second old or the socket is unknown; a
                    // lookup 400 ms after a refresh for a known socket uses the cache, while an
                    // unknown one forces a new snapshot. Returns -1 if still absent.
                    TimeSpan diff = DateTime.Now - m_timeFromLastRefresh;
                    if ((diff.TotalMilliseconds > TIME_BETWEEN_LISTS_UPDATE) || (!m_socketToPidHash.Contains(socket)))
                    {
                        RefreshPidsAndSocketLists();
                    }
                    if (m_socketToPidHash.Contains(socket))
                    {
                        PID = (int)m_socketToPidHash[socket];
                    }
                }
            }
            return PID;
        }

        public static List<int> GetSecurePidsThatAreNotInTheProvidedList(Hashtable pidList)
        {
            List<int> pids = GetPidsThatAreNotInTheProvidedList(pidList);

            /*
            A connection may be in the middle of closing while the snapshot is taken, and
            we miss it. therefore we refresh and check the list again,
            to reduce as much as we can the chance we missed new connection.
            */
            if (pids.Count > 0)
            {
                // The second pass replaces the first result, so a PID is returned only if it is
                // still missing from pidList after a fresh snapshot.
                RefreshPidsAndSocketLists();
                pids = GetPidsThatAreNotInTheProvidedList(pidList);
            }
            return pids;
        }

        private static List<int> GetPidsThatAreNotInTheProvidedList(Hashtable pidList)
        {
            List<int> pids = new List<int>();
            lock (m_Lock)
            {
                IDictionaryEnumerator myEnumerator = m_pidToSocketsHash.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    // Keys in pidList must be boxed int values to match, since Hashtable compares
                    // keys with Equals; a long key of the same number would not match.
                    if (!pidList.Contains(myEnumerator.Key))
                    {
                        pids.Add((int)myEnumerator.Key);
                    }
                }
            }
            return pids;
        }

        private static void RefreshPidsAndSocketLists()
        {
            try
            {
                lock (m_Lock)
                {
                    int nSockets;
                    // Both maps are emptied before the native call, so a failed snapshot (non-zero
                    // result) leaves them empty while the timestamp is still updated.
                    m_pidToSocketsHash.Clear();
                    m_socketToPidHash.Clear();
                    UInt32 hr = NMonDll.GetSocketsSnapshot(out nSockets);
                    if (hr == 0)
                    {
                        NM_SOCKET s = new NM_SOCKET();
                        for (int i = 0; i < nSockets; i++)
                        {
                            NMonDll.GetSocket(i, ref s);
                            int PID = s.wPID;
                            Socket newSocket = new Socket(s.dwLocalIP, s.wLocalPort, (PacketType)s.dwType);
                            // A repeated port and protocol pair goes to the else branch, where the
                            // first PID recorded wins unless that PID was 0.
                            if (!m_socketToPidHash.Contains(newSocket))
                            {
                                m_socketToPidHash.Add(newSocket, PID);
                                if (m_pidToSocketsHash[PID] == null)
                                {
                                    m_pidToSocketsHash[PID] = new SocketHash();
                                }
                                ((SocketHash)m_pidToSocketsHash[PID]).add(newSocket);
                            }
                            else
                            {
                                int nOldPid = (int)m_socketToPidHash[newSocket];
                                if ((PID != nOldPid) && (nOldPid == 0))
                                {
                                    //replace old pid for this socket since sometime the PID is set to 0, although the connection is already set.
                                    SocketHash oldPidSockets = (SocketHash)m_pidToSocketsHash[nOldPid];
                                    // The socket leaves PID 0's set, and that entry is dropped
                                    // once empty, so DoesPidExist(0) turns false.
                                    oldPidSockets.remove(newSocket);
                                    if (oldPidSockets.SocketsHash.Count == 0)
                                    {
                                        m_pidToSocketsHash.Remove(nOldPid);
                                    }
                                    m_socketToPidHash[newSocket] = PID;
                                    if (m_pidToSocketsHash[PID] == null)
                                    {
                                        m_pidToSocketsHash[PID] = new SocketHash();
                                    }
                                    ((SocketHash)m_pidToSocketsHash[PID]).add(newSocket);
                                }
                            }
                        }
                    }
                    m_timeFromLastRefresh = DateTime.Now;
                }
            }
            catch (Exception)
            {
                // A failure, including native errors, reaches the caller; maps may be partly
                // filled, and the time of the last refresh is left as it was.
                throw;
            }
        }

        public enum WorkingMode
        {
            mode_Vista = 0,
            mode_XP,
            mode_2k,
            mode_NoPID,
            mode_Unknown,
        }

        /// <summary>
        /// The native result is cast straight to WorkingMode, so member order must follow the
        /// native numbering; a number above 4 yields an unnamed value.
        /// </summary>
        public static WorkingMode workingMode
        {
            get { return (WorkingMode)NMonDll.GetWorkingType(); }
        }
    }
}
