/*
 * Accepts a server certificate only if an X.509 chain builds for it and its thumbprint equals the
 * one given at construction; Configuration installs it on pinned HTTP endpoints.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;


namespace LorroTix.CSE.Client.Common
{
    internal class ThumbprintAndChainTrustCertificateValidator : X509CertificateValidator
    {
        private readonly string m_certificateThumbprint;



        internal ThumbprintAndChainTrustCertificateValidator(string certificateThumbprint)
        {
            m_certificateThumbprint = certificateThumbprint;
        }
        
        /// <summary>
        /// The chain is checked first, so an untrusted chain fails even with a matching thumbprint.
        /// The thumbprint test ignores case; a null expected thumbprint never matches.
        /// </summary>
        public override void Validate(X509Certificate2 certificate)
        {
            var chain = new X509Chain();
            if (!chain.Build(certificate))
            {
                throw new SecurityTokenValidationException("Certificate is not valid.");
            }

            if (string.Compare(certificate.Thumbprint, m_certificateThumbprint, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                throw new SecurityTokenValidationException("Certificate is not valid: thumbprint doesn't match the expected one.");                
            }
        }
    }
}
