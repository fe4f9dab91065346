using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Placed on an attribute class, states the base types that the types marked with that attribute must derive from.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  [BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    public BaseTypeRequiredAttribute(Type baseType)
    {
      // Each instance names a single base type. AllowMultiple lets several be stacked on one
      // class.
      BaseTypes = new[] { baseType };
    }

    public Type[] BaseTypes { get; private set; }
  }
}
