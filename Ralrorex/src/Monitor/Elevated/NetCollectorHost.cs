/*
 * Kernel network events arrive through the session set up by CollectorHost.Run, each adding its
 * byte count to a running total for its process. The same host asks for a serialized snapshot of
 * the totals and passes the set of living process ids so the others are dropped. The event
 * handlers, the snapshot and the pruning all touch the totals only under one lock.
 */
using System.Net;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Ralrorex.Monitor.Core.Net;

namespace Ralrorex.Monitor.Elevated;

/// <summary>
/// The <c>--net-collector</c> helper: the kernel's TCP/IP and UDP events give each process's bytes
/// received and sent (loopback, 127/8 and ::1, counted apart), written in <see cref="NetProtocol"/>'s framing.
/// </summary>
public static class NetCollectorHost
{
    public static bool IsCollectorCommand(string[] args) => CollectorHost.Matches(args, "--net-collector");

    public static int Run(string[] args)
    {
        // Per process id and cumulative; an entry leaves only when its pid is missing from the
        // living set.
        var totals = new Dictionary<int, NetTotals>();
        var gate = new Lock();

        void Add(int pid, int size, IPAddress? source, IPAddress? destination, bool received)
        {
            // Events with no process or no bytes are ignored.
            if (pid <= 0 || size <= 0) return;
            var loopback = (source is not null && IPAddress.IsLoopback(source)) || (destination is not null && IPAddress.IsLoopback(destination));
            lock (gate)
            {
                // A process seen for the first time starts from the default totals.
                var t = totals.GetValueOrDefault(pid);
                totals[pid] = (loopback, received) switch
                {
                    (false, true) => t with { Received = t.Received + size },
                    (false, false) => t with { Sent = t.Sent + size },
                    (true, true) => t with { LoopbackReceived = t.LoopbackReceived + size },
                    (true, false) => t with { LoopbackSent = t.LoopbackSent + size },
                };
            }
        }

        return CollectorHost.Run(args, "Net", session =>
        {
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            var kernel = session.Source.Kernel;
            kernel.TcpIpRecv += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, true);
            kernel.TcpIpSend += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, false);
            // IPv4 and IPv6 arrive as separate events, so each direction is subscribed for both.
            kernel.TcpIpRecvIPV6 += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, true);
            kernel.TcpIpSendIPV6 += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, false);
            kernel.UdpIpRecv += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, true);
            kernel.UdpIpSend += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, false);
            kernel.UdpIpRecvIPV6 += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, true);
            kernel.UdpIpSendIPV6 += d => Add(d.ProcessID, d.size, d.saddr, d.daddr, false);
        },
        () => { lock (gate) return NetProtocol.Serialize(totals); },
        alive => { lock (gate) foreach (var pid in totals.Keys.Where(p => !alive.Contains(p)).ToList()) totals.Remove(pid); });
    }
}
