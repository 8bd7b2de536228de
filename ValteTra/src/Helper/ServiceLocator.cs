/*
 * Declares a sealed ServiceLocator class that has no members.
 */
using System.Collections.Concurrent;


namespace ValteTra.Helper
{
    public sealed class ServiceLocator
    {
    }
}
