/*
 * Base contract for a keyed digest: set Key, then call ComputeHash on the bytes to sign.
 */
namespace ZALNERA.SSO.Security.HashAlgorithm
{
    public abstract class HashAlgorithm
    {
        public abstract byte[] Key { get; set; }

        public abstract byte[] ComputeHash(byte[] buffer);
    }
}
