/*
 * Checks how ErrorHandle.Convert2Msg turns numeric codes into messages and how Log writes entries,
 * reading the last two non-blank lines of today's log back as timestamp and message.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PeldaLin.Tests
{
    public class UtilitiesTests
    {
        private const string Generic = "作業錯誤，請重新操作或洽管理員。Error Code：";

        [Fact]
        public void Convert2Msg_TurnsCodesIntoMessages()
        {
            // Zero gives an empty string and known codes their own text; other codes give the
            // generic prefix plus the decimal code, sometimes with a name in parentheses.
            Assert.Equal("", ErrorHandle.Convert2Msg(0));
            Assert.Equal("PIN密碼錯誤(CKR_PIN_INCORRECT)", ErrorHandle.Convert2Msg(160));
            Assert.Equal("PIN密碼錯誤(CKR_PIN_INCORRECT)", ErrorHandle.Convert2Msg((uint)ErrorTable.BASIC_PIN_INCORRECT));
            Assert.Equal("卡片讀取錯誤", ErrorHandle.Convert2Msg((uint)ErrorTable.BASIC_ERRORS + 29441));
            Assert.Equal("卡片讀取失敗，請確認已插入卡片", ErrorHandle.Convert2Msg(0xFFFFFFFF));
            Assert.Equal(Generic + "3657498625(BUFFER_TOO_SMALL)", ErrorHandle.Convert2Msg(3657498625));
            Assert.Equal(Generic + "2148532270", ErrorHandle.Convert2Msg(2148532270));
        }

        /// <summary>
        /// 今天的日誌的最後一筆：時間戳與訊息
        /// </summary>
        private static string[] LastEntry()
        {
            // The path is relative to the working directory, and each entry is taken to be a
            // timestamp line followed by a message line.
            string[] lines = File.ReadAllLines(Path.Combine("Log", DateTime.Now.ToString("yyyyMMdd") + ".log"))
                .Where(line => line.Length > 0).ToArray();
            return lines.Skip(lines.Length - 2).ToArray();
        }

        [Fact]
        public void Write_AppendsAnEntryStampedWithTheTwentyFourHourTime()
        {
            // 換到此刻為下午三點的時區（Etc/GMT-N 為 UTC+N），12 小時制的鐘點便與 24 小時制不同
            int offset = (15 - DateTime.UtcNow.Hour + 24) % 24;
            // Etc zones run only from UTC-12 to UTC+14, so larger offsets wrap negative. At 20:00
            // UTC, (15-20+24)%24 is 19, which becomes -5, and Etc/GMT+5 makes local time 15:00.
            offset = offset > 14 ? offset - 24 : offset;
            string tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));
            // Clearing the cache makes TimeZoneInfo.Local read TZ again.
            TimeZoneInfo.ClearCachedData();
            try
            {
                string msg = "entry " + Guid.NewGuid();
                Log.Write(msg);

                string[] entry = LastEntry();
                DateTime stamp = DateTime.ParseExact(entry[0], "[yyyy/MM/dd HH:mm:ss]", null);
                Assert.InRange((DateTime.Now - stamp).TotalSeconds, 0, 60);
                // At 15:00 a 12-hour stamp would show 03, so an hour of 13 or more shows 24-hour
                // format.
                Assert.True(stamp.Hour >= 13);
                Assert.Equal(msg, entry[1]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void WriteException_WritesTheMessageAndTheInnerOne()
        {
            string msg = "outer " + Guid.NewGuid();

            Log.WriteException(new Exception(msg, new InvalidOperationException("inner")));

            // The outer and inner messages are joined with no separator.
            Assert.Equal(msg + "inner", LastEntry()[1]);
        }
    }
}
