using System;
using System.Threading;
using System.Threading.Tasks;

namespace CrystalCommand.Platform
{
    /// <summary>
    /// The identity (sign-in) service as the game talks to it. Every call answers with an <see cref="IdentityReply"/>;
    /// a refused call carries one of the <see cref="IdentityErrors"/> codes and no credentials.
    /// </summary>
    public interface IIdentityService
    {
        /// <summary>Creates the account and signs it in; the reply holds the one-time recovery codes.</summary>
        Task<IdentityReply> RegisterAsync(string username, string password, CancellationToken cancellation);
        Task<IdentityReply> LoginAsync(string username, string password, CancellationToken cancellation);
        /// <summary>Spends one unused recovery code, sets the new password and ends every session of the account.</summary>
        Task<IdentityReply> RecoverAsync(string username, string recoveryCode, string newPassword, CancellationToken cancellation);
        Task<IdentityReply> LogoutAsync(string session, CancellationToken cancellation);
        /// <summary>Deletes the signed-in account after checking its current password.</summary>
        Task<IdentityReply> DeleteAsync(string session, string password, CancellationToken cancellation);
    }

    /// <summary>Error codes of the identity service.</summary>
    public static class IdentityErrors
    {
        public const string InvalidUsername = "invalid-username";
        public const string InvalidPassword = "invalid-password";
        public const string UsernameTaken = "username-taken";
        public const string InvalidCredentials = "invalid-credentials";
        public const string WrongPassword = "wrong-password";
        public const string InvalidCode = "invalid-code";
        public const string SessionExpired = "session-expired";
        public const string ServiceClosed = "service-closed";
    }

    public sealed class IdentityReply
    {
        public IdentityReply(string error, long accountId, string username, string session, string[] recoveryCodes)
        {
            Error = error;
            AccountId = accountId;
            Username = username;
            Session = session;
            RecoveryCodes = recoveryCodes ?? Array.Empty<string>();
        }

        public static IdentityReply Refused(string error) { return new IdentityReply(error, 0L, null, null, null); }

        public bool Ok { get { return Error == null; } }
        public string Error { get; }
        public long AccountId { get; }
        public string Username { get; }
        public string Session { get; }
        public string[] RecoveryCodes { get; }
    }
}
