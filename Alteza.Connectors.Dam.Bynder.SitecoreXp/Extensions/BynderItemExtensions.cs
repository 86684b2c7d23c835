/*
 * Reads Bynder selections stored in Sitecore fields. The field value is XML whose inner text is
 * JSON, which is deserialized into an AssetSelection. The Item overloads look up the field by name
 * or ID and return null if the item or field is missing, then pass the Field to the Field
 * overload. The single-asset, multi-asset and file readers all go through GetAssetSelection, which
 * first checks the field's type key against a fixed list. GetDerivative then picks a named file
 * out of an asset.
 */
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions
{
    public static class BynderItemExtensions
    {
        #region All

        public static AssetSelection GetAssetSelection(this Item item, string fieldName)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldName];
            if (field == null)
                return null;

            return GetAssetSelection(field);
        }

        public static AssetSelection GetAssetSelection(this Item item, ID fieldId)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldId];
            if (field == null)
                return null;

            return GetAssetSelection(field);
        }

        /// <summary>
        /// Returns null for a non-asset field, an empty value, empty inner text, or XML or JSON
        /// that fails to parse. A parse failure is logged and not rethrown, so callers only ever
        /// see null.
        /// </summary>
        public static AssetSelection GetAssetSelection(this Field field)
        {
            if (!IsAssetField(field))
                return null;

            if (string.IsNullOrEmpty(field.Value))
                return null;

            try
            {
                // The field value is XML wrapping the JSON selection, so take the inner text of that XML.
                var fieldConfiguration = new XmlDocument();
                fieldConfiguration.LoadXml(field.Value);
                // InnerText joins every text node, so a value like <link>JSON</link>, with or
                // without CDATA, yields just the JSON text.
                var xmlDecodedValue = fieldConfiguration.InnerText;

                if (string.IsNullOrEmpty(xmlDecodedValue))
                    return null;

                // Now deserialize the inner text of the field from JSON
                return JsonConvert.DeserializeObject<AssetSelection>(
                    xmlDecodedValue
                );
            }
            catch (Exception exc)
            {
                ServiceLocator.LoggingService.LogError("BynderItemExtensions.GetAssetSelection failed to extract JSON from field.", exc);
            }

            return null;
        }

        public static bool IsAssetField(this Item item, string fieldName)
        {
            // A missing field gives a null Field, and the Field overload turns that into false.
            return item != null && item.Fields[fieldName].IsAssetField() == true;
        }

        public static bool IsAssetField(this Item item, ID fieldId)
        {
            return item != null && item.Fields[fieldId].IsAssetField() == true;
        }

        public static bool IsAssetField(this Field field)
        {
            if (field == null)
                return false;

            // The match is an exact, case-sensitive string comparison against the listed type
            // keys. Any other type returns false, and the readers then return null.
            switch (field.TypeKey)
            {
                case "hdisimagesingleasset":
                case "hdisimagemultiasset":
                case "hdisimagesinglefile":
                case "hdisvideosinglefile":
                case "hdisgenerallink":
                case "hdisgenerallinksearch":
                case "hdisfile":
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #region Asset

        public static Asset GetSingleAsset(this Item item, string fieldName)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldName];
            if (field == null)
                return null;

            return GetSingleAsset(field);
        }

        public static Asset GetSingleAsset(this Item item, ID fieldId)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldId];
            if (field == null)
                return null;

            return GetSingleAsset(field);
        }

        public static Asset GetSingleAsset(this Field field)
        {
            if (field == null)
                return null;

            var assetField = field.GetAssetSelection();
            if (assetField == null)
                return null;

            // The json data stored in the field is taken to hold one and only 1 selected image.
            if (assetField.Assets  == null)
                return null;

            // Only the first asset is returned and any others are ignored. An empty list gives
            // null.
            return assetField.Assets.FirstOrDefault();
        }

        public static IEnumerable<Asset> GetMultiAssets(this Item item, string fieldName)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldName];
            if (field == null)
                return null;

            return field.GetMultiAssets();
        }

        public static IEnumerable<Asset> GetMultiAssets(this Item item, ID fieldId)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldId];
            if (field == null)
                return null;

            return field.GetMultiAssets();
        }

        public static IEnumerable<Asset> GetMultiAssets(this Field field)
        {
            if (field == null)
                return null;

            // Returns null rather than an empty sequence when the field is not an asset field, is
            // empty or fails to parse, so callers must check for null.
            return field.GetAssetSelection()?.Assets;
        }

        #endregion

        #region File

        public static AssetFile GetSingleFile(this Item item, string fieldName)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldName];
            if (field == null)
                return null;

            return GetSingleFile(field);
        }

        public static AssetFile GetSingleFile(this Item item, ID fieldId)
        {
            if (item == null)
                return null;

            var field = item.Fields[fieldId];
            if (field == null)
                return null;

            return GetSingleFile(field);
        }

        public static AssetFile GetSingleFile(this Field field)
        {
            if (field == null)
                return null;

            var file = field.GetAssetSelection();
            // The selection's File property is returned directly and is null when the selection
            // has no file.
            return file?.File;
        }

        #endregion

        #region Derivative

        public static AssetFile GetDerivative(this Asset asset, string derivativeName)
        {
            if (asset == null)
                return null;

            var files = asset.Files;
            if (files == null)
                return null;

            // The name match ignores case, so "Thumbnail" finds a file named "thumbnail". The
            // first match wins, and no match gives null.
            return files.FirstOrDefault(f => f.Name.Equals(derivativeName, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
