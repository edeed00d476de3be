/*
 * Represents a local endpoint as port, protocol and an IPv4 address held as a number or as text,
 * with equality defined so it can key the Hashtables in NetMonitor and SocketHash.
 */
using System;

namespace NetMon
{
    public enum PacketType
    {
        eTCP,
        eUDP,
        eSPOOFED,
        eOTHER
    };

    public class Socket
    {
        private int             m_nPort;
        private UInt32          m_nIp;
        private String          m_sIp;
        /// <summary>
        /// True when m_nIp holds a value whose text form has not yet been built into m_sIp.
        /// </summary>
        private bool            m_bIsNumIpSet;
        private PacketType      m_eProtocol;

        public UInt32 NIp
        {
            get { return m_nIp; }
            set { m_nIp = value; m_bIsNumIpSet = true; }
        }

        public String Ip
        {
            get
            {
                if (m_bIsNumIpSet)
                {
                    // The lowest byte comes first, so 0x0100007F formats as 127.0.0.1.
                    m_sIp = String.Format("{0}.{1}.{2}.{3}", m_nIp & 0xFF,
                        (m_nIp >> 8) & 0xFF,
                        (m_nIp >> 16) & 0xFF,
                        (m_nIp >> 24) & 0xFF);
                    // Clearing the flag caches the string until the next NIp assignment.
                    m_bIsNumIpSet = false;
                }
                return m_sIp;
            }
            set
            {
                m_sIp = value;
                m_bIsNumIpSet = false;
            }
        }

        public PacketType Protocol
        {
            get { return m_eProtocol; }
            set { m_eProtocol = value; }
        }

        public int Port
        {
            get { return m_nPort; }
            set { m_nPort = value; }
        }

        public Socket(String sIp, int nPort, PacketType eProtocol)
        {
            m_nPort = nPort;
            m_sIp = sIp;
            m_bIsNumIpSet = false;
            m_eProtocol = eProtocol;
        }

        public Socket(UInt32 nIp, int nPort, PacketType eProtocol)
        {
            m_nPort = nPort;
            m_nIp = nIp;
            m_bIsNumIpSet = true;
            m_eProtocol = eProtocol;
        }

        public Socket()
        {
            m_nPort = 0;
            m_sIp = "";
            m_bIsNumIpSet = false;
            m_eProtocol = PacketType.eOTHER;
        }

        /// <summary>
        /// Port alone is the hash, consistent with Equals since equal sockets share a port; sockets
        /// on one port with different protocols land in the same bucket.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return m_nPort;
        }

        public override bool Equals(Object obj)
        {
            // Exact type check, so a subclass instance never equals a Socket.
            if (obj == null || obj.GetType() != typeof(Socket))
            {
                return false;
            }
            Socket other = (Socket)obj;
            // IP is ignored: two endpoints on the same port and protocol count as equal whatever
            // their addresses.
            return ( (m_nPort == other.m_nPort) && (m_eProtocol == other.m_eProtocol) );
        }
    }
}
