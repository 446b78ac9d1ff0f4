using System;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using RevitCategory = Autodesk.Revit.DB.Category;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>
    /// Operation cancelled by the user during category discovery or visibility application.
    /// </summary>
    public sealed class VisibilityCancelled : OperationCanceledException
    {
        /// <summary>
        /// Derives from OperationCanceledException, so handlers that catch general cancellation
        /// also catch this user cancel.
        /// </summary>
        public VisibilityCancelled(string message) : base(message) { }
    }
}
