/*
 * Checks the JPK entry points the way the host calls them. xUnit builds a new instance per test,
 * so each test works in its own temp folder, which is deleted recursively afterwards. Prepare
 * writes the JPK XML, zips it, optionally writes an auth file, then calls DoJpkInitUploadFile
 * while closing any message box. It loads init.xml only on success. The tests compare the
 * InitUpload fields with lengths and hashes computed independently from the files on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using Xunit;
using static HostCalls;

public unsafe class JpkTests : IDisposable
{
    /// <summary>
    /// The trailing slash matters because file paths are built by plain concatenation with folder,
    /// and the folder is also passed as the working directory.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";

    public JpkTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    // zapisuje JPK, jego zip i dane autoryzujące; podaje dokument InitUpload i tytuł okna komunikatu
    private int Prepare(string jpkXml, string pemName, string authData, out XmlDocument initUpload, out XmlNamespaceManager ns, out string caption)
    {
        File.WriteAllText(folder + "jpk.xml", jpkXml);
        using (ZipArchive zip = ZipFile.Open(folder + "jpk.zip", ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(folder + "jpk.xml", "jpk.xml");
        }
        // An empty name writes no auth file and passes an empty string to the function.
        if (authData != "")
        {
            File.WriteAllText(folder + authData, "<AuthData>dane</AuthData>");
        }
        int result = CallClosingMessageBox(() => Module1.DoJpkInitUploadFile(Ansi(folder), Ansi("jpk.xml"), Ansi("init.xml"), Ansi("jpk.zip"), Ansi("jpk.zip.aes"), Ansi(pemName), Ansi(authData)), out caption);
        initUpload = new XmlDocument();
        ns = new XmlNamespaceManager(initUpload.NameTable);
        ns.AddNamespace("e", "http://e-dokumenty.mf.gov.pl");
        // On failure the returned document stays empty, so callers must check the result before
        // querying it.
        if (result == 0)
        {
            initUpload.Load(folder + "init.xml");
        }
        return result;
    }

    private static int AesLength(long plainLength)
    {
        // This is the padded length with a full block always added, e.g. 100 gives (6 + 1) * 16 =
        // 112 and 32 gives 48.
        return (int)(plainLength / 16 + 1) * 16;
    }

    [Fact]
    public void CheckMinFrameworkInstalledAnswersZero()
    {
        Assert.Equal(0, Module1.CheckMinFrameworkInstalled());
    }

    [Fact]
    public void InitUploadDescribesPrefixedJpkWithAuthData()
    {
        string jpkXml = "<tns:JPK xmlns:tns=\"http://jpk.mf.gov.pl/wzor/2022/02/17/02171/\"><tns:Naglowek>" +
            "<tns:KodFormularza kodSystemowy=\"JPK_V7M (2)\" wersjaSchemy=\"1-0E\">JPK_VAT</tns:KodFormularza></tns:Naglowek></tns:JPK>";

        Assert.Equal(0, Prepare(jpkXml, "klucze/rsa_test.pem", "auth.xml", out XmlDocument doc, out XmlNamespaceManager ns, out string caption));
        Assert.Null(caption);

        byte[] xml = File.ReadAllBytes(folder + "jpk.xml");
        byte[] aes = File.ReadAllBytes(folder + "jpk.zip.aes");
        XmlElement document = (XmlElement)doc.SelectSingleNode("/e:InitUpload/e:DocumentList/e:Document", ns);
        XmlElement formCode = (XmlElement)document.SelectSingleNode("e:FormCode", ns);
        Assert.Equal("JPK_V7M (2)", formCode.GetAttribute("systemCode"));
        Assert.Equal("1-0E", formCode.GetAttribute("schemaVersion"));
        // The document entry describes the plain jpk.xml with a Base64 SHA-256 hash, while the
        // signature entry below describes the encrypted file with MD5.
        Assert.Equal(xml.Length.ToString(), document.SelectSingleNode("e:ContentLength", ns).InnerText);
        Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(xml)), document.SelectSingleNode("e:HashValue", ns).InnerText);
        XmlNode signature = document.SelectSingleNode("e:FileSignatureList/e:FileSignature", ns);
        Assert.Equal(AesLength(new FileInfo(folder + "jpk.zip").Length), aes.Length);
        Assert.Equal(aes.Length.ToString(), signature.SelectSingleNode("e:ContentLength", ns).InnerText);
        Assert.Equal(Convert.ToBase64String(MD5.Create().ComputeHash(aes)), signature.SelectSingleNode("e:HashValue", ns).InnerText);
        Assert.Equal(16, Convert.FromBase64String(document.SelectSingleNode("e:FileSignatureList/e:Encryption/e:AES/e:IV", ns).InnerText).Length);
        // The encrypted key decodes to 256 bytes, which is one RSA block for a 2048-bit key.
        Assert.Equal(256, Convert.FromBase64String(doc.SelectSingleNode("/e:InitUpload/e:EncryptionKey", ns).InnerText).Length);
        // auth.xml holds 25 bytes, so its encrypted form decodes to (1 + 1) * 16 = 32 bytes.
        Assert.Equal(AesLength(new FileInfo(folder + "auth.xml").Length), Convert.FromBase64String(doc.SelectSingleNode("/e:InitUpload/e:AuthData", ns).InnerText).Length);
    }

    [Fact]
    public void InitUploadReadsUnprefixedFormCodeWithProductionKeyAndNoAuthData()
    {
        string jpkXml = "<JPK xmlns=\"http://jpk.mf.gov.pl/wzor/2022/02/17/02172/\"><Naglowek>" +
            "<KodFormularza kodSystemowy=\"JPK_V7K (2)\" wersjaSchemy=\"1-0E\">JPK_VAT</KodFormularza></Naglowek></JPK>";

        Assert.Equal(0, Prepare(jpkXml, "klucze/rsa_prod.pem", "", out XmlDocument doc, out XmlNamespaceManager ns, out string caption));
        Assert.Null(caption);

        // The form code uses the default namespace without a prefix here, so it is found anywhere
        // by name in the output namespace.
        XmlElement formCode = (XmlElement)doc.SelectSingleNode("//e:FormCode", ns);
        Assert.Equal("JPK_V7K (2)", formCode.GetAttribute("systemCode"));
        Assert.Equal("1-0E", formCode.GetAttribute("schemaVersion"));
        Assert.Equal(256, Convert.FromBase64String(doc.SelectSingleNode("/e:InitUpload/e:EncryptionKey", ns).InnerText).Length);
        // With no auth name, no AuthData element is written at all.
        Assert.Null(doc.SelectSingleNode("/e:InitUpload/e:AuthData", ns));
    }

    [Fact]
    public void MissingAuthDataFileEndsInMessageAndMinusOne()
    {
        // Prepare still writes brak.xml because the name is not empty. The key name lacks the
        // klucze directory used above, and the expected result is -1, a FormatSignXML box and no
        // init.xml.
        Assert.Equal(-1, Prepare("<JPK/>", "rsa_test.pem", "brak.xml", out _, out _, out string caption));
        Assert.Equal("FormatSignXML", caption);
        Assert.False(File.Exists(folder + "init.xml"));
    }

    [Fact]
    public void ParseFormDataUnescapesPairsAndSkipsOthers()
    {
        // Pairs are split on & first and decoded afterwards, so %3D and %26 stay inside a key or
        // value. c has no = and d=1=2 has two, so both are dropped. + becomes a space, while %2B
        // becomes +.
        var data = Module1.ParseFormData("a=1&b=x%20y&c&d=1=2&e%3D=%26&f+g=h+i%2B");

        Assert.Equal(new[] { "a", "b", "e=", "f g" }, data.AllKeys);
        Assert.Equal("1", data["a"]);
        Assert.Equal("x y", data["b"]);
        Assert.Equal("&", data["e="]);
        Assert.Equal("h i+", data["f g"]);
    }
}
