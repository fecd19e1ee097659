/*
 * An empty sealed class that declares no members, state or behaviour.
 */
namespace PrismLoupe.Infrastructure;

public sealed class InfrastructureAssemblyMarker
{
}
