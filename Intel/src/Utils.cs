/*
 * Helpers the SDK shares: JSON through DataContractJsonSerializer, checks on names and GUIDs,
 * device and user ids kept as files in the store folder, gzip and zlib compression, and HMAC, MD5
 * and hex conversions. The serializing, id and compressing methods catch exceptions, log them with
 * Trace and return null or false, so callers must test the result; the hash and hex helpers let
 * exceptions through. GetStoredId reuses a valid id from its file and otherwise writes a fresh
 * lowercase GUID there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Intel
{
    /// <summary>
    /// Helpers of the SDK: JSON, name rules, ids, compression and hashes.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// File names under the store folder; the device and the user each get their own id file.
        /// </summary>
        private const string DeviceIdFile = "device.id";
        private const string UserIdFile = "user.id";

        /// <summary>
        /// A letter first, then up to 127 letters, digits, '_', '.' or '-'.
        /// </summary>
        private static readonly Regex StoryEntryNamePattern = new Regex(@"^[A-Za-z][A-Za-z0-9_.\-]{0,127}$");

        /// <summary>
        /// UseSimpleDictionaryFormat writes a Dictionary&lt;string, string&gt; as a plain JSON
        /// object {"k":"v"} instead of the default list of Key and Value pairs. A new serializer is
        /// built on every call.
        /// </summary>
        private static DataContractJsonSerializer GetSerializer<T>() =>
            new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        internal static string SerializeObjectToJson<T>(T obj)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    GetSerializer<T>().WriteObject(stream, obj);
                    // WriteObject emits UTF-8 by default, so decoding the bytes as UTF-8 gives
                    // back the JSON text.
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Caught Exception: {e}");
                return null;
            }
        }

        /// <summary>
        /// obj is changed only on success, so on failure the caller's value stays as it was. A null
        /// json throws inside the try and returns false, and the JSON text null yields a null
        /// result and also returns false.
        /// </summary>
        internal static bool DeserializeJsonToObject<T>(string json, ref T obj)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var result = GetSerializer<T>().ReadObject(stream);
                    if (result == null)
                    {
                        return false;
                    }
                    obj = (T)result;
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Caught Exception: {e}");
                return false;
            }
        }

        /// <summary>
        /// Lengths run from 1 to 128: "a" and "a.b-c_1" pass, while "1a", an empty name and a
        /// 129-character name fail. Null fails without reaching the regex.
        /// </summary>
        internal static bool IsValidStoryEntryName(string name) => name != null && StoryEntryNamePattern.IsMatch(name);

        /// <summary>
        /// Format "D" takes only the 8-4-4-4-12 hyphenated form, so a GUID in braces or without
        /// hyphens is rejected; the case of the hex digits does not matter.
        /// </summary>
        internal static bool IsValidGuid(string guid) => guid != null && Guid.TryParseExact(guid, "D", out _);

        /// <summary>
        /// Returns the device id and where it came from: one id kept in the store folder, or none.
        /// </summary>
        internal static (string, string) GetDeviceId(string storeFolder, string idType)
        {
            // Exact, case-sensitive compare: "NONE" passed here would fall through to the stored
            // id, whereas TelemetryOptions.GetPostDeviceIdType maps any case of "none" to this
            // constant.
            if (idType == TelemetryOptions.IdTypeNone)
            {
                return (null, TelemetryOptions.IdTypeNone);
            }
            // The source is "store" even when GetStoredId fails and the id is null.
            return (GetStoredId(storeFolder, DeviceIdFile), "store");
        }

        internal static string GetUserId(string storeFolder, string idType)
        {
            return idType == TelemetryOptions.IdTypeNone ? null : GetStoredId(storeFolder, UserIdFile);
        }

        /// <summary>
        /// Reads the id kept in the file, or makes a new one and keeps it.
        /// </summary>
        private static string GetStoredId(string storeFolder, string fileName)
        {
            string path = Path.Combine(storeFolder, fileName);
            try
            {
                if (File.Exists(path))
                {
                    // Trim lets an id file that ends in a newline still match.
                    string id = File.ReadAllText(path).Trim();
                    if (IsValidGuid(id))
                    {
                        return id;
                    }
                }
                // Reached both when the file is missing and when its text is not a valid GUID, in
                // which case the file is overwritten.
                string newId = Guid.NewGuid().ToString().ToLowerInvariant();
                File.WriteAllText(path, newId);
                return newId;
            }
            catch (Exception e)
            {
                // A read or write failure, such as a store folder that does not exist, gives a
                // null id; nothing here retries.
                Trace.TraceError($"Caught Exception: {e}");
                return null;
            }
        }

        internal static async Task<byte[]> GZipStringAsync(string text)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                using (var output = new MemoryStream())
                {
                    // The gzip stream must be disposed before ToArray, because disposing writes
                    // the last compressed block and the gzip trailer. ToArray still works on the
                    // MemoryStream after the GZipStream has closed it.
                    using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    {
                        await gzip.WriteAsync(bytes, 0, bytes.Length);
                    }
                    return output.ToArray();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Caught Exception: {e}");
                return null;
            }
        }

        /// <summary>
        /// The request signature: HMAC-SHA256 of the body, keyed with the given text, as Base64.
        /// </summary>
        internal static string GetHMAC(string key, byte[] data)
        {
            // The key is the UTF-8 bytes of its text, so the same key and the same body always
            // give the same signature.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(data));
            }
        }

        internal static string GetMD5Hash(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                // Lowercase hex, 32 characters for the 16-byte digest.
                return ToHex(md5.ComputeHash(data));
            }
        }

        internal static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // "x2" pads each byte to two lowercase digits: the bytes 0x0A and 0xFF give
                // "0aff".
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        internal static byte[] StringToByteArray(string hex)
        {
            // An odd length drops the last digit, so "abc" gives the single byte 0xAB. A pair that
            // is not hex throws FormatException, which is not caught here.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Compresses a file into a new temporary file, as gzip or as zlib (RFC 1950), and returns its path; null on failure.
        /// </summary>
        internal static string Compress(string file, string contentEncoding)
        {
            string tempFile = null;
            try
            {
                // GetTempFileName creates the empty file at once, which is why the catch deletes
                // it if a later step fails.
                tempFile = Path.GetTempFileName();
                // The whole source file is read into memory before it is compressed.
                byte[] data = File.ReadAllBytes(file);
                using (var output = File.Create(tempFile))
                {
                    // Any encoding other than exactly "gzip", null included, is written as zlib.
                    if (contentEncoding == "gzip")
                    {
                        using (var gzip = new GZipStream(output, CompressionMode.Compress))
                        {
                            gzip.Write(data, 0, data.Length);
                        }
                        return tempFile;
                    }
                    // Zlib header: 0x78 means deflate with a 32 KB window and 0x9C is the flag
                    // byte for default compression, chosen so that 0x789C (30876 = 31 × 996) is a
                    // multiple of 31, as the format requires.
                    output.WriteByte(0x78);
                    output.WriteByte(0x9C);
                    // leaveOpen is true, so output stays writable for the Adler-32 trailer after
                    // the deflate stream writes its final block on dispose.
                    using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                    {
                        deflate.Write(data, 0, data.Length);
                    }
                    // Adler-32 over the uncompressed bytes: for the bytes 1 and 2, a goes to 2
                    // then 4 and b goes to 2 then 6, giving 0x00060004.
                    uint a = 1, b = 0;
                    foreach (byte d in data)
                    {
                        // The modulo at each byte keeps a and b below 65521, so their sum never
                        // overflows a uint.
                        a = (a + d) % 65521;
                        b = (b + a) % 65521;
                    }
                    uint adler = (b << 16) | a;
                    // Zlib stores the checksum big-endian, so the high byte goes first.
                    output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
                }
                return tempFile;
            }
            catch (Exception e)
            {
                // On failure the partly written temporary file is removed, and the caller gets
                // null instead of a path.
                Trace.TraceError($"Caught Exception: {e}");
                if (tempFile != null && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                return null;
            }
        }
    }
}
