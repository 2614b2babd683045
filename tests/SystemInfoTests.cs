/*
 * These tests check that OS.GetOperatingSystem reports Unix and that LicKey.getLicKeyInfoText
 * renders a key file. The key file is built byte by byte in the layout the reader expects, with
 * its expiry in the past. One test reads that file and one reads a path that does not exist.
 */
using System;
using System.IO;
using System.Text;
using Solbetec;
using Solbetec.SystemInfo;
using Xunit;

public class SystemInfoTests
{
    [Fact]
    public void OperatingSystemIsUnix()
    {
        Assert.Equal(OS.PlatformInfo.Unix, OS.GetOperatingSystem());
    }

    // Writes a key file in the layout that LicKey.readLickey reads; its expiry is in the past.
    static string WriteExpiredKey(int version, int features, int clients)
    {
        // The caller deletes the returned temporary file.
        string file = Path.GetTempFileName();
        using (BinaryWriter w = new BinaryWriter(File.Create(file)))
        {
            // The customer name goes into a fixed 192-byte field, zero-padded after the text.
            byte[] customer = new byte[192];
            Encoding.ASCII.GetBytes("Example Customer").CopyTo(customer, 0);
            w.Write(customer);
            w.Write(version);
            w.Write(features);
            w.Write(new byte[160]);
            w.Write((uint)0);                   // created: TIME_DELTA seconds after 1970, in 2000
            w.Write((uint)86400);               // expired a day later
            w.Write((uint)0);
            w.Write(clients);
            w.Write((uint)0);
            w.Write((uint)0);
        }
        return file;
    }

    [Fact]
    public void LicKeyInfoTextShowsFieldsOfExpiredKey()
    {
        // The clients value packs two counts: (5 << 24) | 100 is 83886180, whose top byte 5 must
        // appear as the LDAP Server count and whose low part 100 must appear as the Clients count.
        // The feature flags must show both LDAP lines and no PKI line.
        string file = WriteExpiredKey(601, 0x0002 | 0x0800, (5 << 24) | 100);
        string text = LicKey.getLicKeyInfoText(file);
        File.Delete(file);

        Assert.Contains("Example Customer" + Environment.NewLine, text);
        Assert.Contains("Version: 601", text);
        Assert.Contains("Clients: 100" + Environment.NewLine, text);
        Assert.Contains("LDAP Server: 5" + Environment.NewLine, text);
        Assert.Contains("LDAP Support", text);
        Assert.Contains("LDAP Directory Replicator", text);
        Assert.DoesNotContain("PKI Support", text);
        // Only the first four characters of the date in the current culture are compared.
        Assert.Contains("KEY Granted: " + new DateTime(2000, 9, 21).ToString().Substring(0, 4), text);
        Assert.Contains("Expiration: KEY EXPIRED!", text);
    }

    [Fact]
    public void LicKeyInfoTextTellsMissingFile()
    {
        // A new random name ensures the file does not exist.
        Assert.Equal("Licence Key not found!", LicKey.getLicKeyInfoText(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".key")));
    }
}
