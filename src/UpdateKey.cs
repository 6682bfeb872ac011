/*
 * Holds constants for the update check: the feed location and an RSA public key in the XML form
 * read by RSA.FromXmlString.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace TabletBridge
{
    internal static class UpdateKey
    {
        internal const string Feed = "https://203.0.113.10:8443/download/tabletbridge/latest.json";
        /// <summary>
        /// Only the base64 modulus and exponent are present, with no private parameters, so this
        /// key can verify signatures but cannot create them.
        /// </summary>
        internal const string PublicXml = "<RSAKeyValue><Modulus>00MN5EXXVGYcA6Wf2ubd/WqoerDT2aTA/2cIDuvH6D/YP304qsNjqsW50IMeaghu3aWuBfhhGMV02rnWOJhPBqWCjlrMqXSJU5GrP4IBVkuZMSyBdCTc4xVgomsCms0h/OwbZp7Ys5KopXKtW9MQjLJnz0cwEa7JYHeyRu/aecO0vHD+/mWRXNFXfoaAPA8yC2DbhWm8vEI/UUdbO8v60Lnlr+1OamT5P8XOGmGU9kaTaQjW2oNhhvwFTpy9KADf6jG4NU2rOowJfUqt35X/iVBjOsXod7UdeI+HHl7o/cuDKklo80gbXEMLmK6HJV6Cymt/QzuTnMRkWdaL4xN/gHUzT/uejoMpkB50nivnCspJT/a4D0HYaOXq9nRMrrh75VqGzrU0TSjHlHjCUWQjG3XxkkgyT59vF1CjY3WpI3Bd8/HALYYEYdU2diEgq5BLz3/TWCakk7jn8kiNl99Fd9VsVrTCAE1uT6Ny91UErxxpVqwHhXn3yyCWEihY8pqN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
