/*
 * Provides string-returning smart card operations on top of the base class. Reader listing goes
 * through the Windows smart card API. Card serial, PIN check, certificate lookup and signing go
 * through the card library imports. Most methods return either a payload or error text from
 * ErrorHandle.Convert2Msg, so a caller cannot tell success from the type alone; CheckPinCode
 * instead prefixes its results with "1$" or "0$". The certificate getters call GetAllCertification
 * and pick fields out of its '!'-separated result, while Read fills a Card through GetCardData on
 * a worker task and formats it as comma-separated text.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace PeldaLin
{
    public class BRINENEXCard : BRINENEXCardBase
    {
        /// <summary>
        /// 取得讀卡機名稱
        /// </summary>
        public string GetReaderName()
        {
            string readerNames = "";
            uint nRetCode;
            uint hContext = 0;
            // Scope 0 asks for a user-scope context; each path that obtained the context releases
            // it before returning.
            nRetCode = SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (nRetCode == 0)
            {
                uint pcchReaders = 0;
                // The first call passes a null buffer so the API only reports the needed length in
                // pcchReaders; the second call fills a buffer of that size.
                nRetCode = SCardListReaders(hContext, null, null, out pcchReaders);
                if (nRetCode == 0)
                {
                    byte[] pbReaders = new byte[pcchReaders];
                    nRetCode = SCardListReaders(hContext, null, pbReaders, out pcchReaders);
                    if (nRetCode == 0)
                    {
                        // The buffer holds NUL-separated names ending in an extra NUL, so
                        // splitting with RemoveEmptyEntries drops the empty tail.
                        string[] szReaders = Encoding.ASCII.GetString(pbReaders).Split(
                                 new Char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                        //走訪掃描所有讀卡機
                        for (int j = 0; j < szReaders.Length; j++)
                        {
                            readerNames += szReaders[j] + "$";
                        }
                        SCardReleaseContext(hContext);
                        // The names are joined with '$' and the last '$' is cut off, so readers A
                        // and B build "A$B$" and return "A$B".
                        return readerNames.Substring(0,readerNames.Length-1);
                    }
                    SCardReleaseContext(hContext);
                    Log.Write($"SCardListReaders ErrorCode={nRetCode}");
                    return ErrorHandle.Convert2Msg(nRetCode);
                }
                SCardReleaseContext(hContext);
                Log.Write($"SCardListReaders ErrorCode={nRetCode}");
                return ErrorHandle.Convert2Msg(nRetCode);
            }
            Log.Write($"SCardEstablishContext ErrorCode={nRetCode}");
            return ErrorHandle.Convert2Msg(nRetCode);
        }

        /// <summary>
        /// 取得卡號
        /// </summary>
        public string GetCardID()
        {
            string cardCheckNumber;
            // The library writes the actual serial length back into tokenSerialLength, and only
            // that many bytes are decoded.
            byte[] tokenSerialBytes = new byte[17];
            int tokenSerialLength = 17;
            uint ret = GetCardTokenSerial(tokenSerialBytes, ref tokenSerialLength);
            if (ret == 0)
            {
                cardCheckNumber = Encoding.UTF8.GetString(tokenSerialBytes, 0, tokenSerialLength);
            }
            else
            {
                Log.Write($"GetCardTokenSerial ErrorCode={ret}");
                cardCheckNumber = ErrorHandle.Convert2Msg(ret);
            }
            return cardCheckNumber;
        }
        /// <summary>
        /// 檢查驗證碼
        /// </summary>
        public string CheckPinCode(string pinCode)
        {
            long deviceError = 0;
            // deviceError is a separate device-level code filled in by the library, and it is read
            // only when ret is nonzero.
            uint ret = CheckPin(Encoding.UTF8.GetBytes(pinCode), ref deviceError);
            if (ret == 0)
            {
                return "1$";
            }
            // Each wrong-PIN count is recognized by either of two device codes; any other failure
            // falls back to the message for ret.
            if (deviceError == 25540 || deviceError == 2266391493)
            {
                return "0$第1次PinCode錯誤!";
            }
            if (deviceError == 25539 || deviceError == 2266391492)
            {
                return "0$第2次PinCode錯誤!";
            }
            return $"0${ErrorHandle.Convert2Msg(ret)}";
        }
        /// <summary>
        /// 取得單位憑證
        /// </summary>
        public string GetJudgeCert()
        {
            string result = GetAllCertification();
            string[] cert = result.Split('!');
            if (cert.Length >= 2)
            {
                // Joins the type label and the reader name with the separator dropped, so
                // "個人憑證!R1!MIIB...!" gives "個人憑證R1"; error text without '!' passes through
                // unchanged.
                result = cert[0] + cert[1];
            }
            return result;
        }
        /// <summary>
        /// 取得個人憑證
        /// </summary>
        public string GetPublicCertification(string readerName)
        {
            // Returns the third segment, the Base64 DER certificate; results with two or fewer
            // segments, such as error text or the no-certificate message, are returned as they
            // are.
            string result = GetAllCertification();
            string[] cert = result.Split('!');
            if (cert.Length > 2)
            {
                result = cert[2];
            }
            return result;
        }
        /// <summary>
        /// 取得憑證資訊
        /// </summary>
        public string GetRFCName()
        {
            string result = GetAllCertification();
            string[] cert = result.Split('!');
            if (cert.Length > 2)
            {
                // Yields the Base64 certificate, then '$', then the reader name.
                result = cert[2] + "$" + cert[1];
            }
            return result;
        }

        /// <summary>
        /// 簽章
        /// </summary>
        public string GetSignature(string pinCode, string data)
        {
            // The library reports how much of the 512-byte buffer it used, and only that many
            // bytes are Base64 encoded.
            byte[] signature = new byte[512];
            int signatureLength = 512;
            long deviceError = 0;
            byte[] pinCodeBytes = Encoding.UTF8.GetBytes(pinCode);
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            // The PIN is passed straight to the signing call, and this method does not call
            // CheckPinCode first.
            uint ret = SignData(pinCodeBytes, dataBytes, dataBytes.Length, signature, ref signatureLength, ref deviceError);
            if (ret == 0)
            {
                return Convert.ToBase64String(signature, 0, signatureLength);
            }

            Log.Write($"SignData ErrorCode={ret}");
            return ErrorHandle.Convert2Msg(ret);
        }

        /// <summary>
        /// 檢查插卡
        /// </summary>
        public bool CheckCard(string Reader)
        {
            string msg = GetCardStatus(Reader);
            //有卡時為ATR長度，無卡時為空字串，其餘為錯誤訊息
            if (uint.TryParse(msg, out _))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 讀卡
        /// </summary>
        public string Read()
        {
            string ResultValue = string.Empty;
            string ReaderName = "";

            // On failure GetReaderName writes its error message into ReaderName, which then
            // becomes the result.
            if (!GetReaderName(ref ReaderName))
            {
                return ReaderName;
            }
            else
            {
                Card c = new Card
                {
                    ReaderName = ReaderName
                };
                // Wait blocks until GetCardData finishes on the thread pool; GetCardData changes c
                // in place and catches its own exceptions.
                Task t = Task.Run(() => GetCardData(c));
                t.Wait();
                // The fields are formatted only when UnitType is set; otherwise the result is
                // "-1".
                if (c.UnitType)
                {
                    ResultValue = string.Format("{0},{1},{2},{3},{4}", c.Name, c.CardStrDate, c.CardEndDate, c.ReaderName, c.CardSerialNumber);
                }
                else
                {
                    ResultValue = "-1";
                }
            }
            return ResultValue;
        }
    }
}
