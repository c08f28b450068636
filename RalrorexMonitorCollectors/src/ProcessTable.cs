/*
 * Takes a Toolhelp snapshot of all processes and turns each record into a ProcessEntry holding the
 * PID, parent PID, executable name and thread count. Returns an empty list if the snapshot or the
 * first enumeration step fails.
 */
using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Processes;

namespace Ralrorex.Monitor.Collectors;

public static class ProcessTable
{
    private const uint SnapProcess = 0x2;

    private const nint InvalidHandleValue = -1;

    public static unsafe List<ProcessEntry> Snapshot()
    {
        var entries = new List<ProcessEntry>(512);

        var snapshot = Kernel32.CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snapshot == InvalidHandleValue)
        {
            return entries;
        }

        try
        {
            // dwSize must be set to the struct size before Process32First, or the call fails.
            var record = new Kernel32.PROCESSENTRY32W { dwSize = (uint)sizeof(Kernel32.PROCESSENTRY32W) };
            if (!Kernel32.Process32First(snapshot, ref record))
            {
                return entries;
            }

            do
            {
                // szExeFile is a null-terminated fixed buffer, and the char* constructor reads up
                // to the terminator.
                var name = new string(&record.szExeFile.FixedElementField);
                entries.Add(new ProcessEntry(
                    (int)record.th32ProcessID,
                    (int)record.th32ParentProcessID,
                    name,
                    (int)record.cntThreads));
            }
            while (Kernel32.Process32Next(snapshot, ref record));
        }
        finally
        {
            // The finally block closes the snapshot on every path, including the early return.
            Kernel32.CloseHandle(snapshot);
        }

        return entries;
    }
}
