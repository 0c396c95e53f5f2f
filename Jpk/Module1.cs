/*
 * Turns a JPK XML file and its ZIP into an upload package and sends files over HTTP.
 * DoJpkInitUploadFile picks one of two embedded public certificates from the pem path name and
 * generates a random AES key and IV. It RSA-encrypts the key, AES-encrypts the ZIP and optional
 * auth data, and hashes the plain XML and the encrypted ZIP. From these results and attributes
 * read out of the XML it writes an InitUpload descriptor. SendJpkBlobToAzure PUTs a file to a URL
 * as a block blob, and ParseFormData splits URL-encoded text into name/value pairs. The methods
 * return 0 on success and -1 on failure, shown to the user in a message box.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Windows.Forms;
using System.Net;
using System.Text;

internal partial class Module1
{
    /// <summary>
    /// When true, each stage of DoJpkInitUploadFile shows a progress message box, including one
    /// listing every received path. When false, only error boxes appear.
    /// </summary>
    private static bool TESTING_MESSAGES = false;

    /// <summary>
    /// Returns 0 unconditionally and checks nothing, so a caller treating 0 as success always gets
    /// success.
    /// </summary>
    internal static int CheckMinFrameworkInstalled()
    {
        return 0;
    }

    /// <summary>
    /// Each pointer is read as a null-terminated 8-bit string. FilePath is joined to every file
    /// name by plain concatenation, so it must end with a separator: "C:\\jpk\\" + "a.zip" gives
    /// "C:\\jpk\\a.zip". Steps run in a fixed order: certificate, key, ZIP encryption, auth data,
    /// hash, version read, descriptor. The first failing step shows a box and returns -1. Files
    /// written by earlier steps, such as the encrypted ZIP, stay on disk.
    /// </summary>
    internal static unsafe int DoJpkInitUploadFile(sbyte* AFilePath, sbyte* AFileName, sbyte* AFileUploadName, sbyte* AFileZipName, sbyte* AFileZipAesName, sbyte* APemFilePathName, sbyte* AAuthDataFileName)
    {
        string FilePath;
        string JpkXmlContentFileName;
        string JpkFileUploadName;
        string JpkXmlZipContentFileName;
        string JpkXmlContentZipAesFileName;
        string MFForeignKeyFilePathName;
        string AuthDataFileName;
        XmlDocument xmlJpkInitUpload;
        XmlElement xmlInitUploadRootElement;
        XmlElement xmlDocumentType;
        XmlText xmlDocumentTypeTxt;
        XmlElement xmlVersion;
        XmlText xmlVersionTxt;
        XmlElement xmlEncryptionKey;
        XmlText xmlEncryptionKeyTxt;
        XmlElement xmlDocumentList;
        XmlElement xmlDocument;
        XmlElement xmlFormCode;
        XmlText xmlFormCodeTxt;
        XmlElement xmlFileName;
        XmlText xmlFileNameTxt;
        XmlElement xmlContentLength;
        XmlText xmlContentLengthTxt;
        XmlElement xmlHashValue;
        XmlText xmlHashValueTxt;
        XmlElement xmlFileSignatureList;
        XmlElement xmlPackaging;
        XmlElement xmlSplitZip;
        XmlElement xmlEncryption;
        XmlElement xmlAES;
        XmlElement xmlIV;
        XmlText xmlIVTxt;
        XmlElement xmlFileSignature;
        XmlElement xmlOrdinalNumber;
        XmlText xmlOrdinalNumberTxt;
        XmlElement xmlAuthData;
        XmlText xmlAuthDataTxt;
        byte[] JpkSourceContent;
        byte[] ZipAesSourceContent;
        int lngFileLength;
        int ZipAesLength;
        MD5 md5;
        string md5Base64;
        string shaBase64;
        string JpkVersion;
        string JpkSystemCode;
        XmlDocument xmlDoc;
        XmlElement formCodeElem;
        RijndaelManaged AES = null;
        RSACryptoServiceProvider RSA = null;
        string EncodedKeyToBase64String;
        string EncodedIVToBase64String;
        X509Certificate2 RSACertificate;
        // Holds the PEM text as UTF-8 bytes, and X509Certificate2 parses them when the key is
        // encrypted.
        byte[] MFPublicKey;       // tablica, w której będzie się znajdywał certyfikat publiczny RSA dostarczony przez MF
        string encryptedAuthDataToBase64String;
        string strTestMessage;
        //------------------------------------------------------------------------------------
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("załadowało dll!", "DoJpkInitUploadFile");
        }
        // ustawia zmienne na ich wartosci
        FilePath = new string(AFilePath);
        JpkXmlContentFileName = new string(AFileName);
        JpkFileUploadName = new string(AFileUploadName);
        JpkXmlZipContentFileName = new string(AFileZipName);
        JpkXmlContentZipAesFileName = new string(AFileZipAesName);
        MFForeignKeyFilePathName = new string(APemFilePathName);
        AuthDataFileName = new string(AAuthDataFileName);
        if (TESTING_MESSAGES)
        {
            strTestMessage = "Otrzymane wartości:\n";
            strTestMessage = strTestMessage + "AFilePath: " + FilePath + "\n";
            strTestMessage = strTestMessage + "JpkXmlContentFileName: " + JpkXmlContentFileName + "\n";
            strTestMessage = strTestMessage + "JpkFileUploadName: " + JpkFileUploadName + "\n";
            strTestMessage = strTestMessage + "JpkXmlZipContentFileName: " + JpkXmlZipContentFileName + "\n";
            strTestMessage = strTestMessage + "JpkXmlContentZipAesFileName: " + JpkXmlContentZipAesFileName + "\n";
            strTestMessage = strTestMessage + "MFForeignKeyFilePathName: " + MFForeignKeyFilePathName + "\n";
            strTestMessage = strTestMessage + "AuthDataFileName: " + AuthDataFileName + "\n";
            strTestMessage = strTestMessage + "AuthDataFileName";
            MessageBox.Show(strTestMessage, "AuthDataFileName");
        }
        // Gives every local a known starting value. Each later step assigns what it uses before
        // reading it.
        xmlJpkInitUpload = null;
        xmlInitUploadRootElement = null;
        xmlDocumentType = null;
        xmlDocumentTypeTxt = null;
        xmlVersion = null;
        xmlVersionTxt = null;
        xmlEncryptionKey = null;
        xmlEncryptionKeyTxt = null;
        xmlDocumentList = null;
        xmlDocument = null;
        xmlFormCode = null;
        xmlFormCodeTxt = null;
        xmlFileName = null;
        xmlFileNameTxt = null;
        xmlContentLength = null;
        xmlContentLengthTxt = null;
        xmlHashValue = null;
        xmlHashValueTxt = null;
        xmlFileSignatureList = null;
        xmlPackaging = null;
        xmlSplitZip = null;
        xmlEncryption = null;
        xmlAES = null;
        xmlIV = null;
        xmlIVTxt = null;
        xmlFileSignature = null;
        xmlOrdinalNumber = null;
        xmlOrdinalNumberTxt = null;
        xmlAuthData = null;
        xmlAuthDataTxt = null;
        JpkSourceContent = null;
        ZipAesSourceContent = null;
        lngFileLength = 0;
        ZipAesLength = 0;
        md5Base64 = null;
        shaBase64 = null;
        JpkVersion = null;
        JpkSystemCode = null;
        xmlDoc = null;
        formCodeElem = null;
        EncodedKeyToBase64String = null;
        EncodedIVToBase64String = null;
        RSACertificate = null;
        encryptedAuthDataToBase64String = null;
        strTestMessage = null;
        //================================================================================
        // wybiera certyfikat publiczny MF - testowy albo produkcyjny
        if (MFForeignKeyFilePathName.Contains("rsa_test.pem"))
        {
            if (TESTING_MESSAGES)
            {
                MessageBox.Show("PEM test - " + MFForeignKeyFilePathName, "DoJpkInitUploadFile");
            }
            MFPublicKey = Encoding.UTF8.GetBytes(
                "-----BEGIN CERTIFICATE-----\n" +
                "MIIGNTCCBB2gAwIBAgIQIwkLMy04HC5dhOoz6Pzn5zANBgkqhkiG9w0BAQsFADBO" +
                "MQswCQYDVQQGEwJQTDEhMB8GA1UECgwYQXNzZWNvIERhdGEgU3lzdGVtcyBTLkEu" +
                "MRwwGgYDVQQDDBNDZXJ0dW0gU01JTUUgUlNBIENBMB4XDTI1MDcwNzA4NTE1NFoX" +
                "DTI3MDcwNzA4NTE1M1owgagxGTAXBgNVBGETEFZBVFBMLTUyNjAyNTAyNzQxCzAJ" +
                "BgNVBAYTAlBMMRQwEgYDVQQIDAttYXpvd2llY2tpZTERMA8GA1UEBwwIV2Fyc3ph" +
                "d2ExHzAdBgNVBAoMFk1pbmlzdGVyc3R3byBGaW5hbnPDs3cxFjAUBgNVBAMMDWpw" +
                "a0BtZi5nb3YucGwxHDAaBgkqhkiG9w0BCQEWDWpwa0BtZi5nb3YucGwwggEiMA0G" +
                "CSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCwrcLv+PrmlhhkZn/jJSYpOdkO2j8N" +
                "FZh6LEHGDsxibGhAulOeZsFVsQwP09Eetkfm+k4w5wVTuvtzCyOr3RoFon9dsr+y" +
                "tWbQfUA89qkVufjapm128dAQJ75w3e0FY/3ZAmjUv5nMVGgxMJeWzs+iiImNpFBO" +
                "M7VDJTkjexukfw6SCQpbmEJ2FNX8xp/kcxQhhiBKn45qFG2RA4bVmbJyTYgSk0Gk" +
                "ElYn2ayrM7gX/V8d0fycgwafiDGQbassfN5ZvNpm/dPOtPla4m0k6ggBGbg5lzcc" +
                "B6Y7Oj4znKLYS8ugcHcCwNAqopGu19+3XqkfepOBdoZ09467V8WeYlwpAgMBAAGj" +
                "ggGyMIIBrjAMBgNVHRMBAf8EAjAAMEEGA1UdHwQ6MDgwNqA0oDKGMGh0dHA6Ly9j" +
                "c21pbWVyc2FjYS5jcmwuY2VydHVtLnBsL2NzbWltZXJzYWNhLmNybDCBgwYIKwYB" +
                "BQUHAQEEdzB1MC4GCCsGAQUFBzABhiJodHRwOi8vY3NtaW1lcnNhY2Eub2NzcC1j" +
                "ZXJ0dW0uY29tMEMGCCsGAQUFBzAChjdodHRwOi8vY3NtaW1lcnNhY2EucmVwb3Np" +
                "dG9yeS5jZXJ0dW0ucGwvY3NtaW1lcnNhY2EuY2VyMB8GA1UdIwQYMBaAFGb7ww++" +
                "9L/gnMmrTd5HGb3AyqZoMB0GA1UdDgQWBBSn1MESD4RBOFRBLhDRLIfg4TiRljBM" +
                "BgNVHSAERTBDMAkGB2eBDAEFAgIwNgYLKoRoAYb2dwJkAwEwJzAlBggrBgEFBQcC" +
                "ARYZaHR0cHM6Ly93d3cuY2VydHVtLnBsL0NQUzAdBgNVHSUEFjAUBggrBgEFBQcD" +
                "BAYIKwYBBQUHAwIwDgYDVR0PAQH/BAQDAgTwMBgGA1UdEQQRMA+BDWpwa0BtZi5n" +
                "b3YucGwwDQYJKoZIhvcNAQELBQADggIBACccD1R3W/Xb77K6t6uomOXLXuB154aR" +
                "R2eKnJr8DI+qTbkdL+5vT1eTYoN0gwXx6LvCXqF++6jEyzGdcC8ccV3bPdAQlk9b" +
                "o6d1ZiPOe4E4MijFR5aJlibx1qPcY5u7xPydbj4vJoqWa2Mivm4sPgOAxgGqdbF1" +
                "V7oUHzZxgJaHSiu9bx8k2DMBhkjJuyf4vvWbpEQ5v29HzZqObn3MdI1rrQh2Y02n" +
                "8P4t15tnRmLm0Fmx2u9aH41OV4OR04s/ZoVA85QVLv7Mka3zlV7vrXauYVkral9v" +
                "H9FcGCybanfT6uQB8EyZLbhACKlt86tP1tTJdnjKL4W++XvGTZ9XDgLqIOdocIeC" +
                "rCfGe9PDD71Zi70XtmygDy5+IFC2htaOsGRq3Rt9FZzzlY/KUfkKBaa7LCv5ctAy" +
                "PRbHCiei8sxWcjZa89HR5s8K6/vR7Zok0f7r3Y6y/nlcqr2pEo6l8Ia5v2aiqaYn" +
                "ML8YQzZSaEPGaYYBjW8f+4LwIervppt0bb53mhPTRhesIEn4yJfahF+O/xyObaFX" +
                "RkGR0JmH1peGs9IAW3RXRJ1IoQ79X1uZ0c1ZvSqpNnt5oKx77ttgdLDfT7PKkp+Y" +
                "U2F+4q1/Dfzd4ke5RXFB8tG44Pby1Gpe7baGTZgs0goP8h2ciHk3d8vk4pgR0JtD" +
                "gGV3VpK9l1+i" +
                "\n-----END CERTIFICATE-----");
        }
        else
        {
            if (TESTING_MESSAGES)
            {
                MessageBox.Show("PEM prod - " + MFForeignKeyFilePathName, "DoJpkInitUploadFile");
            }
            // Built the same way as the other branch, so parsing at the RSA step is identical for
            // either choice.
            MFPublicKey = Encoding.UTF8.GetBytes(
                "-----BEGIN CERTIFICATE-----\n" +
                "MIIGNTCCBB2gAwIBAgIQOALR4JTl1Rw150X5pVnrXTANBgkqhkiG9w0BAQsFADBO" +
                "MQswCQYDVQQGEwJQTDEhMB8GA1UECgwYQXNzZWNvIERhdGEgU3lzdGVtcyBTLkEu" +
                "MRwwGgYDVQQDDBNDZXJ0dW0gU01JTUUgUlNBIENBMB4XDTI1MDcwNzEwMzQxMloX" +
                "DTI3MDcwNzEwMzQxMVowgagxGTAXBgNVBGETEFZBVFBMLTUyNjAyNTAyNzQxCzAJ" +
                "BgNVBAYTAlBMMRQwEgYDVQQIDAttYXpvd2llY2tpZTERMA8GA1UEBwwIV2Fyc3ph" +
                "d2ExHzAdBgNVBAoMFk1pbmlzdGVyc3R3byBGaW5hbnPDs3cxFjAUBgNVBAMMDWpw" +
                "a0BtZi5nb3YucGwxHDAaBgkqhkiG9w0BCQEWDWpwa0BtZi5nb3YucGwwggEiMA0G" +
                "CSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQDA+K3WmnMrY7LPeSOZzFMlQjEY6QP4" +
                "x4GxF3YMZaZIviTwMD9ikJZbjVq9aVMLWOUQY6DRLpyVt80w06toiGylsmNsEnK3" +
                "9vSbic5lVcBqDIVd5g27m5dCkj9rtx4AT5uaVtR8oiiZYlGfkxwOM+2g2Bi8IMdM" +
                "2adAmwoRhpTM3+DIMLCWlBsZV/32A5PU3wFgYOibJzj+dyUIC78NPYvw29tiQPij" +
                "fTyncBY7O2Xq6YBJj4371eAL/52yFuOW7T72/5FMWc6zSYDdkayoK/SIwsREBPXp" +
                "JSUX3YSF7qP9hS7LALxKcFiPcPAypPb8jjUlCr/VGljGRZsJIwqjavQVAgMBAAGj" +
                "ggGyMIIBrjAMBgNVHRMBAf8EAjAAMEEGA1UdHwQ6MDgwNqA0oDKGMGh0dHA6Ly9j" +
                "c21pbWVyc2FjYS5jcmwuY2VydHVtLnBsL2NzbWltZXJzYWNhLmNybDCBgwYIKwYB" +
                "BQUHAQEEdzB1MC4GCCsGAQUFBzABhiJodHRwOi8vY3NtaW1lcnNhY2Eub2NzcC1j" +
                "ZXJ0dW0uY29tMEMGCCsGAQUFBzAChjdodHRwOi8vY3NtaW1lcnNhY2EucmVwb3Np" +
                "dG9yeS5jZXJ0dW0ucGwvY3NtaW1lcnNhY2EuY2VyMB8GA1UdIwQYMBaAFGb7ww++" +
                "9L/gnMmrTd5HGb3AyqZoMB0GA1UdDgQWBBTSUnT+8OPTvd5Dy5wR99ylwFo0BDBM" +
                "BgNVHSAERTBDMAkGB2eBDAEFAgIwNgYLKoRoAYb2dwJkAwEwJzAlBggrBgEFBQcC" +
                "ARYZaHR0cHM6Ly93d3cuY2VydHVtLnBsL0NQUzAdBgNVHSUEFjAUBggrBgEFBQcD" +
                "BAYIKwYBBQUHAwIwDgYDVR0PAQH/BAQDAgTwMBgGA1UdEQQRMA+BDWpwa0BtZi5n" +
                "b3YucGwwDQYJKoZIhvcNAQELBQADggIBADwQ42tISAkagNkCO9/8Ty7jwjQr3z1M" +
                "+pDQhC/bJtZUp4KNteFQmD8FYctRYQxJ0+PeZclQeOswON7IJabM5BQf2ApuMU3H" +
                "BuNG1sjFpndfqooBAX+/8XQw8Z4edhJRX5Y1a1Fx+nZn6h+jQ11JyQbMzFccYXHz" +
                "Fnnt3k6qOIjHu6ssqfUVlmMWL9n+8srQUK2efHZ9pEY7VcjoFfAOolpS+qkYCwZQ" +
                "y64+/W0BvuOCQLCpunNxRRf/Co6HBCXHTvcyqW7K2NdwlzeZspcsUIWl+j7ghxx8" +
                "ZrpnGh5nl2toPSCDQi3maydTZQnC5oYjOxuz8zKlIyaU1d3VyCnA5NyRO659CBA4" +
                "jpYS0JS4KADUdb6qNiosN12Goy6lSc6MddbftzRoXshI5XZmf6U67FkE2WHZqi0b" +
                "19BYyJOESTfQ1r2Gn8bE/Jq5v3iC8DwreLiqbbHlvMqhYHI58v8U3raC04J3HQI/" +
                "zTFgP23ZcX7BGMplqgd2LyDCotx8mLzsWesySK7WnSIqKFc/gHEE3EhfSzs00PWf" +
                "v8PktIlMRP5pfw/SEp9O1qVZevgyudpo27KYJacqdtKGyAotV2PITUz2omq3ACuz" +
                "PxzQ8fI09MXe+39Q33IuIfT+w3dD5BdYwPtv4bKQz9UJE3RCdIPJLYtyhZ+MGtqG" +
                "HLNQIYVaO7ks" +
                "\n-----END CERTIFICATE-----");
        }
        //================================================================================
        // Tworzy klucz AES z losowanych liczb
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("tworzenie Rijndel", "DoJpkInitUploadFile");
        }
        // RijndaelManaged defaults to a 256-bit key, a 128-bit block, CBC mode and PKCS7 padding.
        // These are exactly the values the descriptor states later (size 256, block 16, CBC,
        // PKCS#7). Changing any of them here without changing those attributes would describe the
        // data wrongly.
        AES = new RijndaelManaged();
        try
        {
            // One key and IV pair is used for both the ZIP and the auth data. The key leaves this
            // method only in RSA-encrypted form, and the IV only in clear Base64.
            AES.GenerateKey();
            AES.GenerateIV();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Inicjowanie obiektu szyfrującego: " + ex.Message, "FormatSignXML");
            return -1;
        }
        // szyfruje klucz AES szyfrem RSA certyfikatem publicznym MF
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("szyfrowanie RSA klucza szyfrujacego certyfikatem publicznym MF", "DoJpkInitUploadFile");
        }
        try
        {
            // The certificate's public key is cast to RSACryptoServiceProvider. Encrypt with false
            // uses PKCS#1 v1.5 padding, which matches the padding attribute written on
            // EncryptionKey. The 32-byte AES key becomes one modulus-sized block: for a 2048-bit
            // key that is 256 bytes, or 344 Base64 characters. A cast or encryption failure is
            // caught and returns -1.
            RSACertificate = new X509Certificate2(MFPublicKey);
            RSA = (RSACryptoServiceProvider)RSACertificate.PublicKey.Key;  // używana jest metoda z wypełnieniem PKCS1
            byte[] EncodedKey = RSA.Encrypt(AES.Key, false);
            EncodedKeyToBase64String = Convert.ToBase64String(EncodedKey);
            // The 16-byte IV is written unencrypted, and 16 bytes always encode to 24 Base64
            // characters.
            EncodedIVToBase64String = Convert.ToBase64String(AES.IV);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Szyfrowanie RSA klucza: " + ex.Message, "FormatSignXML");
            return -1;
        }
        //=================================================================================
        // szyfruje plik ZIP JPK AES
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("szyfrowanie danych AES", "DoJpkInitUploadFile");
        }
        try
        {
            // The ZIP is encrypted entirely in memory and written to the ...ZipAes file name,
            // replacing any existing file. PKCS7 always adds padding up to the next 16-byte
            // multiple: 1000 bytes become 1008, and 1008 bytes become 1024. ZipAesLength and the
            // MD5 cover these encrypted bytes, which is what FileSignature later describes.
            JpkSourceContent = File.ReadAllBytes(FilePath + JpkXmlZipContentFileName);
            MemoryStream MemmStream = new MemoryStream();
            ICryptoTransform aesEncryptor = AES.CreateEncryptor();
            CryptoStream csEncrypt = new CryptoStream(MemmStream, aesEncryptor, CryptoStreamMode.Write);
            csEncrypt.Write(JpkSourceContent, 0, JpkSourceContent.Length);
            // FlushFinalBlock writes the last padded block. Without it, ToArray would miss the
            // final block, and both the length and the MD5 would be wrong.
            csEncrypt.FlushFinalBlock();
            ZipAesSourceContent = MemmStream.ToArray();
            File.WriteAllBytes(FilePath + JpkXmlContentZipAesFileName, ZipAesSourceContent);
            ZipAesLength = ZipAesSourceContent.Length;
            md5 = new MD5CryptoServiceProvider();    // tworzenie hasha md5
            md5Base64 = Convert.ToBase64String(md5.ComputeHash(ZipAesSourceContent));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Szyfrowanie AES: " + ex.Message, "FormatSignXML");
            return -1;
        }
        //=================================================================================
        // szyfruje dokument autoryzujacy AES ################################################
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("szyfrowanie danych autoryzujacych AES", "DoJpkInitUploadFile");
        }
        // An empty name skips this block, and encryptedAuthDataToBase64String stays null. The same
        // condition guards the AuthData element, so the two always agree.
        if (AuthDataFileName != "") // jezeli podano plik autoryzujacy
        {
            try
            {
                byte[] AuthDataContent = File.ReadAllBytes(FilePath + AuthDataFileName);
                MemoryStream MemmStream = new MemoryStream();
                // A fresh encryptor starts again from the same IV, so this output does not depend
                // on the ZIP encryption above.
                ICryptoTransform aesEncryptor = AES.CreateEncryptor();     // szyfrator z kluczem AES
                CryptoStream csEncrypt = new CryptoStream(MemmStream, aesEncryptor, CryptoStreamMode.Write);
                csEncrypt.Write(AuthDataContent, 0, AuthDataContent.Length);
                csEncrypt.FlushFinalBlock();
                encryptedAuthDataToBase64String = Convert.ToBase64String(MemmStream.ToArray());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Szyfrowanie AES: " + ex.Message, "FormatSignXML");
                return -1;
            }
        }
        //====================================================================================
        // wczytuje plik JPK.xml --------------------------------------------------------------
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("tworzenie skrotu dokumentu JPK", "DoJpkInitUploadFile");
        }
        // generuje sygnaturę SHA256 w Base64
        try
        {
            // The plain, unencrypted XML is read again. Its byte count and SHA-256 become the
            // Document's ContentLength and HashValue. JpkSourceContent is reused, and the ZIP
            // bytes it held are dropped.
            JpkSourceContent = File.ReadAllBytes(FilePath + JpkXmlContentFileName);
            lngFileLength = JpkSourceContent.Length;
            System.Security.Cryptography.SHA256 SHA256 = System.Security.Cryptography.SHA256.Create();
            shaBase64 = Convert.ToBase64String(SHA256.ComputeHash(JpkSourceContent));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Tworzenie skrótu dokumentu: " + ex.Message, "FormatSignXML");
            return -1;
        }
        //==============================================================================
        // Sprawdza wersję dokumentu JPK i KodSystemowy z pliku

        if (TESTING_MESSAGES)
        {
            MessageBox.Show("odczytywanie wersji JPK", "DoJpkInitUploadFile");
        }
        xmlDoc = new XmlDocument();
        try
        {
            // The same XML file is parsed here. Malformed XML fails at this point and returns -1,
            // even though hashing it above succeeded.
            xmlDoc.Load(FilePath + JpkXmlContentFileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Wczytywanie i parsowanie XML: " + ex.Message, "FormatSignXML");
            return -1;
        }
        try
        {
            formCodeElem = null;
            // GetElementsByTagName matches the qualified name. For a root "tns:JPK" it looks for
            // "tns:KodFormularza", so KodFormularza must carry the same prefix as the root. If
            // nothing matches, [0] yields null, GetAttribute then throws, and the catch returns
            // -1.
            if (xmlDoc.DocumentElement.Prefix != "")
            {
                formCodeElem = (XmlElement)xmlDoc.GetElementsByTagName(xmlDoc.DocumentElement.Prefix + ":KodFormularza")[0];
            }
            else
            {
                formCodeElem = (XmlElement)xmlDoc.GetElementsByTagName("KodFormularza")[0];
            }
            // A missing attribute gives an empty string rather than an error, so systemCode or
            // schemaVersion would be written empty.
            JpkSystemCode = formCodeElem.GetAttribute("kodSystemowy");
            JpkVersion = formCodeElem.GetAttribute("wersjaSchemy");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie odczytano wersji JPK: " + ex.Message, "FormatSignXML");
            return -1;
        }
        //=================================================================================
        // tworzy strukturę JPK_Init_Upload
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("tworzenie struktury JPK", "DoJpkInitUploadFile");
        }
        try
        {
            // The descriptor is rebuilt from scratch on every call. Element order follows the
            // append order below: DocumentType, Version, EncryptionKey, DocumentList, then
            // AuthData if present.
            xmlJpkInitUpload = new XmlDocument(); // Tworzy nowy dokument XML
            xmlJpkInitUpload.AppendChild(xmlJpkInitUpload.CreateXmlDeclaration("1.0", "utf-8", String.Empty)); // Ustawia parametry pliku XML
            xmlInitUploadRootElement = xmlJpkInitUpload.CreateElement("InitUpload");
            xmlInitUploadRootElement.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xmlInitUploadRootElement.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xmlInitUploadRootElement.SetAttribute("xmlns", "http://e-dokumenty.mf.gov.pl");
            xmlJpkInitUpload.AppendChild(xmlInitUploadRootElement); // Zapełnia dokument strukturą
            xmlDocumentType = xmlJpkInitUpload.CreateElement("DocumentType");
            xmlDocumentTypeTxt = xmlJpkInitUpload.CreateTextNode("JPK");
            xmlDocumentType.AppendChild(xmlDocumentTypeTxt);
            xmlInitUploadRootElement.AppendChild(xmlDocumentType);
            xmlVersion = xmlJpkInitUpload.CreateElement("Version");
            // The descriptor version is a fixed literal and does not depend on the input file.
            xmlVersionTxt = xmlJpkInitUpload.CreateTextNode("01.02.01.20160617");
            xmlVersion.AppendChild(xmlVersionTxt);
            xmlInitUploadRootElement.AppendChild(xmlVersion);
            xmlEncryptionKey = xmlJpkInitUpload.CreateElement("EncryptionKey");
            xmlEncryptionKey.SetAttribute("algorithm", "RSA");
            xmlEncryptionKey.SetAttribute("mode", "ECB");
            xmlEncryptionKey.SetAttribute("padding", "PKCS#1");
            xmlEncryptionKey.SetAttribute("encoding", "Base64");
            xmlEncryptionKeyTxt = xmlJpkInitUpload.CreateTextNode(EncodedKeyToBase64String);
            xmlEncryptionKey.AppendChild(xmlEncryptionKeyTxt);
            xmlInitUploadRootElement.AppendChild(xmlEncryptionKey);
            xmlDocumentList = xmlJpkInitUpload.CreateElement("DocumentList");
            xmlInitUploadRootElement.AppendChild(xmlDocumentList);
            // Tworzymy element wewnątrz glownego w strukturze
            xmlDocument = xmlJpkInitUpload.CreateElement("Document");
            xmlDocumentList.AppendChild(xmlDocument);
            xmlFormCode = xmlJpkInitUpload.CreateElement("FormCode");
            xmlFormCode.SetAttribute("systemCode", JpkSystemCode);
            xmlFormCode.SetAttribute("schemaVersion", JpkVersion);
            // The FormCode text is the fixed "JPK_VAT", while its systemCode and schemaVersion
            // attributes come from the parsed file.
            xmlFormCodeTxt = xmlJpkInitUpload.CreateTextNode("JPK_VAT");
            xmlFormCode.AppendChild(xmlFormCodeTxt);
            xmlDocument.AppendChild(xmlFormCode);
            xmlFileName = xmlJpkInitUpload.CreateElement("FileName");
            // Only the bare name is written, without FilePath, so the descriptor holds no local
            // directory.
            xmlFileNameTxt = xmlJpkInitUpload.CreateTextNode(JpkXmlContentFileName);
            xmlFileName.AppendChild(xmlFileNameTxt);
            xmlDocument.AppendChild(xmlFileName);
            xmlContentLength = xmlJpkInitUpload.CreateElement("ContentLength");

            // This length is of the unencrypted XML, not of the ZIP or the encrypted file.
            xmlContentLengthTxt = xmlJpkInitUpload.CreateTextNode(Convert.ToString(lngFileLength));
            xmlContentLength.AppendChild(xmlContentLengthTxt);
            xmlDocument.AppendChild(xmlContentLength);
            xmlHashValue = xmlJpkInitUpload.CreateElement("HashValue");
            xmlHashValue.SetAttribute("algorithm", "SHA-256");
            xmlHashValue.SetAttribute("encoding", "Base64");
            xmlHashValueTxt = xmlJpkInitUpload.CreateTextNode(shaBase64);
            xmlHashValue.AppendChild(xmlHashValueTxt);
            xmlDocument.AppendChild(xmlHashValue);
            xmlFileSignatureList = xmlJpkInitUpload.CreateElement("FileSignatureList");
            // Declares exactly one file, and one FileSignature with OrdinalNumber 1 follows. The
            // whole encrypted ZIP is described as a single part.
            xmlFileSignatureList.SetAttribute("filesNumber", "1");
            xmlDocument.AppendChild(xmlFileSignatureList);
            xmlPackaging = xmlJpkInitUpload.CreateElement("Packaging");
            xmlFileSignatureList.AppendChild(xmlPackaging);
            xmlSplitZip = xmlJpkInitUpload.CreateElement("SplitZip");
            xmlSplitZip.SetAttribute("type", "split");
            xmlSplitZip.SetAttribute("mode", "zip");
            xmlPackaging.AppendChild(xmlSplitZip);
            xmlEncryption = xmlJpkInitUpload.CreateElement("Encryption");
            xmlFileSignatureList.AppendChild(xmlEncryption);
            xmlAES = xmlJpkInitUpload.CreateElement("AES");
            xmlAES.SetAttribute("size", "256");
            xmlAES.SetAttribute("block", "16");
            xmlAES.SetAttribute("mode", "CBC");
            xmlAES.SetAttribute("padding", "PKCS#7");
            xmlEncryption.AppendChild(xmlAES);
            xmlIV = xmlJpkInitUpload.CreateElement("IV");
            xmlIV.SetAttribute("bytes", "16");
            xmlIV.SetAttribute("encoding", "Base64");
            xmlIVTxt = xmlJpkInitUpload.CreateTextNode(EncodedIVToBase64String);
            xmlIV.AppendChild(xmlIVTxt);
            xmlAES.AppendChild(xmlIV);
            xmlFileSignature = xmlJpkInitUpload.CreateElement("FileSignature");
            xmlFileSignatureList.AppendChild(xmlFileSignature);
            xmlOrdinalNumber = xmlJpkInitUpload.CreateElement("OrdinalNumber");
            xmlOrdinalNumberTxt = xmlJpkInitUpload.CreateTextNode("1");
            xmlOrdinalNumber.AppendChild(xmlOrdinalNumberTxt);
            xmlFileSignature.AppendChild(xmlOrdinalNumber);
            xmlFileName = xmlJpkInitUpload.CreateElement("FileName");
            // This second FileName, ContentLength and HashValue describe the encrypted file
            // written earlier, using ZipAesLength and the MD5 of the ciphertext.
            xmlFileNameTxt = xmlJpkInitUpload.CreateTextNode(JpkXmlContentZipAesFileName);
            xmlFileName.AppendChild(xmlFileNameTxt);
            xmlFileSignature.AppendChild(xmlFileName);
            xmlContentLength = xmlJpkInitUpload.CreateElement("ContentLength");
            xmlContentLengthTxt = xmlJpkInitUpload.CreateTextNode(Convert.ToString(ZipAesLength));
            xmlContentLength.AppendChild(xmlContentLengthTxt);
            xmlFileSignature.AppendChild(xmlContentLength);
            xmlHashValue = xmlJpkInitUpload.CreateElement("HashValue");
            xmlHashValue.SetAttribute("algorithm", "MD5");
            xmlHashValue.SetAttribute("encoding", "Base64");
            xmlHashValueTxt = xmlJpkInitUpload.CreateTextNode(md5Base64);
            xmlHashValue.AppendChild(xmlHashValueTxt);
            xmlFileSignature.AppendChild(xmlHashValue);
            // sprawdza czy plik autoryzujacy nie jest pustym łańcuchem_______________________________________
            if (AuthDataFileName != "")
            {
                // AuthData is appended directly to the root after DocumentList, so it is the last
                // child.
                xmlAuthData = xmlJpkInitUpload.CreateElement("AuthData");
                xmlAuthDataTxt = xmlJpkInitUpload.CreateTextNode(encryptedAuthDataToBase64String);
                xmlAuthData.AppendChild(xmlAuthDataTxt);
                // Tworzymy element wewnątrz glownego w strukturze
                xmlInitUploadRootElement.AppendChild(xmlAuthData);
            }
            if (TESTING_MESSAGES)
            {
                MessageBox.Show("zapis do pliku JPK", "DoJpkInitUploadFile");
            }
            // OuterXml includes the XML declaration. File.WriteAllText writes UTF-8 and overwrites
            // any existing file with that name.
            File.WriteAllText(FilePath + JpkFileUploadName, xmlJpkInitUpload.OuterXml);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Tworzenie i zapisywanie XML: " + ex.Message, "FormatSignXML");
            return -1;
        }
        if (TESTING_MESSAGES)
        {
            MessageBox.Show("wszystko OK", "DoJpkInitUploadFile");
        }
        return 0;
    }

    /// <summary>
    /// Sets process-wide ServicePointManager values: TLS 1.2 as the protocol and a default
    /// connection limit of 500. These affect every later HttpWebRequest in the process, not only
    /// this one. The whole file is read into memory and sent in one PUT. The method returns 0 only
    /// when the response status is 201 Created.
    /// </summary>
    internal static unsafe int SendJpkBlobToAzure(sbyte* ALink, sbyte* AFilePathName)  // wysłanie pliku ZIP do zasobu PUT
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 500;

        HttpWebRequest ObjHttpWebRequest;
        HttpWebResponse ObjHttpWebResponse;
        byte[] FileByteBuffer;
        Stream RequestStreamHandler = null;
        MemoryStream FileMemoryStream = null;
        FileStream FileStreamHandler;
        int ReCode;

        string jpkUrlLink = new string(ALink);
        string fileInputFullPath = new string(AFilePathName);

        try
        {
            // reads the file into the stream
            FileStreamHandler = new FileStream(fileInputFullPath, FileMode.Open);

            // gets a copy of the file stream to a memory stream so
            // we can get the byte array to send to Azure
            FileMemoryStream = new MemoryStream();
            FileStreamHandler.CopyTo(FileMemoryStream);
            FileStreamHandler.Close();

            // gets the byte array
            FileByteBuffer = FileMemoryStream.ToArray();

            // WebRequest.Create throws for a malformed URL, and that is also caught as -1.
            ObjHttpWebRequest = (HttpWebRequest)WebRequest.Create(jpkUrlLink); // CREATE request
            // the method must be 'PUT' and add the 'x-ms-blob-type'
            ObjHttpWebRequest.Method = "PUT";
            // x-ms-blob-type BlockBlob is the header the Azure Blob Storage Put Blob operation
            // requires to create a block blob.
            ObjHttpWebRequest.Headers.Add("x-ms-blob-type", "BlockBlob");
            // ContentLength must be set before GetRequestStream, and exactly that many bytes must
            // then be written.
            ObjHttpWebRequest.ContentLength = FileByteBuffer.Length;
            RequestStreamHandler = ObjHttpWebRequest.GetRequestStream();
            RequestStreamHandler.Write(FileByteBuffer, 0, FileByteBuffer.Length);
            // makes the call to Azure
            // this returns status from Azure

            ObjHttpWebResponse = (HttpWebResponse)ObjHttpWebRequest.GetResponse();
            // flush the stream
            RequestStreamHandler.Flush();

            // Only 201 counts as success. Another success code such as 200 still shows a message
            // and returns -1.
            if (ObjHttpWebResponse.StatusCode == HttpStatusCode.Created)
            {
                ReCode = 0;
            }
            else
            {
                // If there were any problems you will get a message.
                MessageBox.Show(ObjHttpWebResponse.StatusCode + ": " + ObjHttpWebResponse.StatusDescription, "SendJpkBlobToAzure0");
                ReCode = -1;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "SendJpkBlobToAzure1");
            ReCode = -1;
        }
        return ReCode;
    }

    /// <summary>
    /// Splits on '&amp;' and then on '='. Only pieces with exactly one '=' are kept, so "a=b=c" and
    /// a bare "flag" are dropped, while "a=" gives an empty value. '+' becomes a space before
    /// unescaping, so a literal plus must be sent as %2B. For example, "x=1+2&amp;y=%41" gives x="1
    /// 2" and y="A".
    /// </summary>
    internal static NameValueCollection ParseFormData(string postData)
    {
        NameValueCollection result = new NameValueCollection();
        // An empty postData splits into one empty item with a single part, so the result is an
        // empty collection.
        foreach (string item in postData.Split('&'))
        {
            string[] parts = item.Split('=');
            if (parts.Length == 2)
            {
                string name = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
                string value = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
                // Add keeps repeated names: "k=1&k=2" stores both values under k, and Get("k")
                // returns "1,2".
                result.Add(name, value);
            }
        }
        return result;
    }
}
