/*
 * Runs the mod's HTTP control side. OnInitializeMelon starts a background thread running
 * HttpServerLoop, and HandleRequest maps each path either to a flag change or to scene work. Scene
 * work is not done on the request thread: _OnMainThread queues it, OnUpdate runs it at the start
 * of the next frame, and only then is the response sent, with 404 for a null result and 500 for an
 * exception. OnUpdate reads the volatile flags that requests set and applies player hiding and
 * tactical mode every tenth frame, while OnGUI draws the tactical overlay.
 */
using MelonLoader;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

[assembly: MelonInfo(typeof(DofusModFix.BotHelper), "BotHelper", "1.0.0", "BotHelper")]

namespace DofusModFix
{
    public partial class BotHelper
    {
        // ── Serveur HTTP ──
        private static volatile bool _running;
        private static HttpListener? _httpListener;
        private static int _httpPort;
        /// <summary>
        /// Also the base of the sniffer file name: /sniffer turns its "_port_" into "_sniffer_",
        /// and if it is still null at that point the request is answered 500.
        /// </summary>
        private static string? _portDiscoveryPath;
        // Travail de scène confié au thread principal (OnUpdate)
        private static readonly ConcurrentQueue<Action> _mainThreadQueue = new();

        // ── HidePlayers ──
        private static volatile bool _hidePlayersEnabled;
        private const int MOVE_TRACK_MIN_SAMPLES = 10;
        private const int MOVE_TRACK_MAX_SAMPLES = 60;
        private static readonly Dictionary<string, Vector3> _moveTrackLastPos = new();
        private static readonly Dictionary<string, float> _moveTrackTotalDist = new();
        private static int _moveTrackSamples;
        /// <summary>
        /// Empty while the own character is unknown; OnUpdate keeps tracking movement only while it
        /// is empty.
        /// </summary>
        private static string _confirmedOwnPlayerId = "";
        // Parties des autres joueurs éteintes par le mod, seules rallumées au retour
        private static readonly HashSet<Component> _hiddenPlayerParts = new();

        // ── TacticalMode ──
        private static volatile bool _tacticalEnabled;
        private static readonly List<Vector2> _tacticalKnownCells = new();
        private static bool _tacticalCellBoxSet;
        private static float _tacticalCellMinX, _tacticalCellMaxX, _tacticalCellMinY, _tacticalCellMaxY;
        private static float _tacticalCellMargin = 1f;
        private static readonly HashSet<Renderer> _tacticalHiddenRenderers = new();
        private static readonly HashSet<Renderer> _tacticalRevealed = new();
        private static readonly Dictionary<Renderer, Material[]> _tacticalSwappedRenderers = new();
        private static bool _tacticalBlackoutDone;
        private static bool _tacticalDiagLogged;
        private static int _tacticalDiagTick;

        // Noms possibles du membre qui porte la couleur d'équipe
        private static readonly string[] _teamColorFieldCandidates = { "color", "teamColor" };

        // ── Sniffer ──
        private static StreamWriter? _snifferFile;
        private static int _snifferSnapshotIdx;
        /// <summary>
        /// Set by /snapshot on the main thread just before the snapshot is taken.
        /// </summary>
        private static int _snifferSelectedSlot;

        // Cache des GameObjects, relu au plus une fois par frame
        private static GameObject[] _gameObjectsCache = Array.Empty<GameObject>();
        /// <summary>
        /// -1 matches no frame, so the first call always reads the scene.
        /// </summary>
        private static int _gameObjectsCacheFrame = -1;

        public override void OnInitializeMelon()
        {
            _running = true;
            // A background thread does not keep the process alive at exit.
            new Thread(HttpServerLoop) { IsBackground = true }.Start();
        }

        public override void OnUpdate()
        {
            while (_mainThreadQueue.TryDequeue(out var work)) work();
            // E.g. frames 10, 20 and 30 go on; frames 11 to 19 stop here.
            if (Time.frameCount % 10 != 0) return;
            if (_hidePlayersEnabled)
            {
                if (_confirmedOwnPlayerId == "") _TrackOwnPlayerByMovement();
                _ApplyHidePlayers();
            }
            if (_tacticalEnabled) _ApplyTacticalMode();
        }

        public override void OnGUI()
        {
            if (_tacticalEnabled) _DrawTacticalOverlay();
        }

