using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// Marks a method or constructor that takes a format string, naming the parameter that holds it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    /// <param name="formatParameterName">Specifies which parameter of an annotated method should be treated as format-string</param>
    public StringFormatMethodAttribute(string formatParameterName)
    {
      // Holds the parameter name as text, so renaming that parameter means updating this argument.
      FormatParameterName = formatParameterName;
    }

    [UsedImplicitly]
    public string FormatParameterName { get; private set; }
  }
}
