/*
 * Drives BRINENEXCard as a web page would, against reader and card files written into a fresh
 * temporary folder named by SMARTCARD_DIR. The constructor creates that folder and Dispose deletes
 * it. Insert writes the reader list and generates a self-signed certificate with serial, PIN and
 * email files, and Remove deletes only the card. Assertions check the exact strings returned,
 * including the $ and ! separators and the Chinese messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace PeldaLin.Tests
{
    /// <summary>
    /// 經 stubs/ 的讀卡機與卡片，如網頁般呼叫 BRINENEXCard；每個測試有自己的卡片資料夾
    /// </summary>
    public class BRINENEXCardTests : IDisposable
    {
        private const string Personal = "/C=TW/O=Pelda Org/CN=Test Person";
        private const string Unit = "/C=TW/O=Pelda Org/OU=Test Unit";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PeldaLin-" + Guid.NewGuid().ToString("N"));
        private readonly BRINENEXCard card = new BRINENEXCard();

        public BRINENEXCardTests()
        {
            Directory.CreateDirectory(dir);
            // The variable is process-wide, so every BRINENEXCard call in this test sees this
            // folder until Dispose clears it.
            Environment.SetEnvironmentVariable("SMARTCARD_DIR", dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SMARTCARD_DIR", null);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// 接上讀卡機，並在第一台插入以 subject 為主體的卡片（PIN 123456）
        /// </summary>
        private X509Certificate2 Insert(string subject, params string[] readers)
        {
            File.WriteAllLines(Path.Combine(dir, "readers"), readers);
            string cardDir = Directory.CreateDirectory(Path.Combine(dir, "card")).FullName;
            // openssl writes an unencrypted RSA key to key.pem and a one-year self-signed DER
            // certificate to cert.der inside the card folder.
            var openssl = Process.Start(new ProcessStartInfo("openssl",
                $"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -outform DER -out cert.der -subj \"{subject}\" -days 365")
            {
                WorkingDirectory = cardDir,
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Stderr is drained before waiting so a full pipe cannot keep openssl from exiting.
            openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
            File.WriteAllText(Path.Combine(cardDir, "serial"), "1234567890123456\n");
            File.WriteAllText(Path.Combine(cardDir, "pin"), "123456\n");
            File.WriteAllText(Path.Combine(cardDir, "email"), "person@example.com\n");
            return new X509Certificate2(Path.Combine(cardDir, "cert.der"));
        }

        private void Remove()
        {
            // Only the card folder goes and the readers file stays, so the reader remains listed
            // with no card in it.
            Directory.Delete(Path.Combine(dir, "card"), true);
        }

        [Fact]
        public void GetReaderName_ListsEveryReader()
        {
            File.WriteAllLines(Path.Combine(dir, "readers"), new[] { "A", "B" });

            Assert.Equal("A$B", card.GetReaderName());
        }

        [Fact]
        public void NoReader_IsReportedByEveryJob()
        {
            string readerName = "";

            // No readers file exists here. The parameterless GetReaderName gives the generic
            // message with a numeric code, while the ref overload returns false with a different
            // message, which the other jobs then repeat.
            Assert.StartsWith("作業錯誤，請重新操作或洽管理員。Error Code：2148532270", card.GetReaderName());
            Assert.False(card.GetReaderName(ref readerName));
            Assert.EndsWith("(CRYPTO_CANT_FIND_READER)", readerName);
            Assert.Equal(readerName, card.GetAllCertification());
            Assert.Equal(readerName, card.Read());
            Assert.False(card.CheckCard("Reader"));
        }

        [Fact]
        public void CheckCard_TellsWhetherACardIsIn()
        {
            Insert(Personal, "Reader");
            Assert.True(card.CheckCard("Reader"));

            Remove();
            Assert.False(card.CheckCard("Reader"));
            // With the card gone, GetCardID returns the same text Convert2Msg gives for
            // 0xFFFFFFFF.
            Assert.Equal("卡片讀取失敗，請確認已插入卡片", card.GetCardID());
        }

        [Fact]
        public void InterfaceSafetyOptions_AreTheOnesTheBrowserSets()
        {
            // Only option bit 1 is supported, and nothing is enabled until
            // SetInterfaceSafetyOptions turns it on; asking for an unsupported bit throws a
            // COMException.
            card.GetInterfaceSafetyOptions(0, out int supported, out int enabled);
            Assert.Equal(1, supported);
            Assert.Equal(0, enabled);

            card.SetInterfaceSafetyOptions(0, 1, 1);
            card.GetInterfaceSafetyOptions(0, out supported, out enabled);
            Assert.Equal(1, enabled);
            Assert.Throws<COMException>(() => card.SetInterfaceSafetyOptions(0, 2, 2));
        }

        [Fact]
        public void GetCardID_GivesTheCardNumber()
        {
            Insert(Personal, "Reader");

            Assert.Equal("1234567890123456", card.GetCardID());
        }

        [Fact]
        public void CheckPinCode_CountsWrongPinsUntilTheRightOne()
        {
            Insert(Personal, "Reader");

            // Failures start with 0$ and success is exactly 1$. The wrong-PIN count restarts after
            // the right PIN, and a five-digit PIN gets a length error instead of a count.
            Assert.Equal("0$第1次PinCode錯誤!", card.CheckPinCode("111111"));
            Assert.Equal("0$第2次PinCode錯誤!", card.CheckPinCode("111111"));
            Assert.Equal("1$", card.CheckPinCode("123456"));
            Assert.Equal("0$第1次PinCode錯誤!", card.CheckPinCode("111111"));
            Assert.Equal("0$PIN碼長度錯誤，應為6碼(CKR_PIN_LEN_RANGE)", card.CheckPinCode("12345"));
        }

        [Fact]
        public void GetAllCertification_GivesAPersonalCertificateWithItsEmail()
        {
            // InsertLineBreaks splits the Base64 into 76-character lines, the layout the component
            // returns.
            string cert = Convert.ToBase64String(Insert(Personal, "Reader").RawData, Base64FormattingOptions.InsertLineBreaks);

            // Fields are type!reader!certificate!email; GetJudgeCert joins type and reader, and
            // GetRFCName gives certificate$reader.
            Assert.Equal("個人憑證!Reader!" + cert + "!person@example.com", card.GetAllCertification());
            Assert.Equal("個人憑證Reader", card.GetJudgeCert());
            Assert.Equal(cert, card.GetPublicCertification("Reader"));
            Assert.Equal(cert + "$Reader", card.GetRFCName());
        }

        [Fact]
        public void GetAllCertification_GivesAUnitCertificateWithoutEmail()
        {
            string cert = Convert.ToBase64String(Insert(Unit, "Reader").RawData, Base64FormattingOptions.InsertLineBreaks);

            // The email file is still written, yet the unit result ends with an empty email field.
            Assert.Equal("單位憑證!Reader!" + cert + "!", card.GetAllCertification());
            Assert.Equal("單位憑證Reader", card.GetJudgeCert());
        }

        [Fact]
        public void GetAllCertification_WithNoCard_SaysThereIsNone()
        {
            Insert(Personal, "Reader");
            Remove();

            // With the reader listed but no card, both results put $ after the reader name.
            Assert.Equal("沒有憑證!Reader$", card.GetAllCertification());
            Assert.Equal("沒有憑證Reader$", card.GetJudgeCert());
        }

        [Fact]
        public void GetSignature_SignsWithTheCertificatesKey()
        {
            X509Certificate2 cert = Insert(Personal, "Reader");

            // The right PIN yields Base64 that must verify as SHA-256 with PKCS#1 v1.5 padding
            // over the UTF-8 bytes of the data.
            byte[] signature = Convert.FromBase64String(card.GetSignature("123456", "資料 data"));

            Assert.True(cert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes("資料 data"), signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal("PIN密碼錯誤(CKR_PIN_INCORRECT)", card.GetSignature("654321", "資料 data"));
        }

        [Fact]
        public void Read_GivesAUnitCardsData()
        {
            X509Certificate2 cert = Insert(Unit, "Reader");

            // The expected layout is the OU value, NotBefore and NotAfter in local time as
            // yyyy/MM/dd HH:mm:ss, the reader name, and the hex certificate serial.
            Assert.Equal(string.Format("Test Unit,{0:yyyy/MM/dd HH:mm:ss},{1:yyyy/MM/dd HH:mm:ss},Reader,{2}",
                cert.NotBefore, cert.NotAfter, cert.SerialNumber), card.Read());
        }

        [Fact]
        public void Read_GivesMinusOneForAPersonalCard()
        {
            Insert(Personal, "Reader");

            Assert.Equal("-1", card.Read());
        }
    }
}
