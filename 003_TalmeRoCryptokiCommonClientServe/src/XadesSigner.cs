/*
 * Builds an enveloped XAdES signature with RSA-SHA256 and exclusive canonicalization, then appends
 * it to the document's root element. The signature has two references: one covers the whole
 * document and the other covers the XAdES SignedProperties. SignedProperties holds the signing
 * time and the certificate digest, and it lives inside a ds:Object. That object is not part of the
 * document while the signature is computed, so XadesSignedXml resolves its Id among the
 * signature's own objects.
 */
using Net.Pkcs11Interop.X509Store;
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    internal class XadesSigner
    {
        public void SignXml(XmlDocument xmlDoc, Pkcs11X509Certificate certificate, XadesSignatureInfo idWrapper)
        {
            System.Security.Cryptography.Xml.SignedXml signedXml = new XadesSignedXml(xmlDoc);

            // The key must be set before SetSignedXmlParameters, because the RSAKeyValue clause
            // reads SigningKey back and casts it to RSA.
            signedXml.SigningKey = certificate.GetRSAPrivateKey();

            SetSignedXmlParameters(signedXml, certificate.Info.ParsedCertificate, idWrapper);

            // Compute Signature
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // The signature is imported into xmlDoc and becomes the last child of the root
            // element. Because of the enveloped transform, the signature is left out of the
            // document digest when it is verified.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
        }

        private void SetSignedXmlParameters(System.Security.Cryptography.Xml.SignedXml signedXml, X509Certificate2 parsedCertificate, XadesSignatureInfo idWrapper)
        {
            signedXml.Signature.Id = idWrapper.SignatureId;
            signedXml.SignedInfo.CanonicalizationMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigRSASHA256Url;
            System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference();
            // An empty URI refers to the whole containing document.
            reference.Uri = "";

            reference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform());

            reference.DigestMethod = XadesUtils.Sha256AlgorithmUri;
            signedXml.AddReference(reference);

            // The XAdES signed properties (signing time, certificate digest) are signed as well,
            // through a reference to their Id inside the ds:Object added below.
            System.Security.Cryptography.Xml.Reference signedPropertiesReference = new System.Security.Cryptography.Xml.Reference("#" + idWrapper.SignedPropertiesId);
            signedPropertiesReference.Type = "http://uri.etsi.org/01903#SignedProperties";
            signedPropertiesReference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());
            signedPropertiesReference.DigestMethod = XadesUtils.Sha256AlgorithmUri;
            signedXml.AddReference(signedPropertiesReference);

            // Add an RSAKeyValue KeyInfo (optional; helps recipient find key to validate).
            System.Security.Cryptography.Xml.KeyInfo keyInfo = new System.Security.Cryptography.Xml.KeyInfo();
            {
                keyInfo.Id = idWrapper.KeyInfoId;
                keyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(parsedCertificate));
                // This requires the private key to be an RSA instance; any other key type makes
                // this cast throw.
                keyInfo.AddClause(new System.Security.Cryptography.Xml.RSAKeyValue((System.Security.Cryptography.RSA)signedXml.SigningKey));
            }

            signedXml.KeyInfo = keyInfo;

            System.Security.Cryptography.Xml.DataObject dataObject = new System.Security.Cryptography.Xml.DataObject();
            dataObject.Id = idWrapper.SignatureObjectId;
            // The Id given to the DataObject also labels the temporary Object element that
            // GetSignatureObjectData builds.
            dataObject.Data = GetSignatureObjectData(dataObject.Id, parsedCertificate, idWrapper);

            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Builds ds:Object content holding QualifyingProperties, which contains the signing time,
        /// the certificate's SHA-256 digest and its issuer and serial number. Only the child nodes
        /// are returned, and DataObject supplies its own Object wrapper.
        /// </summary>
        private XmlNodeList GetSignatureObjectData(string signatureLegacyId, X509Certificate2 parsedCertificate, XadesSignatureInfo idWrapper)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement objectNode = doc.CreateElement("Object", "http://www.w3.org/2000/09/xmldsig#");
            objectNode.SetAttribute("Id", signatureLegacyId);

            XmlElement qualifyingPropertiesNode = doc.CreateElement("QualifyingProperties", XadesUtils.XadesNamespaceUri);
            // The Target points back to the ds:Signature Id, linking the properties to this
            // signature.
            qualifyingPropertiesNode.SetAttribute("Target", "#" + idWrapper.SignatureId);
            objectNode.AppendChild(qualifyingPropertiesNode);

            XmlElement signedPropertiesNode = doc.CreateElement("SignedProperties", XadesUtils.XadesNamespaceUri);
            signedPropertiesNode.SetAttribute("Id", idWrapper.SignedPropertiesId);
            qualifyingPropertiesNode.AppendChild(signedPropertiesNode);

            XmlElement signedSignaturePropertiesNode = doc.CreateElement("SignedSignatureProperties", XadesUtils.XadesNamespaceUri);
            signedPropertiesNode.AppendChild(signedSignaturePropertiesNode);
            XmlElement signingTimeNode = doc.CreateElement("SigningTime", XadesUtils.XadesNamespaceUri);
            // In this pattern T and Z are copied as literal characters, and the DateTime is
            // formatted without time zone conversion.
            signingTimeNode.InnerText = idWrapper.SigningTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            signedSignaturePropertiesNode.AppendChild(signingTimeNode);
            XmlElement signingCertificateNode = doc.CreateElement("SigningCertificate", XadesUtils.XadesNamespaceUri);
            signedSignaturePropertiesNode.AppendChild(signingCertificateNode);
            XmlElement certNode = doc.CreateElement("Cert", XadesUtils.XadesNamespaceUri);
            signingCertificateNode.AppendChild(certNode);
            XmlElement certDigestNode = doc.CreateElement("CertDigest", XadesUtils.XadesNamespaceUri);
            certNode.AppendChild(certDigestNode);
            XmlElement digestMethodNode = doc.CreateElement("DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            digestMethodNode.SetAttribute("Algorithm", XadesUtils.Sha256AlgorithmUri);
            certDigestNode.AppendChild(digestMethodNode);
            XmlElement digestValueNode = doc.CreateElement("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            // The digest covers the certificate's DER encoding and is written in base64.
            digestValueNode.InnerText = Convert.ToBase64String(XadesUtils.ComputeSha256Hash(parsedCertificate.RawData));
            certDigestNode.AppendChild(digestValueNode);
            XmlElement issuerSerialNode = doc.CreateElement("IssuerSerial", XadesUtils.XadesNamespaceUri);
            certNode.AppendChild(issuerSerialNode);
            XmlElement issuerNameNode = doc.CreateElement("X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            issuerNameNode.InnerText = parsedCertificate.IssuerName.Name;
            issuerSerialNode.AppendChild(issuerNameNode);
            XmlElement serialNumberNode = doc.CreateElement("X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");

            // Parsing with HexNumber reads the string as two's complement. For example, "7F" gives
            // 127 and "0080" gives 128. The decimal result fills X509SerialNumber.
            serialNumberNode.InnerText = (BigInteger.Parse(parsedCertificate.SerialNumber, System.Globalization.NumberStyles.HexNumber)).ToString();
            issuerSerialNode.AppendChild(serialNumberNode);

            return objectNode.ChildNodes;
        }

        /// <summary>
        /// While signing, the ds:Object is not yet part of the document, so an Id that the
        /// document lacks is looked up inside the signature's objects (the signed properties).
        /// </summary>
        private class XadesSignedXml : System.Security.Cryptography.Xml.SignedXml
        {
            public XadesSignedXml(XmlDocument document) : base(document)
            {
            }

            /// <summary>
            /// Tries the document first. If the Id is not there, it returns the first element
            /// inside a signature DataObject whose Id attribute matches, or null.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return base.GetIdElement(document, idValue) ?? Signature.ObjectList.Cast<System.Security.Cryptography.Xml.DataObject>()
                    .Select(dataObject => (XmlElement)dataObject.GetXml().SelectSingleNode("descendant::*[@Id='" + idValue + "']"))
                    .FirstOrDefault(element => element != null);
            }
        }
    }
}
