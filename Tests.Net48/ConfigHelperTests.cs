/*
 * Tests ReadWriteInI and Config against a temp INI file with a new name for each test. The
 * constructor points ReadWriteInI at the file and Dispose deletes it.
 */
using System;
using System.IO;
using System.Text;
using ConfigHelper;
using Xunit;

// The static file name of ReadWriteInI and Config's one Register call are shared by the whole
// process, so every test of them stays in this class.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigHelperTests : IDisposable
{
    readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");

    public ConfigHelperTests()
    {
        // Runs before each test, since xUnit builds one instance per test.
        ReadWriteInI.Init(file);
    }

    public void Dispose()
    {
        File.Delete(file);
    }

    [Fact]
    public void Init_rewrites_a_file_without_BOM_as_UTF8_and_its_keys_still_read()
    {
        // A bare key with spaces around the equals sign, written without a byte order mark.
        File.WriteAllText(file, "[Server]\r\nHost = db01\r\n", new UTF8Encoding(false));
        ReadWriteInI.Init(file);
        byte[] bytes = File.ReadAllBytes(file);
        // After the second Init, the file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
        Assert.Equal("db01", ReadWriteInI.ReadString("Server", "Host"));
    }

    [Fact]
    public void WriteString_then_ReadString_gives_the_value_without_its_note()
    {
        ReadWriteInI.WriteString("Net", "Port", "8080", "port");
        ReadWriteInI.WriteString("Net", "Name", "服务器一号");
        // ReadString below strips this note suffix off again.
        Assert.Contains("8080   <! port >", File.ReadAllText(file));
        Assert.Equal("8080", ReadWriteInI.ReadString("Net", "Port"));
        Assert.Equal("服务器一号", ReadWriteInI.ReadString("Net", "Name"));
        // A missing key yields the default passed as the third argument.
        Assert.Equal("none", ReadWriteInI.ReadString("Net", "Missing", "none"));
    }

    [Fact]
    public void Delete_removes_a_key_a_section_or_all_sections()
    {
        ReadWriteInI.WriteString("A", "k1", "1");
        ReadWriteInI.WriteString("A", "k2", "2");
        ReadWriteInI.WriteString("B", "k3", "3");
        ReadWriteInI.WriteString("C", "k4", "4");

        ReadWriteInI.DeleteSection("A", "k1");
        Assert.Equal("gone", ReadWriteInI.ReadString("A", "k1", "gone"));
        Assert.Equal("2", ReadWriteInI.ReadString("A", "k2"));
        // An empty key name clears every key left in section A.
        ReadWriteInI.DeleteSection("A", "");
        Assert.Equal("gone", ReadWriteInI.ReadString("A", "k2", "gone"));

        // DeleteRootSection drops section B alone, and C survives.
        ReadWriteInI.DeleteRootSection("B");
        Assert.Equal("gone", ReadWriteInI.ReadString("B", "k3", "gone"));
        Assert.Equal("4", ReadWriteInI.ReadString("C", "k4"));

        ReadWriteInI.WriteString("D", "k5", "5");
        ReadWriteInI.DeleteAllSection();
        // No section header is left after DeleteAllSection.
        Assert.DoesNotContain("[", File.ReadAllText(file));
    }

    [Fact]
    public void Config_getters_stay_locked_after_a_wrong_passphrase()
    {
        // A wrong passphrase makes every getter return an empty string, including the current
        // path.
        Config.Register("wrong");
        Assert.Equal("", Config.Get_SqlConnectStr());
        Assert.Equal("", Config.Get_MySqlConnectStr());
        Assert.Equal("", Config.Get_AccessConnectStr());
        Assert.Equal("", Config.Get_ConnectStr("SqlConnectStr"));
        Assert.Equal("", Config.Get_AppSettings("Title"));
        Assert.Equal("", Config.Get_CurrentPath());
    }
}
