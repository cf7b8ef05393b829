/*
 * Rewrites the rolling-file layout in the log4net configuration beside the application so that it
 * carries a pid converter bound to ProcessIdPatternConverter and the expected conversion pattern.
 * SetLoggingPatternConverters walks every matching layout and calls SetOrCreateConverter and
 * SetAttribute on it. It ORs together whether either helper changed anything and saves the file
 * only then; both helpers return true only when they altered the document.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace IxleRel.Logging
{
    public class LogUpdater : ILogUpdater
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("LogUpdater");
        /// <summary>
        /// Beside the service, as LogUpdateChecker looks for it: a service's working directory is
        /// not its own.
        /// </summary>
        private static readonly string log4netConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogUpdateChecker.Log4netConfigFilename);

        private readonly bool validLog4netConfig;

        
        public LogUpdater(bool validLog4netConfig)
        {
            this.validLog4netConfig = validLog4netConfig;
        }


        public void SetLoggingPatternConverters() 
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(log4netConfigFile);

                XPathNavigator navigator = xmlDocument.CreateNavigator();
                XPathExpression expression = navigator.Compile("/configuration/log4net/appender[@type='log4net.Appender.RollingFileAppender']/layout");
                XPathNodeIterator iterator = navigator.Select(expression);
                bool modified = false;

                while (iterator.MoveNext())
                {
                    // Cloned so that moving into children does not disturb the iterator. The
                    // namespace URI passed below is read from a navigator at the document root,
                    // which has none, so lookups and new nodes are all in no namespace.
                    var current = iterator.Current.Clone();
                    modified |= SetOrCreateConverter(current, "pid", "IxleRel.Logging.ProcessIdPatternConverter,IxleRel", String.Empty, navigator.NamespaceURI);
                    if (current.MoveToChild("conversionPattern", navigator.NamespaceURI))
                    {
                        modified |= SetAttribute(current, String.Empty, "value", navigator.NamespaceURI, "%date{yyyy-MM-dd HH:mm:ss,fffzzz} [%-5pid] [%-2thread] %-5level %logger %message%newline%exception");
                    }
                }

                if (modified)
                {
                    xmlDocument.Save(log4netConfigFile);
                }
            }
            catch ( Exception ex )
            {
                // Any failure, such as a missing or malformed file, is logged, and the file on
                // disk is left untouched.
                log.Error("Unable to update the logging pattern converters", ex);
            }
        }

        /// <summary>
        /// Searches the converter children for one whose name element has a value attribute equal
        /// to name. If found, it climbs from that attribute to the name element, then to the
        /// converter, compares the type value and updates it when different. With no match it
        /// appends converter, name and type elements as the last child of the layout. Example: an
        /// existing pid converter already of the wanted type returns false and leaves the file
        /// unsaved.
        /// </summary>
        private bool SetOrCreateConverter(XPathNavigator navigator, string name, string type, string prefix, string namespaceURI)
        {
            foreach (XPathNavigator nameNav in navigator.Select("converter"))
            {
                var child = nameNav.Clone();
                if (child.MoveToChild("name", namespaceURI))
                {
                    if (child.MoveToAttribute("value", namespaceURI))
                    {
                        if (child.Value == name)
                        {
                            child.MoveToParent();
                            child.MoveToParent();
                            child.MoveToChild("type", namespaceURI);
                            child.MoveToAttribute("value", namespaceURI);
                            if (child.Value == type)
                            {
                                return false;
                            }
                            child.SetValue(type);
                            return true;
                        }
                    }
                }
            }

            using (var newNode = navigator.AppendChild())
            {
                newNode.WriteStartElement(prefix, "converter", namespaceURI);
                newNode.WriteStartElement(prefix, "name", namespaceURI);
                newNode.WriteAttributeString("value", namespaceURI, name);
                newNode.WriteEndElement();
                newNode.WriteStartElement(prefix, "type", namespaceURI);
                newNode.WriteAttributeString("value", namespaceURI, type);
                newNode.WriteEndElement();
                newNode.WriteEndElement();
                return true;
            }
        }

        /// <summary>
        /// Returns false when the node cannot be edited or the attribute already holds the value;
        /// XmlDocument navigators are editable. On a match the navigator is left on the attribute,
        /// and after an update it moves back to the element. A missing attribute is created on the
        /// element.
        /// </summary>
        private bool SetAttribute(XPathNavigator navigator, string prefix, string localName, string namespaceURI, string value)
        {
            if (navigator.CanEdit)
            {
                if (navigator.MoveToAttribute(localName, namespaceURI))
                {
                    if (navigator.Value == value)
                    {
                        return false;
                    }
                    navigator.SetValue(value);
                    navigator.MoveToParent();
                }
                else
                {
                    navigator.CreateAttribute(prefix, localName, namespaceURI, value);
                }

                return true;
            }
            return false;
        }
    }
}
