// Stand-in for the Sitecore host (data): an in-memory database of templates and items, fields,
// media items and languages. Only what the module calls, plus the least a host needs to create
// templates and items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    public class ID
    {
        private readonly Guid guid;

        public ID(string id) : this(Guid.Parse(id))
        {
        }

        public ID(Guid guid)
        {
            this.guid = guid;
        }

        public static ID NewID => new ID(Guid.NewGuid());

        public static ID Null => new ID(Guid.Empty);

        public override string ToString() => guid.ToString("B").ToUpperInvariant();

        public override bool Equals(object obj) => obj is ID other && other.guid == guid;

        public override int GetHashCode() => guid.GetHashCode();
    }

    public class Database
    {
        private readonly Dictionary<ID, Item> items = new Dictionary<ID, Item>();

        public Database(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Creates an item of the template under the given path, e.g. "/sitecore/content/Home".
        /// </summary>
        public Item CreateItem(ID id, string path, TemplateItem template)
        {
            return items[id] = new Item(id, path, template, this);
        }

        public Item GetItem(ID id) => id != null && items.TryGetValue(id, out var item) ? item : null;

        public Item GetItem(string idOrPath)
        {
            return Guid.TryParse(idOrPath, out var guid) ? GetItem(new ID(guid)) : items.Values.FirstOrDefault(i => string.Equals(i.Paths.FullPath, idOrPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The language is ignored and the one set of values comes back; Sitecore returns the
        /// item's version in that language.
        /// </summary>
        public Item GetItem(string id, Language language) => GetItem(id);
    }
}

namespace Sitecore.Data.Managers
{
    public static class TemplateManager
    {
        public static TemplateItem GetTemplate(Item item) => item.Template;
    }
}

namespace Sitecore.Data.Templates
{
    /// <summary>
    /// The stand-in keeps a template's fields as <see cref="TemplateFieldItem"/>s; this is only the
    /// parameter type the content editor passes.
    /// </summary>
    public class TemplateField
    {
    }
}

namespace Sitecore.Data.Items
{
    public class TemplateFieldItem
    {
        public TemplateFieldItem(ID id, string name, string type)
        {
            ID = id;
            Name = name;
            Type = type;
        }

        public ID ID { get; }
        public string Name { get; }
        public string Type { get; }
    }

    public class TemplateItem
    {
        private readonly TemplateFieldItem[] ownFields;
        private readonly TemplateItem[] baseTemplates;

        public TemplateItem(ID id, string name, TemplateItem[] baseTemplates, params TemplateFieldItem[] fields)
        {
            ID = id;
            Name = name;
            this.baseTemplates = baseTemplates ?? new TemplateItem[0];
            ownFields = fields;
        }

        public ID ID { get; }
        public string Name { get; }

        /// <summary>
        /// The template's own fields, then those of its base templates.
        /// </summary>
        public TemplateFieldItem[] Fields => ownFields.Concat(baseTemplates.SelectMany(t => t.Fields)).GroupBy(f => f.ID).Select(g => g.First()).ToArray();

        public bool DescendsFromOrEquals(ID templateId) => ID.Equals(templateId) || baseTemplates.Any(t => t.DescendsFromOrEquals(templateId));
    }

    public class BaseItem
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A field of the template is found by name or by ID text; any other key stands for itself.
        /// </summary>
        public string this[string fieldName]
        {
            get => values.TryGetValue(Key(fieldName), out var value) ? value : string.Empty;
            // Writes are stored at once with no editing check; Sitecore throws when a field is
            // written outside BeginEdit and EndEdit.
            set => values[Key(fieldName)] = value;
        }

        internal virtual string Key(string fieldName) => fieldName;
    }

    public class Item : BaseItem
    {
        public Item(ID id, string path, TemplateItem template, Database database)
        {
            ID = id;
            Template = template;
            Database = database;
            Paths = new ItemPath { FullPath = path };
            Name = path.Split('/').Last();
            Fields = new FieldCollection(this);
            Editing = new ItemEditing(this);
        }

        public ID ID { get; }
        public string Name { get; }
        public TemplateItem Template { get; }
        public Database Database { get; }
        public ItemPath Paths { get; }
        /// <summary>
        /// Each item has the single version 1 here; a Sitecore item can have several versions per
        /// language.
        /// </summary>
        public ItemVersion Version { get; } = new ItemVersion { Number = 1 };
        public FieldCollection Fields { get; }
        public ItemEditing Editing { get; }

        public string this[ID fieldId]
        {
            get => this[fieldId.ToString()];
            set => this[fieldId.ToString()] = value;
        }

        internal override string Key(string fieldName)
        {
            return Template.Fields.FirstOrDefault(f => f.ID.ToString().Equals(fieldName, StringComparison.OrdinalIgnoreCase) || f.Name == fieldName)?.ID.ToString() ?? fieldName;
        }
    }

    public class ItemPath
    {
        public string FullPath { get; set; }
    }

    public class ItemVersion
    {
        public int Number { get; set; }

        public override string ToString() => Number.ToString();
    }

    public class ItemEditing
    {
        private readonly Item item;

        public ItemEditing(Item item)
        {
            this.item = item;
        }

        /// <summary>
        /// Does nothing here; in Sitecore it puts the item into the editing mode that field writes
        /// need.
        /// </summary>
        public void BeginEdit()
        {
        }

        /// <summary>
        /// Raises item:saved for the item.
        /// </summary>
        public bool EndEdit()
        {
            // Only item:saved is raised, with the item as its one parameter, and nothing is stored
            // here because writes are already stored; Sitecore raises item:saving first and passes
            // the item's changes too.
            Events.Event.RaiseEvent("item:saved", item);
            return true;
        }
    }

    public class FieldCollection : IEnumerable<Field>
    {
        private readonly Item item;

        public FieldCollection(Item item)
        {
            this.item = item;
        }

        public Field this[string fieldName] => this.FirstOrDefault(f => f.Name == fieldName || f.ID.ToString().Equals(fieldName, StringComparison.OrdinalIgnoreCase));

        public Field this[ID fieldId] => this.FirstOrDefault(f => f.ID.Equals(fieldId));

        /// <summary>
        /// Lists every field of the template; Sitecore's collection holds only the fields read so
        /// far unless ReadAll is called.
        /// </summary>
        public IEnumerator<Field> GetEnumerator() => item.Template.Fields.Select(f => new Field(f, item)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MediaItem
    {
        public MediaItem(Item item)
        {
            InnerItem = item;
        }

        public Item InnerItem { get; }

        public static implicit operator MediaItem(Item item) => item == null ? null : new MediaItem(item);
    }
}

namespace Sitecore.Data.Fields
{
    public class Field
    {
        private readonly TemplateFieldItem definition;

        public Field(TemplateFieldItem definition, Item item)
        {
            this.definition = definition;
            Item = item;
        }

        public ID ID => definition.ID;
        public string Name => definition.Name;
        public string Type => definition.Type;
        public string TypeKey => definition.Type.ToLowerInvariant();
        public Item Item { get; }

        public string Value
        {
            get => Item[ID];
            set => Item[ID] = value;
        }
    }

    public class CustomField
    {
        public CustomField(Field innerField)
        {
            InnerField = innerField;
        }

        public Field InnerField { get; }

        /// <summary>
        /// The attributes of the value's root element, e.g. url and text of &lt;link url="…" text="…"/&gt;.
        /// </summary>
        public Dictionary<string, string> GetAttributes()
        {
            var xml = new Shell.Applications.ContentEditor.XmlValue(InnerField.Value, "root").Xml.DocumentElement;
            return xml.Attributes.OfType<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value);
        }
    }

    public class LinkField : CustomField
    {
        public LinkField(Field innerField) : base(innerField)
        {
        }

        public static implicit operator LinkField(Field field) => field == null ? null : new LinkField(field);
    }

    public class ImageField : CustomField
    {
        public ImageField(Field innerField) : base(innerField)
        {
        }

        /// <summary>
        /// The media item named by the value's mediaid attribute.
        /// </summary>
        public MediaItem MediaItem => InnerField.Item.Database.GetItem(GetAttributes().TryGetValue("mediaid", out var id) ? id : null);

        public static explicit operator ImageField(Field field) => field == null ? null : new ImageField(field);
    }
}

namespace Sitecore.Globalization
{
    public class Language
    {
        public string Name { get; private set; }

        public static Language Parse(string name) => new Language { Name = name };
    }

    public static class Translate
    {
        /// <summary>
        /// Returns the key untranslated; Sitecore first looks it up in its translation dictionary.
        /// </summary>
        public static string Text(string key) => key;

        public static string Text(string key, params object[] parameters) => string.Format(key, parameters);
    }
}
