/*
 * Keeps named memory-mapped blocks that other code opening the same name also sees, so values and
 * step catalogues can be shared. Opened maps are cached per name and reused. Two layouts exist:
 * value maps of 10000 bytes split into 200-byte slots of binary entries, and info maps of 2048
 * bytes holding one UTF-8 JSON text guarded by a named mutex. Header registration writes the
 * "tacktime" info map and its refresh reads it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Threading;


namespace Garretor.Dispenser.TackTimes.Collector
{
    /// <summary>
    /// 节拍共享内存
    /// </summary>
    internal static class TackTimeShareCache
    {
        /// <summary>
        /// Maps opened so far by name; the first call for a name creates or opens it with the size
        /// of that call's layout.
        /// </summary>
        private static ConcurrentDictionary<string, MemoryMappedFile> mmf = new ConcurrentDictionary<string, MemoryMappedFile>();
        /// <summary>
        /// 拍数
        /// </summary>
        public static void WriteValueInMemory(string name, List<KeyValuePair<ushort, double>> content, int offset)
        {
            // Slot n starts at n*200 bytes, so offsets 0 to 49 fit the 10000-byte map. Each entry
            // is 10 bytes (ushort key plus double), so a slot holds up to 20 entries.
            if (!mmf.ContainsKey(name)) mmf.TryAdd(name, MemoryMappedFile.CreateOrOpen(name, 10000, MemoryMappedFileAccess.ReadWrite));
            using var accessor = mmf[name].CreateViewStream(offset * 200, 200);
            using BinaryWriter writer = new BinaryWriter(accessor);
            {
                foreach (var item in content)
                {
                    // Keys are stored plus one so that a zero code marks empty space; key 65535
                    // wraps to 0 and reads back as absent.
                    writer.Write((ushort)(item.Key + 1));
                    writer.Write(item.Value);
                }
                // The rest of the slot is cleared, so a longer list written there before leaves no
                // stale entries.
                writer.Write(new byte[200 - writer.BaseStream.Position]);
                writer.Flush();
            }

        }
        /// <summary>
        /// 拍数
        /// </summary>
        public static List<KeyValuePair<ushort, double>> ReadValueFromMemory(string name)
        {
            // Reads the whole map rather than one slot: it walks 10-byte entries from the start,
            // skips zero codes and subtracts one from the rest. Since 200 is a multiple of 10,
            // slot boundaries fall on entry boundaries and entries of all slots come back in slot
            // order.
            if (!mmf.ContainsKey(name)) mmf.TryAdd(name, MemoryMappedFile.CreateOrOpen(name, 10000, MemoryMappedFileAccess.ReadWrite));
            List<KeyValuePair<ushort, double>> contents = new List<KeyValuePair<ushort, double>>();
            using var accessor = mmf[name].CreateViewStream(0, 10000, MemoryMappedFileAccess.ReadWrite);
            using (BinaryReader reader = new BinaryReader(accessor))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    ushort code = reader.ReadUInt16();
                    double value = reader.ReadDouble();

                    if (code > 0)
                    {
                        contents.Add(new KeyValuePair<ushort, double>((ushort)(code - 1), value));
                    }
                }
            }
            return contents;
        }

        /// <summary>
        /// 动作信息
        /// </summary>
        public static void WriteInfoToMemory(string name, JsonObject info)
        {
            // Info maps are 2048 bytes; the JSON text, written as UTF-8 with non-ASCII characters
            // left unescaped, has to fit inside.
            if (!mmf.ContainsKey(name)) mmf.TryAdd(name, MemoryMappedFile.CreateOrOpen(name, 2048, MemoryMappedFileAccess.ReadWrite));
            // The mutex named after the map plus "Mutex" orders writers and readers of the same
            // block, across processes as well, since it is a named OS mutex.
            using (Mutex mutex = new Mutex(false, name + "Mutex"))
            {
                mutex.WaitOne();
                try
                {
                    using var accessor = mmf[name].CreateViewStream();
                    // The block is cleared first, so a shorter text leaves no old bytes after it.
                    accessor.Write(new byte[accessor.Length], 0, (int)accessor.Length);
                    accessor.Position = 0;
                    // Disposing the StreamWriter flushes the text into the view before the mutex
                    // is released.
                    using (StreamWriter streamWriter = new StreamWriter(accessor))
                    {
                        streamWriter.Write(info.ToJsonString(new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
                        }));
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

        }
        /// <summary>
        /// 动作信息
        /// </summary>
        public static JsonObject? ReadInfoFromMemory(string name)
        {
            if (!mmf.ContainsKey(name)) mmf.TryAdd(name, MemoryMappedFile.CreateOrOpen(name, 2048, MemoryMappedFileAccess.ReadWrite));
            using (Mutex mutex = new Mutex(false, name + "Mutex"))
            {
                string data = string.Empty;
                mutex.WaitOne();
                using (var accessor = mmf[name].CreateViewStream(0, 2048, MemoryMappedFileAccess.ReadWrite))
                {
                    using (StreamReader streamReader = new StreamReader(accessor))
                    {
                        // Trailing NUL bytes left by the cleared block are trimmed; a blank block
                        // yields null, which callers treat as no catalogue yet.
                        data = streamReader.ReadToEnd().Trim('\0');
                    }
                }
                mutex.ReleaseMutex();
                if (string.IsNullOrWhiteSpace(data))
                {
                    return null;
                }
                // Deserialization throws if the remaining text is not a JSON object.
                return JsonSerializer.Deserialize<JsonObject>(data, new JsonSerializerOptions {  PropertyNameCaseInsensitive = true,
                        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)});
            }
        }
    }
}
