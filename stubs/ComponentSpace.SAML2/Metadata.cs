// Stand-in for ComponentSpace's commercial SAML library (ComponentSpace.SAML2.Metadata), which no
// package registry serves. It reads SAML 2.0 metadata (urn:oasis:names:tc:SAML:2.0:metadata) from the
// element it is given, with only the members that ReadIDPMetadataFileAndUpdateSamlConfig calls.
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ComponentSpace.SAML2.Metadata
{
    internal static class SAML
    {
        internal const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";
        internal const string XmlSignatureNamespace = "http://www.w3.org/2000/09/xmldsig#";

        internal static bool Is(XmlElement element, string localName)
        {
            return element != null && element.LocalName == localName && element.NamespaceURI == MetadataNamespace;
        }

        internal static IList<T> Read<T>(XmlElement parent, string localName, System.Func<XmlElement, T> read)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => Is(e, localName)).Select(read).ToList();
        }
    }

    public class EntitiesDescriptor
    {
        private readonly XmlElement element;
        private readonly List<XmlElement> descriptors = new List<XmlElement>();

        public EntitiesDescriptor(XmlElement element)
        {
            this.element = element;
            descriptors.AddRange(element.ChildNodes.OfType<XmlElement>().Where(e => EntityDescriptor.IsValid(e) || IsValid(e)));
        }

        public static bool IsValid(XmlElement element)
        {
            return SAML.Is(element, "EntitiesDescriptor");
        }

        public XmlElement ToXml()
        {
            var xmlDoc = new XmlDocument();
            XmlElement xml = xmlDoc.CreateElement(element.Prefix, element.LocalName, element.NamespaceURI);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                xml.Attributes.Append((XmlAttribute)xmlDoc.ImportNode(attribute, true));
            }
            foreach (XmlElement descriptor in descriptors)
            {
                xml.AppendChild(xmlDoc.ImportNode(descriptor, true));
            }
            xmlDoc.AppendChild(xml);
            return xml;
        }
    }

    public class EntityDescriptor
    {
        public EntityDescriptor(XmlElement element)
        {
            EntityID = new EntityID { URI = element.GetAttribute("entityID") };
            SPSSODescriptors = SAML.Read(element, "SPSSODescriptor", e => new SPSSODescriptor(e));
            IDPSSODescriptors = SAML.Read(element, "IDPSSODescriptor", e => new IDPSSODescriptor(e));
        }

        public static bool IsValid(XmlElement element)
        {
            return SAML.Is(element, "EntityDescriptor");
        }

        public EntityID EntityID { get; }
        public IList<SPSSODescriptor> SPSSODescriptors { get; }
        public IList<IDPSSODescriptor> IDPSSODescriptors { get; }
    }

    public class EntityID
    {
        public string URI { get; set; }
    }

    public abstract class SSODescriptor
    {
        protected SSODescriptor(XmlElement element)
        {
            KeyDescriptors = SAML.Read(element, "KeyDescriptor", e => new KeyDescriptor(e));
            SingleLogoutServices = SAML.Read(element, "SingleLogoutService", e => new EndpointType(e));
        }

        public IList<KeyDescriptor> KeyDescriptors { get; }
        public IList<EndpointType> SingleLogoutServices { get; }
    }

    public class SPSSODescriptor : SSODescriptor
    {
        public SPSSODescriptor(XmlElement element) : base(element)
        {
            AssertionConsumerServices = SAML.Read(element, "AssertionConsumerService", e => new EndpointType(e));
        }

        public IList<EndpointType> AssertionConsumerServices { get; }
    }

    public class IDPSSODescriptor : SSODescriptor
    {
        public IDPSSODescriptor(XmlElement element) : base(element)
        {
            SingleSignOnServices = SAML.Read(element, "SingleSignOnService", e => new EndpointType(e));
        }

        public IList<EndpointType> SingleSignOnServices { get; }
    }

    public class EndpointType
    {
        public EndpointType(XmlElement element)
        {
            Binding = element.GetAttribute("Binding");
            Location = element.GetAttribute("Location");
        }

        public string Binding { get; }
        public string Location { get; }
    }

    public class KeyDescriptor
    {
        public KeyDescriptor(XmlElement element)
        {
            Use = element.GetAttribute("use");
            KeyInfo = element.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.LocalName == "KeyInfo" && e.NamespaceURI == SAML.XmlSignatureNamespace);
        }

        public string Use { get; }
        public XmlElement KeyInfo { get; }
    }
}
