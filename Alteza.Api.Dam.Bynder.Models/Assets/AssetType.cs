namespace Alteza.Api.Dam.Bynder.Models.Assets
{
    /// <summary>
    /// Provides a list of asset types.
    /// </summary>
    public enum AssetType
    {
        /// <summary>
        /// Image assets.
        /// </summary>
        Image = 0,

        /// <summary>
        /// Video assets.
        /// </summary>
        Video = 1,

        /// <summary>
        /// Document assets.
        /// </summary>
        Document = 2,

        /// <summary>
        /// Audio assets.
        /// </summary>
        Audio = 3,
    }
}
