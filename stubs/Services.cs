// Stand-in for Unity Gaming Services (Core, Authentication, Multiplayer sessions with relay): rooms are JSON files in a shared folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using UnityEngine;
using Random = System.Random;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        /// <summary>
        /// This stub goes straight to Initialized and completes at once. The real call passes
        /// through Initializing while the services start up.
        /// </summary>
        public static Task InitializeAsync() { State = ServicesInitializationState.Initialized; return Task.CompletedTask; }
    }
}

namespace Unity.Services.Authentication
{
    // Anonymous accounts only: a fresh id per process; names carry "#" and four digits.
    public sealed class AuthenticationService
    {
        static readonly Random Rng = new Random(); // before Instance, which uses it
        public static AuthenticationService Instance { get; } = new AuthenticationService();
        readonly string _tag = "#" + Rng.Next(10000).ToString("D4");

        public bool IsSignedIn { get; private set; }
        public string PlayerId { get; private set; }
        public string PlayerName { get; private set; }

        /// <summary>
        /// Signing in again only completes here and keeps the same id. The real service throws when
        /// the player is already signed in.
        /// </summary>
        public Task SignInAnonymouslyAsync() { PlayerId ??= Guid.NewGuid().ToString("N"); IsSignedIn = true; return Task.CompletedTask; }
        public Task<string> UpdatePlayerNameAsync(string playerName) => Task.FromResult(PlayerName = playerName + _tag);
        public Task<string> GetPlayerNameAsync()
            => string.IsNullOrEmpty(PlayerName) ? UpdatePlayerNameAsync("Player-" + Rng.Next(10000).ToString("D4")) : Task.FromResult(PlayerName);
    }
}

namespace Unity.Services.Multiplayer
{
    public enum VisibilityPropertyOptions { Public, Member, Private }
    public enum SessionError { Unknown, RoomNotFound, RoomFull }

    public class SessionException : Exception
    {
        public SessionError Error { get; }
        public SessionException(string message, SessionError error) : base(message) { Error = error; }
    }

    public record PlayerProperty(string Value, VisibilityPropertyOptions Visibility = VisibilityPropertyOptions.Public);
    public record SessionProperty(string Value, VisibilityPropertyOptions Visibility = VisibilityPropertyOptions.Public);

    public class BaseSessionOptions
    {
        public string Type { get; set; }
        public Dictionary<string, PlayerProperty> PlayerProperties { get; set; }
        internal bool WithName;
    }

    public class SessionOptions : BaseSessionOptions
    {
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        internal bool Relay;
    }

    public class JoinSessionOptions : BaseSessionOptions { }

    public static class SessionOptionsExtensions
    {
        const string NameKey = "playerName";

        // Creating with relay starts NetworkManager.Singleton as host; joiners follow the room's port.
        public static T WithRelayNetwork<T>(this T options) where T : SessionOptions { options.Relay = true; return options; }

        // The signed-in name goes into the player's properties at create/join time.
        public static T WithPlayerName<T>(this T options, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Member)
            where T : BaseSessionOptions { options.WithName = true; return options; }

        public static string GetPlayerName(this IReadOnlyPlayer player)
            => player?.Properties != null && player.Properties.TryGetValue(NameKey, out PlayerProperty p) ? p?.Value : null;

        internal static Dictionary<string, PlayerProperty> PropsOf(BaseSessionOptions o)
        {
            var d = new Dictionary<string, PlayerProperty>(o.PlayerProperties ?? new Dictionary<string, PlayerProperty>());
            // The visibility passed to WithPlayerName is ignored in this stub, which always stores
            // Member. The real option uses the visibility given.
            if (o.WithName) d[NameKey] = new PlayerProperty(AuthenticationService.Instance.PlayerName, VisibilityPropertyOptions.Member);
            return d;
        }
    }

    public interface IReadOnlyPlayer { string Id { get; } IReadOnlyDictionary<string, PlayerProperty> Properties { get; } }

    public interface IPlayer : IReadOnlyPlayer { void SetProperty(string key, PlayerProperty property); }

    public interface ISession
    {
        string Code { get; }
        string Host { get; }
        bool IsHost { get; }
        IReadOnlyList<IReadOnlyPlayer> Players { get; }
        IPlayer CurrentPlayer { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
        event Action Changed, PlayerPropertiesChanged, SessionPropertiesChanged, RemovedFromSession, Deleted;
        IHostSession AsHost();
        Task SaveCurrentPlayerDataAsync();
        Task LeaveAsync();
    }

