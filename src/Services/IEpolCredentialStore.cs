/*
 * Contract to check, read, write and delete a stored credential, with the email optional.
 */
namespace SolvaLio.Services
{
    public interface IEpolCredentialStore
    {
        bool HasCredential();
        EpolCredential? Read();
        void Write(string password, string? email = null);
        void Delete();
    }
}
