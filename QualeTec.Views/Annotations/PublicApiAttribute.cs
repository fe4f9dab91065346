/*
 * Attribute marking public API, optionally with a comment that is discarded.
 */
using System;
namespace QualeTec.Views.Annotations
{
  [MeansImplicitUse]
  public sealed class PublicAPIAttribute : Attribute
  {
    public PublicAPIAttribute()
    {
    }

    public PublicAPIAttribute(string comment)
    {
    }
  }
}
