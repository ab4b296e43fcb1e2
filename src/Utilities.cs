/*
 * Turns numeric error codes from a card and crypto library into user-facing messages, writes
 * timestamped text and exception details to daily log files, and declares a COM interface, a
 * card-data holder and an enum of named codes. Convert2Msg rebuilds two name-to-value tables
 * through Init on each call and searches them for a name. If no name is found it falls back to a
 * generic message, tagged with a member of ErrorTable when one has the same value. ErrorTable
 * repeats the base table's values so that fallback can add a name. Log keeps no state and swallows
 * its own failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldaLin
{
    /// <summary>
    /// Every member that does work is static, so callers use ErrorHandle.Convert2Msg without
    /// creating an instance.
    /// </summary>
    public class ErrorHandle
    {        
        public ErrorHandle()
        {
        }

        /// <summary>
        /// Fills two empty dictionaries supplied by the caller. Dictionary.Add throws on a
        /// duplicate key, so each pair of dictionaries can pass through here only once and names
        /// must stay unique. The first table holds base codes and exact codes; the second holds
        /// PKCS#11-style result values that Convert2Msg looks for as offsets above a base.
        /// </summary>
        private static void Init(Dictionary<string, long> dicErrorTable, Dictionary<string, long> dicPKCS11ErrorTable)
        {
            dicErrorTable.Add("OK", 0);
            dicErrorTable.Add("BASIC_ERRORS", 3657433088);
            dicErrorTable.Add("BASIC_ARGUMENTS_BAD", 3657433095);
            dicErrorTable.Add("BASIC_PIN_INCORRECT", 3657433248);
            dicErrorTable.Add("BASIC_USER_ALREADY_LOGGED_IN", 3657433344);
            dicErrorTable.Add("BASIC_USER_NOT_LOGGED_IN", 3657433345);
            dicErrorTable.Add("BASIC_BUFFER_TOO_SMALL", 3657433424);
            dicErrorTable.Add("BASIC_MODULE_NOT_LOADED", 3657433488);
            dicErrorTable.Add("BASIC_LOAD_MODULE_FAIL", 3657437184);
            dicErrorTable.Add("BASIC_MALLOC_ERROR", 3657437185);
            dicErrorTable.Add("BASIC_OBJECT_NOT_FOUND", 3657437186);
            dicErrorTable.Add("BASIC_INDEX_ERROR", 3657437187);
            dicErrorTable.Add("BASIC_CONVERT_ERROR", 3657437188);
            dicErrorTable.Add("BASIC_SLOTID_ERROR", 3657437189);
            dicErrorTable.Add("BASIC_LIBINFO_ERROR", 3657437190);
            dicErrorTable.Add("BASIC_SLOTINFO_ERROR", 3657437191);
            dicErrorTable.Add("ADVANCE_ERRORS", 3724541952);
            dicErrorTable.Add("ADVANCE_DELETECERT_ERROR", 3724546049);
            dicErrorTable.Add("ADVANCE_STORECERT_ERROR", 3724546050);
            dicErrorTable.Add("OCSP_ERRORS", 3707764736);
            dicErrorTable.Add("OCSP_CANT_CONNECT_TO_DESTINATION", 3707764737);
            dicErrorTable.Add("OCSP_NO_OCSP_URL", 3707764738);
            dicErrorTable.Add("OCSP_PARSE_URL_FAIL", 3707764739);
            dicErrorTable.Add("OCSP_NOUNCE_COMPARE_FAIL", 3707764740);
            dicErrorTable.Add("OCSP_BASIC_VERIFY_FAIL", 3707764741);
            dicErrorTable.Add("OCSP_CANT_FIND_BASIC_RESPONSE", 3707764742);
            dicErrorTable.Add("OCSP_RESPONSE_FAIL", 3707764743);
            dicErrorTable.Add("OCSP_CERTSTATUS_UNKNOWN", 3707764744);
            dicErrorTable.Add("CERT_ERRORS", 3690987520);
            dicErrorTable.Add("CERT_SIGNATURE_INVALID", 3690987712);
            dicErrorTable.Add("CERT_PARSE_ERROR", 3690991617);
            dicErrorTable.Add("CERT_NO_SUCH_EXTENSION", 3690991618);
            dicErrorTable.Add("CERT_INDEX_ERROR", 3690991619);
            dicErrorTable.Add("CERT_DATA_TYPE_INVALID", 3690991620);
            dicErrorTable.Add("CERT_TO_TEXT_ERROR", 3690991621);
            dicErrorTable.Add("CERT_TO_OBJ_ERROR", 3690991622);
            dicErrorTable.Add("CERT_STACK_ERROR", 3690991623);
            dicErrorTable.Add("CERT_REVOKED", 3690991624);
            dicErrorTable.Add("CRL_ERRORS", 3741319168);
            dicErrorTable.Add("CRL_PARSE_ERROR", 3741323265);
            dicErrorTable.Add("CRL_VERIFY_FAIL", 3741323269);
            dicErrorTable.Add("CRL_NO_SUCH_EXTENSION", 3741323266);
            dicErrorTable.Add("CRL_INDEX_ERROR", 3741323267);
            dicErrorTable.Add("CRYPTO_ERRORS", 3674210304);
            dicErrorTable.Add("CRYPTO_CANT_DECRYPT", 3674214401);
            dicErrorTable.Add("CRYPTO_IV_LENGTH_ERROR", 3674214402);
            dicErrorTable.Add("CRYPTO_LOAD_DLL_FAIL", 3674214403);
            dicErrorTable.Add("CRYPTO_CANT_FIND_READER", 3674214404);
            dicErrorTable.Add("CRYPTO_CANT_ENCRYPT", 3674214405);
            dicErrorTable.Add("CRYPTO_DIGEST_ERROR", 3674214406);
            dicErrorTable.Add("CRYPTO_SIGN_ERROR", 3674214407);
            dicErrorTable.Add("CRYPTO_VERIFY_ERROR", 3674214408);
            dicErrorTable.Add("CRYPTO_ENCRYPT_ERROR", 3674214409);
            dicErrorTable.Add("CRYPTO_DECRYPT_ERROR", 3674214410);
            dicErrorTable.Add("CRYPTO_FILE_NOT_FOUND", 3674214411);
            dicErrorTable.Add("CRYPTO_PKCS7_TYPE_ERROR", 3674275841);
            dicErrorTable.Add("CRYPTO_PKCS7_GET_SIGNER", 3674275842);
            dicErrorTable.Add("CRYPTO_PKCS7_SIGN_ERROR", 3674275843);
            dicErrorTable.Add("CRYPTO_PKCS7_VERIFY_FAIL", 3674275844);
            dicErrorTable.Add("CRYPTO_PKCS7_ENCRYPT_ERROR", 3674275845);
            dicErrorTable.Add("CRYPTO_PKCS7_DECRYPT_FAIL", 3674275846);
            dicErrorTable.Add("CRYPTO_PKCS8_UNEXTRACTABLE", 3674275847);
            dicErrorTable.Add("CRYPTO_PKCS10_DN_ERROR", 3674275848);
            dicErrorTable.Add("CRYPTO_PKCS10_SIGN_ERROR", 3674275849);
            dicErrorTable.Add("CRYPTO_PKCS10_B64_ERROR", 3674275850);
            dicErrorTable.Add("CRYPTO_PKCS12_PARSE_ERROR", 3674275851);
            dicErrorTable.Add("CRYPTO_PKCS7_B64_ERROR", 3674275852);
            // A value here is matched against code minus base. CKR_OK at 0 is never reached,
            // because a zero remainder takes the base table's key instead.
            dicPKCS11ErrorTable.Add("CKR_OK", 0);
            dicPKCS11ErrorTable.Add("CKR_CANCEL", 1);
            dicPKCS11ErrorTable.Add("CKR_HOST_MEMORY", 2);
            dicPKCS11ErrorTable.Add("CKR_SLOT_ID_INVALID", 3);
            dicPKCS11ErrorTable.Add("CKR_GENERAL_ERROR", 5);
            dicPKCS11ErrorTable.Add("CKR_FUNCTION_FAILED", 6);
            dicPKCS11ErrorTable.Add("CKR_ARGUMENTS_BAD", 7);
            dicPKCS11ErrorTable.Add("CKR_NO_EVENT", 8);
            dicPKCS11ErrorTable.Add("CKR_NEED_TO_CREATE_THREADS", 9);
            dicPKCS11ErrorTable.Add("CKR_CANT_LOCK", 10);
            dicPKCS11ErrorTable.Add("CKR_ATTRIBUTE_READ_ONLY", 16);
            dicPKCS11ErrorTable.Add("CKR_ATTRIBUTE_SENSITIVE", 17);
            dicPKCS11ErrorTable.Add("CKR_ATTRIBUTE_TYPE_INVALID", 18);
            dicPKCS11ErrorTable.Add("CKR_ATTRIBUTE_VALUE_INVALID", 19);
            dicPKCS11ErrorTable.Add("CKR_DATA_INVALID", 32);
            dicPKCS11ErrorTable.Add("CKR_DATA_LEN_RANGE", 33);
            dicPKCS11ErrorTable.Add("CKR_DEVICE_ERROR", 48);
            dicPKCS11ErrorTable.Add("CKR_DEVICE_MEMORY", 49);
            dicPKCS11ErrorTable.Add("CKR_DEVICE_REMOVED", 50);
            dicPKCS11ErrorTable.Add("CKR_ENCRYPTED_DATA_INVALID", 64);
            dicPKCS11ErrorTable.Add("CKR_ENCRYPTED_DATA_LEN_RANGE", 65);
            dicPKCS11ErrorTable.Add("CKR_FUNCTION_CANCELED", 80);
            dicPKCS11ErrorTable.Add("CKR_FUNCTION_NOT_PARALLEL", 81);
            dicPKCS11ErrorTable.Add("CKR_FUNCTION_NOT_SUPPORTED", 84);
            dicPKCS11ErrorTable.Add("CKR_KEY_HANDLE_INVALID", 96);
            dicPKCS11ErrorTable.Add("CKR_KEY_SIZE_RANGE", 98);
            dicPKCS11ErrorTable.Add("CKR_KEY_TYPE_INCONSISTENT", 99);
            dicPKCS11ErrorTable.Add("CKR_KEY_NOT_NEEDED", 100);
            dicPKCS11ErrorTable.Add("CKR_KEY_CHANGED", 101);
            dicPKCS11ErrorTable.Add("CKR_KEY_NEEDED", 102);
            dicPKCS11ErrorTable.Add("CKR_KEY_INDIGESTIBLE", 103);
            dicPKCS11ErrorTable.Add("CKR_KEY_FUNCTION_NOT_PERMITTED", 104);
            dicPKCS11ErrorTable.Add("CKR_KEY_NOT_WRAPPABLE", 105);
            dicPKCS11ErrorTable.Add("CKR_KEY_UNEXTRACTABLE", 106);
            dicPKCS11ErrorTable.Add("CKR_MECHANISM_INVALID", 112);
            dicPKCS11ErrorTable.Add("CKR_MECHANISM_PARAM_INVALID", 113);
            dicPKCS11ErrorTable.Add("CKR_OBJECT_HANDLE_INVALID", 130);
            dicPKCS11ErrorTable.Add("CKR_OPERATION_ACTIVE", 144);
            dicPKCS11ErrorTable.Add("CKR_OPERATION_NOT_INITIALIZED", 145);
            dicPKCS11ErrorTable.Add("CKR_PIN_INCORRECT", 160);
            dicPKCS11ErrorTable.Add("CKR_PIN_INVALID", 161);
            dicPKCS11ErrorTable.Add("CKR_PIN_LEN_RANGE", 162);
            dicPKCS11ErrorTable.Add("CKR_PIN_EXPIRED", 163);
            dicPKCS11ErrorTable.Add("CKR_PIN_LOCKED", 164);
            dicPKCS11ErrorTable.Add("CKR_SESSION_CLOSED", 176);
            dicPKCS11ErrorTable.Add("CKR_SESSION_COUNT", 177);
            dicPKCS11ErrorTable.Add("CKR_SESSION_HANDLE_INVALID", 179);
            dicPKCS11ErrorTable.Add("CKR_SESSION_PARALLEL_NOT_SUPPORTED", 180);
            dicPKCS11ErrorTable.Add("CKR_SESSION_READ_ONLY", 181);
            dicPKCS11ErrorTable.Add("CKR_SESSION_EXISTS", 182);
            dicPKCS11ErrorTable.Add("CKR_SESSION_READ_ONLY_EXISTS", 183);
            dicPKCS11ErrorTable.Add("CKR_SESSION_READ_WRITE_SO_EXISTS", 184);
            dicPKCS11ErrorTable.Add("CKR_SIGNATURE_INVALID", 192);
            dicPKCS11ErrorTable.Add("CKR_SIGNATURE_LEN_RANGE", 193);
            dicPKCS11ErrorTable.Add("CKR_TEMPLATE_INCOMPLETE", 208);
            dicPKCS11ErrorTable.Add("CKR_TEMPLATE_INCONSISTENT", 209);
            dicPKCS11ErrorTable.Add("CKR_TOKEN_NOT_PRESENT", 224);
            dicPKCS11ErrorTable.Add("CKR_TOKEN_NOT_RECOGNIZED", 225);
            dicPKCS11ErrorTable.Add("CKR_TOKEN_WRITE_PROTECTED", 226);
            dicPKCS11ErrorTable.Add("CKR_UNWRAPPING_KEY_HANDLE_INVALID", 240);
            dicPKCS11ErrorTable.Add("CKR_UNWRAPPING_KEY_SIZE_RANGE", 241);
            dicPKCS11ErrorTable.Add("CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT", 242);
            dicPKCS11ErrorTable.Add("CKR_USER_ALREADY_LOGGED_IN", 256);
            dicPKCS11ErrorTable.Add("CKR_USER_NOT_LOGGED_IN", 257);
            dicPKCS11ErrorTable.Add("CKR_USER_PIN_NOT_INITIALIZED", 258);
            dicPKCS11ErrorTable.Add("CKR_USER_TYPE_INVALID", 259);
            dicPKCS11ErrorTable.Add("CKR_USER_ANOTHER_ALREADY_LOGGED_IN", 260);
            dicPKCS11ErrorTable.Add("CKR_USER_TOO_MANY_TYPES", 261);
            dicPKCS11ErrorTable.Add("CKR_WRAPPED_KEY_INVALID", 272);
            dicPKCS11ErrorTable.Add("CKR_WRAPPED_KEY_LEN_RANGE", 274);
            dicPKCS11ErrorTable.Add("CKR_WRAPPING_KEY_HANDLE_INVALID", 275);
            dicPKCS11ErrorTable.Add("CKR_WRAPPING_KEY_SIZE_RANGE", 276);
            dicPKCS11ErrorTable.Add("CKR_WRAPPING_KEY_TYPE_INCONSISTENT", 277);
            dicPKCS11ErrorTable.Add("CKR_RANDOM_SEED_NOT_SUPPORTED", 288);
            dicPKCS11ErrorTable.Add("CKR_RANDOM_NO_RNG", 289);
            dicPKCS11ErrorTable.Add("CKR_DOMAIN_PARAMS_INVALID", 304);
            dicPKCS11ErrorTable.Add("CKR_BUFFER_TOO_SMALL", 336);
            dicPKCS11ErrorTable.Add("CKR_SAVED_STATE_INVALID", 352);
            dicPKCS11ErrorTable.Add("CKR_INFORMATION_SENSITIVE", 368);
            dicPKCS11ErrorTable.Add("CKR_STATE_UNSAVEABLE", 384);
            dicPKCS11ErrorTable.Add("CKR_CRYPTOKI_NOT_INITIALIZED", 400);
            dicPKCS11ErrorTable.Add("CKR_CRYPTOKI_ALREADY_INITIALIZED", 401);
            dicPKCS11ErrorTable.Add("CKR_MUTEX_BAD", 416);
            dicPKCS11ErrorTable.Add("CKR_MUTEX_NOT_LOCKED", 417);
            dicPKCS11ErrorTable.Add("CKR_NEW_PIN_MODE", 432);
            dicPKCS11ErrorTable.Add("CKR_NEXT_OTP", 433);
            dicPKCS11ErrorTable.Add("CKR_FUNCTION_REJECTED", 512);
            // 2147483648 is above int.MaxValue, which is one reason both tables hold long values.
            dicPKCS11ErrorTable.Add("CKR_VENDOR_DEFINED", 2147483648);
            dicPKCS11ErrorTable.Add("CKR_CARD", 29441);
        }

        /// <summary>
        /// Gets the message in two stages. It first walks the base table and, for each base, names
        /// either the base itself (exact match) or the PKCS#11 entry equal to code minus base; the
        /// first name with a switch case wins. If nothing matched it builds a generic message, plus
        /// an ErrorTable name when one fits. The result is empty only for errorCode 0: the OK base
        /// gives the key OK, which has no case, every other remainder is negative, and the fallback
        /// is skipped.
        /// </summary>
        public static string Convert2Msg(uint errorCode)
        {
            string sResult = "";            
            // Both tables are local and rebuilt on every call, so calls share no state, and a
            // change to Init takes effect on the next call.
            Dictionary<string, long> dicErrorTable = new Dictionary<string, long>();
            Dictionary<string, long> dicPKCS11ErrorTable = new Dictionary<string, long>();
            Init(dicErrorTable, dicPKCS11ErrorTable);

            // Example: 3657433248 gets no name under OK, since the remainder is the code itself.
            // Under BASIC_ERRORS (3657433088) the remainder is 160, which finds CKR_PIN_INCORRECT,
            // so the PIN-incorrect text is returned without reaching BASIC_PIN_INCORRECT.
            foreach (var pair in dicErrorTable)
            {
                // The uint operand is widened to long, so a base larger than the code gives a
                // negative remainder instead of wrapping. No PKCS#11 value is negative, so such
                // bases never match.
                long remainder = errorCode - pair.Value;
                // A remainder of 0 means the code is this base itself, so its own name is used,
                // as the CERT cases need. Otherwise FirstOrDefault on an empty result gives a
                // default KeyValuePair whose Key is null, so null means the remainder is not a
                // PKCS#11 code. If two entries shared a value, the first one enumerated would win.
                string sKey = remainder == 0 ? pair.Key : dicPKCS11ErrorTable.Where(x => x.Value == remainder).FirstOrDefault().Key;
                if (sKey != null)
                {
                    // A case names a key of the PKCS#11 table, or of the base table for an exact
                    // base code. A found key without a case, such as OK, leaves sResult empty, and
                    // the loop tries the next base.
                    switch (sKey)
                    {
                        // The three CKR_PIN_* cases are reached through a PKCS#11 offset above
                        // some base, including the OK base when the raw code is 160, 161 or 162.
                        case "CKR_PIN_LEN_RANGE":
                            sResult = "PIN碼長度錯誤，應為6碼(CKR_PIN_LEN_RANGE)";
                            break;
                        case "CKR_PIN_INCORRECT":
                            sResult = "PIN密碼錯誤(CKR_PIN_INCORRECT)";
                            break;
                        case "CKR_PIN_INVALID":
                            sResult = "PIN碼中不可含非數字(CKR_PIN_INVALID)";
                            break;
                        // The CERT_* cases are base-table keys, so they are reached only through
                        // an exact match (remainder 0). Example: 3690987712 under CERT_ERRORS
                        // leaves 192 (CKR_SIGNATURE_INVALID, no case), so the loop goes on until
                        // CERT_SIGNATURE_INVALID matches exactly.
                        case "CERT_ERRORS":
                            sResult = "憑證錯誤(CERT_ERRORS)";
                            break;
                        case "CERT_SIGNATURE_INVALID":
                            sResult = "非法簽章(CERT_SIGNATURE_INVALID)";
                            break;
                        case "CERT_PARSE_ERROR":
                            sResult = "憑證轉換錯誤(CERT_PARSE_ERROR)";
                            break;
                        case "CERT_NO_SUCH_EXTENSION":
                            sResult = "無此延伸資訊(CERT_NO_SUCH_EXTENSION)";
                            break;
                        case "CERT_INDEX_ERROR":
                            sResult = "(CERT_INDEX_ERROR)";
                            break;
                        case "CERT_DATA_TYPE_INVALID":
                            sResult = "(CERT_DATA_TYPE_INVALID)";
                            break;
                        case "CERT_TO_TEXT_ERROR":
                            sResult = "(CERT_TO_TEXT_ERROR)";
                            break;
                        case "CERT_TO_OBJ_ERROR":
                            sResult = "(CERT_TO_OBJ_ERROR)";
                            break;
                        case "CERT_STACK_ERROR":
                            sResult = "(CERT_STACK_ERROR)";
                            break;
                        case "CERT_REVOKED":
                            sResult = "(CERT_REVOKED)";
                            break;
                        // Reached for the raw code 29441 under the OK base, or for any base plus
                        // 29441.
                        case "CKR_CARD":
                            sResult = "卡片讀取錯誤";
                            break;
                    }
                }
                // The first base that yields text ends the search, so the order of entries in Init
                // decides which text wins when several bases fit.
                if (sResult.Length > 0)
                    break;
            }

            // Reached only when no switch case fired. Zero is excluded, so an OK code still
            // returns an empty string.
            if (errorCode > 0 && sResult.Length == 0)
            {
                //卡片讀取失敗，請確認已插入卡片
                if (errorCode == 4294967295)
                {
                    // 4294967295 is uint.MaxValue, the largest value the parameter can carry, and
                    // it gets its own fixed text without the code number.
                    sResult = "卡片讀取失敗，請確認已插入卡片";
                }
                else
                {
                    // Example: 3657433088 matches BASIC_ERRORS exactly, but that key has no case.
                    // It ends here as the generic text with that number, followed by
                    // "(BASIC_ERRORS)".
                    sResult = string.Format("作業錯誤，請重新操作或洽管理員。Error Code：{0}", errorCode);
                    // Enum.GetValues enumerates every member. The cast to long compares against
                    // the widened uint, and FirstOrDefault yields default(ErrorTable), which is OK
                    // (0), when no member has the value.
                    ErrorTable oErrorTable = Enum.GetValues(typeof(ErrorTable))
                  .OfType<ErrorTable>()
                  .Where(x => (long)x == errorCode)
                  .FirstOrDefault();

                    // Because OK is also the no-match default, an unmatched code keeps the generic
                    // text with no name added. Code 0 never gets here because of the guard above.
                    if (oErrorTable != ErrorTable.OK)
                    {
                        // This appends the name of the matched member, as the cases above do.
                        sResult += "(" + oErrorTable + ")";
                    }
                }
            }
            // The text combines Chinese wording with the English constant name, so callers can
            // show it directly or search logs by name.
            return sResult;
        }
    }

    /// <summary>
    /// File logging helpers. Each call opens, appends to and closes the day's file, and nothing is
    /// kept open between calls.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Writes an exception's message, first inner message and stack trace as one log entry.
        /// </summary>
        public static void WriteException(Exception ex)
        {
            Write(GetExceptionMsg(ex));
        }

        /// <summary>
        /// Appends msg as one entry under a Log folder in the current working directory, creating
        /// that folder on first use. Where the file lands therefore depends on the process's
        /// working directory at the time of the call.
        /// </summary>
        public static void Write(string msg)
        {
            // Any failure, such as a missing write permission or a null msg failing at Trim, is
            // swallowed. Logging never throws to the caller, and a failed entry is lost without
            // notice.
            try
            {
                string sLog = Path.Combine(Directory.GetCurrentDirectory(), "Log");
                if (!Directory.Exists(sLog))
                {
                    Directory.CreateDirectory(sLog);
                }
                // The date stamp names the file, so entries roll over into a new file per calendar
                // day in local time.
                string sToday = DateTime.Now.ToString("yyyyMMdd");
                string sCheckLog = string.Format(@"{0}\{1}.log", sLog, sToday);

                // "HH" is the 24-hour hour.
                string sNowTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                // Each entry is a bracketed timestamp line followed by the trimmed message.
                string sTmpMsg = string.Format("[{0}]{1}{2}", sNowTime, Environment.NewLine, msg.Trim());
                // The true argument opens in append mode, creating the file if needed. The using
                // block flushes and closes it, so the next call can reopen it.
                using (StreamWriter sw = new StreamWriter(sCheckLog, true, Encoding.UTF8))
                {
                    // The blank lines written before and after separate one entry from the next in
                    // the file.
                    sw.WriteLine("");
                    sw.WriteLine(sTmpMsg);
                    sw.WriteLine("");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Concatenates the message, then the direct inner exception's message, then the stack
        /// trace, with no separators between them. Deeper inner exceptions are not read.
        /// </summary>
        public static string GetExceptionMsg(Exception ex)
        {
            string sMsg = "";
            try
            {
                sMsg = ex.Message;
                // Only one level of InnerException is followed here.
                if (ex.InnerException != null)
                {
                    sMsg += ex.InnerException.Message;
                }
                // StackTrace is null for an exception that was never thrown, and concatenating
                // null adds nothing. A null ex fails at the first read, is swallowed, and leaves
                // an empty string.
                sMsg += ex.StackTrace;
            }
            catch
            {
            }
            return sMsg;
        }
    }

    /// <summary>
    /// A COM interface derived from IUnknown under a fixed GUID. A class implementing it can be
    /// queried through COM by that interface ID.
    /// </summary>
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// With InterfaceIsIUnknown the declaration order sets the vtable slots, so reordering or
        /// inserting methods changes the binary layout COM callers expect.
        /// </summary>
        void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions);
    }

    /// <summary>
    /// 讀卡資訊
    /// </summary>
    public class Card
    {
        /// <summary>
        /// ErrorMsg and ReaderName have public setters. The other properties can be changed from
        /// outside only through the Set methods below.
        /// </summary>
        public string ErrorMsg { get; set; }

        public string ReaderName { get; set; }

        /// <summary>
        /// 卡號
        /// </summary>
        public string CardSerialNumber { get; private set; }

        /// <summary>
        /// 單位/個人
        /// </summary>
        public bool UnitType { get; private set; }

        /// <summary>
        /// 姓名
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 憑證起始日期
        /// </summary>
        public string CardStrDate { get; private set; }

        /// <summary>
        /// 憑證到期日期
        /// </summary>
        public string CardEndDate { get; private set; }

        /// <summary>
        /// These setters store the value as given without checks. Dates stay strings, so no parsing
        /// or format rule is applied here.
        /// </summary>
        public void SetName(string name)
        {
            this.Name = name;
        }

        public void SetCardSerialNumber(string cardSerialNumber)
        {
            this.CardSerialNumber = cardSerialNumber;
        }

        public void SetUnitType(bool unitType)
        {
            this.UnitType = unitType;
        }

        public void SetCardStrDate(string cardStrDate)
        {
            this.CardStrDate = cardStrDate;
        }

        public void SetCardEndDate(string cardEndDate)
        {
            this.CardEndDate = cardEndDate;
        }
    }

    /// <summary>
    /// The long underlying type lets members hold values above int.MaxValue. Convert2Msg uses this
    /// enum only in its fallback, matching the exact value to pick the name it appends.
    /// </summary>
    public enum ErrorTable : long
    {
        OK = 0,
        /// <summary>
        /// These values repeat the base table in Init, so a change to one should be made in the
        /// other for names and messages to agree.
        /// </summary>
        BASIC_ERRORS =                  3657433088,
        BASIC_ARGUMENTS_BAD =           3657433095,
        BASIC_PIN_INCORRECT =           3657433248,
        BASIC_USER_ALREADY_LOGGED_IN =  3657433344,
        BASIC_USER_NOT_LOGGED_IN =      3657433345,
        BASIC_BUFFER_TOO_SMALL =        3657433424,
        BASIC_MODULE_NOT_LOADED =       3657433488,
        BASIC_LOAD_MODULE_FAIL =        3657437184,
        BASIC_MALLOC_ERROR =            3657437185,
        BASIC_OBJECT_NOT_FOUND =        3657437186,
        BASIC_INDEX_ERROR =             3657437187,
        BASIC_CONVERT_ERROR =           3657437188,
        BASIC_SLOTID_ERROR =            3657437189,
        BASIC_LIBINFO_ERROR =           3657437190,
        BASIC_SLOTINFO_ERROR =          3657437191,
        /// <summary>
        /// BUFFER_TOO_SMALL has no entry in Init's tables, so the search loop never names it. Only
        /// the enum fallback can add its name to the generic message.
        /// </summary>
        BUFFER_TOO_SMALL =              3657498625,
        ADVANCE_ERRORS =                3724541952,
        ADVANCE_DELETECERT_ERROR =      3724546049,
        ADVANCE_STORECERT_ERROR =       3724546050,
        OCSP_ERRORS =                   3707764736,
        OCSP_CANT_CONNECT_TO_DESTINATION =    3707764737,
        OCSP_NO_OCSP_URL =                    3707764738,
        OCSP_PARSE_URL_FAIL =                 3707764739,
        OCSP_NOUNCE_COMPARE_FAIL =            3707764740,
        OCSP_BASIC_VERIFY_FAIL =              3707764741,
        OCSP_CANT_FIND_BASIC_RESPONSE =       3707764742,
        OCSP_RESPONSE_FAIL =                  3707764743,
        OCSP_CERTSTATUS_UNKNOWN =             3707764744,
        CERT_ERRORS =                   3690987520,
        CERT_SIGNATURE_INVALID =        3690987712,
        CERT_PARSE_ERROR =              3690991617,
        CERT_NO_SUCH_EXTENSION =        3690991618,
        CERT_INDEX_ERROR =              3690991619,
        CERT_DATA_TYPE_INVALID =        3690991620,
        CERT_TO_TEXT_ERROR =            3690991621,
        CERT_TO_OBJ_ERROR =             3690991622,
        CERT_STACK_ERROR =              3690991623,
        CERT_REVOKED =                  3690991624,
        CRL_ERRORS =                    3741319168,
        CRL_PARSE_ERROR =               3741323265,
        CRL_VERIFY_FAIL =               3741323269,
        CRL_NO_SUCH_EXTENSION =         3741323266,
        CRL_INDEX_ERROR =               3741323267,
        CRYPTO_ERRORS =                 3674210304,
        CRYPTO_CANT_DECRYPT =           3674214401,
        CRYPTO_IV_LENGTH_ERROR =        3674214402,
        CRYPTO_LOAD_DLL_FAIL =          3674214403,
        CRYPTO_CANT_FIND_READER =       3674214404,
        CRYPTO_CANT_ENCRYPT =           3674214405,
        CRYPTO_DIGEST_ERROR =           3674214406,
        CRYPTO_SIGN_ERROR =             3674214407,
        CRYPTO_VERIFY_ERROR =           3674214408,
        CRYPTO_ENCRYPT_ERROR =          3674214409,
        CRYPTO_DECRYPT_ERROR =          3674214410,
        CRYPTO_FILE_NOT_FOUND =         3674214411,
        CRYPTO_PKCS7_TYPE_ERROR =       3674275841,
        CRYPTO_PKCS7_GET_SIGNER =       3674275842,
        CRYPTO_PKCS7_SIGN_ERROR =       3674275843,
        CRYPTO_PKCS7_VERIFY_FAIL =      3674275844,
        CRYPTO_PKCS7_ENCRYPT_ERROR =    3674275845,
        CRYPTO_PKCS7_DECRYPT_FAIL =     3674275846,
        CRYPTO_PKCS8_UNEXTRACTABLE =    3674275847,
        CRYPTO_PKCS10_DN_ERROR =        3674275848,
        CRYPTO_PKCS10_SIGN_ERROR =      3674275849,
        CRYPTO_PKCS10_B64_ERROR =       3674275850,
        CRYPTO_PKCS12_PARSE_ERROR =     3674275851,
        CRYPTO_PKCS7_B64_ERROR =        3674275852,
    }
}
