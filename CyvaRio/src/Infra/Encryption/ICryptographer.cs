/*
 * Encrypts and decrypts text; TryDecrypt returns success as a bool and the plain text through an
 * out parameter.
 */
namespace CyvaRio.Infra.Encryption;

public interface ICryptographer
{
    string Encrypt(string text);

    string Decrypt(string cipherText);

    bool TryDecrypt(string cipherText, out string text);
}
