namespace Ralrorex.Monitor.App.ViewModels;

/// <summary>What a performance card tracks.</summary>
public enum CardKind { Cpu, Ram, Gpu, Vram, Disk, Network, Fps, GpuTemp }
