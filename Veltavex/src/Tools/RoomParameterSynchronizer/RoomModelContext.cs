/*
 * Records which room, phase and design option an edit applies to by copying their ids, unique ids
 * and names into read-only properties at construction. Describe turns these values into a
 * string-keyed map. ContextKey and ContextKeyString group by phase and option only, leaving the
 * room out. Two exception types derived from ArgumentException are declared alongside.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    public sealed class ParameterTransferError : ArgumentException
    {
        public ParameterTransferError(string message) : base(message) { }
    }

    public sealed class RoomModelContextError : ArgumentException
    {
        public RoomModelContextError(string message) : base(message) { }
    }

    /// <summary>
    /// Identifies the exact Room, Phase, and Design Option being edited.
    /// </summary>
    public sealed class RoomModelContext
    {
        public RoomModelContext(
            Document document,
            Element room,
            Phase phase,
            long optionId,
            string optionUid,
            string optionName
        )
        {
            Document = document;
            // Only identifier values are copied; a null room or phase throws
            // NullReferenceException here.
            RoomUid = room.UniqueId;
            RoomId = Ids.Value(room.Id);
            PhaseId = Ids.Value(phase.Id);
            PhaseUid = phase.UniqueId;
            PhaseName = phase.Name ?? string.Empty;
            OptionId = optionId;
            OptionUid = optionUid;
            // A null option name falls back to the main-model label, whereas a null optionUid is
            // stored unchanged.
            OptionName = optionName ?? "Main Model";
        }

        public Document Document { get; }
        public string RoomUid { get; }
        public long RoomId { get; }
        public long PhaseId { get; }
        public string PhaseUid { get; }
        public string PhaseName { get; }
        public long OptionId { get; }
        public string OptionUid { get; }
        public string OptionName { get; }

        /// <summary>
        /// Ordinal comparison makes keys case-sensitive; id values are stored as boxed longs.
        /// </summary>
        public Dictionary<string, object?> Describe() => new(StringComparer.Ordinal)
        {
            ["room_id"] = RoomId,
            ["room_uid"] = RoomUid,
            ["phase_id"] = PhaseId,
            ["phase_uid"] = PhaseUid,
            ["phase"] = PhaseName,
            ["option_id"] = OptionId,
            ["option_uid"] = OptionUid,
            ["option"] = OptionName
        };

        public (long PhaseId, string PhaseUid, long OptionId, string OptionUid) ContextKey =>
            (PhaseId, PhaseUid, OptionId, OptionUid);

        /// <summary>
        /// A null OptionUid renders as empty, so PhaseId 12, PhaseUid p and OptionId 0 give the key
        /// 12:p:0:.
        /// </summary>
        public string ContextKeyString => $"{PhaseId}:{PhaseUid}:{OptionId}:{OptionUid ?? string.Empty}";
    }
}
