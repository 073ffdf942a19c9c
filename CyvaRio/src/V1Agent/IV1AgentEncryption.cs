/*
 * Encrypts and decrypts strings; TryDecrypt returns success as a bool and the text through an out
 * parameter.
 */
namespace CyvaRio.V1Agent;

public interface IV1AgentEncryption
{
    string Encrypt(string plainText);

    string Decrypt(string cipherText);

    bool TryDecrypt(string cipherText, out string text);
}
