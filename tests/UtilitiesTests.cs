/*
 * Tests two utilities. An event-driven queue must pass an item to a waiting reader soon after it
 * is enqueued, and leave the sentinel in place when nothing arrives. RSA encryption of text longer
 * than one key block must decrypt block by block back to the original.
 */
namespace Evritra.Vantage.AddinHost.Tests
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Evritra.VantageService.Utilities.CollectionUtil;
    using Evritra.VantageService.Utilities.CryptographyUtil;
    using Xunit;

    public class UtilitiesTests
    {
        [Fact]
        public void QueueHandsOnItemsAtOnceAndTimesOutWithoutThem()
        {
            using (var queue = new EventDrivenQueue<string>())
            {
                Assert.Equal("timeout", Take(queue, 10));
                // The item arrives about 100 ms later from another thread, so the 5000 ms wait
                // should end early.
                Task.Delay(100).ContinueWith(_ => queue.Enqueue("progress"));
                var stopwatch = Stopwatch.StartNew();
                Assert.Equal("progress", Take(queue, 5000));
                Assert.True(stopwatch.ElapsedMilliseconds < 2000);

                // null is the finishing relay: it is handed on like any item.
                queue.Enqueue(null);
                Assert.Null(Take(queue, 10));
            }
        }

        [Fact]
        public void EncryptsAStackTraceLongerThanOneBlock()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var text = string.Concat(Enumerable.Repeat("   at Évritra.Vantage.AddinHost.Program.Start()\n", 20));
                var cipher = Convert.FromBase64String(RsaHelper.Encrypt(text, rsa.ToXmlString(false), 1024));
                // A 1024-bit key gives 128-byte blocks; each block is decrypted with OAEP and the
                // bytes are joined.
                var plain = Enumerable.Range(0, cipher.Length / 128).SelectMany(i => rsa.Decrypt(cipher.Skip(i * 128).Take(128).ToArray(), true));
                Assert.Equal(text, Encoding.UTF8.GetString(plain.ToArray()));
            }
        }

        private static string Take(EventDrivenQueue<string> queue, int timeoutMs)
        {
            // The sentinel stays unless the callback receives an item.
            var taken = "timeout";
            Assert.True(queue.TryDequeue(item => { taken = item; return true; }, () => true, timeoutMs));
            return taken;
        }
    }
}
