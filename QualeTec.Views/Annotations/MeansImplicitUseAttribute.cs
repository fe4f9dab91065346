using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Placed on an attribute class, states that a symbol marked with that attribute is used
  /// implicitly, so it is not reported as unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = true)]
  public sealed class MeansImplicitUseAttribute : Attribute
  {
  }
}
