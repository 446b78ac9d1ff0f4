/*
 * Checks that AccessControl surfaces each refusal from the local stub license server and leaves
 * every tool locked. The fixture starts the stub once per process on a free loopback port and
 * publishes its address through an environment variable. Each test calls a sign-in, trial, key,
 * password-reset or error-report entry point. It then asserts the exception type, the message
 * where one is fixed, and that afterwards there is no session and no tool is authorized.
 */
using System.Net;
using System.Net.Sockets;
using Veltavex.Core;
using Veltavex.Stubs;

namespace Veltavex.Tests;

/// <summary>Starts stubs/LicenseServer once per test run on a free 127.0.0.1 port and points AccessControl's setting at it.</summary>
public sealed class CoreLicenseServerFixture
{
    /// <summary>
    /// Lazy makes the server start only on first use, even though every class taking the fixture
    /// builds its own instance.
    /// </summary>
    private static readonly Lazy<int> Port = new(() =>
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released so the
        // stub can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        LicenseServer.Start(port);
        return port;
    });

    /// <summary>
    /// Runs for each fixture instance, setting the variable again with the same port.
    /// </summary>
    public CoreLicenseServerFixture() => Environment.SetEnvironmentVariable("VELTAVEX_LICENSE_SERVER", $"http://127.0.0.1:{Port.Value}");
}

public class CoreAccessControlTests : IClassFixture<CoreLicenseServerFixture>
{
    /// <summary>
    /// The parameter exists only so xUnit creates the fixture, and with it the environment
    /// variable, before these tests run.
    /// </summary>
    public CoreAccessControlTests(CoreLicenseServerFixture server) { }

    /// <summary>
    /// A refused call must leave no partial session: both flags stay false, and each catalog tool
    /// is refused with one fixed sign-in-or-trial message.
    /// </summary>
    private static void AssertNoToolAuthorized()
    {
        Assert.False(AccessControl.GetSession().authorized);
        Assert.False(AccessControl.GetSession().communityAccess);
        foreach (var tool in StudioCatalog.GetAllTools())
        {
            Assert.False(AccessControl.IsToolAuthorized(tool.id, out var reason));
            Assert.Equal("Bu aracı kullanmak için giriş yapın veya 14 günlük ücretsiz denemeyi başlatın.", reason);
        }
    }

    [Fact]
    public void Sign_in_is_refused_with_the_servers_reason_and_no_tool_opens()
    {
        var refusal = Assert.Throws<InvalidOperationException>(() => AccessControl.SignInWithFirebase("mimar@example.com", "dogru-sifre"));
        Assert.Equal("E-posta adresi veya şifre hatalı.", refusal.Message);
        AssertNoToolAuthorized();
    }

    [Fact]
    public void Trial_is_refused_without_kvkk_consent_and_by_the_server_and_no_tool_opens()
    {
        // With the fifth argument false the call fails as an argument error. With it true, the
        // refusal comes back as InvalidOperationException carrying a fixed message.
        Assert.Throws<ArgumentException>(() => AccessControl.StartFreeTrial("yeni@example.com", "sifre123", "Ad Soyad", "Ofis", false, true));
        var refusal = Assert.Throws<InvalidOperationException>(() => AccessControl.StartFreeTrial("yeni@example.com", "sifre123", "Ad Soyad", "Ofis", true, false));
        Assert.Equal("Yeni hesap ve deneme kaydı şu anda kabul edilmiyor.", refusal.Message);
        AssertNoToolAuthorized();
    }

    [Fact]
    public void Keys_password_reset_and_error_reports_are_refused()
    {
        // A blank key fails as an argument error, while a non-blank key is refused with a fixed
        // message.
        Assert.Throws<ArgumentException>(() => AccessControl.SaveAuthorization("  "));
        Assert.Equal("Lisans sunucusu erişimi reddetti.", Assert.Throws<InvalidOperationException>(() => AccessControl.SaveAuthorization("VX-PRO-0000")).Message);
        Assert.Throws<InvalidOperationException>(() => AccessControl.SendPasswordResetEmail("mimar@example.com"));
        Assert.Throws<InvalidOperationException>(() => AccessControl.SubmitErrorReport("Çökme", "ayrıntı", force: true));
        AssertNoToolAuthorized();
    }
}
