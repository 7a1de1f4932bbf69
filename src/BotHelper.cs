/*
 * Identifies the locally controlled character among "entity_character_" objects by summing how far
 * each one moves over repeated samples, then hides the other characters' renderers and colliders
 * and can restore exactly those. A tactical mode blacks out every non-fighter renderer once
 * fighters carrying a "Moquette(Clone)" child exist. It then permanently reveals renderers whose
 * bounds centre lies inside a box grown from observed zone tiles, padded by a margin recalibrated
 * from tile spacing. A combat snapshot writes fighters and on-screen tile objects as one JSON line
 * per call to the sniffer file. An HTTP listener takes the first free port from 7878 upward,
 * publishes it in a temp file keyed by process id, and hands each request to the thread pool until
 * _running is cleared.
 */
using MelonLoader;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Events;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DofusModFix
{
    public partial class BotHelper : MelonMod
    {
        /// <summary>
        /// Called repeatedly; each call is one sample, and a decision is made only once enough
        /// calls have accumulated movement totals in the shared _moveTrack* state.
        /// </summary>
        private static void _TrackOwnPlayerByMovement()
        {
            // Positions are gathered first and folded into the totals afterwards, so one scan's
            // filtering stays separate from the distance bookkeeping.
            var candidates = new List<(string id, Vector3 pos)>();
            foreach (var go in GetGameObjectsCached())
            {
                if (!go.scene.isLoaded || !go.activeInHierarchy) continue;
                string n = go.name;
                if (!n.StartsWith("entity_character_")) continue;
                string pid = n.Substring("entity_character_".Length);
                // Skips UI previews, timeline copies, ids starting with "-" and ids of five
                // characters or fewer; _ApplyHidePlayers uses the same filter, so a confirmed id
                // always matches an object that method can see.
                if (pid.Contains("for_ui") || pid.Contains("Timeline") || pid.StartsWith("-") || pid.Length <= 5) continue;
                candidates.Add((pid, go.transform.position));
            }
            foreach (var (pid, pos) in candidates)
            {
                // A first sighting only records a position, so an id starts accumulating distance
                // from its second sample onward.
                if (_moveTrackLastPos.TryGetValue(pid, out Vector3 prev))
                {
                    float d = Vector3.Distance(prev, pos);
                    // Running straight-line total per id: moving from (0,0,0) to (3,4,0) between
                    // two calls adds 5 to that id's total.
                    _moveTrackTotalDist[pid] = (_moveTrackTotalDist.TryGetValue(pid, out float old) ? old : 0f) + d;
                }
                _moveTrackLastPos[pid] = pos;
            }
            // Counts calls, not per-id sightings, so a character that appears late has fewer
            // samples toward the same threshold.
            _moveTrackSamples++;

            // No decision before MOVE_TRACK_MIN_SAMPLES calls, which keeps a single jump from
            // being taken as proof.
            if (_moveTrackSamples >= MOVE_TRACK_MIN_SAMPLES && _moveTrackTotalDist.Count > 0)
            {
                var sorted = new List<KeyValuePair<string, float>>(_moveTrackTotalDist);
                sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
                // The leader must have moved more than 4 units in total and more than three times
                // the runner-up: 12 against 3.5 passes (12 > 10.5), 12 against 4.5 fails (12 <
                // 13.5); a lone candidate only needs the 4-unit floor.
                if (sorted[0].Value > 4f && (sorted.Count == 1 || sorted[0].Value > sorted[1].Value * 3f))
                {
                    _confirmedOwnPlayerId = sorted[0].Key;
                    MelonLogger.Msg($"[HidePlayers] ID confirme par mouvement: {_confirmedOwnPlayerId} (dist={sorted[0].Value:F1} vs 2e={(sorted.Count >= 2 ? sorted[1].Value.ToString("F1") : "aucun autre candidat")})");
                    // All tracking state is reset after confirmation, so a later tracking run
                    // starts from zero rather than from old totals.
                    _moveTrackLastPos.Clear(); _moveTrackTotalDist.Clear(); _moveTrackSamples = 0;
                    return;
                }
            }
            // Without a clear winner by MOVE_TRACK_MAX_SAMPLES the window is discarded and a new
            // one begins, so totals from long ago cannot keep outweighing current movement.
            if (_moveTrackSamples >= MOVE_TRACK_MAX_SAMPLES)
            { _moveTrackLastPos.Clear(); _moveTrackTotalDist.Clear(); _moveTrackSamples = 0; }
        }

        private static void _ApplyHidePlayers()
        {
            // Nothing is hidden while _confirmedOwnPlayerId is empty, so other characters
            // disappear only after movement tracking has picked one.
            if (_confirmedOwnPlayerId == "") return;
            foreach (var go in GetGameObjectsCached())
            {
                if (!go.scene.isLoaded || !go.activeInHierarchy) continue;
                string n = go.name;
                if (!n.StartsWith("entity_character_")) continue;
                string pid = n.Substring("entity_character_".Length);
                // Same candidate filter as the tracking scan, so UI previews and timeline copies
                // are never hidden.
                if (pid.Contains("for_ui") || pid.Contains("Timeline") || pid.StartsWith("-") || pid.Length <= 5) continue;
                if (pid == _confirmedOwnPlayerId) continue;
                // Inactive children are included; only components that are currently enabled are
                // turned off and recorded, so restoring re-enables just what this code disabled
                // and leaves components the game had switched off alone.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (r.enabled) { r.enabled = false; _hiddenPlayerParts.Add(r); }
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (c.enabled) { c.enabled = false; _hiddenPlayerParts.Add(c); }
                foreach (var c in go.GetComponentsInChildren<Collider2D>(true)) if (c.enabled) { c.enabled = false; _hiddenPlayerParts.Add(c); }
            }
        }

        private static void _RestoreHiddenPlayers()
        {
            foreach (var go in GetGameObjectsCached())
            {
                // Unlike the hiding scan there is no scene or active check, so parts of characters
                // that have since been deactivated are still re-enabled.
                if (go == null || !go.name.StartsWith("entity_character_")) continue;
                // Remove returns true only for a recorded component, which is what limits
                // re-enabling to parts this code hid.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (_hiddenPlayerParts.Remove(r)) r.enabled = true;
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (_hiddenPlayerParts.Remove(c)) c.enabled = true;
                foreach (var c in go.GetComponentsInChildren<Collider2D>(true)) if (_hiddenPlayerParts.Remove(c)) c.enabled = true;
            }
            // Drops records for components not reached by the loop, such as those on objects no
            // longer returned by the scan, so they are not re-enabled later.
            _hiddenPlayerParts.Clear();
        }

        /// <summary>
        /// Returns true if a real combat is happening — checks for TimelineFighterUI (combat UI)
        /// or combat board cells.
        /// </summary>
        private static bool _IsReallyInCombat()
        {
            // Returns on the first match; only active objects in loaded scenes count, and the last
            // three names must match exactly rather than as substrings.
            foreach (var go in GetGameObjectsCached())
            {
                if (!go.scene.isLoaded || !go.activeInHierarchy) continue;
                string n = go.name;
                // TimelineFighterUI = l'icône de chaque combattant dans la barre de tour = vrai combat
                if (n.Contains("TimelineFighterUI")) return true;
                if (n == "ZoneTile" || n == "cell_pings" || n == "entity_pings") return true;
            }
            return false;
        }

        /// <summary>
        /// Calcule les limites monde X/Y depuis les positions des fighters.
        /// Seuls les fighters ayant un enfant Moquette(Clone) sont pris en compte.
        /// </summary>
        internal static bool _GetFighterWorldBounds(out float minX, out float maxX, out float minY, out float maxY, out float avgZ)
        {
            // Mins start at MaxValue and maxes at MinValue, so the first fighter sets both ends of
            // each range; with no fighter they stay at these extremes.
            minX = float.MaxValue; maxX = float.MinValue;
            minY = float.MaxValue; maxY = float.MinValue;
            float zSum = 0f; int zCount = 0;
            foreach (var go in GetGameObjectsCached())
            {
                if (!go.scene.isLoaded || !go.activeInHierarchy) continue;
                string n = go.name;
                if (!n.StartsWith("entity_character_")) continue;
                string pid = n.Substring("entity_character_".Length);
                // Unlike the hide filter, ids starting with "-" or of five characters or fewer are
                // kept here; the Moquette child check below does the selecting.
                if (pid.Contains("for_ui") || pid.Contains("Timeline")) continue;
                bool isLocalFight = false;
                var t = go.transform;
                // Only direct children are inspected; a Moquette object deeper in the hierarchy
                // does not mark the character as a local fighter.
                for (int c = 0; c < t.childCount; c++)
                    if (t.GetChild(c).name == "Moquette(Clone)") { isLocalFight = true; break; }
                if (!isLocalFight) continue;
                var pos = go.transform.position;
                // Two independent ifs share each line; with one fighter minX equals maxX and minY
                // equals maxY.
                if (pos.x < minX) minX = pos.x; if (pos.x > maxX) maxX = pos.x;
                if (pos.y < minY) minY = pos.y; if (pos.y > maxY) maxY = pos.y;
                zSum += pos.z; zCount++;
            }
            // avgZ is zero when no fighter was counted, so callers should check the return value
            // before using it.
            avgZ = zCount > 0 ? zSum / zCount : 0f;
            // On retourne true dès qu'on a au moins 1 fighter.
            return zCount >= 1;
        }

        /// <summary>
        /// Tiles seen on any tick are merged into _tacticalKnownCells, which only grows here;
        /// _ApplyTacticalMode clears it when fighters disappear, so cells from a finished combat do
        /// not carry over.
        /// </summary>
        private static void _AccumulateKnownCells()
        {
            // Collecte les positions des tiles visibles dans la mémoire permanente
            bool changed = false;

            foreach (var go in GetGameObjectsCached())
            {
                if (!go.scene.isLoaded || !go.activeInHierarchy) continue;
                string n = go.name;
                // Both ordinary and clipped zone tiles count as known cells.
                if (n != "ZoneTile" && n != "ZoneClipTile") continue;
                var pos = go.transform.position;
                // Depth is dropped; cells and the box built from them are compared in X/Y only.
                var v2 = new Vector2(pos.x, pos.y);

                // Dédoublonne : on n'ajoute pas si une case est déjà à moins de 0.5
                bool duplicate = false;
                for (int k = 0; k < _tacticalKnownCells.Count; k++)
                {
                    // A squared length under 0.25 means a distance under 0.5 without a square
                    // root; the scan is linear over all stored cells for every tile seen.
                    if ((_tacticalKnownCells[k] - v2).sqrMagnitude < 0.25f) { duplicate = true; break; }
                }
                if (!duplicate)
                {
                    _tacticalKnownCells.Add(v2);
                    changed = true;
                    // Initialise ou agrandit la bounding box
                    if (!_tacticalCellBoxSet)
                    {
                        _tacticalCellMinX = _tacticalCellMaxX = v2.x;
                        _tacticalCellMinY = _tacticalCellMaxY = v2.y;
                        _tacticalCellBoxSet = true;
                    }
                    else
                    {
                        if (v2.x < _tacticalCellMinX) _tacticalCellMinX = v2.x;
                        if (v2.x > _tacticalCellMaxX) _tacticalCellMaxX = v2.x;
                        if (v2.y < _tacticalCellMinY) _tacticalCellMinY = v2.y;
                        if (v2.y > _tacticalCellMaxY) _tacticalCellMaxY = v2.y;
                    }
                }
            }

            // Recalibration is quadratic in cell count, so it runs only on ticks that added a new
            // cell.
            if (changed) _RecalibrateCellMargin();
        }

        /// <summary>
        /// Recalibre _tacticalCellMargin depuis la grille connue.
        /// Pour chaque case, on prend la distance à son voisin le plus proche,
        /// on prend la médiane de ces distances et on la multiplie par 0.65 (minimum 1).
        /// Sous-échantillonnage (every Nth case) au-delà de 150 cases.
        /// </summary>
        private static void _RecalibrateCellMargin()
        {
            int n = _tacticalKnownCells.Count;
            // With fewer than two cells there is no nearest neighbour, and the previous margin is
            // kept.
            if (n < 2) return;

            var nearestDistances = new List<float>();
            // Sous-échantillonnage : sur des cartes très grandes (>150 cases), on
            // prend chaque Nième case.
            int step = Math.Max(1, n / 150);
            for (int i = 0; i < n; i += step)
            {
                float best = float.MaxValue;
                // Comparaison sur l'ensemble pour bien identifier le voisin le plus proche
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    var dd = (_tacticalKnownCells[i] - _tacticalKnownCells[j]).sqrMagnitude;
                    if (dd < best) best = dd;
                }
                // With at least two cells every sampled cell has a neighbour, so best is always
                // replaced; the guard only protects the square root.
                if (best < float.MaxValue) nearestDistances.Add(Mathf.Sqrt(best));
            }

            if (nearestDistances.Count == 0) return;
            nearestDistances.Sort();
            // For an even count this takes the upper of the two middle values: four distances
            // sorted as 1, 1, 1.4, 2 give index 2 and median 1.4.
            float median = nearestDistances[nearestDistances.Count / 2];

            // Marge = 0.65x médiane, au moins 1
            _tacticalCellMargin = Math.Max(median * 0.65f, 1f);
        }

        /// <summary>
        /// Meant to be called every tick: it resets when fighters vanish, blacks out once per
        /// combat, then reveals or hides renderers against the known-cell box.
        /// </summary>
        private static void _ApplyTacticalMode()
        {
            // Toujours calculer les bounds (même maxX si 1 seul fighter)
            if (!_GetFighterWorldBounds(out float minX, out float maxX, out float minY, out float maxY, out float _))
            {
                // On a perdu les fighters — restaurer et vider la mémoire
                if (_tacticalHiddenRenderers.Count > 0) _RestoreTacticalMode();
                // Clearing memory and the blackout flag makes the next combat start with a fresh
                // full blackout and a new cell box.
                _tacticalKnownCells.Clear();
                _tacticalRevealed.Clear();
                _tacticalBlackoutDone = false;
                _tacticalCellBoxSet = false;
                // _tacticalDiagLogged switches on each transition, so the waiting and active
                // messages are logged once per change instead of every tick.
                if (_tacticalDiagLogged) { MelonLogger.Msg("TacticalMode: en attente (pas de combattants)"); _tacticalDiagLogged = false; }
                return;
            }
            if (!_tacticalDiagLogged) { MelonLogger.Msg("TacticalMode: combattants detectes, masquage actif"); _tacticalDiagLogged = true; }

            // ── ÉTAPE 1 : Parcourir tous les renderers ──────────────────
            var allRenderers = Resources.FindObjectsOfTypeAll<Renderer>();

            // Premier passage : on masque la totalité des renderers hors combattants
            if (!_tacticalBlackoutDone)
            {
                // First pass of a combat: every enabled renderer outside a character hierarchy is
                // turned off and recorded, so restoring touches only those.
                int totalHidden = 0;
                foreach (var rend in allRenderers)
                {
                    if (rend == null) continue;
                    if (!rend.gameObject.scene.isLoaded || !rend.gameObject.activeInHierarchy) continue;
                    // Anything under an "entity_character_" ancestor stays visible, including its
                    // floor marker and children.
                    if (_IsFighterPart(rend.transform)) continue;
                    if (rend.enabled) { rend.enabled = false; _tacticalHiddenRenderers.Add(rend); totalHidden++; }
                }
                // Set after the pass, so the full blackout happens once until fighters are lost
                // and the flag is reset.
                _tacticalBlackoutDone = true;
                MelonLogger.Msg($"TacticalMode: noir total applique ({totalHidden} renderers)");
            }

            // Accumuler les cases connues
            _AccumulateKnownCells();

            // Second pass on every tick decides reveal or hide for each remaining renderer against
            // the current box.
            int revealedThisTick = 0;
            int hiddenThisTick   = 0;
            foreach (var rend in allRenderers)
            {
                if (rend == null) continue;
                if (!rend.gameObject.scene.isLoaded || !rend.gameObject.activeInHierarchy) continue;
                if (_IsFighterPart(rend.transform)) continue;
                // Once revealed, a renderer is never hidden again in this combat, even if it later
                // moves outside the box.
                if (_tacticalRevealed.Contains(rend)) continue; // déjà révélé → ne pas retoucher

                // ── ÉTAPE 2 : Vérifier si ce renderer est dans le voisinage des cases connues ──
                bool inKnownArea = false;
                // Before any tile has been seen the box is unset, so every non-fighter renderer
                // counts as outside and is kept hidden.
                if (_tacticalCellBoxSet)
                {
                    var c = rend.bounds.center;
                    // Tests the centre of the renderer's bounds against the cell box widened by
                    // the margin on every side: with cells spanning x 0 to 10 and margin 1.3,
                    // centre x 11.2 is inside and 11.4 is outside.
                    inKnownArea =
                        c.x >= _tacticalCellMinX - _tacticalCellMargin &&
                        c.x <= _tacticalCellMaxX + _tacticalCellMargin &&
                        c.y >= _tacticalCellMinY - _tacticalCellMargin &&
                        c.y <= _tacticalCellMaxY + _tacticalCellMargin;
                }

                if (inKnownArea)
                {
                    // Dans l'aire des cases connues → révéler pour toujours ce qu'on a masqué
                    if (_tacticalHiddenRenderers.Remove(rend)) rend.enabled = true;
                    // Added even when this code never hid the renderer, so it is also protected
                    // from being hidden later.
                    _tacticalRevealed.Add(rend);
                    revealedThisTick++;
                }
                else if (rend.enabled)
                {
                    // Hors de l'aire connue → masquer
                    rend.enabled = false;
                    // Catches renderers that were disabled during the blackout, then enabled again
                    // or newly spawned, so they are hidden again on the next tick.
                    _tacticalHiddenRenderers.Add(rend);
                    hiddenThisTick++;
                }

            }

            // Diagnostic toutes les 5 ticks (ou si quelque chose a été révélé)
            _tacticalDiagTick++;
            // Logs on every fifth call, or on any tick that revealed something.
            if (_tacticalDiagTick % 5 == 0 || revealedThisTick > 0)
                MelonLogger.Msg($"TacticalMode: cases connues={_tacticalKnownCells.Count}  reveles={_tacticalRevealed.Count}  caches={_tacticalHiddenRenderers.Count}" +
                               (revealedThisTick > 0 ? $"  (+revele={revealedThisTick})" : "") +
                               (hiddenThisTick   > 0 ? $"  (+cache={hiddenThisTick})"   : ""));
        }

        /// <summary>
        /// Walks from the transform itself up through every ancestor, so any object nested anywhere
        /// under a character counts as a fighter part.
        /// </summary>
        private static bool _IsFighterPart(Transform t)
        {
            Transform cur = t;
            while (cur != null)
            {
                if (cur.name.StartsWith("entity_character_")) return true;
                cur = cur.parent;
            }
            return false;
        }

        private static void _RestoreTacticalMode()
        {
            // Re-enable hidden renderers
            foreach (var rend in _tacticalHiddenRenderers)
            {
                // Destroyed objects are skipped by the null check, and an exception from a single
                // renderer does not stop the rest from being restored.
                if (rend != null) { try { rend.enabled = true; } catch { } }
            }
            _tacticalHiddenRenderers.Clear();
            // Restore original materials
            foreach (var kv in _tacticalSwappedRenderers)
            {
                // Each entry maps a renderer to the material array to put back; entries whose
                // renderer is gone are skipped.
                if (kv.Key != null)
                {
                    try { kv.Key.sharedMaterials = kv.Value; } catch { }
                }
            }
            // Known cells and revealed renderers are not cleared here; _ApplyTacticalMode clears
            // them itself when fighters are lost.
            _tacticalSwappedRenderers.Clear();
        }

        private static string? _TeamByColorFromFE(object? fe)
        {
            if (fe is null) return null;
            try
            {
                // Candidate member names are tried in order, and the first one that yields a
                // clearly blue or clearly red Color decides the team.
                foreach (var fieldName in _teamColorFieldCandidates)
                {
                    var val = SpellBarCapture.GetMember(fe, fieldName);
                    if (val is Color c)
                    {
                        // Blue above 0.5 with red below 0.5 means ally; (0.2, 0.3, 0.8) gives
                        // "ally", while (0.6, 0.1, 0.6) matches neither test and the next
                        // candidate is tried.
                        if (c.b > 0.5f && c.r < 0.5f) return "ally";   // bleu = ally
                        if (c.r > 0.5f && c.b < 0.5f) return "enemy";  // rouge = enemy
                    }
                }
            }
            catch { }
            // Null when no candidate gives a decisive colour or any lookup throws, because the
            // catch ends the whole search.
            return null;
        }

        /// <summary>
        /// Passes whatever _MoquetteFE returns for the transform to the colour test; a null there
        /// yields null.
        /// </summary>
        private static string? _TeamByColor(Transform t) => _TeamByColorFromFE(_MoquetteFE(t));

        private static void _TakeCombatSnapshot(bool myTurn)
        {
            // Does nothing until a sniffer file has been opened.
            if (_snifferFile == null) return;
            try
            {
                var cam    = Camera.main;
                int W      = Screen.width, H = Screen.height;
                var sb     = new StringBuilder();

                // The index is taken and incremented before serialising, so a snapshot that throws
                // still uses up its number.
                sb.Append("{\"i\":").Append(_snifferSnapshotIdx++);
                // The invariant culture keeps a dot as the decimal separator, which JSON requires
                // whatever the system locale.
                sb.Append(",\"t\":").Append(Time.realtimeSinceStartup.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"myturn\":").Append(myTurn ? "true" : "false");
                sb.Append(",\"slot\":").Append(_snifferSelectedSlot);

                // ── Fighters ──
                sb.Append(",\"fighters\":[");
                int fCount = 0;
                // This pass lists active objects only and has no scene or id filter, so UI preview
                // and timeline character objects also appear.
                foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>())
                {
                    if (!go.activeInHierarchy) continue;
                    string n = go.name;
                    if (!n.StartsWith("entity_character_")) continue;
                    if (fCount > 0) sb.Append(",");
                    fCount++;
                    var tr = go.transform;
                    float scrX = -1, scrY = -1;
                    if (cam != null)
                    {
                        var sp = cam.WorldToScreenPoint(tr.position);
                        // Screen Y is flipped to a top-left origin; without a main camera both
                        // coordinates stay at -1.
                        scrX = sp.x; scrY = H - sp.y;
                    }
                    // Double quotes in names become apostrophes so the name cannot end the JSON
                    // string early.
                    sb.Append("{\"n\":\"").Append(n.Replace("\"","'")).Append("\"");
                    sb.Append(",\"sx\":").Append((int)scrX).Append(",\"sy\":").Append((int)scrY);
                    sb.Append(",\"wx\":").Append(tr.position.x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(",\"wy\":").Append(tr.position.y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                    // Find floor child FIRST to get actual color
                    try {
                        // Looks for the floor child by its exact "entity_floor_" name first, then
                        // falls back to the first direct child whose name contains "floor" or
                        // "Floor".
                        var floorChild = go.transform.Find("entity_floor_" + n.Substring("entity_character_".Length));
                        if (floorChild == null) {
                            // Search by name containing "floor" or "Floor"
                            for (int ci = 0; ci < go.transform.childCount; ci++) {
                                var ch = go.transform.GetChild(ci);
                                if (ch.name.Contains("floor") || ch.name.Contains("Floor")) { floorChild = ch; break; }
                            }
                        }
                        // The floor colour fields are written only when a floor child with a
                        // material is found, and any exception omits them silently.
                        if (floorChild != null) {
                            var fMR = floorChild.GetComponent<MeshRenderer>();
                            if (fMR?.sharedMaterial != null) {
                                var fcol = fMR.sharedMaterial.color;
                                sb.Append(",\"fr\":").Append(fcol.r.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                                sb.Append(",\"fg\":").Append(fcol.g.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                                sb.Append(",\"fb\":").Append(fcol.b.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                    } catch {}
                    sb.Append("}");
                }
                sb.Append("]");

                // ── Cell tiles (zoneTile) ──
                sb.Append(",\"tiles\":[");
                int tCount = 0;
                // This search also returns inactive objects and assets, which the loaded-scene and
                // active checks then remove.
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (!go.scene.isLoaded || !go.activeInHierarchy) continue;
                    string n = go.name;
                    // Since && binds tighter than ||, the "cell_pings" exclusion applies only to
                    // the "cell_" prefix clause and to no other name test.
                    bool isCell = n == "ZoneTile" || n.StartsWith("entity_floor_")
                                  || n.StartsWith("entity_cell_") || n.StartsWith("cell_") && n != "cell_pings"
                                  || n.StartsWith("fight_cell_") || n.Contains("GridCell") || n.Contains("CombatCell")
                                  || n.Contains("FightCell") || n.Contains("SpellRange") || n.Contains("MoveRange")
                                  || n.Contains("RangeCell");
                    if (!isCell) continue;
                    var tr = go.transform;
                    float scrX = -1, scrY = -1;
                    if (cam != null)
                    {
                        var sp = cam.WorldToScreenPoint(tr.position);
                        // Points behind the camera have negative depth and are skipped.
                        if (sp.z < 0) continue;
                        scrX = sp.x; scrY = H - sp.y;
                        // Tiles more than 50 pixels outside the screen are skipped; without a
                        // camera, tiles are kept with -1 coordinates.
                        if (scrX < -50 || scrX > W + 50 || scrY < -50 || scrY > H + 50) continue;
                    }
                    if (tCount > 0) sb.Append(",");
                    tCount++;
                    sb.Append("{\"n\":\"").Append(n.Replace("\"","'")).Append("\"");
                    sb.Append(",\"sx\":").Append((int)scrX).Append(",\"sy\":").Append((int)scrY);
                    sb.Append(",\"wx\":").Append(tr.position.x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(",\"wy\":").Append(tr.position.y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                    // Child objects
                    sb.Append(",\"ch\":[");
                    { int ci2 = 0;
                      // Up to eight active direct child names per tile.
                      for (int i = 0; i < tr.childCount && ci2 < 8; i++) {
                          var ch = tr.GetChild(i);
                          if (!ch.gameObject.activeInHierarchy) continue;
                          if (ci2 > 0) sb.Append(",");
                          sb.Append("\"").Append(ch.name.Replace("\"","'")).Append("\"");
                          ci2++;
                      }
                    }
                    sb.Append("]");
                    // Renderer info (first few)
                    sb.Append(",\"rend\":[");
                    { int ri = 0;
                      // Only active renderers are listed here, and those without a material are
                      // skipped; the break below stops after the fourth one written.
                      foreach (var r2 in go.GetComponentsInChildren<Renderer>())
                      {
                          if (r2?.sharedMaterial == null) continue;
                          if (ri > 0) sb.Append(",");
                          ri++;
                          sb.Append("{\"go\":\"").Append(r2.gameObject.name.Replace("\"","'")).Append("\"");
                          sb.Append(",\"t\":\"").Append(r2.GetType().Name).Append("\"");
                          sb.Append(",\"mat\":\"").Append((r2.sharedMaterial.name ?? "?").Replace("\"","'")).Append("\"");
                          sb.Append(",\"sh\":\"").Append((r2.sharedMaterial.shader?.name ?? "?").Replace("\"","'")).Append("\"");
                          var c = r2.sharedMaterial.color;
                          sb.Append(",\"c\":[").Append(c.r.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(",").Append(c.g.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(",").Append(c.b.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(",").Append(c.a.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append("]");
                          sb.Append(",\"p\":{");
                          bool firstProp = true;
                          // Only colour properties the shader declares are written; a property
                          // that throws is skipped, and firstProp keeps commas correct across all
                          // three groups.
                          foreach (var prop in new[] { "_EmissionColor", "_TintColor", "_Color2", "_FillColor", "_GlowColor", "_BaseColor", "_HighlightColor", "_RimColor" })
                          {
                              try
                              {
                                  if (!r2.sharedMaterial.HasProperty(prop)) continue;
                                  var propColor = r2.sharedMaterial.GetColor(prop);
                                  if (!firstProp) sb.Append(",");
                                  firstProp = false;
                                  sb.Append("\"").Append(prop).Append("\":[")
                                    .Append(propColor.r.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                                    .Append(",").Append(propColor.g.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                                    .Append(",").Append(propColor.b.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                                    .Append(",").Append(propColor.a.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append("]");
                              }
                              catch { }
                          }
                          // Float properties go into the same "p" object, after any colour
                          // properties.
                          foreach (var prop in new[] { "_Alpha", "_Intensity", "_GlowIntensity", "_Cutoff", "_Highlight", "_Blend", "_Fade" })
                          {
                              try
                              {
                                  if (!r2.sharedMaterial.HasProperty(prop)) continue;
                                  float v = r2.sharedMaterial.GetFloat(prop);
                                  if (!firstProp) sb.Append(",");
                                  firstProp = false;
                                  sb.Append("\"").Append(prop).Append("\":")
                                    .Append(v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                              }
                              catch { }
                          }
                          // Shader keywords go under "_kw", a key that cannot collide with the
                          // property names written above.
                          try
                          {
                              var keywords = r2.sharedMaterial.shaderKeywords;
                              if (keywords != null && keywords.Length > 0)
                              {
                                  if (!firstProp) sb.Append(",");
                                  firstProp = false;
                                  sb.Append("\"_kw\":[");
                                  for (int ki = 0; ki < keywords.Length; ki++)
                                  {
                                      if (ki > 0) sb.Append(",");
                                      sb.Append("\"").Append((keywords[ki] ?? "").Replace("\"", "'")).Append("\"");
                                  }
                                  sb.Append("]");
                              }
                          }
                          catch { }
                          // The first brace closes the "p" object and the second closes the
                          // renderer entry.
                          sb.Append("}");
                          sb.Append("}");
                          if (ri >= 4) break;
                      }
                    }
                    sb.Append("]");
                    sb.Append("}");
                    // At most 200 tiles are written, counting only tiles that passed every filter.
                    if (tCount >= 200) break; // cap to avoid huge files
                }
                sb.Append("]");
                sb.Append("}");
                // One JSON object per line, flushed right away so another process can read each
                // snapshot as soon as it is written.
                _snifferFile.WriteLine(sb.ToString());
                _snifferFile.Flush();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[Sniffer] Snapshot: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates a 1x1 texture filled with the colour; Apply uploads the pixel to the GPU, and
        /// the caller owns the returned texture.
        /// </summary>
        internal static Texture2D _SolidTex(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        internal static void _DrawTacticalOverlay()
        {
            // Mode tactique masque les renderers via _ApplyTacticalMode ; l'overlay IMGUI reste neutre.
        }

        public override void OnDeinitializeMelon()
        {
            // Cleared before stopping the listener, so the server loop sees false when GetContext
            // throws and exits rather than retrying.
            _running = false;
            _httpListener?.Stop();
            try
            {
                // Removes the port file so clients do not connect to a port from an exited
                // process; any failure is ignored.
                if (_portDiscoveryPath != null && File.Exists(_portDiscoveryPath))
                    File.Delete(_portDiscoveryPath);
            }
            catch { }
        }

        /// <summary>
        /// Runs the whole server on its calling thread and blocks until shutdown.
        /// </summary>
        private void HttpServerLoop()
        {
            // Tries ten consecutive ports, 7878 through 7887, and keeps the first that starts.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                _httpPort = 7878 + attempt;
                try
                {
                    _httpListener = new HttpListener();
                    // The prefix binds to localhost only, on the port being tried.
                    _httpListener.Prefixes.Add($"http://localhost:{_httpPort}/");
                    _httpListener.Start();
                    MelonLogger.Msg($"HTTP Server started on port {_httpPort}");

                    // Write port discovery file
                    try
                    {
                        int pid = Process.GetCurrentProcess().Id;
                        // The process id in the file name lets several game instances each publish
                        // their own port without overwriting one another.
                        _portDiscoveryPath = Path.Combine(Path.GetTempPath(), $"easydof_mod_port_{pid}.txt");
                        File.WriteAllText(_portDiscoveryPath, _httpPort.ToString());
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Error($"Port discovery write failed: {ex.Message}");
                    }
                    break;
                }
                catch
                {
                    // The failed listener is closed before the next port is tried, so no
                    // half-started listener is left behind.
                    _httpListener?.Close();
                    _httpListener = null;
                    // After the tenth failure the method returns without serving, and
                    // _httpListener stays null.
                    if (attempt == 9)
                    {
                        MelonLogger.Error("Failed to start HTTP server");
                        return;
                    }
                }
            }

            while (_running)
            {
                try
                {
                    // GetContext blocks until a request arrives; handing it to the thread pool
                    // lets the loop accept the next request while the current one is handled.
                    var context = _httpListener!.GetContext();
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            HandleRequest(context);
                        }
                        catch (Exception ex)
                        {
                            // An exception from a handler becomes a 500 response carrying the
                            // exception message.
                            SendResponse(context, 500, $"Error: {ex.Message}");
                        }
                    });
                }
                catch (HttpListenerException)
                {
                    // Stopping the listener makes GetContext throw this; the loop ends only when
                    // _running is already false, otherwise it keeps accepting.
                    if (!_running) break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop continues with the next request.
                    MelonLogger.Error($"HTTP error: {ex.Message}");
                }
            }
        }
    }
}
