/*
 * Declares string encryption and decryption, with TryDecrypt reporting failure through its return
 * value.
 */
namespace CyvaRio.OldAgentStuff
{
    public interface IOldAgentEncryption
    {
        string Encrypt(string plainText);
        string Decrypt(string cipherText);
        bool TryDecrypt(string cipherText, out string text);
    }
}
