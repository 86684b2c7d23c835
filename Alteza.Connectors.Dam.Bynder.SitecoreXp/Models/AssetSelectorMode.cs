namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Models
{
    /// <summary>
    /// Selection modes of the asset selector; the name is passed to it as the "mode" parameter.
    /// </summary>
    public enum AssetSelectorMode
    {
        SingleSelect,
        MultiSelect,
        SingleSelectFile
    }
}
