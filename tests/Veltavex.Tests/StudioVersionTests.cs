/*
 * Checks how StudioVersion.ResolveVersion turns an assembly's version attributes into a display
 * string. Each case uses a throwaway in-memory assembly built with Reflection.Emit.
 */
using System.Reflection;
using System.Reflection.Emit;
using Veltavex.Core;

namespace Veltavex.Tests;

public class StudioVersionTests
{
    private static Assembly Dynamic(string? informational, Version? version)
    {
        // A GUID in the name makes each dynamic assembly distinct. A null Version leaves only the
        // informational attribute to go by.
        var name = new AssemblyName("V" + Guid.NewGuid().ToString("N")) { Version = version };
        var builder = AssemblyBuilder.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
        if (informational != null)
            builder.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(AssemblyInformationalVersionAttribute).GetConstructor(new[] { typeof(string) })!, new object[] { informational }));
        return builder;
    }

    [Fact]
    public void Version_rules_drop_build_metadata_and_fall_back_when_unset()
    {
        Assert.Equal("2.5.0", StudioVersion.ResolveVersion(Dynamic("2.5.0+abc123", null)));
        Assert.Equal("3.1.0", StudioVersion.ResolveVersion(Dynamic(null, new Version(3, 1))));
        Assert.Equal(StudioVersion.FallbackVersion, StudioVersion.ResolveVersion(Dynamic(null, new Version(0, 0, 0, 7))));
    }
}
