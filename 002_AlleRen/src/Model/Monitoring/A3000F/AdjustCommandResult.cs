/*
 * Packs the outcome of an adjustment command into a byte reply. Success and Error fix the status
 * and payload, and SerializeReadParameter flattens the result as a command byte, then a status
 * byte, then the raw payload.
 */
using System;
using System.IO;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.A3000F
{
    public class AdjustCommandResult : ISerializeReadParameter
    {
        public RfAdjustCommand Command { get; set; }
        public AdjustStatus Status { get; set; }
        public byte[] Data { get; set; } = default!;

        public static AdjustCommandResult Success(RfAdjustCommand command, byte[] data)
        {
            return new AdjustCommandResult
            {
                Command = command,
                Status = AdjustStatus.Success,
                Data = data
            };
        }

        public static AdjustCommandResult Error(RfAdjustCommand command, AdjustStatus errorStatus = AdjustStatus.NotSupported)
        {
            return new AdjustCommandResult
            {
                Command = command,
                Status = errorStatus,
                Data = Array.Empty<byte>()
            };
        }

        /// <summary>
        /// The bytes are the command, then the status, then Data unchanged. An Error result has an
        /// empty Data, so it serializes to exactly two bytes.
        /// </summary>
        public byte[] SerializeReadParameter()
        {
            using var stream = new MemoryStream();

            stream.Write((byte)Command);
            stream.Write((byte)Status);
            stream.Write(Data, 0, Data.Length);
            return stream.ToArray();
        }
    }
}
