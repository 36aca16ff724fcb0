namespace TorriVel.Imager.Core;
public enum WorkflowPage { Home, DeviceType, Questions, Catalogue, Prepare, Done }
