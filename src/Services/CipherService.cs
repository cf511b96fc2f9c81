using Microsoft.AspNetCore.DataProtection;

namespace TodoJwt.Services
{
    /// <summary>
    /// Encrypts values, such as the user id carried in access tokens, with ASP.NET Core Data
    /// Protection.
    /// </summary>
    public class CipherService
    {
        private readonly IDataProtector _protector;

        public CipherService(IDataProtectionProvider dataProtectionProvider)
        {
            _protector = dataProtectionProvider.CreateProtector("TodoJwt.CipherService");
        }

        public string Encrypt(string plainText)
        {
            return _protector.Protect(plainText);
        }

        public string Decrypt(string cipherText)
        {
            return _protector.Unprotect(cipherText);
        }
    }
}
