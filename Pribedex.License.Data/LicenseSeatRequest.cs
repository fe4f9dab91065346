namespace Pribedex.License.Data
{
    /// <summary>
    /// Empty on purpose: being non-null in a Request is the whole message.
    /// </summary>
    public class LicenseSeatRequest
    {
        // Just get license settings and update log
    }
}
