/*
 * Reports whether the licence file named by SpecialDirectoryProvider lists a product with code
 * 619, parsing it as XML for the pilot-license product; a missing file, no matching product or any
 * exception gives false.
 */
using System.IO;
using System.Linq;
using Welletec.Pilot.Common;
using Welletec.Pilot.LicenseCoreShared;

namespace Nortatra.Pilot.NotificationEx.Protection
{
    /// <summary>
    /// Проверка лицензии плагина
    /// </summary>
    public static class ProtectionVerification
    {
        /// <summary>
        /// Для проверки необходимо добавить продукт с кодом 619.
        /// </summary>
        private const int LICENCE_CODE = 619;


        private const string PRODUCT = "pilot-license";
        /// <summary>
        /// Проверка лицензии
        /// </summary>
        public static bool Verify()
        {
            try
            {
                var licenseFile = SpecialDirectoryProvider.LicenseFileName;
                if (!File.Exists(licenseFile))
                    return false;
                using (var stream = File.OpenRead(licenseFile))
                {
                    var data = LicenseData.FromXml(stream, PRODUCT);
                    var license = data.License;
                    var product = license.Products.FirstOrDefault(x => x.LicenseCode == LICENCE_CODE);
                    // FirstOrDefault yields default(Product) when no code matches, so comparing
                    // with that default turns an absent product into false.
                    return product.Equals(default(Product)) ? false : true;
                }
            }
            catch
            {
                // Any exception thrown while opening or parsing the file gives false instead of
                // reaching the caller.
                return false;
            }
        }
        
    }
}
