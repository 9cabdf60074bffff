// Stand-in for the Pilot licence reader. It has no way to verify a licence, so FromXml refuses every
// file: nothing passes a licence check here.
using System;
using System.Collections.Generic;
using System.IO;

namespace Welletec.Pilot.LicenseCoreShared
{
    public struct Product
    {
        public int LicenseCode { get; set; }
    }

    public class License
    {
        public IEnumerable<Product> Products { get; set; } = Array.Empty<Product>();
    }

    public class LicenseData
    {
        public License License { get; private set; }

        public static LicenseData FromXml(Stream stream, string product)
        {
            throw new InvalidDataException("The licence for '" + product + "' cannot be verified: this stand-in refuses every licence.");
        }
    }
}
