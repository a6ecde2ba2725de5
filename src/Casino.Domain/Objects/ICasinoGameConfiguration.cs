namespace Casino.Domain.Objects
{
    /// <summary>
    /// Contract for a game's configuration, where Rtp can be both read and replaced.
    /// </summary>
    public interface ICasinoGameConfiguration
    {
        decimal Rtp { get; set; }
    }
}
