/*
 * Loads a PKCS#11 library, opens a session on the slot returned by Helpers.GetUsableSlot, and
 * lists the certificate objects that session can find. For each certificate it reads five fixed
 * attributes, then the common and type-specific attributes named in the Pkcs11Admin configuration,
 * and then its object size. It packs all of this into a Pkcs11CertificateInfo added to the
 * caller's list. The library and the session are disposed whether ReadCertificate returns or
 * throws.
 */
using Net.Pkcs11Admin;
using Net.Pkcs11Admin.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI41;
using Net.Pkcs11Interop.Tests;
using Net.Pkcs11Interop.Tests.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using ElviZa.Class;

namespace ElviZa
{
    public class ReadTokentogetCert
    {

           public int id;
            public string subject; // Tên đầy đủ bao gồm CN, UID, O, OU, L, ST, C,..
            public string start; // ngày hiệu lực
            public string end; //Ngày hết hiệu lực
            public string serialNumber; // số serial ví dụ: 23d0b1ea1435cdb6e7dc33f337a3618 
            public string uid; // mã số doanh nghiệp
            public string signatureAlgorithm; // thuật toán mã hóa
            public string country; // Quốc gia ví dụ: VN
            public string province;// Tỉnh/thành ví dụ: Hà Nội
        /// <summary>
        /// Fills infos in place and returns that same list. libary is handed to the library factory
        /// along with Settings.Factories and Settings.AppType. Failures while loading, opening the
        /// session or reading attributes propagate to the caller; only the size read is caught,
        /// inside ReadObjectSize.
        /// </summary>
        public List<Pkcs11CertificateInfo> ReadCertificate(string libary, List<Pkcs11CertificateInfo> infos)
            {
                // Clearing first means the list never mixes results with an earlier call; after a
                // failure partway, it holds only the certificates read before it.
                infos.Clear();
            using (Net.Pkcs11Interop.HighLevelAPI.IPkcs11Library lib = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Settings.Factories,libary,Settings.AppType))
            {
                ISlot slot = Helpers.GetUsableSlot(lib);
                // Returning from inside both using blocks closes the session and then unloads the
                // library.
                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();
                    // The search matches every object whose class is certificate, whatever its
                    // type or label.
                    searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                    List<IObjectHandle> objects = session.FindAllObjects(searchTemplate);
                    foreach (IObjectHandle objectHandle in objects)
                    {
                        // Each attribute's position here fixes its index in foundAttributes: 0
                        // private flag, 1 certificate type, 2 label, 3 id, 4 value. The type
                        // lookup and the assignments below depend on this order.
                        List<ulong> readTemplate = new List<ulong>();
                        readTemplate.Add((ulong)CKA.CKA_PRIVATE);
                        readTemplate.Add((ulong)CKA.CKA_CERTIFICATE_TYPE);
                        readTemplate.Add((ulong)CKA.CKA_LABEL);
                        readTemplate.Add((ulong)CKA.CKA_ID);
                        readTemplate.Add((ulong)CKA.CKA_VALUE);
                        List<IObjectAttribute> foundAttributes = session.GetAttributeValue(objectHandle, readTemplate);

                        // Read common certificate attributes
                        readTemplate = new List<ulong>();
                        // The second template is rebuilt for each object because its type-specific
                        // part depends on that certificate's type.
                        foreach (ClassAttribute attribute in Pkcs11Admin.Instance.Config.CertificateAttributes.CommonAttributes)
                        {
                            readTemplate.Add(attribute.Value);
                        }
                        // Read type specific certificate attributes
                        ulong certType = foundAttributes[1].GetValueAsUlong();
                        // A type with no entry in the configuration gets only the common
                        // attributes; a listed type adds its own attributes after them.
                        if (Pkcs11Admin.Instance.Config.CertificateAttributes.TypeSpecificAttributes.ContainsKey(certType))
                        {
                            foreach (ClassAttribute attribute in Pkcs11Admin.Instance.Config.CertificateAttributes.TypeSpecificAttributes[certType])
                            {
                                readTemplate.Add(attribute.Value);
                            }
                        }
                        // Read certificate attributes
                        List<IObjectAttribute> attributes = session.GetAttributeValue(objectHandle, readTemplate);
                        // Determine certificate size
                        ulong? certSize = ReadObjectSize(session, objectHandle);
                        // Add certificate info to the list
                        Pkcs11CertificateInfo certInfo = new Pkcs11CertificateInfo(objectHandle, attributes, certSize);
                        // These five properties take their values from the first read, using the
                        // indexes laid out above.
                        certInfo.CkaPrivate = foundAttributes[0].GetValueAsBool();
                        certInfo.CkaCertificateType = foundAttributes[1].GetValueAsUlong();
                        certInfo.CkaLabel = foundAttributes[2].GetValueAsString();
                        certInfo.CkaId = foundAttributes[3].GetValueAsByteArray();
                        certInfo.CkaValue = foundAttributes[4].GetValueAsByteArray();                      
                            infos.Add(certInfo);
                    }
                    return infos;
                }
            }
        }
        /// <summary>
        /// Returns null instead of throwing when the token cannot report an object's size, so one
        /// failing size query does not stop the listing.
        /// </summary>
        private ulong? ReadObjectSize( ISession session, IObjectHandle objectHandle)
        {
            ulong? objectSize = null;
            try
            {
                objectSize = session.GetObjectSize(objectHandle);
            }
            catch { }
            return objectSize;
        }       
    }
}
