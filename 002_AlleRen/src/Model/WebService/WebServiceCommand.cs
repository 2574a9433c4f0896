/*
 * Defines the fixed set of web service operations as shared instances, each pairing an operation
 * name with an HTTP method and a timeout in milliseconds. The private constructor means no other
 * instances exist, so callers choose one of the static fields. ResponseStatus lists the byte
 * status codes reported back with a command response.
 */
using System;

namespace AlleRen.Model.WebService
{
    public sealed class WebServiceCommand
    {
        /// <summary>
        /// GetTime has a GET and a POST variant under the same operation name; every command uses
        /// 10000 ms, which is 10 seconds.
        /// </summary>
        public static readonly WebServiceCommand GetTime = new("GetTime", HttpMethod.Get, 10000);
        public static readonly WebServiceCommand GetTimePost = new("GetTime", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand RequestCommands = new("RequestCommand", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand ResponseCommand = new("ResponseCommand", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand RequestMonitoringConfig = new("RequestMonitoringConfig", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand UpdateCollectorChunked = new("UpdateCollectorChunked", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand UpdateConverter = new("UpdateConverter", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand UpdateGatewayChunked2 = new("UpdateGatewayChunked2", HttpMethod.Post, 10000);
        public static readonly WebServiceCommand UpdateGateway = new("UpdateGateway", HttpMethod.Post, 10000);

        public string Command { get; }
        public HttpMethod Method { get; }
        public int TimeoutMiliseconds { get; }

        private WebServiceCommand(string cmd, HttpMethod method, int timeoutMs)
        {
            Command = cmd;
            Method = method;
            TimeoutMiliseconds = timeoutMs;
        }

        /// <summary>
        /// Byte-sized codes: 0 means done, 10 to 100 in steps of ten report progress, 128 means
        /// failure, and 255 marks a command not meant for this collector.
        /// </summary>
        public enum ResponseStatus : byte
        {
            /// <summary> OK ( command processed successfully ) </summary>
            OK = 0,        

            /// <summary> Progress in percent 10% - 90% ( command is still processing ) </summary>
            Progress_10Percent = 10,
            Progress_20Percent = 20,
            Progress_30Percent = 30,
            Progress_40Percent = 40,
            Progress_50Percent = 50,
            Progress_60Percent = 60,
            Progress_70Percent = 70,
            Progress_80Percent = 80,
            Progress_90Percent = 90,
            Progress_100Percent = 100,

            /// <summary> Error ( command processing failed ) </summary>
            Error = 128,
            /// <summary> Error command is not for collector </summary>
            ErrorNotAssigned = 255
        }
    }
}
