using System;

namespace JetBrains.Annotations
{
    /// <summary>
    /// Indicates that the value of the marked element could be null sometimes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
    internal sealed class CanBeNullAttribute : Attribute
    {
    }
}
