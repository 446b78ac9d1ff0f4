using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Core
{
    /// <summary>
    /// The signed-in account and what its licence card allows. Only AccessControl fills it, from
    /// the card it read; the access flags are worked out from the card's expiry at each read.
    /// </summary>
    public sealed class FirebaseSessionInfo
    {
        internal string idToken = "", refreshToken = "", licenseKey = "";
        internal DateTime expiresUtc = DateTime.MinValue;

        public string email { get; internal set; } = "";
        public string Email => email;
        public string displayName { get; internal set; } = "";
        public string company { get; internal set; } = "";
        /// <summary>Empty until a licence card has been read.</summary>
        public string plan { get; internal set; } = "";
        public List<string> AllowedModules { get; internal set; } = new List<string>();

        public bool isTrial => string.Equals(plan, "trial", StringComparison.OrdinalIgnoreCase);
        public string expiresAt => plan.Length > 0 ? expiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
        /// <summary>An unexpired card that lists the current module.</summary>
        public bool authorized => expiresUtc > AccessControl.UtcNow && HasModuleAccess(AccessControl.CurrentModuleId);
        /// <summary>An expired card keeps the account on the free (evergreen) tools.</summary>
        public bool communityAccess => plan.Length > 0 && expiresUtc <= AccessControl.UtcNow;
        public int daysRemaining => Math.Max(0, (int)Math.Ceiling((expiresUtc - AccessControl.UtcNow).TotalDays));

        public bool HasModuleAccess(string moduleId) => AllowedModules.Contains(moduleId ?? "", StringComparer.OrdinalIgnoreCase);
    }
}
