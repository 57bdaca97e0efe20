namespace Diktiergeraet.Service.Security;

/// <summary>Which kind of caller presented a request.</summary>
public enum CallerKind { Local, Device, Account }
