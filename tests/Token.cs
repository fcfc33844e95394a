/*
 * Opens the SoftHSM2 PKCS#11 module through Pkcs11Interop's test settings and logs in as the user
 * with Support.Pin, so tests can read the token's certificates and keys. The token seen is the one
 * SOFTHSM2_CONF names when the library loads, so Support.NewToken runs first; Dispose closes the
 * session before unloading the library.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Tests;
using Net.Pkcs11Interop.Tests.HighLevelAPI;

namespace ElviZa.Tests
{
    // A logged-in session on the current SoftHSM2 token, for reading what the library left there.
    sealed class Token : IDisposable
    {
        readonly IPkcs11Library library;
        public readonly ISession Session;

        public Token()
        {
            library = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Settings.Factories, Support.Module, Settings.AppType);
            Session = Helpers.GetUsableSlot(library).OpenSession(SessionType.ReadWrite);
            Session.Login(CKU.CKU_USER, Support.Pin);
        }

        /// <summary>
        /// Read from the slot again on each access rather than cached.
        /// </summary>
        public string TokenSerial => Helpers.GetUsableSlot(library).GetTokenInfo().SerialNumber;

        // The labels and moduli of the objects of a class.
        public List<Tuple<string, byte[]>> Objects(CKO objectClass)
        {
            var found = new List<Tuple<string, byte[]>>();
            foreach (IObjectHandle handle in Session.FindAllObjects(new List<IObjectAttribute> { Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass) }))
            {
                // A certificate yields its CKA_VALUE bytes, any other class its CKA_MODULUS;
                // values come back in request order, so index 0 is the label.
                var values = Session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_LABEL, objectClass == CKO.CKO_CERTIFICATE ? CKA.CKA_VALUE : CKA.CKA_MODULUS });
                found.Add(Tuple.Create(values[0].GetValueAsString(), values[1].GetValueAsByteArray()));
            }
            return found;
        }

        public void Dispose()
        {
            Session.Dispose();
            library.Dispose();
        }
    }
}
