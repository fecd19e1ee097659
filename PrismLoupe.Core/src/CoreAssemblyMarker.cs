/*
 * An empty sealed class with no members, serving only as a type.
 */
namespace PrismLoupe.Core;

public sealed class CoreAssemblyMarker;
