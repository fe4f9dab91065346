using System;
namespace QualeTec.Views.Annotations
{
  /// <summary>
  /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
  /// is an MVC master. Use this attribute to suppress the "Value is not resolved" warning.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {
  }
}
