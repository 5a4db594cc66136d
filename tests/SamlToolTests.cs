/*
 * Runs the metadata tool under mono as a separate process in a temp folder, then checks its
 * standard output and error, saml.config and the PEM certificate file it writes. Entity, Endpoint
 * and Keys build the metadata documents. The three placeholder attributes in Config are what the
 * tool replaces with the entity ID and the login and logout locations. The tests expect the
 * signing key's certificate, the HTTP-POST login location and the HTTP-Redirect logout location,
 * whatever their order in the metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Enterprise.Tests
{
    // Runs ReadIDPMetadataFileAndUpdateSamlConfig.exe under mono, as a user would, on files written in a temp folder.
    public class SamlToolTests : IDisposable
    {
        // A self-signed EC certificate made with openssl for these tests (CN=idp.test).
        private const string Cert = "MIIBfjCCASOgAwIBAgIUKq3r5DpjT0ekMXkYD2c+1xnq7SYwCgYIKoZIzj0EAwIwEzERMA8GA1UEAwwIaWRwLnRlc3QwIBcNMjYxMjEwMTQxMzExWhgPMjEyNjExMTYxNDEzMTFaMBMxETAPBgNVBAMMCGlkcC50ZXN0MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE36fZ1o7DJ0x10YqVmkD/ft60qZwsOMYo8TZikYO/aTfxmQKE8D3zO4GsDIr5+u1fwptVL+Go7+SmPVOVWKKXAaNTMFEwHQYDVR0OBBYEFOqwRGQrr481/5MjZ5ox+Polck+6MB8GA1UdIwQYMBaAFOqwRGQrr481/5MjZ5ox+Polck+6MA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDSQAwRgIhAJTN9Q7Ubx+LSWF9dp9fwwQfWMyesZQjkPtKhhYIuNwDAiEAt0DJiv8vKQtzOYAboVt7QD8MJ87LnsDjo1U6Q4FC5g4=";
        private const string Post = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
        private const string Redirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        private const string Config = "<PartnerIdentityProvider Name=\"IDP Identity\" SingleSignOnServiceUrl=\"https://idp_url_login\" SingleLogoutServiceUrl=\"https://idp_url_logout\"/>";
        /// <summary>
        /// The usage line the tool is expected to print on standard error when it refuses its
        /// arguments.
        /// </summary>
        private const string Usage = "ReadIDPMetadataFileAndUpdateSamlConfig <IDP metadata filename> <saml.config> [<idp.cer>]";

        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private (string Out, string Err) Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReadIDPMetadataFileAndUpdateSamlConfig.exe");
            // The arguments are joined with spaces and not quoted, so file names with spaces would
            // split. The names used here have none.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // MONO_IOMAP=all makes mono resolve paths case-insensitively and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill up and block the child process.
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, err.Result);
            }
        }

        private string Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
            // Only the bare name is returned; the tool resolves it against its working directory,
            // which is dir.
            return name;
        }

        private string Read(string name) => File.ReadAllText(Path.Combine(dir, name));

        private static string Endpoint(string name, string binding, string location) =>
            $"<{name} Binding=\"{binding}\" Location=\"{location}\"/>";

        // The encryption key holds no certificate: reading it instead of the signing key fails.
        private static string Keys() =>
            "<KeyDescriptor use=\"encryption\"><KeyInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><X509Data><X509Certificate>AAAA</X509Certificate></X509Data></KeyInfo></KeyDescriptor>" +
            $"<KeyDescriptor use=\"signing\"><ds:KeyInfo xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><ds:X509Data><ds:X509Certificate>\n{Cert}\n</ds:X509Certificate></ds:X509Data></ds:KeyInfo></KeyDescriptor>";

        /// <summary>
        /// The role element holds both key descriptors first, then the endpoints, all in the SAML
        /// metadata default namespace.
        /// </summary>
        private static string Entity(string id, string role, params string[] children) =>
            $"<EntityDescriptor xmlns=\"urn:oasis:names:tc:SAML:2.0:metadata\" entityID=\"{id}\"><{role}>{Keys()}{string.Concat(children)}</{role}></EntityDescriptor>";

        /// <summary>
        /// Redirect sign-on comes before POST, and POST logout before Redirect. The expected sso
        /// and slo locations therefore depend on the binding, not on position.
        /// </summary>
        private static readonly string Idp = Entity("https://idp.test/saml", "IDPSSODescriptor",
            Endpoint("SingleLogoutService", Post, "https://idp.test/slo-post"), Endpoint("SingleLogoutService", Redirect, "https://idp.test/slo"),
            Endpoint("SingleSignOnService", Redirect, "https://idp.test/sso-redirect"), Endpoint("SingleSignOnService", Post, "https://idp.test/sso"));

        /// <summary>
        /// For a service provider, the POST AssertionConsumerService location is the expected login
        /// URL.
        /// </summary>
        private static readonly string Sp = Entity("https://sp.test", "SPSSODescriptor",
            Endpoint("SingleLogoutService", Redirect, "https://sp.test/slo"),
            Endpoint("AssertionConsumerService", Redirect, "https://sp.test/acs-redirect"), Endpoint("AssertionConsumerService", Post, "https://sp.test/acs"));

        private void AssertWritten(string output, string cerFile, string id, string login, string logout)
        {
            // The expected config replaces the three placeholders with the given id, login and
            // logout.
            string config = Config.Replace("IDP Identity", id).Replace("https://idp_url_login", login).Replace("https://idp_url_logout", logout);
            Assert.Equal(config, Read("saml.config"));
            // The tool also prints the new config on standard output.
            Assert.Contains(config, output);
            string[] pem = Read(cerFile).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("-----BEGIN CERTIFICATE-----", pem.First());
            Assert.Equal("-----END CERTIFICATE-----", pem.Last());
            // Dropping the first and last PEM lines and joining the rest must give back exactly
            // the certificate that was in the metadata.
            Assert.Equal(Cert, string.Concat(pem.Skip(1).Take(pem.Length - 2)));
        }

        [Fact]
        public void IdentityProviderMetadataWritesCertificateAndFillsSamlConfig()
        {
            var result = Run(Write("idp.xml", Idp), Write("saml.config", Config));
            AssertWritten(result.Out, "idp.cer", "https://idp.test/saml", "https://idp.test/sso", "https://idp.test/slo");
        }

        [Fact]
        public void ServiceProviderMetadataWritesCertificateToThirdArgumentAndFillsSamlConfig()
        {
            // The third argument names the certificate file, so no idp.cer is written.
            var result = Run(Write("sp.xml", Sp), Write("saml.config", Config), "sp.cer");
            AssertWritten(result.Out, "sp.cer", "https://sp.test", "https://sp.test/acs", "https://sp.test/slo");
            Assert.False(File.Exists(Path.Combine(dir, "idp.cer")));
        }

        [Fact]
        public void MissingLogoutLocationLeavesItsPlaceholderAndIsReported()
        {
            var result = Run(Write("idp.xml", Entity("https://idp.test/saml", "IDPSSODescriptor",
                Endpoint("SingleLogoutService", Post, "https://idp.test/slo-post"), Endpoint("SingleSignOnService", Post, "https://idp.test/sso"))), Write("saml.config", Config));
            AssertWritten(result.Out, "idp.cer", "https://idp.test/saml", "https://idp.test/sso", "https://idp_url_logout");
            // With no Redirect logout endpoint, the placeholder stays in saml.config and the tool
            // reports it on standard error.
            Assert.Contains("No HTTP-Redirect logout location in the metadata: https://idp_url_logout is left in saml.config", result.Err);
        }

        [Fact]
        public void EntitiesDescriptorIsPrintedAgainAsXml()
        {
            var result = Run(Write("all.xml", "<EntitiesDescriptor xmlns=\"urn:oasis:names:tc:SAML:2.0:metadata\" Name=\"federation\">" + Idp + Sp + "</EntitiesDescriptor>"),
                Write("saml.config", Config));
            var printed = new XmlDocument();
            // For an EntitiesDescriptor, the output must parse as XML, with the entities in input
            // order. Neither saml.config nor a certificate file is written.
            printed.LoadXml(result.Out);
            Assert.Equal("federation", printed.DocumentElement.GetAttribute("Name"));
            Assert.Equal(new[] { "https://idp.test/saml", "https://sp.test" },
                printed.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("entityID")));
            Assert.Equal(Config, Read("saml.config"));
            Assert.False(File.Exists(Path.Combine(dir, "idp.cer")));
        }

        [Fact]
        public void WrongArgumentsAndOtherDocumentsAreRefusedWithUsage()
        {
            // One argument gives an ArgumentException and the usage line on standard error.
            var tooFew = Run(Write("idp.xml", Idp));
            Assert.Contains("System.ArgumentException: Wrong number of arguments.", tooFew.Err);
            Assert.Contains(Usage, tooFew.Err);

            // Without the metadata namespace the element is neither descriptor.
            var other = Run(Write("other.xml", "<EntityDescriptor entityID=\"https://idp.test/saml\"/>"), Write("saml.config", Config));
            Assert.Contains("System.ArgumentException: Expecting entities descriptor or entity descriptor", other.Err);
            Assert.Contains(Usage, other.Err);
            // A refused document prints nothing on standard output and leaves saml.config as it
            // was.
            Assert.Equal("", other.Out);
            Assert.Equal(Config, Read("saml.config"));
        }
    }
}
