/*
 * Talks to an ECU over a byte transport in two styles: raw commands whose replies are used as they
 * arrive, and framed messages made of a 16-bit length, the payload and a CRC32 that must match
 * before the payload is trusted. Every exchange goes through WriteAndReadResponse, which flushes
 * the port, writes, then polls until a validator accepts the bytes gathered so far or a timeout
 * expires. SendCraftedMessage adds the framing on top and ParseResponsePacket strips it again.
 * Higher-level methods build one-byte command codes or 'E'-prefixed console text and read the
 * first reply payload byte as a status. The class holds no state between calls, and the SerialPort
 * overloads wrap each call in a fresh SerialPortTransport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using Core.Utils;
using System.Linq;
using System.Threading;

namespace Core.Hardware
{
    /// <summary>
    /// Provides static methods for communicating with the ECU firmware.
    /// </summary>
    public static class EcuProtocolHandler
    {
        /// <summary>
        /// Raw, unframed identification request; GetFirmwareId sends it and returns whatever text
        /// comes back.
        /// </summary>
        public const string IDENTIFICATION_COMMAND_S = "S";
        /// <summary>
        /// Console commands built from this ASCII prefix start with the same byte that other
        /// methods write directly as TS_EXECUTE_COMMAND.
        /// </summary>
        private const string EXECUTE_COMMAND_PREFIX = "E";

        // The expected first byte of a successful response from ECU commands.
        public const byte TS_RESPONSE_OK_BYTE = 0x00;
        /// <summary>
        /// Status seen in the first payload byte when the ECU rejects an offset or size;
        /// ReadCalibrationChunk throws on it, while ReadOutputChannels only logs it.
        /// </summary>
        public const byte TS_RESPONSE_OUT_OF_RANGE = 0x84;

        #region --- Constants ---
        private const string REBOOT_TO_BOOTLOADER_COMMAND = "reboot_openblt";
        private const string REBOOT_TO_APPLICATION_COMMAND = "reboot";
        /// <summary>
        /// Written unframed by IsEcuInBootloaderMode, with no length header or CRC around it.
        /// </summary>
        public static readonly byte[] BOOTLOADER_IDENTIFICATION_COMMAND_RAW = { 0x02, 0xFF, 0x00 };
        /// <summary>
        /// Together with BOOTLOADER_RESPONSE_EXPECTED_LENGTH this forms the two-byte reply header
        /// that IsEcuInBootloaderMode accepts: first byte 8, second byte 0xFF.
        /// </summary>
        public const byte BOOTLOADER_RESPONSE_LEADING_BYTE = 0xFF;
        /// <summary>
        /// Second way to recognise the bootloader: this text appearing anywhere in the UTF-8
        /// decoding of the reply.
        /// </summary>
        public const string BOOTLOADER_KEYWORD = "ECU_BL";
        /// <summary>
        /// Compared against the first reply byte, not against the reply's total length.
        /// </summary>
        public const int BOOTLOADER_RESPONSE_EXPECTED_LENGTH = 8;

        /// <summary>
        /// The identification keyword returned by genuine firmware.
        /// </summary>
        public const string FIRMWARE_KEYWORD = "Cyvivan";

        /// <summary>
        /// The identification keyword returned by stock rusEFI firmware.
        /// </summary>
        public const string FACTORY_FIRMWARE_KEYWORD = "rusEFI";

        public const int BAUD_RATE = 115200;
        public const int READ_TIMEOUT_MS = 100;
        public const int WRITE_TIMEOUT_MS = 250;
        /// <summary>
        /// Wait budget for the raw exchanges: serial number, calibration size, identification and
        /// bootloader probe.
        /// </summary>
        public const int DEFAULT_POLL_TIMEOUT_MS = 250;
        /// <summary>
        /// Used for every framed exchange in SendCraftedMessage, so an ECU that stays silent costs
        /// up to 2 s per call.
        /// </summary>
        public const int EXTENDED_POLL_TIMEOUT_MS = 2000;
        public const string SERIAL_NUMBER_COMMAND_READ = "X";
        /// <summary>
        /// Both the number of reply bytes ReadEcuSerialNumber keeps and the exact length
        /// WriteSerialNumber requires.
        /// </summary>
        public const int SERIAL_NUMBER_LENGTH = 16;

        /// <summary>
        /// Port-console verb used to write the serial number.
        /// </summary>
        public const string SERIAL_NUMBER_CONSOLE_WRITE_COMMAND = "write_serial";
        #endregion

        private const byte TS_EXECUTE_COMMAND = 0x45;


        private const byte TS_CHUNK_WRITE_COMMAND = 0x43;
        private const byte TS_BURN_COMMAND = 0x42;
        public const byte TS_OUTPUT_CHANNELS_COMMAND = 0x4F;
        /// <summary>
        /// Checked in ReadOutputChannels before anything is sent; ReadHealthSnapshot is bound by it
        /// through the layout's block length.
        /// </summary>
        public const ushort MAX_OUTPUT_CHANNEL_READ = 512;
        /// <summary>
        /// Apart from TS_RESPONSE_OK_BYTE, the only other status that SendBurnCommand counts as
        /// success.
        /// </summary>
        private const byte TS_RESPONSE_BURN_OK = 0x04;

        #region --- Unlock Command Constants ---
        /// <summary>
        /// First payload byte of every entitlement request; the second byte chooses the operation
        /// from the control codes below.
        /// </summary>
        public const byte TS_ENTITLEMENT_COMMAND_BYTE = 0x66;

        /// <summary>
        /// Followed by a page number; the reply carries 4 hash bytes after the status byte.
        /// </summary>
        public const byte ENTITLEMENT_CONTROL_CHECK_HASH = 0x00;
        /// <summary>
        /// Sent by UnlockEntitlements, followed by the ASCII password bytes.
        /// </summary>
        public const byte ENTITLEMENT_CONTROL_LOCK_CONTROL = 0x01;
        /// <summary>
        /// Sent by SetEntitlement, followed by the raw key bytes.
        /// </summary>
        public const byte ENTITLEMENT_CONTROL_SET_ENTITLEMENT = 0x02;
        #endregion


        /// <summary>
        /// Classifies an identification reply by a case-insensitive prefix. The own keyword is
        /// tested first, so it wins whatever allowFactory says; stock firmware is recognised only
        /// when allowFactory is true. Example: "RUSEFI master" gives None when allowFactory is
        /// false and Factory when it is true. A null, empty or blank reply gives None.
        /// </summary>
        public static EcuFirmwareClass ClassifyIdentifier(string identifierResponse, bool allowFactory)
        {
            if (string.IsNullOrWhiteSpace(identifierResponse))
                return EcuFirmwareClass.None;

            if (identifierResponse.StartsWith(FIRMWARE_KEYWORD, StringComparison.OrdinalIgnoreCase))
                return EcuFirmwareClass.Cyvivan;

            if (allowFactory && identifierResponse.StartsWith(FACTORY_FIRMWARE_KEYWORD, StringComparison.OrdinalIgnoreCase))
                return EcuFirmwareClass.Factory;

            return EcuFirmwareClass.None;
        }


        #region --- Serial Methods ---
        /// <summary>
        /// Returns the reply bytes once accepted, or null when the port is missing or closed, when
        /// timeoutMs passes, or when any exception is thrown (that case is logged). With no
        /// validator, the first read that yields bytes ends the wait, so a reply split across
        /// several reads comes back only partly.
        /// </summary>
        private static byte[] WriteAndReadResponse(ITransport? port, byte[] dataToSend, int timeoutMs, Func<byte[], bool>? validator = null)
        {
            try
            {
                if (port is null || !port.IsOpen)
                    return null;

                // Both buffers are flushed before writing so that leftover bytes from an earlier
                // or aborted exchange cannot satisfy this reply's validator.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.Write(dataToSend, 0, dataToSend.Length);

                var timeoutWatch = Stopwatch.StartNew();
                var responseBuffer = new List<byte>();
                var tempBuffer = new byte[2048]; // Allocate once outside loop for efficiency

                // The deadline starts after the write and is only checked between reads, so a
                // validator that keeps rejecting data keeps the loop reading until timeoutMs has
                // passed.
                while (timeoutWatch.ElapsedMilliseconds < timeoutMs)
                {
                    if (port.BytesToRead > 0)
                    {
                        int bytesRead = port.Read(tempBuffer, 0, tempBuffer.Length);
                        responseBuffer.AddRange(tempBuffer.Take(bytesRead));

                        // The validator always sees the whole reply gathered so far, not just the
                        // latest read, so a frame that arrives in pieces is accepted once its last
                        // byte is in.
                        var currentData = responseBuffer.ToArray();
                        if (validator is not null)
                        {
                            if (validator(currentData))
                                return currentData;
                        }
                        else if (responseBuffer.Count > 0)
                        {
                            // If we aren't actively validating a specific length, any response is fine.
                            return currentData;
                        }
                    }
                    else
                    {
                        // Yield CPU while waiting for data to arrive
                        Thread.Sleep(1);
                    }
                }

                // The partial buffer is dropped; callers only learn that the exchange failed.
                AppLogger.Warning($"RX Timeout on {port.PortName} after {timeoutMs}ms. Buffer captured ({responseBuffer.Count}b).");
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Exception during WriteAndReadResponse on {port?.PortName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Wraps a payload as two big-endian length bytes, the payload, then a four-byte big-endian
        /// CRC32, and returns the checked reply payload or null. Example: a 1-byte payload becomes
        /// a 7-byte packet starting 00 01. The validator reuses ParseResponsePacket, so reading
        /// goes on until a complete frame with a matching CRC is buffered or 2000 ms pass; the same
        /// parse then runs once more to pull out the payload.
        /// </summary>
        private static byte[] SendCraftedMessage(ITransport port, byte[] payloadBytes)
        {
            // The length is cast to 16 bits and reversed on little-endian hosts, so the header is
            // big-endian whatever the machine's byte order.
            byte[] lengthBytes = BitConverter.GetBytes((ushort)payloadBytes.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(lengthBytes);
            // The CRC covers only the payload, not the length header.
            byte[] crcBytes = BitConverter.GetBytes(Crc32Util.Calculate(payloadBytes));
            if (BitConverter.IsLittleEndian) Array.Reverse(crcBytes);

            byte[] fullPacket = new byte[2 + payloadBytes.Length + 4];
            Buffer.BlockCopy(lengthBytes, 0, fullPacket, 0, 2);
            Buffer.BlockCopy(payloadBytes, 0, fullPacket, 2, payloadBytes.Length);
            Buffer.BlockCopy(crcBytes, 0, fullPacket, 2 + payloadBytes.Length, 4);

            byte[]? responseRaw = WriteAndReadResponse(port, fullPacket, EXTENDED_POLL_TIMEOUT_MS, (data) => ParseResponsePacket(data) is not null);
            return ParseResponsePacket(responseRaw);
        }

        /// <summary>
        /// Returns the payload of a complete, CRC-valid frame, or null. At least 6 bytes are
        /// needed, which is the header and CRC around an empty payload. Example: a reply starting
        /// 00 03 needs 9 bytes; with only 8 buffered it returns null, so the read loop keeps
        /// waiting. Bytes after the frame are ignored.
        /// </summary>
        private static byte[] ParseResponsePacket(byte[] rawResponse)
        {
            if (rawResponse is null || rawResponse.Length < 6) return null;
            ushort responseContentLength = (ushort)((rawResponse[0] << 8) | rawResponse[1]);
            if (rawResponse.Length < 2 + responseContentLength + 4) return null;

            byte[] payload = rawResponse.Skip(2).Take(responseContentLength).ToArray();
            byte[] crcBytes = rawResponse.Skip(2 + responseContentLength).Take(4).ToArray();
            if (BitConverter.IsLittleEndian) Array.Reverse(crcBytes);
            uint receivedCrc = BitConverter.ToUInt32(crcBytes, 0);
            uint calculatedCrc = Crc32Util.Calculate(payload);
            // A mismatch returns null just as an incomplete frame does, so the read loop keeps
            // waiting instead of failing at once.
            if (calculatedCrc != receivedCrc)
            {
                AppLogger.Warning($"Packet CRC Mismatch! Expected 0x{calculatedCrc:X8}, Received 0x{receivedCrc:X8}");
                return null;
            }
            return payload;
        }

        /// <summary>
        /// Sends the raw read command and keeps only the first 16 reply bytes as ASCII, trimmed of
        /// surrounding whitespace, so the result can be shorter than 16 characters; extra bytes are
        /// ignored. A missing or closed port, a timeout or a short reply returns null with a
        /// warning.
        /// </summary>
        public static string ReadEcuSerialNumber(ITransport port)
        {
            byte[] commandBytes = Encoding.ASCII.GetBytes(SERIAL_NUMBER_COMMAND_READ);
            byte[] response = WriteAndReadResponse(port, commandBytes, DEFAULT_POLL_TIMEOUT_MS, data => data.Length >= SERIAL_NUMBER_LENGTH);

            if (response is not null && response.Length >= SERIAL_NUMBER_LENGTH)
            {
                return Encoding.ASCII.GetString(response, 0, SERIAL_NUMBER_LENGTH).Trim();
            }
            AppLogger.Warning($"Failed to read Serial Number from {port?.PortName}.");
            return null;
        }

        public static uint? GetCalibrationSize(ITransport port)
        {
            byte[] commandBytes = Encoding.ASCII.GetBytes("Y");
            byte[] response = WriteAndReadResponse(port, commandBytes, DEFAULT_POLL_TIMEOUT_MS, data => data.Length >= 4);
            if (response is not null && response.Length >= 4)
            {
                // This reply is raw, not framed, and is read in the host's byte order, unlike the
                // big-endian frame header; on a little-endian host the bytes 00 40 00 00 give
                // 16384.
                return BitConverter.ToUInt32(response, 0);
            }
            return null;
        }

        /// <summary>
        /// Reads calibration in chunks of up to 1024 bytes and reports progress after each one. The
        /// buffer is returned only when every byte has arrived within 60 s overall, otherwise null.
        /// Example: a size of 2500 gives chunks of 1024, 1024 and 452, reporting 40, 81 and 100. A
        /// size of 0 skips the loop and returns an empty array. An OUT_OF_RANGE status from
        /// ReadCalibrationChunk escapes as an exception, not as null.
        /// </summary>
        public static byte[] ReadFullCalibration(ITransport? port, uint calibrationSize, IProgress<int> progress)
        {
            if (port == null) return null;
            AppLogger.Info($"Starting full calibration read ({calibrationSize} bytes) from {port.PortName}...");
            var calibrationData = new byte[calibrationSize];
            uint totalBytesRead = 0;
            const uint chunkSize = 1024;
            const long overallTimeoutMs = 60000;

            var totalPerfWatch = Stopwatch.StartNew();

            // The overall deadline is checked only between chunks, so a chunk still in flight can
            // run past it by up to its own 2 s wait.
            while (totalBytesRead < calibrationSize && totalPerfWatch.ElapsedMilliseconds < overallTimeoutMs)
            {
                // Checked before each chunk so a closed port is reported as such instead of
                // showing up as a null chunk.
                if (!port.IsOpen)
                {
                    AppLogger.Error($"ReadFullCalibration failed: Port {port.PortName} was closed unexpectedly.");
                    return null;
                }

                uint bytesToRequest = Math.Min(calibrationSize - totalBytesRead, chunkSize);
                byte[]? chunk = ReadCalibrationChunk(port, totalBytesRead, bytesToRequest);

                if (chunk is null)
                {
                    AppLogger.Error($"ReadFullCalibration failed at offset {totalBytesRead}. Chunk response was null.");
                    return null;
                }

                // The offset advances by the length actually received, which ReadCalibrationChunk
                // only returns when it equals the requested size.
                Buffer.BlockCopy(chunk, 0, calibrationData, (int)totalBytesRead, chunk.Length);
                totalBytesRead += (uint)chunk.Length;

                // The percentage is truncated, not rounded: 2048 of 2500 reports 81.
                int percent = (int)((double)totalBytesRead / calibrationSize * 100.0);
                progress.Report(percent);
            }

            totalPerfWatch.Stop();

            if (totalBytesRead == calibrationSize)
            {
                AppLogger.Info($"Full calibration read completed successfully in {totalPerfWatch.ElapsedMilliseconds}ms.");
                return calibrationData;
            }

            AppLogger.Warning($"Calibration read timed out after {overallTimeoutMs}ms. Read {totalBytesRead}/{calibrationSize} bytes.");
            return null;
        }

        /// <summary>
        /// Sends 'R' followed by offset and size, each as 16-bit little-endian, so only the low 16
        /// bits of either value reach the ECU. The reply must be status 0x00 followed by exactly
        /// size bytes, for example 1025 bytes for a 1024-byte request. Any other length or status
        /// yields null, except OUT_OF_RANGE, which is logged and thrown.
        /// </summary>
        private static byte[]? ReadCalibrationChunk(ITransport? port, uint offset, uint size)
        {
            if (port is null) return null;
            byte[] offsetAndSizeBytes = new byte[4];
            offsetAndSizeBytes[0] = (byte)offset;
            offsetAndSizeBytes[1] = (byte)(offset >> 8);
            offsetAndSizeBytes[2] = (byte)size;
            offsetAndSizeBytes[3] = (byte)(size >> 8);

            byte[] payload = new byte[1 + offsetAndSizeBytes.Length];
            payload[0] = 0x52; // 'R'
            Buffer.BlockCopy(offsetAndSizeBytes, 0, payload, 1, offsetAndSizeBytes.Length);

            byte[] responsePayload = SendCraftedMessage(port, payload);

            if (responsePayload is null) return null;

            if (responsePayload[0] == TS_RESPONSE_OK_BYTE)
            {
                // A reply that is too short or too long is treated as a failure rather than
                // returned partly.
                if (responsePayload.Length != size + 1)
                {
                    return null;
                }
                return responsePayload.Skip(1).ToArray();
            }
            else if (responsePayload[0] == TS_RESPONSE_OUT_OF_RANGE)
            {
                AppLogger.Error($"ECU OUT_OF_RANGE error requested offset {offset}, size {size}");
                throw new InvalidOperationException("ECU OUT_OF_RANGE error.");
            }

            return null;
        }

        /// <summary>
        /// Reads contiguous output-channel bytes from the running firmware over the port-console
        /// sub-protocol (command 'O' with a 16-bit little-endian offset+count payload).
        /// Returns the data bytes with the ECU's 0x00 status byte stripped; the slice may be
        /// SHORTER than <paramref name="count"/> when the request runs past the end of the
        /// channel block.
        /// NEVER request more than <see cref="MAX_OUTPUT_CHANNEL_READ"/> in one go:
        /// an oversized request can wedge the ECU.
        /// </summary>
        public static byte[] ReadOutputChannels(ITransport port, ushort offset, ushort count)
        {
            // A zero count is rejected before any I/O, so the ECU never sees an empty request.
            if (port == null || count == 0)
                return null;

            if (count > MAX_OUTPUT_CHANNEL_READ)
            {
                AppLogger.Error($"Refusing output-channel read of {count} bytes (max {MAX_OUTPUT_CHANNEL_READ}) — an oversized request can wedge the ECU.");
                return null;
            }

            // Payload: 'O' + offset (LE) + count (LE)
            byte[] payload = { TS_OUTPUT_CHANNELS_COMMAND,
                                (byte)offset, (byte)(offset >> 8),
                                (byte)count, (byte)(count >> 8) };

            // SendCraftedMessage already unwraps the CRC framing (like ReadCalibrationChunk)
            byte[] responsePayload = SendCraftedMessage(port, payload);
            // Unlike the calibration read, a shorter reply is still returned after a warning, so
            // callers must check data.Length themselves.
            if (responsePayload == null || responsePayload.Length == 0)
                return null;

            if (responsePayload[0] != TS_RESPONSE_OK_BYTE)
            {
                if (responsePayload[0] == TS_RESPONSE_OUT_OF_RANGE)
                {
                    AppLogger.Error($"ECU OUT_OF_RANGE reading output channels (offset {offset}, count {count}) — firmware block smaller than expected.");
                }
                else
                {
                    AppLogger.Warning($"Output-channel read rejected by ECU (status 0x{responsePayload[0]:X2}).");
                }
                return null;
            }

            // Dropping the status byte leaves only channel data; a 101-byte reply to a count of
            // 100 yields 100 bytes.
            byte[] data = responsePayload.Skip(1).ToArray();
            if (data.Length < count)
            {
                AppLogger.Warning($"Output-channel read returned {data.Length} of {count} requested byte(s).");
            }
            return data;
        }

        /// <summary>
        /// Reads the live state block and decodes the typed health projection.
        /// </summary>
        public static EcuHealthSnapshot? ReadHealthSnapshot(ITransport port, OutputChannelLayout layout = null)
        {
            // A null layout falls back to V129. The block is read from offset 0 in one request of
            // RequiredBlockLength bytes, so a layout longer than MAX_OUTPUT_CHANNEL_READ is
            // refused by ReadOutputChannels, and Decode then receives null.
            layout = layout ?? OutputChannelLayout.V129;
            byte[] block = ReadOutputChannels(port, 0, (ushort)layout.RequiredBlockLength);
            return EcuHealthSnapshot.Decode(block, layout);
        }

        /// <summary>
        /// Writes one chunk as a command byte, then offset and length as 16-bit little-endian (low
        /// bits only), then the data. Example: 200 bytes at offset 0x1234 give a 205-byte payload
        /// with offset bytes 34 12 and length bytes C8 00. Returns true only on status 0x00; a
        /// missing reply, a corrupt reply or any other status gives false.
        /// </summary>
        public static bool SendCalibrationDataChunk(ITransport port, uint offset, byte[] chunk)
        {
            if (port == null || chunk == null) return false;

            byte[] offsetAndSizeBytes = new byte[4];
            offsetAndSizeBytes[0] = (byte)offset;
            offsetAndSizeBytes[1] = (byte)(offset >> 8);
            offsetAndSizeBytes[2] = (byte)chunk.Length;
            offsetAndSizeBytes[3] = (byte)(chunk.Length >> 8);

            byte[] payload = new byte[1 + offsetAndSizeBytes.Length + chunk.Length];
            payload[0] = TS_CHUNK_WRITE_COMMAND;
            Buffer.BlockCopy(offsetAndSizeBytes, 0, payload, 1, offsetAndSizeBytes.Length);
            Buffer.BlockCopy(chunk, 0, payload, 1 + offsetAndSizeBytes.Length, chunk.Length);

            byte[] responsePayload = SendCraftedMessage(port, payload);
            return responsePayload != null && responsePayload.Length > 0 && responsePayload[0] == TS_RESPONSE_OK_BYTE;
        }

        /// <summary>
        /// Single-byte framed command; either 0x00 or TS_RESPONSE_BURN_OK in the first reply byte
        /// counts as success.
        /// </summary>
        public static bool SendBurnCommand(ITransport port)
        {
            if (port == null) return false;
            byte[] payload = { TS_BURN_COMMAND };
            byte[] responsePayload = SendCraftedMessage(port, payload);
            return responsePayload != null && responsePayload.Length > 0 && (responsePayload[0] == TS_RESPONSE_OK_BYTE || responsePayload[0] == TS_RESPONSE_BURN_OK);
        }

        /// <summary>
        /// Sends the "lock_calibration" command to the ECU.
        /// Supports multiple retry attempts until lock is confirmed.
        /// </summary>
        public static bool SendCalibrationLockCode(ITransport port, ushort password)
        {
            if (port == null) return false;

            // The password goes as decimal text, so 1234 is sent as the bytes of
            // "Elock_calibration 1234".
            string commandString = $"lock_calibration {password}";
            byte[] commandBytes = Encoding.ASCII.GetBytes(EXECUTE_COMMAND_PREFIX + commandString);

            // Try up to 3 times with delays between attempts
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Exceptions from an attempt are swallowed and counted as a failed attempt. Each
                // attempt can wait 2 s for a reply, so a silent ECU holds the caller for about 7 s
                // across all three tries.
                try
                {
                    byte[] responsePayload = SendCraftedMessage(port, commandBytes);
                    if (responsePayload is not null && responsePayload.Length > 0 && responsePayload[0] == TS_RESPONSE_OK_BYTE)
                    {
                        return true; // Lock confirmed
                    }
                }
                catch (Exception) { }

                // Delay between attempts to let ECU process
                if (attempt < 2) Thread.Sleep(500);
            }

            AppLogger.Error("Failed to lock calibration after 3 attempts.");
            return false;
        }

        /// <summary>
        /// Same 'E' console framing as the lock command, with "unlock" and the decimal password,
        /// but only one attempt and no retry.
        /// </summary>
        public static bool SendCalibrationUnlockCode(ITransport port, ushort password)
        {
            if (port == null) return false;
            string commandString = $"unlock {password}";
            byte[] commandBytes = Encoding.ASCII.GetBytes(EXECUTE_COMMAND_PREFIX + commandString);
            byte[] responsePayload = SendCraftedMessage(port, commandBytes);
            return responsePayload is not null && responsePayload.Length > 0 && responsePayload[0] == TS_RESPONSE_OK_BYTE;
        }

        #region --- Entitlement Commands ---

        /// <summary>
        /// Unlike the other entitlement calls, this one also requires an open port before sending.
        /// It returns the 4 bytes after an OK status; a reply shorter than 5 bytes or with a
        /// non-zero status gives null.
        /// </summary>
        public static byte[]? RequestEntitlementPageHash(ITransport port, byte page)
        {
            if (port is null || !port.IsOpen) return null;
            byte[] payload = { TS_ENTITLEMENT_COMMAND_BYTE, ENTITLEMENT_CONTROL_CHECK_HASH, page };
            byte[] responsePayload = SendCraftedMessage(port, payload);
            if (responsePayload is not null && responsePayload.Length >= 5 && responsePayload[0] == TS_RESPONSE_OK_BYTE)
                return responsePayload.Skip(1).Take(4).ToArray();
            return null;
        }

        /// <summary>
        /// An empty password returns InvalidLength without any I/O. The second reply byte is cast
        /// straight to EntitlementStatus, so the firmware's numbering must match the enum. A
        /// framing failure or a non-zero status becomes CommunicationError.
        /// </summary>
        public static EntitlementStatus UnlockEntitlements(ITransport port, string password)
        {
            if (port is null) return EntitlementStatus.CommunicationError;
            if (string.IsNullOrEmpty(password)) return EntitlementStatus.InvalidLength;

            byte[] passwordBytes = Encoding.ASCII.GetBytes(password);
            byte[] payload = new byte[2 + passwordBytes.Length];
            payload[0] = TS_ENTITLEMENT_COMMAND_BYTE;
            payload[1] = ENTITLEMENT_CONTROL_LOCK_CONTROL;
            Buffer.BlockCopy(passwordBytes, 0, payload, 2, passwordBytes.Length);

            byte[] responsePayload = SendCraftedMessage(port, payload);
            if (responsePayload is not null && responsePayload.Length >= 2 && responsePayload[0] == TS_RESPONSE_OK_BYTE)
                return (EntitlementStatus)responsePayload[1];
            return EntitlementStatus.CommunicationError;
        }

        /// <summary>
        /// Reply handling is the same as in UnlockEntitlements; the key goes as raw bytes after the
        /// control code, and a null or empty key returns InvalidLength without I/O.
        /// </summary>
        public static EntitlementStatus SetEntitlement(ITransport port, byte[] entitlementKey)
        {
            if (port is null) return EntitlementStatus.CommunicationError;
            if (entitlementKey is null || entitlementKey.Length == 0) return EntitlementStatus.InvalidLength;

            byte[] payload = new byte[2 + entitlementKey.Length];
            payload[0] = TS_ENTITLEMENT_COMMAND_BYTE;
            payload[1] = ENTITLEMENT_CONTROL_SET_ENTITLEMENT;
            Buffer.BlockCopy(entitlementKey, 0, payload, 2, entitlementKey.Length);

            byte[] responsePayload = SendCraftedMessage(port, payload);
            if (responsePayload is not null && responsePayload.Length >= 2 && responsePayload[0] == TS_RESPONSE_OK_BYTE)
                return (EntitlementStatus)responsePayload[1];
            return EntitlementStatus.CommunicationError;
        }
        #endregion
        #endregion

        #region --- Bootloader Methods ---
        /// <summary>
        /// The probe is sent raw, not framed. A reply passes if its first two bytes are 8 and 0xFF,
        /// or if the keyword appears anywhere in its UTF-8 text. A null port, a closed port or a
        /// timeout gives false.
        /// </summary>
        public static bool IsEcuInBootloaderMode(ITransport port)
        {
            var response = WriteAndReadResponse(port, BOOTLOADER_IDENTIFICATION_COMMAND_RAW, DEFAULT_POLL_TIMEOUT_MS,
                data => (data.Length >= 2
                         && data[0] == BOOTLOADER_RESPONSE_EXPECTED_LENGTH
                         && data[1] == BOOTLOADER_RESPONSE_LEADING_BYTE)
                        || Encoding.UTF8.GetString(data).Contains(BOOTLOADER_KEYWORD));

            return response is not null;
        }

        public static bool RebootToBootloader(ITransport port)
        {
            if (port is null || !port.IsOpen) return false;

            try
            {
                AppLogger.Info($"Issuing reboot_openblt command to {port.PortName}...");
                byte[] commandBytes = Encoding.ASCII.GetBytes($"{EXECUTE_COMMAND_PREFIX}{REBOOT_TO_BOOTLOADER_COMMAND}");
                // The reply is discarded, so true only means the call returned without an
                // exception; if the ECU resets without answering, this call sits out the full
                // extended timeout first.
                SendCraftedMessage(port, commandBytes);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Exception issuing RebootToBootloader on {port.PortName}", ex);
                return false;
            }
        }

        /// <summary>
        /// Issues the reboot command that returns an ECU to its application.
        /// Treat a true return as "the command was framed and written", not proof the ECU acted on it.
        /// </summary>
        public static bool RebootToApplication(ITransport port)
        {
            if (port is null || !port.IsOpen) return false;

            try
            {
                AppLogger.Info($"Issuing reboot (to application) command to {port.PortName}...");
                byte[] commandBytes = Encoding.ASCII.GetBytes($"{EXECUTE_COMMAND_PREFIX}{REBOOT_TO_APPLICATION_COMMAND}");
                // As with the bootloader reboot, the reply is ignored and the call may wait the
                // full extended timeout when nothing answers.
                SendCraftedMessage(port, commandBytes);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Exception issuing RebootToApplication on {port.PortName}", ex);
                return false;
            }
        }

        /// <summary>
        /// Queries the ECU for its firmware identification string.
        /// </summary>
        /// <returns>The firmware string (e.g., "Cyvivan Firmware v.0.3"), or "Unknown" if it cannot be read.</returns>
        public static string GetFirmwareId(ITransport port)
        {
            if (port is null) return "Unknown";

            // With no validator, the first read that returns any bytes ends the wait, so an
            // identification string that arrives over several reads comes back cut off.
            byte[]? response = WriteAndReadResponse(port, Encoding.ASCII.GetBytes(IDENTIFICATION_COMMAND_S), DEFAULT_POLL_TIMEOUT_MS);
            if (response is null) return "Unknown";

            // Trimming removes NUL padding and spaces at both ends of the reply.
            return Encoding.ASCII.GetString(response).Trim('\0', ' ');
        }

        /// <summary>
        /// Writes the device serial number to the ECU via the port-console
        /// sub-protocol: 'E' prefix + "write_serial &lt;serial&gt;".
        /// </summary>
        /// <param name="port">Connected serial port.</param>
        /// <param name="serial">16-character serial to write.</param>
        public static bool WriteSerialNumber(ITransport port, string serial)
        {
            // The serial must be exactly 16 characters; any other length is refused before
            // anything is sent.
            if (port is null || serial is null || serial.Length != SERIAL_NUMBER_LENGTH)
                return false;

            // The leading byte is TS_EXECUTE_COMMAND rather than the string prefix. Example:
            // "write_serial" plus a space and 16 characters gives 29 bytes, so the payload is 30
            // bytes.
            byte[] commandBytes = Encoding.ASCII.GetBytes($"{SERIAL_NUMBER_CONSOLE_WRITE_COMMAND} {serial}");
            byte[] payload = new byte[1 + commandBytes.Length];
            payload[0] = TS_EXECUTE_COMMAND; // 'E' — execute console command
            Buffer.BlockCopy(commandBytes, 0, payload, 1, commandBytes.Length);

            byte[] response = SendCraftedMessage(port, payload);
            return response is not null && response.Length > 0 && response[0] == TS_RESPONSE_OK_BYTE;
        }

        /// <summary>Sends a port-console command with the 'E' prefix applied.</summary>
        public static bool SendConsoleCommand(ITransport port, string consoleLine)
        {
            if (port is null || string.IsNullOrEmpty(consoleLine))
                return false;

            // ASCII encoding turns any non-ASCII character into '?', so such text reaches the ECU
            // altered.
            byte[] commandBytes = Encoding.ASCII.GetBytes(consoleLine);
            byte[] payload = new byte[1 + commandBytes.Length];
            payload[0] = TS_EXECUTE_COMMAND; // 'E' — execute console command
            Buffer.BlockCopy(commandBytes, 0, payload, 1, commandBytes.Length);

            byte[] response = SendCraftedMessage(port, payload);
            return response is not null && response.Length > 0 && response[0] == TS_RESPONSE_OK_BYTE;
        }

        /// <summary>
        /// Formats the firmware console 'set' command.
        /// </summary>
        public static string FormatSetCommand(string parameter, string value)
        {
            // Plain concatenation with no quoting: a value containing spaces reaches the console
            // as extra words, e.g. ("mode", "a b") gives "set mode a b".
            return $"set {parameter} {value}";
        }

        /// <summary>
        /// Formats the firmware console 'set' command using culture-invariant integer text.
        /// </summary>
        public static string FormatSetCommand(string parameter, int value)
        {
            // Invariant culture keeps the digits and minus sign the same whatever culture the host
            // uses.
            return FormatSetCommand(parameter, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends a firmware console 'set' command for the given parameter.
        /// </summary>
        public static bool SetConsoleParameter(ITransport port, string parameter, string value)
        {
            // A blank parameter or a null value is refused; an empty value is allowed and sends
            // "set name " with a trailing space.
            if (port is null || string.IsNullOrWhiteSpace(parameter) || value is null)
                return false;

            return SendConsoleCommand(port, FormatSetCommand(parameter, value));
        }

        /// <summary>
        /// Integer-valued overload using culture-invariant integer text.
        /// </summary>
        public static bool SetConsoleParameter(ITransport port, string parameter, int value)
        {
            return SetConsoleParameter(port, parameter, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the region in a single request with no splitting, so ReadCalibrationChunk's rules
        /// apply: only the low 16 bits of offset and length are sent, and an OUT_OF_RANGE status
        /// throws.
        /// </summary>
        public static byte[]? ReadCalibrationRegion(ITransport port, uint offset, int length)
        {
            if (port is null || length <= 0)
                return null;

            return ReadCalibrationChunk(port, offset, (uint)length);
        }
        #endregion

        #region --- SerialPort overloads (preserved for existing SerialPort-typed callers) ---
        // These wrappers let SerialPort-typed callers compile unchanged while
        // routing through the ITransport-based implementations.
        public static string? ReadEcuSerialNumber(SerialPort port) => ReadEcuSerialNumber(new SerialPortTransport(port));
        /// <summary>
        /// Each overload creates a new SerialPortTransport around the same SerialPort for that
        /// single call, so no transport object outlives the call.
        /// </summary>
        public static uint? GetCalibrationSize(SerialPort port) => GetCalibrationSize(new SerialPortTransport(port));
        public static byte[]? ReadFullCalibration(SerialPort port, uint calibrationSize, IProgress<int> progress) => ReadFullCalibration(new SerialPortTransport(port), calibrationSize, progress);
        public static byte[]? ReadOutputChannels(SerialPort port, ushort offset, ushort count) => ReadOutputChannels(new SerialPortTransport(port), offset, count);
        public static EcuHealthSnapshot? ReadHealthSnapshot(SerialPort port, OutputChannelLayout layout = null) => ReadHealthSnapshot(new SerialPortTransport(port), layout);
        public static bool SendConsoleCommand(SerialPort port, string consoleLine) => SendConsoleCommand(new SerialPortTransport(port), consoleLine);
        public static bool SetConsoleParameter(SerialPort port, string parameter, string value) => SetConsoleParameter(new SerialPortTransport(port), parameter, value);
        public static bool SetConsoleParameter(SerialPort port, string parameter, int value) => SetConsoleParameter(new SerialPortTransport(port), parameter, value);
        public static byte[]? ReadCalibrationRegion(SerialPort port, uint offset, int length) => ReadCalibrationRegion(new SerialPortTransport(port), offset, length);
        public static bool SendCalibrationDataChunk(SerialPort port, uint offset, byte[] chunk) => SendCalibrationDataChunk(new SerialPortTransport(port), offset, chunk);
        public static bool SendBurnCommand(SerialPort port) => SendBurnCommand(new SerialPortTransport(port));
        public static bool SendCalibrationLockCode(SerialPort port, ushort password) => SendCalibrationLockCode(new SerialPortTransport(port), password);
        public static bool SendCalibrationUnlockCode(SerialPort port, ushort password) => SendCalibrationUnlockCode(new SerialPortTransport(port), password);
        public static byte[]? RequestEntitlementPageHash(SerialPort port, byte page) => RequestEntitlementPageHash(new SerialPortTransport(port), page);
        public static EntitlementStatus UnlockEntitlements(SerialPort port, string password) => UnlockEntitlements(new SerialPortTransport(port), password);
        public static EntitlementStatus SetEntitlement(SerialPort port, byte[] entitlementKey) => SetEntitlement(new SerialPortTransport(port), entitlementKey);
        public static bool IsEcuInBootloaderMode(SerialPort port) => IsEcuInBootloaderMode(new SerialPortTransport(port));
        public static bool RebootToBootloader(SerialPort port) => RebootToBootloader(new SerialPortTransport(port));
        public static bool RebootToApplication(SerialPort port) => RebootToApplication(new SerialPortTransport(port));
        public static string GetFirmwareId(SerialPort port) => GetFirmwareId(new SerialPortTransport(port));
        public static bool WriteSerialNumber(SerialPort port, string serial) => WriteSerialNumber(new SerialPortTransport(port), serial);
        #endregion
    }
}
