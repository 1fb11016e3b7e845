/*
 * Declares the two portal kinds, Emniyet and Jandarma.
 */
namespace FendeVik.Core.Session;

/// <summary>
/// Emniyet is zero, so uninitialized values default to it.
/// </summary>
public enum PortalKind { Emniyet, Jandarma }