    public interface IHostSession : ISession { void SetProperty(string key, SessionProperty property); Task SavePropertiesAsync(); }

    // What a room file holds; players in join order.
    internal class PlayerData : IPlayer
    {
        public string Id { get; set; }
        public Dictionary<string, PlayerProperty> Props = new Dictionary<string, PlayerProperty>();
        IReadOnlyDictionary<string, PlayerProperty> IReadOnlyPlayer.Properties => Props;
        public void SetProperty(string key, PlayerProperty property) => Props[key] = property;
    }

    internal class RoomData
    {
        public string Code, Type, Name, Host;
        public int MaxPlayers, Port;
        public bool IsPrivate;
        public Dictionary<string, SessionProperty> Props = new Dictionary<string, SessionProperty>();
        public List<PlayerData> Players = new List<PlayerData>();
    }

    public sealed class MultiplayerService
    {
        public static MultiplayerService Instance { get; } = new MultiplayerService();
        static readonly Random Rng = new Random();

        static string Me() => AuthenticationService.Instance.IsSignedIn ? AuthenticationService.Instance.PlayerId
            : throw new SessionException("Not signed in.", SessionError.Unknown);

        // Relay: the one NetworkManager, restarted on the loopback address at the given port (0: a free one).
        static UnityTransport Relay(ushort port)
        {
            NetworkManager nm = NetworkManager.Singleton;
            UnityTransport t = nm != null ? nm.GetComponent<UnityTransport>() : null;
            if (t == null) throw new SessionException("Relay needs a NetworkManager with a UnityTransport.", SessionError.Unknown);
            if (nm.IsListening) nm.Shutdown();
            t.SetConnectionData("127.0.0.1", port);
            if (!(port == 0 ? nm.StartHost() : nm.StartClient())) throw new SessionException("Relay could not connect.", SessionError.Unknown);
            return t;
        }

        public Task<IHostSession> CreateSessionAsync(SessionOptions options)
        {
            string me = Me();
            RoomData room = new RoomData { Type = options.Type, Name = options.Name, MaxPlayers = options.MaxPlayers, IsPrivate = options.IsPrivate, Host = me };
            room.Players.Add(new PlayerData { Id = me, Props = SessionOptionsExtensions.PropsOf(options) });
            if (options.Relay) room.Port = Relay(0).ConnectionData.Port;
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            while (true)
            {
                char[] c = new char[6];
                for (int i = 0; i < 6; i++) c[i] = letters[Rng.Next(letters.Length)];
                room.Code = new string(c);
                string text = Session.Write(room), path = Session.PathOf(room.Code);
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (StreamWriter w = new StreamWriter(fs)) w.Write(text);
                    return Task.FromResult<IHostSession>(new Session(room, me, text).Begin());
                }
                catch (IOException) when (File.Exists(path)) { }
            }
        }

