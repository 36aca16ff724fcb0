namespace TorriVel.Imager.Core;
public enum InstallationKind { Pc, Device, Other }
