namespace Casino.Domain.Objects
{
    /// <summary>
    /// Holds one game's configuration: a settable Rtp value, kept as a decimal.
    /// </summary>
    public class CasinoGameConfiguration : ICasinoGameConfiguration
    {
        public decimal Rtp { get; set; }
    }
}
