namespace Daldevel.Private.Business.Options
{
    /// <summary>
    /// Saved list of most recently used items.
    /// </summary>
    public class MruInfo
    {
    }
}
