using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Indicates that a parameter is a delegate that will be invoked during method execution.
  /// Use this annotation to suppress the 'access to modified closure' warnings.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute
  {
  }
}
