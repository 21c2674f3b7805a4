using System;
using System.Security.Cryptography;
using System.Text;

namespace Device
{
    /// <summary>
    /// A licence key is "company;customer id;signature", the signature being the issuer's RSA
    /// SHA-256 signature of "company;customer id" in base64. Only the issuer's public key is here:
    /// a key that does not prove itself leaves the company unknown and refuses every customer id.
    /// </summary>
    public class License
    {
        private const string IssuerKey = "<RSAKeyValue><Modulus>ohfWT8un7nFjNV4w1p3sl+zZR7/x9FdBb4gFL2OMdZeN/X4ek6AK2VtzR/Q+0WW3AnPGukb9IU3pvOmU6L+YDU0iUIOxDegyqB9zXL7AsmLtJJEYsN0nr1ndWqNLGocsX2+Sq7IPPNNlx2XET9Ib66CZ8LJG7USOBA5V0qkDJ53QmQAlsN02kMPniP6EUlIHxrj46hCJ8NWwcRziW4hF0ehH9LxksWi5ovD++omdblkAaXtbFdxY2m3zSu793bnGo/VJgDIetZbqq9rR9Klm9k0kWEar5Ed3DIgGfhYvJELjhDWXtgMDEjZRl3Gvwwb3RIbSvs6Fi9dtiaUjyzbTGw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private Basics.Company company = Basics.Company.Unknown;
        private string customerId;

        public License(string key)
        {
            string[] parts = (key != null) ? key.Split(';') : new string[0];
            if (parts.Length != 3)
            {
                return;
            }
            try
            {
                using (RSACryptoServiceProvider issuer = new RSACryptoServiceProvider())
                {
                    issuer.FromXmlString(IssuerKey);
                    if (!issuer.VerifyData(Encoding.UTF8.GetBytes(parts[0] + ";" + parts[1]), "SHA256", Convert.FromBase64String(parts[2])))
                    {
                        return;
                    }
                }
            }
            catch (FormatException)
            {
                return;
            }
            catch (IndexOutOfRangeException)
            {
                // Mono's VerifyData throws this for an empty signature.
                return;
            }
            company = new Basics.Company(parts[0]);
            customerId = parts[1];
        }

        public Basics.Company Company
        {
            get { return company; }
        }

        public bool CheckCustomerId(string customerId)
        {
            return this.customerId != null && this.customerId == customerId;
        }
    }
}
