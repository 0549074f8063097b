// Stand-in for the outside identity (sign-in) service of Crystal Command's online alpha: an in-memory account
// store with salted PBKDF2 password hashes, hashed one-time recovery codes and expiring session tokens.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Platform;

namespace CrystalCommand.Servers
{
    public sealed class IdentityServer : IIdentityService
    {
        public const int RecoveryCodeCount = 8;
        private const string CodeAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";
        private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

        private sealed class Account
        {
            public long Id;
            public string Username;
            public byte[] Salt;
            public byte[] Hash;
            public List<byte[]> CodeHashes = new List<byte[]>();
        }

        private sealed class Session
        {
            public long AccountId;
            public DateTime Expires;
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, Account> byId = new Dictionary<long, Account>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        private long nextId = 1000L;

        public Task<IdentityReply> RegisterAsync(string username, string password, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!ValidUsername(username)) return Reply(IdentityReply.Refused(IdentityErrors.InvalidUsername));
            if (!ValidPassword(password)) return Reply(IdentityReply.Refused(IdentityErrors.InvalidPassword));
            lock (gate)
            {
                if (accounts.ContainsKey(username)) return Reply(IdentityReply.Refused(IdentityErrors.UsernameTaken));
                Account account = new Account { Id = ++nextId, Username = username };
                SetPassword(account, password);
                string[] codes = new string[RecoveryCodeCount];
                for (int i = 0; i < codes.Length; i++)
                {
                    codes[i] = NewCode();
                    account.CodeHashes.Add(CodeHash(codes[i]));
                }
                accounts[username] = account;
                byId[account.Id] = account;
                return Reply(new IdentityReply(null, account.Id, account.Username, Open(account), codes));
            }
        }

        public Task<IdentityReply> LoginAsync(string username, string password, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            lock (gate)
            {
                if (username == null || !accounts.TryGetValue(username, out Account account) || !Verify(account, password))
                    return Reply(IdentityReply.Refused(IdentityErrors.InvalidCredentials));
                return Reply(new IdentityReply(null, account.Id, account.Username, Open(account), null));
            }
        }

        public Task<IdentityReply> RecoverAsync(string username, string recoveryCode, string newPassword, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!ValidPassword(newPassword)) return Reply(IdentityReply.Refused(IdentityErrors.InvalidPassword));
            lock (gate)
            {
                if (username == null || !accounts.TryGetValue(username, out Account account)) return Reply(IdentityReply.Refused(IdentityErrors.InvalidCode));
                byte[] hash = CodeHash(recoveryCode ?? string.Empty);
                int index = account.CodeHashes.FindIndex(h => CryptographicOperations.FixedTimeEquals(h, hash));
                if (index < 0) return Reply(IdentityReply.Refused(IdentityErrors.InvalidCode));
                account.CodeHashes.RemoveAt(index);
                SetPassword(account, newPassword);
                EndSessions(account.Id);
                return Reply(new IdentityReply(null, account.Id, account.Username, null, null));
            }
        }

        public Task<IdentityReply> LogoutAsync(string session, CancellationToken cancellation)
        {
            lock (gate)
            {
                if (Resolve(session) == null) return Reply(IdentityReply.Refused(IdentityErrors.SessionExpired));
                sessions.Remove(session);
                return Reply(new IdentityReply(null, 0L, null, null, null));
            }
        }

        public Task<IdentityReply> DeleteAsync(string session, string password, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            lock (gate)
            {
                Account account = Resolve(session);
                if (account == null) return Reply(IdentityReply.Refused(IdentityErrors.SessionExpired));
                if (!Verify(account, password)) return Reply(IdentityReply.Refused(IdentityErrors.WrongPassword));
                EndSessions(account.Id);
                accounts.Remove(account.Username);
                byId.Remove(account.Id);
                return Reply(new IdentityReply(null, account.Id, account.Username, null, null));
            }
        }

        /// <summary>Token check the other services make: the account behind a live session.</summary>
        public bool TryResolve(string session, out long accountId, out string username)
        {
            lock (gate)
            {
                Account account = Resolve(session);
                accountId = account != null ? account.Id : 0L;
                username = account != null ? account.Username : null;
                return account != null;
            }
        }

        /// <summary>The current name of an account; false once it is deleted.</summary>
        public bool TryGetUsername(long accountId, out string username)
        {
            lock (gate)
            {
                username = byId.TryGetValue(accountId, out Account account) ? account.Username : null;
                return username != null;
            }
        }

        private Account Resolve(string session)
        {
            if (session == null || !sessions.TryGetValue(session, out Session entry)) return null;
            if (entry.Expires <= DateTime.UtcNow || !byId.TryGetValue(entry.AccountId, out Account account))
            {
                sessions.Remove(session);
                return null;
            }
            return account;
        }

        private string Open(Account account)
        {
            string token = Base64Url(RandomNumberGenerator.GetBytes(32));
            sessions[token] = new Session { AccountId = account.Id, Expires = DateTime.UtcNow + SessionLifetime };
            return token;
        }

        private void EndSessions(long accountId)
        {
            List<string> ended = new List<string>();
            foreach (KeyValuePair<string, Session> pair in sessions) if (pair.Value.AccountId == accountId) ended.Add(pair.Key);
            foreach (string token in ended) sessions.Remove(token);
        }

        private static void SetPassword(Account account, string password)
        {
            account.Salt = RandomNumberGenerator.GetBytes(16);
            account.Hash = Hash(password, account.Salt);
        }

        private static bool Verify(Account account, string password)
        {
            return password != null && CryptographicOperations.FixedTimeEquals(account.Hash, Hash(password, account.Salt));
        }

        private static byte[] Hash(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, 20000, HashAlgorithmName.SHA256, 32);
        }

        // Codes read "xxxx-xxxx-xxxx"; case, spaces and dashes don't matter when one is spent.
        private static string NewCode()
        {
            StringBuilder code = new StringBuilder();
            for (int i = 0; i < 12; i++)
            {
                if (i > 0 && i % 4 == 0) code.Append('-');
                code.Append(CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]);
            }
            return code.ToString();
        }

        private static byte[] CodeHash(string code)
        {
            string normal = code.Replace("-", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            return SHA256.HashData(Encoding.UTF8.GetBytes(normal));
        }

        private static bool ValidUsername(string username)
        {
            if (username == null || username.Length < 3 || username.Length > 24) return false;
            foreach (char c in username) if (!(c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-'))) return false;
            return true;
        }

        private static bool ValidPassword(string password)
        {
            return password != null && password.Length >= 6 && password.Length <= 128;
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static Task<IdentityReply> Reply(IdentityReply reply)
        {
            return Task.FromResult(reply);
        }
    }
}
