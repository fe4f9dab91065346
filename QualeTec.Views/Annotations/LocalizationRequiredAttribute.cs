/*
 * Attribute that marks any element as needing localization or not. The parameterless form means
 * required, and two instances compare equal when their Required flags match.
 */
using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Indicates that marked element should be localized or not
  /// </summary>
  [AttributeUsage(AttributeTargets.All, Inherited = true)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    public LocalizationRequiredAttribute() : this(true)
    {
    }

    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    [UsedImplicitly]
    public bool Required { get; private set; }

    public override bool Equals(object obj)
    {
      var attribute = obj as LocalizationRequiredAttribute;
      // Null or any other type compares unequal.
      return attribute != null && attribute.Required == Required;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }
}
