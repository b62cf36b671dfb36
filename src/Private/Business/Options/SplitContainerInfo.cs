namespace Daldevel.Private.Business.Options
{
    /// <summary>
    /// Saved layout of a SplitContainer.
    /// </summary>
    public class SplitContainerInfo
    {
    }
}
