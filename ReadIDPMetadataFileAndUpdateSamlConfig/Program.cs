/*
 * Reads a SAML metadata XML file named on the command line and takes out the identity provider's
 * entity ID, its HTTP-POST login URL, its HTTP-Redirect logout URL and its signing certificate,
 * then puts those values in place of placeholder text in a saml.config file. Main runs the steps
 * in a fixed order: ParseArguments fills the static path fields, LoadXmlDocument reads the
 * metadata file they name, and ReadMetadata works on its root element. The certificate is written
 * as PEM to its own file, and the rewritten config is saved over the original and echoed to
 * standard output. Bad arguments and an unsupported root both raise ArgumentException, so Main
 * prints the usage line along with the error.
 */
using ComponentSpace.SAML2.Metadata;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace ReadIDPMetadataFileAndUpdateSamlConfig
{
    internal static class Program
    {
        /// <summary>
        /// This is the minimum count; a third argument, if given, sets the certificate output path.
        /// </summary>
        private const int expectedArgCount = 2;
        /// <summary>
        /// These static fields are shared state set by ParseArguments and read by LoadXmlDocument
        /// and ReadMetadata, so ParseArguments must run first.
        /// </summary>
        private static string fileName;
        private static string samlConfigFile;
        private static string idpCerFile;

        private static void ParseArguments(string[] args)
        {
            // With fewer than two arguments this throws ArgumentException, which Main turns into a
            // usage message.
            if (args.Length < expectedArgCount)
            {
                throw new ArgumentException("Wrong number of arguments.");
            }
            fileName = args[0];
            samlConfigFile = args[1];
            // Exactly two arguments gives the default certificate path in the working directory;
            // three or more use args[2], and anything after it is ignored.
            if (args.Length == expectedArgCount)
            {
                idpCerFile = "idp.cer";
            } else
            {
                idpCerFile = args[2];
            }
        }

        private static void ShowUsage()
        {
            Console.Error.WriteLine("ReadIDPMetadataFileAndUpdateSamlConfig <IDP metadata filename> <saml.config> [<idp.cer>]");
        }

        private static XmlDocument LoadXmlDocument()
        {
            // Load the XML file.
            Console.Error.WriteLine("Loading " + fileName);
            var xmlDoc = new XmlDocument();
            // This is set before Load because it controls how whitespace is kept while parsing.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.Load(fileName);
            return xmlDoc;
        }

        private static void ReadMetadata(XmlElement xmlElement)
        {
            // An EntitiesDescriptor root is only echoed as XML. The config and certificate files
            // are written only for a single EntityDescriptor root.
            if (EntitiesDescriptor.IsValid(xmlElement))
            {
                // Read in the entities descriptor metadata.
                Console.Error.WriteLine("Reading SAML entities descriptor metadata");
                EntitiesDescriptor entitiesDescriptor = new EntitiesDescriptor(xmlElement);
                Console.WriteLine(entitiesDescriptor.ToXml().OuterXml);
            }
            else if (EntityDescriptor.IsValid(xmlElement))
            {
                // Read in the entity descriptor metadata.
                Console.Error.WriteLine("Reading SAML entity descriptor metadata");
                EntityDescriptor entityDescriptor = new EntityDescriptor(xmlElement);
                
                // Login and logout start as null so the checks after the loops can tell whether a
                // matching endpoint was found.
                string IDPEntityID = entityDescriptor.EntityID.URI;
                string IDPUrlLogin = null;
                string IDPUrlLogout = null;
                
                // SP descriptors are scanned first and IdP descriptors after, and both loops
                // assign the same variables, so a value from an IdP descriptor replaces one from
                // an SP descriptor. Example: an SP assertion consumer at A and an IdP sign-on
                // service at B, both HTTP-POST, leave IDPUrlLogin as B.
                foreach (
                    var spssoDescriptor in entityDescriptor.SPSSODescriptors) {
                    foreach (var singleLogoutService in spssoDescriptor.SingleLogoutServices) {
                        // The break keeps the first HTTP-Redirect logout endpoint within this
                        // descriptor, but a match in a later descriptor overwrites it.
                        if ("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" == singleLogoutService.Binding)
                        {
                            IDPUrlLogout = singleLogoutService.Location;
                            break;
                        }
                    }

                    foreach (var assertionConsumerService in spssoDescriptor.AssertionConsumerServices) {
                        if ("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" == assertionConsumerService.Binding) {
                            IDPUrlLogin = assertionConsumerService.Location;
                            break;
                        }
                    }

                    // Only keys whose Use is "signing" are read. The break below leaves only the
                    // innermost loop, so each signing certificate found overwrites the same output
                    // file and the last one wins.
                    foreach (var keyDescriptor in spssoDescriptor.KeyDescriptors) {
                        if ("signing" == keyDescriptor.Use)
                        {
                            XmlElement keyInfo = keyDescriptor.KeyInfo;
                            Console.WriteLine("element:" + keyInfo);
                            foreach (XmlNode item in keyInfo.ChildNodes)
                            {
                                if ("X509Data" == item.LocalName)
                                {
                                    foreach (XmlNode node in item.ChildNodes)
                                    {
                                        if ("X509Certificate" == node.LocalName) {
                                            // The base64 text is decoded into a certificate and
                                            // exported again as DER, so the PEM body is rebuilt
                                            // from the parsed bytes, wrapped at 76 characters per
                                            // line. Bad base64 or certificate data throws, and
                                            // Main reports the error.
                                            var cert = new X509Certificate2(Convert.FromBase64String(node.InnerText));
                                            var sb = new StringBuilder();
                                            sb.AppendLine("-----BEGIN CERTIFICATE-----");
                                            sb.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
                                            sb.AppendLine("-----END CERTIFICATE-----");
                                            File.WriteAllText(idpCerFile, sb.ToString());
                                            Console.WriteLine(sb);
                                            break;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                // This pass follows the SP pass step by step, but it takes the login location from
                // SingleSignOnServices instead of assertion consumer services.
                foreach (
                    var idpssoDescriptor in entityDescriptor.IDPSSODescriptors) {
                    foreach (var singleLogoutService in idpssoDescriptor.SingleLogoutServices) {
                        if ("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" == singleLogoutService.Binding)
                        {
                            IDPUrlLogout = singleLogoutService.Location;
                            break;
                        }
                    }

                    foreach (var singleSignOnService in idpssoDescriptor.SingleSignOnServices) {
                        if ("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" == singleSignOnService.Binding) {
                            IDPUrlLogin = singleSignOnService.Location;
                            break;
                        }
                    }

                    foreach (var keyDescriptor in idpssoDescriptor.KeyDescriptors) {
                        if ("signing" == keyDescriptor.Use)
                        {
                            XmlElement keyInfo = keyDescriptor.KeyInfo;
                            Console.WriteLine("element:" + keyInfo);

                            foreach (XmlNode item in keyInfo.ChildNodes)
                            {
                                if ("X509Data" == item.LocalName)
                                {
                                    foreach (XmlNode node in item.ChildNodes)
                                    {
                                        if ("X509Certificate" == node.LocalName) {
                                            var cert = new X509Certificate2(Convert.FromBase64String(node.InnerText));
                                            var sb = new StringBuilder();
                                            sb.AppendLine("-----BEGIN CERTIFICATE-----");
                                            sb.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
                                            sb.AppendLine("-----END CERTIFICATE-----");
                                            File.WriteAllText(idpCerFile, sb.ToString());
                                            Console.WriteLine(sb);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Each placeholder is swapped by plain, case-sensitive text replacement of every
                // occurrence.
                string content = File.ReadAllText(samlConfigFile);
                content = content.Replace("IDP Identity", IDPEntityID);
                if (IDPUrlLogin == null)
                {
                    Console.Error.WriteLine("No HTTP-POST login location in the metadata: https://idp_url_login is left in " + samlConfigFile);
                }
                if (IDPUrlLogout == null)
                {
                    Console.Error.WriteLine("No HTTP-Redirect logout location in the metadata: https://idp_url_logout is left in " + samlConfigFile);
                }
                // When no location was found, the placeholder is replaced with itself and stays as
                // it was. Passing null to string.Replace would delete every occurrence instead.
                content = content.Replace("https://idp_url_login", IDPUrlLogin ?? "https://idp_url_login");
                content = content.Replace("https://idp_url_logout", IDPUrlLogout ?? "https://idp_url_logout");
                // The config file is overwritten in place, so running the tool again finds no
                // placeholders left to replace.
                File.WriteAllText(samlConfigFile, content);
                Console.WriteLine(content);
            }
            else
            {
                // Any other root element ends up here. Because this is an ArgumentException, Main
                // also prints the usage line.
                throw new ArgumentException("Expecting entities descriptor or entity descriptor");
            }
        }

        private static void Main(string[] args)
        {
            try
            {
                ParseArguments(args);
                XmlDocument xmlDoc = LoadXmlDocument();
                ReadMetadata(xmlDoc.DocumentElement);
            } catch (Exception e) {
                Console.Error.WriteLine(e.ToString());
                // Every exception is caught and printed. Usage is shown only for
                // ArgumentException, which covers both the argument-count check and the
                // unsupported-root case.
                if (e is ArgumentException) {
                    ShowUsage();
                }
            }
        }
    }
}
