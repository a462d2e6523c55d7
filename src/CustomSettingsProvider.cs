/*
 * Stores application settings in a flat XML file under the user's local application data folder,
 * with one child element per setting under a Settings root. Initialize must run first, because it
 * sets the file path that both other methods use. GetPropertyValues reads each requested setting
 * back and falls back to the property default when the file, the element or the parse is missing
 * or broken. SetPropertyValues rewrites the whole file, merging the supplied values into the
 * elements already there.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections.Specialized;
using System.Xml;

namespace Obsidian
{
    public class CustomSettingsProvider : SettingsProvider
    {
        // Путь к файлу для хранения настроек
        private string configFilePath;

        /// <summary>
        /// The setter ignores assignments, so the name always follows the running AppDomain's
        /// friendly name.
        /// </summary>
        public override string ApplicationName
        {
            get { return AppDomain.CurrentDomain.FriendlyName; }
            set { }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (string.IsNullOrEmpty(name))
                name = "CustomSettingsProvider";

            if (config == null)
                config = new NameValueCollection();

            base.Initialize(name, config);

            // Определяем путь к файлу настроек
            string appFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Obsidian");
            
            // Creating the folder here means the later Save always has a directory to write into;
            // an existing folder is left as it is.
            Directory.CreateDirectory(appFolder);
            configFilePath = Path.Combine(appFolder, "user.config");
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties)
        {
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            XmlDocument doc = new XmlDocument();

            // Загружаем XML-документ, если файл существует
            if (File.Exists(configFilePath))
            {
                try
                {
                    doc.Load(configFilePath);
                }
                catch
                {
                    // Если файл поврежден, создаем новый документ
                    doc = new XmlDocument();
                }
            }

            // Обрабатываем каждое свойство
            foreach (SettingsProperty property in properties)
            {
                // Values start clean, so loading a setting never marks it as changed.
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                value.IsDirty = false;

                try
                {
                    // Ищем свойство в XML
                    XmlNode node = doc.SelectSingleNode("/Settings/" + property.Name);
                    // Only a direct child of the Settings root matches. Its text is passed on as
                    // the serialized value, and a missing element falls back to the declared
                    // default.
                    if (node != null)
                    {
                        value.SerializedValue = node.InnerText;
                    }
                    else
                    {
                        value.SerializedValue = property.DefaultValue;
                    }
                }
                catch
                {
                    // Any XPath error, such as a property name that is not a valid element name,
                    // also falls back to the default.
                    value.SerializedValue = property.DefaultValue;
                }

                values.Add(value);
            }

            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root;

            // Загружаем или создаем новый XML-документ
            if (File.Exists(configFilePath))
            {
                try
                {
                    doc.Load(configFilePath);
                    root = doc.DocumentElement;
                }
                catch
                {
                    doc = new XmlDocument();
                    root = doc.CreateElement("Settings");
                    doc.AppendChild(root);
                }
            }
            else
            {
                root = doc.CreateElement("Settings");
                doc.AppendChild(root);
            }

            // Перебираем и сохраняем значения
            foreach (SettingsPropertyValue value in values)
            {
                // Ищем или создаем узел для свойства
                XmlElement node = (XmlElement)root.SelectSingleNode("/Settings/" + value.Name);
                // Elements in the file for settings that are not in this batch stay untouched,
                // because only matching elements are updated or appended.
                if (node == null)
                {
                    node = doc.CreateElement(value.Name);
                    root.AppendChild(node);
                }

                // Устанавливаем значение
                node.InnerText = value.SerializedValue?.ToString() ?? "";
            }

            // Сохраняем документ
            doc.Save(configFilePath);
        }
    }
}
