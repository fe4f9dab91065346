using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Indicates that the marked symbol is used implicitly (e.g. via reflection), so it is not
  /// reported as unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, Inherited = false)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
  }
}
