namespace Alteza.Api.Dam.Bynder.Models.Assets
{
    /// <summary>
    /// Enumerates selection types.
    /// </summary>
    public enum AssetSelectionType
    {
        /// <summary>
        /// When assets are selected by Bynder.
        /// </summary>
        Assets = 0,

        /// <summary>
        /// When files have been uploaded by the user.
        /// </summary>
        File = 1
    }
}
