namespace Veltavex.Tools.Annotation;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Raised when opening references cannot be resolved against the host ends.
/// The side faces may be swapped; a valid reference must distinguish the host
/// ends and a Left/Right group must remain separated.
/// </summary>
public sealed class UnsupportedOpeningReferencesException:Exception
{public UnsupportedOpeningReferencesException(string message):base(message){}}
public static class OpeningCalibrationRules
{
    /// <summary>
    /// Returns the position of an opening reference measured from the left
    /// host end. The distances to both host ends must account for the length
    /// between the host ends within a relative numerical tolerance.
    /// </summary>
    public static double Position(double left,double right,double firstDistance,double secondDistance)
    {if(!Finite(left)||!Finite(right)||right-left<=1e-6)
     throw new InvalidOperationException("Opening calibration requires two distinct finite host end positions.");
     if(!Finite(firstDistance)||!Finite(secondDistance)||firstDistance<0||secondDistance<0)
     throw new UnsupportedOpeningReferencesException("An opening reference has an invalid distance to the host ends.");
     // The tolerance is 1e-5 absolute until length*1e-9 exceeds it, e.g. 1e-5 for a length of 20
     // and 1e-3 for 1e6.
     var length=right-left;var slack=Math.Max(1e-5,length*1e-9);
     if(Math.Abs(firstDistance+secondDistance-length)>slack||firstDistance>length+slack)
     throw new UnsupportedOpeningReferencesException("An opening reference lies outside the host end faces.");
     // Clamping keeps a distance inside the slack on the host, e.g. left 0, length 10, first
     // 10.000004 returns 10.
     return left+Math.Max(0,Math.Min(length,firstDistance));}
    public static void ValidateGroup(IEnumerable<double> positions,string mode)
    {var values=positions.OrderBy(x=>x).ToList();
     // Center mode needs at least one position and skips the separation check.
     if(mode=="center"){if(values.Count<1)
        throw new UnsupportedOpeningReferencesException("The opening center reference is unavailable.");return;}
     // Sorting lets neighbouring pairs find any two positions within 1e-6, and fewer than two
     // positions also fail.
     if(values.Count<2||values.Zip(values.Skip(1),(a,b)=>Math.Abs(b-a)<=1e-6).Any(equal=>equal))
        throw new UnsupportedOpeningReferencesException("The opening Left/Right references are coincident.");}
    static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
