/*
 * Pins HTTPS certificates for UnityWebRequest to one public key: the certificate bytes are parsed
 * and accepted only when the key's hex string matches the constant, ignoring case, and every other
 * outcome rejects the connection.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Accepteerd alle certificaten ondertekend met een specifieke public key
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    private const string PinnedPublicKey = "YOUR_SERVER_PUBLIC_KEY";

    /// <summary>
    /// Valideert certificaten voor HTTPS verbindingen
    /// </summary>
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        if (certificateData == null || certificateData.Length == 0)
            return false;

        try
        {
            X509Certificate2 certificate = new X509Certificate2(certificateData);
            string publicKey = certificate.GetPublicKeyString();
            return publicKey != null && publicKey.Equals(PinnedPublicKey, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Bytes that cannot be parsed as a certificate make the constructor throw, and the
            // throw becomes a rejection rather than an unhandled error.
            return false;
        }
    }
}
