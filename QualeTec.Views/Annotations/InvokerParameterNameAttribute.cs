using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Marks a parameter that receives the name of a parameter of the calling method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class InvokerParameterNameAttribute : Attribute
  {
  }
}
