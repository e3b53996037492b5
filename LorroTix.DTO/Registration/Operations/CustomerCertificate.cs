/*
 * Customer certificate data, kept as XML under a "customer_certificate" root by
 * CustomerCertificateSerializer.
 */
using System;
using System.Security.Cryptography;
using LorroTix.Core.Xml;

namespace LorroTix.DTO.Registration.Operations
{
    public class CustomerCertificate
    {
        public Guid Id { get; set; }
        public String Customer { get; set; }
        public String Retailer { get; set; }
    }
}
