// Stand-in for the sign-in layer (Microsoft.Xna.Framework.GamerServices): accounts kept in a local store under
// ApplicationData, sign-in/out with events, guests, and a per-frame pump that raises everything on the game thread.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None, Error, Warning, Alert }

    public enum NotificationPosition { TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight }

    [Flags]
    public enum SignInOptions { None = 0, LocalOnly = 1, DedicatedServerHost = 2 }

    public enum SignInResult { Success = 0, Completed = 0, Cancel = 1, Cancelled = 1, Timeout = 2, Failed = 3 }

    public enum RequestProfileResult { Success, FailureProfileDoesNotExist, FailureCanNotRetrieveProfile, FailureEmailSent, FailureNameRequired, FailureOther }

    public class GamerCollection<T> : ReadOnlyCollection<T>
    {
        internal GamerCollection(List<T> list) : base(list) { }
    }

    /// <summary>One account of the local store.</summary>
    public class StoredGamer
    {
        public string Gamertag { get; internal set; }
        public byte[] Data { get; set; }
        public object Tag { get; set; }
        internal string Email = "";
    }

    public class Gamer
    {
        static readonly List<SignedInGamer> signedIn = new List<SignedInGamer>();
        public static GamerCollection<SignedInGamer> SignedInGamers { get; } = new GamerCollection<SignedInGamer>(signedIn);
        internal static List<SignedInGamer> SignedInList { get { return signedIn; } }

        public string Gamertag { get; internal set; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        internal StoredGamer Stored;
        public byte[] GamerData { get; set; }
        public bool IsGuest { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsSignedInToLive { get; internal set; }
        public string Email { get { return Stored.Email; } }

        public static bool IsAnyGamerSignedInToLive { get { return SignedInList.Any(g => g.IsSignedInToLive); } }

        public void UpdateGamertag(string newTag)
        {
            Gamertag = newTag;
        }

        /// <summary>Removes an account that is not signed in from the store; false when absent or signed in.</summary>
        public static bool DeleteGamerFromLocalStore(string gamertag)
        {
            StoredGamer s = GamerStore.Find(gamertag);
            if (s == null || Guide.GetIsGuestGamertag(gamertag) || SignedInList.Any(g => g.Stored == s))
            {
                return false;
            }
            GamerStore.Remove(s);
            return true;
        }

        internal static void RaiseSignedIn(SignedInGamer g) { SignedIn?.Invoke(null, new SignedInEventArgs(g)); }
        internal static void RaiseSignedOut(SignedInGamer g) { SignedOut?.Invoke(null, new SignedOutEventArgs(g)); }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class LeaderboardValues
    {
        public List<LeaderboardValueRow> Rows { get; } = new List<LeaderboardValueRow>();
    }

    public class LeaderboardValueRow
    {
        public string Gamertag { get; internal set; }
        public int Score { get; internal set; }
        public int Pos { get; internal set; }
    }

    /// <summary>The per-frame pump for sign-in and server calls: raises their queued callbacks and events.</summary>
    public static class GamerServicesDispatcher
    {
        static readonly Queue<Action> pending = new Queue<Action>();

        internal static void Post(Action a) { pending.Enqueue(a); }

        /// <summary>Call once per frame on the game thread.</summary>
        public static void Update()
        {
            Microsoft.Xna.Framework.Net.NetworkSession.PumpServer();
            for (int n = pending.Count; n > 0; n--)
            {
                pending.Dequeue()();
            }
        }
    }

    public static class Guide
    {
        const string GuestTag = "Guest";
        static Action<NotificationPosition, string> notify;
        static Action<MessageBoxIcon, string, string> message;
        static Action<List<StoredGamer>> showSignIn;
        static int signInRound;

        public static bool IsVisible { get; private set; }
        public static bool SimulateOffline { get; set; }

        public static IEnumerable<byte[]> ReadGamerData()
        {
            return GamerStore.All.Where(s => s.Data != null).Select(s => s.Data).ToList();
        }

        public static void HookUpUICallbacks(Action<NotificationPosition, string> notify, Action<MessageBoxIcon, string, string> message, Action<List<StoredGamer>> showSignIn)
        {
            Guide.notify = notify;
            Guide.message = message;
            Guide.showSignIn = showSignIn;
        }

        public static void Notify(NotificationPosition pos, string message)
        {
            notify?.Invoke(pos, message);
        }

        internal static void Message(MessageBoxIcon icon, string title, string text)
        {
            message?.Invoke(icon, title, text);
        }

        /// <summary>Hands the stored accounts (plus the guest account) to the showSignIn callback on the next pump.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            // paneCount and onlineOnly are never read, so every stored account is offered. In XNA,
            // onlineOnly limits the guide to profiles that can sign in online.
            IsVisible = true;
            int round = signInRound;
            GamerServicesDispatcher.Post(() =>
            {
                if (round != signInRound)
                {
                    return;
                }
                List<StoredGamer> list = GamerStore.All.ToList();
                list.Add(new StoredGamer { Gamertag = GuestTag });
                showSignIn?.Invoke(list);
            });
        }

        public static void StopSignIn()
        {
            signInRound++;
            IsVisible = false;
        }

        public static bool GetIsGuestGamertag(string gamertag)
        {
            return string.Equals(gamertag, GuestTag, StringComparison.OrdinalIgnoreCase);
        }

        public static void SignInGamer(StoredGamer gamer, string password, string languageCode, Action<SignInResult, string> onComplete, SignInOptions options)
        {
            int round = signInRound;
            GamerServicesDispatcher.Post(() =>
            {
                if (round == signInRound)
                {
                    DoSignIn(gamer, options, onComplete);
                }
            });
        }

        static void DoSignIn(StoredGamer stored, SignInOptions options, Action<SignInResult, string> onComplete)
        {
            bool guest = stored != null && GetIsGuestGamertag(stored.Gamertag);
            if (stored == null || (!guest && GamerStore.Find(stored.Gamertag) != stored))
            {
                onComplete?.Invoke(SignInResult.Failed, "The account does not exist.");
                return;
            }
            if (!guest && Gamer.SignedInList.Any(g => g.Stored == stored))
            {
                onComplete?.Invoke(SignInResult.Failed, stored.Gamertag + " is already signed in.");
                return;
            }
            var gamer = new SignedInGamer
            {
                Gamertag = stored.Gamertag,
                Stored = stored,
                GamerData = stored.Data,
                IsGuest = guest,
                IsHidden = (options & SignInOptions.DedicatedServerHost) != 0,
                IsSignedInToLive = !guest && !SimulateOffline && (options & SignInOptions.LocalOnly) == 0,
            };
            // Nothing caps this list, and each guest sign-in adds another entry. In XNA, each
            // signed-in gamer takes one of the four PlayerIndex slots, so at most four can be
            // signed in.
            Gamer.SignedInList.Add(gamer);
            IsVisible = false;
            SignedInGamer.RaiseSignedIn(gamer);
            bool still = Gamer.SignedInList.Contains(gamer);
            onComplete?.Invoke(still ? SignInResult.Success : SignInResult.Failed, still ? null : "Signed out.");
        }

        public static void SignOut(SignedInGamer gamer)
        {
            if (gamer == null || !Gamer.SignedInList.Remove(gamer))
            {
                return;
            }
            Microsoft.Xna.Framework.Net.NetworkSession.OnGamerSignedOut(gamer);
            SignedInGamer.RaiseSignedOut(gamer);
        }

        /// <summary>No server: the account is looked up by gamertag or e-mail in the local store and signed in.</summary>
        public static void RetrieveProfile(string gamertagOrEmail, string password, string languageCode, Action<RequestProfileResult, string> onRequest, Action<SignInResult, string> onSignIn)
        {
            GamerServicesDispatcher.Post(() =>
            {
                string key = (gamertagOrEmail ?? "").Trim();
                if (key.Length == 0)
                {
                    onRequest(RequestProfileResult.FailureNameRequired, null);
                    return;
                }
                GamerStore.Load();
                StoredGamer s = GamerStore.Find(key) ?? GamerStore.All.FirstOrDefault(a => string.Equals(a.Email, key, StringComparison.OrdinalIgnoreCase));
                if (s == null || GetIsGuestGamertag(key))
                {
                    onRequest(RequestProfileResult.FailureProfileDoesNotExist, null);
                    return;
                }
                if (Gamer.SignedInList.Any(g => g.Stored == s))
                {
                    onRequest(RequestProfileResult.FailureOther, s.Gamertag + " is already signed in.");
                    return;
                }
                onRequest(RequestProfileResult.Success, null);
                DoSignIn(s, SignInOptions.None, onSignIn);
            });
        }

        public static void PersistGamers()
        {
            GamerStore.Save();
        }

        /// <summary>Adds a new account to the store; null when the gamertag is empty, the guest name or already taken.</summary>
        public static StoredGamer CreateStoredGamer(string gamertag, string email)
        {
            GamerStore.Load();
            if (string.IsNullOrWhiteSpace(gamertag) || GetIsGuestGamertag(gamertag) || GamerStore.Find(gamertag) != null)
            {
                return null;
            }
            var s = new StoredGamer { Gamertag = gamertag.Trim(), Email = email ?? "" };
            GamerStore.Add(s);
            return s;
        }

        /// <summary>
        /// Copies account oldTag to a new account newTag with the given e-mail (or only changes the e-mail when the tags
        /// are equal); a signed-in gamer of oldTag moves to the new account and takes the new tag. The old account stays
        /// until DeleteGamerFromLocalStore(oldTag). False when oldTag is unknown or newTag is taken.
        /// </summary>
        public static bool RenameStoredGamer(string oldTag, string newTag, string email)
        {
            GamerStore.Load();
            StoredGamer old = GamerStore.Find(oldTag);
            if (old == null)
            {
                return false;
            }
            if (string.Equals(oldTag, newTag, StringComparison.OrdinalIgnoreCase))
            {
                old.Email = email ?? "";
                GamerStore.Save();
                return true;
            }
            StoredGamer s = CreateStoredGamer(newTag, email);
            if (s == null)
            {
                return false;
            }
            s.Data = old.Data;
            foreach (SignedInGamer g in Gamer.SignedInList.Where(g => g.Stored == old))
            {
                g.Stored = s;
                g.Gamertag = s.Gamertag;
            }
            GamerStore.Save();
            return true;
        }
    }

    /// <summary>The account store file, shared by the game processes of this user (merged on load and save).</summary>
    internal static class GamerStore
    {
        static readonly List<StoredGamer> accounts = new List<StoredGamer>();
        static readonly HashSet<string> deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool loaded;

        static string FilePath { get { return Gnomic.IO.ApplicationData.GetFullPath("Gamers.dat"); } }

        internal static IEnumerable<StoredGamer> All { get { if (!loaded) Load(); return accounts; } }

        internal static StoredGamer Find(string tag)
        {
            return All.FirstOrDefault(s => string.Equals(s.Gamertag, tag?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal static void Add(StoredGamer s) { accounts.Add(s); deleted.Remove(s.Gamertag); Save(); }

        internal static void Remove(StoredGamer s) { accounts.Remove(s); deleted.Add(s.Gamertag); Save(); }

        /// <summary>Adds the accounts on disk that this process does not know yet.</summary>
        internal static void Load()
        {
            loaded = true;
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }
                using (var r = new BinaryReader(File.OpenRead(FilePath)))
                {
                    for (int n = r.ReadInt32(); n > 0; n--)
                    {
                        var s = new StoredGamer { Gamertag = r.ReadString(), Email = r.ReadString() };
                        int len = r.ReadInt32();
                        s.Data = len < 0 ? null : r.ReadBytes(len);
                        if (!deleted.Contains(s.Gamertag) && accounts.All(a => !string.Equals(a.Gamertag, s.Gamertag, StringComparison.OrdinalIgnoreCase)))
                        {
                            accounts.Add(s);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        internal static void Save()
        {
            Load();
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + "." + Environment.ProcessId + ".tmp";
            using (var w = new BinaryWriter(File.Create(tmp)))
            {
                w.Write(accounts.Count);
                foreach (StoredGamer s in accounts)
                {
                    w.Write(s.Gamertag);
                    w.Write(s.Email ?? "");
                    w.Write(s.Data == null ? -1 : s.Data.Length);
                    if (s.Data != null)
                    {
                        w.Write(s.Data);
                    }
                }
            }
            File.Move(tmp, path, true);
        }
    }
}
