/*
 * XmlSerializer model of an assemblyBinding configuration element. It holds a list of
 * dependentAssembly entries, each pairing an assemblyIdentity (name, publicKeyToken, culture) with
 * a bindingRedirect (oldVersion, newVersion), all carried as XML attributes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace IxleRel.Updating
{
    [XmlRoot(ElementName = "assemblyIdentity")]
    public class AssemblyIdentity
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// XmlSerializer omits publicKeyToken when the property equals this default.
        /// </summary>
        [DefaultValue("")]
        [XmlAttribute(AttributeName = "publicKeyToken")]
        public string PublicKeyToken { get; set; }

        [XmlAttribute(AttributeName = "culture")]
        public string Culture { get; set; }
    }

    [XmlRoot(ElementName = "bindingRedirect")]
    public class BindingRedirect
    {
        [XmlAttribute(AttributeName = "oldVersion")]
        public string OldVersion { get; set; }

        [XmlAttribute(AttributeName = "newVersion")]
        public string NewVersion { get; set; }
    }

    [XmlRoot(ElementName = "dependentAssembly")]
    public class DependentAssembly
    {
        [XmlElement(ElementName = "assemblyIdentity")]
        public AssemblyIdentity AssemblyIdentity { get; set; }

        [XmlElement(ElementName = "bindingRedirect")]
        public BindingRedirect BindingRedirect { get; set; }
    }

    /// <summary>
    /// Each class's XmlRoot sets its element name when it is serialized as the document root; only
    /// this one also names the asm.v1 namespace.
    /// </summary>
    [XmlRoot(ElementName = "assemblyBinding", Namespace = "urn:schemas-microsoft-com:asm.v1")]
    public class AssemblyBinding
    {
        [XmlElement(ElementName = "dependentAssembly")]
        public List<DependentAssembly> DependentAssembly { get; set; }
    }
}
