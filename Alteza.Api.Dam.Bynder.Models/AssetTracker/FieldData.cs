using Alteza.Api.Dam.Bynder.Models.Assets;

namespace Alteza.Api.Dam.Bynder.Models.AssetTracker
{
    /// <summary>
    /// Provides the field data model instance.
    /// </summary>
    public class FieldData
    {
        /// <summary>
        /// Gets or sets the field ID of the selection control.
        /// </summary>
        public string FieldId { get; set; }

        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the asset selection.
        /// </summary>
        public AssetSelection Value { get; set; }
    }
}
