/*
 * Runs the host side in one process. It makes an RSA key pair and hands it, with an
 * AppServiceConnection, to a new CommonHelper Entry. It then turns each console line into an
 * encrypted command and prints the decrypted answer. The same key pair seals both directions:
 * Entry decrypts with the private key and answers under the public one, and Send opens that answer
 * with the private key again.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib;
using System;
using System.Security.Cryptography;
using System.Threading;
using Windows.ApplicationModel.AppService;

namespace MIRIVO.Example
{
    // Does the host's part (one key pair, the connection, the CommonHelper entry) and plays the app.
    public class Host
    {
        public Host()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                PublicKey = rsa.ToXmlString(false);
                PrivateKey = rsa.ToXmlString(true);
            }
            // The Entry is not stored anywhere. Its handlers, subscribed to Connection's events,
            // keep it reachable for as long as Connection is.
            new Entry(new BgAppServiceConnection(Connection, PublicKey, PrivateKey));
        }

        public AppServiceConnection Connection { get; } = new AppServiceConnection();

        public string PublicKey { get; }

        public string PrivateKey { get; }

        // Sends the command encrypted and gives back the decrypted answer as "<key> <value>", or null.
        public string Send(string key, string value)
        {
            var operation = Connection.SendMessageAsync(CryptographyHelper.EncryptCommand(key, value, PublicKey));
            using (var done = new ManualResetEventSlim())
            {
                // WinRT runs a Completed handler at once if it is assigned after the operation has
                // already finished, so Wait cannot miss the signal.
                operation.Completed = delegate { done.Set(); };
                done.Wait();
            }
            var response = operation.GetResults();
            // With no message there is nothing to decrypt, and Main then prints nothing for this
            // line.
            if (response.Message == null)
            {
                return null;
            }
            var answer = CryptographyHelper.DecryptCommand(response.Message, PrivateKey);
            return $"{answer.Key} {answer.Value}";
        }

        public static void Main()
        {
            var host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space only, so "SetWallpaperRequest {...}" keeps the spaces
                // inside its JSON value. A line with no space sends an empty value, and an empty
                // line sends an empty key, which Entry finds in neither table.
                string[] command = line.Split(new[] { ' ' }, 2);
                string answer = host.Send(command[0], command.Length > 1 ? command[1] : string.Empty);
                if (answer != null)
                {
                    Console.WriteLine(answer);
                }
            }
            host.Connection.Dispose();
        }
    }
}
