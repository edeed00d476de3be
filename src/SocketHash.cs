/*
 * Holds a set of Socket objects as keys of a Hashtable with null values, listing the sockets of
 * one PID for NetMonitor.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace NetMon
{
    public class SocketHash
    {
        private Hashtable m_sockets;
        public SocketHash()
        {
            m_sockets = new Hashtable();
        }

        /// <summary>
        /// Duplicates, judged by Socket.Equals on port and protocol, are skipped, so the first
        /// socket added for a pair is the one kept.
        /// </summary>
        public void add(Socket socket)
        {
            if (!m_sockets.Contains(socket))
            {
                m_sockets.Add(socket, null);
            }
        }

        public void remove(Socket socket)
        {
            if (m_sockets.Contains(socket))
            {
                m_sockets.Remove(socket);
            }
        }

        public void add(String sIp, int nPort, PacketType eProtocol)
        {
            Socket newSocket = new Socket(sIp, nPort, eProtocol);
            if (!m_sockets.Contains(newSocket))
            {
                m_sockets.Add(newSocket, null);
            }
        }

        public void add(uint nIp, int nPort, PacketType eProtocol)
        {
            Socket newSocket = new Socket(nIp, nPort, eProtocol);
            if (!m_sockets.Contains(newSocket))
            {
                m_sockets.Add(newSocket, null);
            }
        }

        /// <summary>
        /// Returns the live table, not a copy; NetMonitor reads its Count to decide when a PID's
        /// entry is empty.
        /// </summary>
        public Hashtable SocketsHash
        {
            get { return m_sockets; }
        }
    }
}
