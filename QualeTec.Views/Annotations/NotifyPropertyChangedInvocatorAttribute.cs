using System;
namespace CoreWpf.Annotations
{
  /// <summary>
  /// Indicates that the method raises PropertyChanged for the property named by its string
  /// parameter.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
  }
}