        public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null)
        {
            string me = Me(), code = (sessionCode ?? "").Trim().ToUpperInvariant();
            string text = code.Length > 0 && Array.TrueForAll(code.ToCharArray(), char.IsLetterOrDigit) ? Session.Read(Session.PathOf(code)) : null;
            if (text == null) throw new SessionException("No room found with code \"" + sessionCode + "\".", SessionError.RoomNotFound);
            RoomData room = Session.Parse(text);
            if (room.MaxPlayers > 0 && room.Players.Count >= room.MaxPlayers && !room.Players.Exists(p => p.Id == me))
                throw new SessionException("The room is full.", SessionError.RoomFull);
            if (room.Port > 0) Relay((ushort)room.Port);
            Dictionary<string, PlayerProperty> props = SessionOptionsExtensions.PropsOf(options ?? new JoinSessionOptions());
            Session s = new Session(room, me, null);
            try { s.Modify(r => { r.Players.RemoveAll(p => p.Id == me); r.Players.Add(new PlayerData { Id = me, Props = props }); }); }
            catch (SessionException) { NetworkManager.Singleton?.Shutdown(); throw; }
            return Task.FromResult<ISession>(s.Begin());
        }
    }

    // One room seen from this process: polls its file and raises events on the main thread.
    internal sealed class Session : IHostSession
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        readonly string _me, _path;
        RoomData _room;
        string _text;
        long _nextPoll;

        internal static string PathOf(string code)
        {
            string d = Environment.GetEnvironmentVariable("ROOMS_DIR");
            if (string.IsNullOrEmpty(d)) d = Path.Combine(Path.GetTempPath(), "watchout-rooms");
            return Path.Combine(Directory.CreateDirectory(d).FullName, code + ".json");
        }
        internal static string Write(RoomData r) => JsonSerializer.Serialize(r, Json);
        internal static RoomData Parse(string text) => JsonSerializer.Deserialize<RoomData>(text, Json);

        // The file's text; null when it is gone, "" when another process holds it.
        internal static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (IOException) { return ""; }
        }

        internal Session(RoomData room, string me, string text) { _room = room; _me = me; _text = text; _path = PathOf(room.Code); }
        internal Session Begin() { EngineHost.FrameTick += Poll; return this; }

        public string Code => _room.Code;
        public string Host => _room.Host;
        public bool IsHost => _room.Host == _me;
        public IReadOnlyList<IReadOnlyPlayer> Players => _room.Players;
        public IPlayer CurrentPlayer => _room.Players.Find(p => p.Id == _me);
        public IReadOnlyDictionary<string, SessionProperty> Properties => _room.Props;
        public event Action Changed, PlayerPropertiesChanged, SessionPropertiesChanged, RemovedFromSession, Deleted;

        public IHostSession AsHost() => IsHost ? this : throw new SessionException("Only the host can do that.", SessionError.Unknown);
        public void SetProperty(string key, SessionProperty property) => _room.Props[key] = property;

        public Task SavePropertiesAsync() { var props = _room.Props; Modify(r => r.Props = props); return Task.CompletedTask; }

        public Task SaveCurrentPlayerDataAsync()
        {
            PlayerData mine = (PlayerData)CurrentPlayer;
            if (mine != null) Modify(r => { PlayerData p = r.Players.Find(x => x.Id == _me); if (p != null) p.Props = mine.Props; });
            return Task.CompletedTask;
        }

        public Task LeaveAsync()
        {
            EngineHost.FrameTick -= Poll;
            try
            {
                if (IsHost) File.Delete(_path);
                else Modify(r => r.Players.RemoveAll(p => p.Id == _me));
            }
            catch (SessionException) { } // the room is already gone
            finally { NetworkManager.Singleton?.Shutdown(); }
            return Task.CompletedTask;
        }

        // Read-modify-write under an exclusive open, retried briefly while the other process holds the file.
        internal void Modify(Action<RoomData> change)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        RoomData r = JsonSerializer.Deserialize<RoomData>(fs, Json);
                        change(r);
                        string text = Write(r);
                        fs.SetLength(0); fs.Position = 0;
                        using (StreamWriter w = new StreamWriter(fs)) w.Write(text);
                        _room = r; _text = text;
                        return;
                    }
                }
                catch (FileNotFoundException) { throw new SessionException("The room is gone.", SessionError.RoomNotFound); }
                catch (IOException) when (i < 100) { Thread.Sleep(20); }
            }
        }

        // A few times a second: one event per change seen in the file.
        void Poll()
        {
            if (Environment.TickCount64 < _nextPoll) return;
            _nextPoll = Environment.TickCount64 + 200;
            string text = Read(_path);
            if (text == "" || text == _text) return;
            if (text == null) { EngineHost.FrameTick -= Poll; Deleted?.Invoke(); return; }
            RoomData n;
            try { n = Parse(text); } catch (JsonException) { return; }
            RoomData old = _room;
            _room = n; _text = text;
            if (!n.Players.Exists(p => p.Id == _me)) { EngineHost.FrameTick -= Poll; RemovedFromSession?.Invoke(); return; }
            if (Ser(old.Props) != Ser(n.Props)) SessionPropertiesChanged?.Invoke();
            else if (Ser(old.Players.ConvertAll(p => p.Id)) == Ser(n.Players.ConvertAll(p => p.Id))) PlayerPropertiesChanged?.Invoke();
            else Changed?.Invoke(); // someone joined or left
        }

        static string Ser(object o) => JsonSerializer.Serialize(o, Json);
    }
}
