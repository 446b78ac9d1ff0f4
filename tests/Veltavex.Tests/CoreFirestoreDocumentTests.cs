/*
 * Exercises FirestoreDocument, which parses documents whose fields are wrapped in typed values
 * such as stringValue, integerValue, arrayValue and mapValue. Device builds a map entry with hwid
 * and machineName, and Card wraps field text in a top-level fields object. The tests cover the
 * typed getters and their errors, reading the device list, and building a patch that appends a
 * device.
 */
using Veltavex.Core;

namespace Veltavex.Tests;

public class CoreFirestoreDocumentTests
{
    /// <summary>
    /// Doubled braces in the interpolated string are literal braces around each nested object.
    /// </summary>
    private static string Device(string hwid, string machine = "PC") =>
        $"{{\"mapValue\":{{\"fields\":{{\"hwid\":{{\"stringValue\":\"{hwid}\"}},\"machineName\":{{\"stringValue\":\"{machine}\"}}}}}}}}";

    private static FirestoreDocument Card(string fields) => FirestoreDocument.Parse("{\"fields\":{" + fields + "}}");

    [Fact]
    public void Missing_or_bad_fields_throw_with_their_key_and_optional_ones_give_null()
    {
        // Text without a fields object, or text that is not JSON, is rejected as an argument
        // error.
        Assert.Throws<ArgumentException>(() => FirestoreDocument.Parse("{}"));
        Assert.Throws<ArgumentException>(() => FirestoreDocument.Parse("lisans"));
        var card = Card("\"expiresAt\":{\"timestampValue\":\"2027-01-01T00:00:00Z\"},\"maxDevices\":{\"integerValue\":\"99999999999\"},\"modules\":{\"arrayValue\":{}},\"tags\":{\"arrayValue\":{\"values\":[{\"integerValue\":\"1\"}]}}");
        Assert.True(card.IsTimestamp("expiresAt"));
        // A timestamp field can also be read through String, which returns its text unchanged.
        Assert.Equal("2027-01-01T00:00:00Z", card.String("expiresAt"));
        Assert.Contains("plan", Assert.Throws<ArgumentException>(() => card.String("plan")).Message);
        Assert.Null(card.OptionalString("plan"));
        // 99999999999 is above int.MaxValue (2147483647), so the integer read throws.
        Assert.Throws<ArgumentException>(() => card.Integer("maxDevices"));
        // An arrayValue with no values list reads as empty, while an array holding integers is not
        // a string list and throws.
        Assert.Empty(card.Strings("modules"));
        Assert.Throws<ArgumentException>(() => card.Strings("tags"));
    }

    [Fact]
    public void Device_list_is_empty_when_absent_folds_case_and_rejects_entries_without_hwid()
    {
        Assert.Empty(Card("\"plan\":{\"stringValue\":\"pro\"}").DeviceIds());
        // Hardware ids that differ only by case count once, and both the first spelling and the
        // list order are kept.
        Assert.Equal(new[] { "ABC", "DEF" }, Card($"\"devices\":{{\"arrayValue\":{{\"values\":[{Device("ABC")},{Device("abc")},{Device("DEF")}]}}}}").DeviceIds());
        // Entries that are not maps, maps without hwid, and a devices field that is not an array
        // all throw.
        Assert.Throws<ArgumentException>(() => Card("\"devices\":{\"arrayValue\":{\"values\":[{\"stringValue\":\"ABC\"}]}}").DeviceIds());
        Assert.Throws<ArgumentException>(() => Card("\"devices\":{\"arrayValue\":{\"values\":[{\"mapValue\":{\"fields\":{}}}]}}").DeviceIds());
        Assert.Throws<ArgumentException>(() => Card("\"devices\":{\"stringValue\":\"ABC\"}").DeviceIds());
    }

    [Fact]
    public void Device_binding_patch_keeps_existing_devices_and_carries_only_devices()
    {
        var card = Card($"\"plan\":{{\"stringValue\":\"pro\"}},\"devices\":{{\"arrayValue\":{{\"values\":[{Device("OLD-1", "OFIS-PC")}]}}}}");
        var patch = FirestoreDocument.Parse(card.DeviceBindingPatch("VX-NEW"));
        // The patch carries only the devices field, so plan is not included.
        Assert.Equal(new[] { "devices" }, patch.Fields.Keys);
        Assert.Equal(new[] { "OLD-1", "VX-NEW" }, patch.DeviceIds());
        var devices = patch.Fields["devices"].ArrayValue.Values;
        // The existing device keeps its own machine name. The appended one takes this machine's
        // name and a lastLogin no later than AccessControl.UtcNow.
        Assert.Equal("OFIS-PC", devices[0].MapValue.String("machineName"));
        Assert.Equal(Environment.MachineName, devices[1].MapValue.String("machineName"));
        Assert.True(DateTime.Parse(devices[1].MapValue.String("lastLogin")).ToUniversalTime() <= AccessControl.UtcNow);
        // With no devices field, the patch holds just the new id.
        Assert.Equal(new[] { "VX-NEW" }, FirestoreDocument.Parse(Card("").DeviceBindingPatch("VX-NEW")).DeviceIds());
    }
}
