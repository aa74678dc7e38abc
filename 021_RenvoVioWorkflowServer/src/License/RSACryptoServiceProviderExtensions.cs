using System.Security.Cryptography;

namespace RenvoVio.WorkflowServer.License;

public static class RSACryptoServiceProviderExtensions
{
    /// <summary>
    /// Loads a public key given as RSAKeyValue XML (Modulus and Exponent).
    /// </summary>
    public static void FromXmlString(RSA rsa, string xmlString)
    {
        rsa.FromXmlString(xmlString);
    }
}
