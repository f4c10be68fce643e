namespace Notizi.Services.OneStore;

/// <summary>
/// A file taken from a CAB container (the OneNote package for exported sections
/// and notebooks): its name and its bytes.
/// </summary>
public sealed record CabinetEntry(string Name, byte[] Data);
