/*
 * Indexes the document's views once, at construction, so that wall elevation tools can find
 * existing views and pick free names without collecting views again. Every view name, templates
 * included, is folded with TurkishText.TrFold into a set of taken names. Each non-template view is
 * recorded under its owning wall (front and back kept apart) or room-plus-direction key, as
 * reported by WallElevationService. After creating a view, callers are expected to call the
 * matching Register method, so that later NextName calls and lookups in the same run see it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.WallElevations
{
    public sealed class ElevationViewIndex
    {
        private readonly Document _doc;
        /// <summary>
        /// Names are stored after TrFold and compared ordinally, so two names that fold to the same
        /// string count as one taken name.
        /// </summary>
        private readonly HashSet<string> _occupiedNames = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _ownedWallUids = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _ownedBackWallUids = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// First view wins: if several views name the same wall as owner, the scan keeps the first
        /// one the collector returns, but the wall's UniqueId still goes into _ownedWallUids.
        /// </summary>
        private readonly Dictionary<string, View> _ownedViewsByWallUid = new Dictionary<string, View>(StringComparer.Ordinal);
        private readonly Dictionary<string, View> _ownedBackViewsByWallUid = new Dictionary<string, View>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are compared ignoring case, unlike the wall maps, which use ordinal matching on
        /// UniqueId.
        /// </summary>
        private readonly Dictionary<string, View> _ownedRoomViewsByKey = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);

        public ElevationViewIndex(Document doc, IEnumerable<Wall> walls = null)
        {
            _doc = doc ?? throw new ArgumentNullException("doc");
            using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                foreach (View view in collector.OfType<View>())
                {
                    // Name is added before the template check, so template names also block reuse
                    // even though templates are never indexed as owned views.
                    _occupiedNames.Add(TurkishText.TrFold(view.Name));
                    if (view.IsTemplate)
                        continue;

                    string ownerUid = WallElevationService.ElevationOwner(view);
                    if (!string.IsNullOrEmpty(ownerUid))
                    {
                        _ownedWallUids.Add(ownerUid);
                        if (!_ownedViewsByWallUid.ContainsKey(ownerUid))
                            _ownedViewsByWallUid[ownerUid] = view;
                    }

                    string backOwnerUid = WallElevationService.ElevationBackOwner(view);
                    if (!string.IsNullOrEmpty(backOwnerUid))
                    {
                        _ownedBackWallUids.Add(backOwnerUid);
                        if (!_ownedBackViewsByWallUid.ContainsKey(backOwnerUid))
                            _ownedBackViewsByWallUid[backOwnerUid] = view;
                    }

                    string roomOwnerKey = WallElevationService.ElevationRoomOwner(view);
                    // The constructor keeps the first view for a key, while RegisterRoomView
                    // overwrites the entry.
                    if (!string.IsNullOrEmpty(roomOwnerKey) && !_ownedRoomViewsByKey.ContainsKey(roomOwnerKey))
                        _ownedRoomViewsByKey[roomOwnerKey] = view;
                }
            }
        }

        /// <summary>
        /// Answers from the UniqueId set only, so it can be true while TryGetOwnedView is false,
        /// for example after Register(null, wall).
        /// </summary>
        public bool HasForWall(Wall wall, bool allowBackfill = false)
        {
            return wall != null && _ownedWallUids.Contains(wall.UniqueId);
        }

        public bool HasBackForWall(Wall wall)
        {
            return wall != null && _ownedBackWallUids.Contains(wall.UniqueId);
        }

        public bool TryGetOwnedView(Wall wall, out View view)
        {
            view = null;
            if (wall == null || string.IsNullOrEmpty(wall.UniqueId))
                return false;
            // A view deleted since the index was built fails IsValidObject and yields false.
            // Callers should trust the return value, because view may still hold the stale
            // reference.
            return _ownedViewsByWallUid.TryGetValue(wall.UniqueId, out view) && view != null && view.IsValidObject;
        }

        public bool TryGetOwnedBackView(Wall wall, out View view)
        {
            view = null;
            if (wall == null || string.IsNullOrEmpty(wall.UniqueId))
                return false;
            return _ownedBackViewsByWallUid.TryGetValue(wall.UniqueId, out view) && view != null && view.IsValidObject;
        }

        public bool TryGetRoomElevation(Element room, string direction, out View view)
        {
            view = null;
            if (room == null || string.IsNullOrEmpty(room.UniqueId) || string.IsNullOrEmpty(direction))
                return false;

            // Builds the lookup key from the room UniqueId and the trimmed, upper-cased direction,
            // for example " n " on room "abc" gives "abc|N".
            string key = room.UniqueId + "|" + direction.Trim().ToUpperInvariant();
            if (_ownedRoomViewsByKey.TryGetValue(key, out view) && view != null && view.IsValidObject)
                return true;

            // Cleared again so a found but invalid view is not handed back through the out
            // parameter.
            view = null;
            return false;
        }

        /// <summary>
        /// wall must not be null, because its Id text is read before the name rule runs. Register
        /// the created view afterwards so its name joins the occupied set.
        /// </summary>
        public string NextName(object preferred, Wall wall)
        {
            return WallElevationRules.UniqueElevationName(preferred, Ids.Text(wall.Id), _occupiedNames);
        }

        public string NextElementName(object preferred, Element element)
        {
            return WallElevationRules.UniqueElevationName(preferred, Ids.Text(element.Id), _occupiedNames);
        }

        public void Register(View view, Wall wall = null)
        {
            if (view != null)
            {
                // Unlike the constructor, the name first goes through ToUnicode and is skipped
                // when that returns an empty string.
                string unicode = TurkishText.ToUnicode(view.Name ?? "", true);
                if (!string.IsNullOrEmpty(unicode))
                    _occupiedNames.Add(TurkishText.TrFold(unicode));
            }

            if (wall != null && !string.IsNullOrEmpty(wall.UniqueId))
            {
                // The wall is marked as owned even when view is null. In that case no map entry is
                // written, so TryGetOwnedView stays false.
                _ownedWallUids.Add(wall.UniqueId);
                if (view != null && !_ownedViewsByWallUid.ContainsKey(wall.UniqueId))
                    _ownedViewsByWallUid[wall.UniqueId] = view;
            }
        }

        public void RegisterBack(View view, Wall wall = null)
        {
            if (view != null)
            {
                string unicode = TurkishText.ToUnicode(view.Name ?? "", true);
                if (!string.IsNullOrEmpty(unicode))
                    _occupiedNames.Add(TurkishText.TrFold(unicode));
            }

            if (wall != null && !string.IsNullOrEmpty(wall.UniqueId))
            {
                _ownedBackWallUids.Add(wall.UniqueId);
                if (view != null && !_ownedBackViewsByWallUid.ContainsKey(wall.UniqueId))
                    _ownedBackViewsByWallUid[wall.UniqueId] = view;
            }
        }

        public void RegisterRoomView(View view, Element room, string direction)
        {
            if (view != null)
            {
                string unicode = TurkishText.ToUnicode(view.Name ?? "", true);
                if (!string.IsNullOrEmpty(unicode))
                    _occupiedNames.Add(TurkishText.TrFold(unicode));
            }

            // A name can be registered even when the room or direction is missing. Only the key
            // entry needs all four inputs.
            if (room == null || string.IsNullOrEmpty(room.UniqueId) || string.IsNullOrEmpty(direction) || view == null)
                return;

            _ownedRoomViewsByKey[room.UniqueId + "|" + direction.Trim().ToUpperInvariant()] = view;
        }
    }
}
