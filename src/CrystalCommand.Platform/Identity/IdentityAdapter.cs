/*
 * Wraps an IIdentityService for the game's sign-in screens. Every request except logout goes
 * through Run, which allows one call at a time through a PendingRequest. Run turns the reply into
 * Status, Account and a fixed SafeError text, and applies the success step only if the request was
 * not canceled while it ran. The session token, account and recovery codes live only in fields
 * here, and ClearSession drops them together whenever a reply ends the session. LogoutAsync and
 * Cancel change local state at once, without waiting for the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CrystalCommand.Platform
{
    /// <summary>
    /// Status starts at SignedOut, the default value, and afterwards records the outcome of the
    /// last call that changed it.
    /// </summary>
    public enum IdentityStatus { SignedOut, Authenticated, SessionExpired, AccountDeleted, PasswordReset, LoggedOut, Canceled, ServiceClosed }

    /// <summary>The signed-in online account.</summary>
    public sealed class IdentityAccount
    {
        public IdentityAccount(long accountId, string username)
        {
            AccountId = accountId;
            Username = username;
        }

        /// <summary>Server account id; online rooms and matches use it as the player's owner id.</summary>
        public long AccountId { get; }
        public string Username { get; }
    }

    /// <summary>
    /// The game's client of the identity service: one request at a time, cancelable, the session kept in memory
    /// only, recovery codes handed out once, and only safe error texts (never what the server echoed).
    /// </summary>
    public sealed class IdentityAdapter
    {
        private readonly IIdentityService service;
        private readonly PendingRequest request = new PendingRequest();
        /// <summary>
        /// Held only in memory: SignedIn sets it and ClearSession nulls it.
        /// </summary>
        private string session;
        /// <summary>
        /// Only a successful registration fills this; TakeRecoveryCodes, SignedIn and ClearSession
        /// empty it.
        /// </summary>
        private string[] recoveryCodes = Array.Empty<string>();

        public IdentityAdapter(IIdentityService service)
        {
            this.service = service;
        }

        public IdentityStatus Status { get; private set; }
        public IdentityAccount Account { get; private set; }
        /// <summary>
        /// Needs both the account and the token, so a half-cleared state never counts as signed in.
        /// </summary>
        public bool IsAuthenticated { get { return Account != null && session != null; } }
        public bool IsBusy { get { return request.IsBusy; } }
        /// <summary>
        /// Holds only the fixed texts set in this class, never the server's error string.
        /// </summary>
        public string SafeError { get; private set; } = string.Empty;
        /// <summary>The session token other online clients present for this account; null when signed out.</summary>
        public string SessionToken { get { return session; } }

        public Task<bool> LoginAsync(string username, string password)
        {
            // The username is trimmed and a null password is sent as empty, so the service always
            // gets non-null strings.
            return Run(ct => service.LoginAsync(Trim(username), password ?? string.Empty, ct), SignedIn);
        }

        public Task<bool> RegisterAsync(string username, string password)
        {
            return Run(ct => service.RegisterAsync(Trim(username), password ?? string.Empty, ct), reply =>
            {
                SignedIn(reply);
                // Must come after SignedIn, which empties the codes; the clone keeps later changes
                // to the reply's array out of the stored copy.
                recoveryCodes = (string[])reply.RecoveryCodes.Clone();
            });
        }

        public Task<bool> RecoverAsync(string username, string code, string newPassword)
        {
            // Trimmed once so the service and the account comparison below see the same name.
            string name = Trim(username);
            return Run(ct => service.RecoverAsync(name, Trim(code), newPassword ?? string.Empty, ct), reply =>
            {
                // The reset ends every session of that account, this one included.
                if (Account != null && string.Equals(Account.Username, name, StringComparison.OrdinalIgnoreCase)) ClearSession();
                // PasswordReset is set even when another account was reset and this session was
                // kept.
                Status = IdentityStatus.PasswordReset;
            });
        }

        public Task<bool> DeleteAsync(string password)
        {
            // Checked locally, so no request is sent when there is no session.
            if (!IsAuthenticated)
            {
                SafeError = "Sign in first.";
                return Task.FromResult(false);
            }
            // Captured now so the request uses the session that existed when the call was made.
            string token = session;
            return Run(ct => service.DeleteAsync(token, password ?? string.Empty, ct), reply =>
            {
                ClearSession();
                Status = IdentityStatus.AccountDeleted;
            });
        }

        /// <summary>Signs out here at once, then tells the service to end the session.</summary>
        public async Task<bool> LogoutAsync()
        {
            // Cancel first so a pending login cannot sign back in after this logout.
            if (IsBusy) Cancel();
            string token = session;
            ClearSession();
            SafeError = string.Empty;
            Status = IdentityStatus.LoggedOut;
            // A logout with no session or no service still succeeds, because local sign-out is
            // already done.
            if (token == null || service == null) return true;
            try
            {
                // Not tied to the pending request, so Cancel cannot drop it; the result only
                // reports whether the service acknowledged it.
                IdentityReply reply = await service.LogoutAsync(token, CancellationToken.None);
                return reply != null && reply.Ok;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Drops the request in flight; its late answer is ignored.</summary>
        public void Cancel()
        {
            // With nothing in flight, status and error stay as they are.
            if (!request.Cancel()) return;
            SafeError = string.Empty;
            // For example, a login canceled while signed out gives Canceled, while a canceled
            // delete keeps Authenticated.
            Status = IsAuthenticated ? IdentityStatus.Authenticated : IdentityStatus.Canceled;
        }

        /// <summary>Hands out the recovery codes of the last registration once; later calls get none.</summary>
        public string[] TakeRecoveryCodes()
        {
            string[] codes = recoveryCodes;
            recoveryCodes = Array.Empty<string>();
            return codes;
        }

        private async Task<bool> Run(Func<CancellationToken, Task<IdentityReply>> call, Action<IdentityReply> apply)
        {
            // The checks run in order: no service, then busy, then a closed service, and the last
            // one returns without a new error text.
            if (service == null)
            {
                SafeError = "Account service is not connected.";
                return false;
            }
            if (IsBusy)
            {
                SafeError = "A request is already in progress.";
                return false;
            }
            if (Status == IdentityStatus.ServiceClosed) return false;
            SafeError = string.Empty;
            // Linked to None, so only Cancel can cancel this token; the ticket identifies this
            // request to End.
            CancellationToken token = request.Begin(CancellationToken.None, out long ticket);
            IdentityReply reply;
            try
            {
                reply = await call(token);
            }
            catch (Exception)
            {
                // A failure of a request that was already canceled is dropped without touching
                // SafeError.
                if (!request.End(ticket)) return false;
                SafeError = "The account service is unavailable. Try again.";
                return false;
            }
            // For example, Begin gives ticket 1, Cancel raises the generation to 2, and the late
            // End(1) returns false, so the reply is ignored.
            if (!request.End(ticket)) return false;  // canceled meanwhile
            if (reply == null)
            {
                SafeError = "The account service is unavailable. Try again.";
                return false;
            }
            if (!reply.Ok)
            {
                Refused(reply.Error);
                return false;
            }
            // Runs outside the try, so an exception thrown here, such as the incomplete-reply
            // check in SignedIn, reaches the caller's task instead of SafeError.
            apply(reply);
            return true;
        }

        private void SignedIn(IdentityReply reply)
        {
            // Checked before any field changes, so a bad reply leaves the previous state intact.
            if (string.IsNullOrEmpty(reply.Session) || string.IsNullOrEmpty(reply.Username)) throw new InvalidOperationException("Incomplete sign-in reply.");
            session = reply.Session;
            Account = new IdentityAccount(reply.AccountId, reply.Username);
            recoveryCodes = Array.Empty<string>();
            Status = IdentityStatus.Authenticated;
        }

        private void Refused(string error)
        {
            // The two session-ending codes clear the session and set Status without an error text;
            // the other codes keep the state and set a fixed text, and unknown codes get the
            // generic one.
            switch (error)
            {
                case IdentityErrors.SessionExpired:
                    ClearSession();
                    Status = IdentityStatus.SessionExpired;
                    return;
                case IdentityErrors.ServiceClosed:
                    ClearSession();
                    Status = IdentityStatus.ServiceClosed;
                    return;
                case IdentityErrors.InvalidUsername: SafeError = "Username must be 3-24 characters: letters, digits, '_' or '-'."; return;
                case IdentityErrors.InvalidPassword: SafeError = "Password must be 6-128 characters."; return;
                case IdentityErrors.UsernameTaken: SafeError = "That username is already taken."; return;
                case IdentityErrors.InvalidCredentials: SafeError = "Username or password is incorrect."; return;
                case IdentityErrors.WrongPassword: SafeError = "The password is incorrect."; return;
                case IdentityErrors.InvalidCode: SafeError = "The recovery code is not valid or was already used."; return;
                default: SafeError = "The account request was refused. Try again."; return;
            }
        }

        private void ClearSession()
        {
            session = null;
            Account = null;
            recoveryCodes = Array.Empty<string>();
        }

        private static string Trim(string value)
        {
            // A null value becomes empty instead of throwing.
            return value == null ? string.Empty : value.Trim();
        }
    }
}
