using System;
namespace CoreWpf.Annotations
{
  /// <summary>
  /// Indicates that the marked parameter, field, property or return value is never null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field)]
  public sealed class NotNullAttribute : Attribute
  {
  }
}
