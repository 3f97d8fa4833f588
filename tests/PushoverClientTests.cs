/*
 * Calls PushoverClient directly against the PushoverApi server that World starts, and reads back
 * what reached it. World puts that server's address in the IXNETEC_PUSHOVER_API environment
 * variable. The tests pin how Send shapes the form fields, how attachments are sent or refused
 * before any request, and how the API's error texts come back. They also cover reading receipts,
 * cancelling, validating users and reading limits. Each message carries a fresh Guid, so a test
 * finds its own among everything the shared server has received during the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pushover.StandIn;
using Xunit;

namespace HSPI_IxneTec
{
    // PushoverClient's own rules, against the Pushover stand-in.
    public class PushoverClientTests
    {
        /// <summary>
        /// Reading World.Pushover is what matters here, since it forces World's static fields to
        /// initialise.
        /// </summary>
        public PushoverClientTests()
        {
            // The stand-in starts, and the client's address is set, before the client is first used.
            Assert.NotNull(World.Pushover);
        }

        private static PushoverApi.Message SendAndFind(string message, string title, int priority, string device, bool html, bool monospace,
            int retry, int expire, int ttl, string attachment = null)
        {
            string receipt, error;
            // Token and user are padded with spaces, and the wire values are compared with the
            // bare constants, so the test shows Send trims them. The error is shown if the send
            // fails.
            Assert.True(PushoverClient.Send("  " + World.Token + " ", " " + World.Alice, title, message, priority, null, device, html, monospace,
                null, null, retry, expire, ttl, attachment, out receipt, out error), error);
            // Waits up to 5 seconds; the receipt Send returned must equal the one the server
            // recorded.
            PushoverApi.Message m = World.Arrived(World.Alice, message, 5);
            Assert.NotNull(m);
            Assert.Equal(receipt, m.Receipt);
            return m;
        }

        [Fact]
        public void SendPutsTrimmedPinnedAndExclusiveFieldsOnTheWire()
        {
            string id = Guid.NewGuid().ToString("N");
            // Priority 5 arrives as 2, and the padded 300-character title is trimmed and cut to
            // 250. In the device list, blanks and empty entries are dropped and the duplicate
            // PHONE removed. Retry 10 rises to 30 and expire 0 becomes 3600.
            PushoverApi.Message emergency = SendAndFind("pinned " + id, "  " + new string('t', 300) + "  ", 5, " phone, tablet,,PHONE ", true, true, 10, 0, 99);
            Assert.Equal(World.Token, emergency.Fields["token"]);
            Assert.Equal(World.Alice, emergency.Fields["user"]);
            Assert.Equal(250, emergency.Fields["title"].Length);
            Assert.Equal("2", emergency.Fields["priority"]);
            Assert.Equal("phone,tablet", emergency.Fields["device"]);
            Assert.Equal("1", emergency.Fields["html"]);
            // With html set, monospace is left off even though it was asked for; this priority-2
            // message also carries no ttl and gets a receipt.
            Assert.False(emergency.Fields.ContainsKey("monospace"));
            Assert.Equal("30", emergency.Fields["retry"]);
            Assert.Equal("3600", emergency.Fields["expire"]);
            Assert.False(emergency.Fields.ContainsKey("ttl"));
            Assert.NotEqual(string.Empty, emergency.Receipt);

            // At priority 0, priority and retry are left off, ttl 99 is sent, and monospace is
            // sent because html is off; the receipt is empty.
            PushoverApi.Message normal = SendAndFind("normal " + id, null, 0, null, false, true, 60, 3600, 99);
            Assert.False(normal.Fields.ContainsKey("priority"));
            Assert.False(normal.Fields.ContainsKey("retry"));
            Assert.Equal("99", normal.Fields["ttl"]);
            Assert.Equal("1", normal.Fields["monospace"]);
            Assert.Equal(string.Empty, normal.Receipt);
        }

        [Fact]
        public void AttachmentsGoMultipartAndBadOnesNeverLeave()
        {
            string id = Guid.NewGuid().ToString("N");
            string file = Path.Combine(Path.GetTempPath(), "ixnetec-" + id + ".png");
            // A 1234-byte file named .png; the server records every byte and the type image/png.
            File.WriteAllBytes(file, new byte[1234]);
            try
            {
                PushoverApi.Message m = SendAndFind("attached " + id, "With a picture", 0, null, false, false, 60, 3600, 0, file);
                Assert.Equal(1234, m.AttachmentBytes);
                Assert.Equal("image/png", m.AttachmentType);
                Assert.Equal("With a picture", m.Fields["title"]);

                // Counting messages first shows that neither refused attachment reaches the
                // server.
                int before = World.Pushover.Messages.Count;
                // One byte over MaxAttachmentBytes; the error names the limit as 5120 KB.
                File.WriteAllBytes(file, new byte[PushoverClient.MaxAttachmentBytes + 1]);
                string receipt, error;
                Assert.False(PushoverClient.Send(World.Token, World.Alice, null, "too big", 0, null, null, false, false, null, null, 60, 3600, 0, file, out receipt, out error));
                Assert.Contains("5120 KB", error);
                // A path that does not exist fails before sending, with an "Attachment not found"
                // error.
                Assert.False(PushoverClient.Send(World.Token, World.Alice, null, "missing", 0, null, null, false, false, null, null, 60, 3600, 0, file + ".gone", out receipt, out error));
                Assert.StartsWith("Attachment not found", error);
                Assert.Equal(before, World.Pushover.Messages.Count);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void PushoversErrorsComeBackAsItsOwnText()
        {
            string receipt, error;
            // An unknown token comes back as the server's own text behind a "Pushover API error: "
            // prefix.
            Assert.False(PushoverClient.Send("wrongtoken", World.Alice, null, "hello", 0, null, null, false, false, null, null, 60, 3600, 0, null, out receipt, out error));
            Assert.Equal("Pushover API error: application token is invalid", error);
            // laptop is not among World.Alice's devices, so the server rejects the device name.
            Assert.False(PushoverClient.Send(World.Token, World.Alice, null, "hello", 0, null, "laptop", false, false, null, null, 60, 3600, 0, null, out receipt, out error));
            Assert.Contains("device name is not valid", error);
            List<string> devices;
            // ValidateUser returns the server's text without the prefix, and on failure devices is
            // an empty list rather than null.
            Assert.False(PushoverClient.ValidateUser(World.Token, "unobody", out devices, out error));
            Assert.Equal("user identifier is not a valid user, group, or subscribed user key", error);
            Assert.Empty(devices);
        }

        [Fact]
        public void ReceiptsCancelValidationAndLimitsReadTheirAnswers()
        {
            string receipt, error;
            // Priority 2 with expire 600, so ExpiresAt lies more than 500 seconds ahead.
            Assert.True(PushoverClient.Send(World.Token, World.Bob, null, "emergency " + Guid.NewGuid(), 2, null, null, false, false, null, null, 60, 600, 0, null, out receipt, out error), error);
            PushoverClient.Receipt status;
            Assert.True(PushoverClient.GetReceipt(World.Token, receipt, out status, out error), error);
            Assert.False(status.Acknowledged);
            Assert.True(status.ExpiresAt.Value > DateTime.Now.AddSeconds(500));

            // The acknowledgement is made on the server directly; GetReceipt must then report who
            // acknowledged and from which device.
            Assert.True(World.Pushover.Acknowledge(receipt, World.Bob, "watch", out error), error);
            Assert.True(PushoverClient.GetReceipt(World.Token, receipt, out status, out error), error);
            Assert.True(status.Acknowledged);
            Assert.Equal(World.Bob, status.By);
            Assert.Equal("watch", status.ByDevice);
            Assert.True(status.AcknowledgedAt.HasValue);

            Assert.True(PushoverClient.Send(World.Token, World.Bob, null, "cancel me " + Guid.NewGuid(), 2, null, null, false, false, null, null, 60, 600, 0, null, out receipt, out error), error);
            // The cancel is checked on the server's own receipt record, not through GetReceipt.
            Assert.True(PushoverClient.CancelEmergency(World.Token, receipt, out error), error);
            Assert.True(World.Pushover.ReceiptOf(receipt).Cancelled);
            // An unknown receipt fails with the server's "receipt not found" text.
            Assert.False(PushoverClient.GetReceipt(World.Token, "nosuchreceipt", out status, out error));
            Assert.Contains("receipt not found", error);

            List<string> devices;
            Assert.True(PushoverClient.ValidateUser(World.Token, World.Alice, out devices, out error), error);
            // The devices come from the users table that World gave PushoverApi.
            Assert.Equal(new List<string> { "phone", "tablet" }, devices);

            int limit, remaining;
            string reset;
            // This test has already sent two messages, so remaining is below the limit whatever
            // order the tests run in.
            Assert.True(PushoverClient.GetLimits(World.Token, out limit, out remaining, out reset, out error), error);
            Assert.Equal(PushoverApi.MonthlyLimit, limit);
            Assert.True(remaining < limit);
            Assert.NotEqual(string.Empty, reset);
        }
    }
}
