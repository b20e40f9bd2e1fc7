/*
 * Always hands out a new HMACSHA256, so each caller must set its Key.
 */
namespace ZALNERA.SSO.Security.HashAlgorithm
{
    public class HashAlgorithmFactory
    {
        public static HashAlgorithm Create()
        {
            return new HMACSHA256();
        }
    }
}
