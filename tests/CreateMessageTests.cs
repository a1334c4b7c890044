/*
 * Checks, under a German culture whose decimal mark is a comma, that CreateMessage writes each
 * kind of value in the culture-free form the server reads. It also checks that pairs with a null
 * key or a null value are dropped and that an odd number of items gives null.
 */
using System;
using System.Globalization;
using System.Text;
using CyleNia.ServerConnection;
using Xunit;

namespace CyleNia.ServerConnection.Tests
{
    public class CreateMessageTests
    {
        static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        [Fact]
        public void EachValueKindBecomesTheBytesTheServerReads()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                byte[] raw = { 0, 255 };
                var message = TalkWithServer.CreateMessage(
                    "time", new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc),
                    "price", 1234.5, "yes", true, "no", false, "raw", raw,
                    "text", "h\u00e9llo", "count", 42, null, "no key", "no value", null);
                Assert.Equal(7, message.Count);
                // 2001-01-01 UTC is 978307200 seconds; adding 33 days and 14706 seconds for
                // 04:05:06 gives 981173106.
                Assert.Equal("981173106", Text(message["time"]));
                Assert.Equal("1234.5", Text(message["price"]));
                Assert.Equal("1", Text(message["yes"]));
                Assert.Equal("0", Text(message["no"]));
                // Assert.Same shows that a byte array goes into the message as the same instance,
                // not as a copy.
                Assert.Same(raw, message["raw"]);
                Assert.Equal(new byte[] { 0x68, 0xC3, 0xA9, 0x6C, 0x6C, 0x6F }, message["text"]);
                Assert.Equal("42", Text(message["count"]));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Null(TalkWithServer.CreateMessage("command", "x", "odd"));
        }
    }
}
