// Stand-in for another vendor's bridge client, which carries BIOS WMI calls to that vendor's
// hardware-support service. The BIOS behind it answers from BiosAnswers, a table of bytes by command
// type that a caller fills (77 the camera shutter door, 76 the notebook shape); a type the table lacks
// fails as a failed bridge call does. IsConnected shows what CloseWMIConnection did.
using Ixvevo.Bridge.Client.Exceptions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixvevo.Bridge.Client.Exceptions
{
    public class HsaClientException : Exception
    {
        public HsaClientException(string message)
            : base(message)
        {
        }
    }
}

namespace Ixvevo.Bridge.Client.SDKs.WMISDK
{
    public static class WMIHelper
    {
        public static readonly Dictionary<int, byte[]> BiosAnswers = new Dictionary<int, byte[]>();

        public static bool IsConnected { get; private set; }

        public static Task<JObject> ExecuteBiosWmiCommandAsync(int command, int commandType, int inputDataSize, byte[] inputData, int returnDataSize)
        {
            IsConnected = true;
            if (!BiosAnswers.TryGetValue(commandType, out byte[] answer))
            {
                throw new HsaClientException($"BIOS WMI command {command} of type {commandType} failed");
            }
            return Task.FromResult(new JObject { ["returnData"] = answer });
        }

        public static void CloseWMIConnection()
        {
            IsConnected = false;
        }
    }
}
