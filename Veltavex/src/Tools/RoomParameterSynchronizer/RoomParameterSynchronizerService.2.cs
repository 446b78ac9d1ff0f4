/*
 * Wraps the shared parameter transfer in a result dictionary and adds room helpers: area in
 * display units, and a phase, design-option and cloud context that can be captured now and checked
 * later. The public ApplyParameterAssignments overload fills in null hooks and false, then hands
 * off to the full overload. The full overload passes everything to Parameters.TransferParameters
 * and maps the returned summary to named keys. GetRoomContext builds the snapshots that
 * ValidateContext compares against the live document.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    /// <summary>
    /// Reusable transaction-scoped apply engine for explicit room parameter assignments.
    /// </summary>
    public static class RoomParameterSynchronizerService
    {
        public static Dictionary<string, object?> ApplyParameterAssignments(
            Document document,
            IList<(Element sourceElement, Element targetElement)> pairs,
            IList<Veltavex.Shared.Revit.ParameterChoice> parameters,
            string transactionName = "Room Parameter Synchronization")
        {
            // Public entry point: no pre-commit hook, parameters not required, no continue check
            // and no progress reporting.
            return ApplyParameterAssignments(
                document,
                pairs,
                parameters,
                transactionName,
                null,
                false);
        }

        internal static Dictionary<string, object?> ApplyParameterAssignments(
            Document document,
            IList<(Element sourceElement, Element targetElement)> pairs,
            IList<Veltavex.Shared.Revit.ParameterChoice> parameters,
            string transactionName,
            Action<Element, Element>? beforeTargetCommit,
            bool requireParameters)
        {
            return ApplyParameterAssignments(
                document,
                pairs,
                parameters,
                transactionName,
                beforeTargetCommit,
                requireParameters,
                null,
                null);
        }

        internal static Dictionary<string, object?> ApplyParameterAssignments(
            Document document,
            IList<(Element sourceElement, Element targetElement)> pairs,
            IList<Veltavex.Shared.Revit.ParameterChoice> parameters,
            string transactionName,
            Action<Element, Element>? beforeTargetCommit,
            bool requireParameters,
            Func<bool>? shouldContinue,
            Action<int, int>? progressCallback)
        {
            // The per-target hook, continue check and progress callback are forwarded unchanged;
            // this method adds nothing but the key mapping below.
            var summary = Veltavex.Shared.Revit.Parameters.TransferParameters(
                pairs,
                parameters,
                shouldContinue,
                progressCallback,
                beforeTargetCommit,
                requireParameters);
            // Callers read these keys by name; for example, SynchronizeParameters reads updated,
            // targets, unchanged and unset. Both targets and rooms carry ModifiedTargets, and
            // pairs counts the input pairs, not the written ones.
            return new Dictionary<string, object?>
            {
                ["pairs"] = pairs.Count,
                ["parameters"] = summary.Parameters,
                ["pending"] = summary.Attempted,
                ["updated"] = summary.Written,
                ["unchanged"] = summary.Unchanged,
                ["unset"] = summary.UnsourceValue,
                ["targets"] = summary.ModifiedTargets,
                ["rooms"] = summary.ModifiedTargets
            };
        }

        /// <summary>
        /// Returns the room area in the project's area display units. It returns 0 for anything
        /// that is not a Room, for a room without a location, and for a failed fallback
        /// calculation.
        /// </summary>
        public static double GetRoomArea(Document document, Element room)
        {
            if (room is not Autodesk.Revit.DB.Architecture.Room spatialRoom)
                return 0.0;
            // Room.Area is in Revit internal units (square feet), so it goes straight through
            // display-unit conversion.
            if (spatialRoom.Area > 0)
            {
                var areaUnits = document.GetUnits();
                var areaUnitTypeId = Veltavex.Shared.Revit.Units.GetAreaDisplayUnits(areaUnits);
                return Veltavex.Shared.Revit.Units.ConvertFromInternal(spatialRoom.Area, areaUnitTypeId);
            }

            if (spatialRoom.Location == null)
                return 0.0;
            try
            {
                // A room with zero area but a location falls back to a boundary area that this
                // service computes in square meters.
                var baseArea = new RoomBandOverrideService().GetBaseBoundaryAreaSquareMeters(document, spatialRoom);
                var areaUnits = document.GetUnits();
                var areaUnitTypeId = Veltavex.Shared.Revit.Units.GetAreaDisplayUnits(areaUnits);
                // Dividing square meters by SquareMetersPerSquareFoot gives square feet, the
                // internal unit ConvertFromInternal expects; a square-meter display unit skips
                // that round trip.
                if (areaUnitTypeId == Veltavex.Shared.Revit.Units.SquareMeters)
                    return baseArea;
                return Veltavex.Shared.Revit.Units.ConvertFromInternal(
                    baseArea / Veltavex.Shared.Revit.Units.SquareMetersPerSquareFoot,
                    areaUnitTypeId);
            }
            catch
            {
                // Any failure in the boundary fallback is reported as zero area rather than
                // thrown.
                return 0.0;
            }
        }

        /// <summary>
        /// Snapshots the room's creation phase UniqueId, its design-option UniqueId and whether the
        /// document is cloud-hosted. The option is null for the main model or when reading it
        /// fails, and a null room or empty UniqueId yields the parameterless context.
        /// </summary>
        public static RoomModelContext GetRoomContext(Document document, Element? room)
        {
            var uid = room?.UniqueId ?? string.Empty;
            if (uid.Length == 0) return new RoomModelContext();
            var phase = document.GetElement(Veltavex.Shared.Revit.Ids.Id(room!.CreatedPhaseId));
            string? option = null;
            try
            {
                var designOptionId = room.DesignOption?.Id ?? ElementId.InvalidElementId;
                if (designOptionId != ElementId.InvalidElementId)
                {
                    var designOption = document.GetElement(designOptionId);
                    option = designOption?.UniqueId;
                }
            }
            catch
            {
                option = null;
            }

            return new RoomModelContext(phase?.UniqueId, option, document.IsModelInCloud);
        }

        /// <summary>
        /// Throws ParameterTransferError when a captured context no longer fits the document; cloud
        /// models are checked only for the cloud flag.
        /// </summary>
        public static void ValidateContext(Document document, RoomModelContext expected, ElementId? roomId = null)
        {
            if (expected.IsCloudModel != document.IsModelInCloud)
                throw new ParameterTransferError("Room context no longer matches the active document mode.");
            if (document.IsModelInCloud)
                return;
            // With roomId omitted or invalid, the current side is built from a null room, which is
            // the parameterless RoomModelContext.
            var current = GetRoomContext(document, roomId is null || roomId == ElementId.InvalidElementId ? null : document.GetElement(roomId));
            // A snapshot without a phase always fails here, so a captured context must have a
            // phase to pass validation.
            if (expected.PhaseUid is null || current.PhaseUid != expected.PhaseUid || current.OptionUid != expected.OptionUid)
                throw new ParameterTransferError("Room phase or design-option context changed.");
        }
    }
}
