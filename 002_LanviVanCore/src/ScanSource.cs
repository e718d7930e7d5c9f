namespace LanviVan.Core;

/// <summary>Qué disparó un escaneo (se guarda en el historial y se muestra en la interfaz).</summary>
public enum ScanSource { Realtime, Manual, Quick, Full, Custom, Usb, Scheduled, Process, Behavior, Rescan, Amsi }

/// <summary>Resultado de escanear una ruta.</summary>
public enum ScanVerdict { Clean, Infected, Error, Skipped }