        private static GameObject[] GetGameObjectsCached()
        {
            // One scene read per frame, shared by every caller in that frame; objects created
            // later in the same frame are missing from it until the next frame.
            if (_gameObjectsCacheFrame != Time.frameCount)
            {
                _gameObjectsCache = Resources.FindObjectsOfTypeAll<GameObject>();
                _gameObjectsCacheFrame = Time.frameCount;
            }
            return _gameObjectsCache;
        }

        // Premier MonoBehaviour de l'enfant Moquette(Clone), sinon null
        private static MonoBehaviour? _MoquetteFE(Transform t)
        {
            // Only a direct child with exactly this name is looked at.
            var moquette = t.Find("Moquette(Clone)");
            return moquette == null ? null : moquette.GetComponent<MonoBehaviour>();
        }

        internal static class SpellBarCapture
        {
            // Champ ou propriété par nom, public ou non, en remontant les types de base
            internal static object? GetMember(object obj, string name)
            {
                // DeclaredOnly plus the walk up BaseType finds private members declared on base
                // types, which a single lookup on the runtime type misses; at each type a field
                // wins over a property, and the most derived type wins over its bases.
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var type = obj.GetType(); type != null; type = type.BaseType)
                {
                    var field = type.GetField(name, flags);
                    if (field != null) return field.GetValue(obj);
                    var prop = type.GetProperty(name, flags);
                    if (prop != null) return prop.GetValue(obj);
                }
                // Also null when the member exists but holds null, so callers cannot tell the two
                // apart.
                return null;
            }
        }

        private static void HandleRequest(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            // Only the exact text true enables; a missing or any other value disables.
            bool enabled = query["enabled"] == "true";
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/hideplayers":
                    // The flag is cleared before the restore is queued, so no later OnUpdate hides
                    // parts again, and the OK waits until the restore has run.
                    _hidePlayersEnabled = enabled;
                    if (enabled) SendResponse(context, 200, "OK");
                    else _OnMainThread(context, () => { _RestoreHiddenPlayers(); return "OK"; });
                    break;
                case "/tacticalmode":
                    _tacticalEnabled = enabled;
                    if (enabled) SendResponse(context, 200, "OK");
                    else _OnMainThread(context, () => { _RestoreTacticalMode(); return "OK"; });
                    break;
                case "/combat":
                    _OnMainThread(context, () => _IsReallyInCombat() ? "true" : "false");
                    break;
                case "/team":
                    // Built on the request thread; a missing id leaves just the prefix.
                    string character = "entity_character_" + query["id"];
                    _OnMainThread(context, () =>
                    {
                        foreach (var go in GetGameObjectsCached())
                            if (go.name == character) return _TeamByColor(go.transform) ?? "unknown";
                        return null;
                    });
                    break;
                case "/sniffer":
                    _OnMainThread(context, () =>
                    {
                        // Answers OK even when no file was open.
                        if (!enabled) { _snifferFile?.Close(); _snifferFile = null; return "OK"; }
                        // Même dossier et même nom que le fichier de découverte du port
                        string path = _portDiscoveryPath!.Replace("_port_", "_sniffer_");
                        // ??= keeps an already open writer on repeated enables, and append keeps
                        // lines written before.
                        _snifferFile ??= new StreamWriter(path, append: true);
                        // The response body is the file path.
                        return path;
                    });
                    break;
                case "/snapshot":
                    // A missing or non-numeric slot leaves 0.
                    int.TryParse(query["slot"], out int slot);
                    bool myTurn = query["myturn"] == "true";
                    _OnMainThread(context, () => { _snifferSelectedSlot = slot; _TakeCombatSnapshot(myTurn); return "OK"; });
                    break;
                default:
                    SendResponse(context, 404, "Not found");
                    break;
            }
        }

        // Exécute le travail sur le thread principal puis répond ; null = 404
        private static void _OnMainThread(HttpListenerContext context, Func<string?> work) =>
            _mainThreadQueue.Enqueue(() =>
            {
                try
                {
                    var answer = work();
                    // E.g. /team for an id with no character returns null and gets 404 "Not
                    // found".
                    SendResponse(context, answer == null ? 404 : 200, answer ?? "Not found");
                }
                catch (Exception ex)
                {
                    SendResponse(context, 500, $"Error: {ex.Message}");
                }
            });

        /// <summary>
        /// Errors, e.g. a client that has already gone, are logged, not thrown.
        /// </summary>
        private static void SendResponse(HttpListenerContext context, int status, string body)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/plain; charset=utf-8";
                // Set before the body is written, since the length can no longer change once the
                // body has started.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Response failed: {ex.Message}");
            }
        }
    }
}
