/*
 * Declares the entry points of the native nmon.dll library: a socket snapshot read one record at a
 * time into NM_SOCKET, process termination, working-mode lookup and licensing queries. NetMonitor
 * calls GetSocketsSnapshot first, then GetSocket for each index below the count it returned.
 */
using System;
using System.Runtime.InteropServices;

namespace NetMon
{
    /// <summary>
    /// Field order and types follow the native record that GetSocket fills; dwType is cast to
    /// PacketType, whose first three members line up with its values.
    /// </summary>
    public struct NM_SOCKET 
    {
	    public uint		dwType;				// 0 - TCP, 1 - UDP, 2 - Spoofed
        public uint     dwLocalIP;
        public ushort   wLocalPort;
        public ushort   wPID;
    };

    public class NMonDll
    {
        [DllImport("nmon.dll")]
        public static extern UInt32 GetSocketsSnapshot(out int nSockets);

        [DllImport("nmon.dll")]
        public static extern bool InstallArmadilloCode(string nName, string nKey);

        [DllImport("nmon.dll")]
        public static extern void GetSocket(int nSocket, ref NM_SOCKET pSocket);

        [DllImport("nmon.dll")]
        public static extern int GetWorkingType();

        [DllImport("nmon.dll")]
        public static extern bool IsProgramProtected();

        [DllImport("nmon.dll")]
        public static extern bool IsTrialTime();

        [DllImport("nmon.dll")]
        public static extern String GetNumberOfDaysLeft();

        [DllImport("nmon.dll")]
        public static extern String GetUsername();

        [DllImport("nmon.dll")]
        public static extern bool KillProcess(UInt32 nPid);
    }
}
