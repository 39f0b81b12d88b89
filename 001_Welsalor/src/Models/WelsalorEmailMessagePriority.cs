namespace Welsalor.Models
{
    /// <summary>
    /// The values are spaced by 10, so they order the priorities.
    /// </summary>
    public enum WelsalorEmailMessagePriority
    {
        Low = 10,
        Normal = 20,
        High = 30,
    }
}
