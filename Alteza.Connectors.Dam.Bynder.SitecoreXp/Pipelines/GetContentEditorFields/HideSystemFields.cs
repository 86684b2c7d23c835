/*
 * Content Editor field-list step that hides the fields named in HiddenFields while the user's
 * option to show system fields is off; in every other case the base rules decide.
 */
using System;
using System.Collections.Generic;
using Sitecore.Data.Fields;
using Sitecore.Data.Templates;
using Sitecore.Shell;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Shell.Applications.ContentEditor.Pipelines.GetContentEditorFields;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetContentEditorFields;

public class HideSystemFields : GetFields
{
    public virtual string HiddenFields { get; set; }

    protected virtual IList<string> FieldsToHide =>
        HiddenFields.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

    protected override bool CanShowField(Field field, TemplateField templateField)
    {
        // Entries are separated by '|' and compared exactly with the field's ID string or its
        // name, so case and braces must match.
        if (!UserOptions.ContentEditor.ShowSystemFields &&
            (FieldsToHide.Contains(field.ID.ToString()) || FieldsToHide.Contains(field.Name)))
        {
            return false;
        }

        return base.CanShowField(field, templateField);
    }
}
