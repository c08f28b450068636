namespace Ralrorex.Monitor.App.ViewModels;

/// <summary>
/// Fila de la tabla del monitoreo por proceso. Textos de rate ya
/// formateados.
/// </summary>
public sealed record ProcessRow(
    int Pid, string Name,
    string Cpu, string Ram, string Disk,
    int Threads, int Handles, bool IsMain);

/// <summary>Fila de barra para desglose.</summary>
public sealed record BarRow(string Name, double Percent, string Text);

/// <summary>Fila de dato suelto (etiqueta · valor).</summary>
public sealed record InfoRow(string Label, string Value);
