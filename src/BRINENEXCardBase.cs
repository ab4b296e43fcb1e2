/*
 * A COM-visible base class that reaches the Windows smart card API and the card library's exports
 * through P/Invoke, and implements IObjectSafety so a host can query and set its safety options.
 * GetAllCertification reads the reader name and, if GetCardStatus reports a card, fetches the
 * signing certificate and email, classifies it from its subject and returns a '!'-separated
 * string. GetCardData applies a similar classification but fills a Card with name, serial and
 * validity dates. Failures come back as ErrorHandle.Convert2Msg text rather than exceptions,
 * except that GetCardData records them on the Card.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace PeldaLin
{
    /// <summary>
    /// ProgId, Guid and the AutoDual class interface expose this type and its public members to COM
    /// clients.
    /// </summary>
    [ProgId("PeldaLin")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("a7123723-0092-413c-8163-6c32ed467878")]
    [ComVisible(true)]
    public class BRINENEXCardBase : IObjectSafety
    {
        /// <summary>
        /// Matches the native reader-state layout that SCardGetStatusChange fills; rgbAtr is
        /// marshaled inline as a fixed 33-byte array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_READERSTATE
        {
            public String szReader;
            public IntPtr pvUserData;
            public SCARD_STATE dwCurrentState;
            public SCARD_STATE dwEventState;
            public UInt32 cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext", SetLastError = true)]
        internal static extern uint SCardEstablishContext(
                            uint dwScope,
                            IntPtr pvReserved1,
                            IntPtr pvReserved2,
                            out uint hContext);

        /// <summary>
        /// Without a CharSet the default ANSI setting binds the ANSI export, so the reported
        /// character count equals the byte count that callers allocate.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReaders", SetLastError = true)]
        internal static extern uint SCardListReaders(
                            uint hContext,
                            [MarshalAs(UnmanagedType.LPTStr)]string mszGroups,
                            byte[] cReaders,
                            out uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext", SetLastError = true)]
        internal static extern uint SCardReleaseContext(uint hContext);

        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChange", SetLastError = true)]
        internal static extern uint SCardGetStatusChange(
                            uint hContext,
                            uint dwTimeout,
                            ref SCARD_READERSTATE rgReaderStates,
                            int numReaders);

        /// <summary>
        /// The values are single bits, so the event state the API returns can combine several, for
        /// example CHANGED plus PRESENT gives 34.
        /// </summary>
        public enum SCARD_STATE
        {
            UNAWARE = 0,
            IGNORE = 1,
            CHANGED = 2,
            UNKNOWN = 4,
            UNAVAILABLE = 8,
            EMPTY = 16,
            PRESENT = 32,
            ATRMATCH = 64,
            EXCLUSIVE = 128,
            INUSE = 256,
            MUTE = 512,
            UNPOWERED = 1024

        }

        /// <summary>
        /// The card library exports use cdecl and return 0 on success; callers here pass the buffer
        /// size in the ref length and read the filled length back.
        /// </summary>
        [DllImport("HiSecure8.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetCardTokenSerial(byte[] tokenSerialNumber, ref int tokenSerialNumberLen);
        /// <summary>
        /// Fills a certificate buffer and an email buffer, each with its own in/out length.
        /// </summary>
        [DllImport("HiSecure8.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetICCardSignCertDERWithEmail(byte[] readname, ref int certLength, byte[] emailArray, ref int emailLength);
        [DllImport("HiSecure8.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint CheckPin(byte[] pin, ref long deviceError);
        [DllImport("HiSecure8.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint SignData(byte[] pin, byte[] data, int dataLength, byte[] signature, ref int signatureLength, ref long deviceError);
        /// <summary>
        /// The instance method GetReaderName(ref string) overloads this export and calls it.
        /// </summary>
        [DllImport("HiSecure8.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetReaderName(byte[] readname, ref int readnameLength);
        [DllImport("HiSecure8.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetICCardSignCertDER(byte[] cert, ref int certLength);
        /// <summary>
        /// 取得所有憑證型態
        /// </summary>
        public string GetAllCertification()
        {
            #region 取得卡機名稱
            string readerName;
            // The name buffer is 65 bytes, and the returned nLength limits what is decoded.
            byte[] nameArray = new byte[65];
            int nLength = 65;
            uint result = GetReaderName(nameArray, ref nLength);
            if (result == 0)
            {
                readerName = Encoding.UTF8.GetString(nameArray, 0, nLength);
            }
            else
            {
                return ErrorHandle.Convert2Msg(result);
            }
            #endregion

            StringBuilder msg = new StringBuilder();
            int certLength = 4096;
            byte[] certBytes = new byte[certLength];

            // Only a numeric ATR length counts as a card present, so an empty string or error text
            // both give the no-certificate message, for example "沒有憑證!R1$".
            if (!uint.TryParse(GetCardStatus(readerName), out _))
            {
                return "沒有憑證!" + readerName + "$";
            }

            int emailLength = 256;
            byte[] emailBytes = new byte[emailLength];
            // certLength and emailLength go in as 4096 and 256 and come back as the filled sizes.
            result = GetICCardSignCertDERWithEmail(certBytes, ref certLength, emailBytes, ref emailLength);
            if(result != 0)
            {
                return ErrorHandle.Convert2Msg(result);
            }
            // Copies only the filled bytes, so X509Certificate2 gets exactly the DER certificate
            // and no trailing buffer bytes.
            byte[] certDer = new byte[certLength];
            Array.Copy(certBytes, certDer, certLength);
            using (X509Certificate2 x509Cert = new X509Certificate2(certDer))
            {
                string email = "";
                // These patterns hold no metacharacters, so each match is a plain substring test
                // on the subject.
                Regex cnRegex = new Regex("CN");
                Regex ouRegex = new Regex("OU");
                Match cnMatch = cnRegex.Match(x509Cert.Subject);
                Match ouMatch = ouRegex.Match(x509Cert.Subject);
                // A subject with CN, or one without OU, counts as personal and carries the email;
                // only OU without CN counts as a unit, so "OU=Dept, O=Org" is a unit and "CN=Name,
                // OU=Dept" is personal.
                if (cnMatch.Success || !ouMatch.Success)
                {
                    email = Encoding.UTF8.GetString(emailBytes, 0, emailLength);
                    msg.Append("個人憑證!");
                }
                else
                {
                    msg.Append("單位憑證!");
                }
                // The result layout is label!reader!base64!email, and the Base64 text may hold
                // line breaks but never '!', so callers can split on '!'.
                msg.Append(readerName).Append("!");
                msg.Append(Convert.ToBase64String(certDer, Base64FormattingOptions.InsertLineBreaks)).Append("!");
                msg.Append(email);

            }
            return msg.ToString();
        }

        /// <summary>
        /// 取得讀卡機名稱
        /// </summary>
        public bool GetReaderName(ref string readerName)
        {
            // On success the name goes out through the ref parameter; on failure the same
            // parameter carries the error message.
            byte[] nameArray = new byte[65];
            int nLength = 65;
            uint result = GetReaderName(nameArray, ref nLength);
            if (result == 0)
            {
                readerName = Encoding.UTF8.GetString(nameArray, 0, nLength);
                return true;
            }
            else
            {
                readerName = ErrorHandle.Convert2Msg(result);
            }
            return false;
        }

        public string GetCardStatus(string readerName)
        {
            string[] szReaders;
            uint nRetCode;
            uint hContext = 0;
            nRetCode = SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (nRetCode == 0)
            {
                uint pcchReaders = 0;
                nRetCode = SCardListReaders(hContext, null, null, out pcchReaders);
                if (nRetCode == 0)
                {
                    byte[] pbReaders = new byte[pcchReaders];
                    nRetCode = SCardListReaders(hContext, null, pbReaders, out pcchReaders);
                    if (nRetCode == 0)
                    {
                        szReaders = Encoding.UTF8.GetString(pbReaders).Split(
                            new Char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                        // When exactly one reader is attached, that reader is queried whatever
                        // name was passed in; otherwise the caller's name is used as given.
                        if (szReaders.Length == 1)
                        {
                            readerName = szReaders[0];
                        }
                        SCARD_READERSTATE ReaderState = new SCARD_READERSTATE
                        {
                            szReader = readerName,
                            pvUserData = IntPtr.Zero,
                            dwCurrentState = SCARD_STATE.EMPTY, //在驅動程式偵測出狀態改變前，應用程式對於讀卡機的目前狀態。
                            dwEventState = SCARD_STATE.UNAWARE, //應用程式所得到的讀卡機狀態。
                            cbAtr = 0,
                            rgbAtr = null
                        };
                        uint dwTimeout = 0; //SCardGetStatusChange函數的等待逾時時間，以毫秒為單位。
                        // One reader state is passed in, and on return cbAtr holds the ATR length.
                        nRetCode = SCardGetStatusChange(hContext, dwTimeout, ref ReaderState, 1);
                        // The context is released before the result is checked, since only the
                        // returned struct is read after this point.
                        SCardReleaseContext(hContext);
                        if (nRetCode == 0)
                        {
                            if (ReaderState.cbAtr == 0)
                            {
                                return "";
                            }
                            // Returns the ATR length as text, such as "20", which CheckCard and
                            // GetAllCertification treat as a card being present.
                            return ReaderState.cbAtr.ToString();
                        }
                        return ErrorHandle.Convert2Msg(nRetCode);
                    }
                    SCardReleaseContext(hContext);
                    return ErrorHandle.Convert2Msg(nRetCode);
                }
                SCardReleaseContext(hContext);
                return ErrorHandle.Convert2Msg(nRetCode);
            }
            return ErrorHandle.Convert2Msg(nRetCode);
        }

        /// <summary>
        /// 取得卡片資料
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public Card GetCardData(Card card)
        {
            // An empty reader name leaves the card unchanged and returns it as passed.
            if (!string.IsNullOrEmpty(card.ReaderName))
            {
                try
                {
                    int certLength = 4096;
                    byte[] certBytes = new byte[certLength];
                    uint result = GetICCardSignCertDER(certBytes, ref certLength);
                    if (result == 0)
                    {
                        byte[] certDer = new byte[certLength];
                        Array.Copy(certBytes, certDer, certLength);

                        using (X509Certificate2 x509Cert = new X509Certificate2(certDer))
                        {
                            // The same personal/unit rule as GetAllCertification, but it matches
                            // "CN=" and "OU=" with the equals sign.
                            bool unitType = !x509Cert.Subject.Contains("CN=") && x509Cert.Subject.Contains("OU=");

                            // Each comma-separated part is checked in order, and the last matching
                            // OU= (unit) or O= (personal) part sets Name; other parts rewrite the
                            // current Name, so "OU=Sales, O=Org" gives a unit Name of "Sales".
                            string[] subName = x509Cert.Subject.Split(',');
                            foreach (var item in subName)
                            {
                                if (unitType)
                                {
                                    card.SetName(item.Trim().Contains("OU=") ? item.Trim().Replace("OU=", "") : card.Name);
                                }
                                else
                                {
                                    card.SetName(item.Trim().Contains("O=") ? item.Trim().Replace("O=", "") : card.Name);
                                }
                            }
                            card.SetUnitType(unitType);
                            card.SetCardSerialNumber(x509Cert.SerialNumber);
                            // NotBefore and NotAfter are local times, formatted here as yyyy/MM/dd
                            // HH:mm:ss.
                            card.SetCardStrDate(x509Cert.NotBefore.ToString("yyyy/MM/dd HH:mm:ss"));
                            card.SetCardEndDate(x509Cert.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                    }
                    else
                    {
                        card.ErrorMsg = ErrorHandle.Convert2Msg(result);
                    }
                }
                catch (Exception ex)
                {
                    // Library and certificate-parsing exceptions are logged and stored on the card
                    // rather than rethrown, so the waiting task in Read completes normally.
                    Log.WriteException(ex);
                    card.ErrorMsg = "卡片讀取失敗：" + ex.Message;
                }
            }
            return card;
        }

        /// <summary>
        /// Holds the enabled bits last set through SetInterfaceSafetyOptions; it starts at zero.
        /// </summary>
        private int enabledSafetyOptions; //瀏覽器設定的安全選項

        /// <summary>
        /// riid is ignored, so the same options are reported for every interface.
        /// </summary>
        public void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = 1;  //INTERFACESAFE_FOR_UNTRUSTED_CALLER只提供給COM呼叫端調用
            pdwEnabledOptions = enabledSafetyOptions;
        }

        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
            // Any mask bit other than 1 raises E_FAIL before the state changes.
            if ((dwOptionsSetMask & ~1) != 0)
            {
                Marshal.ThrowExceptionForHR(unchecked((int)0x80004005)); //E_FAIL：不支援的選項
            }
            // Only the masked bits change: they are cleared, then copied from dwEnabledOptions;
            // from 0, mask 1 with enabled 1 gives 1, and mask 1 with enabled 0 then gives 0.
            enabledSafetyOptions = (enabledSafetyOptions & ~dwOptionsSetMask) | (dwEnabledOptions & dwOptionsSetMask);
        }


    }
}
