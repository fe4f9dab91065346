namespace Pribedex.Core.ArgParse
{
    /// <summary>
    /// Whether parsing goes on; a switch's function sets Stop to end it.
    /// </summary>
    public enum Running
    {
        Continue,
        Stop
    }
}
