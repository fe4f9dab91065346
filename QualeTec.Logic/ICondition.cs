/*
 * Contract for a condition check whose IsSatisfied reports its result as a string.
 */
namespace QualeTec.Logic
{
    public interface ICondition
    {
        string IsSatisfied();
    }
}
