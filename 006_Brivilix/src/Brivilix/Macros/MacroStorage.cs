/*
 * Keeps one character's macro document in a local JSON queue file and synchronizes it with a
 * server through an injected transport delegate. Local edits become mutations: Queue diffs
 * before/after documents into a pending mutation and saves the file, Tick debounces and starts
 * FlushAsync, and DrainAsync folds pending mutations into one inflight mutation, sends it and
 * rebases on the reply. The visible document is the server baseline with inflight and pending
 * mutations replayed in order. The gate lock guards the queue state, and a one-slot semaphore
 * keeps refresh and sync requests from overlapping. StartAsync is the entry point; it fetches and
 * then flushes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brivilix.Macros
{
    [Serializable]
    public sealed class ObjectReference
    {
        public long serial;
        public long graphic;
        public long hue;
    }

    [Serializable]
    public sealed class MacroAction
    {
        /// <summary>
        /// An action whose type is "None" and that carries no other data counts as a blank editor
        /// row when it trails the list.
        /// </summary>
        public string type;
        public string option;
        public ObjectReference @object;
        public Dictionary<string, object> raw;
        /// <summary>
        /// Defaults to "" because WithoutEditorRows treats only exactly "" as blank text.
        /// </summary>
        public string text = "";
    }

    [Serializable]
    public sealed class SavedMacro
    {
        public string id;
        public string name;
        /// <summary>
        /// Compared together with name and actions when an import looks for an existing identical
        /// macro.
        /// </summary>
        public int repeat = 1;
        public List<MacroAction> actions = new List<MacroAction>();
    }

    [Serializable]
    public sealed class MacroBindings
    {
        /// <summary>
        /// Maps a binding key to a macro id; inside a mutation a null value means the binding is
        /// removed.
        /// </summary>
        public Dictionary<string, string> keyboard = new Dictionary<string, string>();
        public Dictionary<string, string> touch = new Dictionary<string, string>();
    }

    [Serializable]
    public sealed class MacroDocument
    {
        /// <summary>
        /// Check and the constructor reject any document whose version is not 1.
        /// </summary>
        public int version = 1;
        public List<SavedMacro> macros = new List<SavedMacro>();
        public MacroBindings bindings = new MacroBindings();
    }

    [Serializable]
    public sealed class MacroMutation
    {
        /// <summary>
        /// Import mutations merge rather than overwrite: existing ids and existing binding keys are
        /// left untouched, and identical macros are reused.
        /// </summary>
        public bool import;
        public int version = 1;
        /// <summary>
        /// A fresh GUID per instance; DrainAsync requires the server to echo it in
        /// acknowledgedMutationId.
        /// </summary>
        public string mutationId = Guid.NewGuid().ToString();
        public List<SavedMacro> upserts = new List<SavedMacro>();
        public List<string> deletes = new List<string>();
        /// <summary>
        /// Holds only changed keys, not the full binding set.
        /// </summary>
        public MacroBindings bindings = new MacroBindings();
    }

    [Serializable]
    public sealed class MacroResponse
    {
        public string shardId;
        /// <summary>
        /// Replies whose revision is lower than the stored one do not replace the baseline.
        /// </summary>
        public long revision;
        public bool initialized;
        public MacroDocument document;
        public string acknowledgedMutationId;
        /// <summary>
        /// Maps an id sent by the client to the id the server assigned.
        /// </summary>
        public Dictionary<string, string> idMappings = new Dictionary<string, string>();
    }

    [Serializable]
    public sealed class MacroQueueState
    {
        public long revision;
        public bool initialized;
        /// <summary>
        /// Set once the legacy import has been acknowledged or found unnecessary, so it is queued
        /// at most once.
        /// </summary>
        public bool imported;
        /// <summary>
        /// Persisted while unacknowledged, so after a restart the same mutation, with the same
        /// mutationId, is sent again.
        /// </summary>
        public MacroMutation inflight;
        public MacroDocument baseline = new MacroDocument();
        public List<MacroMutation> pending = new List<MacroMutation>();
    }

    /// <summary>
    /// Statuses 400, 401, 403, 409 and 413 stop synchronization until RetryAsync; others schedule a
    /// retry after RetryAfter seconds, clamped to 1–30.
    /// </summary>
    public sealed class MacroHttpException : InvalidOperationException
    {
        public readonly int Status;
        public readonly int RetryAfter;
        public MacroHttpException(int status, string message, int retryAfter = 2)
            : base(message)
        {
            Status = status;
            RetryAfter = retryAfter;
        }
    }
    public sealed class MacroSyncClient : IDisposable
    {
        /// <summary>
        /// Guards state, identities, identityRevision and activeFlush.
        /// </summary>
        private readonly object gate = new object();
        private readonly string path;
        private readonly string shard;
        private readonly string route;
        private readonly IMacroJson json;
        private readonly Func<string, MacroMutation, CancellationToken, Task<MacroResponse>> request;
        private MacroQueueState state;
        private readonly SemaphoreSlim network = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private bool disposed;
        /// <summary>
        /// Set by Failed for non-retryable statuses; cleared only by RetryAsync.
        /// </summary>
        private bool blocked;
        private bool loading;
        /// <summary>
        /// MinValue means no retry is scheduled.
        /// </summary>
        private DateTime retryAt = DateTime.MinValue;
        private MacroDocument legacyDocument;
        private bool hasLegacy;
        /// <summary>
        /// Accumulated server id mappings; held in memory only, since Save writes only state.
        /// </summary>
        private readonly Dictionary<string, string> identities = new Dictionary<string, string>();
        /// <summary>
        /// Incremented after each refresh, each acknowledgement and each new mapping, so callers
        /// can poll it to learn that ids may have changed.
        /// </summary>
        private int identityRevision;
        private Task activeFlush;
        /// <summary>
        /// Debounce timestamps: a flush starts 500 ms after the last change, or 2 s after the first
        /// change of a burst.
        /// </summary>
        private DateTime changedAt, firstChange;
        private bool remoteInitialized;

        public int IdentityRevision
        {
            get
            {
                lock (gate) return identityRevision;
            }
        }
        public bool Importing
        {
            get
            {
                // && binds tighter than ||, so this is an import inflight, or any import pending.
                lock (gate) return state.inflight != null && state.inflight.import || state.pending.Any(p => p.import);
            }
        }
        public bool Ready
        {
            get
            {
                // Queue ignores edits until the server document is initialized or local changes
                // are already queued.
                lock (gate) return state != null && (state.initialized || state.inflight != null || state.pending.Count > 0);
            }
        }
        public string Status { get; private set; } = "Loading saved macros.";

        public MacroDocument Document
        {
            // Returns a freshly built copy; editing it does not touch the stored state.
            get { lock (gate) return state == null ? null : Visible(); }
        }

        public MacroSyncClient(string directory, string user, string shardId, uint serial,
            IMacroJson codec, Func<string, MacroMutation, CancellationToken, Task<MacroResponse>> transport)
        {
            // The user must parse as a GUID, the shard may hold only letters, digits, '-' and '_',
            // and the serial must be 1 to 0x3FFFFFFF, so each forms one path segment. Example:
            // shard "eu-1", serial 42 gives route /api/characters/42/macros and file
            // <directory>/<guid>/eu-1/42.json.
            if (!Guid.TryParse(user, out var account) || string.IsNullOrEmpty(shardId) || shardId.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_') || serial == 0 || serial >= 0x40000000u)
                throw new ArgumentException("Invalid macro identity.");
            json = codec;
            request = transport;
            shard = shardId;
            route = "/api/characters/" + serial + "/macros";
            path = Path.Combine(directory, account.ToString(), shardId, serial + ".json");
            if (File.Exists(path))
            {
                state = json.Deserialize<MacroQueueState>(File.ReadAllText(path));
                // An unreadable file throws here and is never overwritten, since Save is not
                // reached.
                if (state == null || state.baseline == null || state.baseline.version != 1 || state.pending == null) throw new InvalidDataException("Saved macros could not be read. The original file was preserved.");
            }
            else state = new MacroQueueState();
        }

        /// <summary>
        /// Deep clone by JSON round trip; state never shares objects with callers.
        /// </summary>
        public T Copy<T>(T value) { return json.Deserialize<T>(json.Serialize(value)); }
        public string ResolveId(string id)
        {
            lock (gate)
            {
                Visible(out var mappings);
                return MappedId(id, mappings);
            }
        }
        private static string MappedId(string id, Dictionary<string, string> mappings)
        {
            // Follows chains, bounded by the mapping count so cycles end. Example: {a:b, b:c}
            // turns "a" into "b", then "c", and stops because "c" has no mapping.
            for (int i = 0; i < mappings.Count && id != null && mappings.TryGetValue(id, out string next) && id != next; i++) id = next;
            return id;
        }
        public MacroDocument ResolveIdentities(MacroDocument source)
        {
            lock (gate)
            {
                Visible(out var mappings);
                var result = Copy(source);
                foreach (var macro in result.macros) macro.id = MappedId(macro.id, mappings);
                // Renaming can give two macros the same id; only the first of each id is kept.
                result.macros = result.macros.GroupBy(m => m.id).Select(g => g.First()).ToList();
                foreach (var bindings in new[] { result.bindings.keyboard, result.bindings.touch })
                    foreach (var key in bindings.Keys.ToArray()) bindings[key] = MappedId(bindings[key], mappings);
                return result;
            }
        }
        public bool SameActions(List<MacroAction> before, List<MacroAction> after)
        {
            return json.Serialize(WithoutEditorRows(before)) == json.Serialize(WithoutEditorRows(after));
        }
        /// <summary>
        /// Scans from the end and trims only trailing blank rows. Example: [Say, None, None]
        /// becomes [Say], while a None between real actions stays.
        /// </summary>
        private static List<MacroAction> WithoutEditorRows(List<MacroAction> actions)
        {
            int count = actions.Count;
            for (; count > 0; count--)
            {
                var action = actions[count - 1];
                if (action.type != "None" || action.option != null || action.text != "" || action.@object != null || action.raw != null) break;
            }
            return actions.Take(count).ToList();
        }
        public async Task StartAsync(MacroDocument legacy, bool legacyPresent)
        {
            // Guards against overlapping starts; the legacy document is kept for RefreshAsync to
            // decide on an import.
            if (loading) return;
            loading = true;
            legacyDocument = legacy;
            hasLegacy = legacyPresent;
            try
            {
                await RefreshAsync().ConfigureAwait(false);
                await FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                loading = false;
            }
        }

        public async Task RefreshAsync()
        {
            // WaitAsync(0) fails at once when a sync holds the semaphore, so this refresh is
            // skipped rather than waited for.
            if (disposed || blocked || !await network.WaitAsync(0)) return;
            try
            {
                // A null mutation makes this a plain fetch of the server document.
                var response = await request(route, null, stop.Token).ConfigureAwait(false);
                Check(response);
                lock (gate)
                {
                    remoteInitialized = response.initialized;
                    if (response.revision >= state.revision)
                    {
                        state.baseline = response.document;
                        state.revision = response.revision;
                        state.initialized = response.initialized;
                    }
                    // Queues the legacy import only if none is done, inflight or pending.
                    if (legacyDocument != null && !state.imported && (state.inflight == null || !state.inflight.import) && !state.pending.Any(p => p.import))
                    {
                        // Imports when legacy data is present or the server document is still
                        // uninitialized; otherwise nothing needs importing.
                        if (hasLegacy || !remoteInitialized)
                        {
                            state.pending.Add(new MacroMutation
                            {
                                import = true,
                                upserts = Copy(legacyDocument.macros),
                                bindings = Copy(legacyDocument.bindings)
                            });
                            // Setting both timestamps lets Tick flush the import after the
                            // debounce.
                            firstChange = changedAt = DateTime.UtcNow;
                        }
                        else state.imported = true;
                    }
                    identityRevision++;
                    Save();
                    Status = "Macros saved on server.";
                }
            }
            catch (Exception error)
            {
                Failed(error);
            }
            finally
            {
                network.Release();
            }
        }

        /// <summary>
        /// Requires Ready. Both snapshots are id-resolved and diffed, the result is applied to the
        /// visible document, and the pending queue is rebuilt as its import mutations plus one
        /// mutation from the projected document to that candidate.
        /// </summary>
        public void Queue(MacroDocument before, MacroDocument after)
        {
            lock (gate)
            {
                if (disposed || !Ready) return;
                var change = Difference(ResolveIdentities(before), ResolveIdentities(after));
                if (!HasChanges(change)) return;
                var candidate = Apply(Visible(out var mappings), change, mappings);
                // 1048576 bytes is 1 MiB of UTF-8 JSON; the check throws before any state changes.
                if (Encoding.UTF8.GetByteCount(json.Serialize(candidate)) > 1048576)
                    throw new InvalidDataException("Macro storage limit exceeded.");
                var snapshot = Copy(state);
                bool hadChanges = state.pending.Count > 0 || state.inflight != null;
                var projected = Copy(state.baseline);
                if (state.inflight != null) projected = Apply(projected, state.inflight);
                // Import mutations are kept and replayed onto the projection, so the replacement
                // diff covers only what lies beyond them.
                var pendingImports = state.pending.Where(p => p.import).ToList();
                foreach (var item in pendingImports) projected = Apply(projected, item);
                var replacement = Difference(projected, candidate);
                state.pending = pendingImports;
                if (HasChanges(replacement)) state.pending.Add(replacement);
                // Starts a new burst only when nothing was queued before.
                if (!hadChanges) firstChange = DateTime.UtcNow;
                changedAt = DateTime.UtcNow;
                try { Save(); }
                catch { state = snapshot; throw; }
                Status = "Saved on this device. Synchronization pending.";
            }
        }
        /// <summary>
        /// Meant to be called periodically. A due retry wins; otherwise the debounce applies.
        /// Example: edits every 400 ms never leave 500 ms of quiet, but the 2 s rule flushes once 2
        /// s pass since the first.
        /// </summary>
        public void Tick()
        {
            if (disposed || blocked) return;
            var now = DateTime.UtcNow;
            if (retryAt != DateTime.MinValue && now >= retryAt)
            {
                retryAt = DateTime.MinValue;
                // Not awaited; failures inside are routed to Failed.
                _ = RecoverAsync();
            }
            else if (retryAt == DateTime.MinValue && Ready && ((now - changedAt).TotalMilliseconds >= 500 || (now - firstChange).TotalSeconds >= 2))
            {
                lock (gate) if (state.inflight != null || state.pending.Count > 0) _ = FlushAsync();
            }
        }
        private async Task RecoverAsync()
        {
            await RefreshAsync().ConfigureAwait(false);
            await FlushAsync().ConfigureAwait(false);
        }
        public async Task RetryAsync()
        {
            // The only way to resume after a blocking status.
            blocked = false;
            retryAt = DateTime.MinValue;
            await RecoverAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Coalesces calls: while a drain runs, callers share its task.
        /// </summary>
        public Task FlushAsync()
        {
            lock (gate)
            {
                if (activeFlush != null && !activeFlush.IsCompleted) return activeFlush;
                return activeFlush = DrainAsync();
            }
        }
        private async Task DrainAsync()
        {
            if (disposed || blocked) return;
            // Unlike RefreshAsync, this waits for the semaphore instead of giving up.
            await network.WaitAsync().ConfigureAwait(false);
            try
            {
                while (!disposed && !blocked)
                {
                    MacroMutation change;
                    lock (gate)
                    {
                        // An import is sent alone; otherwise consecutive non-import mutations are
                        // folded onto the baseline and diffed into one mutation with a new
                        // mutationId. Saving before sending lets a restart resend the same
                        // inflight mutation.
                        if (state.inflight == null && state.pending.Count > 0)
                        {
                            if (state.pending[0].import)
                            {
                                state.inflight = state.pending[0];
                                state.pending.RemoveAt(0);
                            }
                            else
                            {
                                var document = Copy(state.baseline);
                                while (state.pending.Count > 0 && !state.pending[0].import)
                                {
                                    document = Apply(document, state.pending[0]);
                                    state.pending.RemoveAt(0);
                                }
                                state.inflight = Difference(state.baseline, document);
                            }
                            Save();
                        }
                        change = state.inflight;
                        if (change == null) return;
                        Status = "Saving macros to server.";
                    }
                    // Sent outside the lock so Queue can keep running while the request is out.
                    var response = await request(route + "/sync", change, stop.Token).ConfigureAwait(false);
                    Check(response);
                    // A mismatch throws into Failed, so the inflight mutation stays and is
                    // retried.
                    if (response.acknowledgedMutationId != change.mutationId) throw new InvalidDataException("Macro acknowledgement does not match.");
                    lock (gate)
                    {
                        if (response.revision >= state.revision)
                        {
                            state.baseline = response.document;
                            state.revision = response.revision;
                            state.initialized = true;
                        }
                        // Inflight is cleared only if it is still the mutation this reply
                        // acknowledges.
                        if (state.inflight != null && state.inflight.mutationId == change.mutationId)
                        {
                            if (change.import) state.imported = true;
                            state.inflight = null;
                            if (response.idMappings != null)
                            {
                                // Only mappings that rename an id and differ from the known
                                // mapping bump the revision.
                                foreach (var pair in response.idMappings)
                                    if (pair.Key != pair.Value && (!identities.TryGetValue(pair.Key, out var old) || old != pair.Value))
                                    {
                                        identities[pair.Key] = pair.Value;
                                        identityRevision++;
                                    }
                            }
                            // Mutations queued during the request are rewritten to server ids.
                            // Example: a pending upsert with id "tmp1" and mapping {tmp1: m9} now
                            // targets "m9", as do deletes and bindings naming "tmp1".
                            if (response.idMappings != null)
                                foreach (var pending in state.pending)
                                {
                                    foreach (var macro in pending.upserts)
                                        if (response.idMappings.ContainsKey(macro.id)) macro.id = response.idMappings[macro.id];
                                    pending.deletes = pending.deletes.Select(id => response.idMappings.ContainsKey(id) ? response.idMappings[id] : id).ToList();
                                    foreach (var bindings in new[] { pending.bindings.keyboard, pending.bindings.touch })
                                        foreach (var key in bindings.Keys.ToArray())
                                            if (bindings[key] != null && response.idMappings.ContainsKey(bindings[key])) bindings[key] = response.idMappings[bindings[key]];
                                }
                        }
                        identityRevision++;
                        Save();
                        Status = state.pending.Count == 0 ? "Macros saved on server." : "Saved on this device. Synchronization pending.";
                    }
                }
            }
            catch (Exception error)
            {
                Failed(error);
            }
            finally
            {
                network.Release();
            }
        }
        private void Check(MacroResponse response)
        {
            // Rejects replies for another shard or without a version-1 document.
            if (response == null || response.shardId != shard || response.document == null || response.document.version != 1)
                throw new InvalidDataException("Invalid macro response.");
        }
        private void Failed(Exception error)
        {
            if (disposed) return;
            var http = error as MacroHttpException;
            Status = http != null && http.Status == 401 ? "Macro session expired. Sign in again." :
                http != null && new[] { 400, 403, 409, 413 }.Contains(http.Status) ? "Could not save: " + error.Message :
                "Saved on this device. Synchronization pending.";
            if (http != null && new[] { 400, 401, 403, 409, 413 }.Contains(http.Status)) { blocked = true; return; }
            // Example: a 503 with RetryAfter 60 retries after 30 s, a RetryAfter of 0 after 1 s,
            // and a non-HTTP error after 2 s.
            retryAt = DateTime.UtcNow.AddSeconds(Math.Min(30, Math.Max(1, http == null ? 2 : http.RetryAfter)));
        }
        private void Save()
        {
            // Writes a temporary file, flushes it to disk, then replaces the target, so the file
            // holds either the old or the new content.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var data = Encoding.UTF8.GetBytes(json.Serialize(state));
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        private MacroDocument Visible()
        {
            return Visible(out _);
        }
        /// <summary>
        /// The mappings copy starts from identities and is extended by import matches during Apply,
        /// so callers resolve ids consistently with the returned document.
        /// </summary>
        private MacroDocument Visible(out Dictionary<string, string> mappings)
        {
            mappings = new Dictionary<string, string>(identities);
            var result = Copy(state.baseline);
            if (state.inflight != null) result = Apply(result, state.inflight, mappings);
            foreach (var item in state.pending) result = Apply(result, item, mappings);
            return result;
        }
        public MacroMutation Difference(MacroDocument before, MacroDocument after)
        {
            var change = new MacroMutation();
            foreach (var macro in after.macros)
            {
                var prior = before.macros.FirstOrDefault(m => m.id == macro.id);
                // A macro counts as changed when its serialized form differs; new and changed
                // macros are copied into upserts.
                if (prior == null || json.Serialize(prior) != json.Serialize(macro)) change.upserts.Add(Copy(macro));
            }
            change.deletes = before.macros.Where(m => !after.macros.Any(n => n.id == m.id)).Select(m => m.id).ToList();
            DiffBindings(before.bindings.keyboard, after.bindings.keyboard, change.bindings.keyboard);
            DiffBindings(before.bindings.touch, after.bindings.touch, change.bindings.touch);
            return change;
        }
        private static void DiffBindings(Dictionary<string, string> before, Dictionary<string, string> after, Dictionary<string, string> changes)
        {
            // A key removed in after yields a null value. Example: before {F1:a}, after {F2:a}
            // gives {F1:null, F2:a}.
            foreach (var key in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(key, out string left);
                after.TryGetValue(key, out string right);
                if (left != right) changes[key] = right;
            }
        }
        private static bool HasChanges(MacroMutation change)
        {
            return change.upserts.Count > 0 || change.deletes.Count > 0 || change.bindings.keyboard.Count > 0 || change.bindings.touch.Count > 0;
        }
        /// <summary>
        /// Without a mappings argument a copy of identities is used, so additions from import
        /// matches stay local to this call.
        /// </summary>
        private MacroDocument Apply(MacroDocument source, MacroMutation change, Dictionary<string, string> mappings = null)
        {
            var result = Copy(source);
            mappings = mappings ?? new Dictionary<string, string>(identities);
            foreach (var rawMacro in change.upserts)
            {
                var macro = Copy(rawMacro);
                macro.id = MappedId(macro.id, mappings);
                int index = result.macros.FindIndex(m => m.id == macro.id);
                if (change.import && index >= 0) continue;
                var match = change.import ? result.macros.FirstOrDefault(m => m.name == macro.name && m.repeat == macro.repeat && SameActions(m.actions, macro.actions)) : null;
                // Recording the match redirects bindings and deletes that name the imported id to
                // the existing macro.
                if (match != null) { mappings[rawMacro.id] = match.id; continue; }
                var stored = Copy(macro);
                int suffix = 2;
                while (result.macros.Any(m => m.id != macro.id && m.name == stored.name)) stored.name = macro.name + " " + suffix++;
                if (index < 0) result.macros.Add(stored); else result.macros[index] = stored;
            }
            var removed = change.deletes.Select(id => MappedId(id, mappings)).ToList();
            result.macros.RemoveAll(m => removed.Contains(m.id));
            ApplyBindings(result.bindings.keyboard, change.bindings.keyboard, result.macros, change.import, mappings);
            ApplyBindings(result.bindings.touch, change.bindings.touch, result.macros, change.import, mappings);
            return result;
        }
        private static void ApplyBindings(Dictionary<string, string> target, Dictionary<string, string> changes, List<SavedMacro> macros, bool import, Dictionary<string, string> mappings)
        {
            foreach (var pair in changes)
            {
                // Imports never overwrite an existing binding key.
                if (import && target.ContainsKey(pair.Key)) continue;
                string id = MappedId(pair.Value, mappings);
                if (id == null) target.Remove(pair.Key);
                else if (macros.Any(m => m.id == id)) target[pair.Key] = id;
            }
            // Drops any binding whose macro no longer exists, such as one left by a delete.
            foreach (var key in target.Where(p => !macros.Any(m => m.id == p.Value)).Select(p => p.Key).ToArray()) target.Remove(key);
        }
        public void Dispose()
        {
            // Cancels any request in flight; afterwards Queue, Tick, RefreshAsync and DrainAsync
            // return early.
            disposed = true;
            stop.Cancel();
            stop.Dispose();
        }
    }
}
