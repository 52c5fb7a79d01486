// Crucible replacement: operations (a request answered by the authority: here when this session is
// it, over the network from a client), translations from JSON catalogs, and conversions that
// import another mod's settings after a backup of the config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string id, Version version) { Id = id; Version = version; }
        public string Id { get; }
        public Version Version { get; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply reply);
        TReply DecodeReply(byte[] bytes);
    }

    public enum OperationState { Succeeded, Rejected, Failed }

    public readonly struct OperationResult<TReply>
    {
        public OperationResult(OperationState state, string code, TReply reply) { State = state; Code = code; Reply = reply; }
        public OperationState State { get; }
        public string Code { get; }
        public TReply Reply { get; }
    }

    public sealed class OperationExecution<TReply>
    {
        OperationExecution(bool succeeded, string code, TReply reply) { Succeeded = succeeded; Code = code; Reply = reply; }
        public bool Succeeded { get; }
        public string Code { get; }
        public TReply Reply { get; }
        public static OperationExecution<TReply> Success(TReply reply) => new OperationExecution<TReply>(true, null, reply);
        public static OperationExecution<TReply> Rejected(string code) => new OperationExecution<TReply>(false, code, default);
    }

    /// <summary>Who asks, as the authority sees it.</summary>
    public sealed class AuthorityContext
    {
        public AuthorityContext(bool isLocal, string senderId, bool isAdmin) { IsLocal = isLocal; SenderId = senderId; IsAdmin = isAdmin; }
        public bool IsLocal { get; }
        public string SenderId { get; }
        public bool IsAdmin { get; }
        public bool DecisionMade { get; private set; }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    public sealed class OperationRegistry
    {
        internal const string HandlerFailed = "HandlerFailed";
        internal const string Unsupported = "Unsupported";

        sealed class Entry
        {
            public object Owner;
            public object Codec;
            public Func<AuthorityContext, byte[], (OperationState, string, byte[])> Run;
        }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        public IDisposable Register<TRequest, TReply>(ProductRegistration owner, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler)
        {
            entries[descriptor.Id] = new Entry
            {
                Owner = owner,
                Codec = codec,
                Run = (context, bytes) =>
                {
                    try
                    {
                        OperationExecution<TReply> result = handler(context, codec.DecodeRequest(bytes));
                        return result.Succeeded ? (OperationState.Succeeded, null, codec.EncodeReply(result.Reply)) : (OperationState.Rejected, result.Code, null);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Operation " + descriptor.Id + " failed: " + e.GetType().Name + ": " + e.Message);
                        return (OperationState.Rejected, HandlerFailed, null);
                    }
                }
            };
            return new Registration(() => entries.Remove(descriptor.Id));
        }

        internal IOperationCodec<TRequest, TReply> Codec<TRequest, TReply>(string id) =>
            entries.TryGetValue(id, out Entry e) ? e.Codec as IOperationCodec<TRequest, TReply> : null;

        /// <summary>Runs a request on this machine, the authority.</summary>
        internal (OperationState State, string Code, byte[] Reply) Execute(string id, AuthorityContext context, byte[] request) =>
            entries.TryGetValue(id, out Entry e) ? e.Run(context, request) : (OperationState.Rejected, Unsupported, null);

        internal void RemoveOwner(object owner)
        {
            foreach (string id in entries.Where(e => ReferenceEquals(e.Value.Owner, owner)).Select(e => e.Key).ToList()) entries.Remove(id);
        }
    }

    sealed class Registration : IDisposable
    {
        Action dispose;
        public Registration(Action dispose) => this.dispose = dispose;
        public void Dispose() { dispose?.Invoke(); dispose = null; }
    }

    /// <summary>Sends a request to the authority: run here on the authority, or sent to the server
    /// by a client, whose reply completes the task.</summary>
    public sealed class RequestClient
    {
        readonly Dictionary<int, Action<OperationState, string, byte[]>> waiting = new Dictionary<int, Action<OperationState, string, byte[]>>();
        int next;

        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string id, TRequest request, CancellationToken cancellation)
        {
            var done = new TaskCompletionSource<OperationResult<TReply>>();
            IOperationCodec<TRequest, TReply> codec = Plugin.Services?.Operations.Codec<TRequest, TReply>(id);
            if (codec == null || ZNet.instance == null)
            {
                done.SetResult(new OperationResult<TReply>(OperationState.Failed, codec == null ? OperationRegistry.Unsupported : "NoSession", default));
                return done.Task;
            }
            void Complete(OperationState state, string code, byte[] reply)
            {
                try { done.TrySetResult(new OperationResult<TReply>(state, code, state == OperationState.Succeeded ? codec.DecodeReply(reply) : default)); }
                catch (Exception e) { done.TrySetException(e); }
            }
            byte[] bytes = codec.EncodeRequest(request);
            if (ZNet.instance.IsServer())
            {
                var context = new AuthorityContext(true, ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id.ToString(CultureInfo.InvariantCulture) : "local", true);
                var (state, code, reply) = Plugin.Services.Operations.Execute(id, context, bytes);
                Complete(state, code, reply);
            }
            else
            {
                int ticket = ++next;
                waiting[ticket] = Complete;
                CrucibleNetwork.SendRequest(ticket, id, bytes);
            }
            return done.Task;
        }

        internal void Reply(int ticket, OperationState state, string code, byte[] reply)
        {
            if (waiting.TryGetValue(ticket, out var complete)) { waiting.Remove(ticket); complete(state, code, reply); }
        }

        internal void Tick()
        {
            if (ZNet.instance != null || waiting.Count == 0) return;
            foreach (var complete in waiting.Values.ToList()) complete(OperationState.Failed, "Disconnected", null);
            waiting.Clear();
        }
    }

    // ---- translations ---------------------------------------------------------------------------

    public static class CyribexLanguages
    {
        public static IReadOnlyList<string> Supported { get; } = new[] { "en" };
        public static string Current { get; set; } = "en";
    }

    /// <summary>A product's catalogs: one JSON text per language.</summary>
    public sealed class ProductTranslations
    {
        public ProductTranslations(string name, IReadOnlyDictionary<string, string> catalogs) { Name = name; Catalogs = catalogs; }
        public string Name { get; }
        public IReadOnlyDictionary<string, string> Catalogs { get; }
    }

    /// <summary>The texts of the current language, falling back to English, then to the key.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations translations, string language, ManualLogSource log)
        {
            var made = new CyribexTranslations();
            foreach (var catalog in translations.Catalogs)
            {
                try { made.languages[catalog.Key] = FlatJson.Parse(catalog.Value); }
                catch (FormatException e) { log?.LogWarning(owner.Name + " catalog " + catalog.Key + " unreadable: " + e.Message); }
            }
            log?.LogInfo(owner.Name + " texts loaded: " + string.Join(", ", made.languages.Select(l => l.Key + " (" + l.Value.Count + ")")) + ".");
            return made;
        }

        public string Text(string key)
        {
            if (key == null) return null;
            if (languages.TryGetValue(CyribexLanguages.Current, out var texts) && texts.TryGetValue(key, out string text)) return text;
            return languages.TryGetValue("en", out texts) && texts.TryGetValue(key, out text) ? text : key;
        }

        public string Format(string key, params object[] arguments)
        {
            string text = Text(key);
            try { return string.Format(CultureInfo.InvariantCulture, text, arguments ?? Array.Empty<object>()); }
            catch (FormatException) { return text; }
        }

        public void Update() { }
        public void Dispose() => languages.Clear();
    }

    /// <summary>Reads one JSON object of string values.</summary>
    static class FlatJson
    {
        public static Dictionary<string, string> Parse(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            Skip(json, ref i); Expect(json, ref i, '{'); Skip(json, ref i);
            if (Peek(json, i) == '}') return result;
            while (true)
            {
                Skip(json, ref i); string key = String(json, ref i);
                Skip(json, ref i); Expect(json, ref i, ':');
                Skip(json, ref i); result[key] = String(json, ref i);
                Skip(json, ref i);
                if (Peek(json, i) == ',') { i++; continue; }
                Expect(json, ref i, '}');
                return result;
            }
        }

        static char Peek(string s, int i) => i < s.Length ? s[i] : '\0';
        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static void Expect(string s, ref int i, char c)
        {
            if (Peek(s, i) != c) throw new FormatException("expected '" + c + "' at " + i);
            i++;
        }

        static string String(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var text = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { text.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': text.Append('\n'); break;
                    case 't': text.Append('\t'); break;
                    case 'r': text.Append('\r'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u': text.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                    default: text.Append(e); break;
                }
            }
            Expect(s, ref i, '"');
            return text.ToString();
        }
    }

    // ---- conversions ------------------------------------------------------------------------------

    /// <summary>An import of another mod's settings: whether it is available, its preview
    /// document, and applying it (with a backup made first).</summary>
    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string product, string sourceGuid, string sourceName, Func<bool> available,
            Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, string> apply)
        {
            Id = id; Product = product; SourceGuid = sourceGuid; SourceName = sourceName; Available = available; Preview = preview; Apply = apply;
        }
        public string Id { get; }
        public string Product { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }
        public Func<bool> Available { get; }
        public Func<object> Preview { get; }
        public Func<object, IReadOnlyDictionary<string, string>, bool, string> Apply { get; }
    }

    public sealed class ConversionTarget
    {
        readonly ConfigFile file;
        internal ConversionTarget(ConfigFile file) => this.file = file;

        /// <summary>Copies the settings file beside itself, stamped with the time.</summary>
        public string Backup()
        {
            file.Save();
            string path = file.ConfigFilePath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
            File.Copy(file.ConfigFilePath, path, true);
            Plugin.Log.LogInfo("Backup of " + Path.GetFileName(file.ConfigFilePath) + " written: " + path);
            return path;
        }
    }

    public static class CyribexConversion
    {
        static readonly Dictionary<string, ConversionRegistration> Registered = new Dictionary<string, ConversionRegistration>();
        public static IReadOnlyCollection<ConversionRegistration> All => Registered.Values;

        public static IDisposable Register(ConversionRegistration registration)
        {
            Registered[registration.Id] = registration;
            return new Registration(() => Registered.Remove(registration.Id));
        }

        public static ConversionTarget Target(ConfigFile file) => new ConversionTarget(file);
    }
}
