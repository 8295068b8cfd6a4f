// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client) and the ViGEmBus driver: the
// exceptions the app catches.

namespace Nefarius.ViGEm.Client.Exceptions;

/// <summary>The bus driver is not installed.</summary>
public sealed class VigemBusNotFoundException() : Exception("The ViGEmBus driver is not installed.");

/// <summary>The bus driver refused the connection.</summary>
public sealed class VigemBusAccessFailedException() : Exception("Access to the ViGEmBus driver was refused.");

/// <summary>The pad is not plugged in.</summary>
public sealed class VigemTargetNotPluggedInException() : Exception("The virtual pad is not plugged in.");
